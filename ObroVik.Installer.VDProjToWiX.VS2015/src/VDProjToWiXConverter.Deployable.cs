/*
 * Reads the setup project's XML, already loaded into xmlContent, and turns each child of the
 * sections under the root's Deployable element into a property object in the converter's shared
 * collections: fileList, shortcutList, registryKeyList, locatorList, launchConditionList and
 * customActionList. The call order matters. ParseProjectOutputs and ParseFiles fill fileList
 * first. ParseShortcuts then resolves Target and Icon against fileList keys, and ParseFileTypes
 * resolves each Command the same way, so run earlier they find no files. Flags count as true only
 * when the attribute text equals "TRUE", ignoring case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Collections;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;

namespace ObroVik.Installer.VDProjToWiX
{
    partial class VDProjToWiXConverter: IDisposable
    {
        #region processing the content structures
        /// <summary>
        /// Handles each child of Deployable/ProjectOutput. FindProjectOutput looks for an entry
        /// already recorded for the same project GUID, folder and converted output group. If there
        /// is one it is reused; if not, a new entry is added to fileList under the normalized node
        /// name. Attributes are then copied onto the entry unless it already belongs to the "Built"
        /// group. An existing entry from any other group is overwritten by this node's values.
        /// </summary>
        private void ParseProjectOutputs()
        {
            // With no Deployable element, or no ProjectOutput under it, the method adds nothing to
            // fileList.
            XmlElement deployable = xmlContent.DocumentElement["Deployable"];
            if (deployable != null)
            {
                XmlElement projectOutput = deployable["ProjectOutput"];
                if (projectOutput != null)
                {
                    bool newOutput;
                    string projectGuid;
                    string projectFolder;
                    FileProperties prop;
                    WiXProjectOutputGroups outputGroup;
                    // The folder definitions are read once here and passed to GetFolderProperty
                    // for every node, which maps a node's folder reference to its folder property.
                    XmlNodeList folders = deployable["Folder"].ChildNodes;
                    foreach (XmlElement fileNode in projectOutput.ChildNodes)
                    {
                        newOutput = true;
                        // The group is converted before the lookup, because FindProjectOutput
                        // takes the converted WiXProjectOutputGroups value and not the raw
                        // canonical name.
                        outputGroup = OutputGroupName2WiXValue(GetXmlAttributeValue(fileNode, "OutputGroupCanonicalName"));
                        projectGuid = GetXmlAttributeValue(fileNode, "OutputProjectGuid");
                        projectFolder = GetXmlAttributeValue(fileNode, "Folder");
                        prop = FindProjectOutput(projectGuid, projectFolder, outputGroup);
                        if (prop != null)
                        {
                            // A matched entry already in the "Built" group (compared ignoring
                            // case) is kept as it is, so a later node for the same project, folder
                            // and group does not replace its values.
                            if (prop.ProjectOutputGroupCanonicalName.Equals("Built", StringComparison.InvariantCultureIgnoreCase))
                                newOutput = false;
                        }
                        else
                        {
                            // A new entry is keyed by the normalized node name. ParseShortcuts and
                            // ParseFileTypes later look up Target, Icon and Command values under
                            // these keys.
                            prop = new FileProperties();
                            prop.Id = NormalizeId(fileNode.Name);
                            fileList.Add(prop.Id, prop);
                        }

                        // An existing non-Built entry also arrives here with newOutput still true,
                        // so every field below is assigned again from the current node.
                        if (newOutput)
                        {
                            prop.FileType = GetXmlAttributeValue(fileNode, "Type");
                            prop.AssemblyRegister = Register2String(GetXmlAttributeValue(fileNode, "AssemblyRegister"));
                            prop.AssemblyIsInGAC = GetXmlAttributeValue(fileNode, "AssemblyIsInGAC").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.AssemblyDisplayName = GetXmlAttributeValue(fileNode, "AssemblyAsmDisplayName");
                            prop.AssemblyDisplayName = GetXmlAttributeValue(fileNode, "AssemblyAsmDisplayName");
                            prop.ProjectOutputGroupRegister = Register2String(GetXmlAttributeValue(fileNode, "ProjectOutputGroupRegister"));
                            prop.SourcePath = GetXmlAttributeValue(fileNode, "SourcePath");
                            prop.TargetName = GetXmlAttributeValue(fileNode, "TargetName");
                            // An empty TargetName falls back to the file-name part of SourcePath.
                            // For example, "..\bin\App.exe" gives "App.exe". If both are empty,
                            // TargetName stays empty.
                            if (string.IsNullOrEmpty(prop.TargetName) && !string.IsNullOrEmpty(prop.SourcePath))
                                prop.TargetName = Path.GetFileName(prop.SourcePath);
                            prop.Tag  = GetXmlAttributeValue(fileNode, "Tag");
                            prop.Folder = projectFolder;
                            // The folder property is derived from the same Folder value that was
                            // used for the FindProjectOutput lookup.
                            prop.FolderProperty = GetFolderProperty(folders, prop.Folder);
                            prop.Condition = GetXmlAttributeValue(fileNode, "Condition").Trim();
                            prop.Transitive = GetXmlAttributeValue(fileNode, "Transitive").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.Vital = GetXmlAttributeValue(fileNode, "Vital").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.ReadOnly = GetXmlAttributeValue(fileNode, "ReadOnly").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.Hidden = GetXmlAttributeValue(fileNode, "Hidden").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.System = GetXmlAttributeValue(fileNode, "System").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.Permanent = GetXmlAttributeValue(fileNode, "Permanent").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.SharedLegacy = GetXmlAttributeValue(fileNode, "SharedLegacy").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.PackageAs = PackageAs2String(GetXmlAttributeValue(fileNode, "PackageAs"));
                            prop.Register = Register2String(GetXmlAttributeValue(fileNode, "Register"));
                            // The group-level register setting replaces the per-file Register
                            // value whenever Register2String returned anything other than
                            // "DoNotRegister". That comparison is case-sensitive.
                            if (!prop.ProjectOutputGroupRegister.Equals("DoNotRegister"))
                                prop.Register = prop.ProjectOutputGroupRegister;
                            prop.Exclude = GetXmlAttributeValue(fileNode, "Exclude").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.IsDependency = GetXmlAttributeValue(fileNode, "IsDependency").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            prop.IsolateTo = GetXmlAttributeValue(fileNode, "IsolateTo");
                            prop.ProjectOutputConfiguration = GetXmlAttributeValue(fileNode, "OutputConfiguration");
                            // The raw canonical name is stored here. The "Built" check above reads
                            // this field when a later node matches the same entry.
                            prop.ProjectOutputGroupCanonicalName = GetXmlAttributeValue(fileNode, "OutputGroupCanonicalName");
                            prop.ProjectOutputGroupValue = outputGroup;
                            // The GUID is stored in the form GetGuidInSafeFormat returns, while
                            // the lookup above was given the raw attribute text.
                            prop.ProjectOutputGuid = VDProjToWiXPackage.GetGuidInSafeFormat(GetXmlAttributeValue(fileNode, "OutputProjectGuid"));
                            // ProjectOutputPath is left empty at this stage; this method never
                            // assigns it a value.
                            prop.ProjectOutputPath = string.Empty;
                            prop.ShowKeyOutput = GetXmlAttributeValue(fileNode, "ShowKeyOutput").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            // ExcludeFilters takes the value of the first attribute on the node's
                            // first child, whatever that attribute is named. A node with no child,
                            // or whose first child has no attributes, keeps the ExcludeFilters it
                            // already had.
                            if (fileNode.FirstChild != null && fileNode.FirstChild.Attributes.Count > 0)
                                prop.ExcludeFilters = fileNode.FirstChild.Attributes[0].Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles each child of Deployable/File, always creating a new FileProperties and never
        /// looking for an existing one. All project-output fields are set empty and ShowKeyOutput
        /// is set to false. An empty ProjectOutputGuid is what ParseShortcuts checks to choose
        /// SourcePath rather than ProjectOutputTargetFile as the icon file to open.
        /// </summary>
        private void ParseFiles()
        {
            // With no Deployable element, or no File section under it, nothing is added.
            XmlElement deployable = xmlContent.DocumentElement["Deployable"];
            if (deployable != null)
            {
                XmlElement file = deployable["File"];
                if (file != null)
                {
                    FileProperties prop;
                    // The folder list is shared by every node in the loop and used to resolve each
                    // file's Folder reference through GetFolderProperty.
                    XmlNodeList folders = deployable["Folder"].ChildNodes;
                    foreach (XmlElement fileNode in file.ChildNodes)
                    {
                        prop = new FileProperties();
                        // The normalized node name becomes the fileList key, so shortcuts and file
                        // types must refer to the file by that same key.
                        prop.Id = NormalizeId(fileNode.Name);
                        prop.FileType = GetXmlAttributeValue(fileNode, "Type");
                        prop.AssemblyRegister = Register2String(GetXmlAttributeValue(fileNode, "AssemblyRegister"));
                        prop.AssemblyIsInGAC = GetXmlAttributeValue(fileNode, "AssemblyIsInGAC").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.AssemblyDisplayName = GetXmlAttributeValue(fileNode, "AssemblyAsmDisplayName");
                        prop.SourcePath = GetXmlAttributeValue(fileNode, "SourcePath");
                        prop.TargetName = GetXmlAttributeValue(fileNode, "TargetName");
                        // When TargetName is missing it becomes the file name taken from
                        // SourcePath. For example, "Docs\Readme.txt" gives "Readme.txt".
                        if (string.IsNullOrEmpty(prop.TargetName) && !string.IsNullOrEmpty(prop.SourcePath))
                            prop.TargetName = Path.GetFileName(prop.SourcePath);
                        prop.Tag = GetXmlAttributeValue(fileNode, "Tag");
                        prop.Folder = GetXmlAttributeValue(fileNode, "Folder");
                        prop.FolderProperty = GetFolderProperty(folders, prop.Folder);
                        // The condition is trimmed so that surrounding spaces in the setup file
                        // are not carried into the stored condition text.
                        prop.Condition = GetXmlAttributeValue(fileNode, "Condition").Trim();
                        prop.Transitive = GetXmlAttributeValue(fileNode, "Transitive").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.Vital = GetXmlAttributeValue(fileNode, "Vital").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.ReadOnly = GetXmlAttributeValue(fileNode, "ReadOnly").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.Hidden = GetXmlAttributeValue(fileNode, "Hidden").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.System = GetXmlAttributeValue(fileNode, "System").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.Permanent = GetXmlAttributeValue(fileNode, "Permanent").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.SharedLegacy = GetXmlAttributeValue(fileNode, "SharedLegacy").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.PackageAs = PackageAs2String(GetXmlAttributeValue(fileNode, "PackageAs"));
                        prop.Register = Register2String(GetXmlAttributeValue(fileNode, "Register"));
                        // For plain files the assembly's register setting overrides Register
                        // unless it is "DoNotRegister". Project outputs use
                        // ProjectOutputGroupRegister for this instead.
                        if (!prop.AssemblyRegister.Equals("DoNotRegister"))
                            prop.Register = prop.AssemblyRegister;
                        prop.Exclude = GetXmlAttributeValue(fileNode, "Exclude").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.IsDependency = GetXmlAttributeValue(fileNode, "IsDependency").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        prop.IsolateTo = GetXmlAttributeValue(fileNode, "IsolateTo");
                        prop.ProjectOutputConfiguration = string.Empty;
                        prop.ProjectOutputGroupCanonicalName = string.Empty;
                        prop.ProjectOutputGuid = string.Empty;
                        prop.ProjectOutputPath = string.Empty;
                        prop.ShowKeyOutput = false;
                        // The entry is added only after every field is set, so the collection
                        // never holds a half-filled file.
                        fileList.Add(prop.Id, prop);
                    }
                }
            }
        }
        /// <summary>
        /// Builds one ShortcutProperties per child of Deployable/Shortcut and needs fileList to be
        /// filled already. iconBinaryList is owned by the caller and maps icon ids to icon file
        /// paths. Entries are only ever added to it, and only for ids not yet present, so shortcuts
        /// that share an icon file and index share one entry.
        /// </summary>
        private void ParseShortcuts(SortedList<string, string> iconBinaryList)
        {
            XmlElement deployable = xmlContent.DocumentElement["Deployable"];
            if (deployable != null)
            {
                XmlElement shortcut = deployable["Shortcut"];
                if (shortcut != null)
                {
                    int iconIndex;
                    string fname;
                    string fnameFull;
                    ShortcutProperties shortcutProp;
                    // The folder list is reused to resolve the shortcut's own Folder, its
                    // WorkingFolder and, when the target is not a file, its Target.
                    XmlNodeList folders = deployable["Folder"].ChildNodes;
                    foreach (XmlElement shortcutNode in shortcut.ChildNodes)
                    {
                        shortcutProp = new ShortcutProperties();
                        // The shortcut id is the normalized node name and serves as the key in
                        // shortcutList.
                        shortcutProp.Id = NormalizeId(shortcutNode.Name);
                        shortcutProp.Folder = GetXmlAttributeValue(shortcutNode, "Folder");
                        shortcutProp.FolderProperty = GetFolderProperty(folders, shortcutProp.Folder);
                        shortcutProp.Name = GetXmlAttributeValue(shortcutNode, "Name");
                        shortcutProp.Arguments = GetXmlAttributeValue(shortcutNode, "Arguments");
                        shortcutProp.Description = GetXmlAttributeValue(shortcutNode, "Description");
                        // ShowCmd2String converts the setup file's show-command value before it is
                        // stored.
                        shortcutProp.ShowCmd = ShowCmd2String(GetXmlAttributeValue(shortcutNode, "ShowCmd"));
                        shortcutProp.IconIndex = GetXmlAttributeValue(shortcutNode, "IconIndex");
                        shortcutProp.Transitive = GetXmlAttributeValue(shortcutNode, "Transitive").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        shortcutProp.WorkingFolder = GetXmlAttributeValue(shortcutNode, "WorkingFolder");
                        shortcutProp.WorkingFolderProperty = GetFolderProperty(folders, shortcutProp.WorkingFolder);
                        // A Target that is a fileList key is stored as TargetFileId. Any other
                        // non-empty Target is treated as a folder reference and resolved through
                        // GetFolderProperty. An empty Target leaves both unset.
                        fname = GetXmlAttributeValue(shortcutNode, "Target");
                        if (!string.IsNullOrEmpty(fname))
                        {
                            if (fileList.ContainsKey(fname))
                                shortcutProp.TargetFileId = fname;
                            else
                                shortcutProp.TargetFolderId = GetFolderProperty(folders, fname);
                        }
                        fname = GetXmlAttributeValue(shortcutNode, "Icon");
                        // Icon handling happens only when Icon names a file in fileList. Otherwise
                        // the shortcut keeps no Icon reference and no IconId.
                        if (!string.IsNullOrEmpty(fname) && fileList.ContainsKey(fname))
                        {
                            shortcutProp.Icon = fileList[fname];
                            // An empty IconIndex, or the exact text "0", skips the icon id work.
                            // The shortcut then keeps its Icon reference but has no IconId. Text
                            // such as "00" continues, parses to 0, and takes the branch for
                            // non-positive indexes below.
                            if (!string.IsNullOrEmpty(shortcutProp.IconIndex) && shortcutProp.IconIndex != "0")
                            {
                                if (!string.IsNullOrEmpty(shortcutProp.Icon.SourcePath))
                                {
                                    // The TryParse result is not checked. Text that does not parse
                                    // leaves iconIndex at 0 and falls to the branch that uses the icon
                                    // file itself.
                                    int.TryParse(shortcutProp.IconIndex, out iconIndex);
                                    if (iconIndex > 0)
                                    {
                                        // The IconId is the icon file id from its last underscore
                                        // onward (underscore included), followed by the index. For
                                        // example, id "_AB12_CD34" with index 3 gives "_CD343".
                                        shortcutProp.IconId = shortcutProp.Icon.Id.Substring(shortcutProp.Icon.Id.LastIndexOf('_')) + iconIndex.ToString();
                                        if (!iconBinaryList.ContainsKey(shortcutProp.IconId))
                                        {
                                            // The extracted icon gets a relative path under
                                            // Resources built from the source name and the index.
                                            // For example, SourcePath "bin\App.exe" with index 3
                                            // gives "Resources\App.3.ico".
                                            fname = Path.GetFileNameWithoutExtension(shortcutProp.Icon.SourcePath) + "." + iconIndex.ToString() + ".ico";
                                            iconBinaryList[shortcutProp.IconId] = Path.Combine("Resources", fname);
                                            // The IconExtractor is created once per icon file,
                                            // when the first positive index for that file is seen.
                                            // Later indexes only append to IconResIds.
                                            if (shortcutProp.Icon.IconResIds == null)
                                            {
                                                shortcutProp.Icon.IconResIds = new List<int>();
                                                // For a project output the built target file is
                                                // opened; for a plain file, its SourcePath is
                                                // opened.
                                                if (!string.IsNullOrEmpty(shortcutProp.Icon.ProjectOutputGuid))
                                                    fnameFull = shortcutProp.Icon.ProjectOutputTargetFile;
                                                else
                                                    fnameFull = shortcutProp.Icon.SourcePath;
                                                // A relative path is resolved against
                                                // WiXProjectDirectory before the file is opened. For
                                                // example, "..\bin\App.exe" becomes a full path
                                                // beside the WiX project's folder.
                                                if (!Path.IsPathRooted(fnameFull))
                                                    fnameFull = Path.GetFullPath(Path.Combine(WiXProjectDirectory, fnameFull));
                                                // A load failure is reported through DTEHelperObject
                                                // and parsing goes on. IconResIds already exists by
                                                // then, so the index is still recorded while
                                                // IconResources stays unset.
                                                try
                                                {
                                                    shortcutProp.Icon.IconResources = new IconExtractor(fnameFull);
                                                }
                                                catch (Exception e)
                                                {
                                                    DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore("IconExtractor error.", e));
                                                }
                                            }
                                            // The index is recorded only when its IconId was new
                                            // to iconBinaryList, so each file and index pair is
                                            // listed once.
                                            shortcutProp.Icon.IconResIds.Add(iconIndex);
                                        }
                                    }
                                    else
                                    {
                                        // For an index that is not positive, the IconId is the id
                                        // suffix alone, and the icon file's own SourcePath is
                                        // registered as the icon binary.
                                        shortcutProp.IconId = shortcutProp.Icon.Id.Substring(shortcutProp.Icon.Id.LastIndexOf('_'));
                                        if (!iconBinaryList.ContainsKey(shortcutProp.IconId))
                                            iconBinaryList[shortcutProp.IconId] = shortcutProp.Icon.SourcePath;
                                    }
                                }
                                else
                                    DTEHelperObject.ReportWarning("Could not find the source path of the '" + shortcutProp.Icon.TargetName + "' file.");
                            }

                        }
                        // Every shortcut node is added, whatever happened to its icon.
                        shortcutList.Add(shortcutProp.Id, shortcutProp);
                    }
                }
            }
        }
        /// <summary>
        /// Walks one level of registry nodes and recurses into deeper levels. A "Keys" or "Values"
        /// element is a container: its children are walked with contentName set to the container's
        /// name and the same parent key. Under "Keys", each named child becomes a key whose Name is
        /// the parent's path joined with a backslash. That key then recurses with itself as parent
        /// and an empty contentName. Under "Values", each named child is attached to the parent
        /// key. For example, Keys &gt; Software &gt; Keys &gt; Sub &gt; Values &gt; Path yields
        /// keys "Software" and "Software\Sub", and the latter holds the value "Path".
        /// </summary>
        private void PopulateRegistryKeyList(XmlNodeList nodes, string rootKeyName, RegistryKeyProperties parentKey, string contentName)
        {
            string keyName;
            XmlAttribute attrib;
            RegistryKeyProperties key;
            RegistryValueProperties val;
            foreach (XmlNode node in nodes)
            {
                // Container names are matched case-sensitively. An empty container is skipped
                // without recursing.
                if (node.Name == "Keys" || node.Name == "Values")
                {
                    if (node.HasChildNodes)
                        PopulateRegistryKeyList(node.ChildNodes, rootKeyName, parentKey, node.Name);
                }
                else if (contentName == "Keys")
                {
                    attrib = node.Attributes["Name"];
                    // A key node without a Name attribute is dropped together with its whole
                    // subtree.
                    if (attrib != null)
                    {
                        keyName = attrib.Value;
                        if (parentKey != null)
                            keyName = parentKey.Name + "\\" + keyName;
                        key = new RegistryKeyProperties();
                        // registryKeyList is flat, and each key is added before its children.
                        // Parents therefore always come before their subkeys in the list.
                        registryKeyList.Add(key);
                        key.Name = keyName;
                        key.RootKeyName = rootKeyName;
                        attrib = node.Attributes["Condition"];
                        if (attrib != null)
                            key.Condition = attrib.Value.Trim();
                        attrib = node.Attributes["AlwaysCreate"];
                        if (attrib != null)
                            key.AlwaysCreate = attrib.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        attrib = node.Attributes["DeleteAtUninstall"];
                        if (attrib != null)
                            key.DeleteAtUninstall = attrib.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        attrib = node.Attributes["Transitive"];
                        if (attrib != null)
                            key.Transitive = attrib.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);

                        // The recursion passes this key as the parent, so nested values attach to
                        // it and nested keys extend its path.
                        if (node.HasChildNodes)
                            PopulateRegistryKeyList(node.ChildNodes, rootKeyName, key, string.Empty);
                    }
                }
                else if (contentName == "Values")
                {
                    // A value is only kept when there is an enclosing key. Values met with no
                    // parent key are ignored.
                    if (parentKey != null)
                    {
                        attrib = node.Attributes["Name"];
                        if (attrib != null)
                        {
                            // The value is attached to its parent key's ValueList before its
                            // fields are filled.
                            val = new RegistryValueProperties();
                            parentKey.ValueList.Add(val);
                            val.Name = attrib.Value;
                            attrib = node.Attributes["Condition"];
                            if (attrib != null)
                                val.Condition = attrib.Value.Trim();
                            attrib = node.Attributes["Transitive"];
                            if (attrib != null)
                                val.Transitive = attrib.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            attrib = node.Attributes["ValueTypes"];
                            // The type text is read from the "ValueTypes" attribute and converted
                            // by RegistryValueType2String.
                            if (attrib != null)
                                val.ValueType = RegistryValueType2String(attrib.Value);
                            attrib = node.Attributes["Value"];
                            if (attrib != null)
                                val.Value = attrib.Value;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Treats each child of Deployable/Registry that has children as a root, and uses the
        /// element's name as the root key name. "HKPU" (any case) is renamed to "HKMU". Childless
        /// roots are skipped. Each root starts the recursive walk with no parent key.
        /// </summary>
        private void ParseRegistry()
        {
            var deployable = xmlContent.DocumentElement["Deployable"];
            if (deployable != null)
            {
                var registry = deployable["Registry"];
                if (registry != null)
                {
                    // rootKeyName is set anew for each root before the walk, so one root's name
                    // never carries into the next.
                    var rootKeyName = string.Empty;
                    foreach (XmlElement node in registry.ChildNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            rootKeyName = node.Name;
                            if (node.Name.Equals("HKPU", StringComparison.InvariantCultureIgnoreCase))
                                rootKeyName = "HKMU";
                            // contentName starts empty, so only the Keys and Values containers
                            // directly under the root are processed.
                            PopulateRegistryKeyList(node.ChildNodes, rootKeyName, null, string.Empty);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads each named child of Deployable/FileType as a file association. It belongs to the
        /// file named by the Command attribute of its Command child element, and is dropped unless
        /// that name is a fileList key. If several Command children exist, the last one wins. Verbs
        /// are read from Verbs children, and the association is appended to the owning file's
        /// FileTypes list.
        /// </summary>
        private void ParseFileTypes()
        {
            XmlElement deployable = xmlContent.DocumentElement["Deployable"];
            if (deployable != null)
            {
                XmlElement fileType = deployable["FileType"];
                if (fileType != null)
                {
                    FileProperties prop;
                    XmlAttribute attrib;
                    FileTypeProperties ftProp;
                    VerbProperties verb;
                    string fileTypeName;
                    string fileKey;
                    int order;
                    foreach (XmlElement itemNode in fileType.ChildNodes)
                    {
                        attrib = itemNode.Attributes["Name"];
                        if (attrib != null)
                        {
                            // The name is saved before attrib is reused for the Command search.
                            fileTypeName = attrib.Value;
                            fileKey = string.Empty;
                            // fileKey is cleared for each item, so a missing Command child cannot
                            // inherit the previous item's file.
                            if (itemNode.HasChildNodes)
                            {
                                foreach (XmlNode item in itemNode.ChildNodes)
                                {
                                    if (item.Name.Equals("Command", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        attrib = item.Attributes["Command"];
                                        if (attrib != null)
                                            fileKey = attrib.Value;
                                    }
                                }
                            }
                            // An association with no Command, or one naming no known file, is
                            // skipped before any of its attributes are read.
                            if (!string.IsNullOrEmpty(fileKey) && fileList.ContainsKey(fileKey))
                            {
                                ftProp = new FileTypeProperties();
                                ftProp.Name = fileTypeName;
                                attrib = itemNode.Attributes["Description"];
                                if (attrib != null)
                                    ftProp.Description = attrib.Value;
                                attrib = itemNode.Attributes["Extensions"];
                                if (attrib != null)
                                    ftProp.Extension = attrib.Value;
                                attrib = itemNode.Attributes["MIME"];
                                if (attrib != null)
                                    ftProp.MIME = attrib.Value;
                                attrib = itemNode.Attributes["Icon"];
                                // IconFileId keeps the raw Icon attribute text; it is not checked
                                // against fileList here.
                                if (attrib != null)
                                    ftProp.IconFileId = attrib.Value;
                                attrib = itemNode.Attributes["IconIndex"];
                                if (attrib != null)
                                    ftProp.IconIndex = attrib.Value;
                                // This second pass over the same children gathers every Verbs
                                // element. Several Verbs elements all add to one VerbList.
                                foreach (XmlNode item in itemNode.ChildNodes)
                                {
                                    if (item.Name.Equals("Verbs", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        if (item.HasChildNodes)
                                        {
                                            foreach (XmlNode verbItem in item.ChildNodes)
                                            {
                                                verb = new VerbProperties();
                                                attrib = verbItem.Attributes["Command"];
                                                if (attrib != null)
                                                    verb.Command = attrib.Value;
                                                attrib = verbItem.Attributes["Verb"];
                                                if (attrib != null)
                                                    verb.Verb = attrib.Value;
                                                attrib = verbItem.Attributes["Arguments"];
                                                if (attrib != null)
                                                    verb.Argument = attrib.Value;
                                                // Order is shifted up by one. For example, "0"
                                                // becomes "1" and "2" becomes "3". Text that does
                                                // not parse leaves Order unset.
                                                attrib = verbItem.Attributes["Order"];
                                                if (attrib != null)
                                                {
                                                    order = 0;
                                                    if (int.TryParse(attrib.Value, out order))
                                                        verb.Order = (++order).ToString();
                                                }
                                                // Verbs are added in document order; Order only
                                                // records the shifted value.
                                                ftProp.VerbList.Add(verb);
                                            }
                                        }
                                    }
                                }
                                // Several associations can belong to one file. The list is created
                                // the first time one is attached.
                                prop = fileList[fileKey];
                                if (prop.FileTypes == null)
                                    prop.FileTypes = new List<FileTypeProperties>();
                                prop.FileTypes.Add(ftProp);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads each child of Deployable/Locator that has a non-empty Name and a Type. The Type is
        /// wrapped in braces and compared, ignoring case, to three fixed GUID strings. Each match
        /// reads its own set of attributes into a LocatorProperties built with that type. Any other
        /// Type is ignored. Unlike the other parsers, the Id here is the raw node name, not
        /// normalized.
        /// </summary>
        private void ParseLocators()
        {
            XmlElement deployable = xmlContent.DocumentElement["Deployable"];
            if (deployable != null)
            {
                XmlElement locator = deployable["Locator"];
                if (locator != null && locator.HasChildNodes)
                {
                    XmlAttribute attrib;
                    string xmlName;
                    string xmlType;
                    LocatorProperties prop;
                    foreach (XmlElement itemNode in locator.ChildNodes)
                    {
                        attrib = itemNode.Attributes["Name"];
                        if (attrib != null && !string.IsNullOrEmpty(attrib.Value))
                        {
                            xmlName = attrib.Value;
                            attrib = itemNode.Attributes["Type"];
                            if (attrib != null)
                            {
                                // Braces are added so that a bare Type such as "X" is compared as
                                // "{X}" against the braced constants.
                                xmlType = "{" + attrib.Value + "}";
                                if (xmlType.Equals("{B8A5E33E-1082-4FE2-AC2E-1197791E9409}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // This type reads only Property and ComponentId.
                                    prop = new LocatorProperties(xmlType);
                                    prop.Id = itemNode.Name;
                                    prop.Name = xmlName;
                                    attrib = itemNode.Attributes["Property"];
                                    if (attrib != null)
                                        prop.Property = attrib.Value;
                                    attrib = itemNode.Attributes["ComponentId"];
                                    if (attrib != null)
                                        prop.ComponentId = attrib.Value;
                                    locatorList.Add(prop);
                                }
                                else if (xmlType.Equals("{CF66B7F7-B7DA-4B08-A67A-233430638C9C}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // This type reads Root (converted by RegistryRoot2String),
                                    // RegKey, Value and Property.
                                    prop = new LocatorProperties(xmlType);
                                    prop.Id = itemNode.Name;
                                    prop.Name = xmlName;
                                    attrib = itemNode.Attributes["Root"];
                                    if (attrib != null)
                                        prop.Root = RegistryRoot2String(attrib.Value);
                                    attrib = itemNode.Attributes["RegKey"];
                                    if (attrib != null)
                                        prop.RegKey = attrib.Value;
                                    attrib = itemNode.Attributes["Value"];
                                    if (attrib != null)
                                        prop.Value = attrib.Value;
                                    attrib = itemNode.Attributes["Property"];
                                    if (attrib != null)
                                        prop.Property = attrib.Value;
                                    locatorList.Add(prop);
                                }
                                else if (xmlType.Equals("{39E1837C-0DB9-45A2-89C8-438377A77565}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // This type reads the folder, depth, file name, version, size,
                                    // date and language limits, plus Property. All are kept as raw
                                    // text.
                                    prop = new LocatorProperties(xmlType);
                                    prop.Id = itemNode.Name;
                                    prop.Name = xmlName;
                                    attrib = itemNode.Attributes["Folder"];
                                    if (attrib != null)
                                        prop.Folder = attrib.Value;
                                    attrib = itemNode.Attributes["Depth"];
                                    if (attrib != null)
                                        prop.Depth = attrib.Value;
                                    attrib = itemNode.Attributes["FileName"];
                                    if (attrib != null)
                                        prop.FileName = attrib.Value;
                                    attrib = itemNode.Attributes["MinVersion"];
                                    if (attrib != null)
                                        prop.MinVersion = attrib.Value;
                                    attrib = itemNode.Attributes["MaxVersion"];
                                    if (attrib != null)
                                        prop.MaxVersion = attrib.Value;
                                    attrib = itemNode.Attributes["MinSize"];
                                    if (attrib != null)
                                        prop.MinSize = attrib.Value;
                                    attrib = itemNode.Attributes["MaxSize"];
                                    if (attrib != null)
                                        prop.MaxSize = attrib.Value;
                                    attrib = itemNode.Attributes["MinDate"];
                                    if (attrib != null)
                                        prop.MinDate = attrib.Value;
                                    attrib = itemNode.Attributes["MaxDate"];
                                    if (attrib != null)
                                        prop.MaxDate = attrib.Value;
                                    attrib = itemNode.Attributes["Languages"];
                                    if (attrib != null)
                                        prop.Languages = attrib.Value;
                                    attrib = itemNode.Attributes["Property"];
                                    if (attrib != null)
                                        prop.Property = attrib.Value;
                                    locatorList.Add(prop);
                                }
                            }
                        }
                    }
                }
            }
        }
        private void ParseLaunchConditions()
        {
            XmlElement deployable = xmlContent.DocumentElement["Deployable"];
            if (deployable != null)
            {
                // The LaunchCondition sections are gathered in a fixed order:
                // ExternalPersistence's first, then Deployable's own. Conditions reach
                // launchConditionList in that order. A missing section leaves a null slot that the
                // loop skips.
                var lcNode = new XmlElement[2];
                var lcNodeExternalPersistence = deployable["ExternalPersistence"];
                if (lcNodeExternalPersistence != null)
                    lcNode[0] = lcNodeExternalPersistence["LaunchCondition"];
                lcNode[1] = deployable["LaunchCondition"];

                string messageText;
                for (int i = 0; i < lcNode.Length; i++)
                {
                    var conditionNode = lcNode[i];
                    // An absent or empty section adds nothing.
                    if (conditionNode != null && conditionNode.HasChildNodes)
                    {
                        XmlAttribute attrib;
                        LaunchConditionProperties properties;
                        foreach (XmlElement condition in conditionNode.ChildNodes)
                        {
                            attrib = condition.Attributes["Name"];
                            // Conditions without a non-empty Name are skipped. The Id of each kept
                            // condition is its normalized node name.
                            if (attrib != null && !string.IsNullOrEmpty(attrib.Value))
                            {
                                properties = new LaunchConditionProperties();
                                properties.Id = NormalizeId(condition.Name);
                                properties.Name = attrib.Value;
                                attrib = condition.Attributes["Condition"];
                                if (attrib != null)
                                    properties.Condition = attrib.Value;
                                // FrameworkVersion is preferred, and Version is read only when
                                // FrameworkVersion is absent. An empty value leaves every
                                // framework field unset.
                                attrib = condition.Attributes["FrameworkVersion"];
                                if (attrib == null)
                                    attrib = condition.Attributes["Version"];
                                if (attrib != null && !string.IsNullOrEmpty(attrib.Value))
                                {
                                    properties.FrameworkVersion = attrib.Value;
                                    // The comma form is split into parts. For example,
                                    // ".NETFramework,Version=v4.5,Profile=Client" gives
                                    // ShortFrameworkVersion "v4.5" and FrameworkProfile "Client".
                                    // Parts without either prefix are ignored.
                                    if (properties.FrameworkVersion.Contains(","))
                                    {
                                        var versionParts = properties.FrameworkVersion.Split(new char[] {','});
                                        if (versionParts.Length > 0)
                                        {
                                            int eqIndex;
                                            string currentPart;
                                            foreach (var part in versionParts)
                                            {
                                                currentPart = part.Trim();
                                                if (currentPart.StartsWith("Version=", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    eqIndex = currentPart.IndexOf('=');
                                                    // This guard skips a bare "Version=" with nothing
                                                    // after the equals sign, which leaves the field
                                                    // unset.
                                                    if (currentPart.Length > (eqIndex + 1))
                                                        properties.ShortFrameworkVersion = currentPart.Substring(eqIndex + 1);
                                                }
                                                else if (currentPart.StartsWith("Profile=", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    eqIndex = currentPart.IndexOf('=');
                                                    if (currentPart.Length > (eqIndex + 1))
                                                        properties.FrameworkProfile = currentPart.Substring(eqIndex + 1);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A plain version gets a "v" prefix when it lacks a
                                        // lowercase "v". For example, "4.0" becomes "v4.0".
                                        properties.ShortFrameworkVersion = properties.FrameworkVersion;
                                        if (!properties.ShortFrameworkVersion.StartsWith("v"))
                                            properties.ShortFrameworkVersion = "v" + properties.ShortFrameworkVersion;
                                    }
                                }
                                attrib = condition.Attributes["Message"];
                                if (attrib != null)
                                {
                                    // A localized message replaces the placeholder only when a
                                    // short version was found and the message is "[VSDNETMSG]" or
                                    // "[VSDNETURLMSG]". Both placeholders use the VSDNETMSG text,
                                    // with "[1]" replaced by the version. For example, with
                                    // "v4.5", "[1]" becomes "v4.5".
                                    if (!string.IsNullOrEmpty(properties.ShortFrameworkVersion))
                                    {
                                       if (attrib.Value.Equals("[VSDNETMSG]", StringComparison.InvariantCultureIgnoreCase)
                                            || attrib.Value.Equals("[VSDNETURLMSG]", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            messageText = Property2LocalizedString("VSDNETMSG");
                                            if (!string.IsNullOrEmpty(messageText))
                                                properties.Message = messageText.Replace("[1]", properties.ShortFrameworkVersion);
                                        }
                                    }
                                    // If no localized text was produced, the raw Message value is
                                    // kept, placeholder included.
                                    if (string.IsNullOrEmpty(properties.Message))
                                        properties.Message = attrib.Value;
                                }
                                attrib = condition.Attributes["InstallUrl"];
                                if (attrib != null)
                                    properties.InstallUrl = attrib.Value;
                                attrib = condition.Attributes["AllowLaterVersions"];
                                if (attrib != null)
                                    properties.AllowLaterVersions = attrib.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                                // Each named condition is added even when it has no framework
                                // version or message.
                                launchConditionList.Add(properties);

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads each named child of Deployable/CustomAction. Attribute values are copied as text,
        /// except FileType and InstallAction, which are converted, and InstallerClass, which
        /// becomes a flag. Each action is stored in customActionList under an Id built from its
        /// converted InstallAction and its Identifier. Actions without a non-empty Name are
        /// skipped.
        /// </summary>
        private void ParseCustomActions()
        {
            XmlElement deployable = xmlContent.DocumentElement["Deployable"];
            if (deployable != null)
            {
                XmlElement customAction = deployable["CustomAction"];
                if (customAction != null && customAction.HasChildNodes)
                {
                    XmlAttribute attrib;
                    CustomActionProperties properties;
                    foreach (XmlElement ca in customAction.ChildNodes)
                    {
                        attrib = ca.Attributes["Name"];
                        if (attrib != null && !string.IsNullOrEmpty(attrib.Value))
                        {
                            properties = new CustomActionProperties();
                            properties.Name = attrib.Value;
                            attrib = ca.Attributes["Condition"];
                            if (attrib != null)
                                properties.Condition = attrib.Value;
                            attrib = ca.Attributes["Object"];
                            if (attrib != null)
                                properties.Object = attrib.Value;
                            attrib = ca.Attributes["FileType"];
                            // CAFileTypeToString converts the file type before it is stored; the
                            // raw attribute is not kept.
                            if (attrib != null)
                                properties.FileType = CAFileTypeToString(attrib.Value);
                            attrib = ca.Attributes["InstallAction"];
                            // The converted InstallAction is stored here, and the same value also
                            // forms the first part of the Id below.
                            if (attrib != null)
                                properties.InstallAction = InstallAction2String(attrib.Value);
                            attrib = ca.Attributes["Arguments"];
                            if (attrib != null)
                                properties.Arguments = attrib.Value;
                            attrib = ca.Attributes["EntryPoint"];
                            if (attrib != null)
                                properties.EntryPoint = attrib.Value;
                            attrib = ca.Attributes["Sequence"];
                            if (attrib != null)
                                properties.Sequence = attrib.Value;
                            attrib = ca.Attributes["Identifier"];
                            if (attrib != null)
                                properties.Identifier = attrib.Value;
                            attrib = ca.Attributes["InstallerClass"];
                            if (attrib != null)
                                properties.InstallerClass = attrib.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                            attrib = ca.Attributes["CustomActionData"];
                            if (attrib != null)
                                properties.CustomActionData = attrib.Value;
                            // The Id can only be built after both parts have been read. For
                            // example, if InstallAction2String gives "Install" and Identifier is
                            // "_ABC", the Id is "Install_ABC".
                            properties.Id = properties.InstallAction + properties.Identifier;
                            customActionList.Add(properties.Id, properties);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
