/*
 * Turns the parsed deployment project data held in the converter's fields into WiX XML. The first
 * method fills an install sequence element with Custom elements. Folder custom actions come first.
 * Optional downgrade-prevention and RemoveExistingProducts entries follow. Custom actions come
 * last, chained so each runs After the one before it. The component builders read the shared
 * fileList and shortcutList dictionaries. For a directory element they emit Component,
 * RemoveFolder, CreateFolder, Condition, HKCU RegistryValue, Shortcut, File and
 * ProgId/Extension/Verb elements, and return the component Ids they produce.
 * CreateDirectoryComponent is the common helper for directories inside a user profile. Several
 * methods also set IsInUserProfile on the shared file records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// This class represents a converter from the Visual Studio Deployment project
    /// to the WIX standard project.
    /// </summary>
    internal partial class VDProjToWiXConverter : IDisposable
    {
        #region Installer Table Populating


        /// <summary>
        /// Populates the information content of the Installer Sequence table
        /// with the data from the Custom Properties
        /// </summary>
        /// <param name="sequenceElem">The reference to the XML element with the data.</param>
        /// <param name="addCustomActions">Determines whether custom actions
        /// should be added.</param>
        private void PopulateInstallSequenceWithCustomActions(XmlElement sequenceElem, bool addCustomActions)
        {

            // Folder custom actions are written first, in list order. Each one becomes a single
            // Custom element whose Action is the action's Id.
            if (folderCustomActionList.Count > 0)
            {
                XmlElement customElem;
                foreach (FolderCustomActionProperties customAction in folderCustomActionList)
                {
                    customElem = wsxContent.WxsDocument.CreateElement("Custom",
                        WixFiles.WixNamespaceUri);

                    AddXmlAttribute(customElem, "Action", customAction.Id,
                                    wsxContent);

                    // Scheduling uses exactly one of two attributes. An empty BeforeActionName
                    // falls back to an absolute Sequence number. For example, a BeforeActionName
                    // of "CostFinalize" writes Before="CostFinalize" and ignores Sequence.
                    if (string.IsNullOrEmpty(customAction.BeforeActionName))
                    {
                        AddXmlAttribute(customElem, "Sequence", customAction.Sequence,
                                        wsxContent);
                    }
                    else
                    {
                        AddXmlAttribute(customElem, "Before", customAction.BeforeActionName,
                                        wsxContent);
                    }

                    // The condition goes into a CDATA section, so characters such as < and & in a
                    // Windows Installer condition stay unescaped in the output. A folder action
                    // with no condition gets no condition text at all.
                    if (!string.IsNullOrEmpty(customAction.Condition))
                    {
                        customElem.AppendChild(wsxContent.WxsDocument.CreateCDataSection(customAction.Condition));
                    }

                    // Each element is inserted into the sequence element passed in, so the folder
                    // actions end up in the order of folderCustomActionList.
                    InsertNewXmlNode(sequenceElem,
                                     customElem,
                                     wsxContent);
                }
            }

            //Commerce Server project have issue with these actions. So skip this project
            if (!projectType.Equals("{06A35CCD-C46D-44D5-987B-CF40FF872267}"))
            {
                // When newer-version detection is on, a PreventDowngrading Custom element is
                // scheduled right after FindRelatedProducts. It is conditioned on the
                // NEWPRODUCTFOUND property.
                if (detectNewerInstalledVersion)
                {
                    XmlElement customElem = wsxContent.WxsDocument.CreateElement("Custom",
                        WixFiles.WixNamespaceUri);

                    AddXmlAttribute(customElem, "Action", "PreventDowngrading",
                        wsxContent);
                    AddXmlAttribute(customElem, "After", "FindRelatedProducts",
                        wsxContent);

                    customElem.AppendChild(wsxContent.WxsDocument.CreateCDataSection("NEWPRODUCTFOUND"));

                    InsertNewXmlNode(sequenceElem,
                                     customElem,
                                     wsxContent);
                }

                // When previous versions are to be removed, RemoveExistingProducts is scheduled
                // before InstallInitialize.
                if (removePreviousVersions)
                {
                    XmlElement removeExistingElem = wsxContent.WxsDocument.CreateElement("RemoveExistingProducts",
                        WixFiles.WixNamespaceUri);

                    AddXmlAttribute(removeExistingElem, "Before", "InstallInitialize",
                        wsxContent);

                    InsertNewXmlNode(sequenceElem,
                                     removeExistingElem,
                                     wsxContent);
                }
            }

            // The remaining actions form two independent After chains. The install chain starts
            // after StartServices and the uninstall chain starts after MsiUnpublishAssemblies.
            // Every element added to a chain is placed After the chain's current tail and then
            // becomes the new tail. The final order therefore follows the enumeration order of
            // customActionList.Values.
            if (addCustomActions)
            {
                string customActionRef;

                XmlElement customElem;
                XmlElement setPropertyElem;

                // Trace: install action A, then uninstall action B, then install action C. A goes
                // After StartServices. B goes After MsiUnpublishAssemblies. C goes After A.
                string previousInstallAction = "StartServices";
                string previousUninstallAction = "MsiUnpublishAssemblies";

                // Each pass emits one main Custom element, preceded by an optional SetProperty
                // element. The SetProperty element takes the chain position first, so the main
                // action always follows its own SetProperty.
                foreach (CustomActionProperties customAction in customActionList.Values)
                {
                    customElem = wsxContent.WxsDocument.CreateElement("Custom",
                        WixFiles.WixNamespaceUri);

                    // Installer-class actions always get a SetProperty element. For Identifier
                    // "CA1" with InstallAction "Install", the code emits "CA1.Install.SetProperty"
                    // After the chain tail, then "CA1.Install" After "CA1.Install.SetProperty".
                    if (customAction.InstallerClass)
                    {
                        setPropertyElem = wsxContent.WxsDocument.CreateElement("Custom",
                                   WixFiles.WixNamespaceUri);

                        customActionRef = customAction.Identifier + "." + customAction.InstallAction +
                                          ".SetProperty";

                        AddXmlAttribute(setPropertyElem, "Action", customActionRef,
                                        wsxContent);

                        // Only the exact value "Uninstall" selects the uninstall chain. Any other
                        // InstallAction, including null, extends the install chain.
                        if (customAction.InstallAction == "Uninstall")
                        {
                            AddXmlAttribute(setPropertyElem, "After", previousUninstallAction,
                                            wsxContent);

                            previousUninstallAction = customActionRef;
                        }
                        else
                        {
                            AddXmlAttribute(setPropertyElem, "After", previousInstallAction,
                                            wsxContent);

                            previousInstallAction = customActionRef;
                        }

                        // The SetProperty element carries the same condition text as the action it
                        // prepares.
                        setPropertyElem.AppendChild(
                            wsxContent.WxsDocument.CreateCDataSection(customAction.Condition));

                        InsertNewXmlNode(sequenceElem,
                                         setPropertyElem,
                                         wsxContent);

                        // customActionRef is reassigned here so the shared code below names the
                        // main action and not its SetProperty.
                        customActionRef = customAction.Identifier + "." + customAction.InstallAction;
                    }
                    else
                    {
                        // Other actions get a SetProperty only when their FileType is exactly JS,
                        // VBS, DLL or EXE and they have CustomActionData. The comparison is
                        // case-sensitive.
                        if (customAction.FileType == "JS" || customAction.FileType == "VBS" ||
                            customAction.FileType == "DLL" || customAction.FileType == "EXE")
                        {
                            if (!string.IsNullOrEmpty(customAction.CustomActionData))
                            {
                                setPropertyElem = wsxContent.WxsDocument.CreateElement("Custom",
                                    WixFiles.WixNamespaceUri);

                                // For Identifier "CA2" this gives "CA2.SetProperty". Unlike the
                                // installer-class form, it does not include the InstallAction.
                                customActionRef = customAction.Identifier + ".SetProperty";

                                AddXmlAttribute(setPropertyElem, "Action", customActionRef,
                                                wsxContent);

                                if (customAction.InstallAction == "Uninstall")
                                {
                                    AddXmlAttribute(setPropertyElem, "After", previousUninstallAction,
                                                    wsxContent);

                                    previousUninstallAction = customActionRef;
                                }
                                else
                                {
                                    AddXmlAttribute(setPropertyElem, "After", previousInstallAction,
                                                    wsxContent);

                                    previousInstallAction = customActionRef;
                                }

                                setPropertyElem.AppendChild(
                                    wsxContent.WxsDocument.CreateCDataSection(customAction.Condition));

                                InsertNewXmlNode(sequenceElem,
                                                 setPropertyElem,
                                                 wsxContent);
                            }
                        }

                        // Non-installer-class actions are referenced by their bare Identifier.
                        customActionRef = customAction.Identifier;
                    }

                    // From here on the code is shared by both kinds. The main element takes its
                    // Action name, links After the current tail of the chosen chain, and becomes
                    // that chain's new tail.
                    AddXmlAttribute(customElem, "Action", customActionRef,
                                    wsxContent);

                    if (customAction.InstallAction == "Uninstall")
                    {
                        AddXmlAttribute(customElem, "After", previousUninstallAction,
                                        wsxContent);

                        previousUninstallAction = customActionRef;
                    }
                    else
                    {
                        AddXmlAttribute(customElem, "After", previousInstallAction,
                                        wsxContent);

                        previousInstallAction = customActionRef;
                    }

                    // Unlike the folder actions above, every action here gets a CDATA condition
                    // section appended, with no emptiness check.
                    customElem.AppendChild(wsxContent.WxsDocument.CreateCDataSection(customAction.Condition));

                    InsertNewXmlNode(sequenceElem,
                                     customElem,
                                     wsxContent);
                }
            }
        }


        #endregion //Installer Table Populating

        /// <summary>
        /// Parses the default location value of the File element.
        /// </summary>
        /// <param name="defaultLocation">The value to be parsed.</param>
        /// <returns>Returns the parsed value as an ArrayList.</returns>
        private ArrayList ParseDefaultLocation(string defaultLocation)
        {
            // The input is split on backslashes, and each segment containing ']' is split again on
            // ']'. Trace for "[ProgramFilesFolder][Manufacturer]\[ProductName]\bin": the first
            // segment gives "[ProgramFilesFolder", "[Manufacturer" and "". The second gives
            // "[ProductName" and "". The third is "bin". The result is "[ProgramFilesFolder", the
            // manufacturer value, the productName value and "bin".
            var result = new ArrayList();
            // An empty input splits into one empty segment, which has no ']' and is returned as a
            // single empty entry.
            string[] folderParts = defaultLocation.Split(new[] { '\\' });

            if (folderParts.Length != 0)
            {
                string[] subFolderParts;

                foreach (string folderPart in folderParts)
                {
                    subFolderParts = folderPart.Split(new[] { ']' });
                    // More than one part means the segment contains at least one ']'. Only these
                    // segments are checked for property tokens.
                    if (subFolderParts.Length > 1)
                    {
                        foreach (string subFolderPart in subFolderParts)
                        {
                            // Empty pieces, such as the one after a trailing ']', are dropped
                            // here. Other tokens keep their leading '['.
                            if (!string.IsNullOrEmpty(subFolderPart))
                            {
                                // Matching is a case-insensitive prefix test, so "[MANUFACTURER"
                                // is replaced by the manufacturer field value as well.
                                if (subFolderPart.StartsWith("[Manufacturer", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    result.Add(manufacturer);
                                }
                                else if (subFolderPart.StartsWith("[ProductName", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    result.Add(productName);
                                }
                                else
                                {
                                    result.Add(subFolderPart);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Segments without ']' are kept verbatim. This includes empty segments
                        // produced by two adjacent backslashes.
                        result.Add(folderPart);
                    }
                }
            }

            // The list holds only strings: literal folder names, bracket-prefixed tokens, or the
            // manufacturer and product name values.
            return result;
        }

        /// <summary>
        /// Creates the fileType element in the File element content.
        /// </summary>
        /// <param name="parentCompElem">The parent Component element where the file type should be inserted.</param>
        /// <param name="file">The reference for the File element.</param>
        private void CreateFileTypes(XmlElement parentCompElem, FileProperties file)
        {
            XmlElement progIdElem;
            XmlElement extensionElem;
            XmlElement verbElem;

            // Each file type yields one advertised ProgId under the component. Description and
            // Icon are written only when present. The caller only invokes this method when
            // file.FileTypes is not null.
            foreach (FileTypeProperties fileTypeRecord in file.FileTypes)
            {
                progIdElem = wsxContent.WxsDocument.CreateElement("ProgId",
                                                                          WixFiles.WixNamespaceUri);

                AddXmlAttribute(progIdElem, "Id", fileTypeRecord.Name,
                                wsxContent);

                if (!string.IsNullOrEmpty(fileTypeRecord.Description))
                {
                    AddXmlAttribute(progIdElem, "Description", fileTypeRecord.Description, wsxContent);
                }

                if (!string.IsNullOrEmpty(fileTypeRecord.IconId))
                {
                    AddXmlAttribute(progIdElem, "Icon", fileTypeRecord.IconId, wsxContent);
                }

                AddXmlAttribute(progIdElem, "Advertise", "yes", wsxContent);

                // The ProgId is inserted into the component before its Extension children are
                // built and nested inside it.
                InsertNewXmlNode(parentCompElem,
                                 progIdElem,
                                 wsxContent);

                // Extensions are split on ';' and trimmed, and blank entries are skipped. For
                // example, " txt; log ;" yields Extension elements "txt" and "log".
                if (!string.IsNullOrEmpty(fileTypeRecord.Extension))
                {
                    string extVal;
                    foreach (string extension in fileTypeRecord.Extension.Split(new[] { ';' }))
                    {
                        extVal = extension.Trim();
                        if (!string.IsNullOrEmpty(extVal))
                        {
                            extensionElem = wsxContent.WxsDocument.CreateElement("Extension",
                                                                                      WixFiles.WixNamespaceUri);

                            AddXmlAttribute(extensionElem, "Id", extVal,
                                            wsxContent);

                            // One MIME value is shared by every extension of the record.
                            if (!string.IsNullOrEmpty(fileTypeRecord.MIME))
                            {
                                AddXmlAttribute(extensionElem, "ContentType", fileTypeRecord.MIME, wsxContent);
                            }

                            InsertNewXmlNode(progIdElem,
                                             extensionElem,
                                             wsxContent);

                            // The record's full verb list is repeated under each extension. Two
                            // extensions with three verbs produce six Verb elements. Command,
                            // Argument and Sequence are written unconditionally.
                            foreach (VerbProperties verbRecord in fileTypeRecord.VerbList)
                            {
                                verbElem = wsxContent.WxsDocument.CreateElement("Verb",
                                                                                    WixFiles.WixNamespaceUri);

                                AddXmlAttribute(verbElem, "Id", verbRecord.Verb,
                                                wsxContent);

                                AddXmlAttribute(verbElem, "Command", verbRecord.Command,
                                                wsxContent);

                                AddXmlAttribute(verbElem, "Argument", verbRecord.Argument,
                                                wsxContent);

                                AddXmlAttribute(verbElem, "Sequence", verbRecord.Order,
                                                wsxContent);

                                InsertNewXmlNode(extensionElem, verbElem, wsxContent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the component for the "directory" element unless it already exists.
        /// </summary>
        /// <param name="directoryElem">Reference to the directory element.</param>
        /// <param name="registryValue">The value of the registry key.</param>
        /// <param name="userProfile">User profile installation's flag.</param>
        /// <param name="wixOutput">The reference to the Wix Package File.</param>
        /// <returns>Returns the identifiers of the created components.</returns>
        private List<string> CreateDirectoryComponent(XmlElement directoryElem, string registryValue, bool userProfile, WixFiles wixOutput)
        {
            XmlAttribute compAttr;
            bool componentExists = false;
            var resultList = new List<string>();

            string registryValueName;

            // The directory element must carry an Id attribute. The attribute indexer returns null
            // for a missing name, and reading Value would then throw.
            string dirId = directoryElem.Attributes["Id"].Value;

            registryValueName = registryValue;
            // When no registry text is supplied, the directory name is used instead. For example,
            // Name "Data" gives "'Data' directory". With neither available, the value stays as
            // passed.
            if (string.IsNullOrEmpty(registryValue) && directoryElem.HasAttribute("Name"))
            {
                registryValueName = "'" + directoryElem.Attributes["Name"].Value + "' directory";
            }

            // The prefix avoids doubling "dir". For example, "dirData" becomes "com_dirData" and
            // "INSTALLDIR" becomes "com_dirINSTALLDIR".
            string compId = dirId.StartsWith("dir") ? "com_" + dirId : "com_dir" + dirId;

            // Only direct children are searched, and Ids are compared case-insensitively. Any
            // match means the component is already there.
            foreach (XmlNode subdirCompNode in directoryElem.ChildNodes)
            {
                compAttr = subdirCompNode.Attributes["Id"];
                if (compAttr != null && compAttr.Value.Equals(compId, StringComparison.InvariantCultureIgnoreCase))
                {
                    componentExists = true;
                    break;
                }
            }

            // When the component already exists, nothing is added and an empty list is returned,
            // so callers reference no new Id.
            if (!componentExists)
            {
                XmlElement dirCompElem = wixOutput.WxsDocument.CreateElement("Component",
                    WixFiles.WixNamespaceUri);

                AddXmlAttribute(dirCompElem, "Id", compId,
                    wixOutput);

                // A fresh GUID is generated on every call, so a component created here never
                // shares a Guid with another.
                AddXmlAttribute(dirCompElem, "Guid", CreateNewGuid(),
                    wixOutput);

                AddXmlAttribute(dirCompElem, "Transitive", "no",
                    wixOutput);

                InsertNewXmlNode(directoryElem,
                    dirCompElem,
                    wixOutput);

                resultList.Add(compId);

                //Remove Folder
                XmlElement removeFolderElem = wixOutput.WxsDocument.CreateElement("RemoveFolder",
                    WixFiles.WixNamespaceUri);

                // The RemoveFolder Id comes from a new GUID with hyphens turned into underscores
                // and an underscore prefixed. This makes it unique per element. The folder is
                // removed at uninstall.
                AddXmlAttribute(removeFolderElem, "Id", "_" + CreateNewGuid().Replace("-", "_"),
                    wixOutput);
                AddXmlAttribute(removeFolderElem, "On", "uninstall",
                    wixOutput);

                InsertNewXmlNode(dirCompElem, removeFolderElem, wixOutput);

                // For user-profile installs, an HKCU registry value becomes the component's key
                // path instead of a file, since Windows Installer requires this for per-user
                // components.
                if (userProfile)
                {
                    XmlElement regValueElem;

                    regValueElem = wixOutput.WxsDocument.CreateElement("RegistryValue",
                        WixFiles.WixNamespaceUri);

                    AddXmlAttribute(regValueElem, "Root", "HKCU",
                                    wixOutput);
                    // [Manufacturer] and [ProductName] stay as bracketed properties in the key, so
                    // Windows Installer formats them at install time.
                    AddXmlAttribute(regValueElem, "Key", "Software\\[Manufacturer]\\[ProductName]\\Installer",
                                    wixOutput);
                    // Using the component Id as the value name keeps each component's value
                    // distinct inside the shared Installer key.
                    AddXmlAttribute(regValueElem, "Name", compId,
                                    wixOutput);
                    AddXmlAttribute(regValueElem, "Type", "string",
                                    wixOutput);
                    AddXmlAttribute(regValueElem, "Value", registryValueName,
                                    wixOutput);
                    AddXmlAttribute(regValueElem, "KeyPath", "yes",
                                    wixOutput);

                    InsertNewXmlNode(dirCompElem,
                                     regValueElem,
                                     wixOutput);
                }
            }

            return resultList;
        }

        /// <summary>
        /// Creates components for "directory" element when this folder contain
        /// registry and shortcut keys, and if we want the component be inserted above.
        /// - alwaysCreate true = [condition > [file > [registry]]]
        /// - alwaysCreate false = [file > [condition> [registry]]]
        /// </summary>
        /// <param name="directoryElem">Reference to the directory element.</param>
        /// <param name="alwaysCreate">Determines whether it always should be created.</param>
        /// <param name="dirCondition">Directory's condition.</param>
        /// <param name="transitive">Determines whether it is transitive.</param>
        /// <param name="userProfile">User profile installation's flag.</param>
        /// <param name="isWebDir">Determines whether the directory is a web folder.</param>
        /// <param name="wixOutput">The reference to the Wix Package File.</param>
        /// <param name="dirCompElem">The reference to the XML element for the component</param>
        /// <returns>Returns the identifiers of the created components.</returns>
        private List<string> CreateComponents(XmlElement directoryElem, bool alwaysCreate, string dirCondition, bool transitive, bool userProfile, bool isWebDir, WixFiles wixOutput, ref XmlElement dirCompElem)
        {
            // Both the Id and Name attributes must be present on the directory element. Either
            // indexer returns null when the attribute is absent.
            var resultList = new List<string>();
            string dirId = directoryElem.Attributes["Id"].Value;
            string dirName = directoryElem.Attributes["Name"].Value;
            var innerFileList = new List<FileProperties>();

            // The returned shortcut Ids are later used as keys into shortcutList. An empty array
            // means the directory has no shortcuts.
            string[] shortcutIds = FindShortcuts(dirId);

            // A directory component is built only when at least one of these holds: forced,
            // conditional, transitive, has shortcuts, web directory, or user profile on a folder
            // that is not predefined. Otherwise only per-file components below are produced.
            if (alwaysCreate || !string.IsNullOrEmpty(dirCondition) || transitive || shortcutIds.Length != 0 ||
                isWebDir || (userProfile && !IsPreDefinedFolderId(dirId)))
            {
                XmlAttribute compAttr;
                // Unlike CreateDirectoryComponent, "com_dir" is always prefixed here. A dirId of
                // "dirData" gives "com_dirdirData" here but "com_dirData" there.
                string compId = "com_dir" + dirId;
                // An existing child with the same Id is removed so it gets rebuilt and not
                // duplicated. The break stops enumerating the live ChildNodes list as soon as it
                // has changed.
                foreach (XmlNode subdirCompNode in directoryElem.ChildNodes)
                {
                    compAttr = subdirCompNode.Attributes["Id"];
                    if (compAttr != null && compAttr.Value.Equals(compId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        directoryElem.RemoveChild(subdirCompNode);
                        break;
                    }
                }
                // The ref parameter hands the new component back to the caller. When the condition
                // above is false, the caller's element is left unchanged.
                dirCompElem = wixOutput.WxsDocument.CreateElement("Component",
                    WixFiles.WixNamespaceUri);

                AddXmlAttribute(dirCompElem, "Id", compId,
                                wixOutput);

                AddXmlAttribute(dirCompElem, "Guid", CreateNewGuid(),
                                wixOutput);

                AddXmlAttribute(dirCompElem, "Transitive", transitive ? "yes" : "no",
                                wixOutput);

                // This is the only insertion here that passes a position (0), placing the
                // directory component ahead of the elements added below.
                InsertNewXmlNode(directoryElem, dirCompElem, 0, wixOutput);

                resultList.Add(compId);

                // CreateFolder is emitted only for forced components, pointing at this directory's
                // own Id.
                if (alwaysCreate)
                {
                    //Create Folder
                    XmlElement crtFolderElem = wixOutput.WxsDocument.CreateElement("CreateFolder",
                                                                                           WixFiles.WixNamespaceUri);
                    AddXmlAttribute(crtFolderElem, "Directory", dirId,
                                    wixOutput);

                    InsertNewXmlNode(dirCompElem, crtFolderElem, wixOutput);
                }

                //Remove Folder
                XmlElement removeFolderElem = wixOutput.WxsDocument.CreateElement("RemoveFolder",
                                                                                      WixFiles.WixNamespaceUri);

                AddXmlAttribute(removeFolderElem, "Id", "_" + CreateNewGuid().Replace("-", "_"),
                                wixOutput);
                AddXmlAttribute(removeFolderElem, "On", "uninstall",
                                wixOutput);

                InsertNewXmlNode(dirCompElem, removeFolderElem, wixOutput);

                // The directory condition is written as a text node, so XML escapes it. File
                // conditions further down use CDATA instead.
                if (!string.IsNullOrEmpty(dirCondition))
                {
                    XmlElement conditionElem = wixOutput.WxsDocument.CreateElement("Condition",
                                                                                       WixFiles.WixNamespaceUri);
                    conditionElem.AppendChild(wixOutput.WxsDocument.CreateTextNode(dirCondition));

                    InsertNewXmlNode(dirCompElem, conditionElem, wixOutput);
                }

                // As in CreateDirectoryComponent, user-profile directories get an HKCU key path
                // named after the component. Here the Value is unquoted, for example "Data
                // directory".
                if (userProfile)
                {
                    XmlElement regValueElem = wixOutput.WxsDocument.CreateElement("RegistryValue",
                                                                                      WixFiles.WixNamespaceUri);

                    AddXmlAttribute(regValueElem, "Root", "HKCU",
                        wixOutput);
                    AddXmlAttribute(regValueElem, "Key", "Software\\[Manufacturer]\\[ProductName]\\Installer",
                        wixOutput);
                    AddXmlAttribute(regValueElem, "Name", compId,
                        wixOutput);
                    AddXmlAttribute(regValueElem, "Type", "string",
                        wixOutput);
                    AddXmlAttribute(regValueElem, "Value", dirName + " directory",
                        wixOutput);
                    AddXmlAttribute(regValueElem, "KeyPath", "yes",
                        wixOutput);

                    InsertNewXmlNode(dirCompElem,
                                     regValueElem,
                                     wixOutput);
                }

                if (shortcutIds.Length != 0)
                {
                    foreach (string shortcutId in shortcutIds)
                    {
                        // Every Id from FindShortcuts is looked up directly in shortcutList, with
                        // no existence check.
                        ShortcutProperties shortcut = shortcutList[shortcutId];
                        XmlElement shortcutElem = wixOutput.WxsDocument.CreateElement("Shortcut",
                                                                                        WixFiles.WixNamespaceUri);

                        AddXmlAttribute(shortcutElem, "Id", shortcut.Id, wixOutput);
                        AddXmlAttribute(shortcutElem, "Name", shortcut.Name, wixOutput);
                        AddXmlAttribute(shortcutElem, "Show", shortcut.ShowCmd, wixOutput);
                        if (!string.IsNullOrEmpty(shortcut.Description))
                        {
                            AddXmlAttribute(shortcutElem, "Description", shortcut.Description, wixOutput);
                        }
                        AddXmlAttribute(shortcutElem, "WorkingDirectory", shortcut.WorkingFolderProperty, wixOutput);
                        if (!string.IsNullOrEmpty(shortcut.Arguments))
                        {
                            AddXmlAttribute(shortcutElem, "Arguments", shortcut.Arguments, wixOutput);
                        }

                        // A target file takes precedence over a target folder. For FolderProperty
                        // "APPDIR" and TargetName "tool.exe", Target is "[APPDIR]tool.exe". If the
                        // file Id is not in fileList, no Target is written and the folder is not
                        // tried.
                        if (!string.IsNullOrEmpty(shortcut.TargetFileId))
                        {
                            if (fileList.ContainsKey(shortcut.TargetFileId))
                            {
                                FileProperties fileRecord = fileList[shortcut.TargetFileId];
                                //target="[INSTALLDIR]winmine.exe"
                                AddXmlAttribute(shortcutElem, "Target", "[" + fileRecord.FolderProperty + "]" + fileRecord.TargetName, wixOutput);
                            }
                        }
                        else if (!string.IsNullOrEmpty(shortcut.TargetFolderId))
                        {
                            AddXmlAttribute(shortcutElem, "Target", "[" + shortcut.TargetFolderId + "]", wixOutput);
                        }

                        // A named icon is referenced by Id. Otherwise an embedded Icon element is
                        // built from the shortcut's icon source. Its Id is the shortcut Id from
                        // the last '_' onward, so "sc_Main_12" gives "_12".
                        if (!string.IsNullOrEmpty(shortcut.IconId))
                        {
                            AddXmlAttribute(shortcutElem, "Icon", shortcut.IconId, wixOutput);
                        }
                        else if (shortcut.Icon != null)
                        {
                            XmlElement iconRecordElem = wixOutput.WxsDocument.CreateElement("Icon",
                                                                                            WixFiles.WixNamespaceUri);
                            AddXmlAttribute(iconRecordElem, "Id", shortcut.Id.Substring(shortcut.Id.LastIndexOf('_')),
                                            wixOutput);

                            AddXmlAttribute(iconRecordElem, "SourceFile", shortcut.Icon.SourcePath,
                                            wixOutput);

                            InsertNewXmlNode(shortcutElem,
                                             iconRecordElem,
                                             wixOutput);
                        }

                        // Shortcuts are appended after the RemoveFolder, Condition and
                        // RegistryValue children.
                        InsertNewXmlNode(dirCompElem,
                                         shortcutElem,
                                         wixOutput);
                    }
                }
            }

            // Collects the plain files of this directory. A file qualifies if it is not excluded,
            // is not a project output, and its FolderProperty matches dirId case-insensitively.
            bool fileFound;
            foreach (FileProperties fileRecord in fileList.Values)
            {
                if (!fileRecord.Exclude && string.IsNullOrEmpty(fileRecord.ProjectOutputGuid))
                {
                    if (fileRecord.FolderProperty.Equals(dirId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        fileFound = false;
                        // Duplicates are dropped by TargetName, case-insensitively. Only the first
                        // file in fileList order is kept. Files with an empty TargetName are never
                        // treated as duplicates.
                        if (!string.IsNullOrEmpty(fileRecord.TargetName))
                        {
                            foreach (FileProperties resFile in innerFileList)
                            {
                                if (resFile.TargetName.Equals(fileRecord.TargetName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    fileFound = true;
                                    break;
                                }
                            }
                        }

                        if (!fileFound)
                        {
                            innerFileList.Add(fileRecord);
                        }
                    }
                }
            }

            if (innerFileList.Count > 0)
            {
                foreach (FileProperties fileRecord in innerFileList)
                {
                    string compRefValue;
                    XmlElement dirCompFileElem;
                    XmlElement fileRecordElem;
                    XmlElement conditionElem;
                    // The flag is written onto the shared fileList record, so later readers of
                    // that record see this directory's user-profile status.
                    fileRecord.IsInUserProfile = userProfile;

                    // COM-registered files get only a nested Directory placeholder here, with no
                    // Component or File element. For TargetName "My Lib.dll" without SharedFileId,
                    // the Directory Id is "dir_My_Lib.dll".
                    if (fileRecord.Register == "COM" || fileRecord.Register == "COMRelativePath")
                    {
                        dirCompFileElem = wixOutput.WxsDocument.CreateElement("Directory",
                                                                           WixFiles.WixNamespaceUri);

                        if (!string.IsNullOrEmpty(fileRecord.SharedFileId))
                        {
                            AddXmlAttribute(dirCompFileElem, "Id", "dir" + fileRecord.SharedFileId,
                                            wixOutput);
                        }
                        else
                        {
                            AddXmlAttribute(dirCompFileElem, "Id", "dir_" + fileRecord.TargetName.Replace(" ", "_"),
                                    wixOutput);
                        }

                        InsertNewXmlNode(directoryElem, dirCompFileElem, wixOutput);

                        // The reported component Id is derived the same way as the Directory Id.
                        // For example, "My Lib.dll" gives "com_My_Lib.dll", and a SharedFileId "X"
                        // gives "comX".
                        if (!string.IsNullOrEmpty(fileRecord.SharedFileId))
                        {
                            resultList.Add("com" + fileRecord.SharedFileId);
                        }
                        else
                        {
                            resultList.Add("com_" + fileRecord.TargetName.Replace(" ", "_"));
                        }

                        if (userProfile)
                        {
                            // In a user profile, the placeholder directory gets its own key-path
                            // component. Because "dir_My_Lib.dll" starts with "dir", its Id is
                            // "com_dir_My_Lib.dll" and its value is "My Lib.dll file directory".
                            resultList.AddRange(CreateDirectoryComponent(dirCompFileElem, fileRecord.TargetName + " file directory", true, wixOutput));
                        }
                    }
                    else
                    {
                        // Every other file gets its own component named "com" followed by the file
                        // Id. That Id is reported to the caller.
                        compRefValue = "com" + fileRecord.Id;
                        resultList.Add(compRefValue);

                        dirCompFileElem = wixOutput.WxsDocument.CreateElement("Component",
                            WixFiles.WixNamespaceUri);

                        AddXmlAttribute(dirCompFileElem, "Id", compRefValue,
                            wixOutput);

                        AddXmlAttribute(dirCompFileElem, "Guid", CreateNewGuid(),
                            wixOutput);

                        // The file's Permanent, SharedLegacy and Transitive flags map directly to
                        // yes/no component attributes.
                        AddXmlAttribute(dirCompFileElem, "Permanent", fileRecord.Permanent ? "yes" : "no",
                            wixOutput);

                        AddXmlAttribute(dirCompFileElem, "SharedDllRefCount", fileRecord.SharedLegacy ? "yes" : "no",
                            wixOutput);

                        AddXmlAttribute(dirCompFileElem, "Transitive", fileRecord.Transitive ? "yes" : "no",
                            wixOutput);

                        InsertNewXmlNode(directoryElem, dirCompFileElem, wixOutput);

                        // Condition must not be null, because Trim is called on it. A
                        // whitespace-only condition produces no Condition element.
                        string strCondition = fileRecord.Condition.Trim();

                        if (!string.IsNullOrEmpty(strCondition))
                        {
                            conditionElem = wixOutput.WxsDocument.CreateElement("Condition",
                                                                                    WixFiles.WixNamespaceUri);

                            conditionElem.AppendChild(wixOutput.WxsDocument.CreateCDataSection(strCondition));

                            InsertNewXmlNode(dirCompFileElem, conditionElem, wixOutput);
                        }

                        fileRecordElem = wixOutput.WxsDocument.CreateElement("File",
                                                                                 WixFiles.WixNamespaceUri);

                        AddXmlAttribute(fileRecordElem, "Id", fileRecord.Id, wixOutput);

                        AddXmlAttribute(fileRecordElem, "Name", fileRecord.TargetName, wixOutput);
                        // DiskId is fixed at 1 for every file.
                        AddXmlAttribute(fileRecordElem, "DiskId", "1", wixOutput);
                        AddXmlAttribute(fileRecordElem, "Hidden", fileRecord.Hidden ? "yes" : "no",
                                        wixOutput);
                        AddXmlAttribute(fileRecordElem, "ReadOnly", fileRecord.ReadOnly ? "yes" : "no",
                                        wixOutput);

                        // Registration adds at most one attribute. COMSelfReg sets SelfRegCost to
                        // 0, Font sets TrueType, and other values add nothing.
                        if (fileRecord.Register == "COMSelfReg")
                        {
                            AddXmlAttribute(fileRecordElem, "SelfRegCost", "0",
                                            wixOutput);
                        }
                        else if (fileRecord.Register == "Font")
                        {
                            AddXmlAttribute(fileRecordElem, "TrueType", "yes",
                                            wixOutput);
                        }

                        AddXmlAttribute(fileRecordElem, "System", fileRecord.System ? "yes" : "no",
                                        wixOutput);
                        AddXmlAttribute(fileRecordElem, "Vital", fileRecord.Vital ? "yes" : "no",
                                        wixOutput);
                        // Only PackageAs "Loose" produces an uncompressed file. Every other value,
                        // including null, is compressed.
                        AddXmlAttribute(fileRecordElem, "Compressed", fileRecord.PackageAs == "Loose" ? "no" : "yes",
                                        wixOutput);

                        AddXmlAttribute(fileRecordElem, "Name", fileRecord.TargetName, wixOutput);

                        AddXmlAttribute(fileRecordElem, "Source", fileRecord.SourcePath, wixOutput);

                        // Files in the GAC folder become .NET assemblies and always keep the file
                        // as key path, even in a user profile.
                        if (fileRecord.FolderProperty.Equals("GAC", StringComparison.InvariantCultureIgnoreCase))
                        {
                            AddXmlAttribute(fileRecordElem, "Assembly", ".net", wixOutput);
                            AddXmlAttribute(fileRecordElem, "KeyPath", "yes",
                                            wixOutput);
                        }
                        else
                        {
                            // In a user profile, the file is not the key path, because the HKCU
                            // registry value added below takes that role.
                            AddXmlAttribute(fileRecordElem, "KeyPath", userProfile ? "no" : "yes",
                                            wixOutput);
                        }

                        InsertNewXmlNode(dirCompFileElem, fileRecordElem, wixOutput);

                        // File types are optional. A null FileTypes list skips ProgId generation.
                        if (fileRecord.FileTypes != null)
                        {
                            CreateFileTypes(dirCompFileElem, fileRecord);
                        }

                        // The registry value is named after the file's component and holds
                        // "<TargetName> file". For example, "app.exe" gives "app.exe file".
                        if (userProfile)
                        {
                            XmlElement regValueElem = wixOutput.WxsDocument.CreateElement("RegistryValue",
                                WixFiles.WixNamespaceUri);

                            AddXmlAttribute(regValueElem, "Root", "HKCU",
                                            wixOutput);
                            AddXmlAttribute(regValueElem, "Key", "Software\\[Manufacturer]\\[ProductName]\\Installer",
                                            wixOutput);
                            AddXmlAttribute(regValueElem, "Name", compRefValue,
                                            wixOutput);
                            AddXmlAttribute(regValueElem, "Type", "string",
                                            wixOutput);
                            AddXmlAttribute(regValueElem, "Value", fileRecord.TargetName + " file",
                                            wixOutput);
                            AddXmlAttribute(regValueElem, "KeyPath", "yes",
                                            wixOutput);

                            InsertNewXmlNode(dirCompFileElem,
                                             regValueElem,
                                             wixOutput);
                        }
                    }
                }
            }

            return resultList;
        }

        /// <summary>
        /// Creates component elements for project outputs.
        /// </summary>
        /// <param name="directoryElem">Reference to directory element.</param>
        /// <param name="wixOutput">The reference to the output package file.</param>
        /// <returns>Returns the identifiers of the created components.</returns>
        private List<string> CreateProjectOutputs(XmlElement directoryElem, WixFiles wixOutput)
        {
            // The variable only ever holds the most recently created output directory.
            XmlElement dirCompInnerElem = null;
            var resultList = new List<string>();

            string folderRef = directoryElem.Attributes["Id"].Value;
            // User-profile status is decided once for the whole directory and applied to each
            // project output in it.
            var userProfileSubFolder = IsUserProfileFolder(directoryElem);

            // An output qualifies if it is not excluded, is not a dependency, carries a
            // ProjectOutputGuid, and its FolderProperty matches this directory's Id
            // case-insensitively.
            foreach (FileProperties fileRecord in fileList.Values)
            {
                if (!fileRecord.Exclude)
                {
                    if (!fileRecord.IsDependency && !string.IsNullOrEmpty(fileRecord.ProjectOutputGuid))
                    {
                        if (fileRecord.FolderProperty.Equals(folderRef, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // This updates the shared fileList record, just as CreateComponents
                            // does for plain files.
                            fileRecord.IsInUserProfile = userProfileSubFolder;

                            dirCompInnerElem = wixOutput.WxsDocument.CreateElement("Directory",
                                                                                    WixFiles.WixNamespaceUri);

                            // The Directory Id joins the project reference name and output group.
                            // For example, "Core" and "Built" give "Core.Built".
                            AddXmlAttribute(dirCompInnerElem, "Id", fileRecord.ProjectReferenceName + "." + fileRecord.ProjectOutputGroupValue, wixOutput);

                            InsertNewXmlNode(directoryElem, dirCompInnerElem, wixOutput);

                            // An XML comment naming the original output is inserted into the new
                            // Directory element.
                            InsertCommentXmlNode(" The '" + fileRecord.ProjectOutputNameOriginal + "' project output. ", dirCompInnerElem, wsxContent);

                            if (userProfileSubFolder)
                            {
                                // In a user profile, CreateDirectoryComponent builds the key-path
                                // component. "Core.Built" does not start with "dir", so its Id
                                // becomes "com_dirCore.Built".
                                resultList.AddRange(CreateDirectoryComponent(dirCompInnerElem, fileRecord.ProjectOutputNameOriginal + " project output directory", true, wixOutput));
                            }
                        }
                    }
                }
            }

            // Only Ids from CreateDirectoryComponent are returned, so outside a user profile the
            // list is always empty.
            return resultList;
        }
    }
}
