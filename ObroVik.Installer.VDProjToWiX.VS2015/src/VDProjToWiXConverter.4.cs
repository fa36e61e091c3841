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
       

        void ParseFileSystem()
        {
            XmlNode node = null;
            if (xmlContent != null && xmlContent.HasChildNodes)
            {
                System.Xml.XmlElement packageElement = null;
                if (ParseCommonProperties(ref packageElement))
                {
                    OutputWindowHelper.WriteLine("Parsing configurations...");
                    ParseConfigurations();

                    OutputWindowHelper.WriteLine("Parsing project outputs...");
                    ParseProjectOutputs();

                    List<string> mergeRefList = new List<string>();
                    List<string> componentRefList = new List<string>();
                    SortedList<string, FileProperties> projectList = new SortedList<string, FileProperties>();
                    SortedList<string, string> iconList = new SortedList<string, string>();
                    string objectValue;

                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                    {
                        OutputWindowHelper.WriteLine("Parsing locators...");
                        ParseLocators();
                        if (locatorList.Count > 0)
                        {
                            XmlElement e;
                            XmlElement innerElement;
                            XmlElement geElement;
                            foreach (LocatorProperties prop in locatorList)
                            {
                                e = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(e, "Id", prop.Property, wsxContent);
                                InsertNewXmlNode(packageElement, e, wsxContent);
                                if (prop.Type.Equals("{B8A5E33E-1082-4FE2-AC2E-1197791E9409}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    InsertCommentXmlNode(" The '" + prop.Name + "' Windows Installer Search. ", e, wsxContent);
                                    geElement = wsxContent.WxsDocument.CreateElement("ComponentSearch", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(geElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                                    AddXmlAttribute(geElement, "Guid", prop.ComponentId, wsxContent);
                                    InsertNewXmlNode(e, geElement, wsxContent);
                                }
                                else if (prop.Type.Equals("{CF66B7F7-B7DA-4B08-A67A-233430638C9C}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    InsertCommentXmlNode(" The '" + prop.Name + "' Registry Search. ", e, wsxContent);
                                    geElement = wsxContent.WxsDocument.CreateElement("RegistrySearch", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(geElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                                    AddXmlAttribute(geElement, "Root", prop.Root, wsxContent);
                                    AddXmlAttribute(geElement, "Key", prop.RegKey, wsxContent);
                                    AddXmlAttribute(geElement, "Name", prop.Value, wsxContent);
                                    AddXmlAttribute(geElement, "Type", "raw", wsxContent);
                                    InsertNewXmlNode(e, geElement, wsxContent);
                                }
                                else if (prop.Type.Equals("{39E1837C-0DB9-45A2-89C8-438377A77565}", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    InsertCommentXmlNode(" The '" + prop.Name + "' File Search. ", e, wsxContent);
                                    geElement = wsxContent.WxsDocument.CreateElement("DirectorySearch", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(geElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                                    AddXmlAttribute(geElement, "Depth", prop.Depth, wsxContent);
                                    AddXmlAttribute(geElement, "Path", prop.Folder, wsxContent);
                                    InsertNewXmlNode(e, geElement, wsxContent);
                                    innerElement = wsxContent.WxsDocument.CreateElement("FileSearch", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(innerElement, "Name", prop.FileName, wsxContent);
                                    if (!string.IsNullOrEmpty(prop.MinVesion))
                                    {
                                        AddXmlAttribute(innerElement, "MinVersion", prop.MinVesion, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MaxVersion))
                                    {
                                        AddXmlAttribute(innerElement, "MaxVersion", prop.MaxVersion, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MinSize))
                                    {
                                        AddXmlAttribute(innerElement, "MinSize", prop.MinSize, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MaxSize))
                                    {
                                        AddXmlAttribute(innerElement, "MaxSize", prop.MaxSize, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MinDate))
                                    {
                                        AddXmlAttribute(innerElement, "MinDate", prop.MinDate, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.MaxDate))
                                    {
                                        AddXmlAttribute(innerElement, "MaxDate", prop.MaxDate, wsxContent);
                                    }
                                    if (!string.IsNullOrEmpty(prop.Languages))
                                    {
                                        AddXmlAttribute(innerElement, "Languages", prop.Languages, wsxContent);
                                    }
                                    InsertNewXmlNode(geElement, innerElement, wsxContent);
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(arpComments))
                        {
                            XmlElement comElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(comElement, "Id", "ARPCOMMENTS", wsxContent);
                            AddXmlAttribute(comElement, "Value", arpComments, wsxContent);
                            InsertNewXmlNode(packageElement, comElement, wsxContent);
                        }
                        if (!string.IsNullOrEmpty(arpContact))
                        {
                            XmlElement comElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(comElement, "Id", "ARPCONTACT", wsxContent);
                            AddXmlAttribute(comElement, "Value", arpContact, wsxContent);
                            InsertNewXmlNode(packageElement, comElement, wsxContent);
                        }
                        if (!string.IsNullOrEmpty(arpHelpLink))
                        {
                            XmlElement comElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(comElement, "Id", "ARPHELPLINK", wsxContent);
                            AddXmlAttribute(comElement, "Value", arpHelpLink, wsxContent);
                            InsertNewXmlNode(packageElement, comElement, wsxContent);
                        }
                        if (!string.IsNullOrEmpty(arpUrlInfoAbout))
                        {
                            XmlElement comElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(comElement, "Id", "ARPURLINFOABOUT", wsxContent);
                            AddXmlAttribute(comElement, "Value", arpUrlInfoAbout, wsxContent);
                            InsertNewXmlNode(packageElement, comElement, wsxContent);
                        }
                        if (!string.IsNullOrEmpty(arpHelpTelephone))
                        {
                            XmlElement comElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(comElement, "Id", "ARPHELPTELEPHONE", wsxContent);
                            AddXmlAttribute(comElement, "Value", arpHelpTelephone, wsxContent);
                            InsertNewXmlNode(packageElement, comElement, wsxContent);
                        }

                        OutputWindowHelper.WriteLine("Parsing launch conditions...");
                        ParseLaunchConditions();
                        if (launchConditionList.Count > 0)
                        {
                            string condition;
                            XmlElement condElement;
                            XmlElement propElement;
                            foreach (LaunchConditionProperties prop in launchConditionList)
                            {
                                propElement = null;
                                condElement = null;
                                condition = prop.Condition;
                                if (!string.IsNullOrEmpty(prop.ShortFrameworkVersion))
                                {
                                     propElement = wsxContent.WxsDocument.CreateElement("PropertyRef", WixFiles.WixNamespaceUri);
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
                                if (!string.IsNullOrEmpty(condition))
                                {
                                    condElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(condElement, "Message", prop.Message, wsxContent);
                                    condElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(condition));
                                    InsertNewXmlNode(packageElement, condElement, wsxContent);
                                }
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
                    this.ParseFiles();

                    if (fileList.Count > 0)
                    {
                        OutputWindowHelper.WriteLine("Parsing file types...");
                        ParseFileTypes();

                        OutputWindowHelper.WriteLine("Resolving project references...");
                        FileProperties fileProp;
                        string pob;
                        foreach (FileProperties prop in fileList.Values)
                        {
                            if (!string.IsNullOrEmpty(prop.ProjectOutputGuid))
                            {
                                OutputWindowHelper.WriteLine(string.Format("Processing the project output with the Id={0} and OutputGroupName={1}...", prop.ProjectOutputGuid, prop.ProjectOutputGroupValue.ToString()));
                                if (prop.ProjectOutputGroupValue == WiXProjectOutputGroups.Binaries)
                                {
                                    prop.SharedFileId = "_" + CreateNewGuid().Replace("-", "_");
                                }

                                objectValue = GetProjectInfo(prop);
                                if (!string.IsNullOrEmpty(objectValue))
                                {
                                    string[] vals = objectValue.Split(new char[] {';'});
                                    if (vals.Length >= 3)
                                    {
                                        prop.ProjectOutputNameOriginal = vals[0];
                                        OutputWindowHelper.Write(string.Format("The project name is '{0}'.", prop.ProjectOutputNameOriginal));                           
                                        prop.ProjectReferenceName = NormalizeProjectOutputName(vals[0], prop.ProjectOutputGuid, prop.Folder, prop.ProjectOutputGroupValue, ref prop.ProjectVariableName, ref prop.ProjectReferenceTag);
                                        prop.ProjectOutputPath = vals[1];
                                        pob = vals[2].Trim();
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
                                            if (!string.IsNullOrEmpty(prop.ProjectReferenceName))
                                            {
                                                DTEHelperObject.ReportWarning("Could not find the project path. Project name: " + prop.ProjectOutputNameOriginal + ".");
                                            }
                                            else
                                            {
                                                DTEHelperObject.ReportWarning("Could not find the project path. Project GUID: " + prop.ProjectOutputGuid + ".");
                                            }
                                        }

                                        if (vals.Length > 4 && vals[4] == "web" && prop.ProjectOutputGroupValue == WiXProjectOutputGroups.Binaries)
                                        {
                                            XmlElement folderElement = FindFolderById(prop.Folder);
                                            if (folderElement != null && folderElement.HasChildNodes)
                                            {
                                                foreach (XmlNode node1 in folderElement.ChildNodes)
                                                {
                                                    if (node1.Name.Equals("Folders", StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        foreach (XmlNode node2 in node1.ChildNodes)
                                                        {
                                                            XmlAttribute attr = node2.Attributes["Name"];
                                                            if (attr != null && attr.Value.Equals("bin", StringComparison.InvariantCultureIgnoreCase))
                                                            {
                                                                prop.Folder = NormalizeId(node2.Name);
                                                                attr = node2.Attributes["Property"];
                                                                if (attr != null)
                                                                {
                                                                    prop.FolderProperty = NormalizeId(attr.Value);                                                                
                                                                }
                                                                break;
                                                            }
                                                        }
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
                                    DTEHelperObject.ReportWarning("Could not find the project reference. Project GUID: " + prop.ProjectOutputGuid + ".");
                                }

                                if (!string.IsNullOrEmpty(prop.ProjectReferenceName) && !prop.Exclude)
                                {
                                    projectList[prop.ProjectReferenceName] = prop;
                                }
                            }
                            else if (prop.Register == "COM" || prop.Register == "COMRelativePath")
                            {
                                prop.SharedFileId = "_" + CreateNewGuid().Replace("-", "_");
                            }
                        }

                        OutputWindowHelper.WriteLine("Searching for dependent files...");
                        XmlElement hierarchyElement = xmlContent.DocumentElement["Hierarchy"];
                        if (hierarchyElement != null)
                        {
                            foreach (FileProperties prop in fileList.Values)
                            {
                                if (prop.IsDependency)
                                {
                                    for (int i = 0; i < hierarchyElement.ChildNodes.Count; i++)
                                    {
                                        objectValue = NormalizeId(GetXmlAttributeValue((XmlElement)hierarchyElement.ChildNodes[i], "MsmKey"));
                                        if (prop.Id.Equals(objectValue, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            pob = NormalizeId(GetXmlAttributeValue((XmlElement)hierarchyElement.ChildNodes[i], "OwnerKey"));
                                            if (!pob.Equals("_UNDEFINED", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                if (fileList.ContainsKey(pob))
                                                {
                                                    fileProp = fileList[pob];
                                                    if (fileProp == null) continue;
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
                                    OutputWindowHelper.WriteLine(string.Format("Populating the list of icons for file types associated with the '{0}' file...", prop.TargetName));
                                    int iconIndex;
                                    string iconSourceFile;
                                    FileProperties fileProp2;
                                    foreach (FileTypeProperties prop2 in prop.FileTypes)
                                    {
                                        if (!string.IsNullOrEmpty(prop2.IconFileId) && fileList.ContainsKey(prop2.IconFileId))
                                        {
                                            fileProp2 = fileList[prop2.IconFileId];
                                            if (!string.IsNullOrEmpty(fileProp2.SourcePath))
                                            {
                                                int.TryParse(prop2.IconIndex, out iconIndex);
                                                if (iconIndex > 0)
                                                {
                                                    prop2.IconId = fileProp2.Id.Substring(fileProp2.Id.LastIndexOf('_')) + iconIndex.ToString();
                                                    if (!iconList.ContainsKey(prop2.IconId))
                                                    {
                                                        iconSourceFile = Path.GetFileNameWithoutExtension(fileProp2.SourcePath) + "." + iconIndex.ToString() + ".ico";
                                                        iconList[prop2.IconId] = Path.Combine("Resources", iconSourceFile);
                                                        if (fileProp2.IconResIds == null)
                                                        {
                                                            fileProp2.IconResIds = new List<int>();
                                                            string frf;
                                                            if (!string.IsNullOrEmpty(fileProp2.ProjectOutputGuid))
                                                            {
                                                                frf = fileProp2.ProjectOutputTargetFile;
                                                            }
                                                            else
                                                            {
                                                                frf = fileProp2.SourcePath;
                                                            }
                                                            if (!Path.IsPathRooted(frf))
                                                            {
                                                                frf = Path.GetFullPath(Path.Combine(WiXProjectDirectory, frf));
                                                            }
                                                            try
                                                            {
                                                                fileProp2.IconResources = new IconExtractor(frf);
                                                            }
                                                            catch (Exception ex)
                                                            {                           
                                                                DTEHelperObject.ReportError(VDProjToWiXPackage.ExceptionToMore("IconExtractor error.", ex));
                                                            }
                                                        }
                                                        fileProp2.IconResIds.Add(iconIndex);
                                                    }
                                                }
                                                else
                                                {
                                                    prop2.IconId = fileProp2.Id.Substring(fileProp2.Id.LastIndexOf('_'));
                                                    if (!iconList.ContainsKey(prop2.IconId))
                                                    {
                                                        iconList[prop2.IconId] = fileProp2.SourcePath;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                DTEHelperObject.ReportWarning("Could not find the source path of the '" + fileProp2.TargetName + "' file.");
                                            }
                                        }
                                    }
                                    OutputWindowHelper.WriteLine("Success.");
                                }
                            }

                            OutputWindowHelper.WriteLine("Resolving dependencies...");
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
                        ParseShortcuts(iconList);

                        if (!string.IsNullOrEmpty(arpProductIcon) && fileList.ContainsKey(arpProductIcon))
                        {
                            FileProperties prop = fileList[arpProductIcon];
                            if (!string.IsNullOrEmpty(prop.SourcePath))
                            {
                                int iconIndex = 0;
                                string iconSourceFile;                               
                                string productIconId = string.Empty;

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
                                            string pobm;
                                            if (!string.IsNullOrEmpty(prop.ProjectOutputGuid))
                                            {
                                                pobm = prop.ProjectOutputTargetFile;
                                            }
                                            else
                                            {
                                                pobm = prop.SourcePath;
                                            }
                                            if (!Path.IsPathRooted(pobm))
                                            {
                                                pobm = Path.GetFullPath(Path.Combine(WiXProjectDirectory, pobm));
                                            }
                                            try
                                            {
                                                prop.IconResources = new IconExtractor(pobm);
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
                                if (!string.IsNullOrEmpty(productIconId))
                                {
                                    XmlElement piElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(piElement, "Id", "ARPPRODUCTICON", wsxContent);
                                    piElement.AppendChild(wsxContent.WxsDocument.CreateTextNode(productIconId));
                                    InsertNewXmlNode(packageElement, piElement, wsxContent);
                                }
                            }
                        }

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
                    if (this.detectNewerInstalledVersion)
                    {
                        XmlElement antsElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(antsElement, "Id", "PreventDowngrading", wsxContent);
                        AddXmlAttribute(antsElement, "Error", "Newer version already installed.", wsxContent);
                        InsertNewXmlNode(packageElement, antsElement, wsxContent);
                    }
                    if (this.isWebType)
                    {
                        string wsca = Path.Combine("Resources", "Binary");
                        XmlElement binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(binElement, "Id", "ADXDPCADLL", wsxContent);
                        if (this.targetPlatform == "x86")
                        {
                            AddXmlAttribute(binElement, "SourceFile", Path.Combine(wsca, "adxdpca.dll"), wsxContent);
                        }
                        else
                        {
                            AddXmlAttribute(binElement, "SourceFile", Path.Combine(wsca, "adxdpca64.dll"), wsxContent);
                        }
                        InsertNewXmlNode(packageElement, binElement, wsxContent);
                        InsertCommentXmlNode(" The web site custom actions. ", binElement, wsxContent);

                        XmlElement antsElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(antsElement, "Id", "WEBCA_GatherWebSites", wsxContent);
                        AddXmlAttribute(antsElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(antsElement, "DllEntry", "GatherWebSites", wsxContent);
                        InsertNewXmlNode(packageElement, antsElement, wsxContent);

                        antsElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(antsElement, "Id", "WEBCA_GatherAppPools", wsxContent);
                        AddXmlAttribute(antsElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(antsElement, "DllEntry", "GatherAppPools", wsxContent);
                        InsertNewXmlNode(packageElement, antsElement, wsxContent);

                        antsElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(antsElement, "Id", "WEBCA_CreateURLs", wsxContent);
                        AddXmlAttribute(antsElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(antsElement, "DllEntry", "CreateURLs", wsxContent);
                        InsertNewXmlNode(packageElement, antsElement, wsxContent);

                        antsElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(antsElement, "Id", "WEBCA_SetTARGETSITE", wsxContent);
                        AddXmlAttribute(antsElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(antsElement, "DllEntry", "SetTARGETSITE", wsxContent);
                        AddXmlAttribute(antsElement, "Execute", "firstSequence", wsxContent);
                        InsertNewXmlNode(packageElement, antsElement, wsxContent);

                        antsElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(antsElement, "Id", "WEBCA_SetTARGETAPPPOOL", wsxContent);
                        AddXmlAttribute(antsElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                        AddXmlAttribute(antsElement, "DllEntry", "SetTARGETAPPPOOL", wsxContent);
                        AddXmlAttribute(antsElement, "Execute", "firstSequence", wsxContent);
                        InsertNewXmlNode(packageElement, antsElement, wsxContent);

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
                    ParseCustomActions();
                    if (customActionList.Count > 0)
                    {
                        FileProperties fileProp;
                        string id, fileKey, iPName, fipath;
                        foreach (CustomActionProperties prop in customActionList.Values)
                        {
                            if (fileList.ContainsKey(prop.Object))
                            {
                                fileProp = fileList[prop.Object];
                                if (prop.InstallerClass)
                                {
                                    if (!this.supportManagedCustomActions)
                                    {
                                        this.supportManagedCustomActions = true;

                                        fipath = Path.Combine("Resources", "Binary");
                                        if (this._dteMajorVersion >= 10)
                                        {
                                            managedRuntimeVersion = "v4.0";
                                        }
                                        XmlElement binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(binElement, "Id", "InstallUtil", wsxContent);
                                        AddXmlAttribute(binElement, "SourceFile", Path.Combine(fipath, "InstallUtil"), wsxContent);
                                        InsertNewXmlNode(packageElement, binElement, wsxContent);
                                        InsertCommentXmlNode(" The support for managed custom actions. ", binElement, wsxContent);

                                        binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(binElement, "Id", "InstallUtilConfig", wsxContent);
                                        AddXmlAttribute(binElement, "SourceFile", Path.Combine(fipath, "InstallUtilConfig"), wsxContent);
                                        InsertNewXmlNode(packageElement, binElement, wsxContent);

                                        if (!this.isWebType)
                                        {
                                            binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(binElement, "Id", "ADXDPCADLL", wsxContent);
                                            if (this.targetPlatform == "x86")
                                            {
                                                AddXmlAttribute(binElement, "SourceFile", Path.Combine(fipath, "adxdpca.dll"), wsxContent);
                                            }
                                            else
                                            {
                                                AddXmlAttribute(binElement, "SourceFile", Path.Combine(fipath, "adxdpca64.dll"), wsxContent);
                                            }
                                            InsertNewXmlNode(packageElement, binElement, wsxContent);
                                        }

                                        XmlElement effElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(effElement, "Id", "CA_CreateConfig", wsxContent);
                                        AddXmlAttribute(effElement, "BinaryKey", "ADXDPCADLL", wsxContent);
                                        AddXmlAttribute(effElement, "DllEntry", "GetConfig", wsxContent);
                                        InsertNewXmlNode(packageElement, effElement, wsxContent);
                                    }
                                }
                                else if (fileProp.Exclude && fileProp.BinaryElement == null)
                                {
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
                                if (!string.IsNullOrEmpty(fileProp.ProjectOutputGuid))
                                {
                                    if ((fileProp.Exclude && fileProp.BinaryElement != null) || string.IsNullOrEmpty(fileProp.SharedFileId))
                                    {
                                        id = fileProp.Id;
                                        fileKey = id;
                                    }
                                    else
                                    {
                                        id = fileProp.SharedFileId;
                                        fileKey = "com" + id;
                                    }
                                }
                                else
                                {
                                    id = fileProp.Id;
                                    fileKey = "com" + id;
                                }
                                XmlElement e = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                if (prop.InstallerClass)
                                {
                                    AddXmlAttribute(e, "Id", prop.Identifier + "." + prop.InstallAction, wsxContent);
                                }
                                else
                                {
                                    AddXmlAttribute(e, "Id", prop.Identifier, wsxContent);
                                }
                                InsertNewXmlNode(packageElement, e, wsxContent);
                                InsertCommentXmlNode(" The '" + prop.Name + "' custom action. ", e, wsxContent);

                                if (fileProp.BinaryElement != null)
                                {
                                    AddXmlAttribute(e, "BinaryKey", id, wsxContent);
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
                                    if (!prop.InstallerClass)
                                    {
                                        AddXmlAttribute(e, "FileKey", id, wsxContent);
                                    }
                                    if (string.IsNullOrEmpty(prop.Condition))
                                    {
                                        if (prop.InstallAction != "Uninstall")
                                        {
                                            prop.Condition = "$" + fileKey + ">2";
                                        }
                                        else
                                        {
                                            prop.Condition = "$" + fileKey + "=2";
                                        }
                                    }
                                    else
                                    {
                                        if (prop.InstallAction != "Uninstall")
                                        {
                                            prop.Condition = "(" + prop.Condition + ") AND $" + fileKey + ">2";
                                        }
                                        else
                                        {
                                            prop.Condition = "(" + prop.Condition + ") AND $" + fileKey + "=2";
                                        }
                                    }
                                }
                                switch (prop.InstallAction)
                                {
                                    case "Install":
                                        AddXmlAttribute(e, "Execute", "deferred", wsxContent);
                                        break;
                                    case "Uninstall":
                                        AddXmlAttribute(e, "Execute", "deferred", wsxContent);
                                        break;
                                    case "Commit":
                                        AddXmlAttribute(e, "Execute", "commit", wsxContent);
                                        break;
                                    case "Rollback":
                                        AddXmlAttribute(e, "Execute", "rollback", wsxContent);
                                        break;
                                }

                                string iArgFormat;
                                string changedAction;
                                string customActionData;
                                string iParams;

                                switch (prop.FileType)
                                {
                                    case "DLL":
                                    case "EXE":
                                        if (prop.InstallerClass)
                                        {                                      
                                            AddXmlAttribute(e, "BinaryKey", "InstallUtil", wsxContent);
                                            AddXmlAttribute(e, "DllEntry", "ManagedInstall", wsxContent);
                                            AddXmlAttribute(e, "Impersonate", "no", wsxContent);

                                            e = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(e, "Id", prop.Identifier + "." + prop.InstallAction + ".SetProperty", wsxContent);
                                            AddXmlAttribute(e, "Property", prop.Identifier + "." + prop.InstallAction, wsxContent);
                                            customActionData = prop.CustomActionData.Trim();
                                            iArgFormat = "/installtype=notransaction /action={0} /LogFile= {1}\"[#{2}]\" \"[VSDFxConfigFile]\"";
                                            changedAction = prop.InstallAction.ToLowerInvariant();
                                            if (!string.IsNullOrEmpty(customActionData))
                                            {
                                                iParams = customActionData + " ";
                                            }
                                            else
                                            {
                                                iParams = string.Empty;
                                            }                                        
                                            iPName = string.Format(iArgFormat, changedAction, iParams, id);
                                            AddXmlAttribute(e, "Value", iPName, wsxContent);
                                            InsertNewXmlNode(packageElement, e, wsxContent);                                           
                                        }
                                        else
                                        {
                                            if (prop.FileType.Equals("DLL"))
                                            {
                                                 AddXmlAttribute(e, "DllEntry", prop.EntryPoint, wsxContent);
                                                AddXmlAttribute(e, "Impersonate", "no", wsxContent);
                                                customActionData = prop.CustomActionData.Trim();
                                                if (!string.IsNullOrEmpty(customActionData))
                                                {
                                                    e = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                                    AddXmlAttribute(e, "Id", prop.Identifier + ".SetProperty", wsxContent);
                                                    AddXmlAttribute(e, "Property", prop.Identifier, wsxContent);
                                                    AddXmlAttribute(e, "Value", customActionData, wsxContent);
                                                    InsertNewXmlNode(packageElement, e, wsxContent);
                                                }
                                            }
                                            else
                                            {
                                                AddXmlAttribute(e, "ExeCommand", prop.Arguments, wsxContent);
                                                if (Path.GetFileName(fileProp.SourcePath).Equals("adxregistrator.exe", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    AddXmlAttribute(e, "Impersonate", "yes", wsxContent);
                                                }
                                                else
                                                {
                                                    AddXmlAttribute(e, "Impersonate", "no", wsxContent);
                                                }
                                                customActionData = prop.CustomActionData.Trim();
                                                if (!string.IsNullOrEmpty(customActionData))
                                                {
                                                    e = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                                    AddXmlAttribute(e, "Id", prop.Identifier + ".SetProperty", wsxContent);
                                                    AddXmlAttribute(e, "Property", prop.Identifier, wsxContent);
                                                    AddXmlAttribute(e, "Value", customActionData, wsxContent);
                                                    InsertNewXmlNode(packageElement, e, wsxContent);
                                                }
                                            }
                                        }
                                        break;
                                    case "JS":
                                    case "VBS":
                                        if (prop.FileType.Equals("JS"))
                                        {
                                            AddXmlAttribute(e, "JScriptCall", string.Empty, wsxContent);
                                        }
                                        else if (prop.FileType.Equals("VBS"))
                                        {
                                            AddXmlAttribute(e, "VBScriptCall", string.Empty, wsxContent);
                                        }
                                        AddXmlAttribute(e, "Impersonate", "no", wsxContent);
                                        if (!string.IsNullOrEmpty(prop.CustomActionData))
                                        {
                                            e = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(e, "Id", prop.Identifier + ".SetProperty", wsxContent);
                                            AddXmlAttribute(e, "Property", prop.Identifier, wsxContent);
                                            AddXmlAttribute(e, "Value", prop.CustomActionData, wsxContent);
                                            InsertNewXmlNode(packageElement, e, wsxContent);
                                        }
                                        break;
                                }
                            }
                        }
                    }

                    XmlElement fsElement = wsxContent.WxsDocument.CreateElement("Directory", WixFiles.WixNamespaceUri);
                    AddXmlAttribute(fsElement, "Id", "TARGETDIR", wsxContent);
                    AddXmlAttribute(fsElement, "Name", "SourceDir", wsxContent);
                    InsertNewXmlNode(packageElement, fsElement, wsxContent);
                    node = InsertCommentXmlNode(" The directory tree of the installation package. ", fsElement, wsxContent);

                    this.targetDirElement = fsElement;
                    XmlElement pvdElement = null;
                    XmlElement propertyElement;
                    XmlElement targetSiteElement = null;
                    XmlNodeList folders = this.xmlContent.DocumentElement.GetElementsByTagName("Folder");
                    foreach (XmlNode node1 in folders)
                    {
                        if (node1.HasChildNodes)
                        {
                            foreach (XmlNode node2 in node1.ChildNodes)
                            {
                                if ((node2 as XmlElement).HasAttribute("VirtualDirectory"))
                                {
                                    if (!this.hasWebFolders)
                                    {
                                        this.hasWebFolders = true;
                                        if (isWebType)
                                        {
                                            pvdElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                            AddXmlAttribute(pvdElement, "Id", "TARGETVDIR", wsxContent);
                                            AddXmlAttribute(pvdElement, "Value", string.Empty, wsxContent);
                                            InsertBeforeNewXmlNode(packageElement, node, pvdElement, wsxContent);
                                            InsertCommentXmlNode(" The name of the target virtual directory. ", pvdElement, wsxContent);
                                        }

                                        propertyElement = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                                        AddXmlAttribute(propertyElement, "Id", "TARGETAPPPOOL", wsxContent);
                                        AddXmlAttribute(propertyElement, "Value", "DefaultAppPool", wsxContent);
                                        InsertBeforeNewXmlNode(packageElement, node, propertyElement, wsxContent);
                                        InsertCommentXmlNode(" The name of the application pool. ", propertyElement, wsxContent);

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
                                    if (pvdElement != null)
                                    {
                                        XmlAttribute attr = node2.Attributes["Type"];
                                        if (attr != null)
                                        {
                                            objectValue = "{" + attr.Value + "}";
                                            if (objectValue.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}"))
                                            {
                                                attr = node2.Attributes["VirtualDirectory"];
                                                if (attr != null)
                                                {
                                                    pvdElement.Attributes["Value"].Value = attr.Value;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    foreach (XmlNode node1 in folders)
                    {
                        if (node1.HasChildNodes)
                        {
                            foreach (XmlNode node2 in node1.ChildNodes)
                            {
                                XmlAttribute attr = node2.Attributes["Type"];
                                if (attr != null)
                                {
                                    objectValue = "{" + attr.Value + "}";
                                    ParseDirectories(fsElement, node2, objectValue, objectValue.Equals("{80453C8E-1031-40EC-8E7A-9762B297303A}") || objectValue.Equals("{B217119D-EFCE-4DB2-B977-4E6C310987BC}") || objectValue.Equals("{4C6F2762-250E-4E7D-82DC-65B304135C98}"), componentRefList, targetSiteElement, wsxContent);
                                }
                            }
                        }
                    }


                    if (!isWebType && !supportManagedCustomActions)
                    {
                        string wsca = Path.Combine("Resources", "Binary");
                        XmlElement binElement = wsxContent.WxsDocument.CreateElement("Binary", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(binElement, "Id", "ADXDPCADLL", wsxContent);
                        if (targetPlatform == "x86")
                        {
                            AddXmlAttribute(binElement, "SourceFile", Path.Combine(wsca, "adxdpca.dll"), wsxContent);
                        }
                        else
                        {
                            AddXmlAttribute(binElement, "SourceFile", Path.Combine(wsca, "adxdpca64.dll"), wsxContent);
                        }
                        InsertNewXmlNode(node.ParentNode, node, binElement, wsxContent);
                    }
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
                    if (this.folderCustomActionList.Count > 0)
                    {
                        XmlElement cuElement;
                        XmlElement cdElement;
                        XmlElement csElement;
                        foreach (FolderCustomActionProperties fcp in folderCustomActionList)
                        {
                            if (!fcp.AlreadyAdded)
                            {
                                cuElement = wsxContent.WxsDocument.CreateElement("CustomAction", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(cuElement, "Id", fcp.Id, wsxContent);
                                if (!string.IsNullOrEmpty(fcp.BinaryKey))
                                {
                                    AddXmlAttribute(cuElement, "BinaryKey", fcp.BinaryKey, wsxContent);
                                    AddXmlAttribute(cuElement, "DllEntry", fcp.DllEntry, wsxContent);
                                }
                                else if (!string.IsNullOrEmpty(fcp.Sequence))
                                {
                                    AddXmlAttribute(cuElement, "Sequence", fcp.Sequence, wsxContent);
                                }
                                else
                                {
                                    AddXmlAttribute(cuElement, "Property", fcp.Property, wsxContent);
                                    AddXmlAttribute(cuElement, "Value", fcp.Value, wsxContent);
                                }
                                if (!string.IsNullOrEmpty(fcp.Execute))
                                {
                                    AddXmlAttribute(cuElement, "Execute", fcp.Execute, wsxContent);
                                }
                                InsertNewXmlNode(node.ParentNode, node, cuElement, wsxContent);
                                InsertCommentXmlNode(" Initialize the '" + fcp.Property + "' directory property. ", cuElement, wsxContent);
                                if (fcp.IsRetargetable)
                                {
                                    cdElement = wsxContent.WxsDocument.CreateElement("Configuration", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(cdElement, "Name", "config." + fcp.Property, wsxContent);
                                    AddXmlAttribute(cdElement, "Format", "Text", wsxContent);
                                    AddXmlAttribute(cdElement, "Type", "Formatted", wsxContent);
                                    AddXmlAttribute(cdElement, "ContextData", "_RetargetableFolder", wsxContent);
                                    AddXmlAttribute(cdElement, "DefaultValue", fcp.Value, wsxContent);
                                    AddXmlAttribute(cdElement, "NonNullable", "yes", wsxContent);
                                    AddXmlAttribute(cdElement, "DisplayName", fcp.DisplayName, wsxContent);
                                    InsertBeforeNewXmlNode(node.ParentNode, cuElement, cdElement, wsxContent);

                                    csElement = wsxContent.WxsDocument.CreateElement("Substitution", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(csElement, "Table", "CustomAction", wsxContent);
                                    AddXmlAttribute(csElement, "Row", fcp.Id, wsxContent);
                                    AddXmlAttribute(csElement, "Column", "Target", wsxContent);
                                    AddXmlAttribute(csElement, "Value", "[=config." + fcp.Property + "]", wsxContent);
                                    InsertBeforeNewXmlNode(node.ParentNode, cuElement, csElement, wsxContent);
                                }
                            }
                        }
                    }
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
                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                    {
                        if (componentRefList.Count > 0 || projectList.Count > 0)
                        {
                            fsGroupElement = wsxContent.WxsDocument.CreateElement("ComponentGroup", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(fsGroupElement, "Id", "FileSystemGroup", wsxContent);
                            InsertNewXmlNode(packageElement, fsGroupElement, wsxContent);
                            InsertCommentXmlNode(" The FileSystem group of the installation package. ", fsGroupElement, wsxContent);
                            XmlElement ferElement;
                            foreach (string kkey in projectList.Keys)
                            {
                                FileProperties fP = projectList[kkey];
                                ferElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(ferElement, "Id", fP.ProjectReferenceName + "." + fP.ProjectOutputGroupValue.ToString(), wsxContent);
                                InsertNewXmlNode(fsGroupElement, ferElement, wsxContent);
                            }
                            foreach (string crKey in componentRefList)
                            {
                                ferElement = wsxContent.WxsDocument.CreateElement("ComponentRef", WixFiles.WixNamespaceUri);
                                AddXmlAttribute(ferElement, "Id", crKey, wsxContent);
                                InsertNewXmlNode(fsGroupElement, ferElement, wsxContent);
                            }
                        }
                    }
                    else if (projectList.Count > 0)
                    {
                        XmlElement ferElement;
                        foreach (string kkey in projectList.Keys)
                        {
                            FileProperties fP = projectList[kkey];
                            ferElement = wsxContent.WxsDocument.CreateElement("ComponentGroupRef", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(ferElement, "Id", fP.ProjectReferenceName + "." + fP.ProjectOutputGroupValue.ToString(), wsxContent);
                            InsertNewXmlNode(packageElement, ferElement, wsxContent);
                            InsertCommentXmlNode(" The reference to the component group of the '" + fP.ProjectOutputNameOriginal + "' project output. ", ferElement, wsxContent);
                        }
                    }

                    OutputWindowHelper.WriteLine("Parsing registry...");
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
                            regGroupElement = targetDirElement;
                        }
                        ArrayList transitivveSettings = new ArrayList();

                        XmlElement cElement;
                        XmlElement rkElement;
                        XmlElement rvElement;
                        XmlElement coElement;
                        foreach (RegistryKeyProperties prop in registryKeyList)
                        {                          
                            transitivveSettings.Clear();
                            cElement = wsxContent.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(cElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                            AddXmlAttribute(cElement, "Guid", CreateNewGuid(), wsxContent);                          
                            AddXmlAttribute(cElement, "Transitive", prop.Transitive ? "yes" : "no", wsxContent);
                            if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                            {
                                AddXmlAttribute(cElement, "Directory", "TARGETDIR", wsxContent);
                            }
                            InsertNewXmlNode(regGroupElement, cElement, wsxContent);
                            if (!string.IsNullOrEmpty(prop.Condition))
                            {
                                coElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                                coElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(prop.Condition));
                                InsertNewXmlNode(cElement, coElement, wsxContent);
                            }
                            rkElement = wsxContent.WxsDocument.CreateElement("RegistryKey", WixFiles.WixNamespaceUri);
                            AddXmlAttribute(rkElement, "Root", prop.RootKeyName, wsxContent);
                            AddXmlAttribute(rkElement, "Key", prop.Name, wsxContent);
                            AddXmlAttribute(rkElement, "ForceCreateOnInstall", prop.AlwaysCreate ? "yes" : "no", wsxContent);                          
                            AddXmlAttribute(rkElement, "ForceDeleteOnUninstall", prop.DeleteAtUninstall ? "yes" : "no", wsxContent);
                            InsertNewXmlNode(cElement, rkElement, wsxContent);

                            foreach (RegistryValueProperties value in prop.ValueList)
                            {
                                if (!value.Transitive && string.IsNullOrEmpty(value.Condition))
                                {
                                    rvElement = wsxContent.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(rvElement, "Type", value.ValueType, wsxContent);
                                    if (!string.IsNullOrEmpty(value.Name))
                                    {
                                        AddXmlAttribute(rvElement, "Name", value.Name, wsxContent);
                                    }                               
                                    AddXmlAttribute(rvElement, "Value", value.Value, wsxContent);                                   
                                    InsertNewXmlNode(rkElement, rvElement, wsxContent);
                                }
                                else
                                {
                                    transitivveSettings.Add(value);
                                }
                            }
                            if (transitivveSettings.Count > 0)
                            {
                                RegistryValueProperties value;
                                for (int i = 0; i < transitivveSettings.Count; i++)
                                {
                                    value = transitivveSettings[i] as RegistryValueProperties;

                                    cElement = wsxContent.WxsDocument.CreateElement("Component", WixFiles.WixNamespaceUri);
                                    AddXmlAttribute(cElement, "Id", "_" + CreateNewGuid().Replace("-", "_"), wsxContent);
                                    AddXmlAttribute(cElement, "Guid", CreateNewGuid(), wsxContent);
                                    AddXmlAttribute(cElement, "Transitive", value.Transitive ? "yes" : "no", wsxContent);
                                    if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                                    {
                                        AddXmlAttribute(cElement, "Directory", "TARGETDIR", wsxContent);
                                    }
                                    InsertNewXmlNode(regGroupElement, cElement, wsxContent);
                                    if (!string.IsNullOrEmpty(value.Condition))
                                    {
                                        coElement = wsxContent.WxsDocument.CreateElement("Condition", WixFiles.WixNamespaceUri);
                                        coElement.AppendChild(wsxContent.WxsDocument.CreateCDataSection(value.Condition));
                                        InsertNewXmlNode(cElement, coElement, wsxContent);
                                    }
                                    rvElement = wsxContent.WxsDocument.CreateElement("RegistryValue", WixFiles.WixNamespaceUri);                               
                                    AddXmlAttribute(rvElement, "Root", prop.RootKeyName, wsxContent);
                                    AddXmlAttribute(rvElement, "Key", prop.Name, wsxContent);
                                    AddXmlAttribute(rvElement, "Type", value.ValueType, wsxContent);                              
                                    if (!string.IsNullOrEmpty(value.Name))
                                    {
                                        AddXmlAttribute(rvElement, "Name", value.Name, wsxContent);
                                    }
                                    AddXmlAttribute(rvElement, "Value", value.Value, wsxContent);                                
                                    InsertNewXmlNode(cElement, rvElement, wsxContent);
                                }                              
                            }
                        }
                    }
                   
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

                    XmlElement iesElement = wsxContent.WxsDocument.CreateElement("InstallExecuteSequence", WixFiles.WixNamespaceUri);
                    InsertNewXmlNode(packageElement, iesElement, wsxContent);
                    if (supportManagedCustomActions)
                    {
                        XmlElement cuElement = wsxContent.WxsDocument.CreateElement("Custom", WixFiles.WixNamespaceUri);
                        AddXmlAttribute(cuElement, "Action", "CA_CreateConfig", wsxContent);
                        if (projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                        {
                            AddXmlAttribute(cuElement, "Sequence", "1", wsxContent);
                        }
                        else
                        {
                            AddXmlAttribute(cuElement, "Before", "CostInitialize", wsxContent);
                        }
                        InsertNewXmlNode(iesElement, cuElement, wsxContent);
                    }

                    OutputWindowHelper.WriteLine("Populating install sequences...");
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
