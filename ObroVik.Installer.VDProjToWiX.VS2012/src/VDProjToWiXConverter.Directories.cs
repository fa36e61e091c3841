/*
 * Converts the folder tree, the product or module header and the build configurations of a parsed
 * setup-project XML document (xmlContent) into WiX source held in a WixFiles document.
 * ParseCommonProperties runs first: it stores the top-level project attributes in converter fields
 * such as projectType and isWebType, builds wsxContent from a product or module template, and
 * fills its header elements. ParseDirectories walks one folder node and then recurses into its
 * nested Folders. It creates or reuses Directory elements, queues folder-setting custom actions in
 * folderCustomActionList and collects component references in a list that all levels of the
 * recursion share. For web folders it calls ParseWebDirectories, which hangs IIS extension
 * elements under the component created for that folder. ParseConfigurations works on its own and
 * fills configList with one entry per build configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;


namespace ObroVik.Installer.VDProjToWiX
{
  internal partial class VDProjToWiXConverter : IDisposable
  {
        /// <summary>
        /// Adds IIS extension elements under the component that ParseDirectories built for a web
        /// folder. It first turns the folder's access attributes into WiX "yes"/"no" strings,
        /// starting from defaults. Then it branches on folderType: an iis:WebVirtualDir with
        /// WebDirProperties, plus a WebApplication with extension mappings when IsApplication is
        /// TRUE; or an iis:WebDir with WebDirProperties. Any other folderType adds nothing. Every
        /// generated Id ends with the folder's Property value, so two folders that share a Property
        /// get the same Ids.
        /// </summary>
        private void ParseWebDirectories(XmlElement parentComponentElem, XmlElement parentWebSiteElem,
            XmlNode folderNode, string folderType, WixFiles wsxContent)
        {
            XmlAttribute attr;

            // These are the values used when the folder node lacks the attribute: script, read,
            // logging and indexing are on, while write and the value later written to Execute are
            // off. They are kept as strings because they go straight into WiX attributes.
            string enableExecutePermissions = "yes";
            string allowReadAccess = "yes";
            string allowWriteAccess = "no";
            string enableDirBrowsing = "no";
            string logVisits = "yes";
            string index = "yes";
            string virtualDirectory = string.Empty;
            string property = string.Empty;

            attr = folderNode.Attributes["AllowReadAccess"];
            if (attr != null)
            {
                // Only TRUE, in any letter case, gives "yes"; any other text, including an empty
                // value, gives "no". The next three flags are read the same way.
                allowReadAccess = (attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                    ? "yes"
                    : "no";
            }

            attr = folderNode.Attributes["AllowWriteAccess"];
            if (attr != null)
            {
                allowWriteAccess = (attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                    ? "yes"
                    : "no";
            }

            attr = folderNode.Attributes["LogVisits"];
            if (attr != null)
            {
                logVisits = (attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                    ? "yes"
                    : "no";
            }

            attr = folderNode.Attributes["Index"];
            if (attr != null)
            {
                index = (attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase)) ? "yes" : "no";
            }

            // Property names the folder in the installer. It becomes the suffix of every Id built
            // below and the Directory reference, so an empty Property gives Ids such as "webdir_".
            attr = folderNode.Attributes["Property"];
            if (attr != null)
            {
                property = attr.Value;
            }

            // Only the exact strings "1" and "3" change anything. "1" turns the Script flag off,
            // "3" turns on the value written to Execute, and any other value keeps both defaults,
            // so the two changes never apply together.
            attr = folderNode.Attributes["ExecutePermissions"];
            if (attr != null)
            {
                if (attr.Value == "1")
                {
                    enableExecutePermissions = "no";
                }
                else if (attr.Value == "3")
                {
                    enableDirBrowsing = "yes";
                }
            }

            string webSite = string.Empty;

            // WebSite takes the Id of the enclosing web site element. When no element is passed,
            // or it has no Id, an empty WebSite attribute is written.
            if (parentWebSiteElem != null)
            {
                attr = parentWebSiteElem.Attributes["Id"];
                if (attr != null)
                {
                    webSite = parentWebSiteElem.Attributes["Id"].Value;
                }
            }

            // Virtual Directory || Application Folder
            if (folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}") ||
                folderType.Equals("{B217119D-EFCE-4DB2-B977-4E6C310987BC}"))
            {
                bool isApplication = false;

                attr = folderNode.Attributes["IsApplication"];
                if (attr != null)
                {
                    isApplication = (attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase));
                }

                string binaryKey = string.Empty;
                string defaultDocuments = string.Empty;
                string applicationIsolation = "medium";
                // The component element must have a parent that carries an Id attribute; otherwise
                // this line throws NullReferenceException before any element is created.
                string webApplication = parentComponentElem.ParentNode.Attributes["Id"].Value;

                attr = folderNode.Attributes["VirtualDirectory"];
                if (attr != null)
                {
                    virtualDirectory = attr.Value;
                }

                attr = folderNode.Attributes["VirtualDirectory"];
                if (attr != null)
                {
                    virtualDirectory = attr.Value;
                }

                attr = folderNode.Attributes["Port"];
                if (attr != null)
                {
                    string port = attr.Value;
                }

                attr = folderNode.Attributes["DefaultDocument"];
                if (attr != null)
                {
                    defaultDocuments = attr.Value;
                }

                attr = folderNode.Attributes["ApplicationProtection"];
                if (attr != null)
                {
                    // ApplicationProtection2Isolation maps the ApplicationProtection value.
                    // Without that attribute the isolation stays "medium".
                    applicationIsolation = ApplicationProtection2Isolation(attr.Value);
                }

                // The virtual directory goes directly under the component, created in the IIS
                // extension namespace with the "iis" prefix.
                XmlElement wsxIis5VirtualDirElem = wsxContent.WxsDocument.CreateElement("iis",
                    "WebVirtualDir", "http://schemas.microsoft.com/wix/IIsExtension");
                AddXmlAttribute(wsxIis5VirtualDirElem, "Id", "webdir_" + property, wsxContent);

                // In a web-type project, the folder type marked above as Virtual Directory takes
                // its alias from the TARGETVDIR property at install time. This matches the
                // "[IISROOT]\[TARGETVDIR]" value that ParseDirectories sets for that folder.
                // Application folders, and folders in projects that are not web-type, use the
                // literal VirtualDirectory attribute, so VirtualDirectory="Shop" gives
                // Alias="Shop".
                if (isWebType && folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}"))
                {
                    AddXmlAttribute(wsxIis5VirtualDirElem, "Alias", "[TARGETVDIR]", wsxContent);
                }
                else
                {
                    AddXmlAttribute(wsxIis5VirtualDirElem, "Alias", virtualDirectory, wsxContent);
                }

                AddXmlAttribute(wsxIis5VirtualDirElem, "WebSite", webSite, wsxContent);
                // Directory refers to the folder by its Property value upper-cased with the
                // invariant culture, so "webApp" is written as "WEBAPP".
                AddXmlAttribute(wsxIis5VirtualDirElem, "Directory", property.ToUpperInvariant(), wsxContent);
                InsertNewXmlNode(parentComponentElem, wsxIis5VirtualDirElem, wsxContent);

                // WebDirProperties is nested inside the virtual directory and carries the access
                // flags read above. DefaultDocuments is written only when the folder supplies a
                // non-empty value.
                XmlElement wsxIis5WebDirElem = wsxContent.WxsDocument.CreateElement("iis", "WebDirProperties",
                    "http://schemas.microsoft.com/wix/IIsExtension");
                AddXmlAttribute(wsxIis5WebDirElem, "Id", "webprop_" + property, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Read", allowReadAccess, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Write", allowWriteAccess, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Script", enableExecutePermissions, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Execute", enableDirBrowsing, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "LogVisits", logVisits, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Index", index, wsxContent);

                if (!string.IsNullOrEmpty(defaultDocuments))
                {
                    AddXmlAttribute(wsxIis5WebDirElem, "DefaultDocuments", defaultDocuments, wsxContent);
                }

                InsertNewXmlNode(wsxIis5VirtualDirElem, wsxIis5WebDirElem, wsxContent);

                // Only folders flagged IsApplication get a WebApplication child. Its name follows
                // the same alias rule as the virtual directory, and it points to the application
                // pool by the fixed Id TargetWebAppPool.
                if (isApplication)
                {
                    XmlElement wsxIis5ApplicationElem = wsxContent.WxsDocument.CreateElement("iis",
                        "WebApplication", "http://schemas.microsoft.com/wix/IIsExtension");
                    AddXmlAttribute(wsxIis5ApplicationElem, "Id", "webapp_" + property, wsxContent);

                    if (isWebType && folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}"))
                    {
                        AddXmlAttribute(wsxIis5ApplicationElem, "Name", "[TARGETVDIR]", wsxContent);
                    }
                    else
                    {
                        AddXmlAttribute(wsxIis5ApplicationElem, "Name", virtualDirectory, wsxContent);
                    }

                    AddXmlAttribute(wsxIis5ApplicationElem, "Isolation", applicationIsolation, wsxContent);
                    AddXmlAttribute(wsxIis5ApplicationElem, "WebAppPool", "TargetWebAppPool",
                        wsxContent);
                    InsertNewXmlNode(wsxIis5VirtualDirElem, wsxIis5ApplicationElem, wsxContent);

                    FileProperties fileProp = null;
                    string name;
                    string exe;
                    string ext;
                    string vrb;
                    // Takes the first ApplicationMappings child that has content. The break after
                    // it means any later ApplicationMappings nodes are ignored.
                    foreach (XmlNode subNode in folderNode.ChildNodes)
                    {
                        if (subNode.HasChildNodes && subNode.Name.Equals("ApplicationMappings", 
                                StringComparison.InvariantCultureIgnoreCase))
                        {
                          XmlElement wsxIis5AppExtensionElem = null;
                          foreach (XmlNode itemNode in subNode.ChildNodes)
                            {
                                // These values are reset for each mapping so that nothing from the
                                // previous item carries over into this one.
                                name = exe = ext = vrb = string.Empty;

                                attr = itemNode.Attributes["Executable"];
                                if (attr != null && !string.IsNullOrEmpty(attr.Value))
                                {
                                    // The Executable attribute is looked up in fileList. The
                                    // mapping becomes a WiX file reference "[#id]" that uses
                                    // SharedFileId when it is set and the file's own Id otherwise,
                                    // so Id "file_12" gives "[#file_12]". A null lookup result
                                    // leaves exe empty.
                                    fileProp = fileList[attr.Value];
                                    if (fileProp != null)
                                    {
                                        if (!string.IsNullOrEmpty(fileProp.SharedFileId))
                                        {
                                            exe = "[#" + fileProp.SharedFileId + "]";
                                        }
                                        else
                                        {
                                            exe = "[#" + fileProp.Id + "]";
                                        }
                                    }
                                }

                                // A mapping whose executable cannot be resolved is dropped
                                // entirely. Extension and Verbs are optional and are written only
                                // when non-empty.
                                if (!string.IsNullOrEmpty(exe))
                                {
                                    attr = itemNode.Attributes["Extension"];
                                    if (attr != null)
                                    {
                                        ext = attr.Value;
                                    }
                                    attr = itemNode.Attributes["Verbs"];
                                    if (attr != null)
                                    {
                                        vrb = attr.Value;
                                    }
                                    wsxIis5AppExtensionElem = wsxContent.WxsDocument.CreateElement("iis",
                                        "WebApplicationExtension",
                                        "http://schemas.microsoft.com/wix/IIsExtension");
                                    AddXmlAttribute(wsxIis5AppExtensionElem, "Executable", exe, wsxContent);
                                    if (!string.IsNullOrEmpty(ext))
                                    {
                                        AddXmlAttribute(wsxIis5AppExtensionElem, "Extension", ext, wsxContent);
                                    }

                                    if (!string.IsNullOrEmpty(vrb))
                                    {
                                        AddXmlAttribute(wsxIis5AppExtensionElem, "Verbs", vrb, wsxContent);
                                    }

                                    InsertNewXmlNode(wsxIis5ApplicationElem, wsxIis5AppExtensionElem, wsxContent);
                                }
                            }

                            break;
                        }
                    }
                }
            }
            else if (folderType.Equals("{4C6F2762-250E-4E7D-82DC-65B304135C98}")) // Web Directory
            {
                // A Web Directory is written as an iis:WebDir addressed by a Path, not as a
                // virtual alias, and it never gets a WebApplication or mappings.
                string dirName = string.Empty;

                attr = folderNode.Attributes["Name"];
                if (attr != null)
                {
                    dirName = attr.Value;
                }

                XmlElement wsxIis5VirtualDirElem = wsxContent.WxsDocument.CreateElement("iis", "WebDir",
                    "http://schemas.microsoft.com/wix/IIsExtension");
                // When the Property already starts with "_", no separator is added, so "_ABC" and
                // "ABC" both give "webdir_ABC". The properties Id below follows the same rule.
                AddXmlAttribute(wsxIis5VirtualDirElem, "Id",
                    property.StartsWith("_", StringComparison.InvariantCultureIgnoreCase)
                        ? "webdir" + property
                        : "webdir_" + property, wsxContent);
                // Path is the folder's raw Name attribute, or empty when the attribute is missing.
                AddXmlAttribute(wsxIis5VirtualDirElem, "Path", dirName, wsxContent);
                AddXmlAttribute(wsxIis5VirtualDirElem, "WebSite", webSite, wsxContent);
                InsertNewXmlNode(parentComponentElem, wsxIis5VirtualDirElem, wsxContent);

                XmlElement wsxIis5WebDirElem = wsxContent.WxsDocument.CreateElement("iis", "WebDirProperties",
                    "http://schemas.microsoft.com/wix/IIsExtension");
                AddXmlAttribute(wsxIis5WebDirElem, "Id",
                    property.StartsWith("_", StringComparison.InvariantCultureIgnoreCase)
                        ? "webprop" + property
                        : "webprop_" + property, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Read", allowReadAccess, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Write", allowWriteAccess, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Script", enableExecutePermissions, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Execute", enableDirBrowsing, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "LogVisits", logVisits, wsxContent);
                AddXmlAttribute(wsxIis5WebDirElem, "Index", index, wsxContent);
                InsertNewXmlNode(wsxIis5VirtualDirElem, wsxIis5WebDirElem, wsxContent);
            }
        }

    /// <summary>
    /// Converts one folder node, and then recursively its nested Folders, into WiX Directory
    /// elements under parentNode. Component references for each folder's files and project outputs
    /// are appended to componentRefs, which every level of the recursion shares. A folder whose
    /// Name does not resolve through GetFolderNameBySetupID, or that has no Property, emits
    /// nothing, and its subfolders are not visited.
    /// </summary>
    private void ParseDirectories(XmlNode parentNode, XmlNode folderNode, string folderType, bool isWebFolder,
      List<string> componentRefs, XmlElement parentWebSiteElem, WixFiles wixOutput)
        {
            XmlAttribute attr;
            bool alwaysCreate = false;
            bool createTransitiveComponents = false;
            string folderName = string.Empty;
            // This copy of folderType is compared only in the branch that can mark a folder's
            // custom action as retargetable.
            string retargetableFolderType = folderType;
            string condition = string.Empty;
            string property = string.Empty;
            string defaultLocation = string.Empty;

            attr = folderNode.Attributes["DefaultLocation"];
            if (attr != null)
            {
                defaultLocation = attr.Value;
            }

            // The raw Name attribute is resolved through GetFolderNameBySetupID. An empty result
            // makes the whole folder be skipped below.
            attr = folderNode.Attributes["Name"];
            if (attr != null)
            {
                folderName = GetFolderNameBySetupID(attr.Value);
            }

            // AlwaysCreate, Condition and Transitive are passed unchanged to CreateComponents for
            // this folder's files.
            attr = folderNode.Attributes["AlwaysCreate"];
            if (attr != null)
            {
                alwaysCreate = (attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase));
            }

            attr = folderNode.Attributes["Condition"];
            if (attr != null)
            {
                condition = attr.Value;
            }

            attr = folderNode.Attributes["Transitive"];
            if (attr != null)
            {
                createTransitiveComponents = (attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase));
            }

            attr = folderNode.Attributes["Property"];
            if (attr != null)
            {
                property = attr.Value;
            }

            // For TARGETDIR, the DefaultLocation is stored in a field and system folders are
            // flagged. This happens before the name check, so it takes effect even when the folder
            // is then skipped.
            if (property.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase))
            {
                targetDirDefaultLocation = defaultLocation;
                if (IsSystemFolder(defaultLocation))
                {
                    hasSystemFolders = true;
                }
            }

            if (!string.IsNullOrEmpty(folderName) && !string.IsNullOrEmpty(property))
            {
                XmlElement compElem = null;

                // A folder with a DefaultLocation, or of the Virtual Dir type, gets its path set
                // at install time by a custom action queued in folderCustomActionList, not by a
                // fixed location.
                if (!string.IsNullOrEmpty(defaultLocation) || (folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}")))
                {
                    // The action Id is "DIRCA_" plus the property, and it runs only while that
                    // property is still empty, so a value already set is kept. For example,
                    // property WEBFOLDER gives Id "DIRCA_WEBFOLDER" with the condition WEBFOLDER =
                    // "".
                    FolderCustomActionProperties folderCustomAction = new FolderCustomActionProperties();
                    folderCustomAction.Id = "DIRCA_" + property;
                    folderCustomAction.Execute = "firstSequence";
                    folderCustomAction.Condition = property + " = \"\"";

                    // TARGETDIR is set through the DLL entry SetTARGETDIR in binary ADXDPCADLL.
                    // Every other folder assigns its property directly, either with the Virtual
                    // Dir value or with its DefaultLocation.
                    if (property.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase))
                    {
                        folderCustomAction.BinaryKey = "ADXDPCADLL";
                        folderCustomAction.DllEntry = "SetTARGETDIR";
                    }
                    else
                    {
                        folderCustomAction.Property = property;
                        if (folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}")) //Virtual Dir
                        {
                            // A virtual directory resolves under IISROOT using the TARGETVDIR
                            // property, the same property that ParseWebDirectories uses as the
                            // alias.
                            folderCustomAction.Value = "[IISROOT]\\[TARGETVDIR]";
                        }
                        else
                        {
                            folderCustomAction.Value = defaultLocation;
                        }
                    }

                    // Both branches schedule the action before CostInitialize. Only under the
                    // project type that ParseCommonProperties treats as a Module can an action be
                    // marked retargetable, and only for the one folder type compared here. Its
                    // DisplayName falls back to the resolved folder name.
                    if (projectType.Equals("{06A35CCD-C46D-44D5-987B-CF40FF872267}"))
                    {
                        folderCustomAction.BeforeActionName = "CostInitialize";

                        if (retargetableFolderType.Equals("{F4FE1E22-A4D2-4EE8-9259-29A1CE8BB2FF}"))
                        {
                            folderCustomAction.IsRetargetable = true;

                            attr = folderNode.Attributes["DisplayName"];
                            if (attr != null)
                            {
                                folderCustomAction.DisplayName = attr.Value;
                            }
                            else
                            {
                                folderCustomAction.DisplayName = folderName;
                            }
                        }
                    }
                    else
                    {
                        folderCustomAction.BeforeActionName = "CostInitialize";
                    }

                    // TARGETDIR's action goes to the front of the list whenever it is parsed. The
                    // Count check only avoids Insert on an empty list, where Add gives the same
                    // result.
                    if (property.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase) &&
                        folderCustomActionList.Count > 0)
                    {
                        folderCustomActionList.Insert(0, folderCustomAction);
                    }
                    else
                    {
                        folderCustomActionList.Add(folderCustomAction);
                    }

                    // For folders other than TARGETDIR, an existing Directory found by property is
                    // reused and only its Name is updated, so no second Directory with that Id is
                    // created. TARGETDIR keeps the parentNode that was passed in, so its
                    // components and subfolders attach there.
                    if (!property.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase))
                    {
                        XmlElement childDirElem = FindDirectoryByProperty(property, wixOutput);
                        if (childDirElem == null)
                        {
                            childDirElem = wixOutput.WxsDocument.CreateElement("Directory",
                                WixFiles.WixNamespaceUri);
                            AddXmlAttribute(childDirElem, "Id", property, wixOutput);
                            AddXmlAttribute(childDirElem, "Name", folderName, wixOutput);
                            InsertNewXmlNode(parentNode, childDirElem, wixOutput);
                        }
                        else
                        {
                            attr = childDirElem.Attributes["Name"];
                            if (attr != null)
                            {
                                if (!string.IsNullOrEmpty(folderName))
                                {
                                    attr.Value = folderName;
                                }
                            }
                        }

                        // The components and subfolders below now attach to this folder's
                        // Directory.
                        parentNode = childDirElem;
                    }

                    // CreateComponents receives compElem by reference. If compElem comes back
                    // non-null, it is the element that ParseWebDirectories fills with IIS
                    // settings. This branch always passes false for the user-profile flag.
                    componentRefs.AddRange(CreateComponents((XmlElement)parentNode, alwaysCreate, condition,
                        createTransitiveComponents, false, isWebFolder, wixOutput, ref compElem));
                    componentRefs.AddRange(CreateProjectOutputs((XmlElement)parentNode, wixOutput));
                }
                else
                {
                    // Without a default location the folder becomes a fixed Directory. Predefined
                    // Ids keep their spelling, and other Ids are upper-cased with the invariant
                    // culture, so "myFolder" becomes "MYFOLDER". An existing Directory is reused
                    // as it is, without renaming.
                    XmlElement childDirElem = FindDirectoryByProperty(property, wixOutput);
                    if (childDirElem == null)
                    {
                        childDirElem =
                            wixOutput.WxsDocument.CreateElement("Directory",
                                WixFiles.WixNamespaceUri);

                        if (IsPreDefinedFolderId(property))
                        {
                            AddXmlAttribute(childDirElem, "Id", property, wixOutput);
                        }
                        else
                        {
                            AddXmlAttribute(childDirElem, "Id",
                                property.ToUpperInvariant(), wixOutput);
                        }

                        AddXmlAttribute(childDirElem, "Name", folderName, wixOutput);
                        InsertNewXmlNode(parentNode, childDirElem, wixOutput);
                    }

                    parentNode = childDirElem;

                    // Checks on the Directory element itself set hasSystemFolders and decide the
                    // user-profile flag passed to CreateComponents.
                    if (IsSystemFolder(childDirElem))
                    {
                        hasSystemFolders = true;
                    }

                    componentRefs.AddRange(CreateComponents(childDirElem, alwaysCreate, condition,
                        createTransitiveComponents, IsUserProfileFolder(childDirElem), isWebFolder, wixOutput,
                        ref compElem));
                    componentRefs.AddRange(CreateProjectOutputs(childDirElem, wixOutput));
                }

                // IIS elements are emitted only for web folders that actually got a component.
                if (isWebFolder && compElem != null)
                {
                    ParseWebDirectories(compElem, parentWebSiteElem, folderNode, folderType, wixOutput);
                }

                // Subfolders come from a child named Folders. Each item's Type attribute is
                // wrapped in braces so it can be compared with the GUID constants, and items
                // without a Type are skipped. isWebDir is worked out again from each child's own
                // type rather than inherited, and children attach to the current parentNode.
                foreach (XmlNode subNode in folderNode.ChildNodes)
                {
                    if (subNode.HasChildNodes && subNode.Name.Equals("Folders", StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (XmlNode itemNode in subNode.ChildNodes)
                        {
                            attr = itemNode.Attributes["Type"];
                            if (attr != null)
                            {
                                string fType = "{" + attr.Value + "}";
                                bool isWebDir = (fType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}") ||
                                                 fType.Equals("{B217119D-EFCE-4DB2-B977-4E6C310987BC}") ||
                                                 fType.Equals("{4C6F2762-250E-4E7D-82DC-65B304135C98}"));
                                ParseDirectories(parentNode, itemNode, fType, isWebDir, componentRefs,
                                    parentWebSiteElem, wixOutput);
                            }
                        }
                    }
                }
            }
        }

    /// <summary>
    /// Reads the top-level project attributes into converter fields. Then, depending on
    /// ProjectType, it builds wsxContent from the product or module template and fills the Product
    /// or Module element and its Package. It returns true once that element is found. It returns
    /// false when Deployable or the expected child is missing, in which case wsxContent is not
    /// created here. It throws ApplicationException for any other project type when Deployable
    /// exists. Through ref, wsxProductElem points to the Product or Module element of the new
    /// document.
    /// </summary>
    private bool ParseCommonProperties(ref XmlElement wsxProductElem)
    {
      XmlElement wsxWixElem = null;
      XmlElement wsxPackageElem = null;

      projectType = GetXmlAttributeValue(xmlContent.DocumentElement, "ProjectType");

      // isWebType is used later by ParseWebDirectories and ParseCommonProperties to choose aliases
      // and to force a per-machine install.
      isWebType = GetXmlAttributeValue(xmlContent.DocumentElement, "IsWebType")
        .Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);

      projectName = GetXmlAttributeValue(xmlContent.DocumentElement, "ProjectName");
      languageId = GetXmlAttributeValue(xmlContent.DocumentElement, "LanguageId");
      codePage = GetXmlAttributeValue(xmlContent.DocumentElement, "CodePage");
      uiLanguageId = Language2LCID(
        GetXmlAttributeValue(xmlContent.DocumentElement, "UILanguageId"));

      XmlElement deployableElem = xmlContent.DocumentElement["Deployable"];
      if (deployableElem != null)
      {
        if (projectType == "{978C614F-708E-4E1A-B201-565925725DBA}")
        {
          XmlElement productElem = deployableElem["Product"];
          if (productElem != null)
          {
            productName = GetXmlAttributeValue(productElem, "ProductName");
            productCode = GetXmlAttributeValue(productElem, "ProductCode");
            packageCode = GetXmlAttributeValue(productElem, "PackageCode");
            upgradeCode = GetXmlAttributeValue(productElem, "UpgradeCode");
            restartWWWService = GetXmlAttributeValue(productElem, "RestartWWWService");
            removePreviousVersions = GetXmlAttributeValue(productElem,
                "RemovePreviousVersions").Equals("TRUE",
                StringComparison.InvariantCultureIgnoreCase);
            detectNewerInstalledVersion = GetXmlAttributeValue(productElem,
                "DetectNewerInstalledVersion").Equals("TRUE",
                StringComparison.InvariantCultureIgnoreCase);
            installScope = AllUsers2InstallScope(GetXmlAttributeValue(productElem,
                "InstallAllUsers"));
            productVersion = GetXmlAttributeValue(productElem, "ProductVersion");
            manufacturer = GetXmlAttributeValue(productElem, "Manufacturer");
            arpHelpTelephone = GetXmlAttributeValue(productElem, "ARPHELPTELEPHONE");
            arpHelpLink = GetXmlAttributeValue(productElem, "ARPHELPLINK");
            title = GetXmlAttributeValue(productElem, "Title");
            runPostBuildEvent = GetXmlAttributeValue(productElem, "RunPostBuildEvent");
            subject = GetXmlAttributeValue(productElem, "Subject");
            arpContact = GetXmlAttributeValue(productElem, "ARPCONTACT");
            keywords = GetXmlAttributeValue(productElem, "Keywords");
            arpComments = GetXmlAttributeValue(productElem, "ARPCOMMENTS");
            arpUrlInfoAbout = GetXmlAttributeValue(productElem, "ARPURLINFOABOUT");
            arpProductIcon =
              NormalizeId(GetXmlAttributeValue(productElem, "ARPPRODUCTICON"));
            searchPath = GetXmlAttributeValue(productElem, "SearchPath");
            arpIconIndex = GetXmlAttributeValue(productElem, "ARPIconIndex");
            useSystemSearchPath =
                GetXmlAttributeValue(productElem, "UseSystemSearchPath");
            targetPlatform =
              TargetPlatformIndex2Platform(GetXmlAttributeValue(productElem,
                  "TargetPlatform"));
            // The stored build events contain the four literal characters backslash, r, backslash,
            // n; Replace turns each such sequence into a real line break.
            preBuildEvent = GetXmlAttributeValue(productElem, "PreBuildEvent")
                .Replace(@"\r\n", "\r\n");
            postBuildEvent = GetXmlAttributeValue(productElem, "PostBuildEvent")
                .Replace(@"\r\n", "\r\n");

            // Web projects always install per machine, which overrides the InstallAllUsers value
            // read above.
            if (isWebType)
            {
              aspNetVersion =
                GetXmlAttributeValue(productElem, "AspNetVersion");
              installScope = "perMachine";
            }

            // The template first gets the WiX namespace URI in place of $namespace$. string.Format
            // then fills it with the upper-cased product code, the upper-cased upgrade code and
            // the product name.
            wsxContent =
                new WixFiles(string.Format(emptyWxs.Replace(@"$namespace$", WixFiles.WixNamespaceUri),
                    productCode.ToUpper(), upgradeCode.ToUpper(), productName));

            wsxWixElem = wsxContent.WxsDocument["Wix"];
            wsxProductElem = wsxWixElem["Product"];

            // When either upgrade option is on, the Product Id becomes "*", which makes WiX
            // generate a new product code on each build instead of keeping the project's fixed
            // code.
            if (removePreviousVersions || detectNewerInstalledVersion)
            {
              wsxProductElem.Attributes["Id"].Value = "*";
            }

            // These assignments need the template's Product element to already carry Codepage,
            // Language, Manufacturer, Name and Version attributes. A missing one throws
            // NullReferenceException.
            wsxProductElem.Attributes["Codepage"].Value = codePage;
            wsxProductElem.Attributes["Language"].Value = languageId;
            wsxProductElem.Attributes["Manufacturer"].Value = manufacturer;
            wsxProductElem.Attributes["Name"].Value = productName;
            wsxProductElem.Attributes["Version"].Value = productVersion;

            wsxPackageElem = wsxProductElem["Package"];
            // AdminImage, Compressed, ReadOnly and ShortNames are fixed values, and
            // InstallerVersion is always 300. Comments and Keywords are added only when non-empty.
            AddXmlAttribute(wsxPackageElem, "AdminImage",
                "no", wsxContent);

            if (!string.IsNullOrEmpty(arpComments))
            {
              AddXmlAttribute(wsxPackageElem, "Comments", arpComments, wsxContent);
            }

            AddXmlAttribute(wsxPackageElem, "Compressed", "yes", wsxContent);
            AddXmlAttribute(wsxPackageElem, "Description", title, wsxContent);
            AddXmlAttribute(wsxPackageElem, "InstallerVersion",
                "300", wsxContent);
            AddXmlAttribute(wsxPackageElem, "InstallScope", installScope, wsxContent);

            if (!string.IsNullOrEmpty(keywords))
            {
              AddXmlAttribute(wsxPackageElem, "Keywords", keywords, wsxContent);
            }

            AddXmlAttribute(wsxPackageElem, "Languages", languageId, wsxContent);
            AddXmlAttribute(wsxPackageElem, "Manufacturer", manufacturer, wsxContent);
            AddXmlAttribute(wsxPackageElem, "Platform", targetPlatform, wsxContent);
            AddXmlAttribute(wsxPackageElem, "ReadOnly", "no", wsxContent);
            AddXmlAttribute(wsxPackageElem, "ShortNames", "no", wsxContent);

            // The bootstrapper language is set only when a MsiBootstrapper element exists;
            // otherwise bootstrapperLanguageId keeps its earlier value.
            XmlElement msiBootstrapperElem = deployableElem["MsiBootstrapper"];
            if (msiBootstrapperElem != null)
            {
              bootstrapperLanguageId =
                Language2LCID(GetXmlAttributeValue(msiBootstrapperElem,
                    "LangId"));
            }

            return true;
          }
        }
        else if (projectType == "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
        {
          XmlElement moduleElem = deployableElem["Module"];
          if (moduleElem != null)
          {
            moduleSignature = GetXmlAttributeValue(moduleElem, "ModuleSignature");
            productVersion = GetXmlAttributeValue(moduleElem, "Version");
            title = GetXmlAttributeValue(moduleElem, "Title");
            subject = GetXmlAttributeValue(moduleElem, "Subject");

            runPostBuildEvent = GetXmlAttributeValue(moduleElem, "RunPostBuildEvent");
            manufacturer = GetXmlAttributeValue(moduleElem, "Author");
            keywords = GetXmlAttributeValue(moduleElem, "Keywords");
            arpComments = GetXmlAttributeValue(moduleElem, "Comments");
            searchPath = GetXmlAttributeValue(moduleElem, "SearchPath");
            useSystemSearchPath = GetXmlAttributeValue(moduleElem, "UseSystemSearchPath");
            targetPlatform =
              TargetPlatformIndex2Platform(GetXmlAttributeValue(moduleElem,
                  "TargetPlatform"));
            preBuildEvent = GetXmlAttributeValue(moduleElem, "PreBuildEvent")
                .Replace(@"\r\n", "\r\n");
            postBuildEvent = GetXmlAttributeValue(moduleElem, "PostBuildEvent")
                .Replace(@"\r\n", "\r\n");

            Guid guid;
            // A module signature may end in a dot followed by a GUID. If the text after the last
            // dot parses with TryParse, that suffix is cut from moduleSignature and reused below
            // as the Package Id. If it does not parse, for example "Setup.Core", the signature
            // stays unchanged. Without a dot, checkGuidStr is the whole upper-cased signature.
            string checkGuidStr = moduleSignature.ToUpperInvariant();

            if (checkGuidStr.Contains("."))
            {
              checkGuidStr = checkGuidStr.Substring(checkGuidStr.LastIndexOf(".") + 1);

              if (TryParse(checkGuidStr, out guid))
              {
                moduleSignature = moduleSignature.Substring(0, moduleSignature.LastIndexOf("."));
              }
            }

            // The module template receives only the possibly shortened signature as its format
            // argument.
            wsxContent =
                new WixFiles(string.Format(emptyModuleWxs.Replace(@"$namespace$", WixFiles.WixNamespaceUri),
                    moduleSignature));
            wsxWixElem = wsxContent.WxsDocument["Wix"];
            wsxProductElem = wsxWixElem["Module"];

            // Module carries no Manufacturer or Name. Instead, the module's Author ends up as the
            // Package Manufacturer below.
            wsxProductElem.Attributes["Codepage"].Value = codePage;
            wsxProductElem.Attributes["Language"].Value = languageId;
            wsxProductElem.Attributes["Version"].Value = productVersion;

            wsxPackageElem = wsxProductElem["Package"];

            // When checkGuidStr parses, it becomes the Package Id in its upper-cased form.
            // Otherwise a new GUID in braces ("B" format) is generated, so the Id differs on each
            // conversion.
            if (TryParse(checkGuidStr, out guid))
            {
              AddXmlAttribute(wsxPackageElem, "Id", checkGuidStr, wsxContent);
            }
            else
            {
              AddXmlAttribute(wsxPackageElem, "Id", Guid.NewGuid().ToString("B").ToUpperInvariant(), wsxContent);
            }

            if (!string.IsNullOrEmpty(arpComments))
            {
              AddXmlAttribute(wsxPackageElem, "Comments", arpComments, wsxContent);
            }

            AddXmlAttribute(wsxPackageElem, "Description", title, wsxContent);
            AddXmlAttribute(wsxPackageElem, "InstallerVersion",
                "300", wsxContent);

            if (!string.IsNullOrEmpty(keywords))
            {
              AddXmlAttribute(wsxPackageElem, "Keywords", keywords, wsxContent);
            }

            AddXmlAttribute(wsxPackageElem, "Languages", languageId, wsxContent);
            AddXmlAttribute(wsxPackageElem, "Manufacturer", manufacturer, wsxContent);
            AddXmlAttribute(wsxPackageElem, "Platform", targetPlatform, wsxContent);
            AddXmlAttribute(wsxPackageElem, "ReadOnly", "no", wsxContent);
            AddXmlAttribute(wsxPackageElem, "ShortNames", "no", wsxContent);

            return true;
          }
        }
        else
        {
          // This throw is reached only when a Deployable element exists; without one the method
          // returns false for any project type.
          throw (new ApplicationException("Unsupported project type."));
        }
      }

      return false;
    }

        /// <summary>
        /// Builds one ConfigProperties per child of Configurations and adds it to configList under
        /// its display name. The loop casts every child to XmlElement, so that section must contain
        /// only elements; a comment or text node there would throw InvalidCastException.
        /// </summary>
        private void ParseConfigurations()
        {
            ConfigProperties configProperties;
            XmlElement configurationsElem = xmlContent.DocumentElement["Configurations"];

            if (configurationsElem != null)
            {
                foreach (XmlElement configElem in configurationsElem.ChildNodes)
                {
                    configProperties = new ConfigProperties();

                    // Name and DisplayName both come from DisplayName, and Name is the key used in
                    // configList.
                    configProperties.Name = configProperties.DisplayName =
                        GetXmlAttributeValue(configElem, "DisplayName");

                    configProperties.IsDebugOnly = GetXmlAttributeValue(configElem,
                        "IsDebugOnly").Equals("TRUE",
                        StringComparison.InvariantCultureIgnoreCase);
                    configProperties.IsReleaseOnly = GetXmlAttributeValue(configElem,
                        "IsReleaseOnly").Equals("TRUE",
                        StringComparison.InvariantCultureIgnoreCase);
                    configProperties.OutputFilename =
                        GetXmlAttributeValue(configElem, "OutputFilename");
                    // PackageFilesAs, CabType and Compression are converted to strings through
                    // their helper methods, not stored raw.
                    configProperties.PackageFilesAs =
                        PackageFilesAs2String(GetXmlAttributeValue(configElem,
                            "PackageFilesAs"));
                    configProperties.PackageFileSize =
                        GetXmlAttributeValue(configElem, "PackageFileSize");
                    configProperties.CabType =
                        CabType2String(GetXmlAttributeValue(configElem, "CabType"));
                    configProperties.Compression =
                        Compression2String(GetXmlAttributeValue(configElem,
                            "Compression"));
                    configProperties.SignOutput = GetXmlAttributeValue(configElem,
                        "SignOutput").Equals("TRUE",
                        StringComparison.InvariantCultureIgnoreCase);
                    configProperties.CertificateFile =
                        GetXmlAttributeValue(configElem, "CertificateFile");
                    configProperties.PrivateKeyFile =
                        GetXmlAttributeValue(configElem, "PrivateKeyFile");
                    configProperties.TimeStampServer =
                        GetXmlAttributeValue(configElem, "TimeStampServer");
                    configProperties.InstallerBootstrapper =
                        GetXmlAttributeValue(configElem, "InstallerBootstrapper");

                    // The first child of a configuration holds the bootstrapper settings. When it
                    // is absent, the bootstrapper counts as enabled and all other bootstrapper
                    // fields keep their defaults.
                    if (configElem.FirstChild != null)
                    {
                        configProperties.BootstrapperEnabled = GetXmlAttributeValue(
                            ((XmlElement) configElem.FirstChild),
                            "Enabled").Equals("TRUE",
                            StringComparison.InvariantCultureIgnoreCase);
                        configProperties.BootstrapperPromptEnabled = GetXmlAttributeValue(
                            ((XmlElement) configElem.FirstChild),
                            "PromptEnabled").Equals("TRUE",
                            StringComparison.InvariantCultureIgnoreCase);
                        configProperties.BootstrapperPrerequisitesLocation = PrerequisitesLocation2String(
                            GetXmlAttributeValue(((XmlElement) configElem.FirstChild),
                                "PrerequisitesLocation"));
                        configProperties.BootstrapperUrl = GetXmlAttributeValue(((XmlElement) configElem.FirstChild),
                            "Url");
                        configProperties.BootstrapperComponentsUrl = GetXmlAttributeValue(
                            ((XmlElement) configElem.FirstChild),
                            "ComponentsUrl");

                        // Prerequisites are stored in a SortedList keyed by Name, so they come out
                        // ordered by name. Because the indexer assignment overwrites, a repeated
                        // name keeps the last ProductCode.
                        XmlElement bootElem = configElem.FirstChild["Items"];
                        if (bootElem != null)
                        {
                            configProperties.Prerequisites = new SortedList();
                            string prerequisiteName;
                            string prerequisiteGuid;
                            foreach (XmlElement itemElem in bootElem.ChildNodes)
                            {
                                prerequisiteName = GetXmlAttributeValue(itemElem,
                                    "Name");
                                prerequisiteGuid = GetXmlAttributeValue(itemElem,
                                    "ProductCode");
                                configProperties.Prerequisites[prerequisiteName] = prerequisiteGuid;
                            }
                        }
                    }
                    else
                    {
                      configProperties.BootstrapperEnabled = true;
                    }

                  configList.Add(configProperties.Name, configProperties);
                }
            }
        }
  }
}
