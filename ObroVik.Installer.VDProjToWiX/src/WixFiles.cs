using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// The .wxs document being written, and what the converter needs to know of the installed WiX
    /// toolset: where it is, its version, its schema and its Visual Studio package.
    /// </summary>
    internal class WixFiles : IDisposable
    {
        public const string WixNamespaceUri_V3 = "http://schemas.microsoft.com/wix/2006/wi";

        private const string WixNamespaceUri_V4 = "http://wixtoolset.org/schemas/v4/wxs";

        private const string CandleFileName = "candle.exe";

        // The WiX 3 installer records its bin folder as InstallRoot under <this key>\<version>.
        private const string WixRegistryKey = @"SOFTWARE\Microsoft\Windows Installer XML";

        private static string wixNamespaceUri;

        private XmlDocument wxsDocument;

        private XmlNamespaceManager wxsNsmgr;

        public WixFiles(string wxsXml)
        {
            this.wxsDocument = new XmlDocument();
            this.wxsDocument.LoadXml(wxsXml);
            this.wxsNsmgr = new XmlNamespaceManager(this.wxsDocument.NameTable);
            this.wxsNsmgr.AddNamespace("wix", WixNamespaceUri);
            this.wxsNsmgr.AddNamespace("iis", WiXConsts.WiXIISNamespaceUri);
        }

        public XmlDocument WxsDocument
        {
            get
            {
                return this.wxsDocument;
            }
        }

        /// <summary>
        /// Maps the prefix 'wix' to the WiX namespace, for XPath queries on WxsDocument.
        /// </summary>
        public XmlNamespaceManager WxsNsmgr
        {
            get
            {
                return this.wxsNsmgr;
            }
        }

        /// <summary>
        /// Writes the document to the given file, creating its folder when needed.
        /// </summary>
        public void SaveAs(string path)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            this.wxsDocument.Save(path);
        }

        public void Dispose()
        {
            this.wxsNsmgr = null;
            this.wxsDocument = null;
        }

        /// <summary>
        /// The namespace of the .wxs schema of the installed WiX toolset (the WiX 3 one unless a
        /// later major version is installed), as found when the converter was first used.
        /// </summary>
        public static string WixNamespaceUri
        {
            get
            {
                if (wixNamespaceUri == null)
                {
                    FileVersionInfo versionInfo = WixVersionInfo;
                    wixNamespaceUri = (versionInfo != null && versionInfo.FileMajorPart >= 4) ? WixNamespaceUri_V4 : WixNamespaceUri_V3;
                }
                return wixNamespaceUri;
            }
        }

        public static bool IsWixInstalled
        {
            get
            {
                return WixBinDirectory != null;
            }
        }

        /// <summary>
        /// The version resource of the installed WiX compiler (candle.exe), or null when WiX is not
        /// installed.
        /// </summary>
        public static FileVersionInfo WixVersionInfo
        {
            get
            {
                string binDirectory = WixBinDirectory;
                if (binDirectory == null)
                {
                    return null;
                }
                return FileVersionInfo.GetVersionInfo(Path.Combine(binDirectory, CandleFileName));
            }
        }

        /// <summary>
        /// Major and minor version of the installed WiX, e.g. "3.14"; empty when WiX is not
        /// installed.
        /// </summary>
        public static string WixShortVersion
        {
            get
            {
                FileVersionInfo versionInfo = WixVersionInfo;
                if (versionInfo == null)
                {
                    return string.Empty;
                }
                return versionInfo.FileMajorPart.ToString() + "." + versionInfo.FileMinorPart.ToString();
            }
        }

        /// <summary>
        /// Whether the installed WiX is WiXConsts.MajorMinimumVersion.MinorMinimumVersion (3.6) or
        /// later.
        /// </summary>
        public static bool IsWixSupportedVersion
        {
            get
            {
                FileVersionInfo versionInfo = WixVersionInfo;
                if (versionInfo == null)
                {
                    return false;
                }
                if (versionInfo.FileMajorPart != WiXConsts.MajorMinimumVersion)
                {
                    return versionInfo.FileMajorPart > WiXConsts.MajorMinimumVersion;
                }
                return versionInfo.FileMinorPart >= WiXConsts.MinorMinimumVersion;
            }
        }

        /// <summary>
        /// Whether the WiX project type is registered with the given Visual Studio version: its
        /// key Projects\{930C7802-8A8C-48F9-8165-68863BCCD9DD} in the machine's hive of that version
        /// (HKLM\Software\Microsoft\VisualStudio\&lt;major&gt;.0) or in the configuration hive that
        /// Visual Studio builds for the user (HKCU\Software\Microsoft\VisualStudio\&lt;major&gt;.0_Config).
        /// </summary>
        public static bool IsWixVSPackageInstalled(int vsMajorVersion)
        {
            string projectKey = @"\Projects\" + WiXConsts.WiXProjectKind;
            string hive = WiXConsts.VsRegistryRoot + @"\" + vsMajorVersion.ToString() + ".0";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(hive + projectKey, false))
            {
                if (key != null)
                {
                    return true;
                }
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(hive + "_Config" + projectKey, false))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Whether the installed WiX has its schema, wix.xsd, in its doc folder: beside its bin
        /// folder in a WiX installation, under the tools folder in the NuGet package.
        /// </summary>
        public static bool CheckForXsd()
        {
            string binDirectory = WixBinDirectory;
            if (binDirectory == null)
            {
                return false;
            }
            return File.Exists(Path.Combine(Path.Combine(Path.Combine(binDirectory, ".."), "doc"), "wix.xsd"))
                || File.Exists(Path.Combine(Path.Combine(binDirectory, "doc"), "wix.xsd"));
        }

        /// <summary>
        /// The folder of the installed WiX tools (the one holding candle.exe), or null. The WiX 3
        /// installer sets the environment variable WIX to its installation folder, whose bin folder
        /// holds the tools (the NuGet package's tools folder holds them itself); failing that, the
        /// newest version recorded in the registry is taken.
        /// </summary>
        private static string WixBinDirectory
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("WIX");
                if (!string.IsNullOrEmpty(root))
                {
                    foreach (string directory in new string[] { Path.Combine(root, "bin"), root })
                    {
                        if (File.Exists(Path.Combine(directory, CandleFileName)))
                        {
                            return directory;
                        }
                    }
                }
                string newestDirectory = null;
                Version newestVersion = null;
                using (RegistryKey wixKey = Registry.LocalMachine.OpenSubKey(WixRegistryKey, false))
                {
                    if (wixKey == null)
                    {
                        return null;
                    }
                    foreach (string versionName in wixKey.GetSubKeyNames())
                    {
                        Version version;
                        if (!Version.TryParse(versionName, out version) || (newestVersion != null && version <= newestVersion))
                        {
                            continue;
                        }
                        using (RegistryKey versionKey = wixKey.OpenSubKey(versionName, false))
                        {
                            string directory = (versionKey == null) ? null : versionKey.GetValue("InstallRoot") as string;
                            if (!string.IsNullOrEmpty(directory) && File.Exists(Path.Combine(directory, CandleFileName)))
                            {
                                newestDirectory = directory;
                                newestVersion = version;
                            }
                        }
                    }
                }
                return newestDirectory;
            }
        }
    }
}
