/*
 * Generates the WiX XML for a converted setup project: install-sequence Custom entries, directory
 * and file components, file associations, shortcuts and placeholder directories for project
 * outputs. The methods work from converter state held outside this file (folderCustomActionList,
 * customActionList, fileList, shortcutList, manufacturer, productName, projectType and the two
 * upgrade flags). The sequence code writes into wsxContent, while the component methods build
 * elements in the wixOutput document they are given. CreateComponents calls FindShortcuts,
 * CreateFileTypes and CreateDirectoryComponent, and CreateProjectOutputs calls
 * CreateDirectoryComponent. The component methods return lists of component ids so the caller can
 * reference every component they added or expect.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using EnvDTE80;
using EnvDTE;

namespace ObroVik.Installer.VDProjToWiX
{
    partial class VDProjToWiXConverter : IDisposable
    {
        /// <summary>
        /// Fills sequenceElem in three stages: folder custom actions, upgrade handling, and then,
        /// only when addCustomActions is true, the project's custom actions. Elements come from
        /// wsxContent's document, so sequenceElem must belong to that document.
        /// </summary>
        private void PopulateInstallSequenceWithCustomActions(XmlElement sequenceElem, bool addCustomActions)
        {
            // Each folder custom action is placed with its Sequence number, unless
            // BeforeActionName is set, in which case Before is written instead. A non-empty
            // Condition goes in as CDATA so characters such as < and & are kept as written.
            if (folderCustomActionList.Count > 0)
            {
                XmlElement custAction;
                foreach (FolderCustomActionProperties customAction in folderCustomActionList)
                {
                    custAction = wsxContent.WxsDocument.CreateElement("Custom", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(custAction, "Action", customAction.Id, wsxContent);
                    if (string.IsNullOrEmpty(customAction.BeforeActionName))
                        AddXmlAttribute(custAction, "Sequence", customAction.Sequence, wsxContent);
                    else
                        AddXmlAttribute(custAction, "Before", customAction.BeforeActionName, wsxContent);
                    if (!string.IsNullOrEmpty(customAction.Condition))
                        custAction.AppendChild(wsxContent.WxsDocument.CreateCDataSection(customAction.Condition));
                    InsertNewXmlNode(sequenceElem, custAction, wsxContent);
                }
            }
            // Upgrade handling is skipped only when projectType equals this one GUID.
            if (!projectType.Equals("{06A35CCD-C46D-44D5-987B-CF40FF872267}"))
            {
                XmlElement custAction, node;
                // PreventDowngrading is scheduled right after FindRelatedProducts and runs only
                // when NEWPRODUCTFOUND is set.
                if (detectNewerInstalledVersion)
                {
                    custAction = wsxContent.WxsDocument.CreateElement("Custom", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(custAction, "Action", "PreventDowngrading", wsxContent);
                    AddXmlAttribute(custAction, "After", "FindRelatedProducts", wsxContent);
                    custAction.AppendChild(wsxContent.WxsDocument.CreateCDataSection("NEWPRODUCTFOUND"));
                    InsertNewXmlNode(sequenceElem, custAction, wsxContent);
                }
                // RemoveExistingProducts is placed before InstallInitialize.
                if (removePreviousVersions)
                {
                    node = wsxContent.WxsDocument.CreateElement("RemoveExistingProducts", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(node, "Before", "InstallInitialize", wsxContent);
                    InsertNewXmlNode(sequenceElem, node, wsxContent);
                }
            }
            if (addCustomActions)
            {
                // Actions are chained in two separate orders: Uninstall actions start after
                // MsiUnpublishAssemblies and all others start after StartServices. Each action
                // placed becomes the After anchor for the next one in its chain, so the order of
                // customActionList.Values is kept. For example, install actions A then B give A
                // After StartServices and B After A.
                string previousPublicActionName = "StartServices";
                string previousNonPublicActionName = "MsiUnpublishAssemblies";
                foreach (CustomActionProperties customAction in customActionList.Values)
                {
                    string action;
                    // An installer-class action gets two entries:
                    // Identifier.InstallAction.SetProperty is chained first, and the main action
                    // Identifier.InstallAction follows it in the same chain. For example,
                    // identifier X with InstallAction Install yields X.Install.SetProperty, then
                    // X.Install placed after it.
                    if (customAction.InstallerClass)
                    {
                        XmlElement setPropertyAction;
                        // Creating Set Property actions
                        setPropertyAction = wsxContent.WxsDocument.CreateElement("Custom", WixFiles.WixNamespaceUri);
                        action = customAction.Identifier + "." + customAction.InstallAction + ".SetProperty";
                        AddXmlAttribute(setPropertyAction, "Action", action, wsxContent);
                        // The SetProperty entry joins the same chain as its main action, so the
                        // main action below lands directly after it.
                        if (customAction.InstallAction == "Uninstall")
                        {
                            AddXmlAttribute(setPropertyAction, "After", previousNonPublicActionName, wsxContent);
                            previousNonPublicActionName = action;
                        }
                        else
                        {
                            AddXmlAttribute(setPropertyAction, "After", previousPublicActionName, wsxContent);
                            previousPublicActionName = action;
                        }
                        setPropertyAction.AppendChild(wsxContent.WxsDocument.CreateCDataSection(customAction.Condition));
                        InsertNewXmlNode(sequenceElem, setPropertyAction, wsxContent);
                        action = customAction.Identifier + "." + customAction.InstallAction;
                    }
                    else
                    {
                        // Only JS, VBS, DLL and EXE actions with non-empty CustomActionData get an
                        // Identifier.SetProperty entry. Other file types, or an empty
                        // CustomActionData, go straight to the main entry.
                        if ((customAction.FileType == "JS") || (customAction.FileType == "VBS") ||
                            (customAction.FileType == "DLL") || (customAction.FileType == "EXE"))
                        {
                            if (!string.IsNullOrEmpty(customAction.CustomActionData))
                            {
                                XmlElement setPropertyAction;
                                // Creating Set Property actions
                                setPropertyAction = wsxContent.WxsDocument.CreateElement("Custom", WixFiles.WixNamespaceUri);
                                action = customAction.Identifier + ".SetProperty";
                                AddXmlAttribute(setPropertyAction, "Action", action, wsxContent);
                                if (customAction.InstallAction == "Uninstall")
                                {
                                    AddXmlAttribute(setPropertyAction, "After", previousNonPublicActionName, wsxContent);
                                    previousNonPublicActionName = action;
                                }
                                else
                                {
                                    AddXmlAttribute(setPropertyAction, "After", previousPublicActionName, wsxContent);
                                    previousPublicActionName = action;
                                }
                                setPropertyAction.AppendChild(wsxContent.WxsDocument.CreateCDataSection(customAction.Condition));
                                InsertNewXmlNode(sequenceElem, setPropertyAction, wsxContent);
                            }
                        }

                        // Non-installer-class actions use the plain Identifier as the action name.
                        action = customAction.Identifier;
                    }

                    // The main entry follows whatever was last placed in its chain, which may be
                    // its own SetProperty entry. Its Condition is written as CDATA even when it is
                    // empty.
                    XmlElement node;
                    node = wsxContent.WxsDocument.CreateElement("Custom", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(node, "Action", action, wsxContent);
                    if (customAction.InstallAction == "Uninstall")
                    {
                        AddXmlAttribute(node, "After", previousNonPublicActionName, wsxContent);
                        previousNonPublicActionName = action;
                    }
                    else
                    {
                        AddXmlAttribute(node, "After", previousPublicActionName, wsxContent);
                        previousPublicActionName = action;
                    }
                    node.AppendChild(wsxContent.WxsDocument.CreateCDataSection(customAction.Condition));
                    InsertNewXmlNode(sequenceElem, node, wsxContent);
                }
            }
        }

        /// <summary>
        /// Splits a default location into path pieces. Each backslash segment is split on ']'.
        /// Pieces that start with [Manufacturer or [ProductName (case-insensitive) are replaced by
        /// the manufacturer and productName fields. Other pieces are kept with their leading '[',
        /// and segments without ']' are kept whole. For example,
        /// "[ProgramFilesFolder][Manufacturer]\[ProductName]" gives "[ProgramFilesFolder",
        /// manufacturer, productName.
        /// </summary>
        private ArrayList ParseDefaultLocation(string defaultLocation)
        {
            ArrayList result = new ArrayList();
            string[] folderParts = defaultLocation.Split('\\');
            // Split always returns at least one element, so this test always passes. An empty
            // location therefore yields a single empty string.
            if (folderParts.Length > 0)
                foreach (string folderPart in folderParts)
                {
                    string[] subFolderParts = folderPart.Split(']');
                    // Splitting on ']' leaves an empty last piece after a closing bracket; such
                    // empty pieces are dropped here.
                    if (subFolderParts.Length > 1)
                        foreach (string subFolderPart in subFolderParts)
                            if (!string.IsNullOrEmpty(subFolderPart))
                                if (subFolderPart.StartsWith("[Manufacturer", StringComparison.InvariantCultureIgnoreCase))
                                    result.Add(manufacturer);
                                else if (subFolderPart.StartsWith("[ProductName", StringComparison.InvariantCultureIgnoreCase))
                                    result.Add(productName);
                                else
                                    result.Add(subFolderPart);
                    else
                        result.Add(folderPart);
                }

            return result;
        }

        /// <summary>
        /// For each file type, adds an advertised ProgId under the component. It adds one Extension
        /// per ';'-separated entry, and each extension receives its own copy of every verb.
        /// file.FileTypes must be non-null; CreateComponents checks this before calling.
        /// </summary>
        private void CreateFileTypes(XmlElement parentCompElem, FileProperties file)
        {
            XmlElement progIdElem, extensionElem, verbElem;
            string extension;
            string[] extensionList;
            foreach (FileTypeProperties fileType in file.FileTypes)
            {
                progIdElem = wsxContent.WxsDocument.CreateElement("ProgId", WixFiles.WixNamespaceUri);
                AddXmlAttribute(progIdElem, "Id", fileType.Name, wsxContent);
                if (!string.IsNullOrEmpty(fileType.Description)) AddXmlAttribute(progIdElem, "Description", fileType.Description, wsxContent);
                if (!string.IsNullOrEmpty(fileType.IconId)) AddXmlAttribute(progIdElem, "Icon", fileType.IconId, wsxContent);
                AddXmlAttribute(progIdElem, "Advertise", "yes", wsxContent);
                InsertNewXmlNode(parentCompElem, progIdElem, wsxContent);

                if (!string.IsNullOrEmpty(fileType.Extension))
                {
                    // Entries are trimmed and empty ones skipped, so "txt; log;" produces exactly
                    // two Extension elements, txt and log.
                    extensionList = fileType.Extension.Split(';');
                    foreach (string extensionEntry in extensionList)
                    {
                        extension = extensionEntry.Trim();
                        if (!string.IsNullOrEmpty(extension))
                        {
                            extensionElem = wsxContent.WxsDocument.CreateElement("Extension", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(extensionElem, "Id", extension, wsxContent);
                            if (!string.IsNullOrEmpty(fileType.MIME)) AddXmlAttribute(extensionElem, "ContentType", fileType.MIME, wsxContent);
                            InsertNewXmlNode(progIdElem, extensionElem, wsxContent);
                            foreach (VerbProperties verb in fileType.VerbList)
                            {
                                verbElem = wsxContent.WxsDocument.CreateElement("Verb", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(verbElem, "Id", verb.Verb, wsxContent);
                                AddXmlAttribute(verbElem, "Command", verb.Command, wsxContent);
                                AddXmlAttribute(verbElem, "Argument", verb.Argument, wsxContent);
                                AddXmlAttribute(verbElem, "Sequence", verb.Order, wsxContent);
                                InsertNewXmlNode(extensionElem, verbElem, wsxContent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure directoryElem has a component for the directory itself and returns its id in
        /// a list only when it was created here; otherwise the list is empty. The id is com_ plus
        /// dirId when dirId starts with "dir", otherwise com_dir plus dirId. For example, "dir_Foo"
        /// gives "com_dir_Foo" and "Bar" gives "com_dirBar".
        /// </summary>
        private List<string> CreateDirectoryComponent(XmlElement directoryElem, string registryValue, bool userProfile, WixFiles wixOutput)
        {
            XmlAttribute attribute;
            bool found;
            List<string> dependentComponentList;

            found = false;
            string dirId;
            string valueName = registryValue;

            dependentComponentList = new List<string>();
            dirId = directoryElem.Attributes["Id"].Value;
            // With no registryValue, the registry text falls back to the directory's Name, for
            // example "'Data' directory". If there is also no Name attribute, valueName stays null
            // or empty.
            if (string.IsNullOrEmpty(registryValue) && directoryElem.HasAttribute("Name"))
                valueName = "'" + directoryElem.Attributes["Name"].Value + "' directory";
            string componentId = dirId.StartsWith("dir", StringComparison.InvariantCulture) ?
                                    "com_" + dirId : "com_dir" + dirId;

            // The existing-component check compares child Ids case-insensitively, so a repeated
            // call on the same directory adds nothing.
            foreach (XmlNode node in directoryElem.ChildNodes)
            {
                attribute = node.Attributes["Id"];
                if (attribute != null && attribute.Value.Equals(componentId, StringComparison.InvariantCultureIgnoreCase))
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                XmlElement componentElem, removeFolderElem, regElem;
                componentElem = wixOutput.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
                AddXmlAttribute(componentElem, "Id", componentId, wixOutput);
                AddXmlAttribute(componentElem, "Guid", CreateNewGuid(), wixOutput);
                AddXmlAttribute(componentElem, "Transitive", "no", wixOutput);
                InsertNewXmlNode(directoryElem, componentElem, wixOutput);
                dependentComponentList.Add(componentId);

                // The RemoveFolder Id is '_' followed by a fresh GUID with dashes turned into
                // underscores. This gives a unique identifier on each call.
                removeFolderElem = wixOutput.WxsDocument.CreateElement("RemoveFolder", WixFiles.WixNamespaceUri);
                AddXmlAttribute(removeFolderElem, "Id", "_" + CreateNewGuid().Replace("-", "_"), wixOutput);
                AddXmlAttribute(removeFolderElem, "On", "uninstall", wixOutput);
                InsertNewXmlNode(componentElem, removeFolderElem, wixOutput);

                // For user-profile folders, an HKCU registry value under the product's Installer
                // key serves as the component's key path. It is named after the component id, so
                // each component writes its own value.
                if (userProfile)
                {
                    regElem = wixOutput.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(regElem, "Root", "HKCU", wixOutput);
                    AddXmlAttribute(regElem, "Key", "Software\\[Manufacturer]\\[ProductName]\\Installer", wixOutput);
                    AddXmlAttribute(regElem, "Name", componentId, wixOutput);
                    AddXmlAttribute(regElem, "Type", "string", wixOutput);
                    AddXmlAttribute(regElem, "Value", valueName, wixOutput);
                    AddXmlAttribute(regElem, "KeyPath", "yes", wixOutput);
                    InsertNewXmlNode(componentElem, regElem, wixOutput);
                }
            }

            return dependentComponentList;
        }

        /// <summary>
        /// Builds the components for one directory. First comes an optional directory component
        /// carrying CreateFolder, RemoveFolder, Condition, an HKCU key path and shortcuts. Then
        /// each eligible file assigned to the directory gets a component. Returns every component
        /// id added or expected. dirCompElem is assigned only when the directory component is
        /// created; otherwise the caller's value is left unchanged.
        /// </summary>
        private List<string> CreateComponents(XmlElement directoryElem, bool alwaysCreate, string dirCondition, bool transitive, bool userProfile, bool isWebDir, WixFiles wixOutput, ref XmlElement dirCompElem)
        {
            List<string> componentIdList;
            List<FileProperties> innerFileList;

            componentIdList = new List<string>();

            string dirId, dirName;
            dirId = directoryElem.Attributes["Id"].Value;
            dirName = directoryElem.Attributes["Name"].Value;
            innerFileList = new List<FileProperties>();
            // Shortcut ids are looked up now because having any shortcut forces the directory
            // component to be created.
            string[] shortcutIdList = FindShortcuts(dirId);

            // This is true when alwaysCreate, a condition, transitive or any shortcut applies;
            // otherwise it falls back to isWebDir.
            bool forceDirCompCreation = alwaysCreate || !string.IsNullOrEmpty(dirCondition) || transitive || shortcutIdList.Length > 0 ? true : isWebDir;

            // && binds tighter than ||, so user-profile directories also get a component unless
            // their id is a predefined folder.
            if (forceDirCompCreation || userProfile && !IsPreDefinedFolderId(dirId))
            {
                XmlAttribute attribute;
                // Any existing child with this id (case-insensitive) is removed first, so the new
                // component does not produce a duplicate Id. Only the first match is removed.
                string dirCompId = "com_dir" + dirId;
                // Delete an extra component
                foreach (XmlNode node in directoryElem.ChildNodes)
                {
                    attribute = node.Attributes["Id"];
                    if (attribute != null && attribute.Value.Equals(dirCompId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        directoryElem.RemoveChild(node);
                        break;
                    }
                }

                // Directory as a Component element
                XmlElement removeFolderElem, condElem, regElem, shortcutElem, iconElem;
                FileProperties file;
                dirCompElem = wixOutput.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
                AddXmlAttribute(dirCompElem, "Id", dirCompId, wixOutput);
                AddXmlAttribute(dirCompElem, "Guid", CreateNewGuid(), wixOutput);
                AddXmlAttribute(dirCompElem, "Transitive", transitive ? "yes" : "no", wixOutput);
                // Index 0 puts the directory component ahead of any file components already under
                // the directory.
                InsertNewXmlNode(directoryElem, dirCompElem, 0, wixOutput);
                componentIdList.Add(dirCompId);

                if (alwaysCreate)
                {
                    XmlElement createFolderElem;
                    createFolderElem = wixOutput.WxsDocument.CreateElement("CreateFolder", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(createFolderElem, "Directory", dirId, wixOutput);
                    InsertNewXmlNode(dirCompElem, createFolderElem, wixOutput);
                }

                removeFolderElem = wixOutput.WxsDocument.CreateElement("RemoveFolder", WixFiles.WixNamespaceUri);
                AddXmlAttribute(removeFolderElem, "Id", "_" + CreateNewGuid().Replace("-", "_"), wixOutput);
                AddXmlAttribute(removeFolderElem, "On", "uninstall", wixOutput);
                InsertNewXmlNode(dirCompElem, removeFolderElem, wixOutput);

                if (!string.IsNullOrEmpty(dirCondition))
                {
                    condElem = wixOutput.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                    // The directory condition is added as a plain text node, while file conditions
                    // further down use CDATA.
                    condElem.AppendChild(wixOutput.WxsDocument.CreateTextNode(dirCondition));
                    InsertNewXmlNode(dirCompElem, condElem, wixOutput);
                }
                // As in CreateDirectoryComponent, the HKCU value is the key path for the
                // user-profile case; its value text is the directory name plus " directory".
                if (userProfile)
                {
                    regElem = wixOutput.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(regElem, "Root", "HKCU", wixOutput);
                    AddXmlAttribute(regElem, "Key", "Software\\[Manufacturer]\\[ProductName]\\Installer", wixOutput);
                    AddXmlAttribute(regElem, "Name", dirCompId, wixOutput);
                    AddXmlAttribute(regElem, "Type", "string", wixOutput);
                    AddXmlAttribute(regElem, "Value", dirName + " directory", wixOutput);
                    AddXmlAttribute(regElem, "KeyPath", "yes", wixOutput);
                    InsertNewXmlNode(dirCompElem, regElem, wixOutput);
                }
                if (shortcutIdList.Length > 0)
                {
                    ShortcutProperties shortcut;
                    foreach (string shortcutId in shortcutIdList)
                    {
                        // Each id returned by FindShortcuts is read with the dictionary indexer,
                        // so it must exist in shortcutList.
                        shortcut = this.shortcutList[shortcutId];
                        shortcutElem = wixOutput.WxsDocument.CreateElement("Shortcut", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(shortcutElem, "Id", shortcut.Id, wixOutput);
                        AddXmlAttribute(shortcutElem, "Name", shortcut.Name, wixOutput);
                        AddXmlAttribute(shortcutElem, "Show", shortcut.ShowCmd, wixOutput);
                        if (!string.IsNullOrEmpty(shortcut.Description)) AddXmlAttribute(shortcutElem, "Description", shortcut.Description, wixOutput);
                        AddXmlAttribute(shortcutElem, "WorkingDirectory", shortcut.WorkingFolderProperty, wixOutput);
                        if (!string.IsNullOrEmpty(shortcut.Arguments)) AddXmlAttribute(shortcutElem, "Arguments", shortcut.Arguments, wixOutput);
                        // When a target file id is set, Target is written as
                        // [FolderProperty]TargetName, but only if fileList has that file;
                        // otherwise no Target is written and the folder target is not tried. The
                        // folder id is used only when no target file id is set.
                        if (!string.IsNullOrEmpty(shortcut.TargetFileId))
                        {
                            if (this.fileList.ContainsKey(shortcut.TargetFileId))
                            {
                                file = this.fileList[shortcut.TargetFileId];
                                AddXmlAttribute(shortcutElem, "Target", "[" +
                                                file.FolderProperty + "]" + file.TargetName, wixOutput);
                            }
                        }
                        else if (!string.IsNullOrEmpty(shortcut.TargetFolderId))
                            AddXmlAttribute(shortcutElem, "Target", "[" +
                                            shortcut.TargetFolderId + "]", wixOutput);
                        // An IconId is referenced directly. Otherwise an inline Icon is built
                        // whose Id is the shortcut id from its last '_' onward, so "sc_main_7"
                        // gives "_7".
                        if (!string.IsNullOrEmpty(shortcut.IconId))
                            AddXmlAttribute(shortcutElem, "Icon", shortcut.IconId, wixOutput);
                        else if (shortcut.Icon != null)
                        {
                            iconElem = wixOutput.WxsDocument.CreateElement("Icon", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(iconElem, "Id", shortcut.Id.Substring(shortcut.Id.LastIndexOf('_')), wixOutput);
                            AddXmlAttribute(iconElem, "SourceFile", shortcut.Icon.SourcePath, wixOutput);
                            InsertNewXmlNode(shortcutElem, iconElem, wixOutput);
                        }
                        InsertNewXmlNode(dirCompElem, shortcutElem, wixOutput);
                    }
                }
            }

            // Collects files that are not excluded, are not project outputs, and whose
            // FolderProperty matches dirId case-insensitively. A file whose TargetName matches an
            // already collected one is skipped, so the first one in fileList.Values order wins.
            // Files with an empty TargetName are never treated as duplicates.
            foreach (FileProperties file in this.fileList.Values)
            {
                if (!file.Exclude && string.IsNullOrEmpty(file.ProjectOutputGuid))
                    if (file.FolderProperty.Equals(dirId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        bool fileFound = false;
                        if (!string.IsNullOrEmpty(file.TargetName))
                            foreach (FileProperties fp in innerFileList)
                                if (fp.TargetName.Equals(file.TargetName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    fileFound = true;
                                    break;
                                }
                        if (!fileFound)
                            innerFileList.Add(file);
                    }
            }

            if (innerFileList.Count > 0)
            {
                XmlElement condElem, fileElem;

                foreach (FileProperties file in innerFileList)
                {
                    // The user-profile flag is stored on each file here, before its component is
                    // built.
                    file.IsInUserProfile = userProfile;
                    string componentId;
                    // COM-registered files get only a child Directory placeholder here, and its
                    // component id is added to the list without a Component element being built in
                    // this method. For example, TargetName "My Lib.dll" with no SharedFileId gives
                    // dir_My_Lib.dll and com_My_Lib.dll.
                    if (file.Register == "COM" || file.Register == "COMRelativePath")
                    {
                        XmlElement dirElem;
                        dirElem = wixOutput.WxsDocument.CreateElement("Directory", WixFiles.WixNamespaceUri);
                        if (!string.IsNullOrEmpty(file.SharedFileId))
                            AddXmlAttribute(dirElem, "Id", "dir" + file.SharedFileId, wixOutput);
                        else
                            AddXmlAttribute(dirElem, "Id", "dir" + "_" +
                                                file.TargetName.Replace(" ", "_"), wixOutput);
                        InsertNewXmlNode(directoryElem, dirElem, wixOutput);

                        if (!string.IsNullOrEmpty(file.SharedFileId))
                            componentIdList.Add("com" + file.SharedFileId);
                        else
                            componentIdList.Add("com" + "_" +
                                                    file.TargetName.Replace(" ", "_"));
                        // In a user profile, the placeholder also gets its own directory
                        // component, for example com_dir_My_Lib.dll, because the placeholder id
                        // starts with "dir".
                        if (userProfile)
                        {
                            componentIdList.AddRange(CreateDirectoryComponent(dirElem, file.TargetName + " file directory", true, wixOutput));
                        }
                    }
                    else
                    {
                        // Ordinary files get one component each, with id "com" plus the file Id.
                        // Its Permanent, SharedDllRefCount and Transitive attributes are copied
                        // from the file's flags.
                        componentId = "com" + file.Id;
                        componentIdList.Add(componentId);
                        XmlElement componentElem, regElem;

                        componentElem = wixOutput.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(componentElem, "Id", componentId, wixOutput);
                        AddXmlAttribute(componentElem, "Guid", CreateNewGuid(), wixOutput);
                        AddXmlAttribute(componentElem, "Permanent", file.Permanent ? "yes" : "no", wixOutput);
                        AddXmlAttribute(componentElem, "SharedDllRefCount", file.SharedLegacy ? "yes" : "no", wixOutput);
                        AddXmlAttribute(componentElem, "Transitive", file.Transitive ? "yes" : "no", wixOutput);
                        InsertNewXmlNode(directoryElem, componentElem, wixOutput);

                        // file.Condition must be non-null. A condition that is whitespace only
                        // after trimming produces no Condition element.
                        string trimmedCondition = file.Condition.Trim();
                        if (!string.IsNullOrEmpty(trimmedCondition))
                        {
                            condElem = wixOutput.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                            condElem.AppendChild(wixOutput.WxsDocument.CreateCDataSection(trimmedCondition));
                            InsertNewXmlNode(componentElem, condElem, wixOutput);
                        }

                        fileElem = wixOutput.WxsDocument.CreateElement("File", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(fileElem, "Id", file.Id, wixOutput);
                        AddXmlAttribute(fileElem, "Name", file.TargetName, wixOutput);
                        AddXmlAttribute(fileElem, "DiskId", "1", wixOutput);
                        AddXmlAttribute(fileElem, "Hidden", file.Hidden ? "yes" : "no", wixOutput);
                        AddXmlAttribute(fileElem, "ReadOnly", file.ReadOnly ? "yes" : "no", wixOutput);
                        // COMSelfReg files get SelfRegCost 0 and Font files are marked TrueType.
                        // Other Register values add neither attribute.
                        if (file.Register == "COMSelfReg")
                            AddXmlAttribute(fileElem, "SelfRegCost", "0", wixOutput);
                        else if (file.Register == "Font")
                            AddXmlAttribute(fileElem, "TrueType", "yes", wixOutput);
                        AddXmlAttribute(fileElem, "System", file.System ? "yes" : "no", wixOutput);
                        AddXmlAttribute(fileElem, "Vital", file.Vital ? "yes" : "no", wixOutput);
                        // Files are compressed unless PackageAs is exactly "Loose".
                        AddXmlAttribute(fileElem, "Compressed", file.PackageAs == "Loose" ? "no" : "yes", wixOutput);
                        AddXmlAttribute(fileElem, "Name", file.TargetName, wixOutput);

                        // Source attribute
                        AddXmlAttribute(fileElem, "Source", file.SourcePath, wixOutput);

                        // GAC files are installed as .NET assemblies and are always the key path.
                        // Elsewhere the file is the key path only outside the user profile,
                        // because there the HKCU value below takes that role.
                        if (file.FolderProperty.Equals("GAC", StringComparison.InvariantCultureIgnoreCase))
                        {
                            AddXmlAttribute(fileElem, "Assembly", ".net", wixOutput);
                            AddXmlAttribute(fileElem, "KeyPath", "yes", wixOutput);
                        }
                        else
                        {
                            AddXmlAttribute(fileElem, "KeyPath", userProfile ? "no" : "yes", wixOutput);
                        }
                        InsertNewXmlNode(componentElem, fileElem, wixOutput);

                        if (file.FileTypes != null)
                        {
                            CreateFileTypes(componentElem, file);
                        }

                        // The registry value for a file is named after its component id and holds
                        // the target name plus " file".
                        if (userProfile)
                        {
                            regElem = wixOutput.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(regElem, "Root", "HKCU", wixOutput);
                            AddXmlAttribute(regElem, "Key", "Software\\[Manufacturer]\\[ProductName]\\Installer", wixOutput);
                            AddXmlAttribute(regElem, "Name", componentId, wixOutput);
                            AddXmlAttribute(regElem, "Type", "string", wixOutput);
                            AddXmlAttribute(regElem, "Value", file.TargetName + " file", wixOutput);
                            AddXmlAttribute(regElem, "KeyPath", "yes", wixOutput);
                            InsertNewXmlNode(componentElem, regElem, wixOutput);
                        }
                    }
                }
            }

            return componentIdList;
        }

        /// <summary>
        /// For each project output assigned to directoryElem that is not excluded and not a
        /// dependency, adds a child Directory placeholder preceded by a comment naming the output.
        /// Returns the ids of directory components created for user-profile folders and nothing
        /// else. Because of this, a directory that is not in a user profile yields an empty list.
        /// </summary>
        private List<string> CreateProjectOutputs(XmlElement directoryElem, WixFiles wixOutput)
        {
            XmlElement dirElem = null;
            List<string> componentIdList;
            string directoryId;
            bool userProfile;

            componentIdList = new List<string>();
            directoryId = directoryElem.Attributes["Id"].Value;
            userProfile = IsUserProfileFolder(directoryElem);

            foreach (FileProperties file in this.fileList.Values)
            {
                if (!file.Exclude && !file.IsDependency && !string.IsNullOrEmpty(file.ProjectOutputGuid))
                    if (file.FolderProperty.Equals(directoryId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        file.IsInUserProfile = userProfile;
                        dirElem = wixOutput.WxsDocument.CreateElement("Directory", WixFiles.WixNamespaceUri);
                        // The placeholder id joins the project reference name and output group,
                        // for example "App" and "Binaries" give "App.Binaries".
                        AddXmlAttribute(dirElem, "Id", file.ProjectReferenceName + "." + file.ProjectOutputGroupValue.ToString(), wixOutput);
                        InsertNewXmlNode(directoryElem, dirElem, wixOutput);
                        InsertCommentXmlNode(" The '" + file.ProjectOutputNameOriginal + "' project output. ", dirElem, wsxContent);
                        // In a user profile the placeholder gets its own directory component, for
                        // example com_dirApp.Binaries, because the id does not start with "dir".
                        if (userProfile)
                        {
                            componentIdList.AddRange(CreateDirectoryComponent(dirElem, file.ProjectOutputNameOriginal + " project output directory", true, wixOutput));
                        }
                    }
            }
            return componentIdList;
        }
    }
}
