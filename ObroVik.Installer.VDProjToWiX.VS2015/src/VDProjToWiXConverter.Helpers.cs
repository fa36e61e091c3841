/*
 * Supplies the helper routines that the converter uses to turn a Visual Studio setup project into
 * WiX source. The code recognises system folders, finds elements in the generated WiX document,
 * maps numeric setup-project codes to WiX strings, builds unique output names and looks up
 * localized text for the current languageId. Most of the code resolves where a dependent file
 * really lives. It tries, in order, the owner's folder, the recorded references of the solution
 * projects, the project files' own reference lists, the global assembly cache and the system
 * directory. Shared state comes from fileList, shortcutList, _solutionProjects, wsxContent,
 * languageId and WiXProjectDirectory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace ObroVik.Installer.VDProjToWiX
{

    /// <summary>
    /// Converts a Visual Studio setup project to WiX source files.
    /// </summary>
    partial class VDProjToWiXConverter : IDisposable
    {

        #region Private methods

        /// <summary>
        /// Takes the first part that ParseDefaultLocation returns and treats the location as a
        /// system folder only if that part starts with '[' and the text after the bracket names one
        /// of the twelve listed folders. Anything else returns false, including an empty part list
        /// or a first part with no bracket.
        /// </summary>
        bool IsSystemFolder(string directoryLocation) {
            ArrayList parts = ParseDefaultLocation(directoryLocation);
            if (parts.Count > 0)
            {
                string predefinedId = (string)parts[0];
                // Only the leading '[' is removed, so the rest of the part is compared whole
                // against the folder names.
                if (predefinedId.StartsWith("[")) {
                    predefinedId = predefinedId.Substring(1);
                    // Both tests must pass: IsPreDefinedFolderId must accept the id, and the id
                    // must be in the list, compared without regard to letter case, so
                    // "programfilesfolder" also matches.
                    if (IsPreDefinedFolderId(predefinedId) && (
                        predefinedId.Equals("AdminToolsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("CommonFiles64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("CommonFilesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("FontsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("ProgramFiles64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("ProgramFilesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("System16Folder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("System64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("SystemFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("WindowsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("WindowsVolume", StringComparison.InvariantCultureIgnoreCase) ||
                        predefinedId.Equals("GAC", StringComparison.InvariantCultureIgnoreCase)))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks from the given element up through its ancestor Directory elements and stops at the
        /// nearest one whose Id is a predefined folder. Only that nearest predefined ancestor is
        /// compared with the system list. For example, Directory Id="MyApp" inside Directory
        /// Id="ProgramFilesFolder" moves one level up, matches and returns true. A predefined
        /// folder that is not in the list ends the search with false, even when a system folder
        /// sits above it.
        /// </summary>
        bool IsSystemFolder(XmlElement dirElem){
            XmlAttribute idAttribute;
            XmlElement elem = dirElem;
            do {
                // Reaching an element that is not a Directory, such as the enclosing container,
                // means no predefined ancestor exists, and the null elem tells the code after the
                // loop that nothing was found.
                if (!elem.Name.Equals("Directory", StringComparison.InvariantCultureIgnoreCase)) {
                    elem = null;
                    break;
                }
                idAttribute = elem.Attributes["Id"];
                if (null != idAttribute && IsPreDefinedFolderId(idAttribute.Value))
                    break;
                elem = elem.ParentNode as XmlElement;
            } while (null != elem);
            if (null != elem) {
                // elem is non-null here only when the loop broke on an element whose Id attribute
                // exists and is predefined, so the attribute can be read without a null check.
                idAttribute = elem.Attributes["Id"];
                if (idAttribute.Value.Equals("AdminToolsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    idAttribute.Value.Equals("CommonFiles64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                    idAttribute.Value.Equals("CommonFilesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("FontsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("ProgramFiles64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("ProgramFilesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("System16Folder", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("System64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("SystemFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("WindowsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("WindowsVolume", StringComparison.InvariantCultureIgnoreCase) ||
                        idAttribute.Value.Equals("GAC", StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Points the WIXUI_INSTALLDIR property of the generated WiX document at the given
        /// directory by copying the element's Id into the property's Value attribute. Nothing
        /// happens when either the WiX content or the element is null. The element must carry an Id
        /// attribute.
        /// </summary>
        void SetINSTALLDIRProperty(XmlElement elem) {
            if (null != wsxContent && null != elem) {
                XmlNodeList nodes = wsxContent.WxsDocument.GetElementsByTagName("Property");
                if (nodes.Count > 0) {
                    XmlAttribute attribute;
                    foreach (XmlNode node in nodes) {
                        attribute = node.Attributes["Id"];
                        if (null != attribute) {
                            // Only the first Property with this Id is touched. If it has no Value
                            // attribute, the loop stops without creating one, so the property
                            // stays unchanged.
                            if (attribute.Value.Equals("WIXUI_INSTALLDIR", StringComparison.InvariantCultureIgnoreCase)) {
                                attribute = node.Attributes["Value"];
                                if (null == attribute)
                                    break;
                                attribute.Value = elem.Attributes["Id"].Value;
                                break;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Returns the first Directory element in document order whose Id equals the given name,
        /// ignoring letter case, or null when none matches. This lookup filters on the WiX
        /// namespace URI, while the Fragment and Directory-by-name lookups below match on the
        /// element name alone.
        /// </summary>
        XmlElement FindDirectoryByProperty(string property, WixFiles wixOutput) {
            XmlNodeList nodes = wixOutput.WxsDocument.GetElementsByTagName("Directory", WixFiles.WixNamespaceUri);
            if (nodes.Count > 0) {
                XmlAttribute attrId;
                foreach (XmlNode node in nodes) {
                    attrId = node.Attributes["Id"];
                    if (null != attrId) {
                        if (attrId.Value.Equals(property, StringComparison.InvariantCultureIgnoreCase))
                            return node as XmlElement;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches a folder tree depth-first for the element whose normalized name equals folderId
        /// and returns that element's normalized Property attribute. The result is an empty string
        /// when the folder is absent or has no Property attribute.
        /// </summary>
        string GetFolderProperty(XmlNodeList folders, string folderId) {
            XmlNode directory;
            XmlAttribute attribute;
            string property = string.Empty;
            for (int i = 0; i < folders.Count; i++) {
                directory = folders[i];
                // A matching folder ends the scan at this level even without a Property attribute.
                // Because the empty result does not stop the caller's loop, the caller's later
                // siblings are still searched.
                if (NormalizeId(directory.Name).Equals(folderId, StringComparison.InvariantCultureIgnoreCase)) {
                    attribute = directory.Attributes["Property"];
                    if (null != attribute)
                        property = NormalizeId(attribute.Value);
                    break;
                }
                else if (directory.HasChildNodes) {
                    // The search goes into children only when this node does not match. The first
                    // non-empty result from a subtree ends the search.
                    property = GetFolderProperty(directory.ChildNodes, folderId);
                    if (!string.IsNullOrEmpty(property))
                        break;
                }
            }
            return property;
        }

        /// <summary>
        /// Returns the first Fragment whose Id equals the given id, ignoring letter case, or null
        /// when no Fragment matches.
        /// </summary>
        XmlNode GetFragmentByID(WixFiles wixOutput, string id) {
            XmlNodeList nodes = wixOutput.WxsDocument.GetElementsByTagName("Fragment");
            if (nodes.Count > 0) {
                XmlAttribute attrId;
                foreach (XmlNode node in nodes) {
                    attrId = node.Attributes["Id"];
                    if (null != attrId) {
                        if (attrId.Value.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                            return node;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches on the Name attribute rather than the Id, so with duplicate names the first
        /// Directory in document order wins. Returns null when no name matches.
        /// </summary>
        XmlNode GetDirectoryByName(WixFiles wixOutput, string name)
        {
            XmlNodeList nodes = wixOutput.WxsDocument.GetElementsByTagName("Directory");
            if (nodes.Count > 0)
            {
                XmlAttribute attrName;
                foreach (XmlNode node in nodes)
                {
                    attrName = node.Attributes["Name"];
                    if (null != attrName)
                    {
                        if (attrName.Value.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                            return node;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a value of the specified attribute.
        /// </summary>
        /// <param name="element">An XmlElement object representing the XML element.</param>
        /// <param name="name">A string representing the name of the attribute.</param>
        /// <returns>The attribute value.</returns>
        string GetXmlAttributeValue(XmlElement element, string name) {
            // A missing attribute and an empty attribute both give an empty string, so callers
            // cannot tell them apart.
            XmlAttribute attribute = element.Attributes[name];
            if (null != attribute)
                return attribute.Value;
            return string.Empty;
        }

        /// <summary>
        /// Maps "1" to "x64" and "2" to "ia64". Every other value, including "0" and unexpected
        /// codes, falls back to "x86".
        /// </summary>
        string TargetPlatformIndex2Platform(string index) {
            switch (index) {
                case "1": return "x64";
                case "2": return "ia64";
                default: return "x86";
            }
        }

        /// <summary>
        /// Only "1" and "3" have their own level. "2" and every unrecognised code give "medium".
        /// </summary>
        string ApplicationProtection2Isolation(string index) {
            switch (index) {
                case "1": return "low";
                case "3": return "high";
                default: return "medium";
            }
        }

        /// <summary>
        /// "0" is replaced by the LCID of the operating system's installed UI culture, for example
        /// "1033" on an English-US system. Any other value passes through unchanged and is not
        /// validated.
        /// </summary>
        string Language2LCID(string language) {
            if (language == "0")
                return CultureInfo.InstalledUICulture.LCID.ToString();
            return language;
        }

        /// <summary>
        /// Only the text "TRUE", in any letter case, gives a per-machine install. Every other
        /// value, including "FALSE" and the empty string, gives per-user.
        /// </summary>
        string AllUsers2InstallScope(string value) {
            if (value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                return "perMachine";
            return "perUser";
        }

        /// <summary>
        /// Takes the output of AllUsers2InstallScope, so "TRUE" becomes "perMachine" and then
        /// "elevated", while every other scope becomes "limited".
        /// </summary>
        string InstallScope2Privileges(string value) {
            if (value.Equals("perMachine", StringComparison.InvariantCultureIgnoreCase))
                return "elevated";
            return "limited";
        }

        /// <summary>
        /// Codes other than "1" and "4", including "2" and "3", fall back to "setupfile".
        /// </summary>
        string PackageFilesAs2String(string value) {
            switch (value) {
                case "1": return "uncompressed";
                case "4": return "cabinet";
                default: return "setupfile";
            }
        }

        /// <summary>
        /// Only "1" means an unlimited cabinet size. Every other code is treated as a custom size.
        /// </summary>
        string CabType2String(string value) {
            if (value == "1")
                return "unlimited";
            return "custom";
        }

        /// <summary>
        /// "1" disables compression and "3" optimises for size. "2" and every unknown code select
        /// "speed".
        /// </summary>
        string Compression2String(string value) {
            switch (value) {
                case "1": return "none";
                case "3": return "size";
                default: return "speed";
            }
        }

        /// <summary>
        /// Unknown codes, like "3", are treated as an absolute prerequisites location.
        /// </summary>
        string PrerequisitesLocation2String(string value) {
            switch (value) {
                case "1": return "HomeSite";
                case "2": return "Relative";
                default: return "Absolute";
            }
        }

        /// <summary>
        /// Only "1" gives "Default". Every other value gives "Loose".
        /// </summary>
        string PackageAs2String(string value) {
            if (value == "1")
                return "Default";
            return "Loose";
        }

        /// <summary>
        /// Codes "2" to "5" map to a registration kind. "1" and every unknown code give
        /// "DoNotRegister".
        /// </summary>
        string Register2String(string value) {
            switch (value) {
                case "2": return "COM";
                case "3": return "COMRelativePath";
                case "4": return "COMSelfReg";
                case "5": return "Font";
                default: return "DoNotRegister";
            }
        }

        /// <summary>
        /// Only "3" and "7" have their own show state. Every other code gives "normal".
        /// </summary>
        string ShowCmd2String(string value) {
            switch (value) {
                case "3": return "maximized";
                case "7": return "minimized";
                default: return "normal";
            }
        }

        /// <summary>
        /// Unmatched codes, including "1", fall back to a plain string value type.
        /// </summary>
        string RegistryValueType2String(string value) {
            switch (value) {
                case "2": return "expandable";
                case "3": return "integer";
                case "4": return "binary";
                case "7": return "multiString";
                default: return "string";
            }
        }

        /// <summary>
        /// Unlike the other mappers, an unknown code gives an empty string rather than a default
        /// root. Callers must therefore handle a missing root.
        /// </summary>
        string RegistryRoot2String(string value) {
            switch (value) {
                case "1": return "HKLM";
                case "2": return "HKCU";
                case "3": return "HKCR";
                case "4": return "HKU";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Converts project output group name to value of the ProjectOutputGroups enumeration.
        /// </summary>
        /// <param name="groupName">A string representing the name of project output group.</param>
        /// <returns> Corresponding value of the ProjectOutputGroups enumeration.</returns>
        WiXProjectOutputGroups OutputGroupName2WiXValue(string groupName) {
            // Unknown or differently cased group names keep the All default, because the switch
            // compares exactly. "Built" and "XmlSerializer" both map to Binaries.
            WiXProjectOutputGroups result = WiXProjectOutputGroups.All;
            switch (groupName) {
                case "LocalizedResourceDlls": result = WiXProjectOutputGroups.Satellites; break;
                case "ContentFiles": result = WiXProjectOutputGroups.Content; break;
                case "Built":
                case "XmlSerializer": result = WiXProjectOutputGroups.Binaries; break;
                case "SourceFiles": result = WiXProjectOutputGroups.Sources; break;
                case "Symbols": result = WiXProjectOutputGroups.Symbols; break;
                case "Documentation": result = WiXProjectOutputGroups.Documents; break;
            }
            return result;
        }

        /// <summary>
        /// Scans every key and compares it with the output's project guid without regard to letter
        /// case. This lets a guid written in a different case still find its project information.
        /// Returns an empty string when nothing matches or no solution projects are loaded.
        /// </summary>
        string GetProjectInfo(FileProperties projectOutput) {
            if (null != _solutionProjects && _solutionProjects.Count > 0) {
                foreach (string guid in _solutionProjects.Keys) {
                    if (guid.Equals(projectOutput.ProjectOutputGuid, StringComparison.InvariantCultureIgnoreCase))
                        return (string)_solutionProjects[guid];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first project output in fileList order that matches all four tests: it has a
        /// canonical output-group name, its guid equals projectGuid, its group equals outputGroup
        /// and its folder equals folderId. Both guids pass through GetGuidInSafeFormat first, so
        /// differently formatted spellings of the same guid compare equal. Returns null when
        /// nothing matches.
        /// </summary>
        FileProperties FindProjectOutput(string projectGuid, string folderId, WiXProjectOutputGroups outputGroup) {
            projectGuid = VDProjToWiXPackage.GetGuidInSafeFormat(projectGuid);
            foreach (FileProperties file in fileList.Values) {
                if (!string.IsNullOrEmpty(file.ProjectOutputGroupCanonicalName) &&
                    VDProjToWiXPackage.GetGuidInSafeFormat(file.ProjectOutputGuid).Equals(projectGuid, StringComparison.InvariantCultureIgnoreCase) &&
                    file.ProjectOutputGroupValue == outputGroup &&
                    file.Folder.Equals(folderId, StringComparison.InvariantCultureIgnoreCase))
                    return file;
            }
            return null;
        }

        /// <summary>
        /// Finds a reference to the specified project in the File tab.
        /// </summary>
        /// <param name="projectName">The name of the project reference.</param>
        /// <param name="outputGroup">A value of the WiXProjectOutputGroups enumeration.</param>
        /// <returns>Reference to the project.</returns>
        FileProperties FindProjectOutput(string projectName, WiXProjectOutputGroups outputGroup) {
            // Matches by reference name and output group only, ignoring guid and folder. The first
            // match in fileList order wins, and null means no match.
            foreach (FileProperties file in fileList.Values) {
                if (!string.IsNullOrEmpty(file.ProjectOutputGroupCanonicalName) &&
                    file.ProjectReferenceName.Equals(projectName, StringComparison.InvariantCultureIgnoreCase) &&
                    file.ProjectOutputGroupValue == outputGroup)
                    return file;
            }
            return null;
        }

        /// <summary>
        /// Creates list of shortcuts placed in the specified folder.
        /// </summary>
        /// <returns> List of shortcut identifiers.</returns>
        string[] FindShortcuts(string dirId) {
            // The folder comparison is ordinal and case-sensitive, unlike most lookups here. An
            // empty array means no shortcut is in the folder.
            List<string> result = new List<string>();
            foreach (ShortcutProperties shortcut in shortcutList.Values) {
                if (shortcut.FolderProperty.Equals(dirId))
                    result.Add(shortcut.Id);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Provides unique project output name.
        /// </summary>
        /// <param name="outputName">Output name of the project</param>
        /// <param name="guid">Guid of the project.</param>
        /// <param name="folderId">Name of folder where project output is placed in.</param>
        /// <param name="outputGroup">A value from the ProjectOutputGroups enumeration.</param>
        /// <param name="variableName">Reference</param>
        /// <param name="refTag">Reference</param>
        /// <returns> Unique project output name.</returns>
        string NormalizeProjectOutputName(string outputName,
            string guid,
            string folderId, WiXProjectOutputGroups outputGroup,
            ref string variableName, ref string refTag) {
            // refTag is cleared first so that a caller's previous value never leaks into an output
            // name that needs no suffix.
            refTag = string.Empty;
            int counter = 0;
            string rootName = string.Empty;

            // Convert outputname into a valid WiX ID
            foreach (Char c in outputName) {
                // Keeps letters, digits, '_' and '.', and replaces every other character with '_'.
                // For example, "My App-2.exe" becomes "My_App_2.exe".
                if (c == '_' || c == '.' || char.IsLetterOrDigit(c)) {
                    rootName += c;
                }
                else {
                    rootName += '_';
                }
            }
            if (!rootName.Equals(outputName))
                outputName = rootName;

            // Count the project references with the same output name for the current project
            foreach (FileProperties file in fileList.Values) {
                // Counts the entries that are not excluded and belong to the same project guid
                // (compared exactly, apart from letter case) whose reference name starts with the
                // sanitized name. The prefix test means an entry named "FooBar" also counts toward
                // "Foo".
                if (!file.Exclude &&
                    !string.IsNullOrEmpty(file.ProjectReferenceName) &&
                    file.ProjectReferenceName.StartsWith(outputName)
                    && !string.IsNullOrEmpty(file.ProjectOutputGuid) &&
                    file.ProjectOutputGuid.Equals(guid, StringComparison.InvariantCultureIgnoreCase)
                   )
                    counter++;
            }

            // variableName always gets the sanitized name without a suffix. The suffix goes only
            // into the returned name and refTag.
            variableName = outputName;
            // With two counted entries, for example, refTag becomes "_2" and "My_App_2.exe" is
            // returned as "My_App_2.exe_2". With none, the name is returned without a suffix.
            if (counter > 0) {
                refTag = "_" + counter.ToString();
                outputName = outputName + refTag;
            }
            return outputName;
        }

        /// <summary>
        /// Returns a localized string.
        /// </summary>
        /// <param name="propertyId">The name of text property.</param>
        /// <returns>The string value.</returns>
        string Property2LocalizedString(string propertyId) {
            // Chooses the embedded resource XML for the current languageId. An id not listed
            // leaves props empty, and the method returns an empty string. The chosen XML is parsed
            // again on every call.
            string text = string.Empty;
            string props = string.Empty;
            switch (languageId) {
                case "0":
                    props = ResData.Base0;
                    break;
                case "1028":
                    props = ResData.Base1028;
                    break;
                case "1029":
                    props = ResData.Base1029;
                    break;
                case "1031":
                    props = ResData.Base1031;
                    break;
                case "1033":
                    props = ResData.Base1033;
                    break;
                case "1036":
                    props = ResData.Base1036;
                    break;
                case "1040":
                    props = ResData.Base1040;
                    break;
                case "1041":
                    props = ResData.Base1041;
                    break;
                case "1042":
                    props = ResData.Base1042;
                    break;
                case "1045":
                    props = ResData.Base1045;
                    break;
                case "1046":
                    props = ResData.Base1046;
                    break;
                case "1049":
                    props = ResData.Base1049;
                    break;
                case "1055":
                    props = ResData.Base1055;
                    break;
                case "2052":
                    props = ResData.Base2052;
                    break;
                case "3082":
                    props = ResData.Base3082;
                    break;
            }

            if (!string.IsNullOrEmpty(props)) {
                try {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(props);
                    XmlNodeList nodes = doc.GetElementsByTagName("Property");
                    if (nodes.Count > 0) {
                        XmlAttribute attribute;
                        foreach (XmlNode node in nodes) {
                            attribute = node.Attributes["Id"];
                            if (null != attribute) {
                                // The first Property whose Id matches, ignoring letter case,
                                // decides the result. If that element lacks a Value attribute, the
                                // search stops and an empty string is returned instead of trying
                                // later matches.
                                if (attribute.Value.Equals(propertyId, StringComparison.InvariantCultureIgnoreCase)) {
                                    attribute = node.Attributes["Value"];
                                    if (null == attribute)
                                        break;
                                    return attribute.Value;
                                }
                            }
                        }
                    }
                }
                catch (Exception) {}
            }
            return text;
        }

        /// <summary>
        /// Converts ConfigurableAction.Type Property of a custom action from the .vdproj file to a string identifier.
        /// </summary>
        /// <param name="value">Property value.</param>
        /// <returns> String identifier.</returns>
        string CAFileTypeToString(string value) {
            // An unknown type code gives an empty string, which callers must treat as an
            // unsupported custom action file.
            switch (value) {
                case "1": return "DLL";
                case "2": return "EXE";
                case "3": return "JS";
                case "4": return "VBS";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Converts ConfigurableAction.InstallAction Property of a custom action from the .vdproj file to a string identifier.
        /// </summary>
        /// <param name="value">Property value.</param>
        /// <returns> String identifier</returns>
        string InstallAction2String(string value) {
            // Only codes "1" to "4" map to an install phase. Anything else gives an empty string.
            switch (value) {
                case "1": return "Install";
                case "2": return "Commit";
                case "3": return "Rollback";
                case "4": return "Uninstall";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Treats a string as a path when it contains any directory separator. "Foo.dll" is not a
        /// path, while "lib\Foo.dll" is. Resolution uses this test to decide whether a source path
        /// is still a bare file name that needs locating. Null or empty gives false.
        /// </summary>
        static bool IsPath(string path) {
            if (string.IsNullOrEmpty(path))
                return false;
            return path.IndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0;
        }

        /// <summary>
        /// Looks only at the direct children of parentNode and uses the first one whose name
        /// matches, ignoring letter case. Its value is returned only when its first child is a text
        /// node. Otherwise the result is empty, and later children with the same name are not
        /// checked.
        /// </summary>
        string GetTextValueByNodeName(XmlNode parentNode, string name) {
            if (parentNode.HasChildNodes) {
                foreach (XmlNode node in parentNode.ChildNodes) {
                    if (node.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)) {
                        if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Text)
                            return node.FirstChild.Value;
                        break;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns list of referenced assemblies.
        /// </summary>
        /// <param name="projectPath">A string representing path to project file.</param>
        /// <returns>list of referenced assemblies.</returns>
        ArrayList GetReferenceList(string projectPath) {
            // Loads the project file and collects one string per reference. A HintPath text is
            // preferred. Without one, the Include attribute is used, so <Reference
            // Include="System.Xml" /> adds "System.Xml". The returned strings can be paths or
            // assembly display names.
            ArrayList reflist = new ArrayList();
            XmlDocument projectFile = null;
            try {
                projectFile = new XmlDocument();
                projectFile.Load(projectPath);
                XmlNodeList refNodes = projectFile.GetElementsByTagName("Reference");
                // ComReference entries are read only inside this branch, so a project file with
                // COM references but no Reference elements falls through to the AssemblyReference
                // scan instead.
                if (null != refNodes && refNodes.Count > 0) {
                    string path;
                    XmlAttribute attribute = null;
                    for (int i = 0; i < refNodes.Count; i++) {
                        path = GetTextValueByNodeName(refNodes[i], "HintPath");
                        if (string.IsNullOrEmpty(path)) {
                            attribute = refNodes[i].Attributes["Include"];
                            if (null != attribute)
                                path = attribute.Value;
                        }
                        if (!string.IsNullOrEmpty(path))
                            reflist.Add(path);
                    }
                    refNodes = projectFile.GetElementsByTagName("ComReference");
                    if (null != refNodes && refNodes.Count > 0) {
                        for (int i = 0; i < refNodes.Count; i++) {
                            path = GetTextValueByNodeName(refNodes[i], "HintPath");
                            if (string.IsNullOrEmpty(path)) {
                                attribute = refNodes[i].Attributes["Include"];
                                if (null != attribute)
                                    path = attribute.Value;
                            }
                            if (!string.IsNullOrEmpty(path))
                                reflist.Add(path);
                        }
                    }
                }
                else {
                    // When the file has no Reference elements, the RelativePath attribute of each
                    // AssemblyReference element is collected instead.
                    refNodes = projectFile.GetElementsByTagName("AssemblyReference");
                    if (null != refNodes && refNodes.Count > 0) {
                        XmlAttribute attribute = null;
                        for (int i = 0; i < refNodes.Count; i++) {
                            attribute = refNodes[i].Attributes["RelativePath"];
                            if (null != attribute)
                                reflist.Add(attribute.Value);
                        }
                    }
                }
            }
            catch {
            }
            finally {
                projectFile = null;
            }
            return reflist;
        }

        /// <summary>
        /// Check name on the fully qualified name.
        /// </summary>
        /// <param name="name">A string representing the name to check.</param>
        /// <returns>True if the string is the fully qualified name.</returns>
        bool IsFullyQualifiedName(string name) {
            return name.Split(new char[] { ',' }).Length > 1;
        }

        /// <summary>
        /// Tries to turn an assembly display name into a file path written into sourcePath. On
        /// false, sourcePath is left unchanged. The first attempt loads the assembly for reflection
        /// only and uses its location. The second attempt looks up the simple name in the global
        /// assembly cache.
        /// </summary>
        bool ResolveFullyQualifiedName(string name, ref string sourcePath) {
            try {
                Assembly assembly = Assembly.ReflectionOnlyLoad(name);
                if (!string.IsNullOrEmpty(assembly.Location)) {
                    sourcePath = assembly.Location;
                    if (assembly.GlobalAssemblyCache) {
                        // The longer "\Microsoft.NET\assembly" marker is searched first because
                        // "\assembly" also occurs inside it. Matching the short marker first would
                        // drop the "\Microsoft.NET" segment. For example,
                        // "C:\Windows\Microsoft.NET\assembly\GAC_MSIL\..." becomes
                        // "$(env.WinDir)\Microsoft.NET\assembly\GAC_MSIL\...".
                        int index = sourcePath.IndexOf("\\Microsoft.NET\\assembly", StringComparison.InvariantCultureIgnoreCase);
                        if (index > 0)
                            sourcePath = "$(env.WinDir)" + sourcePath.Substring(index);
                        else {
                            index = sourcePath.IndexOf("\\assembly", StringComparison.InvariantCultureIgnoreCase);
                            if (index > 0)
                                sourcePath = "$(env.WinDir)" + sourcePath.Substring(index);
                        }
                    }
                    // A loaded assembly with a location counts as resolved, even outside the
                    // cache, in which case its absolute location is kept as is.
                    return true;
                }
            }
            catch (Exception) {
            }

            try {
                string fileName = name;
                string[] parts = fileName.Split(new char[] { ',' });
                if (parts.Length >= 1)
                    fileName = parts[0].Trim();
                string[] files = AssemblyResolver.FindGlobalAssembly(fileName);
                if (files.Length > 0) {
                    // When several cached files are found, the last one returned is used.
                    sourcePath = files[files.Length - 1];
                    // Unlike the first attempt, this rewrite to a $(env.WinDir)-based path is
                    // applied without checking a cache flag.
                    int index1 = sourcePath.IndexOf("\\Microsoft.NET\\assembly", StringComparison.InvariantCultureIgnoreCase);
                    if (index1 > 0)
                        sourcePath = "$(env.WinDir)" + sourcePath.Substring(index1);
                    else {
                        int index2 = sourcePath.IndexOf("\\assembly", StringComparison.InvariantCultureIgnoreCase);
                        if (index2 > 0)
                            sourcePath = "$(env.WinDir)" + sourcePath.Substring(index2);
                    }
                    return true;
                }
            }
            catch (Exception) {
            }
            return false;
        }

        string GetAssemblyNameFromFQN(string assemblyName) {
            string[] assemblyNameParts = assemblyName.Split(new char[] { ',' });
            if (assemblyNameParts.Length != 0)
                return assemblyNameParts[0].Trim();
            return string.Empty;
        }

        /// <summary>
        /// Search the specified file in the file references of the specified project.
        /// </summary>
        /// <param name="file">The FileProperties object.</param>
        /// <param name="projectGuid">The project guid.</param>
        /// <returns>True if the reference to the specified file has been found.</returns>
        bool FindFileInVSReferencesList(FileProperties file, string projectGuid) {
            // Looks for the file among the references recorded for a solution project and, on
            // success, rewrites file.SourcePath to the reference's directory relative to
            // WiXProjectDirectory, keeping the file's own name. Field 1 of the project's
            // semicolon-separated info is its project file path, and field 3 holds one reference
            // per line.
            if (null == _solutionProjects)
                return false;

            // First, define package guid of the project independently from what we've found
            // during file reference seeking.
            if (string.IsNullOrEmpty(projectGuid)) {
                // Without an explicit guid, the nearest owner in the Owner chain that carries a
                // project output guid supplies it. When no owner has one, the method returns
                // false.
                FileProperties owner = file.Owner;
                while (null != owner) {
                    if (!string.IsNullOrEmpty(owner.ProjectOutputGuid)) {
                        projectGuid = owner.ProjectOutputGuid;
                        break;
                    }
                    owner = owner.Owner;
                }
            }
            if (!string.IsNullOrEmpty(projectGuid)) {
                string projectInfo = (string)_solutionProjects[projectGuid];
                if (!string.IsNullOrEmpty(projectInfo)) {
                    string fileName, reference;
                    string[] parts;
                    string name = Path.GetFileNameWithoutExtension(file.SourcePath);
                    parts = projectInfo.Split(new char[] { ';' });
                    if (parts.Length >= 4) {
                        using (StringReader reader = new StringReader(parts[3])) {
                            // Reading stops at the first empty line as well as at the end, so
                            // references after a blank line are not examined.
                            while (!string.IsNullOrEmpty(reference = reader.ReadLine())) {
                                // Matches on the name without extension. For example, SourcePath
                                // "Foo.dll" matches reference "..\bin\Foo.exe" relative to
                                // "C:\src\App\App.csproj", which resolves to C:\src\bin, and
                                // SourcePath becomes that directory relative to the WiX project
                                // plus "Foo.dll".
                                if (name.Equals(Path.GetFileNameWithoutExtension(reference), StringComparison.InvariantCultureIgnoreCase)) {
                                    fileName = reference;
                                    if (!Path.IsPathRooted(fileName))
                                        fileName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(parts[1]), fileName));
                                    file.SourcePath = Path.Combine(GetRelativeDirectory(WiXProjectDirectory, Path.GetDirectoryName(fileName)), Path.GetFileName(file.SourcePath));
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only a source path without any directory separator is resolved. A path that already has
        /// a directory part is left as is.
        /// </summary>
        void ResolveDependentFile(FileProperties file) {
            if (!IsPath(file.SourcePath))
                ResolveFile(file);
        }

        /// <summary>
        /// Walks the dependency tree recursively. Excluded files are not resolved, but their
        /// dependencies are still visited. A failed ResolveFile leaves that source path unchanged
        /// and does not stop the walk.
        /// </summary>
        void ResolveDependencies(List<FileProperties> list) {
            foreach (FileProperties file in list) {
                if (!file.Exclude && !IsPath(file.SourcePath))
                    ResolveFile(file);
                if (null != file.Dependencies)
                    ResolveDependencies(file.Dependencies);
            }
        }

        /// <summary>
        /// Adds to pguidList the guid of every project reachable through project references,
        /// starting from the given project file. Two reference forms are read: an element with
        /// ReferencedProjectIdentifier and RelativePathToProject attributes, or an element with an
        /// Include attribute and a Project child whose text is the guid.
        /// </summary>
        void EnumerateDependentProjectGuids(string projectFilePath, List<string> pguidList) {
            try {
                // List of project files
                List<string> projectList = new List<string>();

                // Open the project file
                XmlDocument project = new XmlDocument();
                project.Load(projectFilePath);

                // Check dependent projects
                XmlNodeList nodes = project.GetElementsByTagName("ProjectReference");
                if (nodes.Count > 0) {
                    string pguid, path;
                    XmlElement element, child;
                    foreach (XmlNode node in nodes) {
                        path = string.Empty;
                        element = node as XmlElement;
                        if (null != element) {
                            if (element.HasAttribute("ReferencedProjectIdentifier") && element.HasAttribute("RelativePathToProject")) {
                                pguid = element.Attributes["ReferencedProjectIdentifier"].Value;
                                // A guid already in the list is skipped and its project is not
                                // queued again. This stops the recursion on cyclic references.
                                // Contains compares exactly, so the same guid in a different
                                // letter case counts as new.
                                if (!pguidList.Contains(pguid)) {
                                    pguidList.Add(pguid);
                                    path = element.Attributes["RelativePathToProject"].Value;
                                }
                            }
                            else if (element.HasChildNodes && element.HasAttribute("Include")) {
                                child = element["Project"];
                                if (null != child && null != child.FirstChild) {
                                    pguid = child.FirstChild.Value;
                                    if (!pguidList.Contains(pguid)) {
                                        pguidList.Add(pguid);
                                        path = element.Attributes["Include"].Value;
                                    }
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(path)) {
                            // A relative reference path is resolved against the directory of the
                            // project file that contains it, not the current directory.
                            if (!Path.IsPathRooted(path))
                                path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectFilePath), path));
                            projectList.Add(path);
                        }
                    }
                    // Recursion starts only after all references of this file are recorded. A
                    // failure inside a nested call is caught there, so the remaining projects are
                    // still enumerated.
                    foreach (string projectPath in projectList)
                        EnumerateDependentProjectGuids(projectPath, pguidList);
                    projectList.Clear();
                }
            }
            catch (Exception) {
            }
        }

        List<string> GetReferencedProjectGuids(FileProperties file) {
            List<string> result = new List<string>();
            // The result is seeded with the immediate owner's guid, so a dependency chain that
            // refers back to that project does not add it again. Callers must ensure file.Owner is
            // not null.
            result.Add(file.Owner.ProjectOutputGuid);
            string pguid = string.Empty;
            FileProperties owner = file.Owner;
            List<string> visitedIds = new List<string>();
            while (null != owner) {
                // visitedIds ends the walk if the Owner chain loops back to an owner it has
                // already seen.
                if (visitedIds.Contains(owner.Id))
                    break;
                visitedIds.Add(owner.Id);
                if (!string.IsNullOrEmpty(owner.ProjectOutputGuid)) {
                    pguid = owner.ProjectOutputGuid;
                    break;
                }
                owner = owner.Owner;
            }
            visitedIds.Clear();
            // The dependent projects are found by parsing the project file path in field 1 of the
            // owning project's info. When no owner has a guid, the result holds only the seeded
            // owner guid.
            if (!string.IsNullOrEmpty(pguid)) {
                string projectInfo = (string)_solutionProjects[pguid];
                if (!string.IsNullOrEmpty(projectInfo)) {
                    string[] parts = projectInfo.Split(new char[] { ';' });
                    if (parts.Length >= 2) {
                        EnumerateDependentProjectGuids(parts[1], result);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Tries resolve the file path.
        /// </summary>
        /// <param name="file">The dependent file.</param>
        /// <returns>True if the path has been resolved.</returns>
        bool ResolveFile(FileProperties file) {
            // Tries each way of finding a dependent file's source in turn and stops at the first
            // success, which rewrites file.SourcePath. The steps depend on whether the owner is a
            // plain file or a project output, and the assembly cache and the system directory are
            // tried last for both. Every step is logged.
            if (null == file.Owner) {
                OutputWindowHelper.WriteLine(string.Format("The '{0}' dependent file with Id={1} doesn't have the parent file or project. Source path: {2}"
                        , file.TargetName, file.Id, file.SourcePath));
                return false;
            }
            string systemPath;
            // An owner without a project guid is a plain file, so the dependency is first looked
            // for next to it. For example, owner "..\bin\App.exe" and file "Foo.dll" check "<WiX
            // project directory>\..\bin\Foo.dll".
            if (string.IsNullOrEmpty(file.Owner.ProjectOutputGuid)) {
                OutputWindowHelper.WriteLine(string.Format("Resolving the '{0}' file reference...", file.TargetName));
                string sourcePath = file.Owner.SourcePath;
                if (IsPath(sourcePath)) {
                    if (!Path.IsPathRooted(sourcePath))
                        sourcePath = Path.GetFullPath(Path.Combine(WiXProjectDirectory, sourcePath));
                    string filePath = Path.Combine(Path.GetDirectoryName(sourcePath), Path.GetFileName(file.SourcePath));
                    if (File.Exists(filePath)) {
                        file.SourcePath = Path.Combine(GetRelativeDirectory(WiXProjectDirectory, Path.GetDirectoryName(filePath)), Path.GetFileName(filePath));
                        OutputWindowHelper.Write("Success.");
                        return true;
                    }
                }
                OutputWindowHelper.WriteLine(string.Format("Searching for the '{0}' file reference in the references list...", file.TargetName));
                // An empty guid makes FindFileInVSReferencesList take the guid from the nearest
                // owner in the chain that has one.
                if (FindFileInVSReferencesList(file, string.Empty)) {
                    OutputWindowHelper.Write("Success.");
                    return true;
                }
            }
            else {
                if (null != _solutionProjects) {
                    OutputWindowHelper.WriteLine(string.Format("Resolving the '{0}' file reference...", file.TargetName));
                    OutputWindowHelper.WriteLine("Populating the list of referenced projects...");
                    // The owner's guid is always the first entry here, so its own recorded
                    // references are searched before those of the projects it depends on.
                    List<string> pguidList = GetReferencedProjectGuids(file);
                    OutputWindowHelper.Write("Success.");
                    string projectInfo;
                    foreach (string pguid in pguidList) {
                        OutputWindowHelper.WriteLine(string.Format("Searching for the '{0}' file in references of the project with Id={1}...", file.TargetName, pguid));
                        if (FindFileInVSReferencesList(file, pguid)) {
                            OutputWindowHelper.Write("Success.");
                            return true;
                        }
                        OutputWindowHelper.WriteLine("Not found. Now we try to find it in the references list of the project file...");
                        projectInfo = (string)_solutionProjects[pguid];
                        if (!string.IsNullOrEmpty(projectInfo)) {
                            string refPath, assemblyName;
                            string name = Path.GetFileNameWithoutExtension(file.SourcePath);
                            string[] projectParts = projectInfo.Split(new char[] { ';' });
                            if (projectParts.Length >= 3) {
                                foreach (string reference in GetReferenceList(projectParts[1])) {
                                    if (IsPath(reference)) {
                                        assemblyName = Path.GetFileNameWithoutExtension(reference);
                                        if (!name.Equals(assemblyName, StringComparison.InvariantCultureIgnoreCase))
                                            continue;
                                        refPath = reference;
                                        if (!Path.IsPathRooted(refPath))
                                            refPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectParts[1]), refPath));
                                        // When the first reference that matches the name does not
                                        // exist on disk, the rest of this project's references are
                                        // skipped and the search moves on to the next guid.
                                        if (!File.Exists(refPath))
                                            break;
                                        // The file's own name is kept when it has one. Only an
                                        // empty source path takes the reference's file name.
                                        if (!string.IsNullOrEmpty(file.SourcePath))
                                            file.SourcePath = Path.Combine(GetRelativeDirectory(WiXProjectDirectory, Path.GetDirectoryName(refPath)), Path.GetFileName(file.SourcePath));
                                        else
                                            file.SourcePath = Path.Combine(GetRelativeDirectory(WiXProjectDirectory, Path.GetDirectoryName(refPath)), Path.GetFileName(refPath));
                                        OutputWindowHelper.Write("Success.");
                                        return true;
                                    }
                                    // A reference with no separator but with a comma is an
                                    // assembly display name. A simple name like "System.Xml" with
                                    // neither is not tried here.
                                    if (IsFullyQualifiedName(reference)) {
                                        assemblyName = GetAssemblyNameFromFQN(reference);
                                        // file.SourcePath is passed by reference and is rewritten
                                        // only when the assembly name matches and resolution
                                        // succeeds.
                                        if (name.Equals(assemblyName, StringComparison.InvariantCultureIgnoreCase) && ResolveFullyQualifiedName(reference, ref file.SourcePath)) {
                                            OutputWindowHelper.Write("Success.");
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            OutputWindowHelper.WriteLine("Not found. Probably it is located in the GAC...");
            // Falls back to the file's recorded assembly display name, which must contain a comma
            // to be tried against the assembly cache.
            if (!string.IsNullOrEmpty(file.AssemblyDisplayName) && IsFullyQualifiedName(file.AssemblyDisplayName) && ResolveFullyQualifiedName(file.AssemblyDisplayName, ref file.SourcePath)) {
                OutputWindowHelper.Write("At last we found it! Success.");
                return true;
            }

            OutputWindowHelper.WriteLine("Not found. Probably it is located in the system directory...");
            // The last fallback looks for the target name, not the source file name, in the system
            // directory. On a match, SourcePath becomes an absolute path rather than one relative
            // to the WiX project.
            systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (File.Exists(Path.Combine(systemPath, file.TargetName))) {
                OutputWindowHelper.Write("Success.");
                file.SourcePath = Path.Combine(systemPath, file.TargetName);
                return true;
            }

            OutputWindowHelper.WriteLine(string.Format("The '{0}' file is not found.", file.TargetName));
            return false;
        }
        #endregion // Private methods
    }
}
