/*
 * Converts the parsed Visual Studio setup project (xmlContent) into WiX elements appended under
 * the package element of wsxContent. It runs as one fixed pipeline. ParseCommonProperties must
 * succeed first, then configurations, project outputs, and (outside one project-type GUID)
 * locators, Add/Remove Programs properties and launch conditions are emitted. Next come files,
 * with project-output paths, dependency owners, icons and shortcuts, then custom actions, the
 * TARGETDIR tree with optional IIS setup, merge modules, component groups, registry, feature,
 * upgrade and install sequences. The Parse* helpers fill shared fields such as fileList,
 * customActionList and folderCustomActionList, and later steps read them, so the order of calls
 * matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ObroVik.Installer.VDProjToWiX {
  internal partial class VDProjToWiXConverter : IDisposable {

    #region VDProjToWiXConverter Private Methods

    /// <summary>
    /// Parses the vdproj file system.
    /// </summary>
    private void ParseFileSystem() {
      // Anchor node: once TARGETDIR exists it holds the comment placed for that directory, and web
      // properties, binaries and folder custom actions are positioned relative to it so they land
      // next to the directory tree.
      XmlNode nextNode = null;

      // With no source document, or one without children, the method emits nothing and leaves
      // every shared list untouched.
      if (xmlContent != null && xmlContent.HasChildNodes) {
        XmlElement packageElement = null;

        // ParseCommonProperties supplies packageElement through ref; every element created below
        // is inserted under it, and a false result skips the whole conversion.
        if (ParseCommonProperties(ref packageElement)) {
          OutputWindowHelper.WriteLine("Parsing configurations...");
          // Configurations and project outputs are parsed for every project type, ahead of
          // anything that depends on them.
          ParseConfigurations();
          OutputWindowHelper.WriteLine("Parsing project outputs...");
          ParseProjectOutputs();
          // For the project type identified by this GUID, locators, ARP properties and launch
          // conditions are not emitted; the same GUID test recurs below to switch between
          // feature-based output and direct placement.
          if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
            OutputWindowHelper.WriteLine("Parsing locators...");
            ParseLocators();
            if (locatorList.Count > 0) {
              // Each locator becomes a Property whose Id is the locator's property name; the
              // search child added depends on the Type GUID, and a type matching none of the three
              // branches leaves an empty Property.
              foreach (LocatorProperties locatorItem in locatorList) {
                XmlElement locatorPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                AddXmlAttribute(locatorPropertyElement, "Id", locatorItem.Property, wsxContent);
                InsertNewXmlNode(packageElement, locatorPropertyElement, wsxContent);
                // Type GUIDs are compared case-insensitively here; this branch looks up an
                // installed component by its ComponentId GUID.
                if (locatorItem.Type.Equals("{B8A5E33E-1082-4FE2-AC2E-1197791E9409}", StringComparison.InvariantCultureIgnoreCase)) {
                  InsertCommentXmlNode(" The '" + locatorItem.Name + "' Windows Installer Search. ", locatorPropertyElement, wsxContent);
                  XmlElement searchElement = wsxContent.WxsDocument.CreateElement("ComponentSearch", WixFiles.WixNamespaceUri);
                  // A GUID string with hyphens swapped for underscores and a leading underscore
                  // forms a valid WiX identifier, e.g. 0a1b2c3d-1111-2222-3333-444455556666
                  // becomes _0a1b2c3d_1111_2222_3333_444455556666; the underscore matters because
                  // a GUID may start with a digit.
                  AddXmlAttribute(searchElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                  AddXmlAttribute(searchElement, "Guid", locatorItem.ComponentId, wsxContent);
                  InsertNewXmlNode(locatorPropertyElement, searchElement, wsxContent);
                }
                else if (locatorItem.Type.Equals("{CF66B7F7-B7DA-4B08-A67A-233430638C9C}", StringComparison.InvariantCultureIgnoreCase)) {
                  InsertCommentXmlNode(" The '" + locatorItem.Name + "' Registry Search. ", locatorPropertyElement, wsxContent);
                  XmlElement searchElement = wsxContent.WxsDocument.CreateElement("RegistrySearch", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(searchElement, "Id", "_" + CreateNewGuid().Replace("-", "_"),
                    wsxContent);
                  AddXmlAttribute(searchElement, "Root", locatorItem.Root, wsxContent);
                  AddXmlAttribute(searchElement, "Key", locatorItem.RegKey, wsxContent);
                  AddXmlAttribute(searchElement, "Name", locatorItem.Value, wsxContent);
                  // With raw, the property receives the registry data as Windows Installer formats
                  // it, including its type prefixes such as # for numeric values, rather than a
                  // path or file interpretation.
                  AddXmlAttribute(searchElement, "Type", "raw", wsxContent);
                  InsertNewXmlNode(locatorPropertyElement, searchElement, wsxContent);
                }
                else if (locatorItem.Type.Equals("{39E1837C-0DB9-45A2-89C8-438377A77565}", StringComparison.InvariantCultureIgnoreCase)) {
                  InsertCommentXmlNode(" The '" + locatorItem.Name + "' File Search. ", locatorPropertyElement, wsxContent);
                  // The file search is nested inside a DirectorySearch, so Path and Depth decide
                  // where and how deep the FileSearch below looks.
                  XmlElement searchDirectoryElement = wsxContent.WxsDocument.CreateElement("DirectorySearch", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(searchDirectoryElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                  AddXmlAttribute(searchDirectoryElement, "Depth", locatorItem.Depth, wsxContent);
                  AddXmlAttribute(searchDirectoryElement, "Path", locatorItem.Folder, wsxContent);
                  InsertNewXmlNode(locatorPropertyElement, searchDirectoryElement, wsxContent);
                  XmlElement searchFileElement = wsxContent.WxsDocument.CreateElement("FileSearch", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(searchFileElement, "Name", locatorItem.FileName, wsxContent);
                  // Each optional criterion is written only when non-empty, so an unset version,
                  // size, date or language range places no constraint on the search.
                  if (!string.IsNullOrEmpty(locatorItem.MinVersion)) {
                    AddXmlAttribute(searchFileElement, "MinVersion", locatorItem.MinVersion, wsxContent);
                  }
                  if (!string.IsNullOrEmpty(locatorItem.MaxVersion)) {
                    AddXmlAttribute(searchFileElement, "MaxVersion", locatorItem.MaxVersion, wsxContent);
                  }
                  if (!string.IsNullOrEmpty(locatorItem.MinSize)) {
                    AddXmlAttribute(searchFileElement, "MinSize", locatorItem.MinSize, wsxContent);
                  }
                  if (!string.IsNullOrEmpty(locatorItem.MaxSize)) {
                    AddXmlAttribute(searchFileElement, "MaxSize", locatorItem.MaxSize, wsxContent);
                  }
                  if (!string.IsNullOrEmpty(locatorItem.MinDate)) {
                    AddXmlAttribute(searchFileElement, "MinDate", locatorItem.MinDate, wsxContent);
                  }
                  if (!string.IsNullOrEmpty(locatorItem.MaxDate)) {
                    AddXmlAttribute(searchFileElement, "MaxDate", locatorItem.MaxDate, wsxContent);
                  }
                  if (!string.IsNullOrEmpty(locatorItem.Languages)) {
                    AddXmlAttribute(searchFileElement, "Languages", locatorItem.Languages, wsxContent);
                  }
                  InsertNewXmlNode(searchDirectoryElement, searchFileElement, wsxContent);
                }
              }
            }
            // Each non-empty ARP field becomes its own Property under the package; null or empty
            // ones are omitted entirely, which leaves the Windows Installer default in effect.
            if (!string.IsNullOrEmpty(arpComments)) {
              XmlElement propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
              AddXmlAttribute(propertyElement, "Id", "ARPCOMMENTS", wsxContent);
              AddXmlAttribute(propertyElement, "Value", arpComments, wsxContent);
              InsertNewXmlNode(packageElement, propertyElement, wsxContent);
            }
            if (!string.IsNullOrEmpty(arpContact)) {
              XmlElement propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
              AddXmlAttribute(propertyElement, "Id", "ARPCONTACT", wsxContent);
              AddXmlAttribute(propertyElement, "Value", arpContact, wsxContent);
              InsertNewXmlNode(packageElement, propertyElement, wsxContent);
            }
            if (!string.IsNullOrEmpty(arpHelpLink)) {
              XmlElement propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
              AddXmlAttribute(propertyElement, "Id", "ARPHELPLINK", wsxContent);
              AddXmlAttribute(propertyElement, "Value", arpHelpLink, wsxContent);
              InsertNewXmlNode(packageElement, propertyElement, wsxContent);
            }
            if (!string.IsNullOrEmpty(arpUrlInfoAbout)) {
              XmlElement propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
              AddXmlAttribute(propertyElement, "Id", "ARPURLINFOABOUT", wsxContent);
              AddXmlAttribute(propertyElement, "Value", arpUrlInfoAbout, wsxContent);
              InsertNewXmlNode(packageElement, propertyElement, wsxContent);
            }
            if (!string.IsNullOrEmpty(arpHelpTelephone)) {
              XmlElement propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
              AddXmlAttribute(propertyElement, "Id", "ARPHELPTELEPHONE", wsxContent);
              AddXmlAttribute(propertyElement, "Value", arpHelpTelephone, wsxContent);
              InsertNewXmlNode(packageElement, propertyElement, wsxContent);
            }
            // Launch conditions are read only after the locators, so a condition can test a
            // property that one of the searches above sets.
            OutputWindowHelper.WriteLine("Parsing launch conditions...");
            ParseLaunchConditions();
            if (launchConditionList.Count > 0) {
              foreach (LaunchConditionProperties launchConditionItem in launchConditionList) {
                XmlElement propertyRefElement = null;
                XmlElement conditionElement = null;
                // The item's own condition text is used unless a framework version is present, in
                // which case the switch below replaces it completely.
                string conditionText = launchConditionItem.Condition;
                if (!string.IsNullOrEmpty(launchConditionItem.ShortFrameworkVersion)) {
                  // A PropertyRef only pulls in a property defined elsewhere by Id; it is inserted
                  // into the package only when a framework version was given.
                  propertyRefElement = wsxContent.WxsDocument.CreateElement("PropertyRef", WixFiles.WixNamespaceUri);
                  // Versions map to property Ids: v3.0, v3.5 and v4.0 each have their own, with a
                  // Client profile choice for the last two; any other non-empty value, e.g. v2.0
                  // or v4.5, falls to the default NETFRAMEWORK20 branch.
                  switch (launchConditionItem.ShortFrameworkVersion) {
                    case "v3.0":
                      AddXmlAttribute(propertyRefElement, "Id", "NETFRAMEWORK30", wsxContent);
                      // Prefixing with Installed OR lets repair and uninstall of an already
                      // installed product pass even when the framework test fails, since Windows
                      // Installer sets Installed for a product present on the machine.
                      conditionText = "Installed OR NETFRAMEWORK30";
                      break;
                    case "v3.5":
                      // The profile match is case-insensitive and only the exact value Client
                      // selects the client property; any other profile selects the full framework.
                      if (launchConditionItem.FrameworkProfile.Equals("Client", StringComparison.InvariantCultureIgnoreCase)) {
                        AddXmlAttribute(propertyRefElement, "Id", "NETFRAMEWORK35_CLIENT", wsxContent);
                        conditionText = "Installed OR NETFRAMEWORK35_CLIENT";
                      }
                      else {
                        AddXmlAttribute(propertyRefElement, "Id", "NETFRAMEWORK35", wsxContent);
                        conditionText = "Installed OR NETFRAMEWORK35";
                      }
                      break;
                    case "v4.0":
                      if (launchConditionItem.FrameworkProfile.Equals("Client", StringComparison.InvariantCultureIgnoreCase)) {
                        AddXmlAttribute(propertyRefElement, "Id", "NETFRAMEWORK40CLIENT", wsxContent);
                        conditionText = "Installed OR NETFRAMEWORK40CLIENT";
                      }
                      else {
                        AddXmlAttribute(propertyRefElement, "Id", "NETFRAMEWORK40FULL", wsxContent);
                        conditionText = "Installed OR NETFRAMEWORK40FULL";
                      }
                      break;
                    default:
                      AddXmlAttribute(propertyRefElement, "Id", "NETFRAMEWORK20", wsxContent);
                      conditionText = "Installed OR NETFRAMEWORK20";
                      break;
                  }
                  InsertNewXmlNode(packageElement, propertyRefElement, wsxContent);
                }
                // A Condition is written only when there is text, so an item with neither
                // condition nor framework version produces no element; a CDATA section keeps
                // characters like < and & in the expression unescaped.
                if (!string.IsNullOrEmpty(conditionText)) {
                  conditionElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(conditionElement, "Message", launchConditionItem.Message, wsxContent);
                  conditionElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(conditionText));
                  InsertNewXmlNode(packageElement, conditionElement, wsxContent);
                }
                // The descriptive comment is attached to the PropertyRef when one exists,
                // otherwise to the Condition, so each launch condition gets one label.
                if (propertyRefElement != null) {
                  InsertCommentXmlNode(" The '" + launchConditionItem.Name + "' launch condition. ",
                    propertyRefElement, wsxContent);
                }
                else if (conditionElement != null) {
                  InsertCommentXmlNode(" The '" + launchConditionItem.Name + "' launch condition. ",
                    conditionElement, wsxContent);
                }
              }
            }
          }
          OutputWindowHelper.WriteLine("Parsing file system...");
          // ParseFiles fills fileList, which is keyed by normalized Id; the lookups by entry key,
          // icon file Id and custom action object below all depend on that keying.
          ParseFiles();
          // mergeIdList is filled by ParseMergeModules and componentIdList by ParseDirectories;
          // both are read when the feature and the FileSystem group are built.
          List<string> mergeIdList = new List<string>();
          List<string> componentIdList = new List<string>();
          // Keyed by ProjectReferenceName, so two outputs that share a name leave only the last
          // one, and SortedList orders the later ComponentGroupRefs alphabetically by that name.
          SortedList<string, FileProperties> projectReferenceList = new SortedList<string, FileProperties>();
          // Collects every icon Id and source path from file types, shortcuts and the product
          // icon; keys are unique, so each Icon element is written once.
          SortedList<string, string> iconReferenceList = new SortedList<string, string>();
          if (fileList.Count > 0) {
            OutputWindowHelper.WriteLine("Parsing file types...");
            // File types are parsed only when there are files, and before the passes below that
            // read each file's FileTypes.
            ParseFileTypes();
            OutputWindowHelper.WriteLine("Resolving project references...");
            FileProperties ownerFile;
            // First pass: project outputs get their paths resolved and may be redirected into a
            // web project's bin folder; plain COM-registered files only receive a shared id.
            foreach (FileProperties fileItem in fileList.Values) {
              if (!string.IsNullOrEmpty(fileItem.ProjectOutputGuid)) {
                OutputWindowHelper.WriteLine(string.Format("Processing the project output with the Id={0} and OutputGroupName={1}...",
                  fileItem.ProjectOutputGuid, fileItem.ProjectOutputGroupValue.ToString()));
                if (fileItem.ProjectOutputGroupValue == WiXProjectOutputGroups.Binaries) {
                  // Binaries outputs get a generated SharedFileId; the custom-action pass later
                  // uses it as the binary key and prefixes it with com for the component
                  // condition.
                  fileItem.SharedFileId = "_" + CreateNewGuid().Replace("-", "_");
                }
                string projectInfo = GetProjectInfo(fileItem);
                if (!string.IsNullOrEmpty(projectInfo)) {
                  // GetProjectInfo returns semicolon-separated fields: [0] project name, [1]
                  // project output path, [2] target file, and optionally [4] web; e.g.
                  // Lib;C:\src\Lib;bin\Lib.dll;x;web. Fewer than three fields skips all path
                  // resolution.
                  string[] projectParams = projectInfo.Split(new char[] { ';' });
                  if (projectParams.Length >= 3) {
                    fileItem.ProjectOutputNameOriginal = projectParams[0];
                    OutputWindowHelper.Write(string.Format("The project name is '{0}'.",
                      fileItem.ProjectOutputNameOriginal));
                    // Besides the normalized name, NormalizeProjectOutputName fills
                    // ProjectVariableName and ProjectReferenceTag through ref; the variable name
                    // later forms $(var.Name.TargetPath).
                    fileItem.ProjectReferenceName = NormalizeProjectOutputName(projectParams[0], fileItem.ProjectOutputGuid,
                      fileItem.Folder, fileItem.ProjectOutputGroupValue, ref fileItem.ProjectVariableName, ref fileItem.ProjectReferenceTag);
                    fileItem.ProjectOutputPath = projectParams[1];
                    string tempProjectOutputTargetFile = projectParams[2].Trim();
                    if (!string.IsNullOrEmpty(tempProjectOutputTargetFile)) {
                      // A relative target is resolved against the project output path, e.g.
                      // C:\src\Lib plus bin\Lib.dll gives C:\src\Lib\bin\Lib.dll.
                      if (!Path.IsPathRooted(tempProjectOutputTargetFile)) {
                        tempProjectOutputTargetFile = Path.GetFullPath(Path.Combine(fileItem.ProjectOutputPath, tempProjectOutputTargetFile));
                      }
                      fileItem.ProjectOutputTargetDir = Path.GetDirectoryName(tempProjectOutputTargetFile);
                      // The target directory is re-expressed relative to the WiX project directory
                      // with any trailing backslash trimmed, so with C:\src\Setup as the WiX
                      // directory a result of ..\Lib\bin combines to ..\Lib\bin\Lib.dll.
                      string projectRelativeDir = GetRelativeDirectory(WiXProjectDirectory, fileItem.ProjectOutputTargetDir);
                      if (projectRelativeDir.EndsWith("\\")) {
                        projectRelativeDir = projectRelativeDir.Substring(0, projectRelativeDir.Length - 1);
                      }
                      fileItem.ProjectOutputTargetFile = Path.Combine(projectRelativeDir, Path.GetFileName(tempProjectOutputTargetFile));
                    }
                    else if (!string.IsNullOrEmpty(fileItem.ProjectReferenceName)) {
                      DTEHelperObject.ReportWarning("Could not find the project path. Project name: " +
                        fileItem.ProjectOutputNameOriginal + ".");
                    }
                    else {
                      DTEHelperObject.ReportWarning("Could not find the project path. Project GUID: " +
                        fileItem.ProjectOutputGuid + ".");
                    }
                    // Index 4 exists only when there are more than four fields; for web project
                    // binaries the file is moved to the folder's bin subfolder when one exists.
                    if (projectParams.Length > 4 && projectParams[4] == "web" && fileItem.ProjectOutputGroupValue == WiXProjectOutputGroups.Binaries) {
                      XmlElement folderElement = FindFolderById(fileItem.Folder);
                      if (folderElement != null && folderElement.HasChildNodes) {
                        // Only the first Folders child is examined, and within it the first
                        // subfolder named bin (case-insensitive) wins; its element name becomes
                        // the new Folder, and its Property attribute, if present, the
                        // FolderProperty.
                        foreach (XmlNode childNode in folderElement.ChildNodes) {
                          if (childNode.Name.Equals("Folders", StringComparison.InvariantCultureIgnoreCase)) {
                            foreach (XmlNode subChildNode in childNode.ChildNodes) {
                              XmlAttribute nameAttribute = subChildNode.Attributes["Name"];
                              if (nameAttribute != null && nameAttribute.Value.Equals("bin",
                                StringComparison.InvariantCultureIgnoreCase)) {
                                fileItem.Folder = NormalizeId(subChildNode.Name);
                                XmlAttribute xmlAttribute = subChildNode.Attributes["Property"];
                                if (xmlAttribute == null) {
                                  break;
                                }
                                fileItem.FolderProperty = NormalizeId(xmlAttribute.Value);
                                break;
                              }
                            }
                            break;
                          }
                        }
                      }
                    }
                  }
                  // Success is reported whenever project info was found, even if too few fields
                  // were present to resolve anything.
                  OutputWindowHelper.WriteLine("Success.");
                }
                else {
                  DTEHelperObject.ReportWarning("Could not find the project reference. Project GUID: " +
                    fileItem.ProjectOutputGuid + ".");
                }
                // Only outputs that resolved a reference name and are not excluded become
                // ComponentGroupRef entries in the FileSystem group.
                if (!string.IsNullOrEmpty(fileItem.ProjectReferenceName) && !fileItem.Exclude) {
                  projectReferenceList[fileItem.ProjectReferenceName] = fileItem;
                }
              }
              else if (fileItem.Register == "COM" || fileItem.Register == "COMRelativePath") {
                fileItem.SharedFileId = "_" + CreateNewGuid().Replace("-", "_");
              }
            }
            OutputWindowHelper.WriteLine("Searching for dependent files...");
            // Hierarchy entries pair an MsmKey with an OwnerKey; without a Hierarchy element,
            // owner linking, file-type icon collection and dependency resolution are all skipped.
            XmlElement hierarchyElement = xmlContent.DocumentElement["Hierarchy"];
            if (hierarchyElement != null) {
              foreach (FileProperties fileItem in fileList.Values) {
                if (fileItem.IsDependency) {
                  // Keys from the hierarchy are normalized with NormalizeId so they compare with
                  // fileList keys and file Ids in the same form.
                  for (int i = 0; i < hierarchyElement.ChildNodes.Count; i++) {
                    string msmKey = NormalizeId(GetXmlAttributeValue((XmlElement)hierarchyElement.ChildNodes[i], "MsmKey"));
                    if (fileItem.Id.Equals(msmKey, StringComparison.InvariantCultureIgnoreCase)) {
                      string entryKey = NormalizeId(GetXmlAttributeValue((XmlElement)hierarchyElement.ChildNodes[i], "OwnerKey"));
                      // Entries whose owner key is _UNDEFINED are passed over and scanning
                      // continues; a key missing from fileList only warns, so a later matching
                      // entry can still supply the owner.
                      if (!entryKey.Equals("_UNDEFINED", StringComparison.InvariantCultureIgnoreCase)) {
                        if (fileList.ContainsKey(entryKey)) {
                          ownerFile = fileList[entryKey];
                          if (ownerFile != null) {
                            // The link is kept both ways, and the loop stops at the first owner
                            // found, so a dependency listed under several owners belongs to the
                            // first only.
                            fileItem.Owner = ownerFile;
                            if (ownerFile.Dependencies == null) {
                              ownerFile.Dependencies = new List<FileProperties>();
                            }
                            ownerFile.Dependencies.Add(fileItem);
                            break;
                          }
                        }
                        else {
                          DTEHelperObject.ReportWarning("Could not find the owner of the '" + fileItem.TargetName + "' dependent file.");
                        }
                      }
                    }
                  }
                }
                else if (fileItem.FileTypes != null && fileItem.FileTypes.Count > 0) {
                  OutputWindowHelper.WriteLine(string.Format("Populating the list of icons for file types associated with the '{0}' file...",
                    fileItem.TargetName));
                  foreach (FileTypeProperties fileTypeItem in fileItem.FileTypes) {
                    if (!string.IsNullOrEmpty(fileTypeItem.IconFileId) && fileList.ContainsKey(fileTypeItem.IconFileId)) {
                      FileProperties iconFile = fileList[fileTypeItem.IconFileId];
                      if (!string.IsNullOrEmpty(iconFile.SourcePath)) {
                        int iconIndex = 0;
                        // A missing or non-numeric IconIndex leaves iconIndex at 0, which selects
                        // the whole-file branch below instead of extracting one icon.
                        int.TryParse(fileTypeItem.IconIndex, out iconIndex);
                        if (iconIndex > 0) {
                          // The Id is the icon file's Id from its last underscore onward plus the
                          // index, e.g. file Id _5A1C and index 2 give _5A1C2.
                          fileTypeItem.IconId = iconFile.Id.Substring(iconFile.Id.LastIndexOf('_')) + iconIndex.ToString();
                          if (!iconReferenceList.ContainsKey(fileTypeItem.IconId)) {
                            // The extracted icon is referenced as Resources\name.index.ico, e.g.
                            // source app.exe with index 2 gives Resources\app.2.ico.
                            string iconFileName = Path.GetFileNameWithoutExtension(iconFile.SourcePath) + "." + iconIndex.ToString() + ".ico";
                            iconReferenceList[fileTypeItem.IconId] = Path.Combine("Resources", iconFileName);
                            // Extraction is set up once per icon file; later indexes of the same
                            // file only append to IconResIds, and an index is appended only the
                            // first time its Icon Id appears.
                            if (iconFile.IconResIds == null) {
                              iconFile.IconResIds = new List<int>();
                              string srcFile;
                              // Project outputs are read from their resolved target file, other
                              // files from SourcePath; relative paths are anchored to the WiX
                              // project directory.
                              if (!string.IsNullOrEmpty(iconFile.ProjectOutputGuid)) {
                                srcFile = iconFile.ProjectOutputTargetFile;
                              }
                              else {
                                srcFile = iconFile.SourcePath;
                              }
                              if (!Path.IsPathRooted(srcFile)) {
                                srcFile = Path.GetFullPath(Path.Combine(WiXProjectDirectory, srcFile));
                              }
                              try {
                                iconFile.IconResources = new IconExtractor(srcFile);
                              }
                              catch (Exception ex) {
                                DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore(
                                  "IconExtractor error.", ex));
                              }
                            }
                            iconFile.IconResIds.Add(iconIndex);
                          }
                        }
                        else {
                          // Index 0 references the source file directly under the bare suffix Id,
                          // e.g. _5A1C, with no extraction.
                          fileTypeItem.IconId = iconFile.Id.Substring(iconFile.Id.LastIndexOf('_'));
                          if (!iconReferenceList.ContainsKey(fileTypeItem.IconId)) {
                            iconReferenceList[fileTypeItem.IconId] = iconFile.SourcePath;
                          }
                        }
                      }
                      else {
                        DTEHelperObject.ReportWarning("Could not find the source path of the '" + iconFile.TargetName + "' file.");
                      }
                    }
                  }
                  OutputWindowHelper.WriteLine("Success.");
                }
              }
              OutputWindowHelper.WriteLine("Resolving dependencies...");
              // Runs after every owner link is made, so a dependency with Owner still null truly
              // had no owner; excluded ones are skipped, and owners pass their whole dependency
              // lists on.
              foreach (FileProperties fileItem in fileList.Values) {
                if (fileItem.IsDependency) {
                  if (fileItem.Owner == null && !fileItem.Exclude) {
                    ResolveDependentFile(fileItem);
                  }
                }
                else if (fileItem.Dependencies != null) {
                  ResolveDependencies(fileItem.Dependencies);
                }
              }
              OutputWindowHelper.WriteLine("All dependencies have been processed.");
            }
            OutputWindowHelper.WriteLine("Parsing shortcuts...");
            // Shortcut icons are added to the same iconReferenceList, which must happen before the
            // Icon elements are written below.
            ParseShortcuts(iconReferenceList);
            // The product icon follows the same Id and resource rules as file-type icons, driven
            // by arpProductIcon as a fileList key and arpIconIndex as the index text.
            if (!string.IsNullOrEmpty(arpProductIcon) && fileList.ContainsKey(arpProductIcon)) {
              FileProperties iconFile = fileList[arpProductIcon];
              if (!string.IsNullOrEmpty(iconFile.SourcePath)) {
                int iconIndex = 0;
                string productIconRefId = string.Empty;
                int.TryParse(arpIconIndex, out iconIndex);
                if (iconIndex > 0) {
                  productIconRefId = iconFile.Id.Substring(iconFile.Id.LastIndexOf('_')) + iconIndex.ToString();
                  if (!iconReferenceList.ContainsKey(productIconRefId)) {
                    string iconFileName = Path.GetFileNameWithoutExtension(iconFile.SourcePath) + "." + iconIndex.ToString() + ".ico";
                    iconReferenceList[productIconRefId] = Path.Combine("Resources", iconFileName);
                    if (iconFile.IconResIds == null) {
                      iconFile.IconResIds = new List<int>();
                      string srcFile;
                      if (!string.IsNullOrEmpty(iconFile.ProjectOutputGuid)) {
                        srcFile = iconFile.ProjectOutputTargetFile;
                      }
                      else {
                        srcFile = iconFile.SourcePath;
                      }
                      if (!Path.IsPathRooted(srcFile)) {
                        srcFile = Path.GetFullPath(Path.Combine(WiXProjectDirectory, srcFile));
                      }
                      try {
                        iconFile.IconResources = new IconExtractor(srcFile);
                      }
                      catch (Exception ex) {
                        DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore(
                          "IconExtractor error.", ex));
                      }
                    }
                    iconFile.IconResIds.Add(iconIndex);
                  }
                }
                else {
                  productIconRefId = iconFile.Id.Substring(iconFile.Id.LastIndexOf('_'));
                  if (!iconReferenceList.ContainsKey(productIconRefId)) {
                    iconReferenceList[productIconRefId] = iconFile.SourcePath;
                  }
                }
                if (!string.IsNullOrEmpty(productIconRefId)) {
                  XmlElement propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(propertyElement, "Id", "ARPPRODUCTICON", wsxContent);
                  // ARPPRODUCTICON takes the Icon Id as the element's text content, so it must
                  // match one of the Icon elements written below.
                  propertyElement.AppendChild(wsxContent.WxsDocument.CreateTextNode(productIconRefId));
                  InsertNewXmlNode(packageElement, propertyElement, wsxContent);
                }
              }
            }
            // One Icon element per unique key, in the sorted order of SortedList; all of this
            // happens only when fileList had entries.
            if (iconReferenceList.Count > 0) {
              foreach (string iconReferenceItem in iconReferenceList.Keys) {
                XmlElement iconElement = wsxContent.WxsDocument.CreateElement("Icon", WixFiles.WixNamespaceUri);
                AddXmlAttribute(iconElement, "Id", iconReferenceItem, wsxContent);
                AddXmlAttribute(iconElement, "SourceFile", iconReferenceList[iconReferenceItem], wsxContent);
                InsertNewXmlNode(packageElement, iconElement, wsxContent);
              }
            }
          }
          XmlElement actionElement;
          // An error-type custom action named PreventDowngrading goes with the NEWPRODUCTFOUND
          // detection emitted in the Upgrade section later.
          if (detectNewerInstalledVersion) {
            actionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
            AddXmlAttribute(actionElement, "Id", "PreventDowngrading", wsxContent);
            AddXmlAttribute(actionElement, "Error", "Newer version already installed.", wsxContent);
            InsertNewXmlNode(packageElement, actionElement, wsxContent);
          }
          if (isWebType) {
            // Only the exact value x86 picks the 32-bit DLL; any other platform value, including
            // an empty one, picks the 64-bit one.
            string resourcesBinaryDir = Path.Combine("Resources", "Binary");
            XmlElement binaryElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
            AddXmlAttribute(binaryElement, "Id", "ADXDPCADLL", wsxContent);
            if (targetPlatform == "x86") {
              AddXmlAttribute(binaryElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca.dll"), wsxContent);
            }
            else {
              AddXmlAttribute(binaryElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca64.dll"), wsxContent);
            }
            InsertNewXmlNode(packageElement, binaryElement, wsxContent);
            InsertCommentXmlNode(" The web site custom actions. ", binaryElement, wsxContent);
            actionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
            // Five custom actions share the ADXDPCADLL binary; the last two are marked
            // firstSequence so Windows Installer runs them only in the first sequence that reaches
            // them.
            AddXmlAttribute(actionElement, "Id", "WEBCA_GatherWebSites", wsxContent);
            AddXmlAttribute(actionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
            AddXmlAttribute(actionElement, "DllEntry", "GatherWebSites", wsxContent);
            InsertNewXmlNode(packageElement, actionElement, wsxContent);
            actionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
            AddXmlAttribute(actionElement, "Id", "WEBCA_GatherAppPools", wsxContent);
            AddXmlAttribute(actionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
            AddXmlAttribute(actionElement, "DllEntry", "GatherAppPools", wsxContent);
            InsertNewXmlNode(packageElement, actionElement, wsxContent);
            actionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
            AddXmlAttribute(actionElement, "Id", "WEBCA_CreateURLs", wsxContent);
            AddXmlAttribute(actionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
            AddXmlAttribute(actionElement, "DllEntry", "CreateURLs", wsxContent);
            InsertNewXmlNode(packageElement, actionElement, wsxContent);
            actionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
            AddXmlAttribute(actionElement, "Id", "WEBCA_SetTARGETSITE", wsxContent);
            AddXmlAttribute(actionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
            AddXmlAttribute(actionElement, "DllEntry", "SetTARGETSITE", wsxContent);
            AddXmlAttribute(actionElement, "Execute", "firstSequence", wsxContent);
            InsertNewXmlNode(packageElement, actionElement, wsxContent);
            actionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
            AddXmlAttribute(actionElement, "Id", "WEBCA_SetTARGETAPPPOOL", wsxContent);
            AddXmlAttribute(actionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
            AddXmlAttribute(actionElement, "DllEntry", "SetTARGETAPPPOOL", wsxContent);
            AddXmlAttribute(actionElement, "Execute", "firstSequence", wsxContent);
            InsertNewXmlNode(packageElement, actionElement, wsxContent);
            // The two firstSequence actions are recorded with sequence numbers and conditions that
            // hold only while their property is still empty; AlreadyAdded stops the folder-action
            // loop below from writing a second CustomAction with the same Id.
            FolderCustomActionProperties customActionFolder = new FolderCustomActionProperties();
            customActionFolder.Id = "WEBCA_SetTARGETSITE";
            customActionFolder.BinaryKey = "ADXDPCADLL";
            customActionFolder.DllEntry = "SetTARGETSITE";
            customActionFolder.Execute = "firstSequence";
            customActionFolder.Sequence = "752";
            customActionFolder.Condition = "TARGETSITE=\"\"";
            customActionFolder.AlreadyAdded = true;
            folderCustomActionList.Add(customActionFolder);
            customActionFolder = new FolderCustomActionProperties();
            customActionFolder.Id = "WEBCA_SetTARGETAPPPOOL";
            customActionFolder.BinaryKey = "ADXDPCADLL";
            customActionFolder.DllEntry = "SetTARGETAPPPOOL";
            customActionFolder.Execute = "firstSequence";
            customActionFolder.Sequence = "757";
            // The app-pool setter also requires NOT Installed, so unlike the site setter it
            // applies only on a first install.
            customActionFolder.Condition = "NOT Installed AND TARGETAPPPOOL=\"\"";
            customActionFolder.AlreadyAdded = true;
            folderCustomActionList.Add(customActionFolder);
          }
          OutputWindowHelper.WriteLine("Parsing custom actions...");
          // Two passes over customActionList follow: the first creates shared Binary elements, and
          // the second builds CustomAction elements that check each file's BinaryElement, so every
          // Binary must exist before any action is written.
          ParseCustomActions();
          if (customActionList.Count > 0) {
            FileProperties customFileItem;
            foreach (CustomActionProperties customItem in customActionList.Values) {
              // Actions whose Object is not a key in fileList are skipped in both passes.
              if (fileList.ContainsKey(customItem.Object)) {
                customFileItem = fileList[customItem.Object];
                if (customItem.InstallerClass) {
                  // The supportManagedCustomActions flag ensures the managed support binaries and
                  // CA_CreateConfig are written once, on the first installer-class action; later
                  // it also blocks the duplicate ADXDPCADLL and schedules CA_CreateConfig.
                  if (!supportManagedCustomActions) {
                    supportManagedCustomActions = true;
                    string resourcesBinaryDir = Path.Combine("Resources", "Binary");
                    // A DTE major version of 10 or more sets the managed runtime to v4.0;
                    // otherwise managedRuntimeVersion keeps its prior value.
                    if (_dteMajorVersion >= 10) {
                      managedRuntimeVersion = "v4.0";
                    }
                    XmlElement installUtilBinaryElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(installUtilBinaryElement, "Id", "InstallUtil", wsxContent);
                    AddXmlAttribute(installUtilBinaryElement, "SourceFile", Path.Combine(resourcesBinaryDir, "InstallUtil"), wsxContent);
                    InsertNewXmlNode(packageElement, installUtilBinaryElement, wsxContent);
                    InsertCommentXmlNode(" The support for managed custom actions. ", installUtilBinaryElement, wsxContent);
                    XmlElement binaryElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(binaryElement, "Id", "InstallUtilConfig", wsxContent);
                    AddXmlAttribute(binaryElement, "SourceFile", Path.Combine(resourcesBinaryDir, "InstallUtilConfig"), wsxContent);
                    InsertNewXmlNode(packageElement, binaryElement, wsxContent);
                    // For web projects ADXDPCADLL was already written above, so it is not added a
                    // second time here.
                    if (!isWebType) {
                      binaryElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                      AddXmlAttribute(binaryElement, "Id", "ADXDPCADLL", wsxContent);
                      if (targetPlatform == "x86") {
                        AddXmlAttribute(binaryElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca.dll"), wsxContent);
                      }
                      else {
                        AddXmlAttribute(binaryElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca64.dll"), wsxContent);
                      }
                      InsertNewXmlNode(packageElement, binaryElement, wsxContent);
                    }
                    XmlElement customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(customActionElement, "Id", "CA_CreateConfig", wsxContent);
                    AddXmlAttribute(customActionElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                    AddXmlAttribute(customActionElement, "DllEntry", "GetConfig", wsxContent);
                    InsertNewXmlNode(packageElement, customActionElement, wsxContent);
                  }
                }
                else if (customFileItem.Exclude && customFileItem.BinaryElement == null) {
                  customFileItem.BinaryElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(customFileItem.BinaryElement, "Id", customFileItem.Id, wsxContent);
                  if (!string.IsNullOrEmpty(customFileItem.ProjectOutputTargetFile)) {
                    // Project outputs point at the preprocessor variable, e.g. ProjectVariableName
                    // Lib gives $(var.Lib.TargetPath); other files use their SourcePath.
                    AddXmlAttribute(customFileItem.BinaryElement, "SourceFile",
                      "$(var." + customFileItem.ProjectVariableName + ".TargetPath)", wsxContent);
                  }
                  else {
                    AddXmlAttribute(customFileItem.BinaryElement, "SourceFile", customFileItem.SourcePath, wsxContent);
                  }
                  InsertNewXmlNode(packageElement, customFileItem.BinaryElement, wsxContent);
                }
              }
            }
            foreach (CustomActionProperties customItem in customActionList.Values) {
              if (fileList.ContainsKey(customItem.Object)) {
                customFileItem = fileList[customItem.Object];
                XmlElement setPropertyElement = null;
                string binaryKey;
                string propKey;
                // Key choice: an excluded project output with a Binary, or one without
                // SharedFileId, uses its file Id for both keys; otherwise the SharedFileId is the
                // binary key and com plus it the component key; non-project files use their Id and
                // com plus Id.
                if (!string.IsNullOrEmpty(customFileItem.ProjectOutputGuid)) {
                  if (customFileItem.Exclude && customFileItem.BinaryElement != null ||
                    string.IsNullOrEmpty(customFileItem.SharedFileId)) {
                    binaryKey = customFileItem.Id;
                    propKey = binaryKey;
                  }
                  else {
                    binaryKey = customFileItem.SharedFileId;
                    propKey = "com" + binaryKey;
                  }
                }
                else {
                  binaryKey = customFileItem.Id;
                  propKey = "com" + binaryKey;
                }
                XmlElement customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                // Installer-class actions are named Identifier.InstallAction, e.g. _X.Install, so
                // one file can carry separate Install, Commit, Rollback and Uninstall actions;
                // others use Identifier alone.
                if (customItem.InstallerClass) {
                  AddXmlAttribute(customActionElement, "Id", customItem.Identifier + "." + customItem.InstallAction, wsxContent);
                }
                else {
                  AddXmlAttribute(customActionElement, "Id", customItem.Identifier, wsxContent);
                }
                InsertNewXmlNode(packageElement, customActionElement, wsxContent);
                InsertCommentXmlNode(" The '" + customItem.Name + "' custom action. ",
                  customActionElement, wsxContent);
                // A Binary-based action has no installed component to test, so it is gated on the
                // REMOVE property: REMOVE~="ALL" is a case-insensitive test for full removal.
                if (customFileItem.BinaryElement != null) {
                  AddXmlAttribute(customActionElement, "BinaryKey", binaryKey, wsxContent);
                  if (string.IsNullOrEmpty(customItem.Condition)) {
                    if (customItem.InstallAction != "Uninstall") {
                      customItem.Condition = "NOT REMOVE~=\"ALL\"";
                    }
                    else {
                      customItem.Condition = "REMOVE~=\"ALL\" AND ProductState <> 1";
                    }
                  }
                  else if (customItem.InstallAction != "Uninstall") {
                    // An existing condition is parenthesized before the extra clause is appended,
                    // so A OR B becomes (A OR B) AND NOT REMOVE~="ALL" instead of letting OR bind
                    // to the new clause.
                    customItem.Condition = "(" + customItem.Condition + ") AND NOT REMOVE~=\"ALL\"";
                  }
                  else {
                    customItem.Condition = "(" + customItem.Condition + ") AND REMOVE~=\"ALL\" AND ProductState <> 1";
                  }
                }
                else {
                  // Installer-class actions get no FileKey because their BinaryKey is set to
                  // InstallUtil in the file-type switch below.
                  if (!customItem.InstallerClass) {
                    AddXmlAttribute(customActionElement, "FileKey", binaryKey, wsxContent);
                  }
                  if (string.IsNullOrEmpty(customItem.Condition)) {
                    if (customItem.InstallAction != "Uninstall") {
                      // The $ prefix reads a component's requested action state: greater than 2
                      // means it is being installed locally or run from source, and 2 means it is
                      // being removed; propKey is therefore used as a Component Id.
                      customItem.Condition = "$" + propKey + ">2";
                    }
                    else {
                      customItem.Condition = "$" + propKey + "=2";
                    }
                  }
                  else {
                    if (customItem.InstallAction != "Uninstall") {
                      customItem.Condition = "(" + customItem.Condition + ") AND $" + propKey + ">2";
                    }
                    else {
                      customItem.Condition = "(" + customItem.Condition + ") AND $" + propKey + "=2";
                    }
                  }
                }
                // Install and Uninstall run deferred, Commit and Rollback in their own phases; any
                // other InstallAction leaves Execute unset, which WiX treats as immediate.
                switch (customItem.InstallAction) {
                  case "Install":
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
                // File types other than DLL, EXE, JS and VBS get no entry point, command or script
                // attribute.
                switch (customItem.FileType) {
                  case "DLL":
                  case "EXE":
                    if (customItem.InstallerClass) {
                      AddXmlAttribute(customActionElement, "BinaryKey", "InstallUtil", wsxContent);
                      AddXmlAttribute(customActionElement, "DllEntry", "ManagedInstall", wsxContent);
                      AddXmlAttribute(customActionElement, "Impersonate", "no", wsxContent);
                      // Deferred actions read their data from a property named after their own Id,
                      // so this companion action sets the property Identifier.InstallAction to the
                      // InstallUtil command line.
                      setPropertyElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                      AddXmlAttribute(setPropertyElement, "Id", customItem.Identifier +
                        "." + customItem.InstallAction + ".SetProperty", wsxContent);
                      AddXmlAttribute(setPropertyElement, "Property", customItem.Identifier +
                        "." + customItem.InstallAction, wsxContent);
                      string customData = customItem.CustomActionData.Trim();
                      // With install, data /x=1 and key _K, the format gives
                      // /installtype=notransaction /action=install /LogFile= /x=1 "[#_K]"
                      // "[VSDFxConfigFile]"; [#_K] expands to the full path of the file keyed _K,
                      // and empty data leaves just the separating space after /LogFile=.
                      string commandData = "/installtype=notransaction /action={0} /LogFile= {1}\"[#{2}]\" \"[VSDFxConfigFile]\"";
                      string commandAction = customItem.InstallAction.ToLowerInvariant();
                      string parameterData;
                      if (!string.IsNullOrEmpty(customData)) {
                        parameterData = customData + " ";
                      }
                      else {
                        parameterData = string.Empty;
                      }
                      string commandText = string.Format(commandData, commandAction, parameterData, binaryKey);
                      AddXmlAttribute(setPropertyElement, "Value", commandText, wsxContent);
                      InsertNewXmlNode(packageElement, setPropertyElement, wsxContent);
                    }
                    else {
                      if (customItem.FileType == "DLL") {
                        AddXmlAttribute(customActionElement, "DllEntry", customItem.EntryPoint, wsxContent);
                        AddXmlAttribute(customActionElement, "Impersonate", "no", wsxContent);
                        // For DLL actions, trimmed CustomActionData is passed through a property
                        // named Identifier, the same Id as the action, and only when the trimmed
                        // text is non-empty.
                        string customData = customItem.CustomActionData.Trim();
                        if (!string.IsNullOrEmpty(customData)) {
                          setPropertyElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                          AddXmlAttribute(setPropertyElement, "Id", customItem.Identifier +
                            ".SetProperty", wsxContent);
                          AddXmlAttribute(setPropertyElement, "Property", customItem.Identifier, wsxContent);
                          AddXmlAttribute(setPropertyElement, "Value", customData, wsxContent);
                          InsertNewXmlNode(packageElement, setPropertyElement, wsxContent);
                        }
                      }
                      else {
                        AddXmlAttribute(customActionElement, "ExeCommand", customItem.Arguments, wsxContent);
                        // Only a source file named adxregistrator.exe (case-insensitive) runs
                        // impersonated as the installing user; every other EXE runs with
                        // Impersonate set to no.
                        if (Path.GetFileName(customFileItem.SourcePath).Equals(
                          "adxregistrator.exe", StringComparison.InvariantCultureIgnoreCase)) {
                          AddXmlAttribute(customActionElement, "Impersonate", "yes", wsxContent);
                        }
                        else {
                          AddXmlAttribute(customActionElement, "Impersonate", "no", wsxContent);
                        }
                        string customData = customItem.CustomActionData.Trim();
                        if (!string.IsNullOrEmpty(customData)) {
                          setPropertyElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                          AddXmlAttribute(setPropertyElement, "Id", customItem.Identifier +
                            ".SetProperty", wsxContent);
                          AddXmlAttribute(setPropertyElement, "Property", customItem.Identifier, wsxContent);
                          AddXmlAttribute(setPropertyElement, "Value", customData, wsxContent);
                          InsertNewXmlNode(packageElement, setPropertyElement, wsxContent);
                        }
                      }
                    }
                    break;
                  case "JS":
                  case "VBS":
                    // The script call attribute is written with an empty value; unlike DLL and EXE
                    // actions, CustomActionData is used without trimming here.
                    if (customItem.FileType.Equals("JS")) {
                      AddXmlAttribute(customActionElement, "JScriptCall", string.Empty, wsxContent);
                    }
                    else if (customItem.FileType.Equals("VBS")) {
                      AddXmlAttribute(customActionElement, "VBScriptCall", string.Empty, wsxContent);
                    }
                    AddXmlAttribute(customActionElement, "Impersonate", "no", wsxContent);
                    if (!string.IsNullOrEmpty(customItem.CustomActionData)) {
                      setPropertyElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                      AddXmlAttribute(setPropertyElement, "Id", customItem.Identifier +
                        ".SetProperty", wsxContent);
                      AddXmlAttribute(setPropertyElement, "Property", customItem.Identifier, wsxContent);
                      AddXmlAttribute(setPropertyElement, "Value", customItem.CustomActionData, wsxContent);
                      InsertNewXmlNode(packageElement, setPropertyElement, wsxContent);
                    }
                    break;
                }
              }
            }
          }
          // TARGETDIR named SourceDir is the root every Directory element must sit under; the
          // comment inserted for it becomes the nextNode anchor used below.
          XmlElement targetDirElement = wsxContent.WxsDocument.CreateElement("Directory", WixFiles.WixNamespaceUri);
          AddXmlAttribute(targetDirElement, "Id", "TARGETDIR", wsxContent);
          AddXmlAttribute(targetDirElement, "Name", "SourceDir", wsxContent);
          InsertNewXmlNode(packageElement, targetDirElement, wsxContent);
          nextNode = InsertCommentXmlNode(" The directory tree of the installation package. ", targetDirElement, wsxContent);
          // The field is set as well as the local, so other methods of the converter can add
          // children to the same root directory.
          this.targetDirElement = targetDirElement;
          XmlElement vdirPropertyElement = null;
          XmlElement webSiteElement = null;
          XmlElement propElement;
          // GetElementsByTagName searches the whole document, so Folder elements at any depth are
          // visited, and the children of each are treated as folder entries.
          XmlNodeList folderNodeList = xmlContent.DocumentElement.GetElementsByTagName("Folder");
          foreach (XmlNode folderListNode in folderNodeList) {
            if (folderListNode.HasChildNodes) {
              foreach (XmlNode folderNode in folderListNode.ChildNodes) {
                if (((XmlElement)folderNode).HasAttribute("VirtualDirectory")) {
                  // The hasWebFolders flag makes the shared IIS setup happen once, on the first
                  // folder carrying a VirtualDirectory attribute.
                  if (!hasWebFolders) {
                    hasWebFolders = true;
                    if (isWebType) {
                      // TARGETVDIR starts empty and exists only for web projects; the loop below
                      // fills its Value from a matching folder.
                      vdirPropertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                      AddXmlAttribute(vdirPropertyElement, "Id", "TARGETVDIR", wsxContent);
                      AddXmlAttribute(vdirPropertyElement, "Value", string.Empty, wsxContent);
                      InsertBeforeNewXmlNode(packageElement, nextNode, vdirPropertyElement, wsxContent);
                      InsertCommentXmlNode(" The name of the target virtual directory. ", vdirPropertyElement, wsxContent);
                    }
                    propElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(propElement, "Id", "TARGETAPPPOOL", wsxContent);
                    AddXmlAttribute(propElement, "Value", "DefaultAppPool", wsxContent);
                    // Inserting before nextNode keeps these web properties ahead of the directory
                    // tree comment in the package.
                    InsertBeforeNewXmlNode(packageElement, nextNode, propElement, wsxContent);
                    InsertCommentXmlNode(" The name of the application pool. ", propElement, wsxContent);
                    // For all but that one project type, IISROOT is filled from the registry value
                    // PathWWWRoot, read as a directory path.
                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
                      propElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                      AddXmlAttribute(propElement, "Id", "IISROOT", wsxContent);
                      InsertBeforeNewXmlNode(packageElement, nextNode, propElement, wsxContent);
                      InsertCommentXmlNode(" Search for the IIS root directory from the registry. ", propElement, wsxContent);
                      XmlElement registrySearchElement = wsxContent.WxsDocument.CreateElement("RegistrySearch", WixFiles.WixNamespaceUri);
                      AddXmlAttribute(registrySearchElement, "Id", "IISROOT", wsxContent);
                      AddXmlAttribute(registrySearchElement, "Root", "HKLM", wsxContent);
                      AddXmlAttribute(registrySearchElement, "Key", "Software\\Microsoft\\InetStp", wsxContent);
                      AddXmlAttribute(registrySearchElement, "Name", "PathWWWRoot", wsxContent);
                      AddXmlAttribute(registrySearchElement, "Type", "directory", wsxContent);
                      InsertNewXmlNode(propElement, registrySearchElement, wsxContent);
                    }
                    // IIS elements carry the WiX IIS extension namespace; the app pool name and
                    // the site's IP, port and binding come from properties, so they can be changed
                    // at install time, defaulting to DefaultAppPool, all addresses and port 80.
                    XmlElement webAppPoolElement = wsxContent.WxsDocument.CreateElement("iis:WebAppPool", "http://schemas.microsoft.com/wix/IIsExtension");
                    AddXmlAttribute(webAppPoolElement, "Id", "TargetWebAppPool", wsxContent);
                    AddXmlAttribute(webAppPoolElement, "Name", "[TARGETAPPPOOL]", wsxContent);
                    InsertBeforeNewXmlNode(packageElement, nextNode, webAppPoolElement, wsxContent);
                    InsertCommentXmlNode(" The application pool for all web directories. ", webAppPoolElement, wsxContent);
                    propElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(propElement, "Id", "TARGETIP", wsxContent);
                    AddXmlAttribute(propElement, "Value", "*", wsxContent);
                    InsertBeforeNewXmlNode(packageElement, nextNode, propElement, wsxContent);
                    InsertCommentXmlNode(" The web site for all web directories. ", propElement, wsxContent);
                    propElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(propElement, "Id", "TARGETPORT", wsxContent);
                    AddXmlAttribute(propElement, "Value", "80", wsxContent);
                    InsertBeforeNewXmlNode(packageElement, nextNode, propElement, wsxContent);
                    webSiteElement = wsxContent.WxsDocument.CreateElement("iis:WebSite", "http://schemas.microsoft.com/wix/IIsExtension");
                    AddXmlAttribute(webSiteElement, "Id", "TARGETSITE", wsxContent);
                    AddXmlAttribute(webSiteElement, "Description", "[VsdSiteCombo]", wsxContent);
                    AddXmlAttribute(webSiteElement, "Directory", "TARGETDIR", wsxContent);
                    InsertBeforeNewXmlNode(packageElement, nextNode, webSiteElement, wsxContent);
                    var webAddrElement = wsxContent.WxsDocument.CreateElement("iis:WebAddress",
                      "http://schemas.microsoft.com/wix/IIsExtension");
                    AddXmlAttribute(webAddrElement, "Id", "webaddr_TARGETSITE", wsxContent);
                    AddXmlAttribute(webAddrElement, "Port", "[TARGETPORT]", wsxContent);
                    AddXmlAttribute(webAddrElement, "IP", "[TARGETIP]", wsxContent);
                    AddXmlAttribute(webAddrElement, "Header", "[TARGETBINDING]", wsxContent);
                    InsertNewXmlNode(webSiteElement, webAddrElement, wsxContent);
                    // The prefix is declared on the root once, so serialized IIS elements share
                    // one namespace declaration instead of repeating it.
                    if (!wsxContent.WxsDocument.DocumentElement.HasAttribute("xmlns:iis")) {
                      AddXmlAttribute(wsxContent.WxsDocument.DocumentElement, "xmlns:iis", "http://schemas.microsoft.com/wix/IIsExtension", wsxContent);
                    }
                  }
                  // For web projects, a folder whose braced Type matches this GUID (compared
                  // case-sensitively here) copies its VirtualDirectory into TARGETVDIR; if several
                  // match, the last one wins.
                  if (vdirPropertyElement != null) {
                    XmlAttribute attribute = folderNode.Attributes["Type"];
                    if (attribute != null) {
                      string typeValue = "{" + attribute.Value + "}";
                      if (typeValue.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}")) {
                        attribute = folderNode.Attributes["VirtualDirectory"];
                        if (attribute != null) {
                          if (vdirPropertyElement != null) {
                            vdirPropertyElement.Attributes["Value"].Value = attribute.Value;
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
          }
          // The second pass over the same folders runs after the web site exists, so
          // ParseDirectories gets webSiteElement, which stays null when no web folder was found;
          // it also fills componentIdList.
          foreach (XmlNode folderListNode in folderNodeList) {
            if (folderListNode.HasChildNodes) {
              foreach (XmlNode folderNode in folderListNode.ChildNodes) {
                XmlAttribute attribute = folderNode.Attributes["Type"];
                if (attribute != null) {
                  string typeValue = "{" + attribute.Value + "}";
                  // The boolean passed is true when the folder Type is any of these three GUIDs.
                  ParseDirectories(targetDirElement, folderNode, typeValue, typeValue.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}") ||
                    typeValue.Equals("{B217119D-EFCE-4DB2-B977-4E6C310987BC}") || typeValue.Equals("{4C6F2762-250E-4E7D-82DC-65B304135C98}"), componentIdList,
                    webSiteElement, wsxContent);
                }
              }
            }
          }
          // ADXDPCADLL is added here only when neither the web branch nor the managed support
          // branch already wrote it, so the Binary Id is written once.
          if (!isWebType && !supportManagedCustomActions) {
            string resourcesBinaryDir = Path.Combine("Resources", "Binary");
            XmlElement binaryElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
            AddXmlAttribute(binaryElement, "Id", "ADXDPCADLL", wsxContent);
            if (targetPlatform == "x86") {
              AddXmlAttribute(binaryElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca.dll"), wsxContent);
            }
            else {
              AddXmlAttribute(binaryElement, "SourceFile", Path.Combine(resourcesBinaryDir, "adxdpca64.dll"), wsxContent);
            }
            InsertNewXmlNode(nextNode.ParentNode, nextNode, binaryElement, wsxContent);
          }
          // For a per-user install that also uses system folders (a flag read only after
          // ParseDirectories ran), the Package element loses InstallPrivileges and InstallScope,
          // each removed only if present.
          if (installScope == "perUser" && hasSystemFolders) {
            XmlElement packageTagElement = packageElement["Package"];
            if (packageTagElement != null) {
              var attribute = packageTagElement.Attributes["InstallPrivileges"];
              if (attribute != null) {
                packageTagElement.RemoveAttribute("InstallPrivileges");
              }
              attribute = packageTagElement.Attributes["InstallScope"];
              if (attribute != null) {
                packageTagElement.RemoveAttribute("InstallScope");
              }
            }
          }
          if (folderCustomActionList.Count > 0) {
            foreach (FolderCustomActionProperties folderActionItem in folderCustomActionList) {
              // Entries flagged AlreadyAdded, such as the two web setters above, already have
              // CustomAction elements and are skipped.
              if (!folderActionItem.AlreadyAdded) {
                XmlElement customActionElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                AddXmlAttribute(customActionElement, "Id", folderActionItem.Id, wsxContent);
                // Three shapes are produced: a DLL call when BinaryKey is set, a Sequence
                // attribute when only Sequence is set, and otherwise a Property/Value assignment;
                // Execute is added only when given.
                if (!string.IsNullOrEmpty(folderActionItem.BinaryKey)) {
                  AddXmlAttribute(customActionElement, "BinaryKey", folderActionItem.BinaryKey, wsxContent);
                  AddXmlAttribute(customActionElement, "DllEntry", folderActionItem.DllEntry, wsxContent);
                }
                else if (!string.IsNullOrEmpty(folderActionItem.Sequence)) {
                  AddXmlAttribute(customActionElement, "Sequence", folderActionItem.Sequence, wsxContent);
                }
                else {
                  AddXmlAttribute(customActionElement, "Property", folderActionItem.Property, wsxContent);
                  AddXmlAttribute(customActionElement, "Value", folderActionItem.Value, wsxContent);
                }
                if (!string.IsNullOrEmpty(folderActionItem.Execute)) {
                  AddXmlAttribute(customActionElement, "Execute", folderActionItem.Execute, wsxContent);
                }
                InsertNewXmlNode(nextNode.ParentNode, nextNode, customActionElement, wsxContent);
                InsertCommentXmlNode(" Initialize the '" + folderActionItem.Property + "' directory property. ",
                  customActionElement, wsxContent);
                // A retargetable folder adds a Configuration and a Substitution so the action's
                // Target column becomes configurable, e.g. Property MYDIR gives configuration
                // config.MYDIR and value [=config.MYDIR], defaulting to folderActionItem.Value.
                if (folderActionItem.IsRetargetable) {
                  XmlElement configurationElement = wsxContent.WxsDocument.CreateElement("Configuration", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(configurationElement, "Name", "config." + folderActionItem.Property, wsxContent);
                  AddXmlAttribute(configurationElement, "Format", "Text", wsxContent);
                  AddXmlAttribute(configurationElement, "Type", "Formatted", wsxContent);
                  AddXmlAttribute(configurationElement, "ContextData", "_RetargetableFolder", wsxContent);
                  AddXmlAttribute(configurationElement, "DefaultValue", folderActionItem.Value, wsxContent);
                  AddXmlAttribute(configurationElement, "NonNullable", "yes", wsxContent);
                  AddXmlAttribute(configurationElement, "DisplayName", folderActionItem.DisplayName, wsxContent);
                  InsertBeforeNewXmlNode(nextNode.ParentNode, customActionElement, configurationElement, wsxContent);
                  XmlElement substitutionElement = wsxContent.WxsDocument.CreateElement("Substitution", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(substitutionElement, "Table", "CustomAction", wsxContent);
                  AddXmlAttribute(substitutionElement, "Row", folderActionItem.Id, wsxContent);
                  AddXmlAttribute(substitutionElement, "Column", "Target", wsxContent);
                  AddXmlAttribute(substitutionElement, "Value", "[=config." + folderActionItem.Property + "]", wsxContent);
                  InsertBeforeNewXmlNode(nextNode.ParentNode, customActionElement, substitutionElement, wsxContent);
                }
              }
            }
          }
          // Merge modules go under TARGETDIR normally and next to the anchor node for the other
          // project type; their Ids are collected into mergeIdList for the feature.
          if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
            ParseMergeModules(targetDirElement, mergeIdList);
          }
          else {
            ParseMergeModules(nextNode, mergeIdList);
          }
          XmlElement fileSystemGroupElement = null;
          if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
            // The FileSystem group is created only when there is at least one component or project
            // reference; otherwise no group and no feature reference to it exist.
            if (componentIdList.Count > 0 || projectReferenceList.Count > 0) {
              fileSystemGroupElement = wsxContent.WxsDocument.CreateElement("ComponentGroup", WixFiles.WixNamespaceUri);
              AddXmlAttribute(fileSystemGroupElement, "Id", "FileSystemGroup", wsxContent);
              InsertNewXmlNode(packageElement, fileSystemGroupElement, wsxContent);
              InsertCommentXmlNode(" The FileSystem group of the installation package. ", fileSystemGroupElement, wsxContent);
              foreach (string referenceName in projectReferenceList.Keys) {
                FileProperties projectOutput = projectReferenceList[referenceName];
                XmlElement refElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
                // Group references are named ReferenceName.OutputGroup, e.g. Lib.Binaries; such a
                // group must be defined elsewhere for the build to link.
                AddXmlAttribute(refElement, "Id", projectOutput.ProjectReferenceName + "." + projectOutput.ProjectOutputGroupValue.ToString(), wsxContent);
                InsertNewXmlNode(fileSystemGroupElement, refElement, wsxContent);
              }
              foreach (string componentItem in componentIdList) {
                XmlElement refElement = wsxContent.WxsDocument.CreateElement("ComponentRef", WixFiles.WixNamespaceUri);
                AddXmlAttribute(refElement, "Id", componentItem, wsxContent);
                InsertNewXmlNode(fileSystemGroupElement, refElement, wsxContent);
              }
            }
          }
          else if (projectReferenceList.Count > 0) {
            foreach (string referenceName in projectReferenceList.Keys) {
              FileProperties projectOutput = projectReferenceList[referenceName];
              XmlElement refElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
              AddXmlAttribute(refElement, "Id", projectOutput.ProjectReferenceName + "." + projectOutput.ProjectOutputGroupValue.ToString(), wsxContent);
              InsertNewXmlNode(packageElement, refElement, wsxContent);
              InsertCommentXmlNode(" The reference to the component group of the '" + projectOutput.ProjectOutputNameOriginal + "' project output. ",
                refElement, wsxContent);
            }
          }
          OutputWindowHelper.WriteLine("Parsing registry...");
          // ParseRegistry fills registryKeyList; with no keys neither the group nor any component
          // is written, and the feature then gets no RegistryGroup reference.
          ParseRegistry();
          XmlElement registryGroupElement = null;
          if (registryKeyList.Count > 0) {
            if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
              registryGroupElement = wsxContent.WxsDocument.CreateElement("ComponentGroup", WixFiles.WixNamespaceUri);
              AddXmlAttribute(registryGroupElement, "Id", "RegistryGroup", wsxContent);
              InsertNewXmlNode(packageElement, registryGroupElement, wsxContent);
              InsertCommentXmlNode(" The Registry group of the installation package. ", registryGroupElement, wsxContent);
            }
            else {
              // For that project type, registry components are nested straight under TARGETDIR,
              // which is why no Directory attribute is set on them below.
              registryGroupElement = targetDirElement;
            }
            ArrayList transitiveValues = new ArrayList();
            foreach (RegistryKeyProperties regKeyItem in registryKeyList) {
              // Cleared per key so values set aside for a previous key are not emitted again under
              // this one.
              transitiveValues.Clear();
              XmlElement componentElement = wsxContent.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
              // Every registry key gets its own component with a freshly generated Id and Guid.
              AddXmlAttribute(componentElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
              AddXmlAttribute(componentElement, "Guid", CreateNewGuid(), wsxContent);
              AddXmlAttribute(componentElement, "Transitive", regKeyItem.Transitive ? "yes" : "no", wsxContent);
              if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
                AddXmlAttribute(componentElement, "Directory", "TARGETDIR", wsxContent);
              }
              InsertNewXmlNode(registryGroupElement, componentElement, wsxContent);
              if (!string.IsNullOrEmpty(regKeyItem.Condition)) {
                XmlElement conditionElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                conditionElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(regKeyItem.Condition));
                InsertNewXmlNode(componentElement, conditionElement, wsxContent);
              }
              XmlElement registryKeyElement = wsxContent.WxsDocument.CreateElement("RegistryKey", WixFiles.WixNamespaceUri);
              AddXmlAttribute(registryKeyElement, "Root", regKeyItem.RootKeyName, wsxContent);
              AddXmlAttribute(registryKeyElement, "Key", regKeyItem.Name, wsxContent);
              AddXmlAttribute(registryKeyElement, "ForceCreateOnInstall", regKeyItem.AlwaysCreate ? "yes" : "no", wsxContent);
              AddXmlAttribute(registryKeyElement, "ForceDeleteOnUninstall", regKeyItem.DeleteAtUninstall ? "yes" : "no", wsxContent);
              InsertNewXmlNode(componentElement, registryKeyElement, wsxContent);
              foreach (RegistryValueProperties regValueItem in regKeyItem.ValueList) {
                // Condition and Transitive apply to a whole component, so only values with neither
                // stay in the key's component; each of the others is set aside for a component of
                // its own.
                if (!regValueItem.Transitive && string.IsNullOrEmpty(regValueItem.Condition)) {
                  XmlElement regValueElement = wsxContent.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(regValueElement, "Type", regValueItem.ValueType, wsxContent);
                  // Without a Name attribute the RegistryValue writes the key's default value.
                  if (!string.IsNullOrEmpty(regValueItem.Name)) {
                    AddXmlAttribute(regValueElement, "Name", regValueItem.Name, wsxContent);
                  }
                  AddXmlAttribute(regValueElement, "Value", regValueItem.Value, wsxContent);
                  InsertNewXmlNode(registryKeyElement, regValueElement, wsxContent);
                }
                else {
                  transitiveValues.Add(regValueItem);
                }
              }
              if (transitiveValues.Count > 0) {
                for (int i = 0; i < transitiveValues.Count; i++) {
                  RegistryValueProperties item = transitiveValues[i] as RegistryValueProperties;
                  // Each set-aside value gets a separate component with its own Transitive flag
                  // and condition; Root and Key are repeated on the value because it is not nested
                  // inside a RegistryKey.
                  componentElement = wsxContent.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(componentElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                  AddXmlAttribute(componentElement, "Guid", CreateNewGuid(), wsxContent);
                  AddXmlAttribute(componentElement, "Transitive", item.Transitive ? "yes" : "no", wsxContent);
                  if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
                    AddXmlAttribute(componentElement, "Directory", "TARGETDIR", wsxContent);
                  }
                  InsertNewXmlNode(registryGroupElement, componentElement, wsxContent);
                  if (!string.IsNullOrEmpty(item.Condition)) {
                    XmlElement conditionElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                    conditionElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(item.Condition));
                    InsertNewXmlNode(componentElement, conditionElement, wsxContent);
                  }
                  XmlElement regValueElement = wsxContent.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);
                  AddXmlAttribute(regValueElement, "Root", regKeyItem.RootKeyName, wsxContent);
                  AddXmlAttribute(regValueElement, "Key", regKeyItem.Name, wsxContent);
                  AddXmlAttribute(regValueElement, "Type", item.ValueType, wsxContent);
                  if (!string.IsNullOrEmpty(item.Name)) {
                    AddXmlAttribute(regValueElement, "Name", item.Name, wsxContent);
                  }
                  AddXmlAttribute(regValueElement, "Value", item.Value, wsxContent);
                  InsertNewXmlNode(componentElement, regValueElement, wsxContent);
                }
              }
            }
          }
          // The single feature CompleteInstall at level 1 references the FileSystem and Registry
          // groups only if they were created, plus every merged module.
          if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
            XmlElement featureElement = wsxContent.WxsDocument.CreateElement("Feature", WixFiles.WixNamespaceUri);
            AddXmlAttribute(featureElement, "Id", "CompleteInstall", wsxContent);
            AddXmlAttribute(featureElement, "Title", "All Files", wsxContent);
            AddXmlAttribute(featureElement, "Level", "1", wsxContent);
            InsertNewXmlNode(packageElement, featureElement, wsxContent);
            InsertCommentXmlNode(" The composite feature of the installation package. ", featureElement, wsxContent);
            if (fileSystemGroupElement != null) {
              XmlElement refElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
              AddXmlAttribute(refElement, "Id", "FileSystemGroup", wsxContent);
              InsertNewXmlNode(featureElement, refElement, wsxContent);
            }
            if (registryGroupElement != null) {
              XmlElement refElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
              AddXmlAttribute(refElement, "Id", "RegistryGroup", wsxContent);
              InsertNewXmlNode(featureElement, refElement, wsxContent);
            }
            if (mergeIdList.Count > 0) {
              foreach (string mergeItem in mergeIdList) {
                XmlElement mergeRefElement = wsxContent.WxsDocument.CreateElement("MergeRef", WixFiles.WixNamespaceUri);
                AddXmlAttribute(mergeRefElement, "Id", mergeItem, wsxContent);
                InsertNewXmlNode(featureElement, mergeRefElement, wsxContent);
              }
            }
            // One Upgrade element with the upgrade code serves both checks; each UpgradeVersion
            // sets the property named on it when a matching product is found.
            if (removePreviousVersions || detectNewerInstalledVersion) {
              XmlElement upgradeElement = wsxContent.WxsDocument.CreateElement("Upgrade", WixFiles.WixNamespaceUri);
              AddXmlAttribute(upgradeElement, "Id", upgradeCode, wsxContent);
              InsertNewXmlNode(packageElement, upgradeElement, wsxContent);
              if (detectNewerInstalledVersion) {
                // Minimum is exclusive here, so with productVersion 2.0.0 only installed versions
                // above 2.0.0 set NEWPRODUCTFOUND, and OnlyDetect keeps them in place.
                XmlElement upgradeVersionElement = wsxContent.WxsDocument.CreateElement("UpgradeVersion", WixFiles.WixNamespaceUri);
                AddXmlAttribute(upgradeVersionElement, "Minimum", productVersion, wsxContent);
                AddXmlAttribute(upgradeVersionElement, "Property", "NEWPRODUCTFOUND", wsxContent);
                AddXmlAttribute(upgradeVersionElement, "OnlyDetect", "yes", wsxContent);
                AddXmlAttribute(upgradeVersionElement, "IncludeMinimum", "no", wsxContent);
                AddXmlAttribute(upgradeVersionElement, "Language", languageId, wsxContent);
                InsertNewXmlNode(upgradeElement, upgradeVersionElement, wsxContent);
              }
              if (removePreviousVersions) {
                // Maximum is exclusive and no Minimum is given, so with productVersion 2.0.0 any
                // version below 2.0.0 sets OLDPRODUCTFOUND and is removed, while the same version
                // matches neither entry.
                XmlElement upgradeVersionElement = wsxContent.WxsDocument.CreateElement("UpgradeVersion", WixFiles.WixNamespaceUri);
                AddXmlAttribute(upgradeVersionElement, "Maximum", productVersion, wsxContent);
                AddXmlAttribute(upgradeVersionElement, "Property", "OLDPRODUCTFOUND", wsxContent);
                AddXmlAttribute(upgradeVersionElement, "OnlyDetect", "no", wsxContent);
                AddXmlAttribute(upgradeVersionElement, "IncludeMinimum", "yes", wsxContent);
                AddXmlAttribute(upgradeVersionElement, "IncludeMaximum", "no", wsxContent);
                AddXmlAttribute(upgradeVersionElement, "Language", languageId, wsxContent);
                InsertNewXmlNode(upgradeElement, upgradeVersionElement, wsxContent);
              }
            }
          }
          XmlElement installExecSeqElement = wsxContent.WxsDocument.CreateElement("InstallExecuteSequence", WixFiles.WixNamespaceUri);
          InsertNewXmlNode(packageElement, installExecSeqElement, wsxContent);
          // CA_CreateConfig runs first in the execute sequence, at Sequence 1 normally or before
          // CostInitialize for the other project type, ahead of the managed actions that use it.
          if (supportManagedCustomActions) {
            XmlElement sequenceElement = wsxContent.WxsDocument.CreateElement("Custom", WixFiles.WixNamespaceUri);
            AddXmlAttribute(sequenceElement, "Action", "CA_CreateConfig", wsxContent);
            if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}") {
              AddXmlAttribute(sequenceElement, "Sequence", "1", wsxContent);
            }
            else {
              AddXmlAttribute(sequenceElement, "Before", "CostInitialize", wsxContent);
            }
            InsertNewXmlNode(installExecSeqElement, sequenceElement, wsxContent);
          }
          OutputWindowHelper.WriteLine("Populating install sequences...");
          // The remaining custom actions are scheduled after CA_CreateConfig; true marks this as
          // the execute sequence.
          PopulateInstallSequenceWithCustomActions(installExecSeqElement, true);
          // Only that project type also gets the UI, admin execute and admin UI sequences, each
          // filled with the flag false.
          if (projectType.Equals("{06A35CCD-C46D-44D5-987B-CF40FF872267}")) {
            XmlElement installUiSeqElement = wsxContent.WxsDocument.CreateElement("InstallUISequence", WixFiles.WixNamespaceUri);
            InsertNewXmlNode(packageElement, installUiSeqElement, wsxContent);
            PopulateInstallSequenceWithCustomActions(installUiSeqElement, false);
            XmlElement adminExecSeqElement = wsxContent.WxsDocument.CreateElement("AdminExecuteSequence", WixFiles.WixNamespaceUri);
            InsertNewXmlNode(packageElement, adminExecSeqElement, wsxContent);
            PopulateInstallSequenceWithCustomActions(adminExecSeqElement, false);
            XmlElement adminUiSeqElement = wsxContent.WxsDocument.CreateElement("AdminUISequence", WixFiles.WixNamespaceUri);
            InsertNewXmlNode(packageElement, adminUiSeqElement, wsxContent);
            PopulateInstallSequenceWithCustomActions(adminUiSeqElement, false);
          }
        }
      }
    }

    #endregion
  }
}
