/*
 * Helper methods of the converter. They turn numeric setting codes from a setup project into WiX
 * attribute strings, and they look up elements in the generated WiX document. They also find the
 * real source path of dependency files. Resolution starts in ResolveDependencies or
 * ResolveDependentFile, which pass files without a directory part to ResolveFile. ResolveFile
 * tries these places in turn: the owner's folder, the solution's reference lists, the referenced
 * project files, the GAC and the system folder. The methods share the instance state wsxContent,
 * fileList, shortcutList, _solutionProjects, languageId and WiXProjectDirectory. Project info
 * strings in _solutionProjects are ';'-separated: item 1 is a project file path and item 3 holds
 * newline-separated references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.IO;

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
        /// <summary>
        /// Finds the first Property element whose Id is WIXUI_INSTALLDIR, ignoring case, and sets
        /// its Value to elem's Id. Elements are matched by qualified name, with no namespace. A
        /// Value attribute is only overwritten, never added, so a Property without Value is left
        /// alone. Nothing happens when wsxContent or elem is null.
        /// </summary>
        private void SetINSTALLDIRProperty(XmlElement elem)
        {
            // set the WIXUI_INSTALLDIR value the WiX project to Id of the primary folder
            //
            if (wsxContent != null && elem != null)
            {
                XmlNodeList nodes = wsxContent.WxsDocument.GetElementsByTagName("Property");
                if (nodes.Count > 0)
                {
                    XmlAttribute attr;
                    foreach (XmlNode node in nodes)
                    {
                        attr = node.Attributes["Id"];
                        if (attr != null && attr.Value.Equals("WIXUI_INSTALLDIR", StringComparison.InvariantCultureIgnoreCase))
                        {
                            attr = node.Attributes["Value"];
                            if (attr == null)
                                break;
                            attr.Value = elem.Attributes["Id"].Value;
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first Directory element in the WiX namespace whose Id equals property,
        /// ignoring case, or null. The lookup is namespace-aware, unlike GetDirectoryByName, which
        /// matches by qualified name only.
        /// </summary>
        private XmlElement FindDirectoryByProperty(string property, WixFiles wixOutput)
        {
            XmlNodeList nodes = wixOutput.WxsDocument.GetElementsByTagName("Directory", WixFiles.WixNamespaceUri);
            XmlAttribute attr;
            if (nodes.Count > 0)
            {
                foreach (XmlNode node in nodes)
                {
                    attr = node.Attributes["Id"];
                    if (attr != null && attr.Value.Equals(property, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return node as XmlElement;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Depth-first search of a folder tree in which each folder's identity is its normalized
        /// element name. Returns the normalized Property attribute of the first match, or an empty
        /// string. A matching folder's own children are never searched. A match without a Property
        /// attribute returns empty, so the caller's loop goes on to later siblings.
        /// </summary>
        private string GetFolderProperty(XmlNodeList folders, string folderId)
        {
            XmlNode node;
            XmlAttribute attr;

            string result = string.Empty;
            for (int i = 0; i < folders.Count; i++)
            {
                node = folders[i];
                // The folder Id lives in the element name, not in an attribute, so the name is
                // normalized before it is compared with folderId.
                if (NormalizeId(node.Name).Equals(folderId, StringComparison.InvariantCultureIgnoreCase))
                {
                    attr = node.Attributes["Property"];
                    if (attr == null)
                        break;
                    result = NormalizeId(attr.Value);
                    break;
                }

                // Only a non-empty result stops the loop, so a subtree without a match lets the
                // scan continue with the next sibling.
                if (node.HasChildNodes)
                {
                    result = GetFolderProperty(node.ChildNodes, folderId);
                    if (!string.IsNullOrEmpty(result))
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the first Fragment, matched by qualified name and without a namespace, whose Id
        /// equals id ignoring case, or null.
        /// </summary>
        private XmlNode GetFragmentByID(WixFiles wixOutput, string id)
        {
            XmlNodeList nodes = wixOutput.WxsDocument.GetElementsByTagName("Fragment");
            XmlAttribute attr;
            if (nodes.Count > 0)
            {
                foreach (XmlNode node in nodes)
                {
                    attr = node.Attributes["Id"];
                    if (attr != null && attr.Value.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return node;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Matches Directory elements on their Name attribute rather than Id, ignoring case. The
        /// first one in document order wins, or null is returned.
        /// </summary>
        private XmlNode GetDirectoryByName(WixFiles wixOutput, string name)
        {
            XmlNodeList nodes = wixOutput.WxsDocument.GetElementsByTagName("Directory");
            XmlAttribute attr;
            if (nodes.Count > 0)
            {
                foreach (XmlNode node in nodes)
                {
                    attr = node.Attributes["Name"];
                    if (attr != null && attr.Value.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return node;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// A missing attribute gives an empty string, never null, so callers can compare or
        /// concatenate the result directly.
        /// </summary>
        private string GetXmlAttributeValue(XmlElement element, string name)
        {
            XmlAttribute attr = element.Attributes[name];
            if (attr != null)
                return attr.Value;
            return string.Empty;
        }
        /// <summary>
        /// The code-to-string mappers below share one pattern: listed codes map to WiX values, and
        /// every other input, including null or an empty string, falls to the default return. Here
        /// anything but "1" or "2" yields "x86".
        /// </summary>
        private string TargetPlatformIndex2Platform(string index)
        {
            switch (index)
            {
                case "1":
                    return "x64";
                case "2":
                    return "ia64";
            }
            return "x86";
        }
        /// <summary>
        /// Codes "1" and "3" choose the low and high values; "2" and any unknown code give
        /// "medium".
        /// </summary>
        private string ApplicationProtection2Isolation(string index)
        {
            switch (index)
            {
                case "1":
                    return "low";
                case "3":
                    return "high";
            }
            return "medium";
        }
        /// <summary>
        /// Only "0" is replaced, by the decimal LCID of the installed UI culture. Every other value
        /// is returned unchanged, whether it is a numeric id or a name.
        /// </summary>
        private string Language2LCID(string language)
        {
            // language can be Id or Name
            if (language == "0")
                return CultureInfo.InstalledUICulture.LCID.ToString();
            return language;
        }
        /// <summary>
        /// Works with InstallScope2Privileges as a chain: "true" in any case gives "perMachine" and
        /// then "elevated"; "False" or any other text gives "perUser" and then "limited".
        /// </summary>
        private string AllUsers2InstallScope(string value)
        {
            if (value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                return "perMachine";
            return "perUser";
        }
        /// <summary>
        /// The comparison ignores case, so "PERMACHINE" also gives "elevated".
        /// </summary>
        private string InstallScope2Privileges(string value)
        {
            if (value.Equals("perMachine", StringComparison.InvariantCultureIgnoreCase))
                return "elevated";
            return "limited";
        }
        /// <summary>
        /// "1" and "4" are the only codes with their own values; every other code means
        /// "setupfile".
        /// </summary>
        private string PackageFilesAs2String(string value)
        {
            switch (value)
            {
                case "1":
                    return "uncompressed";
                case "4":
                    return "cabinet";
            }
            return "setupfile";
        }
        /// <summary>
        /// Only "1" means unlimited; any other value, including empty, gives "custom".
        /// </summary>
        private string CabType2String(string value)
        {
            if (value == "1")
                return "unlimited";
            return "custom";
        }
        /// <summary>
        /// "1" disables compression and "3" chooses size; everything else, "2" included, gives
        /// "speed".
        /// </summary>
        private string Compression2String(string value)
        {
            switch (value)
            {
                case "1":
                    return "none";
                case "3":
                    return "size";
            }
            return "speed";
        }
        /// <summary>
        /// Unlisted codes default to "Absolute".
        /// </summary>
        private string PrerequisitesLocation2String(string value)
        {
            switch (value)
            {
                case "1":
                    return "HomeSite";
                case "2":
                    return "Relative";
            }
            return "Absolute";
        }
        /// <summary>
        /// The test is inverted: only "1" gives "Default", and every other value, empty included,
        /// gives "Loose".
        /// </summary>
        private string PackageAs2String(string value)
        {
            if (value != "1")
                return "Loose";
            return "Default";
        }
        /// <summary>
        /// Codes "2" to "5" choose a registration kind; "1" and any unknown code give
        /// "DoNotRegister".
        /// </summary>
        private string Register2String(string value)
        {
            switch (value)
            {
                case "2":
                    return "COM";
                case "3":
                    return "COMRelativePath";
                case "4":
                    return "COMSelfReg";
                case "5":
                    return "Font";
            }
            return "DoNotRegister";
        }
        /// <summary>
        /// Only "3" and "7" change the window state; all other codes give "normal".
        /// </summary>
        private string ShowCmd2String(string value)
        {
            switch (value)
            {
                case "3":
                    return "maximized";
                case "7":
                    return "minimized";
            }
            return "normal";
        }
        /// <summary>
        /// Codes "2", "3", "4" and "7" choose typed values; any other code, "1" included, gives
        /// "string".
        /// </summary>
        private string RegistryValueType2String(string value)
        {
            switch (value)
            {
                case "2":
                    return "expandable";
                case "3":
                    return "integer";
                case "4":
                    return "binary";
                case "7":
                    return "multiString";
            }
            return "string";
        }
        /// <summary>
        /// Unlike the other mappers, an unknown code gives an empty string rather than a default
        /// root.
        /// </summary>
        private string RegistryRoot2String(string value)
        {
            switch (value)
            {
                case "1":
                    return "HKLM";
                case "2":
                    return "HKCU";
                case "3":
                    return "HKCR";
                case "4":
                    return "HKU";
            }
            return string.Empty;
        }
        /// <summary>
        /// Group names are matched case-sensitively. "Built" and "XmlSerializer" both map to
        /// Binaries, and any other name, empty included, gives All.
        /// </summary>
        private WiXProjectOutputGroups OutputGroupName2WiXValue(string groupName)
        {
            switch (groupName)
            {
                case "LocalizedResourceDlls":
                    return WiXProjectOutputGroups.Satellites;
                case "ContentFiles":
                    return WiXProjectOutputGroups.Content;
                case "Built":
                case "XmlSerializer":
                    return WiXProjectOutputGroups.Binaries;
                case "SourceFiles":
                    return WiXProjectOutputGroups.Sources;
                case "Symbols":
                    return WiXProjectOutputGroups.Symbols;
                case "Documentation":
                    return WiXProjectOutputGroups.Documents;
            }
            return WiXProjectOutputGroups.All;
        }
        /// <summary>
        /// Scans every key and compares it with the output's GUID ignoring case, so a key that
        /// differs only in letter case still matches. The stored value is cast to string. Returns
        /// an empty string when there is no table, the table is empty or no key matches.
        /// </summary>
        private string GetProjectInfo(FileProperties projectOutput)
        {
            if (_solutionProjects != null && _solutionProjects.Count > 0)
            {
                foreach (string id in _solutionProjects.Keys)
                {
                    if (id.Equals(projectOutput.ProjectOutputGuid, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return (string)_solutionProjects[id];
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Both GUIDs pass through GetGuidInSafeFormat, so differently formatted GUIDs for the same
        /// project compare equal. The match also needs a canonical output-group name, the same
        /// output group and the same folder (ignoring case). The first match in fileList's
        /// enumeration order is returned, or null.
        /// </summary>
        private FileProperties FindProjectOutput(string projectGuid, string folderId, WiXProjectOutputGroups outputGroup)
        {
            projectGuid = VDProjToWiXPackage.GetGuidInSafeFormat(projectGuid);
            foreach (FileProperties file in fileList.Values)
            {
                if (!string.IsNullOrEmpty(file.ProjectOutputGroupCanonicalName)
                    && VDProjToWiXPackage.GetGuidInSafeFormat(file.ProjectOutputGuid).Equals(projectGuid, StringComparison.InvariantCultureIgnoreCase)
                    && file.ProjectOutputGroupValue == outputGroup
                    && file.Folder.Equals(folderId, StringComparison.InvariantCultureIgnoreCase))
                {
                    return file;
                }
            }
            return null;
        }
        /// <summary>
        /// Matches on project reference name and output group only, with no folder condition, so
        /// the first output of that group in any folder is returned.
        /// </summary>
        private FileProperties FindProjectOutput(string projectName, WiXProjectOutputGroups outputGroup)
        {
            foreach (FileProperties file in fileList.Values)
            {
                if (!string.IsNullOrEmpty(file.ProjectOutputGroupCanonicalName)
                    && file.ProjectReferenceName.Equals(projectName, StringComparison.InvariantCultureIgnoreCase) &&
                    file.ProjectOutputGroupValue == outputGroup)
                {
                    return file;
                }
            }
            return null;
        }
        /// <summary>
        /// Collects the Ids of all shortcuts whose FolderProperty equals dirId with an exact,
        /// case-sensitive comparison. The result is an empty array when none match.
        /// </summary>
        private string[] FindShortcuts(string dirId)
        {
            List<string> result = new List<string>();
            foreach (ShortcutProperties link in shortcutList.Values)
            {
                if (link.FolderProperty.Equals(dirId))
                {
                    result.Add(link.Id);
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Replaces every character that is not a letter, digit, '_' or '.' with '_'. It then
        /// counts non-excluded files with the same GUID whose reference name starts with that
        /// sanitized name. For example, "My App" with two such files gives variableName "My_App",
        /// refTag "_2" and the result "My_App_2". With no such files, refTag stays empty and the
        /// sanitized name is returned.
        /// </summary>
        private string NormalizeProjectOutputName(string outputName, string guid, string folderId, WiXProjectOutputGroups outputGroup, ref string variableName, ref string refTag)
        {
            refTag = string.Empty;
            int count = 0;
            string rootName = string.Empty;

            // char.IsLetterOrDigit accepts any Unicode letter, so accented or non-Latin letters
            // are kept; only punctuation, spaces and symbols become '_'.
            foreach (char ch in outputName)
            {
                if (ch == '_' || ch == '.' || char.IsLetterOrDigit(ch))
                {
                    rootName += ch;
                }
                else
                {
                    rootName += '_';
                }
            }
            if (!rootName.Equals(outputName))
            {
                outputName = rootName;
            }
            // StartsWith uses the default culture-sensitive, case-sensitive comparison. Because it
            // is a prefix test, names such as "My_App" and "My_App.Core" are both counted for
            // "My_App".
            foreach (FileProperties file in fileList.Values)
            {
                if (!file.Exclude && !string.IsNullOrEmpty(file.ProjectReferenceName) &&
                    file.ProjectReferenceName.StartsWith(outputName) &&
                    !string.IsNullOrEmpty(file.ProjectOutputGuid) &&
                    file.ProjectOutputGuid.Equals(guid, StringComparison.InvariantCultureIgnoreCase))
                {
                    count++;
                }
            }
            // variableName always receives the sanitized name without the numeric suffix, even
            // when the returned name has one.
            variableName = outputName;
            if (count > 0)
            {
                refTag = "_" + count.ToString();
                outputName += refTag;
            }
            return outputName;
        }
        /// <summary>
        /// Chooses an embedded XML string by the instance's languageId and returns the Value of its
        /// Property whose Id matches propertyId, ignoring case. A languageId outside the listed
        /// cases leaves xml empty, so the result is an empty string. The resource is parsed again
        /// on every call.
        /// </summary>
        private string Property2LocalizedString(string propertyId)
        {
            // only predefined properties
            string xml = string.Empty;
            switch (languageId)
            {
                case "0":
                    xml = ResData.Base0;
                    break;
                case "1028":
                    xml = ResData.Base1028;
                    break;
                case "1029":
                    xml = ResData.Base1029;
                    break;
                case "1031":
                    xml = ResData.Base1031;
                    break;
                case "1033":
                    xml = ResData.Base1033;
                    break;
                case "1036":
                    xml = ResData.Base1036;
                    break;
                case "1040":
                    xml = ResData.Base1040;
                    break;
                case "1041":
                    xml = ResData.Base1041;
                    break;
                case "1042":
                    xml = ResData.Base1042;
                    break;
                case "1045":
                    xml = ResData.Base1045;
                    break;
                case "1046":
                    xml = ResData.Base1046;
                    break;
                case "1049":
                    xml = ResData.Base1049;
                    break;
                case "1055":
                    xml = ResData.Base1055;
                    break;
                case "2052":
                    xml = ResData.Base2052;
                    break;
                case "3082":
                    xml = ResData.Base3082;
                    break;
            }

            // Any parse failure in the resource text is swallowed by the empty catch, so the
            // caller gets an empty string, never an exception.
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xml);
                    XmlNodeList nodes = xmlDoc.GetElementsByTagName("Property");
                    if (nodes.Count > 0)
                    {
                        XmlAttribute attr;
                        foreach (XmlNode node in nodes)
                        {
                            attr = node.Attributes["Id"];
                            if (attr != null && attr.Value.Equals(propertyId, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A matching Property without a Value attribute stops the search
                                // and gives an empty string, even if later Property elements share
                                // the Id.
                                attr = node.Attributes["Value"];
                                if (attr == null)
                                    break;
                                return attr.Value;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Unknown custom-action file type codes give an empty string, not a default type.
        /// </summary>
        private string CAFileTypeToString(string value)
        {
            switch (value)
            {
                case "1":
                    return "DLL";
                case "2":
                    return "EXE";
                case "3":
                    return "JS";
                case "4":
                    return "VBS";
            }
            return string.Empty;
        }
        /// <summary>
        /// An unknown code gives an empty string, so no install phase is chosen.
        /// </summary>
        private string InstallAction2String(string value)
        {
            switch (value)
            {
                case "1":
                    return "Install";
                case "2":
                    return "Commit";
                case "3":
                    return "Rollback";
                case "4":
                    return "Uninstall";
            }
            return string.Empty;
        }
        /// <summary>
        /// A path here is any string containing either directory separator: "Lib.dll" is false and
        /// "bin\Lib.dll" is true. Existence is not checked. Callers use it to decide whether a
        /// SourcePath still needs resolving.
        /// </summary>
        private static bool IsPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return path.IndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0;
        }
        /// <summary>
        /// Looks only at direct children. The first child whose name matches, ignoring case, ends
        /// the search. Its text is returned only when its first child is a Text node, so an empty
        /// element or a CDATA or whitespace first child gives an empty string.
        /// </summary>
        private string GetTextValueByNodeName(XmlNode parentNode, string name)
        {
            if (parentNode.HasChildNodes)
            {
                foreach (XmlNode node in parentNode.ChildNodes)
                {
                    if (node.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Text)
                            return node.FirstChild.Value;
                        break;
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Reads a project file and lists reference locations. For each Reference, HintPath text is
        /// preferred and the Include attribute is the fallback; ComReference elements are read the
        /// same way. ComReference elements are read only when at least one Reference exists.
        /// Otherwise the document is searched for AssemblyReference elements, and their
        /// RelativePath is taken. Load or parse errors are swallowed, so the list holds whatever
        /// was gathered before the failure, possibly nothing.
        /// </summary>
        private ArrayList GetReferenceList(string projectPath)
        {
            ArrayList reflist = new ArrayList();
            XmlDocument xmlDoc = null;
            try
            {
                xmlDoc = new XmlDocument();
                // With no resolver, external resources such as DTDs named in the project file are
                // not fetched during Load.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(projectPath);
                // "Reference"
                XmlNodeList nodes = xmlDoc.GetElementsByTagName("Reference");
                if (nodes != null && nodes.Count > 0)
                {
                    string path;
                    XmlAttribute attr = null;
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        path = GetTextValueByNodeName(nodes[i], "HintPath");
                        if (string.IsNullOrEmpty(path))
                        {
                            attr = nodes[i].Attributes["Include"];
                            if (attr != null)
                                path = attr.Value;
                        }

                        if (!string.IsNullOrEmpty(path))
                        {
                            reflist.Add(path);
                        }
                    }
                    
                    // "ComReference"
                    nodes = xmlDoc.GetElementsByTagName("ComReference");
                    if (nodes != null && nodes.Count > 0)
                    {
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            path = GetTextValueByNodeName(nodes[i], "HintPath");
                            if (string.IsNullOrEmpty(path))
                            {
                                attr = nodes[i].Attributes["Include"];
                                if (attr != null)
                                    path = attr.Value;
                            }

                            if (!string.IsNullOrEmpty(path))
                            {
                                reflist.Add(path);
                            }
                        }
                    }
                }
                else
                {
                    // Reached only when the document has no Reference elements.
                    nodes = xmlDoc.GetElementsByTagName("AssemblyReference");
                    if (nodes != null && nodes.Count > 0)
                    {
                        XmlAttribute attr = null;
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            attr = nodes[i].Attributes["RelativePath"];
                            if (attr != null)
                                reflist.Add(attr.Value);
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                xmlDoc = null;
            }
            return reflist;
        }
        /// <summary>
        /// Any comma marks a display name: "System.Xml, Version=..." gives true, while "System.Xml"
        /// or an empty string splits into one part and gives false.
        /// </summary>
        private bool IsFullyQualifiedName(string name)
        {
            string[] parts = name.Split(new char[] { ',' });
            return parts.Length > 1;
        }
        /// <summary>
        /// Two attempts, each inside its own empty catch. First the full display name is loaded for
        /// reflection only, and its location is used. If that fails, the simple name before the
        /// first comma is looked up with AssemblyResolver.FindGlobalAssembly, and the last path it
        /// returns is used. sourcePath is written only on success; if both attempts fail it is left
        /// unchanged and false is returned.
        /// </summary>
        private bool ResolveFullyQualifiedName(string name, ref string sourcePath)
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.ReflectionOnlyLoad(name);
                if (!string.IsNullOrEmpty(asm.Location))
                {
                    sourcePath = asm.Location;
                    // Only GAC locations are rewritten to start with the WiX preprocessor variable
                    // $(env.WinDir), so that the path is resolved from the build machine's
                    // environment. Assemblies outside the GAC keep their absolute location.
                    if (asm.GlobalAssemblyCache)
                    {
                        // The longer "\Microsoft.NET\assembly" marker must be tested first,
                        // because "\assembly" also occurs inside it. Searching for "\assembly"
                        // first on C:\Windows\Microsoft.NET\assembly\GAC_MSIL\X.dll would drop the
                        // Microsoft.NET part. Requiring index > 0 keeps the rewrite from applying
                        // when a marker starts the string.
                        int index = sourcePath.IndexOf("\\Microsoft.NET\\assembly", StringComparison.InvariantCultureIgnoreCase);
                        if (index > 0)
                        {
                            sourcePath = "$(env.WinDir)" + sourcePath.Substring(index);
                        }
                        else
                        {
                            index = sourcePath.IndexOf("\\assembly", StringComparison.InvariantCultureIgnoreCase);
                            if (index > 0)
                            {
                                sourcePath = "$(env.WinDir)" + sourcePath.Substring(index);
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                string fileName = name;
                string[] parts = fileName.Split(new char[] { ',' });
                if (parts.Length > 0)
                    fileName = parts[0].Trim();

                string[] files = AssemblyResolver.FindGlobalAssembly(fileName);
                if (files.Length > 0)
                {
                    // The last entry returned by the resolver is the one taken when several copies
                    // are found. Below, the same two-marker rewrite to $(env.WinDir) is applied.
                    sourcePath = files[files.Length - 1];
                    int index = sourcePath.IndexOf("\\Microsoft.NET\\assembly", StringComparison.InvariantCultureIgnoreCase);
                    if (index > 0)
                    {
                        sourcePath = "$(env.WinDir)" + sourcePath.Substring(index);
                    }
                    else
                    {
                        index = sourcePath.IndexOf("\\assembly", StringComparison.InvariantCultureIgnoreCase);
                        if (index > 0)
                        {
                            sourcePath = "$(env.WinDir)" + sourcePath.Substring(index);
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        private string GetAssemblyNameFromFQN(string assemblyName)
        {
            string[] assemblyNameParts = assemblyName.Split(new char[] { ',' });
            if (assemblyNameParts.Length > 0)
            {
                return assemblyNameParts[0].Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Finds file in the newline-separated reference list (item 3) of a solution project's info
        /// string. Names are matched without extension, ignoring case. An empty projectGuid is
        /// replaced by the first non-empty ProjectOutputGuid up the Owner chain. Relative
        /// references are resolved against the directory of the project path in item 1. Returns
        /// false when there is no table, no GUID, no info, fewer than four items or no match.
        /// </summary>
        private bool FindFileInVSReferencesList(FileProperties file, string projectGuid)
        {
            if (_solutionProjects == null)
                return false;

            if (string.IsNullOrEmpty(projectGuid))
            {
                FileProperties project;
                for (project = file.Owner; project != null; project = project.Owner)
                {
                    if (!string.IsNullOrEmpty(project.ProjectOutputGuid))
                    {
                        projectGuid = project.ProjectOutputGuid;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(projectGuid))
            {
                string projectInfo = (string)_solutionProjects[projectGuid];
                if (!string.IsNullOrEmpty(projectInfo))
                {
                    // get file reference list
                    string targetName = Path.GetFileNameWithoutExtension(file.SourcePath);
                    string[] items = projectInfo.Split(new char[] { ';' });
                    if (items.Length >= 4)
                    {
                        string filePath;
                        // Each line is one reference. ReadLine returns null at the end and an
                        // empty string for a blank line, and both end the scan, so references
                        // after a blank line are never seen.
                        using (StringReader sr = new StringReader(items[3]))
                        {
                            string reference;
                            while (true)
                            {
                                reference = sr.ReadLine();
                                if (string.IsNullOrEmpty(reference))
                                    break;

                                if (!targetName.Equals(Path.GetFileNameWithoutExtension(reference), StringComparison.InvariantCultureIgnoreCase))
                                    continue;

                                filePath = reference;
                                if (!Path.IsPathRooted(filePath))
                                {
                                    filePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(items[1]), filePath));
                                }
                                // Keeps the file's own name but takes the directory of the matched
                                // reference, relative to WiXProjectDirectory. For example, with
                                // project C:\s\P\P.csproj, the reference "..\lib\Foo.dll" becomes
                                // C:\s\lib\Foo.dll, and SourcePath becomes
                                // GetRelativeDirectory(WiXProjectDirectory, "C:\s\lib") joined
                                // with "Foo.dll".
                                file.SourcePath = Path.Combine(GetRelativeDirectory(WiXProjectDirectory, Path.GetDirectoryName(filePath)), Path.GetFileName(file.SourcePath));
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only a SourcePath without any directory separator is resolved. ResolveFile's result is
        /// discarded, so a failed lookup leaves SourcePath unchanged.
        /// </summary>
        private void ResolveDependentFile(FileProperties file)
        {
            if (!IsPath(file.SourcePath))
            {
                ResolveFile(file);
            }
        }
        /// <summary>
        /// Depth-first over the dependency tree. Excluded files are not resolved themselves, but
        /// their Dependencies are still visited.
        /// </summary>
        private void ResolveDependencies(List<FileProperties> list)
        {
            foreach (FileProperties file in list)
            {
                if (!file.Exclude && !IsPath(file.SourcePath))
                {
                    ResolveFile(file);
                }
                if (file.Dependencies != null)
                {
                    ResolveDependencies(file.Dependencies);
                }
            }
        }

        /// <summary>
        /// Adds the GUIDs of all projects reachable through ProjectReference elements to pguidList,
        /// starting from one project file. Two forms are read: ReferencedProjectIdentifier with
        /// RelativePathToProject attributes, or an Include attribute with a Project child whose
        /// text is the GUID. Relative paths are resolved against the referencing project's folder.
        /// Errors such as a missing file or bad XML are swallowed, leaving the list as gathered so
        /// far.
        /// </summary>
        private void EnumerateDependentProjectGuids(string projectFilePath, List<string> pguidList)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(projectFilePath);
                XmlNodeList nodes = xmlDoc.GetElementsByTagName("ProjectReference");
                if (nodes.Count > 0)
                {
                    string guid, fullPath;
                    XmlElement elem, child;
                    List<string> projectList = new List<string>();
                    foreach (XmlNode node in nodes)
                    {
                        fullPath = string.Empty;
                        elem = node as XmlElement;
                        if (elem != null)
                        {
                            if (elem.HasAttribute("ReferencedProjectIdentifier") && elem.HasAttribute("RelativePathToProject"))
                            {
                                guid = elem.Attributes["ReferencedProjectIdentifier"].Value;
                                // Only a GUID not yet in the list records a path. Each distinct
                                // GUID string is therefore loaded at most once, and reference
                                // cycles end. The check is exact and case-sensitive, so the same
                                // GUID in different letter case is treated as another project.
                                if (!pguidList.Contains(guid))
                                {
                                    pguidList.Add(guid);
                                    fullPath = elem.Attributes["RelativePathToProject"].Value;
                                }
                            }
                            else if (elem.HasChildNodes && elem.HasAttribute("Include"))
                            {
                                child = elem["Project"];
                                if (child != null && child.FirstChild != null)
                                {
                                    guid = child.FirstChild.Value;
                                    if (!pguidList.Contains(guid))
                                    {
                                        pguidList.Add(guid);
                                        fullPath = elem.Attributes["Include"].Value;
                                    }
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(fullPath))
                        {
                            if (!Path.IsPathRooted(fullPath))
                            {
                                fullPath = Path.GetFullPath(
                                    Path.Combine(Path.GetDirectoryName(projectFilePath), fullPath));
                            }
                            projectList.Add(fullPath);
                        }
                    }

                    // Recursion starts only after all references of the current file are recorded.
                    // Its direct references therefore come before deeper ones in the list, and
                    // ResolveFile searches them in that order.
                    foreach (string path in projectList)
                    {
                        EnumerateDependentProjectGuids(path, pguidList);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the ordered list of project GUIDs that ResolveFile searches. The direct owner's
        /// GUID comes first, followed by every project reachable from the project file of the
        /// nearest owner with a GUID. file.Owner must not be null; ResolveFile checks this before
        /// any call.
        /// </summary>
        private List<string> GetReferencedProjectGuids(FileProperties file)
        {
            List<string> pguidList = new List<string>();
            pguidList.Add(file.Owner.ProjectOutputGuid);

            string projectGuid = string.Empty;
            FileProperties project;
            List<string> visitedIds = new List<string>();
            // The visitedIds check stops the walk if the Owner chain loops back to an Id already
            // seen, so a cyclic chain cannot spin forever.
            for (project = file.Owner; project != null; project = project.Owner)
            {
                if (visitedIds.Contains(project.Id))
                {
                    break;
                }
                visitedIds.Add(project.Id);
                if (!string.IsNullOrEmpty(project.ProjectOutputGuid))
                {
                    projectGuid = project.ProjectOutputGuid;
                    break;
                }
            }
            visitedIds.Clear();

            if (!string.IsNullOrEmpty(projectGuid))
            {
                string projectInfo = (string)_solutionProjects[projectGuid];
                if (!string.IsNullOrEmpty(projectInfo))
                {
                    // get path to project file
                    string[] items = projectInfo.Split(new char[] { ';' });
                    if (items.Length >= 2)
                    {
                        // Item 1 of the info string is the project file path, which is the start
                        // of the recursive reference walk.
                        EnumerateDependentProjectGuids(items[1], pguidList);
                    }
                }
            }

            return pguidList;
        }

        /// <summary>
        /// Tries each source in turn and stops at the first success, updating file.SourcePath and
        /// logging each step. The order is: beside the owner's source file; the solution reference
        /// list; the references of each related project; the GAC by AssemblyDisplayName; the system
        /// folder by TargetName. When the owner has a project GUID but _solutionProjects is null,
        /// the search goes straight to the GAC step. Returns false after logging when every step
        /// fails.
        /// </summary>
        private bool ResolveFile(FileProperties file)
        {
            // A dependent file without an owner has no starting point, so nothing else is tried.
            if (file.Owner == null)
            {
                OutputWindowHelper.WriteLine(string.Format("The '{0}' dependent file with Id={1} doesn't have the parent file or project. Source path: {2}",
                    file.TargetName, file.Id, file.SourcePath));
                return false;
            }

            if (string.IsNullOrEmpty(file.Owner.ProjectOutputGuid))
            {
                OutputWindowHelper.WriteLine(string.Format("Resolving the '{0}' file reference...", file.TargetName));

                // if file doesn't belong to any project output
                string filePath = file.Owner.SourcePath;
                // The owner's path is used only if it has a directory part, and a relative one is
                // rooted at WiXProjectDirectory. For example, an owner "bin\App.exe" with file
                // "Lib.dll" checks for <WiXProjectDirectory>\bin\Lib.dll.
                if (IsPath(filePath))
                {
                    // get full path
                    if (!Path.IsPathRooted(filePath))
                    {
                        filePath = Path.GetFullPath(Path.Combine(WiXProjectDirectory, filePath));
                    }

                    string targetPath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileName(file.SourcePath));
                    if (File.Exists(targetPath))
                    {
                        file.SourcePath = Path.Combine(GetRelativeDirectory(WiXProjectDirectory, Path.GetDirectoryName(targetPath)), Path.GetFileName(targetPath));
                        OutputWindowHelper.Write("Success.");
                        return true;
                    }
                }

                OutputWindowHelper.WriteLine(string.Format("Searching for the '{0}' file reference in the references list...",
                    file.TargetName));
                // An empty GUID makes FindFileInVSReferencesList walk the Owner chain to find the
                // nearest project.
                if (FindFileInVSReferencesList(file, string.Empty))
                {
                    OutputWindowHelper.Write("Success.");
                    return true;
                }
            }
            else if (_solutionProjects != null)
            {
                OutputWindowHelper.WriteLine(string.Format("Resolving the '{0}' file reference...", file.TargetName));

                OutputWindowHelper.WriteLine("Populating the list of referenced projects...");
                List<string> projectGuidList = GetReferencedProjectGuids(file);
                OutputWindowHelper.Write("Success.");

                string projectInfo;
                foreach (string pguid in projectGuidList)
                {
                    OutputWindowHelper.WriteLine(string.Format("Searching for the '{0}' file in references of the project with Id={1}...", file.TargetName, pguid));
                    if (FindFileInVSReferencesList(file, pguid))
                    {
                        OutputWindowHelper.Write("Success.");
                        return true;
                    }
                    OutputWindowHelper.WriteLine("Not found. Now we try to find it in the references list of the project file...");
                    // When the solution's own reference list has no match, the project file at
                    // item 1 is parsed directly with GetReferenceList.
                    projectInfo = (string)_solutionProjects[pguid];
                    if (!string.IsNullOrEmpty(projectInfo))
                    {
                        string targetName = Path.GetFileNameWithoutExtension(file.SourcePath);
                        // get file reference list
                        string[] items = projectInfo.Split(new char[] { ';' });
                        // Only items[1] is read here, but info strings with fewer than three
                        // fields are skipped.
                        if (items.Length >= 3)
                        {
                            string filePath;
                            ArrayList referencelist = GetReferenceList(items[1]);
                            foreach (string reference in referencelist)
                            {
                                // A reference with a directory part is matched by name without
                                // extension. Its file must exist on disk; a matching but missing
                                // file ends the scan of this project, and the search moves on to
                                // the next GUID.
                                if (IsPath(reference))
                                {
                                    string name = Path.GetFileNameWithoutExtension(reference);
                                    if (!targetName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                                        continue;

                                    filePath = reference;
                                    if (!Path.IsPathRooted(filePath))
                                    {
                                        filePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(items[1]), filePath));
                                    }

                                    if (!File.Exists(filePath))
                                        break;

                                    // An empty SourcePath takes its file name from the found
                                    // reference; otherwise the file keeps its own name and only
                                    // the directory changes.
                                    if (!string.IsNullOrEmpty(file.SourcePath))
                                    {
                                        file.SourcePath = Path.Combine(GetRelativeDirectory(WiXProjectDirectory, Path.GetDirectoryName(filePath)), Path.GetFileName(file.SourcePath));
                                    }
                                    else
                                    {
                                        file.SourcePath = Path.Combine(GetRelativeDirectory(WiXProjectDirectory, Path.GetDirectoryName(filePath)), Path.GetFileName(filePath));
                                    }
                                    OutputWindowHelper.Write("Success.");
                                    return true;
                                }
                                // A reference without a directory part but with a comma is treated
                                // as an assembly display name. It is resolved through the GAC only
                                // if its simple name matches the file.
                                if (IsFullyQualifiedName(reference))
                                {
                                    string name = GetAssemblyNameFromFQN(reference);
                                    // Passing file.SourcePath by ref means SourcePath is a field,
                                    // and ResolveFullyQualifiedName writes into it only when it
                                    // succeeds.
                                    if (targetName.Equals(name, StringComparison.InvariantCultureIgnoreCase) && 
                                        ResolveFullyQualifiedName(reference, ref file.SourcePath))
                                    {
                                        OutputWindowHelper.Write("Success.");
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached when the earlier steps failed or were skipped, including the case of a null
            // _solutionProjects.
            OutputWindowHelper.WriteLine("Not found. Probably it is located in the GAC...");

            if (!string.IsNullOrEmpty(file.AssemblyDisplayName) &&
                IsFullyQualifiedName(file.AssemblyDisplayName) &&
                ResolveFullyQualifiedName(file.AssemblyDisplayName, ref file.SourcePath))
            {
                OutputWindowHelper.Write("At last we found it! Success.");
                return true;
            }

            OutputWindowHelper.WriteLine("Not found. Probably it is located in the system directory...");
            // On a match here SourcePath becomes an absolute system-folder path, not one relative
            // to the WiX project.
            string sys32Dir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (File.Exists(Path.Combine(sys32Dir, file.TargetName)))
            {
                OutputWindowHelper.Write("Success.");
                file.SourcePath = Path.Combine(sys32Dir, file.TargetName);
                return true;
            }
            OutputWindowHelper.WriteLine(string.Format("The '{0}' file is not found.", file.TargetName));
            return false;
        }

        /// <summary>
        /// Returns a Windows SDK folder that has a BootStrapper subfolder with at least one
        /// subdirectory. The InstallationFolder value under the key for sdkVersion is tried first,
        /// then CurrentInstallFolder under the parent key. An empty string means neither qualified.
        /// Keys are opened read-only.
        /// </summary>
        private static string GetSDKRootDirectory(string sdkVersion)
        {
            string result = string.Empty;

            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows\" + sdkVersion, false))
            {
                if (key != null)
                {
                    // The empty-string default covers a missing value; the cast requires the
                    // stored value to be a string.
                    result = (string)key.GetValue("InstallationFolder", string.Empty);
                    if (!string.IsNullOrEmpty(result))
                    {
                        // A folder without a populated BootStrapper directory is rejected by
                        // clearing result, which lets the fallback key be tried.
                        if (!Directory.Exists(Path.Combine(result, "BootStrapper")))
                        {
                            result = string.Empty;
                        }
                        else
                        {
                            string[] subFolders = Directory.GetDirectories(Path.Combine(result, "BootStrapper"));
                            if (subFolders.Length == 0)
                            {
                                result = string.Empty;
                            }
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(result))
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows", false))
                {
                    if (key != null)
                    {
                        result = (string)key.GetValue("CurrentInstallFolder", string.Empty);
                        if (!string.IsNullOrEmpty(result))
                        {
                            if (!Directory.Exists(Path.Combine(result, "BootStrapper")))
                            {
                                result = string.Empty;
                            }
                            else
                            {
                                string[] subFolders = Directory.GetDirectories(Path.Combine(result, "BootStrapper"));
                                if (subFolders.Length == 0)
                                {
                                    result = string.Empty;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
