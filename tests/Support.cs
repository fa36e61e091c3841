using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using VisualStudioStandIn;
using Xunit;

// The package keeps process-wide state (its current instance, the Output window helper, MPF's global provider).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VDProjToWiX.Tests
{
    /// <summary>The repository's sample data, copied for each test, and the tools the tests run.</summary>
    internal static class Repo
    {
        public const string ProductInstRegKey = @"SOFTWARE\ObroVik\InstalledProducts\VDProj to WiX Converter\";
        public const string ProductSettingsRegKey = @"SOFTWARE\ObroVik\User Settings\VDProj to WiX Converter\";
        public const string ProductTrialRegKey = @"SOFTWARE\ObroVik\OBDELIX Converter 2 Trial\";

        public static readonly string Root = FindRoot();

        static Repo()
        {
            // The update check of every package the tests load asks this machine, not the vendor.
            SetValue(Registry.CurrentUser, ProductSettingsRegKey, "UpdateUrl", "http://127.0.0.1:9/version");
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "VDProjToWiX.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        /// <summary>Copies a folder of the repository (e.g. "sample") to a new temporary folder.</summary>
        public static string CopyOf(string folder)
        {
            string target = Path.Combine(Path.GetTempPath(), "vdproj2wix-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(Root, folder);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        /// <summary>The edition's package assembly, built beside the tests.</summary>
        public static string Package(string edition) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObroVik.Installer.VDProjToWiX.VS" + edition + ".dll");

        /// <summary>Opens a copy of a sample solution in the Visual Studio stand-in and loads the edition's package.</summary>
        public static StandInHost Open(string edition, string folder = "sample", string solution = "Sample.sln")
        {
            var host = new StandInHost(edition, Path.Combine(CopyOf(folder), solution), Package(edition));
            host.LoadPackage();
            return host;
        }

        /// <summary>Runs WiX's candle on a .wxs; returns its exit code and output.</summary>
        public static (int ExitCode, string Output) Candle(string wxs)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(WixToolset.Directory, "candle.exe") + "\" -nologo \"" + Path.GetFileName(wxs) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(wxs),
            };
            using (Process candle = Process.Start(start))
            {
                string output = candle.StandardOutput.ReadToEnd();
                candle.WaitForExit();
                return (candle.ExitCode, output);
            }
        }

        /// <summary>Sets (or with null deletes) a registry value and gives back what was there.</summary>
        public static object SetValue(RegistryKey hive, string key, string name, object value)
        {
            using (RegistryKey k = hive.CreateSubKey(key))
            {
                object previous = k.GetValue(name);
                if (value == null)
                {
                    k.DeleteValue(name, false);
                }
                else
                {
                    k.SetValue(name, value);
                }
                return previous;
            }
        }

        public static object Static(StandInHost host, string type, string member) =>
            host.PackageAssembly.GetType("ObroVik.Installer.VDProjToWiX." + type, true)
                .GetField(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
    }
}
