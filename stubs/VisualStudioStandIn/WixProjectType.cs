// Stands in for Visual Studio with the WiX toolset's Visual Studio package installed: the registration of the WiX
// project type in that Visual Studio's registry hive, which the converter reads to see that WiX is there.
using System;
using System.IO;
using Microsoft.Win32;

namespace VisualStudioStandIn
{
    public static class WixProjectType
    {
        public const string ProjectTypeGuid = "{930C7802-8A8C-48F9-8165-68863BCCD9DD}";

        /// <summary>The key of the WiX project type in the hive of Visual Studio of that version ("11.0", "14.0"):
        /// HKEY_LOCAL_MACHINE holds it under the version, HKEY_CURRENT_USER in the configuration Visual Studio
        /// builds for the user (the version's "_Config" key).</summary>
        public static string KeyPath(string vsVersion, bool userConfiguration = false) =>
            @"Software\Microsoft\VisualStudio\" + vsVersion + (userConfiguration ? "_Config" : string.Empty) + @"\Projects\" + ProjectTypeGuid;

        /// <summary>Registers the WiX project type under HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER.</summary>
        public static void Register(string vsVersion)
        {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey key = hive.CreateSubKey(KeyPath(vsVersion, hive == Registry.CurrentUser)))
                    {
                        key.SetValue(string.Empty, "WiX Project Factory");
                        key.SetValue("DefaultProjectExtension", "wixproj");
                        key.SetValue("DisplayName", "WiX Toolset");
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is System.Security.SecurityException)
                {
                    Console.Error.WriteLine("stand-in: cannot register the WiX project type in {0}: {1}", hive.Name, ex.Message);
                }
            }
        }

        /// <summary>Removes the registration again (Visual Studio without the WiX package).</summary>
        public static void Unregister(string vsVersion)
        {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    hive.DeleteSubKeyTree(KeyPath(vsVersion, hive == Registry.CurrentUser), false);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is System.Security.SecurityException)
                {
                    Console.Error.WriteLine("stand-in: cannot unregister the WiX project type in {0}: {1}", hive.Name, ex.Message);
                }
            }
        }
    }

    /// <summary>The WiX 3 toolset restored with the stand-in (the wix package), as the WiX installer makes it known:
    /// through the environment variable WIX.</summary>
    public static class WixToolset
    {
        /// <summary>The folder of the restored toolset (holding candle.exe and doc/wix.xsd), or null.</summary>
        public static string Directory
        {
            get
            {
                foreach (System.Reflection.AssemblyMetadataAttribute a in typeof(WixToolset).Assembly
                    .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false))
                {
                    if (a.Key == "WixInstallPath")
                    {
                        string dir = ProjectFile.NativePath(a.Value).TrimEnd(Path.DirectorySeparatorChar);
                        return File.Exists(Path.Combine(dir, "candle.exe")) ? dir : null;
                    }
                }
                return null;
            }
        }

        /// <summary>Sets WIX to the restored toolset when it is not set already; tells the folder WIX names.</summary>
        public static string SetEnvironment()
        {
            string current = Environment.GetEnvironmentVariable("WIX");
            if (string.IsNullOrEmpty(current) && Directory != null)
            {
                current = Directory;
                Environment.SetEnvironmentVariable("WIX", current);
            }
            return current;
        }
    }
}
