/*
 * Converts parsed setup project XML into a WiX document through four methods that share converter
 * fields. ParseCommonProperties reads project-wide attributes and the Product or Module
 * attributes, sets projectType and isWebType, and builds wsxContent from a template. It must
 * therefore run before the directory methods, which consult those fields. ParseConfigurations
 * fills configList with each configuration's build, signing and bootstrapper settings and its
 * prerequisites. ParseDirectories walks the folder tree recursively: it creates or reuses
 * Directory elements, queues DIRCA_ custom actions in folderCustomActionList, records TARGETDIR
 * facts, collects component references in one shared list, and calls ParseWebDirectories for web
 * folders to add IIS virtual directory, application and mapping elements.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Contains methods for conversion of a Visual Studio Installer
    /// setup project (the *.vdproj file) into a Windows Installer XML v3 setup
    /// (looks like the *.wxs file).
    /// </summary>
    internal partial class VDProjToWiXConverter : IDisposable
    {
        /// <summary>
        /// Processes folders of a web project, creates and adds IIS-related tags and values into a WiX source
        /// </summary>
        /// <param name="parentComponentElem">an System.Xml.XmlElement value of the current folder's parent Component element</param>
        /// <param name="parentWebSiteElem">an System.Xml.XmlElement value of the current folder's parent WebSite element</param>
        /// <param name="folderNode">an XmlNode value for the Folder node</param>
        /// <param name="folderType">a string value of the folder type</param>
        /// <param name="wsxContent">a WixFiles object that represents a Wix source</param>
        private void ParseWebDirectories(XmlElement parentComponentElem, XmlElement parentWebSiteElem, XmlNode folderNode, string folderType, WixFiles wsxContent)
        {
            // Reads the IIS access settings of one web folder and appends IIS extension elements
            // under the element that CreateComponents handed back to ParseDirectories, which
            // arrives here as parentComponentElem. The defaults below apply whenever the folder
            // node lacks the matching attribute.
            XmlAttribute oXmlAtt;
            // Script, Read, LogVisits and Index default to yes, and Write and Execute default to
            // no. The values are kept as WiX yes/no strings so they can be written out as
            // attributes unchanged.
            string executePermissions = "yes";
            string accessRead = "yes";
            string accessWrite = "no";
            string accessExecute = "no";
            string logVisits = "yes";
            string accessIndex = "yes";
            string property = string.Empty;
            string virtualDir = string.Empty;

            oXmlAtt = folderNode.Attributes["AllowReadAccess"];
            // Only a case-insensitive TRUE gives yes. Any other value that is present, such as
            // False or an empty string, turns the flag to no rather than keeping the default.
            if (oXmlAtt != null) accessRead = oXmlAtt.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) ? "yes" : "no";
            oXmlAtt = folderNode.Attributes["AllowWriteAccess"];
            if (oXmlAtt != null) accessWrite = oXmlAtt.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) ? "yes" : "no";
            oXmlAtt = folderNode.Attributes["LogVisits"];
            if (oXmlAtt != null) logVisits = oXmlAtt.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) ? "yes" : "no";
            oXmlAtt = folderNode.Attributes["Index"];
            if (oXmlAtt != null) accessIndex = oXmlAtt.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) ? "yes" : "no";
            oXmlAtt = folderNode.Attributes["Property"];
            // Property names the folder and becomes the suffix of every Id built below. When it is
            // absent it stays empty, and the Ids end in a bare underscore, e.g. webdir_.
            if (oXmlAtt != null) property = oXmlAtt.Value;

            oXmlAtt = folderNode.Attributes["ExecutePermissions"];
            // ExecutePermissions value 1 turns scripting off, and value 3 turns execution on while
            // keeping scripting. Any other value, including 2, keeps the defaults Script yes and
            // Execute no.
            if (oXmlAtt != null)
            {
                if (oXmlAtt.Value == "1")
                {
                    executePermissions = "no";
                }
                else if (oXmlAtt.Value == "3")
                {
                    accessExecute = "yes";
                }
            }

            XmlElement oXmlElemWebVirtualDir;
            XmlElement oXmlElemWebDirProperties;
            XmlElement oXmlElemWebApp;
            XmlElement oWebAppExt;

            string siteId = string.Empty;
            // The site Id is taken from the enclosing WebSite element when one is given. Without
            // it, the WebSite attributes below are written with an empty value.
            if (parentWebSiteElem != null)
            {
                oXmlAtt = parentWebSiteElem.Attributes["Id"];
                if (oXmlAtt != null)
                {
                    siteId = parentWebSiteElem.Attributes["Id"].Value;
                }
            }

            // The first two folder types get a WebVirtualDir with its own properties and an
            // optional application. The third type, marked Virtual, gets a plain WebDir instead,
            // and any other type adds nothing.
            if (folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}") || folderType.Equals("{B217119D-EFCE-4DB2-B977-4E6C310987BC}"))
            {
                bool isApplication = false;
                oXmlAtt = folderNode.Attributes["IsApplication"];
                if (oXmlAtt != null)
                {
                    isApplication = oXmlAtt.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                }

                string port = string.Empty;
                string defDoc = string.Empty;
                // Isolation defaults to medium unless ApplicationProtection is present, in which
                // case ApplicationProtection2Isolation maps its value.
                string isolationLevel = "medium";

                string compId = parentComponentElem.ParentNode.Attributes["Id"].Value;

                oXmlAtt = folderNode.Attributes["VirtualDirectory"];
                if (oXmlAtt != null) virtualDir = oXmlAtt.Value;

                oXmlAtt = folderNode.Attributes["VirtualDirectory"];
                if (oXmlAtt != null) virtualDir = oXmlAtt.Value;

                oXmlAtt = folderNode.Attributes["Port"];
                if (oXmlAtt != null) port = oXmlAtt.Value;

                oXmlAtt = folderNode.Attributes["DefaultDocument"];
                if (oXmlAtt != null) defDoc = oXmlAtt.Value;

                oXmlAtt = folderNode.Attributes["ApplicationProtection"];
                if (oXmlAtt != null)
                {
                    isolationLevel = ApplicationProtection2Isolation(oXmlAtt.Value);
                }

                // The virtual directory Id is webdir_ plus the folder's Property, e.g. Property
                // WEBAPP1 gives webdir_WEBAPP1. This matches the webprop_ and webapp_ Ids below,
                // so the elements of one folder share a suffix.
                oXmlElemWebVirtualDir = wsxContent.WxsDocument.CreateElement("iis", "WebVirtualDir", "http://schemas.microsoft.com/wix/IIsExtension");
                AddXmlAttribute(oXmlElemWebVirtualDir, "Id", "webdir_" + property, wsxContent);
                // isWebType is set by ParseCommonProperties from the project's IsWebType
                // attribute, so that method must run first. For the first folder type of a web
                // project, the alias is the [TARGETVDIR] property reference, resolved at install
                // time, instead of the VirtualDirectory text.
                if (isWebType && folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}"))
                {
                    AddXmlAttribute(oXmlElemWebVirtualDir, "Alias", "[TARGETVDIR]", wsxContent);
                }
                else
                {
                    AddXmlAttribute(oXmlElemWebVirtualDir, "Alias", virtualDir, wsxContent);
                }
                AddXmlAttribute(oXmlElemWebVirtualDir, "WebSite", siteId, wsxContent);
                // The Directory attribute names the folder's Directory element by the upper-cased
                // Property value, e.g. webfolder becomes WEBFOLDER.
                AddXmlAttribute(oXmlElemWebVirtualDir, "Directory", property.ToUpperInvariant(), wsxContent);
                // The virtual directory goes inside the element received as parentComponentElem.
                // The properties and application elements are then nested inside the virtual
                // directory.
                InsertNewXmlNode(parentComponentElem, oXmlElemWebVirtualDir, wsxContent);

                oXmlElemWebDirProperties = wsxContent.WxsDocument.CreateElement("iis", "WebDirProperties", "http://schemas.microsoft.com/wix/IIsExtension");
                AddXmlAttribute(oXmlElemWebDirProperties, "Id", "webprop_" + property, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Read", accessRead, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Write", accessWrite, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Script", executePermissions, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Execute", accessExecute, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "LogVisits", logVisits, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Index", accessIndex, wsxContent);
                // DefaultDocuments is omitted entirely when the folder gives none, rather than
                // written empty.
                if (!string.IsNullOrEmpty(defDoc))
                {
                    AddXmlAttribute(oXmlElemWebDirProperties, "DefaultDocuments", defDoc, wsxContent);
                }
                InsertNewXmlNode(oXmlElemWebVirtualDir, oXmlElemWebDirProperties, wsxContent);

                // An application element, and with it any script mappings, is produced only when
                // IsApplication is TRUE. Otherwise the virtual directory holds just its
                // properties.
                if (isApplication)
                {
                    oXmlElemWebApp = wsxContent.WxsDocument.CreateElement("iis", "WebApplication", "http://schemas.microsoft.com/wix/IIsExtension");
                    AddXmlAttribute(oXmlElemWebApp, "Id", "webapp_" + property, wsxContent);
                    if (isWebType && folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}"))
                    {
                        AddXmlAttribute(oXmlElemWebApp, "Name", "[TARGETVDIR]", wsxContent);
                    }
                    else
                    {
                        AddXmlAttribute(oXmlElemWebApp, "Name", virtualDir, wsxContent);
                    }
                    AddXmlAttribute(oXmlElemWebApp, "Isolation", isolationLevel, wsxContent);
                    // Every application refers to the fixed pool Id TargetWebAppPool, so all web
                    // applications emitted here share one pool of that Id.
                    AddXmlAttribute(oXmlElemWebApp, "WebAppPool", "TargetWebAppPool", wsxContent);
                    InsertNewXmlNode(oXmlElemWebVirtualDir, oXmlElemWebApp, wsxContent);

                    FileProperties fileProp;

                    // Scans the folder's children for the first ApplicationMappings element that
                    // has children. The break after it means any later ApplicationMappings
                    // elements are ignored.
                    foreach (XmlNode childNode in folderNode.ChildNodes)
                    {
                        if (childNode.HasChildNodes && childNode.Name.Equals("ApplicationMappings", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string executableFile, extension, verbs;
                            foreach (XmlNode mappingNode in childNode.ChildNodes)
                            {
                                // All three values are reset for each mapping so nothing carries
                                // over from the previous one.
                                extension = verbs = executableFile = string.Empty;
                                oXmlAtt = mappingNode.Attributes["Executable"];
                                if (oXmlAtt != null && !string.IsNullOrEmpty(oXmlAtt.Value))
                                {
                                    // The mapping's Executable value is looked up in fileList. A
                                    // null entry leaves executableFile empty, and the check below
                                    // then drops the mapping.
                                    fileProp = fileList[oXmlAtt.Value];
                                    if (fileProp != null)
                                    {
                                        // A shared file Id takes precedence over the file's own
                                        // Id. The [#Id] form is Windows Installer formatted text
                                        // that resolves to the installed file's full path, e.g. Id
                                        // file12 gives [#file12].
                                        if (!string.IsNullOrEmpty(fileProp.SharedFileId))
                                        {
                                            executableFile = "[#" + fileProp.SharedFileId + "]";
                                        }
                                        else
                                        {
                                            executableFile = "[#" + fileProp.Id + "]";
                                        }
                                    }
                                }
                                if (!string.IsNullOrEmpty(executableFile))
                                {
                                    oXmlAtt = mappingNode.Attributes["Extension"];
                                    if (oXmlAtt != null) extension = oXmlAtt.Value;
                                    oXmlAtt = mappingNode.Attributes["Verbs"];
                                    if (oXmlAtt != null) verbs = oXmlAtt.Value;

                                    oWebAppExt = wsxContent.WxsDocument.CreateElement("iis", "WebApplicationExtension", "http://schemas.microsoft.com/wix/IIsExtension");
                                    AddXmlAttribute(oWebAppExt, "Executable", executableFile, wsxContent);
                                    // Extension and Verbs are written only when non-empty, so an
                                    // empty Extension or Verbs attribute never appears.
                                    if (!string.IsNullOrEmpty(extension))
                                    {
                                        AddXmlAttribute(oWebAppExt, "Extension", extension, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(verbs))
                                    {
                                        AddXmlAttribute(oWebAppExt, "Verbs", verbs, wsxContent);
                                    }
                                    InsertNewXmlNode(oXmlElemWebApp, oWebAppExt, wsxContent);
                                }
                            }
                            break;
                        }
                    }
                }
            }
            else if (folderType.Equals("{4C6F2762-250E-4E7D-82DC-65B304135C98}")) // Virtual
            {
                // A Virtual folder takes its path from its Name attribute, not from
                // VirtualDirectory.
                oXmlAtt = folderNode.Attributes["Name"];
                if (oXmlAtt != null) virtualDir = oXmlAtt.Value;

                oXmlElemWebVirtualDir = wsxContent.WxsDocument.CreateElement("iis", "WebDir", "http://schemas.microsoft.com/wix/IIsExtension");
                // A Property that already begins with an underscore is joined without adding
                // another one, e.g. _A1 gives webdir_A1 rather than webdir__A1. The same rule is
                // used for the webprop Id below.
                AddXmlAttribute(oXmlElemWebVirtualDir, "Id", property.StartsWith("_", StringComparison.InvariantCultureIgnoreCase) ? "webdir" + property : "webdir_" + property, wsxContent);
                AddXmlAttribute(oXmlElemWebVirtualDir, "Path", virtualDir, wsxContent);
                AddXmlAttribute(oXmlElemWebVirtualDir, "WebSite", siteId, wsxContent);
                InsertNewXmlNode(parentComponentElem, oXmlElemWebVirtualDir, wsxContent);

                oXmlElemWebDirProperties = wsxContent.WxsDocument.CreateElement("iis", "WebDirProperties", "http://schemas.microsoft.com/wix/IIsExtension");
                AddXmlAttribute(oXmlElemWebDirProperties, "Id", property.StartsWith("_", StringComparison.InvariantCultureIgnoreCase) ? "webprop" + property : "webprop_" + property, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Read", accessRead, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Write", accessWrite, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Script", executePermissions, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Execute", accessExecute, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "LogVisits", logVisits, wsxContent);
                AddXmlAttribute(oXmlElemWebDirProperties, "Index", accessIndex, wsxContent);
                // Unlike the virtual directory branch, this folder type gets no DefaultDocuments,
                // application or mappings.
                InsertNewXmlNode(oXmlElemWebVirtualDir, oXmlElemWebDirProperties, wsxContent);
            }
        }

        /// <summary>
        /// Reads the content of a VDProj XML node and inserts it into a WSX document.
        /// </summary>
        /// <param name="parentNode">an XmlNode value for the parent node</param>
        /// <param name="folderNode">an XmlNode value for the Folder node</param>
        /// <param name="folderType">a string value of the folder type</param>
        /// <param name="isWebFolder">an System.Boolean value where "True" means the folder is in a Web Project</param>
        /// <param name="componentRefs">a List of referenced components</param>
        /// <param name="parentWebSiteElem">an System.Xml.XmlElement value of the parent WebSite element</param>
        /// <param name="wixOutput">a WixFiles object that represents a Wix source</param>
        private void ParseDirectories(XmlNode parentNode, XmlNode folderNode, string folderType, bool isWebFolder, List<string> componentRefs, XmlElement parentWebSiteElem, WixFiles wixOutput)
        {
            // Handles one vdproj Folder node. It reads the folder's settings, records a directory
            // custom action or creates or reuses a Directory element, creates the folder's
            // components, adds IIS entries for web folders, and then recurses into the Folders
            // child. componentRefs is one list shared across the whole recursion and collects
            // every component reference produced.
            XmlAttribute oXmlAtt;
            // Boolean settings default to false, and string settings default to empty, whenever
            // the attribute is absent.
            bool alwaysCreate = false;
            bool transitive = false;
            string folderName = string.Empty;
            string retargetableFolderType = folderType;
            string condition = string.Empty;
            string property = string.Empty;
            string defLocation = string.Empty;

            oXmlAtt = folderNode.Attributes["DefaultLocation"];
            if (oXmlAtt != null) defLocation = oXmlAtt.Value;

            oXmlAtt = folderNode.Attributes["Name"];
            // The Name attribute is translated through GetFolderNameBySetupID. An empty result
            // causes the whole folder, including its subfolders, to be skipped by the check
            // further down.
            if (oXmlAtt != null) folderName = GetFolderNameBySetupID(oXmlAtt.Value);

            oXmlAtt = folderNode.Attributes["AlwaysCreate"];
            if (oXmlAtt != null)
            {
                alwaysCreate = oXmlAtt.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
            }

            oXmlAtt = folderNode.Attributes["Condition"];
            if (oXmlAtt != null) condition = oXmlAtt.Value;

            oXmlAtt = folderNode.Attributes["Transitive"];
            if (oXmlAtt != null)
            {
                transitive = oXmlAtt.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
            }

            oXmlAtt = folderNode.Attributes["Property"];
            if (oXmlAtt != null) property = oXmlAtt.Value;

            // The default location of TARGETDIR is kept in the targetDirDefaultLocation field, and
            // hasSystemFolders is raised when IsSystemFolder accepts it. Both fields are shared
            // with the rest of the converter.
            if (property.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase))
            {
                targetDirDefaultLocation = defLocation;
                if (IsSystemFolder(defLocation))
                {
                    hasSystemFolders = true;
                }
            }

            // A folder needs both a name and a Property to produce anything. If either is empty,
            // neither this folder nor any folder beneath it is converted.
            if (!string.IsNullOrEmpty(folderName) && !string.IsNullOrEmpty(property))
            {
                XmlElement dirCompElem = null;

                // A folder whose location must be computed at install time, because it has a
                // DefaultLocation or is of the first web folder type, gets a DIRCA_ custom action
                // that sets its property.
                if (!string.IsNullOrEmpty(defLocation) || folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}"))
                {
                    FolderCustomActionProperties customActionProps = new FolderCustomActionProperties();
                    customActionProps.Id = "DIRCA_" + property;
                    customActionProps.Execute = "firstSequence";
                    // The condition, e.g. MYDIR = "" for Property MYDIR, lets the action run only
                    // while the property is still empty, so a value already supplied to the
                    // installer is kept.
                    customActionProps.Condition = property + " = \"\"";
                    if (property.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // TARGETDIR is set by the SetTARGETDIR entry of the ADXDPCADLL binary
                        // instead of by a property assignment. All other folders get a Property
                        // and a Value.
                        customActionProps.BinaryKey = "ADXDPCADLL";
                        customActionProps.DllEntry = "SetTARGETDIR";
                    }
                    else
                    {
                        customActionProps.Property = property;
                        if (folderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}"))
                        {
                            // Folders of the first web type resolve to the IISROOT property
                            // followed by the TARGETVDIR property, e.g. C:\inetpub\wwwroot and
                            // MyApp give C:\inetpub\wwwroot\MyApp.
                            customActionProps.Value = @"[IISROOT]\[TARGETVDIR]";
                        }
                        else
                        {
                            // Other folders take the DefaultLocation text exactly as written in
                            // the project.
                            customActionProps.Value = defLocation;
                        }
                    }
                    if (projectType.Equals("{06A35CCD-C46D-44D5-987B-CF40FF872267}"))
                    {
                        customActionProps.BeforeActionName = "CostInitialize";
                        if (retargetableFolderType.Equals("{F4FE1E22-A4D2-4EE8-9259-29A1CE8BB2FF}"))
                        {
                            customActionProps.IsRetargetable = true;
                            oXmlAtt = folderNode.Attributes["DisplayName"];
                            if (oXmlAtt != null)
                            {
                                customActionProps.DisplayName = oXmlAtt.Value;
                            }
                            else
                            {
                                customActionProps.DisplayName = folderName;
                            }
                        }
                    }
                    else
                    {
                        // Both project type branches schedule the action before CostInitialize.
                        customActionProps.BeforeActionName = "CostInitialize";
                    }
                    // The TARGETDIR action is moved to the front of folderCustomActionList so that
                    // it precedes every action gathered from folders parsed earlier. On an empty
                    // list, Add gives the same position.
                    if (property.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase) && folderCustomActionList.Count > 0)
                    {
                        folderCustomActionList.Insert(0, customActionProps);
                    }
                    else
                    {
                        folderCustomActionList.Add(customActionProps);
                    }

                    // TARGETDIR gets no Directory element here, so its components are attached to
                    // the parentNode passed in by the caller.
                    if (!property.Equals("TARGETDIR", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // An existing Directory with the same Property is reused, so a folder seen
                        // twice yields only one element. Only its Name is refreshed, and only when
                        // that element already has a Name attribute.
                        XmlElement oXmlElemDirectory = FindDirectoryByProperty(property, wixOutput);
                        if (oXmlElemDirectory == null)
                        {
                            oXmlElemDirectory = wixOutput.WxsDocument.CreateElement("Directory", WixFiles.WixNamespaceUri);
                            // In this branch the Id keeps the Property's original case, unlike the
                            // branch below, which upper-cases Ids that are not predefined.
                            AddXmlAttribute(oXmlElemDirectory, "Id", property, wixOutput);
                            AddXmlAttribute(oXmlElemDirectory, "Name", folderName, wixOutput);
                            InsertNewXmlNode(parentNode, oXmlElemDirectory, wixOutput);
                        }
                        else
                        {
                            oXmlAtt = oXmlElemDirectory.Attributes["Name"];
                            if (oXmlAtt != null)
                            {
                                if (!string.IsNullOrEmpty(folderName))
                                {
                                    oXmlAtt.Value = folderName;
                                }
                            }
                        }
                        // From here on, parentNode is this folder's Directory, so the folder's
                        // components and subfolders nest inside it.
                        parentNode = oXmlElemDirectory;
                    }

                    // CreateComponents is told here that the folder is not a user-profile folder.
                    // Through dirCompElem it may hand back the element that later
                    // receives the IIS entries. The returned component references are appended to
                    // the shared list.
                    componentRefs.AddRange(CreateComponents((XmlElement)parentNode, alwaysCreate, condition, transitive, false, isWebFolder, wixOutput, ref dirCompElem));

                    // Create components for Project Outputs under this folder
                    componentRefs.AddRange(CreateProjectOutputs((XmlElement)parentNode, wixOutput));
                }
                else
                {
                    XmlElement oXmlElemDirectory = FindDirectoryByProperty(property, wixOutput);
                    if (oXmlElemDirectory == null)
                    {
                        oXmlElemDirectory = wixOutput.WxsDocument.CreateElement("Directory", WixFiles.WixNamespaceUri);
                        // Ids that IsPreDefinedFolderId recognises keep their case. Any other
                        // Property is upper-cased, e.g. myFolder becomes MYFOLDER.
                        if (IsPreDefinedFolderId(property))
                        {
                            AddXmlAttribute(oXmlElemDirectory, "Id", property, wixOutput);
                        }
                        else
                        {
                            AddXmlAttribute(oXmlElemDirectory, "Id", property.ToUpperInvariant(), wixOutput);
                        }
                        AddXmlAttribute(oXmlElemDirectory, "Name", folderName, wixOutput);
                        InsertNewXmlNode(parentNode, oXmlElemDirectory, wixOutput);
                    }
                    parentNode = oXmlElemDirectory;

                    // This check is made against the created or found element, whereas the
                    // TARGETDIR check above uses the default location text.
                    if (IsSystemFolder(oXmlElemDirectory))
                    {
                        hasSystemFolders = true;
                    }

                    // In this branch the user-profile flag comes from IsUserProfileFolder for the
                    // element.
                    componentRefs.AddRange(CreateComponents(oXmlElemDirectory, alwaysCreate, condition, transitive, IsUserProfileFolder(oXmlElemDirectory), isWebFolder, wixOutput, ref dirCompElem));

                    // Create components for Project Outputs under this folder
                    componentRefs.AddRange(CreateProjectOutputs(oXmlElemDirectory, wixOutput));
                }

                // IIS entries are added only for web folders for which CreateComponents supplied
                // an element to hold them.
                if (isWebFolder && dirCompElem != null)
                {
                    ParseWebDirectories(dirCompElem, parentWebSiteElem, folderNode, folderType, wixOutput);
                }

                // Subfolders live as children of a Folders element. A Folders element without
                // children, or a child without a Type attribute, is skipped.
                foreach (XmlNode childNode in folderNode.ChildNodes)
                {
                    if (childNode.HasChildNodes && childNode.Name.Equals("Folders", StringComparison.InvariantCultureIgnoreCase))
                    {
                        bool isWebSubfolder;
                        string subfolderType;
                        foreach (XmlNode subfolderNode in childNode.ChildNodes)
                        {
                            oXmlAtt = subfolderNode.Attributes["Type"];
                            if (oXmlAtt != null)
                            {
                                // The Type attribute is wrapped in braces so that it can be
                                // compared with the braced type constants, e.g.
                                // 4C6F2762-250E-4E7D-82DC-65B304135C98 becomes
                                // {4C6F2762-250E-4E7D-82DC-65B304135C98}.
                                subfolderType = "{" + oXmlAtt.Value + "}";
                                // Web status is decided afresh for each subfolder from its own
                                // type, not inherited from the parent. The three types tested are
                                // the ones ParseWebDirectories handles.
                                isWebSubfolder = subfolderType.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}")
                                               || subfolderType.Equals("{B217119D-EFCE-4DB2-B977-4E6C310987BC}")
                                               || subfolderType.Equals("{4C6F2762-250E-4E7D-82DC-65B304135C98}");

                                // The recursion passes this folder's Directory as the parent,
                                // together with the same WebSite element and componentRefs list,
                                // so the whole tree shares them.
                                ParseDirectories(parentNode, subfolderNode, subfolderType, isWebSubfolder, componentRefs, parentWebSiteElem, wixOutput);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses common Visual Studio Installer project properties
        /// </summary>
        /// <param name="wsxProductElem">an XmlElement value of the WiX Product element</param>
        /// <returns>True if the VDProj document contains a "Deployable" tag</returns>
        private bool ParseCommonProperties(ref XmlElement wsxProductElem)
        {
            // Reads project-wide attributes into converter fields. For a product or a module, it
            // then creates the wsxContent document from its template and fills the Product or
            // Module element and its Package element. The element is returned through
            // wsxProductElem. The method returns false without creating wsxContent when there is
            // no Deployable element, or when that element lacks the expected Product or Module
            // child.
            XmlElement wxsWixElem = null;
            XmlElement wxsPackageElem = null;

            // projectType and isWebType are read first because ParseDirectories and
            // ParseWebDirectories consult them later.
            projectType = GetXmlAttributeValue(xmlContent.DocumentElement, "ProjectType");

            isWebType = GetXmlAttributeValue(xmlContent.DocumentElement, "IsWebType").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);

            projectName = GetXmlAttributeValue(xmlContent.DocumentElement, "ProjectName");

            languageId = GetXmlAttributeValue(xmlContent.DocumentElement, "LanguageId");

            codePage = GetXmlAttributeValue(xmlContent.DocumentElement, "CodePage");

            // The UI language goes through Language2LCID, while LanguageId and CodePage are kept
            // as read.
            uiLanguageId = Language2LCID(GetXmlAttributeValue(xmlContent.DocumentElement, "UILanguageId"));

            XmlElement vdprojDeployableElem = xmlContent.DocumentElement["Deployable"];

            // A Deployable element with an unrecognised project type throws ApplicationException.
            // Without a Deployable element, the method returns false whatever the type.
            if (vdprojDeployableElem != null)
            {
                // This project type expects a Product child and produces a WiX Product. The other
                // recognised type expects a Module child and produces a WiX Module.
                if (projectType == "{978C614F-708E-4E1A-B201-565925725DBA}")
                {
                    XmlElement vdprojProductElem = vdprojDeployableElem["Product"];

                    if (vdprojProductElem != null)
                    {
                        productName = GetXmlAttributeValue(vdprojProductElem, "ProductName");

                        productCode = GetXmlAttributeValue(vdprojProductElem, "ProductCode");

                        packageCode = GetXmlAttributeValue(vdprojProductElem, "PackageCode");

                        upgradeCode = GetXmlAttributeValue(vdprojProductElem, "UpgradeCode");

                        restartWWWService = GetXmlAttributeValue(vdprojProductElem, "RestartWWWService");

                        // These two flags decide further down whether the product code is replaced
                        // by an asterisk.
                        removePreviousVersions = GetXmlAttributeValue(vdprojProductElem, "RemovePreviousVersions").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);

                        detectNewerInstalledVersion = GetXmlAttributeValue(vdprojProductElem, "DetectNewerInstalledVersion").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);

                        installScope = AllUsers2InstallScope(GetXmlAttributeValue(vdprojProductElem, "InstallAllUsers"));

                        productVersion = GetXmlAttributeValue(vdprojProductElem, "ProductVersion");

                        manufacturer = GetXmlAttributeValue(vdprojProductElem, "Manufacturer");

                        arpHelpTelephone = GetXmlAttributeValue(vdprojProductElem, "ARPHELPTELEPHONE");

                        arpHelpLink = GetXmlAttributeValue(vdprojProductElem, "ARPHELPLINK");

                        title = GetXmlAttributeValue(vdprojProductElem, "Title");

                        runPostBuildEvent = GetXmlAttributeValue(vdprojProductElem, "RunPostBuildEvent");

                        subject = GetXmlAttributeValue(vdprojProductElem, "Subject");

                        arpContact = GetXmlAttributeValue(vdprojProductElem, "ARPCONTACT");

                        keywords = GetXmlAttributeValue(vdprojProductElem, "Keywords");

                        arpComments = GetXmlAttributeValue(vdprojProductElem, "ARPCOMMENTS");

                        arpUrlInfoAbout = GetXmlAttributeValue(vdprojProductElem, "ARPURLINFOABOUT");

                        // The icon name is passed through NormalizeId before being stored.
                        arpProductIcon = NormalizeId(GetXmlAttributeValue(vdprojProductElem, "ARPPRODUCTICON"));

                        searchPath = GetXmlAttributeValue(vdprojProductElem, "SearchPath");

                        arpIconIndex = GetXmlAttributeValue(vdprojProductElem, "ARPIconIndex");

                        useSystemSearchPath = GetXmlAttributeValue(vdprojProductElem, "UseSystemSearchPath");

                        targetPlatform = TargetPlatformIndex2Platform(GetXmlAttributeValue(vdprojProductElem, "TargetPlatform"));

                        // Build events store line breaks as the two-character escapes backslash-r
                        // and backslash-n. These are turned back into real CR LF pairs, e.g.
                        // a\r\nb becomes the two lines a and b.
                        preBuildEvent = GetXmlAttributeValue(vdprojProductElem, "PreBuildEvent").Replace("\\r\\n", "\r\n");

                        postBuildEvent = GetXmlAttributeValue(vdprojProductElem, "PostBuildEvent").Replace("\\r\\n", "\r\n");

                        // Web projects are always installed per machine, overriding whatever
                        // InstallAllUsers gave.
                        if (isWebType)
                        {
                            aspNetVersion = GetXmlAttributeValue(vdprojProductElem, "AspNetVersion");

                            installScope = "perMachine";
                        }

                        // The namespace placeholder is replaced first. string.Format then fills
                        // the numbered slots with the upper-cased product code, the upper-cased
                        // upgrade code and the product name, in that order.
                        wsxContent = new WixFiles(string.Format(emptyWxs.Replace("$namespace$", WixFiles.WixNamespaceUri), productCode.ToUpper(), upgradeCode.ToUpper(), productName));

                        wxsWixElem = wsxContent.WxsDocument["Wix"];

                        wsxProductElem = wxsWixElem["Product"];

                        if (removePreviousVersions || detectNewerInstalledVersion)
                        {
                            // An asterisk makes WiX generate a new product code at each build.
                            // Otherwise the project's own product code from the template stays.
                            wsxProductElem.Attributes["Id"].Value = "*";
                        }

                        // These attributes are assigned, not added, so they must already exist on
                        // the template's Product element. If one is absent, setting its Value
                        // throws NullReferenceException.
                        wsxProductElem.Attributes["Codepage"].Value = codePage;
                        wsxProductElem.Attributes["Language"].Value = languageId;
                        wsxProductElem.Attributes["Manufacturer"].Value = manufacturer;
                        wsxProductElem.Attributes["Name"].Value = productName;
                        wsxProductElem.Attributes["Version"].Value = productVersion;

                        wxsPackageElem = wsxProductElem["Package"];

                        // Package attributes are appended through AddXmlAttribute. Comments and
                        // Keywords are written only when non-empty, while Description is always
                        // written, even when empty.
                        AddXmlAttribute(wxsPackageElem, "AdminImage", "no", wsxContent);

                        if (!string.IsNullOrEmpty(arpComments))
                        {
                            AddXmlAttribute(wxsPackageElem, "Comments", arpComments, wsxContent);
                        }

                        AddXmlAttribute(wxsPackageElem, "Compressed", "yes", wsxContent);

                        AddXmlAttribute(wxsPackageElem, "Description", title, wsxContent);

                        // InstallerVersion is fixed at 300 regardless of the project.
                        AddXmlAttribute(wxsPackageElem, "InstallerVersion", "300", wsxContent);

                        AddXmlAttribute(wxsPackageElem, "InstallScope", installScope, wsxContent);

                        if (!string.IsNullOrEmpty(keywords))
                        {
                            AddXmlAttribute(wxsPackageElem, "Keywords", keywords, wsxContent);
                        }

                        AddXmlAttribute(wxsPackageElem, "Languages", languageId, wsxContent);

                        AddXmlAttribute(wxsPackageElem, "Manufacturer", manufacturer, wsxContent);

                        AddXmlAttribute(wxsPackageElem, "Platform", targetPlatform, wsxContent);

                        AddXmlAttribute(wxsPackageElem, "ReadOnly", "no", wsxContent);

                        AddXmlAttribute(wxsPackageElem, "ShortNames", "no", wsxContent);

                        // The bootstrapper language comes from the optional MsiBootstrapper
                        // element. Without that element, bootstrapperLanguageId is left unchanged.
                        XmlElement vdprojMsiBootstrapperElem = vdprojDeployableElem["MsiBootstrapper"];

                        if (vdprojMsiBootstrapperElem != null)
                        {
                            bootstrapperLanguageId = Language2LCID(GetXmlAttributeValue(vdprojMsiBootstrapperElem, "LangId"));
                        }

                        return true;
                    }
                }
                else if (projectType == "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                {
                    XmlElement vdprojModuleElem = vdprojDeployableElem["Module"];

                    if (vdprojModuleElem != null)
                    {
                        // For a merge module, the version, author and comments come from Version,
                        // Author and Comments, and are stored in the same fields the product
                        // branch uses.
                        moduleSignature = GetXmlAttributeValue(vdprojModuleElem, "ModuleSignature");

                        productVersion = GetXmlAttributeValue(vdprojModuleElem, "Version");

                        title = GetXmlAttributeValue(vdprojModuleElem, "Title");

                        subject = GetXmlAttributeValue(vdprojModuleElem, "Subject");

                        runPostBuildEvent = GetXmlAttributeValue(vdprojModuleElem, "RunPostBuildEvent");

                        manufacturer = GetXmlAttributeValue(vdprojModuleElem, "Author");

                        keywords = GetXmlAttributeValue(vdprojModuleElem, "Keywords");

                        arpComments = GetXmlAttributeValue(vdprojModuleElem, "Comments");

                        searchPath = GetXmlAttributeValue(vdprojModuleElem, "SearchPath");

                        useSystemSearchPath = GetXmlAttributeValue(vdprojModuleElem, "UseSystemSearchPath");

                        targetPlatform = TargetPlatformIndex2Platform(GetXmlAttributeValue(vdprojModuleElem, "TargetPlatform"));

                        preBuildEvent = GetXmlAttributeValue(vdprojModuleElem, "PreBuildEvent").Replace("\\r\\n", "\r\n");

                        postBuildEvent = GetXmlAttributeValue(vdprojModuleElem, "PostBuildEvent").Replace("\\r\\n", "\r\n");

                        // The signature may end in a GUID suffix, e.g. MyModule.{GUID}. When
                        // TryParse accepts the part after the last dot, that part becomes the
                        // Package Id and is cut from the signature, leaving MyModule.
                        Guid moduleSignatureGuid = new Guid();

                        // Double check if user chose to add a Module GUID that ends with a .x/.y suffix

                        string testGuid = moduleSignature.ToUpperInvariant();

                        // Without a dot, testGuid remains the whole upper-cased signature, which
                        // is then tried as a GUID below.
                        if (testGuid.Contains("."))
                        {
                            testGuid = testGuid.Substring(testGuid.LastIndexOf(".") + 1);
                                
                            if (TryParse(testGuid, out moduleSignatureGuid))
                            {
                                moduleSignature = moduleSignature.Substring(0, moduleSignature.LastIndexOf("."));
                            }
                        }

                        // The module template receives only the signature, in slot 0, after the
                        // namespace placeholder is replaced.
                        wsxContent = new WixFiles(string.Format(emptyModuleWxs.Replace("$namespace$", WixFiles.WixNamespaceUri), moduleSignature));

                        wxsWixElem = wsxContent.WxsDocument["Wix"];

                        wsxProductElem = wxsWixElem["Module"];

                        // As in the product branch, these attributes must already exist in the
                        // template.
                        wsxProductElem.Attributes["Codepage"].Value = codePage;
                        wsxProductElem.Attributes["Language"].Value = languageId;
                        wsxProductElem.Attributes["Version"].Value = productVersion;

                        wxsPackageElem = wsxProductElem["Package"];

                        // testGuid is tried again here because the first attempt happens only when
                        // the signature contains a dot.
                        if (TryParse(testGuid, out moduleSignatureGuid))
                        {
                            AddXmlAttribute(wxsPackageElem, "Id", testGuid, wsxContent);
                        }
                        else
                        {
                            // Otherwise a new random GUID is used, in braces and upper-cased, so
                            // each conversion gives a different Package Id.
                            AddXmlAttribute(wxsPackageElem, "Id", Guid.NewGuid().ToString("B").ToUpperInvariant(), wsxContent);
                        }

                        if (!string.IsNullOrEmpty(arpComments))
                        {
                            AddXmlAttribute(wxsPackageElem, "Comments", arpComments, wsxContent);
                        }

                        // Unlike the product branch, no AdminImage, Compressed or InstallScope
                        // attributes are written for a module.
                        AddXmlAttribute(wxsPackageElem, "Description", title, wsxContent);

                        AddXmlAttribute(wxsPackageElem, "InstallerVersion", "300", wsxContent);

                        if (!string.IsNullOrEmpty(keywords))
                        {
                            AddXmlAttribute(wxsPackageElem, "Keywords", keywords, wsxContent);
                        }

                        AddXmlAttribute(wxsPackageElem, "Languages", languageId, wsxContent);

                        AddXmlAttribute(wxsPackageElem, "Manufacturer", manufacturer, wsxContent);

                        AddXmlAttribute(wxsPackageElem, "Platform", targetPlatform, wsxContent);

                        AddXmlAttribute(wxsPackageElem, "ReadOnly", "no", wsxContent);

                        AddXmlAttribute(wxsPackageElem, "ShortNames", "no", wsxContent);

                        return true;
                    }
                }
                else
                {
                    throw new ApplicationException("Unsupported project type.");
                }
            }

            return false;
        }

        /// <summary>
        /// Parses Configurations in a VDPROJ document
        /// </summary>
        private void ParseConfigurations()
        {
            // Builds one ConfigProperties for each child of Configurations and adds it to
            // configList, keyed by its display name. Without a Configurations element, nothing is
            // added.
            XmlElement vdprojConfigElem = xmlContent.DocumentElement["Configurations"];

            if (vdprojConfigElem != null)
            {
                ConfigProperties config;

                foreach (XmlElement vdprojElem in vdprojConfigElem.ChildNodes)
                {
                    config = new ConfigProperties();
                    // The display name serves as Name, as DisplayName, and as the configList key
                    // below.
                    config.Name = config.DisplayName = GetXmlAttributeValue(vdprojElem, "DisplayName");
                    config.IsDebugOnly = GetXmlAttributeValue(vdprojElem, "IsDebugOnly").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                    config.IsReleaseOnly = GetXmlAttributeValue(vdprojElem, "IsReleaseOnly").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                    config.OutputFilename = GetXmlAttributeValue(vdprojElem, "OutputFilename");
                    // Coded values for packaging, cab type, compression and prerequisite location
                    // are turned into strings by their 2String helpers. The other values are
                    // stored as read.
                    config.PackageFilesAs = PackageFilesAs2String(GetXmlAttributeValue(vdprojElem, "PackageFilesAs"));
                    config.PackageFileSize = GetXmlAttributeValue(vdprojElem, "PackageFileSize");
                    config.CabType = CabType2String(GetXmlAttributeValue(vdprojElem, "CabType"));
                    config.Compression = Compression2String(GetXmlAttributeValue(vdprojElem, "Compression"));
                    config.SignOutput = GetXmlAttributeValue(vdprojElem, "SignOutput").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                    config.CertificateFile = GetXmlAttributeValue(vdprojElem, "CertificateFile");
                    config.PrivateKeyFile = GetXmlAttributeValue(vdprojElem, "PrivateKeyFile");
                    config.TimeStampServer = GetXmlAttributeValue(vdprojElem, "TimeStampServer");
                    config.InstallerBootstrapper = GetXmlAttributeValue(vdprojElem, "InstallerBootstrapper");
                    // The first child of a configuration holds its bootstrapper settings and
                    // prerequisite list. When there is no child, the bootstrapper counts as
                    // enabled and the other bootstrapper fields keep their defaults.
                    if (vdprojElem.FirstChild != null)
                    {
                        config.BootstrapperEnabled = GetXmlAttributeValue((XmlElement)vdprojElem.FirstChild, "Enabled").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        config.BootstrapperPromptEnabled = GetXmlAttributeValue((XmlElement)vdprojElem.FirstChild, "PromptEnabled").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
                        config.BootstrapperPrerequisitesLocation = PrerequisitesLocation2String(GetXmlAttributeValue((XmlElement)vdprojElem.FirstChild, "PrerequisitesLocation"));
                        config.BootstrapperUrl = GetXmlAttributeValue((XmlElement)vdprojElem.FirstChild, "Url");
                        config.BootstrapperComponentsUrl = GetXmlAttributeValue((XmlElement)vdprojElem.FirstChild, "ComponentsUrl");

                        // Prerequisites are read from an Items element inside that first child.
                        XmlElement vdprojPrerequisitesElem = vdprojElem.FirstChild["Items"];

                        if (vdprojPrerequisitesElem != null)
                        {
                            // Prerequisites are keyed by name and kept sorted. Assigning through
                            // the indexer means a repeated name overwrites the earlier product
                            // code instead of throwing, so the last one wins.
                            config.Prerequisites = new SortedList();
                            string prereqName;
                            string prereqProductCode;
                            foreach (XmlElement vdprojPrerequisiteElem in vdprojPrerequisitesElem.ChildNodes)
                            {
                                prereqName = GetXmlAttributeValue(vdprojPrerequisiteElem, "Name");
                                prereqProductCode = GetXmlAttributeValue(vdprojPrerequisiteElem, "ProductCode");
                                config.Prerequisites[prereqName] = prereqProductCode;
                            }
                        }
                    }
                    else
                    {
                        config.BootstrapperEnabled = true;
                    }

                    configList.Add(config.Name, config);
                }
            }
        }
    }
}
