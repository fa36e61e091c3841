/*
 * Builds a WiX source document from the setup project XML in xmlContent, appending elements under
 * the package element that ParseCommonProperties supplies. ParseFileSystem calls the other Parse*
 * helpers in a fixed order and turns each list they fill into WiX elements: searches, properties,
 * launch conditions, icons, binaries, custom actions, the TARGETDIR tree, component groups,
 * registry components, a feature, upgrade rules and install sequences. Steps share FileProperties
 * objects, so project data, shared file ids, owner links, icon ids and binary elements set early
 * are read later, and the order of steps matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using EnvDTE;

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
       

        /// <summary>
        /// Writes everything into wsxContent and into fields such as targetDirElement,
        /// hasWebFolders and supportManagedCustomActions, and returns nothing. If xmlContent is
        /// null, has no child nodes, or ParseCommonProperties returns false, nothing at all is
        /// written.
        /// </summary>
        void ParseFileSystem()
        {
            // Later holds the comment node created with the TARGETDIR directory. That node is the
            // reference point for inserting web properties, the fallback helper binary, folder
            // custom actions and, for one project type, merge modules.
            XmlNode node = null;
            if (xmlContent != null && xmlContent.HasChildNodes)
            {
                System.Xml.XmlElement packageElement = null;
                // ParseCommonProperties sets packageElement through the ref argument. Every
                // element created below is attached either to it or to one of its descendants.
                if (ParseCommonProperties(ref packageElement))
                {
                    OutputWindowHelper.WriteLine("Parsing configurations...");
                    ParseConfigurations();

                    OutputWindowHelper.WriteLine("Parsing project outputs...");
                    ParseProjectOutputs();

                    // mergeRefList is passed to ParseMergeModules and then read to emit MergeRef
                    // elements. componentRefList is passed to ParseDirectories and then read to
                    // fill FileSystemGroup.
                    List<string> mergeRefList = new List<string>();
                    List<string> componentRefList = new List<string>();
                    // The list is keyed by ProjectReferenceName. Project outputs that share a name
                    // collapse to the last one stored, and the ComponentGroupRef elements built
                    // later come out in sorted key order.
                    SortedList<string, FileProperties> projectList = new SortedList<string, FileProperties>();
                    // Maps each icon Id to its SourceFile path. File type icons, ParseShortcuts
                    // and the product icon all add to this one table, so each distinct Id produces
                    // exactly one Icon element.
                    SortedList<string, string> iconList = new SortedList<string, string>();
                    // A scratch string that is reused for the project info text, for normalized
                    // hierarchy keys and for braced folder type GUIDs.
                    string objectValue;

                    // Locators, Add/Remove Programs properties and launch conditions are written
                    // only when projectType is not this GUID. The same comparison appears
                    // throughout the method and switches where components, references and
                    // sequences are placed.
                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                    {
                        OutputWindowHelper.WriteLine("Parsing locators...");
                        // Each locator becomes a Property, and prop.Type chooses the search
                        // element placed inside it. The Type comparisons ignore case. A type that
                        // matches none of the three GUIDs leaves the Property with no search
                        // child.
                        ParseLocators();
                        if (locatorList.Count > 0)
                        {
                            XmlElement locatorPropertyElement;
                            XmlElement fileSearchElement;
                            XmlElement searchElement;
                            foreach (LocatorProperties prop in locatorList)
                            {
                                locatorPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(locatorPropertyElement, "Id", prop.Property, wsxContent);
                                InsertNewXmlNode(packageElement, locatorPropertyElement, wsxContent);
                                if (prop.Type.Equals("{B8A5E33E-1082-4FE2-AC2E-1197791E9409}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    InsertCommentXmlNode(" The '" + prop.Name + "' Windows Installer Search. ", locatorPropertyElement, wsxContent);
                                    searchElement = wsxContent.WxsDocument.CreateElement("ComponentSearch", WixFiles.WixNamespaceUri);
                                    // Each search Id is a fresh GUID with every dash replaced by
                                    // an underscore and a leading underscore added, which makes it
                                    // usable as an identifier. The value is different on every
                                    // conversion run.
                                    AddXmlAttribute(searchElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                                    AddXmlAttribute(searchElement, "Guid", prop.ComponentId, wsxContent);
                                    InsertNewXmlNode(locatorPropertyElement, searchElement, wsxContent);
                                }
                                else if (prop.Type.Equals("{CF66B7F7-B7DA-4B08-A67A-233430638C9C}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    InsertCommentXmlNode(" The '" + prop.Name + "' Registry Search. ", locatorPropertyElement, wsxContent);
                                    searchElement = wsxContent.WxsDocument.CreateElement("RegistrySearch", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(searchElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                                    AddXmlAttribute(searchElement, "Root", prop.Root, wsxContent);
                                    AddXmlAttribute(searchElement, "Key", prop.RegKey, wsxContent);
                                    AddXmlAttribute(searchElement, "Name", prop.Value, wsxContent);
                                    // With Type set to raw, the property receives the registry
                                    // data as Windows Installer reads it, rather than a resolved
                                    // file or directory path.
                                    AddXmlAttribute(searchElement, "Type", "raw", wsxContent);
                                    InsertNewXmlNode(locatorPropertyElement, searchElement, wsxContent);
                                }
                                else if (prop.Type.Equals("{39E1837C-0DB9-45A2-89C8-438377A77565}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    InsertCommentXmlNode(" The '" + prop.Name + "' File Search. ", locatorPropertyElement, wsxContent);
                                    // A file search is written as a DirectorySearch over
                                    // prop.Folder, down to prop.Depth levels, with a FileSearch
                                    // nested inside. The property therefore receives the path of
                                    // the file that is found.
                                    searchElement = wsxContent.WxsDocument.CreateElement("DirectorySearch", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(searchElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                                    AddXmlAttribute(searchElement, "Depth", prop.Depth, wsxContent);
                                    AddXmlAttribute(searchElement, "Path", prop.Folder, wsxContent);
                                    InsertNewXmlNode(locatorPropertyElement, searchElement, wsxContent);
                                    fileSearchElement = wsxContent.WxsDocument.CreateElement("FileSearch", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(fileSearchElement, "Name", prop.FileName, wsxContent);
                                    // Each of the seven optional file criteria is written only
                                    // when it has text. A null or empty value produces no
                                    // attribute, and WiX applies its own default for that
                                    // criterion.
                                    if (!string.IsNullOrEmpty(prop.MinVersion))
                                    {
                                        AddXmlAttribute(fileSearchElement, "MinVersion", prop.MinVersion, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MaxVersion))
                                    {
                                        AddXmlAttribute(fileSearchElement, "MaxVersion", prop.MaxVersion, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MinSize))
                                    {
                                        AddXmlAttribute(fileSearchElement, "MinSize", prop.MinSize, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MaxSize))
                                    {
                                        AddXmlAttribute(fileSearchElement, "MaxSize", prop.MaxSize, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MinDate))
                                    {
                                        AddXmlAttribute(fileSearchElement, "MinDate", prop.MinDate, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MaxDate))
                                    {
                                        AddXmlAttribute(fileSearchElement, "MaxDate", prop.MaxDate, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.Languages))
                                    {
                                        AddXmlAttribute(fileSearchElement, "Languages", prop.Languages, wsxContent);
                                    }
                                    InsertNewXmlNode(searchElement, fileSearchElement, wsxContent);
                                }
                            }
                        }

                        // Each of the five Add/Remove Programs properties is written only when its
                        // field is non-empty. A null or empty field leaves that property out of
                        // the package.
                        if (!string.IsNullOrEmpty(arpComments))
                        {
                            XmlElement arpPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(arpPropertyElement, "Id", "ARPCOMMENTS", wsxContent);
                            AddXmlAttribute(arpPropertyElement, "Value", arpComments, wsxContent);
                            InsertNewXmlNode(packageElement, arpPropertyElement, wsxContent);
                        }
                        if (!string.IsNullOrEmpty(arpContact))
                        {
                            XmlElement arpPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(arpPropertyElement, "Id", "ARPCONTACT", wsxContent);
                            AddXmlAttribute(arpPropertyElement, "Value", arpContact, wsxContent);
                            InsertNewXmlNode(packageElement, arpPropertyElement, wsxContent);
                        }
                        if (!string.IsNullOrEmpty(arpHelpLink))
                        {
                            XmlElement arpPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(arpPropertyElement, "Id", "ARPHELPLINK", wsxContent);
                            AddXmlAttribute(arpPropertyElement, "Value", arpHelpLink, wsxContent);
                            InsertNewXmlNode(packageElement, arpPropertyElement, wsxContent);
                        }
                        if (!string.IsNullOrEmpty(arpUrlInfoAbout))
                        {
                            XmlElement arpPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(arpPropertyElement, "Id", "ARPURLINFOABOUT", wsxContent);
                            AddXmlAttribute(arpPropertyElement, "Value", arpUrlInfoAbout, wsxContent);
                            InsertNewXmlNode(packageElement, arpPropertyElement, wsxContent);
                        }
                        if (!string.IsNullOrEmpty(arpHelpTelephone))
                        {
                            XmlElement arpPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(arpPropertyElement, "Id", "ARPHELPTELEPHONE", wsxContent);
                            AddXmlAttribute(arpPropertyElement, "Value", arpHelpTelephone, wsxContent);
                            InsertNewXmlNode(packageElement, arpPropertyElement, wsxContent);
                        }

                        OutputWindowHelper.WriteLine("Parsing launch conditions...");
                        // ParseLaunchConditions fills launchConditionList. Each entry produces at
                        // most one PropertyRef and at most one Condition under packageElement.
                        ParseLaunchConditions();
                        if (launchConditionList.Count > 0)
                        {
                            string condition;
                            XmlElement condElement;
                            XmlElement propElement;
                            foreach (LaunchConditionProperties prop in launchConditionList)
                            {
                                // Both element references are reset for every entry. Without this,
                                // the comment below could attach to the previous condition's
                                // elements.
                                propElement = null;
                                condElement = null;
                                condition = prop.Condition;
                                // A non-empty ShortFrameworkVersion turns the entry into a .NET
                                // Framework check. A PropertyRef pulls in the matching detection
                                // property, and the entry's own Condition text is replaced with
                                // "Installed OR" that property, so the check passes during
                                // maintenance of an installed product.
                                if (!string.IsNullOrEmpty(prop.ShortFrameworkVersion))
                                {
                                     propElement = wsxContent.WxsDocument.CreateElement("PropertyRef", WixFiles.WixNamespaceUri);
                                    // How versions map: v3.0 gives NETFRAMEWORK30. For v3.5 and
                                    // v4.0, a FrameworkProfile of Client (in any case) picks the
                                    // client property, and any other profile picks the full one.
                                    // Any other string, for example v2.0 or v4.5, falls through to
                                    // NETFRAMEWORK20.
                                    switch(prop.ShortFrameworkVersion)
                                    {
                                        case "v3.0":
                                            AddXmlAttribute(propElement, "Id", "NETFRAMEWORK30", wsxContent);
                                            condition = "Installed OR NETFRAMEWORK30";
                                            break;

                                        case "v3.5":
                                            if (prop.FrameworkProfile.Equals("Client", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                AddXmlAttribute(propElement, "Id", "NETFRAMEWORK35_CLIENT", wsxContent);
                                                condition = "Installed OR NETFRAMEWORK35_CLIENT";
                                            }
                                            else
                                            {
                                                AddXmlAttribute(propElement, "Id", "NETFRAMEWORK35", wsxContent);
                                                condition = "Installed OR NETFRAMEWORK35";
                                            }
                                            break;

                                        case "v4.0":
                                            if (prop.FrameworkProfile.Equals("Client", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                AddXmlAttribute(propElement, "Id", "NETFRAMEWORK40CLIENT", wsxContent);
                                                condition = "Installed OR NETFRAMEWORK40CLIENT";
                                            }
                                            else
                                            {
                                                AddXmlAttribute(propElement, "Id", "NETFRAMEWORK40FULL", wsxContent);
                                                condition = "Installed OR NETFRAMEWORK40FULL";
                                            }
                                            break;

                                        default:
                                            AddXmlAttribute(propElement, "Id", "NETFRAMEWORK20", wsxContent);
                                            condition = "Installed OR NETFRAMEWORK20";
                                            break;
                                    }
                                    InsertNewXmlNode(packageElement, propElement, wsxContent);
                                }
                                // A Condition is written whenever there is condition text, either
                                // the rewritten framework test or the entry's own Condition. The
                                // text goes into a CDATA section, so characters such as < and &
                                // need no escaping.
                                if (!string.IsNullOrEmpty(condition))
                                {
                                    condElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(condElement, "Message", prop.Message, wsxContent);
                                    condElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(condition));
                                    InsertNewXmlNode(packageElement, condElement, wsxContent);
                                }
                                // The descriptive comment goes with the PropertyRef when there is
                                // one, otherwise with the Condition. An entry with neither a
                                // framework version nor a condition produces no output at all.
                                if (propElement != null)
                                {
                                    InsertCommentXmlNode(" The '" + prop.Name + "' launch condition. ", propElement, wsxContent);
                                }
                                else if (condElement != null)
                                {
                                    InsertCommentXmlNode(" The '" + prop.Name + "' launch condition. ", condElement, wsxContent);
                                }
                            }
                        }
                    }

                    OutputWindowHelper.WriteLine("Parsing file system...");
                    // ParseFiles fills fileList. If the list comes back empty, everything from
                    // file types through the Icon elements is skipped, and the method continues
                    // with the remaining steps.
                    this.ParseFiles();

                    if (fileList.Count > 0)
                    {
                        OutputWindowHelper.WriteLine("Parsing file types...");
                        // ParseFileTypes must run before the hierarchy pass below, because that
                        // pass reads each file's FileTypes list to collect icons.
                        ParseFileTypes();

                        OutputWindowHelper.WriteLine("Resolving project references...");
                        FileProperties fileProp;
                        string pob;
                        // This first pass over fileList resolves each project output to a name and
                        // paths. It also gives a SharedFileId to Binaries outputs and to files
                        // registered as COM or COMRelativePath. The custom action loops later use
                        // those ids to choose file and component keys.
                        foreach (FileProperties prop in fileList.Values)
                        {
                            if (!string.IsNullOrEmpty(prop.ProjectOutputGuid))
                            {
                                OutputWindowHelper.WriteLine(string.Format("Processing the project output with the Id={0} and OutputGroupName={1}...", prop.ProjectOutputGuid, prop.ProjectOutputGroupValue.ToString()));
                                if (prop.ProjectOutputGroupValue == WiXProjectOutputGroups.Binaries)
                                {
                                    // A Binaries output gets a shared file Id in the same
                                    // underscore form. The custom action loop later uses this Id
                                    // instead of the file's own Id, unless the file was embedded
                                    // as a Binary.
                                    prop.SharedFileId = "_" + CreateNewGuid().Replace("-", "_");
                                }

                                // GetProjectInfo returns semicolon-separated fields: the project
                                // name, a project path, the output path, a fourth field not read
                                // here, and an optional fifth field equal to "web". With fewer
                                // than three fields, none of the project data is assigned.
                                objectValue = GetProjectInfo(prop);
                                if (!string.IsNullOrEmpty(objectValue))
                                {
                                    string[] projectParams = objectValue.Split(new char[] {';'});
                                    if (projectParams.Length >= 3)
                                    {
                                        prop.ProjectOutputNameOriginal = projectParams[0];
                                        OutputWindowHelper.Write(string.Format("The project name is '{0}'.", prop.ProjectOutputNameOriginal));                           
                                        // NormalizeProjectOutputName also fills
                                        // ProjectVariableName and ProjectReferenceTag through ref.
                                        // ProjectVariableName is later used to build the
                                        // $(var.<name>.TargetPath) source for excluded custom
                                        // action binaries.
                                        prop.ProjectReferenceName = NormalizeProjectOutputName(projectParams[0], prop.ProjectOutputGuid, prop.Folder, prop.ProjectOutputGroupValue, ref prop.ProjectVariableName, ref prop.ProjectReferenceTag);
                                        prop.ProjectOutputPath = projectParams[1];
                                        // A relative output path is made absolute against
                                        // projectParams[1] and then split into directory and file.
                                        // Example: C:\Src\Lib with bin\Debug\Lib.dll gives the
                                        // target dir C:\Src\Lib\bin\Debug. If GetRelativeDirectory
                                        // returns ..\Lib\bin\Debug\, its trailing backslash is
                                        // dropped, and ProjectOutputTargetFile becomes
                                        // ..\Lib\bin\Debug\Lib.dll.
                                        pob = projectParams[2].Trim();
                                        if (!string.IsNullOrEmpty(pob))
                                        {
                                            if (!Path.IsPathRooted(pob))
                                            {
                                                pob = Path.GetFullPath(Path.Combine(prop.ProjectOutputPath, pob));
                                            }
                                            prop.ProjectOutputTargetDir = Path.GetDirectoryName(pob);
                                            string relDir = GetRelativeDirectory(WiXProjectDirectory, prop.ProjectOutputTargetDir);
                                            if (relDir.EndsWith("\\"))
                                            {
                                                relDir = relDir.Substring(0, relDir.Length - 1);
                                            }
                                            prop.ProjectOutputTargetFile = Path.Combine(relDir, Path.GetFileName(pob));
                                        }
                                        else
                                        {
                                            // When there is no output path, only a warning is
                                            // raised. The warning names the project if a reference
                                            // name exists and gives its GUID otherwise.
                                            if (!string.IsNullOrEmpty(prop.ProjectReferenceName))
                                            {
                                                DTEHelperObject.ReportWarning("Could not find the project path. Project name: " + prop.ProjectOutputNameOriginal + ".");
                                            }
                                            else
                                            {
                                                DTEHelperObject.ReportWarning("Could not find the project path. Project GUID: " + prop.ProjectOutputGuid + ".");
                                            }
                                        }

                                        // For the Binaries output of a web project, the files are
                                        // moved into a bin subfolder. The first Folders child of
                                        // the target folder is searched for a child whose Name
                                        // attribute is bin (ignoring case). That child's element
                                        // name, normalized, becomes Folder, and its Property
                                        // attribute, if present, becomes FolderProperty.
                                        if (projectParams.Length > 4 && projectParams[4] == "web" && prop.ProjectOutputGroupValue == WiXProjectOutputGroups.Binaries)
                                        {
                                            XmlElement folderElement = FindFolderById(prop.Folder);
                                            if (folderElement != null && folderElement.HasChildNodes)
                                            {
                                                foreach (XmlNode childNode in folderElement.ChildNodes)
                                                {
                                                    if (childNode.Name.Equals("Folders", StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        foreach (XmlNode subChildNode in childNode.ChildNodes)
                                                        {
                                                            XmlAttribute attr = subChildNode.Attributes["Name"];
                                                            if (attr != null && attr.Value.Equals("bin", StringComparison.InvariantCultureIgnoreCase))
                                                            {
                                                                prop.Folder = NormalizeId(subChildNode.Name);
                                                                attr = subChildNode.Attributes["Property"];
                                                                if (attr != null)
                                                                {
                                                                    prop.FolderProperty = NormalizeId(attr.Value);                                                                
                                                                }
                                                                break;
                                                            }
                                                        }
                                                        // Only the first Folders child is examined, whether
                                                        // or not a bin folder was found in it.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    OutputWindowHelper.WriteLine("Success.");
                                }
                                else
                                {
                                    // An empty result from GetProjectInfo only raises a warning.
                                    // The file stays in fileList with its project fields unset.
                                    DTEHelperObject.ReportWarning("Could not find the project reference. Project GUID: " + prop.ProjectOutputGuid + ".");
                                }

                                // Excluded outputs and outputs with no reference name get no
                                // ComponentGroupRef. If an output is seen twice under the same
                                // name, the later one replaces the earlier entry.
                                if (!string.IsNullOrEmpty(prop.ProjectReferenceName) && !prop.Exclude)
                                {
                                    projectList[prop.ProjectReferenceName] = prop;
                                }
                            }
                            else if (prop.Register == "COM" || prop.Register == "COMRelativePath")
                            {
                                // A plain file registered for COM also gets a shared file Id. The
                                // custom action loop pairs this Id with a com prefix to form the
                                // component key.
                                prop.SharedFileId = "_" + CreateNewGuid().Replace("-", "_");
                            }
                        }

                        OutputWindowHelper.WriteLine("Searching for dependent files...");
                        // The Hierarchy element lists MsmKey and OwnerKey pairs. Without it, owner
                        // linking, file type icons and dependency resolution are all skipped.
                        XmlElement hierarchyElement = xmlContent.DocumentElement["Hierarchy"];
                        if (hierarchyElement != null)
                        {
                            foreach (FileProperties prop in fileList.Values)
                            {
                                // For each dependency file, the Hierarchy entries are scanned in
                                // order for one whose normalized MsmKey equals the file Id,
                                // ignoring case. The scan is repeated for every dependency, so the
                                // cost grows with the number of dependencies times the number of
                                // entries.
                                if (prop.IsDependency)
                                {
                                    for (int i = 0; i < hierarchyElement.ChildNodes.Count; i++)
                                    {
                                        objectValue = NormalizeId(GetXmlAttributeValue((XmlElement)hierarchyElement.ChildNodes[i], "MsmKey"));
                                        if (prop.Id.Equals(objectValue, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            pob = NormalizeId(GetXmlAttributeValue((XmlElement)hierarchyElement.ChildNodes[i], "OwnerKey"));
                                            // An OwnerKey that normalizes to _UNDEFINED means the
                                            // entry has no owner, and the scan moves on to later
                                            // entries. An owner that is not in fileList raises a
                                            // warning, and the scan also continues.
                                            if (!pob.Equals("_UNDEFINED", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                if (fileList.ContainsKey(pob))
                                                {
                                                    fileProp = fileList[pob];
                                                    if (fileProp == null) continue;
                                                    // The link is stored in both directions: the
                                                    // dependency points to its owner, and the owner
                                                    // collects its dependencies in a list created on
                                                    // first use. The break keeps only the first matching
                                                    // owner.
                                                    prop.Owner = fileProp;
                                                    if (fileProp.Dependencies == null)
                                                    {
                                                        fileProp.Dependencies = new List<FileProperties>();
                                                    }
                                                    fileProp.Dependencies.Add(prop);
                                                    break;
                                                }
                                                else
                                                {
                                                    DTEHelperObject.ReportWarning("Could not find the owner of the '" + prop.TargetName + "' dependent file.");
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (prop.FileTypes != null && prop.FileTypes.Count > 0)
                                {
                                    // For a file with associated file types, icon entries are
                                    // collected into iconList. Each icon file is looked up by
                                    // IconFileId in fileList, and file types whose icon file is
                                    // not found are skipped without a message.
                                    OutputWindowHelper.WriteLine(string.Format("Populating the list of icons for file types associated with the '{0}' file...", prop.TargetName));
                                    int iconIndex;
                                    string iconSourceFile;
                                    FileProperties iconFile;
                                    foreach (FileTypeProperties fileTypeItem in prop.FileTypes)
                                    {
                                        if (!string.IsNullOrEmpty(fileTypeItem.IconFileId) && fileList.ContainsKey(fileTypeItem.IconFileId))
                                        {
                                            iconFile = fileList[fileTypeItem.IconFileId];
                                            if (!string.IsNullOrEmpty(iconFile.SourcePath))
                                            {
                                                // An IconIndex that is missing or not a number
                                                // parses to 0. That takes the else branch, which
                                                // uses the icon file directly.
                                                int.TryParse(fileTypeItem.IconIndex, out iconIndex);
                                                if (iconIndex > 0)
                                                {
                                                    // A positive index means one icon inside the file is
                                                    // needed. The Id keeps the icon file's Id from its
                                                    // last underscore onward and appends the index:
                                                    // _Lib_12 with index 3 gives _123. The icon is
                                                    // expected at Resources\<name>.<index>.ico, for
                                                    // example Resources\Lib.3.ico for a SourcePath of
                                                    // Lib.dll.
                                                    fileTypeItem.IconId = iconFile.Id.Substring(iconFile.Id.LastIndexOf('_')) + iconIndex.ToString();
                                                    // The ContainsKey check lets several file types
                                                    // share one Icon entry. It also means each index is
                                                    // recorded on the icon file only once per Id.
                                                    if (!iconList.ContainsKey(fileTypeItem.IconId))
                                                    {
                                                        iconSourceFile = Path.GetFileNameWithoutExtension(iconFile.SourcePath) + "." + iconIndex.ToString() + ".ico";
                                                        iconList[fileTypeItem.IconId] = Path.Combine("Resources", iconSourceFile);
                                                        // The extractor is created once per icon file, on
                                                        // its first index. Its source is
                                                        // ProjectOutputTargetFile for project outputs and
                                                        // SourcePath otherwise, resolved against
                                                        // WiXProjectDirectory when relative. If creation
                                                        // fails, an error is reported and IconResources
                                                        // stays unset, but IconResIds is still created and
                                                        // the index is still added.
                                                        if (iconFile.IconResIds == null)
                                                        {
                                                            iconFile.IconResIds = new List<int>();
                                                            string srcFile;
                                                            if (!string.IsNullOrEmpty(iconFile.ProjectOutputGuid))
                                                            {
                                                                srcFile = iconFile.ProjectOutputTargetFile;
                                                            }
                                                            else
                                                            {
                                                                srcFile = iconFile.SourcePath;
                                                            }
                                                            if (!Path.IsPathRooted(srcFile))
                                                            {
                                                                srcFile = Path.GetFullPath(Path.Combine(WiXProjectDirectory, srcFile));
                                                            }
                                                            try
                                                            {
                                                                iconFile.IconResources = new IconExtractor(srcFile);
                                                            }
                                                            catch (Exception ex)
                                                            {                           
                                                                DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore("IconExtractor error.", ex));
                                                            }
                                                        }
                                                        // Each new Id adds its index to the icon file's
                                                        // IconResIds. For example, one file used with
                                                        // indexes 1 and 3 records both.
                                                        iconFile.IconResIds.Add(iconIndex);
                                                    }
                                                }
                                                else
                                                {
                                                    // With index 0, the icon file itself is the icon
                                                    // source, and the Id is just the tail from the last
                                                    // underscore, for example _12 for _Lib_12.
                                                    fileTypeItem.IconId = iconFile.Id.Substring(iconFile.Id.LastIndexOf('_'));
                                                    if (!iconList.ContainsKey(fileTypeItem.IconId))
                                                    {
                                                        iconList[fileTypeItem.IconId] = iconFile.SourcePath;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // An icon file with no source path is reported, and
                                                // no Icon entry is created for it.
                                                DTEHelperObject.ReportWarning("Could not find the source path of the '" + iconFile.TargetName + "' file.");
                                            }
                                        }
                                    }
                                    OutputWindowHelper.WriteLine("Success.");
                                }
                            }

                            OutputWindowHelper.WriteLine("Resolving dependencies...");
                            // This second pass runs after all owner links exist. A dependency with
                            // no owner that is not excluded is resolved on its own, and each owner
                            // has its collected dependency list resolved.
                            foreach (FileProperties prop in fileList.Values)
                            {
                                if (prop.IsDependency)
                                {
                                    if (prop.Owner == null && !prop.Exclude)
                                    {
                                        ResolveDependentFile(prop);
                                    }
                                }
                                else if (prop.Dependencies != null)
                                {
                                    ResolveDependencies(prop.Dependencies);
                                }
                            }
                            OutputWindowHelper.WriteLine("All dependencies have been processed.");
                        }

                        OutputWindowHelper.WriteLine("Parsing shortcuts...");
                        // ParseShortcuts runs after the file type icons and receives iconList.
                        // Shortcut icons therefore join the same Id-to-source table and are
                        // deduplicated together with file type icons.
                        ParseShortcuts(iconList);

                        // The product icon is used only when arpProductIcon names a file in
                        // fileList that has a SourcePath. Its Id and Resources path follow the
                        // same rules as file type icons, with arpIconIndex as the index.
                        if (!string.IsNullOrEmpty(arpProductIcon) && fileList.ContainsKey(arpProductIcon))
                        {
                            FileProperties prop = fileList[arpProductIcon];
                            if (!string.IsNullOrEmpty(prop.SourcePath))
                            {
                                int iconIndex = 0;
                                string iconSourceFile;                               
                                string productIconId = string.Empty;

                                // A missing or non-numeric arpIconIndex parses to 0, in which case
                                // the file itself is used as the icon.
                                int.TryParse(arpIconIndex, out iconIndex);
                                if (iconIndex > 0)
                                {
                                    productIconId = prop.Id.Substring(prop.Id.LastIndexOf('_')) + iconIndex.ToString();
                                   if (!iconList.ContainsKey(productIconId))
                                    {
                                        iconSourceFile = Path.GetFileNameWithoutExtension(prop.SourcePath) + "." + iconIndex.ToString() + ".ico";
                                        iconList[productIconId] = Path.Combine("Resources", iconSourceFile);
                                        if (prop.IconResIds == null)
                                        {
                                            prop.IconResIds = new List<int>();
                                            string srcFile;
                                            if (!string.IsNullOrEmpty(prop.ProjectOutputGuid))
                                            {
                                                srcFile = prop.ProjectOutputTargetFile;
                                            }
                                            else
                                            {
                                                srcFile = prop.SourcePath;
                                            }
                                            if (!Path.IsPathRooted(srcFile))
                                            {
                                                srcFile = Path.GetFullPath(Path.Combine(WiXProjectDirectory, srcFile));
                                            }
                                            try
                                            {
                                                prop.IconResources = new IconExtractor(srcFile);
                                            }
                                            catch (Exception ex)
                                            {                                    
                                                DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore("IconExtractor error.", ex));
                                            }
                                        }
                                        prop.IconResIds.Add(iconIndex);
                                    }
                                }
                                else
                                {
                                    productIconId = prop.Id.Substring(prop.Id.LastIndexOf('_'));
                                    if (!iconList.ContainsKey(productIconId))
                                    {
                                        iconList[productIconId] = prop.SourcePath;
                                    }
                                }
                                // The ARPPRODUCTICON property stores the icon Id as element text
                                // rather than in a Value attribute.
                                if (!string.IsNullOrEmpty(productIconId))
                                {
                                    XmlElement piElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(piElement, "Id", "ARPPRODUCTICON", wsxContent);
                                    piElement.AppendChild(wsxContent.WxsDocument.CreateTextNode(productIconId));
                                    InsertNewXmlNode(packageElement, piElement, wsxContent);
                                }
                            }
                        }

                        // Writes one Icon element per collected Id, in the sorted key order of
                        // iconList.
                        if (iconList.Count > 0)
                        {
                            XmlElement iconElement;
                            foreach (string key in iconList.Keys)
                            {
                                iconElement = wsxContent.WxsDocument.CreateElement("Icon", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(iconElement, "Id", key, wsxContent);
                                AddXmlAttribute(iconElement, "SourceFile", iconList[key], wsxContent);
                                InsertNewXmlNode(packageElement, iconElement, wsxContent);
                            }
                        }
                    }
                    // When newer-version detection is on, a PreventDowngrading action carrying the
                    // error text is declared here. The UpgradeVersion that sets NEWPRODUCTFOUND is
                    // written near the end of the method.
                    if (this.detectNewerInstalledVersion)
                    {
                        XmlElement customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(customActionElement, "Id", "PreventDowngrading", wsxContent);
                        AddXmlAttribute(customActionElement, "Error", "Newer version already installed.", wsxContent);
                        InsertNewXmlNode(packageElement, customActionElement, wsxContent);
                    }
                    // Web projects get the helper DLL binary and five custom actions that call its
                    // entry points. One DLL file is used for the x86 targetPlatform and the other
                    // for every other value. The ADXDPCADLL binary is declared exactly once per
                    // run: here for web projects, with the first installer-class action for other
                    // projects, or after the directory tree otherwise.
                    if (this.isWebType)
                    {
                        string resourcesBinaryDir = Path.Combine("Resources", "Binary");
                        XmlElement binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(binElement, "Id", "ADXDPCADLL", wsxContent);
                        if (this.targetPlatform == "x86")
                        {
                            AddXmlAttribute(binElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca.dll"), wsxContent);
                        }
                        else
                        {
                            AddXmlAttribute(binElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca64.dll"), wsxContent);
                        }
                        InsertNewXmlNode(packageElement, binElement, wsxContent);
                        InsertCommentXmlNode(" The web site custom actions. ", binElement, wsxContent);

                        XmlElement customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(customActionElement, "Id", "WEBCA_GatherWebSites", wsxContent);
                        AddXmlAttribute(customActionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(customActionElement, "DllEntry", "GatherWebSites", wsxContent);
                        InsertNewXmlNode(packageElement, customActionElement, wsxContent);

                        customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(customActionElement, "Id", "WEBCA_GatherAppPools", wsxContent);
                        AddXmlAttribute(customActionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(customActionElement, "DllEntry", "GatherAppPools", wsxContent);
                        InsertNewXmlNode(packageElement, customActionElement, wsxContent);

                        customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(customActionElement, "Id", "WEBCA_CreateURLs", wsxContent);
                        AddXmlAttribute(customActionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(customActionElement, "DllEntry", "CreateURLs", wsxContent);
                        InsertNewXmlNode(packageElement, customActionElement, wsxContent);

                        customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(customActionElement, "Id", "WEBCA_SetTARGETSITE", wsxContent);
                        AddXmlAttribute(customActionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(customActionElement, "DllEntry", "SetTARGETSITE", wsxContent);
                        AddXmlAttribute(customActionElement, "Execute", "firstSequence", wsxContent);
                        InsertNewXmlNode(packageElement, customActionElement, wsxContent);

                        customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(customActionElement, "Id", "WEBCA_SetTARGETAPPPOOL", wsxContent);
                        AddXmlAttribute(customActionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(customActionElement, "DllEntry", "SetTARGETAPPPOOL", wsxContent);
                        AddXmlAttribute(customActionElement, "Execute", "firstSequence", wsxContent);
                        InsertNewXmlNode(packageElement, customActionElement, wsxContent);

                        // The two setter actions are also added to folderCustomActionList with a
                        // Sequence and a Condition, such as sequence 752 with TARGETSITE empty.
                        // AlreadyAdded stops the folder action loop from writing a second
                        // CustomAction with the same Id.
                        FolderCustomActionProperties prop = new FolderCustomActionProperties();
                        prop.Id = "WEBCA_SetTARGETSITE";
                        prop.BinaryKey = "ADXDPCADLL";
                        prop.DllEntry = "SetTARGETSITE";
                        prop.Execute = "firstSequence";
                        prop.Sequence = "752";
                        prop.Condition = "TARGETSITE=\"\"";
                        prop.AlreadyAdded = true;
                        this.folderCustomActionList.Add(prop);
                        
                        prop = new FolderCustomActionProperties();
                        prop.Id = "WEBCA_SetTARGETAPPPOOL";
                        prop.BinaryKey = "ADXDPCADLL";
                        prop.DllEntry = "SetTARGETAPPPOOL";
                        prop.Execute = "firstSequence";
                        prop.Sequence = "757";
                        prop.Condition = "NOT Installed AND TARGETAPPPOOL=\"\"";
                        prop.AlreadyAdded = true;
                        this.folderCustomActionList.Add(prop);

                    }
                    OutputWindowHelper.WriteLine("Parsing custom actions...");                  
                    // ParseCustomActions fills customActionList. The first loop sets up binaries.
                    // The second loop writes CustomAction elements and reads
                    // fileProp.BinaryElement, so it must run after the first. Actions whose Object
                    // is not a key of fileList are skipped in both loops.
                    ParseCustomActions();
                    if (customActionList.Count > 0)
                    {
                        FileProperties fileProp;
                        string id, componentKey, commandText, resourcesBinaryDir;
                        foreach (CustomActionProperties prop in customActionList.Values)
                        {
                            if (fileList.ContainsKey(prop.Object))
                            {
                                fileProp = fileList[prop.Object];
                                if (prop.InstallerClass)
                                {
                                    // The first installer-class action turns on managed support,
                                    // once only. It declares the InstallUtil and InstallUtilConfig
                                    // binaries, the helper DLL unless web setup already declared
                                    // it, and CA_CreateConfig. When the host's major version is 10
                                    // or more, managedRuntimeVersion is set to v4.0.
                                    if (!this.supportManagedCustomActions)
                                    {
                                        this.supportManagedCustomActions = true;

                                        resourcesBinaryDir = Path.Combine("Resources", "Binary");
                                        if (this._dteMajorVersion >= 10)
                                        {
                                            managedRuntimeVersion = "v4.0";
                                        }
                                        XmlElement binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(binElement, "Id", "InstallUtil", wsxContent);
                                        AddXmlAttribute(binElement, "SourceFile", Path.Combine(resourcesBinaryDir, "InstallUtil"), wsxContent);
                                        InsertNewXmlNode(packageElement, binElement, wsxContent);
                                        InsertCommentXmlNode(" The support for managed custom actions. ", binElement, wsxContent);

                                        binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(binElement, "Id", "InstallUtilConfig", wsxContent);
                                        AddXmlAttribute(binElement, "SourceFile", Path.Combine(resourcesBinaryDir, "InstallUtilConfig"), wsxContent);
                                        InsertNewXmlNode(packageElement, binElement, wsxContent);

                                        if (!this.isWebType)
                                        {
                                            binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(binElement, "Id", "ADXDPCADLL", wsxContent);
                                            if (this.targetPlatform == "x86")
                                            {
                                                AddXmlAttribute(binElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca.dll"), wsxContent);
                                            }
                                            else
                                            {
                                                AddXmlAttribute(binElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca64.dll"), wsxContent);
                                            }
                                            InsertNewXmlNode(packageElement, binElement, wsxContent);
                                        }

                                        XmlElement customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(customActionElement, "Id", "CA_CreateConfig", wsxContent);
                                        AddXmlAttribute(customActionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                                        AddXmlAttribute(customActionElement, "DllEntry", "GetConfig", wsxContent);
                                        InsertNewXmlNode(packageElement, customActionElement, wsxContent);
                                    }
                                }
                                else if (fileProp.Exclude && fileProp.BinaryElement == null)
                                {
                                    // An excluded file used by a non-installer-class action is
                                    // embedded as a Binary keyed by its own Id, at most once per
                                    // file. Its source is $(var.<ProjectVariableName>.TargetPath)
                                    // when a project target file is known, and SourcePath
                                    // otherwise.
                                    fileProp.BinaryElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(fileProp.BinaryElement, "Id", fileProp.Id, wsxContent);
                                    if (!string.IsNullOrEmpty(fileProp.ProjectOutputTargetFile))
                                    {
                                        AddXmlAttribute(fileProp.BinaryElement, "SourceFile", "$(var." + fileProp.ProjectVariableName + ".TargetPath)", wsxContent);
                                    }
                                    else
                                    {
                                        AddXmlAttribute(fileProp.BinaryElement, "SourceFile", fileProp.SourcePath, wsxContent);
                                    }                                  
                                    InsertNewXmlNode(packageElement, fileProp.BinaryElement, wsxContent);
                                }
                            }
                        }
                        foreach (CustomActionProperties prop in customActionList.Values)
                        {
                            if (fileList.ContainsKey(prop.Object))
                            {
                                fileProp = fileList[prop.Object];
                                // Chooses id, the file or binary key the action refers to, and
                                // componentKey, the component whose state gates it. A project
                                // output uses its own Id for both if it became a Binary or has no
                                // SharedFileId; otherwise it uses SharedFileId with a com prefix
                                // for the component. A plain file uses its Id, and com plus Id.
                                // Example: Id _F1 gives componentKey com_F1.
                                if (!string.IsNullOrEmpty(fileProp.ProjectOutputGuid))
                                {
                                    if ((fileProp.Exclude && fileProp.BinaryElement != null) || string.IsNullOrEmpty(fileProp.SharedFileId))
                                    {
                                        id = fileProp.Id;
                                        componentKey = id;
                                    }
                                    else
                                    {
                                        id = fileProp.SharedFileId;
                                        componentKey = "com" + id;
                                    }
                                }
                                else
                                {
                                    id = fileProp.Id;
                                    componentKey = "com" + id;
                                }
                                XmlElement customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                // An installer-class action gets the Id Identifier.InstallAction,
                                // for example CA1.Install. Other actions use Identifier alone.
                                if (prop.InstallerClass)
                                {
                                    AddXmlAttribute(customActionElement, "Id", prop.Identifier + "." + prop.InstallAction, wsxContent);
                                }
                                else
                                {
                                    AddXmlAttribute(customActionElement, "Id", prop.Identifier, wsxContent);
                                }
                                InsertNewXmlNode(packageElement, customActionElement, wsxContent);
                                InsertCommentXmlNode(" The '" + prop.Name + "' custom action. ", customActionElement, wsxContent);

                                // An action run from an embedded Binary is gated on whether the
                                // product is being fully removed, using the case-insensitive test
                                // REMOVE~="ALL". Uninstall actions also require ProductState not
                                // equal to 1. An existing condition is wrapped in parentheses and
                                // joined with AND, so VersionNT becomes (VersionNT) AND NOT
                                // REMOVE~="ALL".
                                if (fileProp.BinaryElement != null)
                                {
                                    AddXmlAttribute(customActionElement, "BinaryKey", id, wsxContent);
                                    if (string.IsNullOrEmpty(prop.Condition))
                                    {
                                        if(prop.InstallAction !="Uninstall")
                                       {
                                            prop.Condition = "NOT REMOVE~=\"ALL\"";
                                        }
                                        else
                                        {
                                            prop.Condition = "REMOVE~=\"ALL\" AND ProductState <> 1";
                                        }
                                    }
                                    else
                                    {
                                        if (prop.InstallAction != "Uninstall")
                                       {
                                            prop.Condition = "(" +prop.Condition + ") AND NOT REMOVE~=\"ALL\"";
                                        }
                                        else
                                        {
                                            prop.Condition = "(" + prop.Condition + ") AND REMOVE~=\"ALL\" AND ProductState <> 1";
                                        }
                                    }
                                }
                                else
                                {
                                    // An action tied to an installed file uses FileKey, except
                                    // installer-class actions, which run from InstallUtil. It is
                                    // gated on the component's action state: $key>2 when the
                                    // component is being installed locally or to run from source,
                                    // and $key=2 when it is being removed. Example: com_F1 with
                                    // Install gives $com_F1>2.
                                    if (!prop.InstallerClass)
                                    {
                                        AddXmlAttribute(customActionElement, "FileKey", id, wsxContent);
                                    }
                                    if (string.IsNullOrEmpty(prop.Condition))
                                    {
                                        if (prop.InstallAction != "Uninstall")
                                        {
                                            prop.Condition = "$" + componentKey + ">2";
                                        }
                                        else
                                        {
                                            prop.Condition = "$" + componentKey + "=2";
                                        }
                                    }
                                    else
                                    {
                                        if (prop.InstallAction != "Uninstall")
                                        {
                                            prop.Condition = "(" + prop.Condition + ") AND $" + componentKey + ">2";
                                        }
                                        else
                                        {
                                            prop.Condition = "(" + prop.Condition + ") AND $" + componentKey + "=2";
                                        }
                                    }
                                }
                                // Install and Uninstall map to deferred, Commit to commit, and
                                // Rollback to rollback. Any other InstallAction leaves Execute
                                // unset.
                                switch (prop.InstallAction)
                                {
                                    case "Install":
                                        AddXmlAttribute(customActionElement, "Execute", "deferred", wsxContent);
                                        break;
                                    case "Uninstall":
                                        AddXmlAttribute(customActionElement, "Execute", "deferred", wsxContent);
                                        break;
                                    case "Commit":
                                        AddXmlAttribute(customActionElement, "Execute", "commit", wsxContent);
                                        break;
                                    case "Rollback":
                                        AddXmlAttribute(customActionElement, "Execute", "rollback", wsxContent);
                                        break;
                                }

                                string commandFormat;
                                string commandAction;
                                string customActionData;
                                string parameterData;

                                // The rest depends on FileType. DLL and EXE share one case and are
                                // split by InstallerClass; JS and VBS share another. Any other
                                // file type gets no call attributes.
                                switch (prop.FileType)
                                {
                                    case "DLL":
                                    case "EXE":
                                        // An installer-class action calls ManagedInstall from the
                                        // InstallUtil binary without impersonation. A companion
                                        // action sets a property named after the action to the
                                        // command line. A deferred action reads a property with
                                        // its own Id as CustomActionData, which is why the names
                                        // match.
                                        if (prop.InstallerClass)
                                        {                                      
                                            AddXmlAttribute(customActionElement, "BinaryKey", "InstallUtil", wsxContent);
                                            AddXmlAttribute(customActionElement, "DllEntry", "ManagedInstall", wsxContent);
                                            AddXmlAttribute(customActionElement, "Impersonate", "no", wsxContent);

                                            customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(customActionElement, "Id", prop.Identifier + "." + prop.InstallAction + ".SetProperty", wsxContent);
                                            AddXmlAttribute(customActionElement, "Property", prop.Identifier + "." + prop.InstallAction, wsxContent);
                                            customActionData = prop.CustomActionData.Trim();
                                            // Example: InstallAction Install, CustomActionData
                                            // /x=1 and id _F1 give /installtype=notransaction
                                            // /action=install /LogFile= /x=1 "[#_F1]"
                                            // "[VSDFxConfigFile]". With no data, the {1} slot is
                                            // empty. [#_F1] resolves to the installed path of that
                                            // file.
                                            commandFormat = "/installtype=notransaction /action={0} /LogFile= {1}\"[#{2}]\" \"[VSDFxConfigFile]\"";
                                            commandAction = prop.InstallAction.ToLowerInvariant();
                                            if (!string.IsNullOrEmpty(customActionData))
                                            {
                                                parameterData = customActionData + " ";
                                            }
                                            else
                                            {
                                                parameterData = string.Empty;
                                            }                                        
                                            commandText = string.Format(commandFormat, commandAction, parameterData, id);
                                            AddXmlAttribute(customActionElement, "Value", commandText, wsxContent);
                                            InsertNewXmlNode(packageElement, customActionElement, wsxContent);                                           
                                        }
                                        else
                                        {
                                            // A native DLL action calls EntryPoint without
                                            // impersonation. A SetProperty action is added only
                                            // when the trimmed CustomActionData is non-empty, and
                                            // it writes that data into the property named after
                                            // the action.
                                            if (prop.FileType.Equals("DLL"))
                                            {
                                                 AddXmlAttribute(customActionElement, "DllEntry", prop.EntryPoint, wsxContent);
                                                AddXmlAttribute(customActionElement, "Impersonate", "no", wsxContent);
                                                customActionData = prop.CustomActionData.Trim();
                                                if (!string.IsNullOrEmpty(customActionData))
                                                {
                                                    customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                                    AddXmlAttribute(customActionElement, "Id", prop.Identifier + ".SetProperty", wsxContent);
                                                    AddXmlAttribute(customActionElement, "Property", prop.Identifier, wsxContent);
                                                    AddXmlAttribute(customActionElement, "Value", customActionData, wsxContent);
                                                    InsertNewXmlNode(packageElement, customActionElement, wsxContent);
                                                }
                                            }
                                            else
                                            {
                                                // An EXE action runs with Arguments as its
                                                // ExeCommand. Impersonation is turned on only for
                                                // the one file name tested here, compared by file
                                                // name and ignoring case; all other executables run
                                                // without impersonation.
                                                AddXmlAttribute(customActionElement, "ExeCommand", prop.Arguments, wsxContent);
                                                if (Path.GetFileName(fileProp.SourcePath).Equals("adxregistrator.exe", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    AddXmlAttribute(customActionElement, "Impersonate", "yes", wsxContent);
                                                }
                                                else
                                                {
                                                    AddXmlAttribute(customActionElement, "Impersonate", "no", wsxContent);
                                                }
                                                customActionData = prop.CustomActionData.Trim();
                                                if (!string.IsNullOrEmpty(customActionData))
                                                {
                                                    customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                                    AddXmlAttribute(customActionElement, "Id", prop.Identifier + ".SetProperty", wsxContent);
                                                    AddXmlAttribute(customActionElement, "Property", prop.Identifier, wsxContent);
                                                    AddXmlAttribute(customActionElement, "Value", customActionData, wsxContent);
                                                    InsertNewXmlNode(packageElement, customActionElement, wsxContent);
                                                }
                                            }
                                        }
                                        break;
                                    case "JS":
                                    case "VBS":
                                        // A script action gets an empty JScriptCall or
                                        // VBScriptCall attribute and no impersonation. A
                                        // SetProperty action passes CustomActionData to it
                                        // whenever that data is non-empty.
                                        if (prop.FileType.Equals("JS"))
                                        {
                                            AddXmlAttribute(customActionElement, "JScriptCall", string.Empty, wsxContent);
                                        }
                                        else if (prop.FileType.Equals("VBS"))
                                        {
                                            AddXmlAttribute(customActionElement, "VBScriptCall", string.Empty, wsxContent);
                                        }
                                        AddXmlAttribute(customActionElement, "Impersonate", "no", wsxContent);
                                        if (!string.IsNullOrEmpty(prop.CustomActionData))
                                        {
                                            customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(customActionElement, "Id", prop.Identifier + ".SetProperty", wsxContent);
                                            AddXmlAttribute(customActionElement, "Property", prop.Identifier, wsxContent);
                                            AddXmlAttribute(customActionElement, "Value", prop.CustomActionData, wsxContent);
                                            InsertNewXmlNode(packageElement, customActionElement, wsxContent);
                                        }
                                        break;
                                }
                            }
                        }
                    }

                    // The TARGETDIR Directory named SourceDir is the root of the directory tree.
                    // It is kept in targetDirElement, which also holds the registry components for
                    // the GUID project type.
                    XmlElement fsElement = wsxContent.WxsDocument.CreateElement("Directory", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(fsElement, "Id", "TARGETDIR", wsxContent);
                    AddXmlAttribute(fsElement, "Name", "SourceDir", wsxContent);
                    InsertNewXmlNode(packageElement, fsElement, wsxContent);
                    node = InsertCommentXmlNode(" The directory tree of the installation package. ", fsElement, wsxContent);

                    this.targetDirElement = fsElement;
                    XmlElement vdirPropertyElement = null;
                    XmlElement propertyElement;
                    XmlElement targetSiteElement = null;
                    // GetElementsByTagName collects every Folder element at any depth. The list is
                    // walked twice: first to set up the IIS elements, then to build directories.
                    XmlNodeList folders = this.xmlContent.DocumentElement.GetElementsByTagName("Folder");
                    foreach (XmlNode folderListNode in folders)
                    {
                        if (folderListNode.HasChildNodes)
                        {
                            foreach (XmlNode folderNode in folderListNode.ChildNodes)
                            {
                                // The first folder with a VirtualDirectory attribute triggers a
                                // one-time IIS setup, guarded by hasWebFolders. It creates
                                // properties for the virtual directory (web projects only), the
                                // app pool, the IIS root (except for the GUID project type), the
                                // IP and the port, plus an app pool and a web site. Each is
                                // inserted before the directory tree comment node.
                                if ((folderNode as XmlElement).HasAttribute("VirtualDirectory"))
                                {
                                    if (!this.hasWebFolders)
                                    {
                                        this.hasWebFolders = true;
                                        if (isWebType)
                                        {
                                            vdirPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(vdirPropertyElement, "Id", "TARGETVDIR", wsxContent);
                                            AddXmlAttribute(vdirPropertyElement, "Value", string.Empty, wsxContent);
                                            InsertBeforeNewXmlNode(packageElement, node, vdirPropertyElement, wsxContent);
                                            InsertCommentXmlNode(" The name of the target virtual directory. ", vdirPropertyElement, wsxContent);
                                        }

                                        propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(propertyElement, "Id", "TARGETAPPPOOL", wsxContent);
                                        AddXmlAttribute(propertyElement, "Value", "DefaultAppPool", wsxContent);
                                        InsertBeforeNewXmlNode(packageElement, node, propertyElement, wsxContent);
                                        InsertCommentXmlNode(" The name of the application pool. ", propertyElement, wsxContent);

                                        // IISROOT is read from the PathWWWRoot value under the
                                        // InetStp registry key with Type set to directory, so the
                                        // property receives a directory path.
                                        if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                                        {
                                            propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(propertyElement, "Id", "IISROOT", wsxContent);
                                            InsertBeforeNewXmlNode(packageElement, node, propertyElement, wsxContent);
                                            InsertCommentXmlNode(" Search for the IIS root directory from the registry. ", propertyElement, wsxContent);

                                            XmlElement rsElement = wsxContent.WxsDocument.CreateElement("RegistrySearch", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(rsElement, "Id", "IISROOT", wsxContent);
                                            AddXmlAttribute(rsElement, "Root", "HKLM", wsxContent);
                                            AddXmlAttribute(rsElement, "Key", "Software\\Microsoft\\InetStp", wsxContent);
                                            AddXmlAttribute(rsElement, "Name", "PathWWWRoot", wsxContent);
                                            AddXmlAttribute(rsElement, "Type", "directory", wsxContent);
                                            InsertNewXmlNode(propertyElement, rsElement, wsxContent);
                                        }

                                        // The iis elements use the WiX IIS extension namespace.
                                        // The xmlns:iis declaration is added to the root element
                                        // only if it is not already there, so the prefix is
                                        // declared once for the whole document.
                                        XmlElement apElement = wsxContent.WxsDocument.CreateElement("iis:WebAppPool", "http://schemas.microsoft.com/wix/IIsExtension");
                                        AddXmlAttribute(apElement, "Id", "TargetWebAppPool", wsxContent);
                                        AddXmlAttribute(apElement, "Name", "[TARGETAPPPOOL]", wsxContent);
                                        InsertBeforeNewXmlNode(packageElement, node, apElement, wsxContent);
                                        InsertCommentXmlNode(" The application pool for all web directories. ", apElement, wsxContent);

                                        propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(propertyElement, "Id", "TARGETIP", wsxContent);
                                        AddXmlAttribute(propertyElement, "Value", "*", wsxContent);
                                        InsertBeforeNewXmlNode(packageElement, node, propertyElement, wsxContent);
                                        InsertCommentXmlNode(" The web site for all web directories. ", propertyElement, wsxContent);

                                        propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(propertyElement, "Id", "TARGETPORT", wsxContent);
                                        AddXmlAttribute(propertyElement, "Value", "80", wsxContent);
                                        InsertBeforeNewXmlNode(packageElement, node, propertyElement, wsxContent);

                                        // The web site takes its description from [VsdSiteCombo]
                                        // and its address from TARGETPORT, TARGETIP and
                                        // TARGETBINDING. targetSiteElement is passed to
                                        // ParseDirectories in the second pass.
                                        targetSiteElement = wsxContent.WxsDocument.CreateElement("iis:WebSite", "http://schemas.microsoft.com/wix/IIsExtension");
                                        AddXmlAttribute(targetSiteElement, "Id", "TARGETSITE", wsxContent);
                                        AddXmlAttribute(targetSiteElement, "Description", "[VsdSiteCombo]", wsxContent);
                                        AddXmlAttribute(targetSiteElement, "Directory", "TARGETDIR", wsxContent);
                                        InsertBeforeNewXmlNode(packageElement, node, targetSiteElement, wsxContent);

                                        XmlElement waElement = wsxContent.WxsDocument.CreateElement("iis:WebAddress", "http://schemas.microsoft.com/wix/IIsExtension");
                                        AddXmlAttribute(waElement, "Id", "webaddr_TARGETSITE", wsxContent);
                                        AddXmlAttribute(waElement, "Port", "[TARGETPORT]", wsxContent);
                                        AddXmlAttribute(waElement, "IP", "[TARGETIP]", wsxContent);
                                        AddXmlAttribute(waElement, "Header", "[TARGETBINDING]", wsxContent);
                                        InsertNewXmlNode(targetSiteElement, waElement, wsxContent);

                                        if (!wsxContent.WxsDocument.DocumentElement.HasAttribute("xmlns:iis"))
                                        {
                                            AddXmlAttribute(wsxContent.WxsDocument.DocumentElement, "xmlns:iis", "http://schemas.microsoft.com/wix/IIsExtension", wsxContent);
                                        }
                                    }
                                    // For web projects, folders of this one Type copy their
                                    // VirtualDirectory into the Value of TARGETVDIR. If there are
                                    // several such folders, the last one processed wins. Braces
                                    // are added around the Type attribute before it is compared
                                    // with the braced GUID.
                                    if (vdirPropertyElement != null)
                                    {
                                        XmlAttribute attr = folderNode.Attributes["Type"];
                                        if (attr != null)
                                        {
                                            objectValue = "{" + attr.Value + "}";
                                            if (objectValue.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}"))
                                            {
                                                attr = folderNode.Attributes["VirtualDirectory"];
                                                if (attr != null)
                                                {
                                                    vdirPropertyElement.Attributes["Value"].Value = attr.Value;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Every folder child that has a Type attribute is passed to ParseDirectories
                    // under TARGETDIR, with the flag set to true for three particular Type GUIDs.
                    // Because this pass runs after the first, targetSiteElement and TARGETVDIR are
                    // already in place.
                    foreach (XmlNode folderListNode in folders)
                    {
                        if (folderListNode.HasChildNodes)
                        {
                            foreach (XmlNode folderNode in folderListNode.ChildNodes)
                            {
                                XmlAttribute attr = folderNode.Attributes["Type"];
                                if (attr != null)
                                {
                                    objectValue = "{" + attr.Value + "}";
                                    ParseDirectories(fsElement, folderNode, objectValue, objectValue.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}") || objectValue.Equals("{B217119D-EFCE-4DB2-B977-4E6C310987BC}") || objectValue.Equals("{4C6F2762-250E-4E7D-82DC-65B304135C98}"), componentRefList, targetSiteElement, wsxContent);
                                }
                            }
                        }
                    }


                    // If neither web setup nor managed support declared the helper DLL binary, it
                    // is declared here, placed relative to the directory comment node. The DLL
                    // choice follows the same targetPlatform rule as above.
                    if (!isWebType && !supportManagedCustomActions)
                    {
                        string resourcesBinaryDir = Path.Combine("Resources", "Binary");
                        XmlElement binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(binElement, "Id", "ADXDPCADLL", wsxContent);
                        if (targetPlatform == "x86")
                        {
                            AddXmlAttribute(binElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca.dll"), wsxContent);
                        }
                        else
                        {
                            AddXmlAttribute(binElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca64.dll"), wsxContent);
                        }
                        InsertNewXmlNode(node.ParentNode, node, binElement, wsxContent);
                    }
                    // For a per-user install that has system folders, the InstallPrivileges and
                    // InstallScope attributes are removed from the first child of packageElement
                    // named Package, if that child exists.
                    if (installScope == "perUser" && this.hasSystemFolders)
                    {
                        XmlElement pElement = packageElement["Package"];
                        if (pElement != null)
                        {
                            if (pElement.Attributes["InstallPrivileges"] != null)
                            {
                                pElement.RemoveAttribute("InstallPrivileges");
                            }
                            if (pElement.Attributes["InstallScope"] != null)
                            {
                                pElement.RemoveAttribute("InstallScope");
                            }
                        }
                    }
                    // Each entry in folderCustomActionList that is not marked AlreadyAdded becomes
                    // a CustomAction. It calls a DLL when BinaryKey is set, otherwise gets a
                    // Sequence attribute when Sequence is set, and otherwise assigns Value to
                    // Property. Execute is written only when present.
                    if (this.folderCustomActionList.Count > 0)
                    {
                        XmlElement customActionElement;
                        XmlElement configurationElement;
                        XmlElement substitutionElement;
                        foreach (FolderCustomActionProperties folderActionItem in folderCustomActionList)
                        {
                            if (!folderActionItem.AlreadyAdded)
                            {
                                customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(customActionElement, "Id", folderActionItem.Id, wsxContent);
                                if (!string.IsNullOrEmpty(folderActionItem.BinaryKey))
                                {
                                    AddXmlAttribute(customActionElement, "BinaryKey", folderActionItem.BinaryKey, wsxContent);
                                    AddXmlAttribute(customActionElement, "DllEntry", folderActionItem.DllEntry, wsxContent);
                                }
                                else if (!string.IsNullOrEmpty(folderActionItem.Sequence))
                                {
                                    AddXmlAttribute(customActionElement, "Sequence", folderActionItem.Sequence, wsxContent);
                                }
                                else
                                {
                                    AddXmlAttribute(customActionElement, "Property", folderActionItem.Property, wsxContent);
                                    AddXmlAttribute(customActionElement, "Value", folderActionItem.Value, wsxContent);
                                }
                                if (!string.IsNullOrEmpty(folderActionItem.Execute))
                                {
                                    AddXmlAttribute(customActionElement, "Execute", folderActionItem.Execute, wsxContent);
                                }
                                InsertNewXmlNode(node.ParentNode, node, customActionElement, wsxContent);
                                InsertCommentXmlNode(" Initialize the '" + folderActionItem.Property + "' directory property. ", customActionElement, wsxContent);
                                // A retargetable folder exposes its default as a configurable
                                // item. A Configuration named config.<Property> holds Value as its
                                // default, and a Substitution replaces the Target column of this
                                // action's row with it. Example: APPDIR gives config.APPDIR and
                                // [=config.APPDIR]. Both elements are inserted before the action.
                                if (folderActionItem.IsRetargetable)
                                {
                                    configurationElement = wsxContent.WxsDocument.CreateElement("Configuration", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(configurationElement, "Name", "config." + folderActionItem.Property, wsxContent);
                                    AddXmlAttribute(configurationElement, "Format", "Text", wsxContent);
                                    AddXmlAttribute(configurationElement, "Type", "Formatted", wsxContent);
                                    AddXmlAttribute(configurationElement, "ContextData", "_RetargetableFolder", wsxContent);
                                    AddXmlAttribute(configurationElement, "DefaultValue", folderActionItem.Value, wsxContent);
                                    AddXmlAttribute(configurationElement, "NonNullable", "yes", wsxContent);
                                    AddXmlAttribute(configurationElement, "DisplayName", folderActionItem.DisplayName, wsxContent);
                                    InsertBeforeNewXmlNode(node.ParentNode, customActionElement, configurationElement, wsxContent);

                                    substitutionElement = wsxContent.WxsDocument.CreateElement("Substitution", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(substitutionElement, "Table", "CustomAction", wsxContent);
                                    AddXmlAttribute(substitutionElement, "Row", folderActionItem.Id, wsxContent);
                                    AddXmlAttribute(substitutionElement, "Column", "Target", wsxContent);
                                    AddXmlAttribute(substitutionElement, "Value", "[=config." + folderActionItem.Property + "]", wsxContent);
                                    InsertBeforeNewXmlNode(node.ParentNode, customActionElement, substitutionElement, wsxContent);
                                }
                            }
                        }
                    }
                    // Merge modules go under TARGETDIR for most project types, or relative to the
                    // directory comment node for the GUID type. Their Ids are added to
                    // mergeRefList.
                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                    {
                        ParseMergeModules(fsElement, mergeRefList);
                    }
                    else
                    {
                        ParseMergeModules(node, mergeRefList);
                    }

                    XmlElement fsGroupElement = null;
                    XmlElement regGroupElement = null;
                    // For most project types, project output groups and components found in
                    // folders are gathered into FileSystemGroup, which is created only when at
                    // least one exists. Each group reference Id joins the reference name and the
                    // output group, for example MyLib.Binaries.
                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                    {
                        if (componentRefList.Count > 0 || projectList.Count > 0)
                        {
                            fsGroupElement = wsxContent.WxsDocument.CreateElement("ComponentGroup", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(fsGroupElement, "Id", "FileSystemGroup", wsxContent);
                            InsertNewXmlNode(packageElement, fsGroupElement, wsxContent);
                            InsertCommentXmlNode(" The FileSystem group of the installation package. ", fsGroupElement, wsxContent);
                            XmlElement refElement;
                            foreach (string key in projectList.Keys)
                            {
                                FileProperties projectOutput = projectList[key];
                                refElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(refElement, "Id", projectOutput.ProjectReferenceName + "." + projectOutput.ProjectOutputGroupValue.ToString(), wsxContent);
                                InsertNewXmlNode(fsGroupElement, refElement, wsxContent);
                            }
                            foreach (string componentId in componentRefList)
                            {
                                refElement = wsxContent.WxsDocument.CreateElement("ComponentRef", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(refElement, "Id", componentId, wsxContent);
                                InsertNewXmlNode(fsGroupElement, refElement, wsxContent);
                            }
                        }
                    }
                    else if (projectList.Count > 0)
                    {
                        // For the GUID project type no group is created. Each project output's
                        // ComponentGroupRef goes directly under packageElement, with a comment
                        // naming the original project.
                        XmlElement refElement;
                        foreach (string key in projectList.Keys)
                        {
                            FileProperties projectOutput = projectList[key];
                            refElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(refElement, "Id", projectOutput.ProjectReferenceName + "." + projectOutput.ProjectOutputGroupValue.ToString(), wsxContent);
                            InsertNewXmlNode(packageElement, refElement, wsxContent);
                            InsertCommentXmlNode(" The reference to the component group of the '" + projectOutput.ProjectOutputNameOriginal + "' project output. ", refElement, wsxContent);
                        }
                    }

                    OutputWindowHelper.WriteLine("Parsing registry...");
                    // ParseRegistry fills registryKeyList. Each key becomes one component, and
                    // values that need their own condition or transitive flag become extra
                    // components.
                    ParseRegistry();

                    if (registryKeyList.Count > 0)
                    {
                        if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                        {
                            regGroupElement = wsxContent.WxsDocument.CreateElement("ComponentGroup", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(regGroupElement, "Id", "RegistryGroup", wsxContent);
                            InsertNewXmlNode(packageElement, regGroupElement, wsxContent);
                            InsertCommentXmlNode(" The Registry group of the installation package. ", regGroupElement, wsxContent);
                        }
                        else
                        {
                            // For the GUID project type, registry components sit directly inside
                            // the TARGETDIR Directory, which is why the Directory attribute is
                            // written only in the other case.
                            regGroupElement = targetDirElement;
                        }
                        ArrayList transitiveValues = new ArrayList();

                        XmlElement componentElement;
                        XmlElement registryKeyElement;
                        XmlElement regValueElement;
                        XmlElement conditionElement;
                        foreach (RegistryKeyProperties prop in registryKeyList)
                        {                          
                            // transitiveValues is cleared for each key so that values split off
                            // from one key never end up in the next key's components.
                            transitiveValues.Clear();
                            componentElement = wsxContent.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
                            // Both the component Id and its Guid are fresh random GUIDs, so the
                            // generated components differ on every run.
                            AddXmlAttribute(componentElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                            AddXmlAttribute(componentElement, "Guid", CreateNewGuid(), wsxContent);                          
                            AddXmlAttribute(componentElement, "Transitive", prop.Transitive ? "yes" : "no", wsxContent);
                            if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                            {
                                AddXmlAttribute(componentElement, "Directory", "TARGETDIR", wsxContent);
                            }
                            InsertNewXmlNode(regGroupElement, componentElement, wsxContent);
                            if (!string.IsNullOrEmpty(prop.Condition))
                            {
                                conditionElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                                conditionElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(prop.Condition));
                                InsertNewXmlNode(componentElement, conditionElement, wsxContent);
                            }
                            registryKeyElement = wsxContent.WxsDocument.CreateElement("RegistryKey", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(registryKeyElement, "Root", prop.RootKeyName, wsxContent);
                            AddXmlAttribute(registryKeyElement, "Key", prop.Name, wsxContent);
                            // The RegistryKey's creation and deletion on uninstall are forced
                            // according to the key's AlwaysCreate and DeleteAtUninstall flags.
                            AddXmlAttribute(registryKeyElement, "ForceCreateOnInstall", prop.AlwaysCreate ? "yes" : "no", wsxContent);                          
                            AddXmlAttribute(registryKeyElement, "ForceDeleteOnUninstall", prop.DeleteAtUninstall ? "yes" : "no", wsxContent);
                            InsertNewXmlNode(componentElement, registryKeyElement, wsxContent);

                            foreach (RegistryValueProperties value in prop.ValueList)
                            {
                                // Only values with no condition and no transitive flag stay inside
                                // the key's component. In Windows Installer a condition or
                                // transitive flag applies to a whole component, so those values
                                // are moved into components of their own.
                                if (!value.Transitive && string.IsNullOrEmpty(value.Condition))
                                {
                                    regValueElement = wsxContent.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(regValueElement, "Type", value.ValueType, wsxContent);
                                    if (!string.IsNullOrEmpty(value.Name))
                                    {
                                        AddXmlAttribute(regValueElement, "Name", value.Name, wsxContent);
                                    }                               
                                    AddXmlAttribute(regValueElement, "Value", value.Value, wsxContent);                                   
                                    InsertNewXmlNode(registryKeyElement, regValueElement, wsxContent);
                                }
                                else
                                {
                                    transitiveValues.Add(value);
                                }
                            }
                            // Each split-off value gets its own component with its own Transitive
                            // flag and Condition. Because the value is not nested in a
                            // RegistryKey, its RegistryValue carries Root and Key itself.
                            if (transitiveValues.Count > 0)
                            {
                                RegistryValueProperties value;
                                for (int i = 0; i < transitiveValues.Count; i++)
                                {
                                    value = transitiveValues[i] as RegistryValueProperties;

                                    componentElement = wsxContent.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(componentElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                                    AddXmlAttribute(componentElement, "Guid", CreateNewGuid(), wsxContent);
                                    AddXmlAttribute(componentElement, "Transitive", value.Transitive ? "yes" : "no", wsxContent);
                                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                                    {
                                        AddXmlAttribute(componentElement, "Directory", "TARGETDIR", wsxContent);
                                    }
                                    InsertNewXmlNode(regGroupElement, componentElement, wsxContent);
                                    if (!string.IsNullOrEmpty(value.Condition))
                                    {
                                        conditionElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                                        conditionElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(value.Condition));
                                        InsertNewXmlNode(componentElement, conditionElement, wsxContent);
                                    }
                                    regValueElement = wsxContent.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);                               
                                    AddXmlAttribute(regValueElement, "Root", prop.RootKeyName, wsxContent);
                                    AddXmlAttribute(regValueElement, "Key", prop.Name, wsxContent);
                                    AddXmlAttribute(regValueElement, "Type", value.ValueType, wsxContent);                              
                                    if (!string.IsNullOrEmpty(value.Name))
                                    {
                                        AddXmlAttribute(regValueElement, "Name", value.Name, wsxContent);
                                    }
                                    AddXmlAttribute(regValueElement, "Value", value.Value, wsxContent);                                
                                    InsertNewXmlNode(componentElement, regValueElement, wsxContent);
                                }                              
                            }
                        }
                    }
                   
                    // For most project types, the single CompleteInstall feature at level 1
                    // references FileSystemGroup and RegistryGroup when they were created, plus
                    // every merge module Id. regGroupElement is non-null here only if registry
                    // keys existed.
                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                    {
                        XmlElement feElement = wsxContent.WxsDocument.CreateElement("Feature", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(feElement, "Id", "CompleteInstall", wsxContent);                   
                        AddXmlAttribute(feElement, "Title", "All Files", wsxContent);
                        AddXmlAttribute(feElement, "Level", "1", wsxContent);
                        InsertNewXmlNode(packageElement, feElement, wsxContent);
                        InsertCommentXmlNode(" The composite feature of the installation package. ", feElement, wsxContent);

                        if (fsGroupElement != null)
                        {
                            XmlElement fsrefElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(fsrefElement, "Id", "FileSystemGroup", wsxContent);
                            InsertNewXmlNode(feElement, fsrefElement, wsxContent);
                        }
                        if (regGroupElement != null)
                        {
                            XmlElement regrefElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(regrefElement, "Id", "RegistryGroup", wsxContent);
                            InsertNewXmlNode(feElement, regrefElement, wsxContent);
                        }
                        if (mergeRefList.Count > 0)
                        {
                            foreach (string key in mergeRefList)
                            {
                                XmlElement mrElement = wsxContent.WxsDocument.CreateElement("MergeRef", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(mrElement, "Id", key, wsxContent);
                                InsertNewXmlNode(feElement, mrElement, wsxContent);
                            }
                        }
                        // Upgrade rules use upgradeCode. Detection finds installed versions above
                        // productVersion and sets NEWPRODUCTFOUND without removing them. Removal
                        // finds versions below productVersion and sets OLDPRODUCTFOUND. Example:
                        // with productVersion 2.0.0, version 2.1 is detected and 1.5 is removed,
                        // while 2.0.0 itself matches neither rule.
                        if (removePreviousVersions || detectNewerInstalledVersion)
                        {
                            XmlElement upElement = wsxContent.WxsDocument.CreateElement("Upgrade", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(upElement, "Id", upgradeCode, wsxContent);
                            InsertNewXmlNode(packageElement, upElement, wsxContent);

                            if (detectNewerInstalledVersion)
                            {
                                XmlElement upvElement = wsxContent.WxsDocument.CreateElement("UpgradeVersion", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(upvElement, "Minimum", this.productVersion, wsxContent);
                                AddXmlAttribute(upvElement, "Property", "NEWPRODUCTFOUND", wsxContent);
                                AddXmlAttribute(upvElement, "OnlyDetect", "yes", wsxContent);
                                AddXmlAttribute(upvElement, "IncludeMinimum", "no", wsxContent);
                                AddXmlAttribute(upvElement, "Language", this.languageId, wsxContent);
                                InsertNewXmlNode(upElement, upvElement, wsxContent);
                            }

                            if (removePreviousVersions)
                            {
                                XmlElement upvElement = wsxContent.WxsDocument.CreateElement("UpgradeVersion", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(upvElement, "Maximum", this.productVersion, wsxContent);
                                AddXmlAttribute(upvElement, "Property", "OLDPRODUCTFOUND", wsxContent);
                                AddXmlAttribute(upvElement, "OnlyDetect", "no", wsxContent);
                                AddXmlAttribute(upvElement, "IncludeMinimum", "yes", wsxContent);
                                AddXmlAttribute(upvElement, "IncludeMaximum", "no", wsxContent);
                                AddXmlAttribute(upvElement, "Language", this.languageId, wsxContent);
                                InsertNewXmlNode(upElement, upvElement, wsxContent);
                            }
                        }
                    }

                    // An InstallExecuteSequence is always created. When managed support was turned
                    // on, CA_CreateConfig is scheduled at sequence 1, or before CostInitialize for
                    // the GUID project type.
                    XmlElement iesElement = wsxContent.WxsDocument.CreateElement("InstallExecuteSequence", WixFiles.WixNamespaceUri);
                    InsertNewXmlNode(packageElement, iesElement, wsxContent);
                    if (supportManagedCustomActions)
                    {
                        XmlElement sequenceElement = wsxContent.WxsDocument.CreateElement("Custom", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(sequenceElement, "Action", "CA_CreateConfig", wsxContent);
                        if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                        {
                            AddXmlAttribute(sequenceElement, "Sequence", "1", wsxContent);
                        }
                        else
                        {
                            AddXmlAttribute(sequenceElement, "Before", "CostInitialize", wsxContent);
                        }
                        InsertNewXmlNode(iesElement, sequenceElement, wsxContent);
                    }

                    OutputWindowHelper.WriteLine("Populating install sequences...");
                    // The execute sequence is filled by passing true. The GUID project type also
                    // gets InstallUISequence, AdminExecuteSequence and AdminUISequence, each
                    // filled by passing false.
                    PopulateInstallSequenceWithCustomActions(iesElement, true);
                    if (projectType.Equals("{06A35CCD-C46D-44D5-987B-CF40FF872267}"))
                    {
                        XmlElement iusElement = wsxContent.WxsDocument.CreateElement("InstallUISequence", WixFiles.WixNamespaceUri);
                        InsertNewXmlNode(packageElement, iusElement, wsxContent);
                        PopulateInstallSequenceWithCustomActions(iusElement, false);


                        XmlElement aesElement = wsxContent.WxsDocument.CreateElement("AdminExecuteSequence", WixFiles.WixNamespaceUri);
                        InsertNewXmlNode(packageElement, aesElement, wsxContent);
                        PopulateInstallSequenceWithCustomActions(aesElement, false);


                        XmlElement ausElement = wsxContent.WxsDocument.CreateElement("AdminUISequence", WixFiles.WixNamespaceUri);
                        InsertNewXmlNode(packageElement, ausElement, wsxContent);
                        PopulateInstallSequenceWithCustomActions(ausElement, false);
                    }
                }
            }
        }
    }
}
