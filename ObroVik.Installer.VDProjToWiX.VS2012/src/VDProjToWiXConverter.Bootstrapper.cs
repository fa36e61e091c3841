/*
 * Finds the bootstrapper package folders on the machine and picks the one whose packages cover a
 * build configuration's prerequisites. It also holds helpers for relative paths, writing template
 * files, framework version lookup, finding folders in the loaded project XML and rewriting project
 * macros. GetBootstrapperLocations builds the candidate folders in a fixed probe order.
 * FindBootstrapperDirectory then walks them in that order, reading each product.xml with
 * GetPrerequisiteCode and its package.xml files with GetPrerequisiteName. The static searchText
 * field is state shared between GetBootstrapperLocations and IsTextExists. Read failures are
 * reported through DTEHelperObject and the scan goes on.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using Microsoft.Win32;
using System.Text;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
        /// <summary>
        /// Reads the Path value under HKLM\SOFTWARE\Microsoft\GenericBootstrapper\&lt;version&gt;
        /// and returns that folder's parent. It does so only when the parent holds a BootStrapper
        /// folder with at least one subfolder. Otherwise it returns an empty string, as it also
        /// does when the key or value is missing. Callers append BootStrapper themselves.
        /// </summary>
        private static string GetGenericBootstrapperPath(string bootstrapperVersion)
        {
            string path = string.Empty;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\GenericBootstrapper\" + bootstrapperVersion, false))
            {
                if (key != null)
                {
                    path = (string)key.GetValue("Path", string.Empty);
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Combining with ..\ and normalising with GetFullPath moves up one level
                        // whether or not the value ends in a backslash: C:\A\B and C:\A\B\ both
                        // become C:\A\.
                        path = Path.GetFullPath(Path.Combine(path, @"..\"));
                        if (!Directory.Exists(Path.Combine(path, "BootStrapper")))
                            path = string.Empty;
                        else
                        {
                            string[] folders = Directory.GetDirectories(Path.Combine(path, "BootStrapper"));
                            if (folders.Length == 0)
                                path = string.Empty;
                        }
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// Predicate for List.Exists, which passes only one argument, so the value to look for
        /// comes from the static searchText field. That field must be set just before each Exists
        /// call. The match is on the whole string and ignores case under the invariant culture.
        /// </summary>
        private static bool IsTextExists(string s)
        {
            if (CaseInsensitiveComparer.DefaultInvariant.Compare(s, searchText) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Builds the ordered list of candidate folders, and the order is the priority:
        /// FindBootstrapperDirectory defaults to the first entry and searches in this order. The
        /// ClickOnce root is added as is, while every other root gets BootStrapper appended. The
        /// v10.0A, v10.0, v8.1A and v8.0A roots are added without a check. From v7.1 on, a root is
        /// added only when no entry equals the raw root path, before BootStrapper is appended,
        /// ignoring case.
        /// </summary>
        private List<string> GetBootstrapperLocations()
        {
            List<string> bootstrapperLocations = new List<string>();
            string path = GetClickOnceBootstrapperRootDirectory();
            if (!string.IsNullOrEmpty(path))
                bootstrapperLocations.Add(path);

            path = GetSDKRootDirectory("v10.0A");
            if (!string.IsNullOrEmpty(path))
                bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));

            path = GetSDKRootDirectory("v10.0");
            if (!string.IsNullOrEmpty(path))
                bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));

            // Windows SDK 8.1A
            path = GetSDKRootDirectory("v8.1A");
            if (!string.IsNullOrEmpty(path))
                bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));

            // Windows SDK 8.0A
            path = GetSDKRootDirectory("v8.0A");
            if (!string.IsNullOrEmpty(path))
                bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));

            // Windows SDK 7.1
            path = GetSDKRootDirectory("v7.1");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!bootstrapperLocations.Exists(IsTextExists))
                    bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));
            }

            // Windows SDK 7.0A
            path = GetSDKRootDirectory("v7.0A");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!bootstrapperLocations.Exists(IsTextExists))
                    bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));
            }

            // Windows SDK 6.0A
            path = GetSDKRootDirectory("v6.0A");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!bootstrapperLocations.Exists(IsTextExists))
                    bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));
            }

            path = GetGenericBootstrapperPath("3.5");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!bootstrapperLocations.Exists(IsTextExists))
                    bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));
            }

            path = GetGenericBootstrapperPath("4.0");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!bootstrapperLocations.Exists(IsTextExists))
                    bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));
            }

            // Dev11 as part of GenericBootstrapper Home
            path = GetGenericBootstrapperPath("11.0");
            if (!string.IsNullOrEmpty(path))
            {
                searchText = path;
                if (!bootstrapperLocations.Exists(IsTextExists))
                    bootstrapperLocations.Add(Path.Combine(path, "BootStrapper"));
            }

            // Last probe is the sdkInstallRootv2.0 value under the .NETFramework key, checked the
            // same way as the roots above; a missing key or value adds nothing.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework", false))
            {
                if (key != null)
                {
                    string bootstrapperPath = (string)key.GetValue("sdkInstallRootv2.0", string.Empty);
                    if (!string.IsNullOrEmpty(bootstrapperPath))
                    {
                        searchText = bootstrapperPath;
                        if (!bootstrapperLocations.Exists(IsTextExists))
                            bootstrapperLocations.Add(Path.Combine(bootstrapperPath, "BootStrapper"));
                    }
                }
            }

            return bootstrapperLocations;
        }

        /// <summary>
        /// Returns the Microsoft SDKs\ClickOnce Bootstrapper folder under the 32-bit Program Files
        /// folder when it exists and has at least one subfolder, otherwise an empty string. The
        /// path is already the package root, so no BootStrapper segment is appended to it.
        /// </summary>
        private static string GetClickOnceBootstrapperRootDirectory()
        {
            string clickOnceBootstrapperRootDirectory = string.Empty;
            string clickOnceBootstrapperPathx86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft SDKs\ClickOnce Bootstrapper");
            if (Directory.Exists(clickOnceBootstrapperPathx86))
            {
                string[] folders = Directory.GetDirectories(clickOnceBootstrapperPathx86);
                if (folders.Length > 0)
                    clickOnceBootstrapperRootDirectory = clickOnceBootstrapperPathx86;
            }

            return clickOnceBootstrapperRootDirectory;
        }

        /// <summary>
        /// Goes up one level from the system folder and into Microsoft.NET. With a system folder of
        /// C:\W\System32 the result is C:\W\Microsoft.NET\, trailing backslash included.
        /// </summary>
        private string GetRootFrameworkFolder()
        {
            string systemRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"..\");
            return Path.GetFullPath(Path.Combine(systemRootPath, @"Microsoft.NET\"));
        }

        /// <summary>
        /// Returns the trimmed ProductCode attribute of a product.xml root element, or an empty
        /// string when the file or attribute is missing. Parse errors are not caught here;
        /// FindBootstrapperDirectory catches and reports them.
        /// </summary>
        private string GetPrerequisiteCode(string fileName)
        {
            if (File.Exists(fileName))
            {
                XmlDocument xd = new XmlDocument();
                XmlTextReader reader = null;
                try
                {
                    reader = new XmlTextReader(fileName);
                    // With no resolver set, external DTDs and entities named in the file are not
                    // resolved during Load.
                    reader.XmlResolver = null;
                    xd.Load(reader);
                }
                finally
                {
                    // Closing in finally releases the file even when Load throws on malformed XML.
                    if (reader != null)
                        reader.Close();
                }

                XmlElement root = xd.DocumentElement;
                if (root.HasAttributes)
                {
                    XmlAttribute attr = root.Attributes["ProductCode"];
                    if (attr != null)
                        return attr.Value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up a package name in two steps. The root Name attribute gives a key, and the
        /// result is the text of the first child under Strings whose own Name attribute matches
        /// that key, ignoring case. For Name=DisplayName and a Strings child &lt;String
        /// Name=DisplayName&gt;Foo&lt;/String&gt; it returns Foo. It returns an empty string when
        /// any of these parts is missing, and load errors propagate to the caller.
        /// </summary>
        private string GetPrerequisiteName(string fileName)
        {
            if (File.Exists(fileName))
            {
                XmlDocument xd = new XmlDocument();
                XmlTextReader reader = null;
                try
                {
                    reader = new XmlTextReader(fileName);
                    reader.XmlResolver = null;
                    xd.Load(reader);
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }

                XmlElement root = xd.DocumentElement;
                if (root.HasAttributes)
                {
                    XmlAttribute attr = root.Attributes["Name"];
                    if (attr != null)
                    {
                        string resName = attr.Value.Trim();
                        if (!string.IsNullOrEmpty(resName))
                        {
                            XmlElement resourceElement = root["Strings"];
                            if (resourceElement != null)
                            {
                                if (resourceElement.HasChildNodes)
                                {
                                    XmlNode node;
                                    XmlNodeList nodes = resourceElement.ChildNodes;
                                    for (int i = 0; i < nodes.Count; i++)
                                    {
                                        node = nodes[i];
                                        // Children with no content are skipped, which also keeps
                                        // FirstChild below from being null.
                                        if (node.HasChildNodes)
                                        {
                                            attr = node.Attributes["Name"];
                                            if (attr != null)
                                            {
                                                if (attr.Value.Trim().Equals(resName, StringComparison.InvariantCultureIgnoreCase))
                                                    return node.FirstChild.Value.Trim();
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
        /// Picks the bootstrapper folder for the named configuration. The first candidate is the
        /// result when the configuration is not found, has no prerequisites, or no folder covers
        /// all of them. Otherwise the first folder in which every prerequisite is matched by name
        /// and product code is returned. With no candidates at all, a warning is reported and an
        /// empty string is returned.
        /// </summary>
        private string FindBootstrapperDirectory(string configName)
        {
            string foundPath = string.Empty;
            string[] files;
            string[] packageXmlFiles;
            string code;
            string name;
            int count;

            List<string> bootstrapperLocations = GetBootstrapperLocations();
            if (bootstrapperLocations.Count > 0)
            {
                SortedList prerequisites = null;
                foundPath = bootstrapperLocations[0];

                // Only the first configuration whose name matches, ignoring case, is used; both
                // branches leave the loop.
                foreach (ConfigProperties cp in configList.Values)
                {
                    if (cp.Name.Equals(configName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (cp.Prerequisites == null || cp.Prerequisites.Count == 0)
                            break;
                        else
                        {
                            prerequisites = cp.Prerequisites;
                            break;
                        }
                    }
                }

                if (prerequisites != null)
                {
                    for (int i = 0; i < bootstrapperLocations.Count; i++)
                    {
                        // count is reset for each folder and holds the prerequisites still
                        // unmatched there. With two prerequisites both found, it goes from 2 to 1
                        // to 0 and that folder is returned. If one is missing, count stays at 1
                        // and the next folder is tried.
                        count = -1;
                        string bootstrapperPath = bootstrapperLocations[i];
                        if (Directory.Exists(bootstrapperPath))
                        {
                            files = Directory.GetFiles(bootstrapperPath, "product.xml", SearchOption.AllDirectories);
                            if (files.Length > 0)
                            {
                                count = prerequisites.Count;
                                for (int j = 0; j < files.Length; j++)
                                {
                                    // A product.xml counts only when at least one package.xml lies
                                    // in its folder or below. The product code comes from
                                    // product.xml and the name from each package.xml in turn.
                                    packageXmlFiles = Directory.GetFiles(Path.GetDirectoryName(files[j]), "package.xml", SearchOption.AllDirectories);
                                    if (packageXmlFiles.Length > 0)
                                    {
                                        code = string.Empty;
                                        name = string.Empty;

                                        // A file that fails to parse is reported and the scan goes
                                        // on; code then stays empty, so this product cannot match.
                                        try
                                        {
                                            code = GetPrerequisiteCode(files[j]);
                                        }
                                        catch (Exception ex)
                                        {
                                            DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore(string.Format("Error reading of the '{0}' file.", files[j]), ex));
                                        }

                                        bool needBreak = false;
                                        foreach (string filePath in packageXmlFiles)
                                        {
                                            try
                                            {
                                                name = GetPrerequisiteName(filePath);
                                            }
                                            catch (Exception ex)
                                            {
                                                DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore(string.Format("Error reading of the '{0}' file.", filePath), ex));
                                            }

                                            // A prerequisite matches when the name equals a
                                            // SortedList key and the code equals that key's value,
                                            // both compared ignoring case.
                                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(code))
                                            {
                                                for (int j2 = 0; j2 < prerequisites.Keys.Count; j2++)
                                                {
                                                    string prerequisiteName = (string)prerequisites.GetKey(j2);
                                                    if (name.Equals(prerequisiteName, StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        if (code.Equals((string)prerequisites[prerequisiteName], StringComparison.InvariantCultureIgnoreCase))
                                                        {
                                                            if (--count == 0)
                                                                return bootstrapperPath;
                                                            else
                                                            {
                                                                // After one match the remaining package.xml files of
                                                                // this product are skipped, so one product.xml
                                                                // lowers count at most once.
                                                                needBreak = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            if (needBreak)
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
                DTEHelperObject.ReportWarning("Could not find Windows SDK installation folders.");

            return foundPath;
        }

        /// <summary>
        /// Makes relDirTo relative to absDirPath. Both get a trailing backslash and are split on
        /// backslashes, and their shared leading segments are found with a case-sensitive
        /// comparison. The result is ..\ for each remaining segment of absDirPath, then the rest of
        /// relDirTo. For C:\a\b and C:\a\c\d the shared part is C: and a, giving ..\c\d\. Equal
        /// paths give an empty string. When even the first segment differs, such as another drive,
        /// relDirTo is returned with its added backslash.
        /// </summary>
        private string GetRelativeDirectory(string absDirPath, string relDirTo)
        {
            if (!absDirPath.EndsWith("\\"))
                absDirPath += "\\";

            if (!relDirTo.EndsWith("\\"))
                relDirTo += "\\";

            string[] absDirs = absDirPath.Split(new char[] { '\\' });
            string[] relDirs = relDirTo.Split(new char[] { '\\' });
            int len = absDirs.Length < relDirs.Length ? absDirs.Length : relDirs.Length;
            int lastCommonRoot = -1;
            for (int i = 0; i < len; i++)
            {
                if (absDirs[i] != relDirs[i])
                    break;
                lastCommonRoot = i;
            }

            if (lastCommonRoot == -1)
                return relDirTo;

            StringBuilder sb = new StringBuilder();
            for (int i = lastCommonRoot + 1; i < absDirs.Length; i++)
            {
                // The empty last segment left by the added trailing backslash is skipped, so it
                // adds no extra ..\.
                if (absDirs[i].Length > 0)
                    sb.Append(@"..\");
            }

            for (int i = lastCommonRoot + 1; i < relDirs.Length - 1; i++)
                sb.Append(relDirs[i] + @"\");

            sb.Append(relDirs[relDirs.Length - 1]);
            return sb.ToString();
        }

        /// <summary>
        /// Writes text as UTF-8, creating the file or truncating an existing one. Encoding.UTF8
        /// makes the writer put a byte order mark at the start.
        /// </summary>
        private void CreateFileFromTemplate(string filePath, string templateString)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    sw.Write(templateString);
                    sw.Flush();
                }
            }
        }

        private void CreateFileFromTemplate(string filePath, byte[] templateData)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                fs.Write(templateData, 0, templateData.Length);
                fs.Flush();
            }
        }

        /// <summary>
        /// Returns the names of framework folders under the InstallRoot registry value, such as
        /// v4.0.30319, that contain CONFIG\machine.config. Any exception ends the scan silently and
        /// the names found so far are returned, so the list may be empty.
        /// </summary>
        private static ArrayList GetFrameworkVersions()
        {
            ArrayList list = new ArrayList();
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework", false))
                {
                    if (key != null)
                    {
                        string root = (string)key.GetValue("InstallRoot", string.Empty);
                        if (root != string.Empty)
                        {
                            string[] folders = Directory.GetDirectories(root, "v?.*");
                            for (int i = 0; i < folders.Length; i++)
                            {
                                if (File.Exists(Path.Combine(folders[i], @"CONFIG\machine.config")))
                                    list.Add(Path.GetFileName(folders[i]));
                            }
                        }
                    }
                }
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Depth-first search for the first node whose name, after NormalizeId, equals folderId
        /// ignoring case. A matching node's children are not searched. The match is cast with as,
        /// so a node that is not an element yields null, as does no match at all.
        /// </summary>
        private XmlElement IterateFolders(XmlNodeList list, string folderId)
        {
            XmlElement foundElem = null;
            foreach (XmlNode nd in list)
            {
                if (NormalizeId(nd.Name).Equals(folderId, StringComparison.InvariantCultureIgnoreCase))
                    return nd as XmlElement;
                else if (nd.HasChildNodes)
                {
                    foundElem = IterateFolders(nd.ChildNodes, folderId);
                    if (foundElem != null)
                        break;
                }
            }

            return foundElem;
        }

        /// <summary>
        /// Searches the descendants of every Folder element in xmlContent, in document order, and
        /// returns the first match or null. The Folder elements' own names are not compared.
        /// </summary>
        private XmlElement FindFolderById(string folderId)
        {
            XmlElement foundElem = null;
            XmlNodeList nodes = xmlContent.DocumentElement.GetElementsByTagName("Folder");

            foreach (XmlNode nd in nodes)
            {
                if (nd.HasChildNodes)
                {
                    foundElem = IterateFolders(nd.ChildNodes, folderId);
                    if (foundElem != null)
                        break;
                }
            }

            return foundElem;
        }

        private XmlElement FindSubFolderByName(XmlElement parentFolderElem, string name)
        {
            XmlElement foundElem = null;
            foreach (XmlNode nd in parentFolderElem.ChildNodes)
            {
            }

            return foundElem;
        }

        /// <summary>
        /// Replaces every occurrence literally and case-sensitively: $(BuiltOuputPath), spelled as
        /// here, becomes !(TargetPath), and $(Configuration) becomes $(ConfigurationName).
        /// </summary>
        private string ReplaceVDProjMacros(string text)
        {
            string result = text;
            result = result.Replace("$(BuiltOuputPath)", "!(TargetPath)");
            result = result.Replace("$(Configuration)", "$(ConfigurationName)");

            // A perMachine install, or a perUser one that uses system folders, turns every
            // /UAC=Off into /UAC=On; any other scope leaves the text as it is.
            if ((installScope == "perUser" && hasSystemFolders) || installScope == "perMachine")
            {
                if (result.Contains("/UAC=Off"))
                    result = result.Replace("/UAC=Off", "/UAC=On");
            }

            return result;
        }
    }
}
