/*
 * Reads the Deployable section of the setup-project XML held in xmlContent and turns it into lists
 * kept as fields of the converter. Files and project outputs go into fileList, and the rest go
 * into shortcutList, registryKeyList, locatorList, launchConditionList and customActionList. Each
 * Parse method looks up its own child of Deployable and does nothing when Deployable or that child
 * is absent. Inside, it reads one element per entry, mostly copying attributes and mapping coded
 * values through the *2String converters. ParseShortcuts and ParseFileTypes link only to entries
 * already in fileList, so ParseFiles and ParseProjectOutputs must run before them. ParseShortcuts
 * also fills the caller's icon list and may open icon source files on disk.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.IO;

using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.TextManager.Interop;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System.ComponentModel.Design;

using System.Runtime.InteropServices;   //For Marshal class

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
        #region Private Parse Methods
        /// <summary>
        /// Builds or updates fileList entries for the outputs listed under
        /// Deployable/ProjectOutput. Each output is first matched through FindProjectOutput by
        /// project GUID, folder and output group. A match whose group is "Built" is left exactly as
        /// it is, and any other match has its fields overwritten from this element. When nothing
        /// matches, a new entry keyed by the normalized element name is added.
        /// </summary>
        private void ParseProjectOutputs()
        {
            // With no Deployable section, or no ProjectOutput child below it, fileList is left
            // untouched.
            XmlNode deployableNode = xmlContent.DocumentElement["Deployable"];
            if (deployableNode != null)
            {
                XmlElement projectOutputsNode = deployableNode["ProjectOutput"];
                if (projectOutputsNode != null)
                {
                    // The Folder children are fetched once and reused for every output, so
                    // GetFolderProperty can turn each folder reference into a folder property.
                    XmlNodeList folderNodes = deployableNode["Folder"].ChildNodes;
                    foreach (XmlElement projectOutputNode in projectOutputsNode.ChildNodes)
                    {
                        // isNewFile stays true both for a fresh entry and for a matched non-Built
                        // entry. It becomes false only to leave a matched "Built" entry untouched.
                        bool isNewFile = true;
                        // The group is mapped once and used both for the lookup below and for
                        // ProjectOutputGroupValue when the fields are filled.
                        WiXProjectOutputGroups wixOutputGroup = OutputGroupName2WiXValue(GetXmlAttributeValue(projectOutputNode, "OutputGroupCanonicalName"));
                        string projectOutputGuid = GetXmlAttributeValue(projectOutputNode, "OutputProjectGuid");
                        string folder = GetXmlAttributeValue(projectOutputNode, "Folder");
                        FileProperties fileProperties = FindProjectOutput(projectOutputGuid, folder, wixOutputGroup);
                        if (fileProperties != null)
                        {
                            // The comparison ignores case, so an existing entry with "built" or
                            // "BUILT" is protected as well.
                            if (fileProperties.ProjectOutputGroupCanonicalName.Equals("Built", StringComparison.InvariantCultureIgnoreCase))
                            {
                                isNewFile = false;
                            }
                        }
                        else
                        {
                            // A new entry is registered in fileList before its fields are filled.
                            // FileProperties is a reference type, so the assignments below still
                            // reach the stored entry.
                            fileProperties = new FileProperties();
                            fileProperties.Id = NormalizeId(projectOutputNode.Name);
                            fileList.Add(fileProperties.Id, fileProperties);
                        }
                        if (isNewFile)
                        {
                            fileProperties.FileType = GetXmlAttributeValue(projectOutputNode, "Type");
                            fileProperties.AssemblyRegister = Register2String(GetXmlAttributeValue(projectOutputNode, "AssemblyRegister"));
                            // Flags are true only for a case-insensitive "TRUE"; any other
                            // attribute value reads as false.
                            fileProperties.AssemblyIsInGAC = GetXmlAttributeValue(projectOutputNode, "AssemblyIsInGAC").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.AssemblyDisplayName = GetXmlAttributeValue(projectOutputNode, "AssemblyAsmDisplayName");
                            fileProperties.AssemblyDisplayName = GetXmlAttributeValue(projectOutputNode, "AssemblyAsmDisplayName");
                            fileProperties.ProjectOutputGroupRegister = Register2String(GetXmlAttributeValue(projectOutputNode, "ProjectOutputGroupRegister"));
                            fileProperties.SourcePath = GetXmlAttributeValue(projectOutputNode, "SourcePath");
                            fileProperties.TargetName = GetXmlAttributeValue(projectOutputNode, "TargetName");
                            // When the element has no TargetName, the file name part of SourcePath
                            // is used. For example, SourcePath "obj\Release\App.exe" gives
                            // TargetName "App.exe"; if both are empty, TargetName stays empty.
                            if ((string.IsNullOrEmpty(fileProperties.TargetName)) && (!string.IsNullOrEmpty(fileProperties.SourcePath)))
                            {
                                fileProperties.TargetName = Path.GetFileName(fileProperties.SourcePath);
                            }
                            fileProperties.Tag = GetXmlAttributeValue(projectOutputNode, "Tag");
                            fileProperties.Folder = folder;
                            // The folder property comes from the same folder string that was used
                            // for the lookup above.
                            fileProperties.FolderProperty = GetFolderProperty(folderNodes, fileProperties.Folder);
                            // Conditions are trimmed, so whitespace around them in the project
                            // file is not carried into the entry.
                            fileProperties.Condition = GetXmlAttributeValue(projectOutputNode, "Condition").Trim();
                            fileProperties.Transitive = GetXmlAttributeValue(projectOutputNode, "Transitive").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.Vital = GetXmlAttributeValue(projectOutputNode, "Vital").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.ReadOnly = GetXmlAttributeValue(projectOutputNode, "ReadOnly").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.Hidden = GetXmlAttributeValue(projectOutputNode, "Hidden").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.System = GetXmlAttributeValue(projectOutputNode, "System").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.Permanent = GetXmlAttributeValue(projectOutputNode, "Permanent").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.SharedLegacy = GetXmlAttributeValue(projectOutputNode, "SharedLegacy").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.PackageAs = PackageAs2String(GetXmlAttributeValue(projectOutputNode, "PackageAs"));
                            fileProperties.Register = Register2String(GetXmlAttributeValue(projectOutputNode, "Register"));
                            // A group-level registration setting wins over the per-file Register
                            // value. Unless Register2String turned ProjectOutputGroupRegister into
                            // "DoNotRegister", it replaces Register; this comparison is
                            // case-sensitive.
                            if (!fileProperties.ProjectOutputGroupRegister.Equals("DoNotRegister"))
                            {
                                fileProperties.Register = fileProperties.ProjectOutputGroupRegister;
                            }
                            fileProperties.Exclude = GetXmlAttributeValue(projectOutputNode, "Exclude").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.IsDependency = GetXmlAttributeValue(projectOutputNode, "IsDependency").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            fileProperties.IsolateTo = GetXmlAttributeValue(projectOutputNode, "IsolateTo");
                            fileProperties.ProjectOutputConfiguration = GetXmlAttributeValue(projectOutputNode, "OutputConfiguration");
                            // Storing the canonical name lets a later output that matches this
                            // entry test it against "Built" at the top of the loop.
                            fileProperties.ProjectOutputGroupCanonicalName = GetXmlAttributeValue(projectOutputNode, "OutputGroupCanonicalName");
                            fileProperties.ProjectOutputGroupValue = wixOutputGroup;
                            fileProperties.ProjectOutputGuid = VDProjToWiXPackage.GetGuidInSafeFormat(GetXmlAttributeValue(projectOutputNode, "OutputProjectGuid"));
                            // ProjectOutputPath is cleared for every output that is created or
                            // overwritten here.
                            fileProperties.ProjectOutputPath = string.Empty;
                            fileProperties.ShowKeyOutput = GetXmlAttributeValue(projectOutputNode, "ShowKeyOutput").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            // The first attribute of the first child node, when there is one, is
                            // taken as the exclude filter text. An output with no child, or with
                            // an attribute-less first child, keeps whatever ExcludeFilters it
                            // already had.
                            if ((projectOutputNode.FirstChild != null) && (projectOutputNode.FirstChild.Attributes.Count > 0))
                            {
                                fileProperties.ExcludeFilters = projectOutputNode.FirstChild.Attributes[0].Value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one fileList entry for each element under Deployable/File, keyed by the normalized
        /// element name, without looking for an existing entry. Attributes are copied as for
        /// project outputs, but every project-output field is set empty or false. This lets a plain
        /// file be told apart from an output, as ParseShortcuts does when it chooses between
        /// SourcePath and ProjectOutputTargetFile.
        /// </summary>
        private void ParseFiles()
        {
            XmlNode deployableNode = xmlContent.DocumentElement["Deployable"];
            if (deployableNode != null)
            {
                XmlElement filesNode = deployableNode["File"];
                if (filesNode != null)
                {
                    XmlNodeList folderNodes = deployableNode["Folder"].ChildNodes;
                    foreach (XmlElement fileNode in filesNode.ChildNodes)
                    {
                        // Every File element gets a fresh entry; nothing here merges it with an
                        // entry created by ParseProjectOutputs.
                        FileProperties f = new FileProperties();
                        f.Id = NormalizeId(fileNode.Name);
                        f.FileType = GetXmlAttributeValue(fileNode, "Type");
                        f.AssemblyRegister = Register2String(GetXmlAttributeValue(fileNode, "AssemblyRegister"));
                        f.AssemblyIsInGAC = GetXmlAttributeValue(fileNode, "AssemblyIsInGAC").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.AssemblyDisplayName = GetXmlAttributeValue(fileNode, "AssemblyAsmDisplayName");
                        f.SourcePath = GetXmlAttributeValue(fileNode, "SourcePath");
                        f.TargetName = GetXmlAttributeValue(fileNode, "TargetName");
                        if ((string.IsNullOrEmpty(f.TargetName)) && (!string.IsNullOrEmpty(f.SourcePath)))
                        {
                            f.TargetName = Path.GetFileName(f.SourcePath);
                        }
                        f.Tag = GetXmlAttributeValue(fileNode, "Tag");
                        // Unlike a project output, a plain file takes its folder straight from its
                        // own Folder attribute.
                        f.Folder = GetXmlAttributeValue(fileNode, "Folder");
                        f.FolderProperty = GetFolderProperty(folderNodes, f.Folder);
                        f.Condition = GetXmlAttributeValue(fileNode, "Condition").Trim();
                        f.Transitive = GetXmlAttributeValue(fileNode, "Transitive").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.Vital = GetXmlAttributeValue(fileNode, "Vital").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.ReadOnly = GetXmlAttributeValue(fileNode, "ReadOnly").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.Hidden = GetXmlAttributeValue(fileNode, "Hidden").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.System = GetXmlAttributeValue(fileNode, "System").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.Permanent = GetXmlAttributeValue(fileNode, "Permanent").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.SharedLegacy = GetXmlAttributeValue(fileNode, "SharedLegacy").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.PackageAs = PackageAs2String(GetXmlAttributeValue(fileNode, "PackageAs"));
                        f.Register = Register2String(GetXmlAttributeValue(fileNode, "Register"));
                        // For plain files the assembly-level registration takes over. Any
                        // AssemblyRegister other than "DoNotRegister" replaces the Register value
                        // read just above.
                        if (!f.AssemblyRegister.Equals("DoNotRegister"))
                        {
                            f.Register = f.AssemblyRegister;
                        }
                        f.Exclude = GetXmlAttributeValue(fileNode, "Exclude").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.IsDependency = GetXmlAttributeValue(fileNode, "IsDependency").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        f.IsolateTo = GetXmlAttributeValue(fileNode, "IsolateTo");
                        // Emptying these marks the entry as a plain file. ParseShortcuts checks
                        // ProjectOutputGuid for emptiness to decide which path to open for icon
                        // extraction.
                        f.ProjectOutputConfiguration = string.Empty;
                        f.ProjectOutputGroupCanonicalName = string.Empty;
                        f.ProjectOutputGuid = string.Empty;
                        f.ProjectOutputPath = string.Empty;
                        f.ShowKeyOutput = false;
                        fileList.Add(f.Id, f);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a shortcutList entry for each element under Deployable/Shortcut and links it to
        /// its target and icon through fileList, so files and outputs must already be parsed. The
        /// caller's iconBinaryList collects one icon id per icon file and index, mapped to the path
        /// the icon binary should come from. It is only added to here, never cleared.
        /// </summary>
        private void ParseShortcuts(SortedList<string, string> iconBinaryList)
        {
            XmlNode deployableNode = xmlContent.DocumentElement["Deployable"];
            if (deployableNode != null)
            {
                XmlElement shortcutsNode = deployableNode["Shortcut"];
                if (shortcutsNode != null)
                {
                    // These scratch variables are reused for every shortcut in the loop.
                    int iconIndex;
                    string iconFullFileName;
                    string iconFileId;
                    string targetFullFileName;
                    XmlNodeList folderNodes = deployableNode["Folder"].ChildNodes;
                    foreach (XmlElement shortcutNode in shortcutsNode.ChildNodes)
                    {
                        ShortcutProperties s = new ShortcutProperties();
                        // Shortcut ids are normalized with the same NormalizeId call used for file
                        // ids.
                        s.Id = NormalizeId(shortcutNode.Name);
                        s.Folder = GetXmlAttributeValue(shortcutNode, "Folder");
                        s.FolderProperty = GetFolderProperty(folderNodes, s.Folder);
                        s.Name = GetXmlAttributeValue(shortcutNode, "Name");
                        s.Arguments = GetXmlAttributeValue(shortcutNode, "Arguments");
                        s.Description = GetXmlAttributeValue(shortcutNode, "Description");
                        s.ShowCmd = ShowCmd2String(GetXmlAttributeValue(shortcutNode, "ShowCmd"));
                        s.IconIndex = GetXmlAttributeValue(shortcutNode, "IconIndex");
                        s.Transitive = GetXmlAttributeValue(shortcutNode, "Transitive").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        s.WorkingFolder = GetXmlAttributeValue(shortcutNode, "WorkingFolder");
                        // The working folder is resolved through the same Folder list as the
                        // shortcut's own folder.
                        s.WorkingFolderProperty = GetFolderProperty(folderNodes, s.WorkingFolder);
                        targetFullFileName = GetXmlAttributeValue(shortcutNode, "Target");
                        // A Target that is a fileList key makes the shortcut point at that file.
                        // Any other non-empty value is treated as a folder reference and resolved
                        // to a folder property, and an empty Target leaves both target fields
                        // unset.
                        if (!string.IsNullOrEmpty(targetFullFileName))
                        {
                            if (fileList.ContainsKey(targetFullFileName))
                            {
                                s.TargetFileId = targetFullFileName;
                            }
                            else
                            {
                                s.TargetFolderId = GetFolderProperty(folderNodes, targetFullFileName);
                            }
                        }
                        iconFileId = GetXmlAttributeValue(shortcutNode, "Icon");
                        // An Icon value that is not a fileList key leaves Icon and IconId unset,
                        // and no warning is reported.
                        if ((!string.IsNullOrEmpty(iconFileId)) && (fileList.ContainsKey(iconFileId)))
                        {
                            s.Icon = fileList[iconFileId];
                            // With an empty or "0" IconIndex the shortcut keeps only its Icon
                            // reference; no IconId or iconBinaryList entry is produced.
                            if ((!string.IsNullOrEmpty(s.IconIndex)) && (s.IconIndex != "0"))
                            {
                                if (!string.IsNullOrEmpty(s.Icon.SourcePath))
                                {
                                    // The parse result is not checked. A non-numeric IconIndex
                                    // such as "x" leaves iconIndex at 0 and takes the else branch
                                    // below, just like a negative index.
                                    int.TryParse(s.IconIndex, out iconIndex);
                                    if (iconIndex > 0)
                                    {
                                        // The icon id is the icon file id from its last underscore
                                        // onwards, plus the index. For example, file id "_File_7"
                                        // with index 3 gives "_73", and shortcuts sharing the same
                                        // icon file and index share that id.
                                        s.IconId = s.Icon.Id.Substring(s.Icon.Id.LastIndexOf('_')) + iconIndex.ToString();
                                        // Only the first shortcut using a given id records its
                                        // binary path and index. Each index therefore reaches
                                        // IconResIds at most once per id.
                                        if (!iconBinaryList.ContainsKey(s.IconId))
                                        {
                                            // The id is mapped to a path under Resources named
                                            // after the source file without its extension, plus
                                            // the index. For example, SourcePath "bin\App.exe"
                                            // with index 3 gives "Resources\App.3.ico".
                                            iconFullFileName = Path.GetFileNameWithoutExtension(s.Icon.SourcePath) + "."  +  iconIndex.ToString() + ".ico";
                                            iconBinaryList[s.IconId] = Path.Combine("Resources", iconFullFileName);
                                            // IconResIds also marks that this icon file was
                                            // already opened. Only the first indexed icon taken
                                            // from a file creates the list and the IconExtractor.
                                            if (s.Icon.IconResIds == null)
                                            {
                                                s.Icon.IconResIds = new List<int>();
                                                // Icons of a project output are read from its built
                                                // target file, while a plain file's icons are read
                                                // from its source path.
                                                if (!string.IsNullOrEmpty(s.Icon.ProjectOutputGuid))
                                                {
                                                    iconFullFileName = s.Icon.ProjectOutputTargetFile;
                                                }
                                                else
                                                {
                                                    iconFullFileName = s.Icon.SourcePath;
                                                }
                                                // Relative paths are resolved against
                                                // WiXProjectDirectory rather than the process's
                                                // current directory. For example, "..\App\icon.dll"
                                                // becomes a full path relative to the WiX project
                                                // folder.
                                                if (!Path.IsPathRooted(iconFullFileName))
                                                {
                                                    iconFullFileName = Path.GetFullPath(Path.Combine(this.WiXProjectDirectory, iconFullFileName));
                                                }
                                                // If the extractor fails, the error is reported and
                                                // processing goes on. IconResources stays unset, yet
                                                // the index is still added to IconResIds below.
                                                try
                                                {
                                                    s.Icon.IconResources = new IconExtractor(iconFullFileName);
                                                }
                                                catch (Exception ex)
                                                {
                                                    DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore("IconExtractor error.", ex));
                                                }
                                            }
                                            s.Icon.IconResIds.Add(iconIndex);
                                        }
                                    }
                                    else
                                    {
                                        // For a non-positive index, the id is just the underscore
                                        // suffix of the file id, such as "_7". The icon file's
                                        // SourcePath itself is recorded as the binary.
                                        s.IconId = s.Icon.Id.Substring(s.Icon.Id.LastIndexOf('_'));
                                        if (!iconBinaryList.ContainsKey(s.IconId))
                                        {
                                            iconBinaryList[s.IconId] = s.Icon.SourcePath;
                                        }
                                    }
                                }
                                else
                                {
                                    // A non-zero icon index on a file without a source path only
                                    // produces a warning; the shortcut keeps Icon but gets no
                                    // IconId.
                                    DTEHelperObject.ReportWarning("Could not find the source path of the '" + s.Icon.TargetName + "' file.");
                                }
                            }
                        }
                        // Every shortcut is added, whatever happened with its target or icon.
                        shortcutList.Add(s.Id, s);
                    }
                }
            }
        }

        /// <summary>
        /// Recursively walks a registry subtree and flattens it into registryKeyList. Elements
        /// named "Keys" or "Values" are containers that are descended with contentName set to their
        /// own name and the same parent. Inside "Keys", each element with a Name becomes a key
        /// whose full path is the parent path, a backslash and its name; inside "Values", each
        /// named element becomes a value of the parent key. For example, Keys &gt; Software &gt;
        /// Keys &gt; MyApp yields "Software" followed by "Software\MyApp".
        /// </summary>
        private void PopulateRegistryKeyList(XmlNodeList nodes, string rootKeyName, RegistryKeyProperties parentKey, string contentName)
        {
            string keyName;
            XmlAttribute xmlAttribute;
            RegistryKeyProperties currentKey;
            RegistryValueProperties v;
            foreach (XmlNode node in nodes)
            {
                // Containers carry no data of their own; they only decide how their children are
                // read.
                if ((node.Name == "Keys") || (node.Name == "Values"))
                {
                    if (node.HasChildNodes)
                    {
                        PopulateRegistryKeyList(node.ChildNodes, rootKeyName, parentKey, node.Name);
                    }
                }
                else if (contentName == "Keys")
                {
                    // A key element without a Name attribute is skipped together with its whole
                    // subtree.
                    xmlAttribute = node.Attributes["Name"];
                    if (xmlAttribute != null)
                    {
                        keyName = xmlAttribute.Value;
                        if (parentKey != null)
                        {
                            keyName = parentKey.Name + @"\" + keyName;
                        }
                        currentKey = new RegistryKeyProperties();
                        // The key is added before its children are walked, so a parent key always
                        // precedes its subkeys in the list. Its Name is also set before the
                        // recursive call below builds subkey paths from it.
                        registryKeyList.Add(currentKey);
                        currentKey.Name = keyName;
                        currentKey.RootKeyName = rootKeyName;
                        // An attribute missing from the element leaves the matching property at
                        // its default.
                        xmlAttribute = node.Attributes["Condition"];
                        if (xmlAttribute != null)
                        {
                            currentKey.Condition = xmlAttribute.Value.Trim();
                        }
                        xmlAttribute = node.Attributes["AlwaysCreate"];
                        if (xmlAttribute != null)
                        {
                            currentKey.AlwaysCreate = (xmlAttribute.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase));
                        }
                        xmlAttribute = node.Attributes["DeleteAtUninstall"];
                        if (xmlAttribute != null)
                        {
                            currentKey.DeleteAtUninstall = (xmlAttribute.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase));
                        }
                        xmlAttribute = node.Attributes["Transitive"];
                        if (xmlAttribute != null)
                        {
                            currentKey.Transitive = (xmlAttribute.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase));
                        }
                        if (node.HasChildNodes)
                        {
                            // An empty contentName means the key's direct children are examined
                            // only as Keys or Values containers. Any other element placed directly
                            // under a key is ignored.
                            PopulateRegistryKeyList(node.ChildNodes, rootKeyName, currentKey, string.Empty);
                        }
                    }
                }
                else if (contentName == "Values") 
                {
                    // Values with no enclosing key, that is placed directly under a hive, are
                    // dropped.
                    if (parentKey != null)
                    {
                        // A value element without a Name attribute produces no value entry.
                        xmlAttribute = node.Attributes["Name"];
                        if (xmlAttribute != null)
                        {
                            v = new RegistryValueProperties();
                            parentKey.ValueList.Add(v);
                            v.Name = xmlAttribute.Value;
                            xmlAttribute = node.Attributes["Condition"];
                            if (xmlAttribute != null)
                            {
                                v.Condition = xmlAttribute.Value.Trim();
                            }
                            xmlAttribute = node.Attributes["Transitive"];
                            if (xmlAttribute != null)
                            {
                                v.Transitive = (xmlAttribute.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase));
                            }
                            xmlAttribute = node.Attributes["ValueTypes"];
                            if (xmlAttribute != null)
                            {
                                v.ValueType = RegistryValueType2String(xmlAttribute.Value);
                            }
                            xmlAttribute = node.Attributes["Value"];
                            if (xmlAttribute != null)
                            {
                                v.Value = xmlAttribute.Value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each child of Deployable/Registry is a hive element, and its element name becomes the
        /// root key name for every key beneath it. Hives without children are skipped.
        /// </summary>
        private void ParseRegistry()
        {
            XmlNode deployableNode = xmlContent.DocumentElement["Deployable"];
            if (deployableNode != null)
            {
                XmlElement registryNode = deployableNode["Registry"];
                if (registryNode != null)
                {
                    foreach (XmlElement node in registryNode.ChildNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            // "HKPU" is recorded as "HKMU", compared without regard to case, and
                            // any other hive name passes through unchanged. Walking starts with no
                            // parent and an empty contentName, so only Keys and Values containers
                            // are read, and values at this level are dropped.
                            PopulateRegistryKeyList(node.ChildNodes, (node.Name.Equals("HKPU", StringComparison.InvariantCultureIgnoreCase)) ? "HKMU" : node.Name, null, string.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attaches file type associations to the files that open them. For each named element
        /// under Deployable/FileType, the Command attribute of a Command child picks the handling
        /// file. A file type is built only when that value is a fileList key, and it is then
        /// appended, with its verbs, to that file's FileTypes list.
        /// </summary>
        private void ParseFileTypes()
        {
            XmlNode deployableNode = xmlContent.DocumentElement["Deployable"];
            if (deployableNode != null)
            {
                XmlElement fileTypesNode = deployableNode["FileType"];
                if (fileTypesNode != null)
                {
                    XmlAttribute xmlAttribute;
                    foreach (XmlElement node in fileTypesNode.ChildNodes)
                    {
                        // File type elements without a Name attribute are skipped.
                        xmlAttribute = node.Attributes["Name"];
                        if (xmlAttribute != null)
                        {
                            string name = xmlAttribute.Value;
                            string commandAppId = string.Empty;
                            if (node.HasChildNodes)
                            {
                                // If several Command children carry a Command attribute, the last
                                // one wins.
                                foreach (XmlNode childNode in node.ChildNodes)
                                {
                                    if (childNode.Name.Equals("Command", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        xmlAttribute = childNode.Attributes["Command"];
                                        if (xmlAttribute != null)
                                        {
                                            commandAppId = xmlAttribute.Value;
                                        }
                                    }
                                }
                            }
                            // A file type whose command file is not in fileList is dropped without
                            // any report.
                            if ((!string.IsNullOrEmpty(commandAppId)) && (fileList.ContainsKey(commandAppId)))
                            {
                                FileTypeProperties ft = new FileTypeProperties();
                                ft.Name = name;
                                xmlAttribute = node.Attributes["Description"];
                                if (xmlAttribute != null)
                                {
                                    ft.Description = xmlAttribute.Value;
                                }
                                xmlAttribute = node.Attributes["Extensions"];
                                if (xmlAttribute != null)
                                {
                                    ft.Extension = xmlAttribute.Value;
                                }
                                xmlAttribute = node.Attributes["MIME"];
                                if (xmlAttribute != null)
                                {
                                    ft.MIME = xmlAttribute.Value;
                                }
                                xmlAttribute = node.Attributes["Icon"];
                                if (xmlAttribute != null)
                                {
                                    ft.IconFileId = xmlAttribute.Value;
                                }
                                xmlAttribute = node.Attributes["IconIndex"];
                                if (xmlAttribute != null)
                                {
                                    ft.IconIndex = xmlAttribute.Value;
                                }
                                // This second pass over the same children collects verbs from the
                                // Verbs containers.
                                foreach (XmlNode childNode in node.ChildNodes)
                                {
                                    if (childNode.Name.Equals("Verbs", StringComparison.InvariantCultureIgnoreCase) && (childNode.HasChildNodes))
                                    {
                                        foreach (XmlNode verbNode in childNode.ChildNodes)
                                        {
                                            // A verb is added even when none of its attributes are
                                            // present.
                                            VerbProperties v = new VerbProperties();
                                            xmlAttribute = verbNode.Attributes["Command"];
                                            if (xmlAttribute != null)
                                            {
                                                v.Command = xmlAttribute.Value;
                                            }
                                            xmlAttribute = verbNode.Attributes["Verb"];
                                            if (xmlAttribute != null)
                                            {
                                                v.Verb = xmlAttribute.Value;
                                            }
                                            xmlAttribute = verbNode.Attributes["Arguments"];
                                            if (xmlAttribute != null)
                                            {
                                                v.Argument = xmlAttribute.Value;
                                            }
                                            xmlAttribute = verbNode.Attributes["Order"];
                                            if (xmlAttribute != null)
                                            {
                                                // Order is shifted up by one, so "0" becomes "1" and
                                                // "2" becomes "3". A non-numeric Order leaves
                                                // v.Order at its default.
                                                int order = 0;
                                                if (int.TryParse(xmlAttribute.Value, out order))
                                                {
                                                    v.Order = (++order).ToString();
                                                }
                                            }
                                            ft.VerbList.Add(v);
                                        }
                                    }
                                }
                                FileProperties fp = fileList[commandAppId];
                                // The list is created on first use, so files without associations
                                // keep a null FileTypes.
                                if (fp.FileTypes == null)
                                {
                                    fp.FileTypes = new List<FileTypeProperties>();
                                }
                                fp.FileTypes.Add(ft);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads search locators from Deployable/Locator into locatorList. Only elements with a
        /// non-empty Name and a Type attribute are considered. The Type is wrapped in braces and
        /// compared, ignoring case, with three fixed GUIDs, each selecting its own attribute set;
        /// any other type is ignored. The locator Id is the raw element name, not passed through
        /// NormalizeId.
        /// </summary>
        private void ParseLocators()
        {
            XmlNode deployableNode = xmlContent.DocumentElement["Deployable"];
            if (deployableNode != null)
            {
                XmlElement sigsNode = deployableNode["Locator"];
                if ((sigsNode != null) && (sigsNode.HasChildNodes))
                {
                    XmlAttribute xmlAttribute;
                    string locName, locType;
                    LocatorProperties locProps;
                    foreach (XmlElement locatorNode in sigsNode.ChildNodes)
                    {
                        // Locators with a missing or empty Name are ignored.
                        xmlAttribute = locatorNode.Attributes["Name"];
                        if ((xmlAttribute != null) && (!string.IsNullOrEmpty(xmlAttribute.Value)))
                        {
                            locName = xmlAttribute.Value;
                            xmlAttribute = locatorNode.Attributes["Type"];
                            if (xmlAttribute != null)
                            {
                                // The brace-wrapped form is used both for the comparisons below
                                // and as the type passed to LocatorProperties.
                                locType = "{" + xmlAttribute.Value + "}";
                                // This type records only Property and ComponentId.
                                if (locType.Equals("{B8A5E33E-1082-4FE2-AC2E-1197791E9409}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    locProps = new LocatorProperties(locType);
                                    locProps.Id = locatorNode.Name;
                                    locProps.Name = locName;
                                    xmlAttribute = locatorNode.Attributes["Property"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.Property = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["ComponentId"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.ComponentId = xmlAttribute.Value;
                                    }
                                    locatorList.Add(locProps);
                                }
                                else if (locType.Equals("{CF66B7F7-B7DA-4B08-A67A-233430638C9C}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    locProps = new LocatorProperties(locType);
                                    locProps.Id = locatorNode.Name;
                                    locProps.Name = locName;
                                    xmlAttribute = locatorNode.Attributes["Root"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.Root = RegistryRoot2String(xmlAttribute.Value);
                                    }
                                    xmlAttribute = locatorNode.Attributes["RegKey"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.RegKey = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["Value"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.Value = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["Property"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.Property = xmlAttribute.Value;
                                    }
                                    locatorList.Add(locProps);
                                }
                                else if (locType.Equals("{39E1837C-0DB9-45A2-89C8-438377A77565}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    locProps = new LocatorProperties(locType);
                                    locProps.Id = locatorNode.Name;
                                    locProps.Name = locName;
                                    xmlAttribute = locatorNode.Attributes["Folder"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.Folder = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["Depth"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.Depth = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["FileName"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.FileName = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["MinVersion"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.MinVersion = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["MaxVersion"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.MaxVersion = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["MinSize"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.MinSize = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["MaxSize"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.MaxSize = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["MinDate"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.MinDate = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["MaxDate"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.MaxDate = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["Languages"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.Languages = xmlAttribute.Value;
                                    }
                                    xmlAttribute = locatorNode.Attributes["Property"];
                                    if (xmlAttribute != null)
                                    {
                                        locProps.Property = xmlAttribute.Value;
                                    }
                                    locatorList.Add(locProps);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds launchConditionList from two possible containers,
        /// Deployable/ExternalPersistence/LaunchCondition and Deployable/LaunchCondition. They are
        /// processed in that order, so entries from the first come first in the list. Each named
        /// child becomes one entry. A given framework version is also reduced to a short "v…" form,
        /// which expands the standard framework messages.
        /// </summary>
        private void ParseLaunchConditions()
        {
            XmlNode deployableNode = xmlContent.DocumentElement["Deployable"];
            if (deployableNode != null)
            {
                // Slot 0 holds the ExternalPersistence container and slot 1 the direct one; a slot
                // that stays null is skipped by the loop.
                XmlElement[] lcNodes = { null, null };
                int lcNodeIndex;
                XmlElement lcNode;
                string messageText;
                XmlElement externalPersistenceLcNode = deployableNode["ExternalPersistence"];
                if (externalPersistenceLcNode != null)
                {
                    lcNodes[0] = externalPersistenceLcNode["LaunchCondition"];
                }
                lcNodes[1] = deployableNode["LaunchCondition"];
                for (lcNodeIndex = 0; lcNodeIndex < lcNodes.Length; ++lcNodeIndex)
                {
                    lcNode = lcNodes[lcNodeIndex];
                    if ((lcNode != null) && (lcNode.HasChildNodes))
                    {
                        XmlAttribute xmlAttribute;
                        LaunchConditionProperties launchCondition;
                        string[] versionParts;
                        int index;
                        string s;
                        foreach (XmlElement launchConditionNode in lcNode.ChildNodes)
                        {
                            // Launch conditions with a missing or empty Name are skipped.
                            xmlAttribute = launchConditionNode.Attributes["Name"];
                            if ((xmlAttribute != null) && (!string.IsNullOrEmpty(xmlAttribute.Value)))
                            {
                                launchCondition = new LaunchConditionProperties();
                                // Unlike locator ids, launch condition ids go through NormalizeId.
                                launchCondition.Id = NormalizeId(launchConditionNode.Name);
                                launchCondition.Name = xmlAttribute.Value;
                                xmlAttribute = launchConditionNode.Attributes["Condition"];
                                if (xmlAttribute != null)
                                {
                                    launchCondition.Condition = xmlAttribute.Value;
                                }
                                // FrameworkVersion is preferred. Version is read only when the
                                // element has no FrameworkVersion attribute at all.
                                xmlAttribute = launchConditionNode.Attributes["FrameworkVersion"];
                                if (xmlAttribute == null)
                                {
                                    xmlAttribute = launchConditionNode.Attributes["Version"];
                                }
                                if ((xmlAttribute != null) && (!string.IsNullOrEmpty(xmlAttribute.Value)))
                                {
                                    launchCondition.FrameworkVersion = xmlAttribute.Value;
                                    // A comma means a full framework name. For example,
                                    // ".NETFramework,Version=v4.0,Profile=Client" gives
                                    // ShortFrameworkVersion "v4.0" and FrameworkProfile "Client".
                                    // Parts are trimmed and matched without regard to case, and a
                                    // part with nothing after "=" is skipped.
                                    if (launchCondition.FrameworkVersion.Contains(","))
                                    {
                                        versionParts = launchCondition.FrameworkVersion.Split(',');
                                        if (versionParts.Length > 0)
                                        {
                                            foreach (string versionPart in versionParts)
                                            {
                                                s = versionPart.Trim();
                                                if (s.StartsWith("Version=", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    index = s.IndexOf('=');
                                                    if (s.Length > (index + 1))
                                                    {
                                                        launchCondition.ShortFrameworkVersion = s.Substring(index + 1);
                                                    }
                                                }
                                                else if (s.StartsWith("Profile=", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    index = s.IndexOf('=');
                                                    if (s.Length > (index + 1))
                                                    {
                                                        launchCondition.FrameworkProfile = s.Substring(index + 1);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A bare version such as "4.5" becomes "v4.5", while one
                                        // already starting with a lowercase "v" is kept as it is.
                                        launchCondition.ShortFrameworkVersion = launchCondition.FrameworkVersion;
                                        if (!launchCondition.ShortFrameworkVersion.StartsWith("v"))
                                        {
                                            launchCondition.ShortFrameworkVersion = "v" + launchCondition.ShortFrameworkVersion;
                                        }
                                    }
                                }
                                xmlAttribute = launchConditionNode.Attributes["Message"];
                                if (xmlAttribute != null)
                                {
                                    // Placeholder messages are replaced only when a short version
                                    // is known. Both "[VSDNETMSG]" and "[VSDNETURLMSG]" take the
                                    // localized VSDNETMSG text, with "[1]" replaced by the
                                    // version, such as "v4.0".
                                    if (!string.IsNullOrEmpty(launchCondition.ShortFrameworkVersion))
                                    {
                                        if (xmlAttribute.Value.Equals("[VSDNETMSG]", StringComparison.InvariantCultureIgnoreCase) ||
                                            xmlAttribute.Value.Equals("[VSDNETURLMSG]", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            messageText = Property2LocalizedString("VSDNETMSG");
                                            if (!string.IsNullOrEmpty(messageText))
                                            {
                                                launchCondition.Message = messageText.Replace("[1]", launchCondition.ShortFrameworkVersion);
                                            }
                                        }
                                    }
                                    // When no replacement took place, for instance with no short
                                    // version or an empty localized text, the raw attribute value
                                    // is kept.
                                    if (string.IsNullOrEmpty(launchCondition.Message))
                                    {
                                        launchCondition.Message = xmlAttribute.Value;
                                    }
                                }
                                xmlAttribute = launchConditionNode.Attributes["InstallUrl"];
                                if (xmlAttribute != null)
                                {
                                    launchCondition.InstallUrl = xmlAttribute.Value;
                                }
                                xmlAttribute = launchConditionNode.Attributes["AllowLaterVersions"];
                                if (xmlAttribute != null)
                                {
                                    launchCondition.AllowLaterVersions = xmlAttribute.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                                }
                                // Every named condition is added, whether or not it has a version
                                // or message.
                                launchConditionList.Add(launchCondition);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills customActionList from the named elements under Deployable/CustomAction. Attributes
        /// are copied, and FileType and InstallAction are mapped through their converters.
        /// </summary>
        private void ParseCustomActions()
        {
            XmlNode deployableNode = xmlContent.DocumentElement["Deployable"];
            if (deployableNode != null)
            {
                XmlElement customActionsNode = deployableNode["CustomAction"];
                if ((customActionsNode != null) && (customActionsNode.HasChildNodes))
                {
                    XmlAttribute xmlAttribute;
                    CustomActionProperties ca;
                    foreach (XmlElement customActionNode in customActionsNode.ChildNodes)
                    {
                        // Custom actions with a missing or empty Name are skipped.
                        xmlAttribute = customActionNode.Attributes["Name"];
                        if ((xmlAttribute != null) && (!string.IsNullOrEmpty(xmlAttribute.Value)))
                        {
                            ca = new CustomActionProperties();
                            ca.Name = xmlAttribute.Value;
                            xmlAttribute = customActionNode.Attributes["Condition"];
                            if (xmlAttribute != null)
                            {
                                ca.Condition = xmlAttribute.Value;
                            }
                            xmlAttribute = customActionNode.Attributes["Object"];
                            if (xmlAttribute != null)
                            {
                                ca.Object = xmlAttribute.Value;
                            }
                            xmlAttribute = customActionNode.Attributes["FileType"];
                            if (xmlAttribute != null)
                            {
                                ca.FileType = CAFileTypeToString(xmlAttribute.Value);
                            }
                            xmlAttribute = customActionNode.Attributes["InstallAction"];
                            if (xmlAttribute != null)
                            {
                                ca.InstallAction = InstallAction2String(xmlAttribute.Value);
                            }
                            xmlAttribute = customActionNode.Attributes["Arguments"];
                            if (xmlAttribute != null)
                            {
                                ca.Arguments = xmlAttribute.Value;
                            }
                            xmlAttribute = customActionNode.Attributes["EntryPoint"];
                            if (xmlAttribute != null)
                            {
                                ca.EntryPoint = xmlAttribute.Value;
                            }
                            xmlAttribute = customActionNode.Attributes["Sequence"];
                            if (xmlAttribute != null)
                            {
                                ca.Sequence = xmlAttribute.Value;
                            }
                            xmlAttribute = customActionNode.Attributes["Identifier"];
                            if (xmlAttribute != null)
                            {
                                ca.Identifier = xmlAttribute.Value;
                            }
                            xmlAttribute = customActionNode.Attributes["InstallerClass"];
                            if (xmlAttribute != null)
                            {
                                ca.InstallerClass = (xmlAttribute.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase));
                            }
                            xmlAttribute = customActionNode.Attributes["CustomActionData"];
                            if (xmlAttribute != null)
                            {
                                ca.CustomActionData = xmlAttribute.Value;
                            }
                            // The list key joins the converted install action with Identifier; for
                            // instance, install action text "A" with identifier "B" gives "AB".
                            // Two actions with the same install action and identifier therefore
                            // produce the same key.
                            ca.Id = ca.InstallAction + ca.Identifier;
                            customActionList.Add(ca.Id, ca);
                        }
                    }
                }
            }
        }
#endregion Private Parse Methods
    }
}
