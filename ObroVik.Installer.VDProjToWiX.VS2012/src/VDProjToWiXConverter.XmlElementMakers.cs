/*
 * Builds WiX output for merge modules, file-type associations, COM registration entries and
 * project outputs from a loaded setup-project XML document. ParseMergeModules reads the
 * Deployable/MergeModule list. It either adds Merge elements under a given directory element of
 * the WiX document, or, for one project type, adds Dependency elements. GetMergeModuleSignature
 * reads each Dependency's id, language and version from the module's ModuleSignature table.
 * CreateProjectOutputXml writes one XML description per referenced project into the XSLT directory
 * and returns the project-file line that includes it. For COM-registered binaries it also calls
 * AddCOMentry, which appends to the shared RegisterForCOM.xml there. The two AddFileTypesXml
 * overloads emit the same ProgId/Extension/Verb tree, one through a streaming writer and one as a
 * detached element.
 */
namespace ObroVik.Installer.VDProjToWiX
{
    #region Using
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;
    using System.Xml.Xsl;
    using System.Windows.Forms;
    using System.Security.Cryptography;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using WindowsInstaller;
    using System.Text.RegularExpressions;
    #endregion

    internal partial class VDProjToWiXConverter: IDisposable
    {
        /// <summary>
        /// Walks the children of Deployable/MergeModule and turns each included module into WiX
        /// output tied to targetDirElem. A child is used only when its Exclude attribute exists and
        /// equals FALSE in any case, and its SourcePath is non-empty; a missing Exclude attribute
        /// skips the module. The file name of SourcePath, for example "vc.msm" from
        /// "..\mods\vc.msm", becomes the Merge Id and is added to mergeList, which the caller gets
        /// back filled. Nothing happens when Deployable or MergeModule is absent or empty.
        /// </summary>
        private void ParseMergeModules(XmlNode targetDirElem, List<string> mergeList)
        {
            // Merge modules are read only from the Deployable element of the source document; its
            // MergeModule child holds one element per module.
            XmlElement prjDeployable = this.xmlContent.DocumentElement["Deployable"];
            if (prjDeployable != null)
            {
                XmlElement mergeModuleListNode = prjDeployable["MergeModule"];
                if (mergeModuleListNode != null && mergeModuleListNode.HasChildNodes)
                {
                    XmlAttribute xmlAttrib;
                    foreach (XmlElement mergeElem in mergeModuleListNode.ChildNodes)
                    {
                        // xmlAttrib is reused for Exclude, SourcePath and LanguageId in turn, so
                        // each check reads the attribute fetched just above it.
                        xmlAttrib = mergeElem.Attributes["Exclude"];
                        if (xmlAttrib != null && xmlAttrib.Value.Equals("FALSE", StringComparison.InvariantCultureIgnoreCase))
                        {
                            xmlAttrib = mergeElem.Attributes["SourcePath"];
                            if (xmlAttrib != null && !string.IsNullOrEmpty(xmlAttrib.Value))
                            {
                                /* the source file contains the path for the merge module (msm) file */
                                string sourceFile = xmlAttrib.Value;
                                /* the id for the xml merge element is going to be the name of the msm file */
                                string fileName = Path.GetFileName(sourceFile);
                                // GetFileName yields an empty string when SourcePath ends with a
                                // directory separator, and such entries are skipped entirely.
                                if (!string.IsNullOrEmpty(fileName))
                                {
                                    /* check to see if the msm file exists - if not, try to search for it */
                                    if (!Path.IsPathRooted(sourceFile))
                                    {
                                        /* combine the WiX project path with the relative path provided */
                                        string tempFile = Path.GetFullPath(Path.Combine(this.WiXProjectDirectory, sourceFile));
                                        // A relative SourcePath is tried first against
                                        // WiXProjectDirectory, then as a file of the same name in
                                        // the Common Files "Merge Modules" folder. Only a hit in
                                        // that folder changes sourceFile, to an absolute path;
                                        // otherwise the relative value is kept exactly as written
                                        // in the project.
                                        if (!File.Exists(tempFile))
                                        {
                                            /* if the source file does not exists, then we look into the
                                             * local CommonProgramFiles\Merge Modules directory
                                             */
                                            string mergeFileName = Path.GetFileName(tempFile);
                                            string msmLocalSourceFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                                            // Example: mergeFileName "a.msm" with Common Files at
                                            // C:\Program Files\Common Files gives the candidate
                                            // C:\Program Files\Common Files\Merge Modules\a.msm.
                                            msmLocalSourceFile = System.IO.Path.Combine(msmLocalSourceFile, @"Merge Modules\" + mergeFileName);
                                            if (File.Exists(msmLocalSourceFile))
                                            {
                                                sourceFile = msmLocalSourceFile;
                                            }
                                        }
                                    }

                                    /* the language id */
                                    string languageId = "0";
                                    // Without a LanguageId attribute the default "0" stays;
                                    // otherwise its value is taken verbatim, even when empty.
                                    xmlAttrib = mergeElem.Attributes["LanguageId"];
                                    if (xmlAttrib != null)
                                    {
                                        languageId = xmlAttrib.Value;
                                    }

                                    /* create an XmlElement in the WiX XML Document */
                                    if (this.projectType != "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                                    {
                                        // For every project type except the one identified by this
                                        // GUID the module is merged directly. Path.Combine returns
                                        // sourceFile unchanged when it is already rooted, so this
                                        // check covers both a Common Files hit and a path relative
                                        // to the WiX project. A missing file only raises a
                                        // warning; the Merge element is still written with the
                                        // unresolved path.
                                        if (File.Exists(Path.Combine(this.WiXProjectDirectory, sourceFile)) == false)
                                        {
                                            DTEHelperObject.ReportWarning("Could not find the '" + fileName + "' merge module.");
                                        }

                                        // The Merge element is created in the WiX namespace with
                                        // DiskId fixed at 1; InsertNewXmlNode places it under
                                        // targetDirElem rather than beside it.
                                        XmlElement xmlMerge = this.wsxContent.WxsDocument.CreateElement("Merge", WixFiles.WixNamespaceUri);

                                        /* add the 'Id' attribute to the merge element */
                                        AddXmlAttribute(xmlMerge, "Id", fileName, wsxContent);

                                        /* add the 'SourceFile' attribute to the merge element */
                                        AddXmlAttribute(xmlMerge, "SourceFile", sourceFile, wsxContent);

                                        /* add the 'DiskId' attribute to the merge element */
                                        AddXmlAttribute(xmlMerge, "DiskId", "1", wsxContent);

                                        /* add the 'Language' attribute to the merge element */
                                        AddXmlAttribute(xmlMerge, "Language", languageId, wsxContent);

                                        /* insert the new node under the targetDirElem element */
                                        InsertNewXmlNode(targetDirElem, xmlMerge, this.wsxContent);

                                        /* add the msm file to the merge list */
                                        mergeList.Add(fileName);
                                    }
                                    else
                                    {
                                        // Create a Dependency element for the specified ModuleId and ModuleLanguage. 

                                        string mergeFileName = sourceFile;
                                        // For the GUID-identified project type the module is
                                        // declared as a Dependency instead of merged, so the msm
                                        // itself must be opened to read its signature. sourceFile
                                        // may already hold the Common Files path found above;
                                        // otherwise a relative path is made absolute against
                                        // WiXProjectDirectory.
                                        if (!System.IO.Path.IsPathRooted(mergeFileName))
                                        {
                                            mergeFileName = Path.GetFullPath(Path.Combine(this.WiXProjectDirectory, mergeFileName));
                                        }
                                        string mergeId;
                                        string mergeVersion;
                                        string mergeLanguage;

                                        if (GetMergeModuleSignature(fileName, mergeFileName, out mergeId, out mergeVersion, out mergeLanguage) == false)
                                        {
                                            DTEHelperObject.ReportWarning("Could not extract the module signature from the '" + fileName + "' merge module.");
                                        }

                                        // RequiredId, RequiredLanguage and RequiredVersion come
                                        // from the signature, and the element goes in as a sibling
                                        // placed before targetDirElem in its parent, not inside
                                        // it.
                                        XmlElement xmlMerge = this.wsxContent.WxsDocument.CreateElement("Dependency", WixFiles.WixNamespaceUri);

                                        /* add the 'RequiredId' attribute to the merge element */
                                        AddXmlAttribute(xmlMerge, "RequiredId", mergeId, wsxContent);

                                        /* add the 'RequiredLanguage' attribute to the merge element */
                                        AddXmlAttribute(xmlMerge, "RequiredLanguage", mergeLanguage, wsxContent);

                                        /* add the 'RequiredVersion' attribute to the merge element */
                                        AddXmlAttribute(xmlMerge, "RequiredVersion", mergeVersion, wsxContent);

                                        /* insert the new node under the targetDirElem element */
                                        InsertBeforeNewXmlNode(targetDirElem.ParentNode, targetDirElem, xmlMerge, this.wsxContent);
                                        // Adds an XML comment naming the msm file, since the
                                        // Dependency itself shows only the id read from the
                                        // signature.
                                        InsertCommentXmlNode(" The '" + fileName + "' merge module reference. ",
                                            xmlMerge, this.wsxContent);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private bool GetMergeModuleSignature(string defaultId, string sourceFile, out string mergeId, out string mergeVersion, 
            out string mergeLanguage)
        {
            bool ret = false;
            mergeId = defaultId;
            mergeVersion = "1.0.0.0";
            mergeLanguage = "0";
            if (File.Exists(sourceFile))
            {
                try
                {
                    /* open the msm as a Database */
                    const uint bufferLength = 1024;
                    // length is in/out for MsiRecordGetString: buffer capacity in characters going
                    // in, string length coming back, which is why it is reset before each column
                    // read.
                    uint length = 0;
                    IntPtr intPtrDatabase = IntPtr.Zero;
                    IntPtr intPtrView = IntPtr.Zero;
                    IntPtr intPtrRecord = IntPtr.Zero;
                    // One StringBuilder serves all three column reads; each successful read
                    // overwrites the previous contents.
                    StringBuilder sb = new StringBuilder((int)bufferLength);
                    // All handles start as IntPtr.Zero and are closed together after the nested
                    // checks, whichever stage ended the chain.
                    if (MsiInterop.MsiOpenDatabase(sourceFile, MsiDbPersistMode.ReadOnly, out intPtrDatabase) == Constants.ERROR_SUCCESS)
                    {
                        /* Creates a database query based on the table name ModuleSignature */
                        if (MsiInterop.MsiDatabaseOpenView(intPtrDatabase, "SELECT * FROM `ModuleSignature`", out intPtrView) == Constants.ERROR_SUCCESS)
                        {
                            /* Execute the query. */
                            if (MsiInterop.MsiViewExecute(intPtrView, IntPtr.Zero) == Constants.ERROR_SUCCESS)
                            {
                                /* Fetch the first record of the query. */
                                if (MsiInterop.MsiViewFetch(intPtrView, ref intPtrRecord) == Constants.ERROR_SUCCESS && intPtrRecord != IntPtr.Zero)
                                {
                                    /* Read the name of the module. This is column 1 */
                                    length = (uint)(bufferLength / Marshal.SizeOf(typeof(Char)));
                                    // Column 1 of ModuleSignature is the module id, column 2 the
                                    // language and column 3 the version; only a non-empty id
                                    // replaces defaultId and makes the result true.
                                    if (MsiInterop.MsiRecordGetString(intPtrRecord, 1, sb, ref length) == Constants.ERROR_SUCCESS)
                                    {
                                        if (sb.Length > 0)
                                        {
                                            mergeId = sb.ToString();
                                            ret = true;
                                        }
                                    }
                                    /* get the languages */
                                    length = (uint)(bufferLength / Marshal.SizeOf(typeof(Char)));
                                    if (MsiInterop.MsiRecordGetString(intPtrRecord, 2, sb, ref length) == Constants.ERROR_SUCCESS)
                                    {
                                        if (sb.Length > 0)
                                        {
                                            mergeLanguage = sb.ToString();
                                        }
                                    }
                                    /* get the version */
                                    length = (uint)(bufferLength / Marshal.SizeOf(typeof(Char)));
                                    if (MsiInterop.MsiRecordGetString(intPtrRecord, 3, sb, ref length) == Constants.ERROR_SUCCESS)
                                    {
                                        if (sb.Length > 0)
                                        {
                                            mergeVersion = sb.ToString();
                                        }
                                    }
                                    // The record handle is closed and zeroed once its three
                                    // columns are read; only the first row of the table feeds the
                                    // result.
                                    MsiInterop.MsiCloseHandle(intPtrRecord);
                                    intPtrRecord = IntPtr.Zero;
                                    MsiInterop.MsiViewFetch(intPtrView, ref intPtrRecord);
                                }
                            }
                        }
                    }
                    // Handles are closed in reverse order of opening: record, then view, then
                    // database.
                    MsiInterop.MsiCloseHandle(intPtrRecord);
                    MsiInterop.MsiCloseHandle(intPtrView);
                    MsiInterop.MsiCloseHandle(intPtrDatabase);
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes a FileTypes element straight to txtWriter, with one ProgId per file type carrying
        /// the type name as Id, optional Description and Icon, Advertise="yes", and the WiX v3
        /// namespace. The Extension field is split on ';', each part trimmed and empty parts
        /// dropped: " txt; log;" yields Extension elements "txt" and "log". Every Extension gets
        /// its own copy of the type's full verb list as Verb children, and a type with no
        /// extensions gets a ProgId with no children.
        /// </summary>
        private void AddFileTypesXml(XmlTextWriter txtWriter, List<FileTypeProperties> fileTypes)
        {
            txtWriter.WriteStartElement("FileTypes");

            foreach (FileTypeProperties ft in fileTypes)
            {
                txtWriter.WriteStartElement("ProgId");
                txtWriter.WriteAttributeString("Id", ft.Name);
                if (!string.IsNullOrEmpty(ft.Description))
                {
                    txtWriter.WriteAttributeString("Description", ft.Description);
                }

                if (!string.IsNullOrEmpty(ft.IconId))
                {
                    txtWriter.WriteAttributeString("Icon", ft.IconId);
                }

                txtWriter.WriteAttributeString("Advertise", "yes");
                txtWriter.WriteAttributeString("xmlns", WixFiles.WixNamespaceUri_V3);

                if (!string.IsNullOrEmpty(ft.Extension))
                {
                    string[] extensions = ft.Extension.Split(';');
                    string extName;

                    foreach (string ext in extensions)
                    {
                        extName = ext.Trim();
                        if (!string.IsNullOrEmpty(extName))
                        {
                            txtWriter.WriteStartElement("Extension");
                            txtWriter.WriteAttributeString("Id", extName);
                            // ContentType is the same MIME value on every extension of the type.
                            if (!string.IsNullOrEmpty(ft.MIME))
                            {
                                txtWriter.WriteAttributeString("ContentType", ft.MIME);
                            }
                            txtWriter.WriteAttributeString("xmlns", WixFiles.WixNamespaceUri_V3);
                            // Verb attributes are written unconditionally, unlike the optional
                            // ProgId and Extension ones; Sequence takes the verb's Order string.
                            foreach (VerbProperties v in ft.VerbList)
                            {
                                txtWriter.WriteStartElement("Verb");
                                txtWriter.WriteAttributeString("Id", v.Verb);
                                txtWriter.WriteAttributeString("Command", v.Command);
                                txtWriter.WriteAttributeString("Argument", v.Argument);
                                txtWriter.WriteAttributeString("Sequence", v.Order);
                                txtWriter.WriteAttributeString("xmlns", WixFiles.WixNamespaceUri_V3);
                                txtWriter.WriteEndElement();
                            }
                            txtWriter.WriteEndElement();
                        }
                    }
                }
                // Closes the ProgId; the WriteEndElement after the loop closes FileTypes, so an
                // empty list still produces an empty FileTypes element.
                txtWriter.WriteEndElement();
            }
            txtWriter.WriteEndElement();
        }

        /// <summary>
        /// Builds the same FileTypes/ProgId/Extension/Verb tree as the writer overload, but as a
        /// new element owned by doc and not yet attached to it; the caller must append the result.
        /// The namespace value is added through CreateAttribute as an attribute named xmlns on each
        /// ProgId, Extension and Verb. The extension splitting and per-extension verb copies follow
        /// the same rules as above.
        /// </summary>
        private XmlElement AddFileTypesXml(XmlDocument doc, List<FileTypeProperties> fileTypes)
        {
            XmlAttribute xmlAttrib;

            XmlElement fileTypesNode = doc.CreateElement("FileTypes");
            XmlElement fileTypeNode;
            XmlElement fileExtNode;
            XmlElement fileVerbNode;
            foreach (FileTypeProperties ft in fileTypes)
            {
                fileTypeNode = doc.CreateElement("ProgId");
                xmlAttrib = doc.CreateAttribute("Id");
                xmlAttrib.Value = ft.Name;
                fileTypeNode.Attributes.Append(xmlAttrib);
                if (!string.IsNullOrEmpty(ft.Description))
                {
                    xmlAttrib = doc.CreateAttribute("Description");
                    xmlAttrib.Value = ft.Description;
                    fileTypeNode.Attributes.Append(xmlAttrib);
                }
                if (!string.IsNullOrEmpty(ft.IconId))
                {
                    xmlAttrib = doc.CreateAttribute("Icon");
                    xmlAttrib.Value = ft.IconId;
                    fileTypeNode.Attributes.Append(xmlAttrib);
                }
                xmlAttrib = doc.CreateAttribute("Advertise");
                xmlAttrib.Value = "yes";
                fileTypeNode.Attributes.Append(xmlAttrib);

                xmlAttrib = doc.CreateAttribute("xmlns");
                xmlAttrib.Value = WixFiles.WixNamespaceUri_V3;
                fileTypeNode.Attributes.Append(xmlAttrib);

                if (!string.IsNullOrEmpty(ft.Extension))
                {
                    string[] extensions = ft.Extension.Split(';');
                    string extName;
                    foreach (string ext in extensions)
                    {
                        extName = ext.Trim();
                        if (!string.IsNullOrEmpty(extName))
                        {
                            fileExtNode = doc.CreateElement("Extension");
                            xmlAttrib = doc.CreateAttribute("Id");
                            xmlAttrib.Value = extName;
                            fileExtNode.Attributes.Append(xmlAttrib);
                            if (!string.IsNullOrEmpty(ft.MIME))
                            {
                                xmlAttrib = doc.CreateAttribute("ContentType");
                                xmlAttrib.Value = ft.MIME;
                                fileExtNode.Attributes.Append(xmlAttrib);
                            }
                            xmlAttrib = doc.CreateAttribute("xmlns");
                            xmlAttrib.Value = WixFiles.WixNamespaceUri_V3;
                            fileExtNode.Attributes.Append(xmlAttrib);

                            foreach (VerbProperties v in ft.VerbList)
                            {
                                fileVerbNode = doc.CreateElement("Verb");
                                xmlAttrib = doc.CreateAttribute("Id");
                                xmlAttrib.Value = v.Verb;
                                fileVerbNode.Attributes.Append(xmlAttrib);
                                xmlAttrib = doc.CreateAttribute("Command");
                                xmlAttrib.Value = v.Command;
                                fileVerbNode.Attributes.Append(xmlAttrib);
                                xmlAttrib = doc.CreateAttribute("Argument");
                                xmlAttrib.Value = v.Argument;
                                fileVerbNode.Attributes.Append(xmlAttrib);
                                xmlAttrib = doc.CreateAttribute("Sequence");
                                xmlAttrib.Value = v.Order;
                                fileVerbNode.Attributes.Append(xmlAttrib);
                                xmlAttrib = doc.CreateAttribute("xmlns");
                                xmlAttrib.Value = WixFiles.WixNamespaceUri_V3;
                                fileVerbNode.Attributes.Append(xmlAttrib);

                                fileExtNode.AppendChild(fileVerbNode);
                            }
                            fileTypeNode.AppendChild(fileExtNode);
                        }
                    }
                }
                fileTypesNode.AppendChild(fileTypeNode);
            }
            return fileTypesNode;
        }

        /// <summary>
        /// Appends one COMEntry element describing a file to RegisterForCOM.xml in xsltDir, then
        /// writes the whole document back. Entries therefore accumulate over calls, and the file
        /// must already exist with a root element. A project output gets Type="ProjectOutput" and
        /// only identifying attributes; any other file gets Type="File" plus child elements holding
        /// yes/no flags, an optional Condition, file types and a per-user registry key. The writer
        /// is closed in finally even if loading or saving throws, and the exception still
        /// propagates.
        /// </summary>
        private void AddCOMentry(FileProperties file, string xsltDir)
        {
            XmlTextWriter txtWriter = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                string xmlRegCOMFile = System.IO.Path.Combine(xsltDir, "RegisterForCOM.xml");
                doc.Load(xmlRegCOMFile);
                XmlElement docRoot = doc.DocumentElement;

                // The new COMEntry is attached to the root before its attributes are filled, so
                // each call adds exactly one entry.
                XmlElement comEntry = doc.CreateElement("COMEntry");
                docRoot.AppendChild(comEntry);

                // A file counts as a project output only when both ProjectOutputGroupCanonicalName
                // and ProjectReferenceName are non-empty; if either is missing it goes down the
                // plain-file branch.
                if (!string.IsNullOrEmpty(file.ProjectOutputGroupCanonicalName) &&
                    !string.IsNullOrEmpty(file.ProjectReferenceName))
                {
                    XmlAttribute xmlAttrib;
                    /* 'Type' attribute */
                    xmlAttrib = doc.CreateAttribute("Type");
                    xmlAttrib.Value = "ProjectOutput";
                    comEntry.Attributes.Append(xmlAttrib);
                    /* 'Name' attribute */
                    xmlAttrib = doc.CreateAttribute("Name");
                    xmlAttrib.Value = file.ProjectReferenceName;
                    comEntry.Attributes.Append(xmlAttrib);
                    /* 'Id' attribute */
                    string outputFileName = file.TargetName;
                    // Example: ProjectOutputTargetFile "bin\Core.dll" gives outputFileName
                    // "Core.dll" and Id "_Core"; without a target file, TargetName is used
                    // instead.
                    if (!string.IsNullOrEmpty(file.ProjectOutputTargetFile))
                    {
                        outputFileName = System.IO.Path.GetFileName(file.ProjectOutputTargetFile);
                    }
                    xmlAttrib = doc.CreateAttribute("Id");
                    xmlAttrib.Value = "_" + System.IO.Path.GetFileNameWithoutExtension(outputFileName);
                    comEntry.Attributes.Append(xmlAttrib);

                    if (!string.IsNullOrEmpty(file.SharedFileId))
                    {
                        /* 'SharedFileId' attribute */
                        xmlAttrib = doc.CreateAttribute("SharedFileId");
                        xmlAttrib.Value = file.SharedFileId;
                        comEntry.Attributes.Append(xmlAttrib);
                    }
                    /* 'DirectoryId' attribute */
                    xmlAttrib = doc.CreateAttribute("DirectoryId");
                    // DirectoryId is the reference name plus ".Binaries", for example
                    // "Core.Binaries", whatever the file's install folder.
                    xmlAttrib.Value = file.ProjectReferenceName + ".Binaries";
                    comEntry.Attributes.Append(xmlAttrib);

                    /* 'Source' attribute */
                    xmlAttrib = doc.CreateAttribute("Source");

                    // Source prefers ProjectOutputTargetFile and falls back to SourcePath.
                    if (!string.IsNullOrEmpty(file.ProjectOutputTargetFile))
                    {
                        xmlAttrib.Value = file.ProjectOutputTargetFile;
                    }
                    else
                    {
                        xmlAttrib.Value = file.SourcePath;
                    }
                    comEntry.Attributes.Append(xmlAttrib);
                }
                else
                {
                    XmlAttribute xmlAttrib;
                    /* 'Type' attribute */
                    xmlAttrib = doc.CreateAttribute("Type");
                    xmlAttrib.Value = "File";
                    comEntry.Attributes.Append(xmlAttrib);

                    /* 'Id' attribute */
                    xmlAttrib = doc.CreateAttribute("Id");
                    // Id is "_" plus the target name without extension, so "My Lib.dll" gives "_My
                    // Lib"; spaces are kept here, unlike in DirectoryId below.
                    xmlAttrib.Value = "_" + System.IO.Path.GetFileNameWithoutExtension(file.TargetName);
                    comEntry.Attributes.Append(xmlAttrib);

                    if (!string.IsNullOrEmpty(file.SharedFileId))
                    {
                        /* 'SharedFileId' attribute */
                        xmlAttrib = doc.CreateAttribute("SharedFileId");
                        xmlAttrib.Value = file.SharedFileId;
                        comEntry.Attributes.Append(xmlAttrib);
                    }
                    /* 'DirectoryId' attribute */
                    xmlAttrib = doc.CreateAttribute("DirectoryId");
                    // With a SharedFileId the directory id is "dir" plus that id; otherwise it is
                    // "dir_" plus TargetName with spaces replaced by underscores, e.g.
                    // "dir_My_Lib.dll".
                    if (!string.IsNullOrEmpty(file.SharedFileId))
                    {
                        xmlAttrib.Value = "dir" + file.SharedFileId;
                    }
                    else
                    {
                        xmlAttrib.Value = "dir_" + file.TargetName.Replace(" ", "_");
                    }
                    comEntry.Attributes.Append(xmlAttrib);

                    /* 'Source' attribute */
                    xmlAttrib = doc.CreateAttribute("Source");
                    xmlAttrib.Value = file.SourcePath;
                    comEntry.Attributes.Append(xmlAttrib);
                    
                    // Hidden
                    XmlElement hidden = doc.CreateElement("Hidden");
                    // Flags are child elements with yes/no text rather than attributes, so each
                    // one is present on every File entry whatever its value.
                    hidden.InnerText = file.Hidden ? "yes" : "no";
                    comEntry.AppendChild(hidden);
                    
                    // Assembly
                    if (file.FolderProperty.Equals("GAC", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Assembly ".net" is added only when FolderProperty is GAC, compared
                        // without regard to case.
                        XmlElement assembly = doc.CreateElement("Assembly");
                        assembly.InnerText = ".net";
                        comEntry.AppendChild(assembly);
                    }
                    // KeyPath - does not depend on file.IsKeyFile
                    XmlElement keyPath = doc.CreateElement("KeyPath");
                    // KeyPath is "no" only for files in the user profile; those are the same files
                    // that get the HKCUKey element at the end.
                    keyPath.InnerText = file.IsInUserProfile ? "no" : "yes";
                    comEntry.AppendChild(keyPath);

                    // ReadOnly
                    XmlElement readOnly = doc.CreateElement("ReadOnly");
                    readOnly.InnerText = file.ReadOnly ? "yes" : "no";
                    comEntry.AppendChild(readOnly);
                    // System
                    XmlElement system = doc.CreateElement("System");
                    system.InnerText = file.System ? "yes" : "no";
                    comEntry.AppendChild(system);
                    // TrueType
                    XmlElement ttf = doc.CreateElement("TrueType");
                    // TrueType is "yes" only when Register is exactly "Font"; this comparison is
                    // case-sensitive.
                    ttf.InnerText = (file.Register.Equals("Font")) ? "yes" : "no";
                    comEntry.AppendChild(ttf);
                    // Vital
                    XmlElement vital = doc.CreateElement("Vital");
                    vital.InnerText = file.Vital ? "yes" : "no";
                    comEntry.AppendChild(vital);
                    // Permanent
                    XmlElement permanent = doc.CreateElement("Permanent");
                    permanent.InnerText = file.Permanent ? "yes" : "no";
                    comEntry.AppendChild(permanent);

                    // SharedDllRefCount
                    XmlElement shared = doc.CreateElement("SharedDllRefCount");
                    // SharedDllRefCount takes its value from the SharedLegacy flag.
                    shared.InnerText = file.SharedLegacy ? "yes" : "no";
                    comEntry.AppendChild(shared);

                    // Handle 'Transitive'
                    XmlElement transitive = doc.CreateElement("Transitive");
                    transitive.InnerText = file.Transitive ? "yes" : "no";
                    comEntry.AppendChild(transitive);

                    // Add the optional Condition element
                    if (string.IsNullOrEmpty(file.Condition) == false)
                    {
                        // The condition goes into a CDATA section, so characters such as < and &
                        // in it need no escaping.
                        XmlElement cond = doc.CreateElement("Condition");
                        /* use a cdata section here */
                        cond.AppendChild(doc.CreateCDataSection(file.Condition));
                        comEntry.AppendChild(cond);
                    }
                    if (file.FileTypes != null && file.FileTypes.Count > 0)
                    {
                        // The DOM overload builds the FileTypes tree against this same doc, which
                        // is what allows it to be appended here.
                        comEntry.AppendChild(AddFileTypesXml(doc, file.FileTypes));
                    }
                    if (file.IsInUserProfile)
                    {
                        XmlElement hkcuKey = doc.CreateElement("HKCUKey");
                        // The bracketed names are Windows Installer property references inside the
                        // registry path, resolved at install time.
                        hkcuKey.AppendChild(doc.CreateCDataSection(@"Software\[Manufacturer]\[ProductName]\Installer"));
                        comEntry.AppendChild(hkcuKey);
                    }
                }

                // The writer overwrites xmlRegCOMFile with the updated document as indented UTF-8.
                txtWriter = new XmlTextWriter(xmlRegCOMFile, System.Text.Encoding.UTF8);
                txtWriter.Formatting = Formatting.Indented;
                doc.WriteTo(txtWriter);
                txtWriter.Flush();
            }
            finally
            {
                if (txtWriter != null)
                {
                    txtWriter.Close();
                }
            }
        }

        /// <summary>
        /// Writes an XML description of one referenced project to _&lt;ProjectReferenceName&gt;.xml
        /// in xsltDir, replacing any existing file, and returns a project-file Content line that
        /// includes it from the XSLT folder. Example: ProjectReferenceName "Core" gives "_Core.xml"
        /// and returns '    &lt;Content Include="XSLT\_Core.xml" /&gt;'. The ProjectOutput root
        /// carries the name, WiX preprocessor variables for the project and target directories, and
        /// optional SharedFileId and Tag. A single child element named after the output group holds
        /// the install flags.
        /// </summary>
        private string CreateProjectOutputXml(ReferenceProperties _ref, string xsltDir)
        {

            string projOutputFileName = "_" + _ref.ProjectReferenceName + ".xml";
            string projectOutputFile = System.IO.Path.Combine(xsltDir, projOutputFileName);
            using (XmlTextWriter txtWriter = new XmlTextWriter(projectOutputFile, System.Text.Encoding.UTF8))
            {
                txtWriter.Formatting = Formatting.Indented;
                txtWriter.WriteStartDocument();
                txtWriter.WriteStartElement("ProjectOutput");

                txtWriter.WriteAttributeString("Name", _ref.ProjectReferenceName);
                // Example: ProjectVariableName "Core" gives "$(var.Core.ProjectDir)" and
                // "$(var.Core.TargetDir)", WiX preprocessor variable references.
                txtWriter.WriteAttributeString("ProjectDirVar", "$(var." + _ref.fileRef.ProjectVariableName + ".ProjectDir)");
                txtWriter.WriteAttributeString("TargetDirVar", "$(var." + _ref.fileRef.ProjectVariableName + ".TargetDir)");
                if (!string.IsNullOrEmpty(_ref.fileRef.SharedFileId))
                {
                    txtWriter.WriteAttributeString("SharedFileId", _ref.fileRef.SharedFileId);
                }
                if (!string.IsNullOrEmpty(_ref.fileRef.ProjectReferenceTag))
                {
                    txtWriter.WriteAttributeString("Tag", _ref.fileRef.ProjectReferenceTag);
                }

                /* the Project's Output Group */
                txtWriter.WriteStartElement(_ref.fileRef.ProjectOutputGroupValue.ToString());

                /* disk id */
                txtWriter.WriteStartElement("DiskId");
                // DiskId is fixed at 1, the same disk the Merge elements use.
                txtWriter.WriteString("1");
                txtWriter.WriteEndElement();

                /* compressed */
                txtWriter.WriteStartElement("Compressed");
                // Compressed is "no" only for PackageAs "Loose"; any other value writes an empty
                // Compressed element.
                txtWriter.WriteString(_ref.fileRef.PackageAs == "Loose" ? "no" : string.Empty);
                txtWriter.WriteEndElement();

                /* hidden */
                txtWriter.WriteStartElement("Hidden");
                txtWriter.WriteString(_ref.fileRef.Hidden ? "yes" : "no");
                txtWriter.WriteEndElement();

                // KeyPath - does not depend on file.IsKeyFile
                txtWriter.WriteStartElement("KeyPath");
                // KeyPath is "no" only for user-profile outputs, which also receive the HKCUKey
                // element near the end.
                txtWriter.WriteString(_ref.fileRef.IsInUserProfile ? "no" : "yes");
                txtWriter.WriteEndElement();

                /* read only */
                txtWriter.WriteStartElement("ReadOnly");
                txtWriter.WriteString(_ref.fileRef.ReadOnly ? "yes" : "no");
                txtWriter.WriteEndElement();

                /* system */
                txtWriter.WriteStartElement("System");
                txtWriter.WriteString(_ref.fileRef.System ? "yes" : "no");
                txtWriter.WriteEndElement();

                /* vital */
                txtWriter.WriteStartElement("Vital");
                txtWriter.WriteString(_ref.fileRef.Vital ? "yes" : "no");
                txtWriter.WriteEndElement();

                /* condition */
                if (string.IsNullOrEmpty(_ref.fileRef.Condition) == false)
                {
                    txtWriter.WriteStartElement("Condition");
                    txtWriter.WriteCData(_ref.fileRef.Condition);
                    txtWriter.WriteEndElement();
                }

                // Register-specific elements are written only for the Binaries output group.
                // COMSelfReg adds SelfRegCost 0, Font adds TrueType yes, and COM or
                // COMRelativePath call AddCOMentry; any other Register value adds nothing.
                if (_ref.fileRef.ProjectOutputGroupValue == WiXProjectOutputGroups.Binaries)
                {
                    if (_ref.fileRef.Register == "COMSelfReg")
                    {
                        txtWriter.WriteStartElement("SelfRegCost");
                        txtWriter.WriteString("0");
                        txtWriter.WriteEndElement();
                    }
                    else if (_ref.fileRef.Register == "Font")
                    {
                        txtWriter.WriteStartElement("TrueType");
                        txtWriter.WriteString("yes");
                        txtWriter.WriteEndElement();
                    }
                    else if (_ref.fileRef.Register == "COM")
                    {
                        // AddCOMentry writes nothing through this writer; its COMEntry goes into
                        // RegisterForCOM.xml while this file is still open.
                        this.AddCOMentry(_ref.fileRef, xsltDir);
                    }
                    else if (_ref.fileRef.Register == "COMRelativePath")
                    {
                        this.AddCOMentry(_ref.fileRef, xsltDir);
                    }
                }

                /* permanent */
                txtWriter.WriteStartElement("Permanent");
                txtWriter.WriteString(_ref.fileRef.Permanent ? "yes" : "no");
                txtWriter.WriteEndElement();

                // SharedDllRefCount
                txtWriter.WriteStartElement("SharedDllRefCount");
                txtWriter.WriteString(_ref.fileRef.SharedLegacy ? "yes" : "no");
                txtWriter.WriteEndElement();

                /* transitive */
                txtWriter.WriteStartElement("Transitive");
                txtWriter.WriteString(_ref.fileRef.Transitive ? "yes" : "no");
                txtWriter.WriteEndElement();

                /* assembly */
                if (_ref.fileRef.FolderProperty.Equals("GAC", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Assembly ".net" marks outputs whose FolderProperty is GAC, compared without
                    // regard to case.
                    txtWriter.WriteStartElement("Assembly");
                    txtWriter.WriteString(".net");
                    txtWriter.WriteEndElement();
                }

                if (_ref.fileRef.FileTypes != null && _ref.fileRef.FileTypes.Count > 0)
                {
                    // The writer overload nests the FileTypes element inside the output-group
                    // element that is still open.
                    AddFileTypesXml(txtWriter, _ref.fileRef.FileTypes);
                }
                if (_ref.fileRef.IsInUserProfile)
                {
                    txtWriter.WriteStartElement("HKCUKey");
                    txtWriter.WriteCData(@"Software\[Manufacturer]\[ProductName]\Installer");
                    txtWriter.WriteEndElement();
                }

                // The first WriteEndElement closes the output-group element and the second closes
                // ProjectOutput.
                txtWriter.WriteEndElement();

                txtWriter.WriteEndElement();
                txtWriter.Flush();
            }
            // The returned line begins with four spaces and contains a single backslash between
            // XSLT and the file name.
            return "    <Content Include=\"XSLT\\" + projOutputFileName + "\" />";
        }
        /// <summary>
        /// Returns a WixExtension project item for WixIIsExtension, with its HintPath under
        /// $(WixExtDir), only when hasWebFolders is set; otherwise it returns an empty string.
        /// Inner lines are indented six spaces, the closing tag four, joined with \r\n.
        /// </summary>
        private string GetIISExtensionSupportText()
        {
            if (this.hasWebFolders)
            {
                return "<WixExtension Include=\"WixIIsExtension\">\r\n" +
                    "      <HintPath>$(WixExtDir)\\WixIIsExtension.dll</HintPath>\r\n" +
                    "      <Name>WixIIsExtension</Name>\r\n" +
                    "    </WixExtension>";
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
