using System;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// A Visual Studio registry hive, such as Software\Microsoft\VisualStudio\14.0, under
    /// HKEY_LOCAL_MACHINE. The hive's key is created when missing and stays open until Dispose.
    /// </summary>
    internal sealed class RegHive : IDisposable
    {
        private readonly string root;
        private RegistryKey rootKey;

        public RegHive(string root)
        {
            this.root = root.TrimEnd('\\');
        }

        /// <summary>
        /// The hive's path under HKEY_LOCAL_MACHINE.
        /// </summary>
        public string Root
        {
            get
            {
                return root;
            }
        }

        /// <summary>
        /// The hive's key, opened for writing.
        /// </summary>
        public RegistryKey RootKey
        {
            get
            {
                if (rootKey == null)
                {
                    rootKey = Registry.LocalMachine.CreateSubKey(root);
                }
                return rootKey;
            }
        }

        public void Dispose()
        {
            if (rootKey != null)
            {
                rootKey.Close();
                rootKey = null;
            }
        }
    }

    /// <summary>
    /// The context that PackageRegister and PackageUnregister hand to the registration
    /// attributes: it describes the package's type and assembly and writes the attributes' keys
    /// and values straight into the registry hive (key names are relative to the hive).
    /// </summary>
    internal sealed class RegPkgContext : RegistrationAttribute.RegistrationContext, IDisposable
    {
        private readonly Type componentType;
        private readonly RegHive hive;
        private readonly RegistrationMethod registrationMethod;

        public RegPkgContext(Type componentType, RegHive hive, RegistrationMethod registrationMethod)
        {
            this.componentType = componentType;
            this.hive = hive;
            this.registrationMethod = registrationMethod;
        }

        public override string ComponentPath
        {
            get
            {
                return Path.GetDirectoryName(CodeBase);
            }
        }

        public override Type ComponentType
        {
            get
            {
                return componentType;
            }
        }

        public override string InprocServerPath
        {
            get
            {
                return Path.Combine(Environment.SystemDirectory, "mscoree.dll");
            }
        }

        public override string CodeBase
        {
            get
            {
                return new Uri(componentType.Assembly.CodeBase).LocalPath;
            }
        }

        /// <summary>
        /// The folder of the Visual Studio installation the hive belongs to (its InstallDir value),
        /// or an empty string when the hive does not say.
        /// </summary>
        public override string RootFolder
        {
            get
            {
                return hive.RootKey.GetValue("InstallDir", string.Empty) as string ?? string.Empty;
            }
        }

        public override RegistrationMethod RegistrationMethod
        {
            get
            {
                return registrationMethod;
            }
        }

        public override TextWriter Log
        {
            get
            {
                return Console.Out;
            }
        }

        public override RegistrationAttribute.Key CreateKey(string name)
        {
            return new RegPkgKey(hive.RootKey.CreateSubKey(name));
        }

        public override void RemoveKey(string name)
        {
            hive.RootKey.DeleteSubKeyTree(name, false);
        }

        public override void RemoveValue(string keyname, string valuename)
        {
            using (RegistryKey key = hive.RootKey.OpenSubKey(keyname, true))
            {
                if (key != null)
                {
                    key.DeleteValue(valuename, false);
                }
            }
        }

        public override void RemoveKeyIfEmpty(string name)
        {
            bool empty = false;
            using (RegistryKey key = hive.RootKey.OpenSubKey(name, false))
            {
                empty = (key != null) && (key.SubKeyCount == 0) && (key.ValueCount == 0);
            }
            if (empty)
            {
                hive.RootKey.DeleteSubKey(name, false);
            }
        }

        /// <summary>
        /// Values go into the registry as they are, so paths need no escaping.
        /// </summary>
        public override string EscapePath(string str)
        {
            return str;
        }

        public void Dispose()
        {
            hive.Dispose();
        }

        /// <summary>
        /// A registry key the attributes write into.
        /// </summary>
        private sealed class RegPkgKey : RegistrationAttribute.Key
        {
            private RegistryKey key;

            public RegPkgKey(RegistryKey key)
            {
                this.key = key;
            }

            public override void Close()
            {
                if (key != null)
                {
                    key.Close();
                    key = null;
                }
            }

            public override RegistrationAttribute.Key CreateSubkey(string name)
            {
                return new RegPkgKey(key.CreateSubKey(name));
            }

            public override void SetValue(string valueName, object value)
            {
                key.SetValue(valueName ?? string.Empty, value);
            }
        }
    }
}
