/*
 * Finds the folders that hold bootstrapper packages on this machine and picks one for a build
 * configuration, alongside small path, file, XML and text helpers used by the converter. Candidate
 * roots come from the ClickOnce Bootstrapper folder under Program Files (x86), Windows SDK and
 * GenericBootstrapper registry keys, and the .NET Framework SDK key. Most candidates are kept only
 * when they hold a BootStrapper folder with at least one subdirectory. GetBootstrapperLocations
 * gathers the candidates in a fixed order, and FindBootstrapperDirectory walks that list, reading
 * product.xml and package.xml files to find the first location that holds every prerequisite of
 * the named configuration. The static searchText field carries the value that the IsTextExists
 * predicate compares against, so it must be set before each List.Exists call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
        #region Private static methods

        #region Windows SDK

        /// <summary>
        /// Tries the version's own key and its InstallationFolder value first. When that gives no
        /// usable folder, it falls back to CurrentInstallFolder under the shared Windows key, so
        /// the result can belong to a different SDK version than the one asked for.
        /// </summary>
        private static string GetSDKRootDirectory(string sdkVersion)
        {
            string foundSDKFolder = string.Empty;
            using (RegistryKey regSDK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows\\" + sdkVersion, false))
            {
                if (regSDK != null)
                {
                    foundSDKFolder = (string)regSDK.GetValue("InstallationFolder", string.Empty);
                    if (!string.IsNullOrEmpty(foundSDKFolder))
                    {
                        // A root counts only if its BootStrapper subfolder exists and holds at
                        // least one directory; otherwise it is cleared here so the fallback below
                        // runs.
                        if (!Directory.Exists(Path.Combine(foundSDKFolder, @"BootStrapper")))
                        {
                            foundSDKFolder = string.Empty;
                        }
                        else if (Directory.GetDirectories(Path.Combine(foundSDKFolder, @"BootStrapper")).Length == 0)
                        {
                            foundSDKFolder = string.Empty;
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(foundSDKFolder))
            {
                using (RegistryKey regSDK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows", false))
                {
                    if (regSDK != null)
                    {
                        foundSDKFolder = (string)regSDK.GetValue("CurrentInstallFolder", string.Empty);
                        if (!string.IsNullOrEmpty(foundSDKFolder))
                        {
                            if (!Directory.Exists(Path.Combine(foundSDKFolder, @"BootStrapper")))
                            {
                                foundSDKFolder = string.Empty;
                            }
                            else if (Directory.GetDirectories(Path.Combine(foundSDKFolder, @"BootStrapper")).Length == 0)
                            {
                                foundSDKFolder = string.Empty;
                            }
                        }
                    }
                }
            }
            // Returns the SDK root, not its BootStrapper folder, or an empty string when neither
            // key passes the checks; callers append BootStrapper themselves.
            return foundSDKFolder;
        }

        #endregion

        #region Generic Bootstrapper

        /// <summary>
        /// Returns the parent of the registered Path value, but only when that parent holds a
        /// non-empty BootStrapper folder; otherwise it returns an empty string.
        /// </summary>
        private static string GetGenericBootstrapperPath(string bootstrapperVersion)
        {
            string foundPath = string.Empty;
            using (RegistryKey regGenericBootstrapper = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\GenericBootstrapper\\" + bootstrapperVersion, false))
            {
                if (regGenericBootstrapper != null)
                {
                    foundPath = (string)regGenericBootstrapper.GetValue("Path", string.Empty);
                    if (!string.IsNullOrEmpty(foundPath))
                    {
                        // Moves one level up. For example, "C:\X\Engine" or "C:\X\Engine\" both
                        // become "C:\X\".
                        foundPath = Path.GetFullPath(Path.Combine(foundPath, @"..\"));
                        if (!Directory.Exists(Path.Combine(foundPath, @"BootStrapper")))
                        {
                            foundPath = string.Empty;
                        }
                        else if (Directory.GetDirectories(Path.Combine(foundPath, @"BootStrapper")).Length == 0)
                        {
                            foundPath = string.Empty;
                        }
                    }
                }
            }
            return foundPath;
        }

        #endregion

        /// <summary>
        /// Predicate for List.Exists. It compares the whole entry with the static searchText,
        /// ignoring case with the invariant culture, so searchText must be assigned just before
        /// each Exists call.
        /// </summary>
        private static bool IsTextExists(string s)
        {
            if (CaseInsensitiveComparer.DefaultInvariant.Compare(s, searchText) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region Private members
        /// <summary>
        /// Unlike the SDK helpers, this returns the bootstrapper folder itself, so callers add it
        /// without appending BootStrapper. It needs at least one subdirectory.
        /// </summary>
        private static string GetClickOnceBootstrapperRootDirectory()
        {
            string foundPath = string.Empty;
            string bootstrapperLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft SDKs\\ClickOnce Bootstrapper");
            if (Directory.Exists(bootstrapperLocation))
            {
                if (Directory.GetDirectories(bootstrapperLocation).Length > 0)
                {
                    foundPath = bootstrapperLocation;
                }
            }
            return foundPath;
        }

        /// <summary>
        /// Order matters: FindBootstrapperDirectory falls back to index 0 and returns the first
        /// location that satisfies all prerequisites, so earlier entries win.
        /// </summary>
        private List<string> GetBootstrapperLocations()
        {
            List<string> locations = new List<string>();
            string path = GetClickOnceBootstrapperRootDirectory();
            if (!string.IsNullOrEmpty(path)) locations.Add(path);
            // Windows SDK 10.0A
            path = GetSDKRootDirectory("v10.0A");
            // These four SDK versions are added without an Exists check, unlike the later entries.
            if (!string.IsNullOrEmpty(path)) locations.Add(Path.Combine(path, @"BootStrapper"));
            // Windows SDK 10.0
            path = GetSDKRootDirectory("v10.0");
            if (!string.IsNullOrEmpty(path)) locations.Add(Path.Combine(path, @"BootStrapper"));
            // Windows SDK 8.1A
            path = GetSDKRootDirectory("v8.1A");
            if (!string.IsNullOrEmpty(path)) locations.Add(Path.Combine(path, @"BootStrapper"));
            // Windows SDK 8.0A
            path = GetSDKRootDirectory("v8.0A");
            if (!string.IsNullOrEmpty(path)) locations.Add(Path.Combine(path, @"BootStrapper"));
            // Windows SDK 7.1
            path = GetSDKRootDirectory("v7.1");
            if (!string.IsNullOrEmpty(path))
            {
                // The check compares list entries with the SDK root as returned, before
                // BootStrapper is appended to it.
                searchText = path;
                if (!locations.Exists(IsTextExists)) locations.Add(Path.Combine(path, @"BootStrapper"));
            }
            // Windows SDK 7.0A
            path = GetSDKRootDirectory("v7.0A");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!locations.Exists(IsTextExists)) locations.Add(Path.Combine(path, @"BootStrapper"));
            }
            // Windows SDK 6.0A
            path = GetSDKRootDirectory("v6.0A");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!locations.Exists(IsTextExists)) locations.Add(Path.Combine(path, @"BootStrapper"));
            }
            // .NET Framework 3.5
            path = GetGenericBootstrapperPath("3.5");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!locations.Exists(IsTextExists)) locations.Add(Path.Combine(path, @"BootStrapper"));
            }
            // .NET Framework 4.0
            path = GetGenericBootstrapperPath("4.0");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!locations.Exists(IsTextExists)) locations.Add(Path.Combine(path, @"BootStrapper"));
            }
            // .NET Framework 4.5
            path = GetGenericBootstrapperPath("11.0");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!locations.Exists(IsTextExists)) locations.Add(Path.Combine(path, @"BootStrapper"));
            }
            using (RegistryKey regSDK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework", false))
            {
                if (regSDK != null)
                {
                    // .NET Framework SDK V2
                    string netSDKFolder = (string)regSDK.GetValue("sdkInstallRootv2.0", string.Empty);
                    // This folder is not checked for a BootStrapper subfolder before it is added.
                    if (!string.IsNullOrEmpty(netSDKFolder))
                    {
                        searchText = netSDKFolder;
                        if (!locations.Exists(IsTextExists)) locations.Add(Path.Combine(netSDKFolder, @"BootStrapper"));
                    }
                }
            }
            return locations;
        }
        private string GetRootFrameworkFolder()
        {
            // Goes up from the system folder. For example, "C:\Windows\System32" gives
            // "C:\Windows\Microsoft.NET\", trailing backslash included.
            return Path.GetFullPath(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"..\"), @"Microsoft.NET\"));
        }
        /// <summary>
        /// Returns the trimmed ProductCode attribute of the root element, or an empty string when
        /// the file or attribute is missing. XML parse errors are not caught here;
        /// FindBootstrapperDirectory catches and reports them.
        /// </summary>
        private string GetPrerequisiteCode(string fileName)
        {
            if (File.Exists(fileName))
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlTextReader reader = null;
                try
                {
                    reader = new XmlTextReader(fileName);
                    xmlDoc.Load(reader);
                }
                finally
                {
                    // Closing in finally releases the file even when Load throws.
                    if (reader != null) reader.Close();
                }
                XmlElement docElement = xmlDoc.DocumentElement;
                if (docElement.HasAttributes)
                {
                    XmlAttribute attribute = docElement.Attributes["ProductCode"];
                    if (attribute != null)
                    {
                        return attribute.Value.Trim();
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// The root's Name attribute is a key into the Strings element. The text of the first child
        /// of the first matching string entry is returned trimmed, or an empty string when nothing
        /// matches.
        /// </summary>
        private string GetPrerequisiteName(string fileName)
        {
            if (File.Exists(fileName))
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlTextReader reader = null;
                try
                {
                    reader = new XmlTextReader(fileName);
                    xmlDoc.Load(reader);
                }
                finally
                {
                    if (reader != null) reader.Close();
                }
                XmlElement docElement = xmlDoc.DocumentElement;
                if (docElement.HasAttributes)
                {
                    XmlAttribute attribute = docElement.Attributes["Name"];
                    if (attribute != null)
                    {
                        string resName = attribute.Value.Trim();
                        if (!string.IsNullOrEmpty(resName))
                        {
                            XmlElement resourceElement = docElement["Strings"];
                            if ((resourceElement != null) && (resourceElement.HasChildNodes))
                            {
                                XmlNodeList resourceElements = resourceElement.ChildNodes;
                                for (int i = 0; i < resourceElements.Count; i++)
                                {
                                    XmlNode xmlNode = resourceElements[i];
                                    if (xmlNode.HasChildNodes)
                                    {
                                        attribute = xmlNode.Attributes["Name"];
                                        if (attribute != null)
                                        {
                                            // Keys match ignoring case, and the first matching
                                            // entry wins.
                                            if (attribute.Value.Trim().Equals(resName, StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                return xmlNode.FirstChild.Value.Trim();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the first location whose product.xml and package.xml files cover every
        /// prerequisite of the named configuration. Otherwise it returns the first location, or an
        /// empty string when there are no locations at all.
        /// </summary>
        private string FindBootstrapperDirectory(string configName)
        {
            string foundPath = string.Empty;
            List<string> locations = GetBootstrapperLocations();
            if (locations.Count > 0)
            {
                SortedList prerequisites = null;
                // Default result, used when the configuration has no prerequisites or no location
                // covers them all.
                foundPath = locations[0];
                // Only the first configuration with a matching name is used. If it has no
                // prerequisites, the default above is returned.
                foreach (ConfigProperties config in configList.Values)
                {
                    if (config.Name.Equals(configName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if ((config.Prerequisites != null) && (config.Prerequisites.Count > 0))
                        {
                            prerequisites = config.Prerequisites;
                        }
                        break;
                    }
                }
                if (prerequisites != null)
                {
                    for (int i = 0; i < locations.Count; i++)
                    {
                        // The count is reset for each location, so all prerequisites must be found
                        // under a single location.
                        int prerequisitesCount = -1;
                        string path = locations[i];
                        if (Directory.Exists(path))
                        {
                            // Searches every subfolder of the location, so each product.xml under
                            // it is checked.
                            string[] productFile = Directory.GetFiles(path, "product.xml", SearchOption.AllDirectories);
                            if (productFile.Length > 0)
                            {
                                prerequisitesCount = prerequisites.Count;
                                for (int x = 0; x < productFile.Length; x++)
                                {
                                    // package.xml files are looked for under the product's own
                                    // folder and all its subfolders.
                                    string[] packageFile = Directory.GetFiles(Path.GetDirectoryName(productFile[x]), "package.xml", SearchOption.AllDirectories);
                                    if (packageFile.Length > 0)
                                    {
                                        string prerequisiteCode = string.Empty;
                                        string prerequisiteName = string.Empty;
                                        // A read error is reported and scanning goes on. The code
                                        // then stays empty, so that product cannot match.
                                        try
                                        {
                                            prerequisiteCode = GetPrerequisiteCode(productFile[x]);
                                        }
                                        catch (Exception error)
                                        {
                                            DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore(string.Format("Error reading of the '{0}' file.", productFile[x]), error));
                                        }
                                        bool skip = false;
                                        for (int i_package = 0; i_package < packageFile.Length; i_package++)
                                        {
                                            try
                                            {
                                                prerequisiteName = GetPrerequisiteName(packageFile[i_package]);
                                            }
                                            catch (Exception error)
                                            {
                                                DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore(string.Format("Error reading of the '{0}' file.", packageFile[i_package]), error));
                                            }
                                            if (!string.IsNullOrEmpty(prerequisiteName) && !string.IsNullOrEmpty(prerequisiteCode))
                                            {
                                                // prerequisites is keyed by name with the product
                                                // code as value, and both must match ignoring case.
                                                for (int p = 0; p < prerequisites.Keys.Count; p++)
                                                {
                                                    string name = (string)prerequisites.GetKey(p);
                                                    if (prerequisiteName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        if (prerequisiteCode.Equals((string)prerequisites[name], StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            // For example, with two prerequisites the count
                                                            // starts at 2. The first match leaves 1 and the
                                                            // second reaches 0, which returns this location.
                                                            if (--prerequisitesCount == 0) return path;
                                                            // After one matching package the rest of this
                                                            // product's packages are skipped.
                                                            skip = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            if (skip) break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // No candidates exist, so the empty default is returned after the warning.
                DTEHelperObject.ReportWarning("Could not find Windows SDK installation folders.");
            }
            return foundPath;
        }
        /// <summary>
        /// Builds the path to relDirTo relative to absDirPath. For example, abs "C:\A\B" and rel
        /// "C:\A\C\D" share "C:" and "A", add one "..\" for "B", then "C\D\", giving "..\C\D\".
        /// </summary>
        private string GetRelativeDirectory(string absDirPath, string relDirTo)
        {
            // The added trailing backslash makes the last split element empty, which the loops
            // below rely on.
            if (!absDirPath.EndsWith(@"\")) absDirPath += @"\";
            if (!relDirTo.EndsWith(@"\")) relDirTo += @"\";
            string[] absDirs = absDirPath.Split(new char[] { '\\' });
            string[] relDirs = relDirTo.Split(new char[] { '\\' });
            int length = absDirs.Length < relDirs.Length ? absDirs.Length : relDirs.Length;
            int lastCommonRoot = -1;
            for (int i = 0; i < length; i++)
            {
                // Segments are compared exactly, so "C:\A" and "c:\a" share no common root.
                if (absDirs[i] == relDirs[i])
                {
                    lastCommonRoot = i;
                }
                else
                    break;
            }
            // With no common first segment, relDirTo is returned whole, including the added
            // trailing backslash.
            if (lastCommonRoot == -1) return relDirTo;
            StringBuilder outDir = new StringBuilder();
            for (int i = lastCommonRoot + 1; i < absDirs.Length; ++i)
            {
                // Skips the empty last element, so only real folder names produce "..\".
                if (absDirs[i].Length > 0)
                    outDir.Append(@"..\");
            }
            for (int i = lastCommonRoot + 1; i < relDirs.Length - 1; ++i)
            {
                outDir.Append(relDirs[i] + @"\");
            }
            // The last element is empty, so the result ends with a backslash, or is empty when
            // both paths are the same.
            outDir.Append(relDirs[relDirs.Length - 1]);
            return outDir.ToString();
        }
        private void CreateFileFromTemplate(string filePath, string templateString)
        {
            // FileMode.Create replaces any existing file.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                // Encoding.UTF8 writes a byte order mark before the text.
                using (StreamWriter writer = new StreamWriter(fileStream, Encoding.UTF8))
                {
                    writer.Write(templateString);
                    writer.Flush();
                }
            }
        }
        private void CreateFileFromTemplate(string filePath, byte[] templateData)
        {
            // The bytes are written unchanged, with no encoding step.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                fileStream.Write(templateData, 0, templateData.Length);
                fileStream.Flush();
            }
        }
        /// <summary>
        /// Lists the names of framework folders under InstallRoot, such as "v4.0.30319", that
        /// contain CONFIG\machine.config.
        /// </summary>
        private static ArrayList GetFrameworkVersions()
        {
            ArrayList versionList = new ArrayList();
            // Every exception is swallowed, so a failure returns whatever names were gathered
            // before it, possibly none.
            try
            {
                using (RegistryKey localKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework", false))
                {
                    if (localKey != null)
                    {
                        // installed .Net frameworks
                        string netRootFolder = (string)localKey.GetValue("InstallRoot", string.Empty);
                        if (netRootFolder != string.Empty)
                        {
                            string[] frameworkFolders = Directory.GetDirectories(netRootFolder, "v?.*");
                            for (int i = 0; i < frameworkFolders.Length; i++)
                            {
                                if (File.Exists(Path.Combine(frameworkFolders[i], @"CONFIG\machine.config")))
                                    versionList.Add(Path.GetFileName(frameworkFolders[i]));
                            }
                        }
                    }
                }
            }
            catch { }
            return versionList;
        }
        /// <summary>
        /// Depth-first search that returns the first node whose normalized element name matches
        /// folderId ignoring case, or null.
        /// </summary>
        private XmlElement IterateFolders(XmlNodeList list, string folderId)
        {
            XmlElement foundElem = null;
            foreach (XmlNode node in list)
            {
                // The node's element name is compared, not an attribute value.
                if (NormalizeId(node.Name).Equals(folderId, StringComparison.InvariantCultureIgnoreCase))
                    return node as XmlElement;
                if (node.HasChildNodes)
                {
                    foundElem = IterateFolders(node.ChildNodes, folderId);
                    if (foundElem != null) break;
                }
            }
            return foundElem;
        }
        /// <summary>
        /// Searches below every Folder element in the project XML, at any depth, in document order.
        /// The Folder elements themselves are never compared, only their descendants.
        /// </summary>
        private XmlElement FindFolderById(string folderId)
        {
            XmlElement foundElem = null;
            foreach (XmlNode node in xmlContent.DocumentElement.GetElementsByTagName("Folder"))
            {
                if (node.HasChildNodes)
                {
                    foundElem = IterateFolders(node.ChildNodes, folderId);
                    if (foundElem != null) break;
                }
            }
            return foundElem;
        }
        private XmlElement FindSubFolderByName(XmlElement parentFolderElem, string name)
        {
            XmlElement foundElem = null;
            foreach (XmlNode node in parentFolderElem.ChildNodes)
            { }
            return foundElem;
        }
        /// <summary>
        /// Maps setup project macros to WiX forms. Replacements are exact and case-sensitive, so
        /// the macro text must match as written.
        /// </summary>
        private string ReplaceVDProjMacros(string text)
        {
            string outputString = text;
            outputString = outputString.Replace("$(BuiltOuputPath)", "!(TargetPath)");
            outputString = outputString.Replace("$(Configuration)", "$(ConfigurationName)");
            // For a per-machine install, or a per-user install with system folders, "/UAC=Off"
            // becomes "/UAC=On". For example, "/UAC=Off /q" becomes "/UAC=On /q".
            if (((installScope == "perUser") && hasSystemFolders) || (installScope == "perMachine"))
            {
                if (outputString.Contains("/UAC=Off"))
                    outputString = outputString.Replace("/UAC=Off", "/UAC=On");
            }
            return outputString;
        }
        #endregion
    }
}
