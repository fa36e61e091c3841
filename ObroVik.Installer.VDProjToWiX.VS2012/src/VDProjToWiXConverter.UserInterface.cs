/*
 * Builds the WiX user interface for the converted product. ParseUI reads Deployable/UserInterface
 * from the VDPROJ XML, inserts base UI markup and registers dialog groups through ParseUIGroup.
 * When any dialog node was found, it runs the section modules, writes the install and admin dialog
 * lists through InsertVsdDialogs, and emits InstallUISequence and AdminUISequence blocks; with no
 * dialogs it sets LIMITUI and ARPNOMODIFY instead. Each insertion serializes
 * wsxContent.WxsDocument, splices text in and reloads it, so the order of the steps fixes where
 * each block lands. A final pass, also reached when there is no UserInterface section, disables
 * folder-editing controls in folder dialogs.
 */
#region Using Directives
using System;
using System.Xml;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
#endregion
namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
        #region Private Methods
        private void ParseUI()
        {
            // Without loaded VDPROJ content the parsing is skipped, but the folder-control pass at
            // the end still runs on the WiX document.
            if (xmlContent != null && xmlContent.HasChildNodes)
            {
                OutputWindowHelper.WriteLine("Parsing UI...");

                XmlElement wsxUIElem;
                int i;

                XmlElement deployableElem = xmlContent.DocumentElement["Deployable"];
                if (deployableElem != null)
                {
                    XmlElement userInterfaceElem = deployableElem["UserInterface"];
                    if (userInterfaceElem != null)
                    {
                        int validUIPartCount = 0;
                        XmlElement wsxWixParentElem = wsxContent.WxsDocument["Wix"];
                        XmlElement wsxProduct = wsxWixParentElem["Product"];
                        // The product's Language attribute selects every language-specific
                        // resource used below; a missing attribute makes this line throw a
                        // NullReferenceException.
                        string lcid = wsxProduct.Attributes["Language"].Value;
                        // The base markup goes in first, just before "</Product>". Once the
                        // document is reloaded, wsxProduct no longer belongs to WxsDocument, which
                        // is why later steps edit the serialized text or fetch Product again.
                        InsertVsdBasePart(wsxProduct, lcid);
                        bool isMsiInstaller = false;
                        // A single custom action flagged as an installer class is enough to add
                        // the error entry.
                        if(customActionList != null)
                        {
                            foreach (CustomActionProperties properties in customActionList.Values)
                            {
                                if (properties.InstallerClass)
                                {
                                    isMsiInstaller = true;
                                    break;
                                }
                            }
                        }
                        if (isMsiInstaller)
                        {
                            // insert the error message used by installer class custom actions
                            string wsxContentStr = this.wsxContent.WxsDocument.OuterXml;
                            // The error entry is spliced directly after the opening tag, which
                            // must appear in exactly this text form in the serialized document;
                            // otherwise nothing is added.
                            int prodIndex = wsxContentStr.IndexOf("<UI Id=\"Base\">");
                            if (prodIndex >= 0)
                            {
                                string VsdErrContent = "    <Error Id=\"1001\">Error [1]. [2]</Error>" + Environment.NewLine;
                                wsxContentStr = wsxContentStr.Insert(prodIndex + "<UI Id=\"Base\">".Length, VsdErrContent);
                                this.wsxContent.WxsDocument.LoadXml(wsxContentStr);
                            }
                        }

                        // First pass: only children whose Type equals the dialog-group class id,
                        // compared case-insensitively, go to ParseUIGroup, and the node counts it
                        // returns are summed.
                        for (i = 0; i < userInterfaceElem.ChildNodes.Count; i++)
                        {
                            XmlElement curUserinterfaceElemNode = userInterfaceElem.ChildNodes[i] as XmlElement;
                            if (curUserinterfaceElemNode != null)
                            {
                                string clsId = GetXmlAttributeValue(curUserinterfaceElemNode, "Type");
                                if (!String.IsNullOrEmpty(clsId))
                                {
                                    if ("DF760B10-853B-4699-99F2-AFF7185B4A62".ToLower() == clsId.ToLower())
                                    {
                                        validUIPartCount += ParseUIGroup(curUserinterfaceElemNode, lcid, wsxProduct);
                                    }
                                }
                            }
                        }

                        // Section modules, extra custom actions and both sequences are produced
                        // only when some group contributed a dialog node; otherwise the installer
                        // is limited to basic UI.
                        if (validUIPartCount > 0)
                        {
                            // Second pass, over the same children, for section modules. They are
                            // inserted before the dialogs below, so their markup ends up ahead of
                            // the dialog markup inside Product.
                            for (i = 0; i < userInterfaceElem.ChildNodes.Count; i++)
                            {
                                XmlElement curUserinterfaceElemNode = userInterfaceElem.ChildNodes[i] as XmlElement;
                                if (curUserinterfaceElemNode != null)
                                {
                                    string clsId = GetXmlAttributeValue(curUserinterfaceElemNode, "Type");
                                    if (!String.IsNullOrEmpty(clsId) && "2479F3F5-0309-486D-8047-8187E2CE5BA0".ToLower() == clsId.ToLower())
                                    {
                                        ParseUISectionModule(curUserinterfaceElemNode, lcid, wsxProduct);
                                    }
                                }
                            }

                            // Custom actions must be added before InsertVsdDialogs, which
                            // serializes MsiCustomActions into the document.
                            if (installScope == "perMachine")
                            {
                                // we will suppress AllUsers property to prevent initial user choice
                                InstallDialogs.MsiCustomActions.Add(new MsiCustomAction(MsiCustomType.Property, "VSDCA_FolderForm_AllUsers", "FolderForm_AllUsers", "ALL", ""));
                            }

                            if (InstallDialogs.Count > 0)
                            {
                                InstallDialogs.MsiCustomActions.Add(new MsiCustomAction(MsiCustomType.Error, "ERRCA_UIANDADVERTISED", "VSDUIANDADVERTISED", string.Empty, string.Empty));
                            }

                            // Install dialogs go in before admin dialogs. Because InsertVsdDialogs
                            // checks the current text for VsdAppPoolsCombo, these two calls write
                            // the web-folder properties at most once.
                            InsertVsdDialogs(wsxProduct, InstallDialogs);
                            InsertVsdDialogs(wsxProduct, AdminDialogs);

                            // insert data elements
                            string uiProperties = string.Empty;
                            string showResume = string.Empty;
                            string showProgress = string.Empty;
                            string installUiContent = string.Empty;
                            // prepare custom actions for InstallUISequences
                            int uipropCaIndex = 701;
                            for (int j = 0; j < this.InstallDialogs.MsiCustomActions.Count; j++)
                            {
                                MsiCustomAction vsdCA = this.InstallDialogs.MsiCustomActions[j];
                                if (vsdCA.Type == MsiCustomType.UIProperty)
                                {
                                    uiProperties += "    <Custom Action=\"" + vsdCA.Id + "\" Sequence=\"" + uipropCaIndex.ToString() + "\" />" + Environment.NewLine;
                                    uipropCaIndex++;
                                }
                            }
                            // Only the first Start dialog is scheduled, at 1001, for an install
                            // that is neither installed nor resuming; InsertVsdDialogs writes
                            // _NextArgs/_PrevArgs properties naming its neighbours.
                            if(InstallDialogs.Start.Count > 0)
                            {
                                string startDialogName = InstallDialogs.Start[0].DialogName;
                                showResume = "    <Show Dialog=\"" + startDialogName + "\" Sequence=\"1001\"><![CDATA[Installed=\"\" AND NOT RESUME]]></Show>" + Environment.NewLine;
                            }
                            // The progress entry always uses the fixed name ProgressForm, whatever
                            // the Progress group's dialog is called.
                            if(InstallDialogs.Progress.Count > 0)
                            {
                                showProgress = "    <Show Dialog=\"ProgressForm\" Sequence=\"1299\" />" + Environment.NewLine;
                            }
                            string showEnd = string.Empty;
                            // The End group needs at least two dialogs for one to be scheduled.
                            // With End dialogs X and Y, X is shown at 1301 when REMOVE is empty; a
                            // single End dialog gets no Show entry here.
                            if (InstallDialogs.End.Count > 1)
                            {
                                string endDialogName = InstallDialogs.End[0].DialogName;
                                showEnd = "    <Show Dialog=\"" + endDialogName + "\" Sequence=\"1301\"><![CDATA[REMOVE=\"\"]]></Show>" + Environment.NewLine;
                            }
                            string otherActions = string.Empty;
                            // A folder custom action uses its own Sequence unless BeforeActionName
                            // is set, in which case it is placed before that action. Its condition
                            // is wrapped in CDATA, so the text needs no XML escaping.
                            if (folderCustomActionList.Count > 0)
                            {
                                foreach (FolderCustomActionProperties folderCustomAction in folderCustomActionList)
                                {
                                    if (String.IsNullOrEmpty(folderCustomAction.BeforeActionName))
                                    {
                                        otherActions += "    <Custom Action=\"" + folderCustomAction.Id + "\" Sequence=\"" + folderCustomAction.Sequence + "\"><![CDATA[" + folderCustomAction.Condition + "]]></Custom>" + Environment.NewLine;
                                    }
                                    else
                                    {
                                        otherActions += "    <Custom Action=\"" + folderCustomAction.Id + "\" Before=\"" + folderCustomAction.BeforeActionName + "\"><![CDATA[" + folderCustomAction.Condition + "]]></Custom>" + Environment.NewLine;
                                    }
                                }
                            }

                            // PreventDowngrading runs after FindRelatedProducts when
                            // NEWPRODUCTFOUND is set. It reaches only the install sequence,
                            // because otherActions is rebuilt before the admin sequence is built.
                            if (this.detectNewerInstalledVersion)
                                otherActions += "<Custom Action=\"PreventDowngrading\" After=\"FindRelatedProducts\"><![CDATA[NEWPRODUCTFOUND]]></Custom>" + Environment.NewLine; 

                            // The full InstallUISequence, with standard actions, is emitted only
                            // when install dialogs exist.
                            if (InstallDialogs.Count > 0)
                            {
                                string webFolderFormSection = string.Empty;
                                bool bFoundWebFolderForm = false;

                                foreach (VSDialog vsdDialogInfo in InstallDialogs)
                                {
                                    // Matching is by exact, case-sensitive name. Finding
                                    // WebFolderForm schedules the app-pool and web-site gathering
                                    // actions at 995 and 996, between IsolateComponents (950) and
                                    // CostFinalize (1000).
                                    if (vsdDialogInfo.DialogName == "WebFolderForm")
                                    {
                                        bFoundWebFolderForm = true;
                                        break;
                                    }
                                }
                                if (bFoundWebFolderForm)
                                {
                                    webFolderFormSection =
                                        "    <Custom Action=\"WEBCA_GatherAppPools\" Sequence=\"995\"><![CDATA[NOT Installed AND TARGETAPPPOOL<>\"\"]]></Custom>" + Environment.NewLine +
                                        "    <Custom Action=\"WEBCA_GatherWebSites\" Sequence=\"996\"><![CDATA[NOT Installed]]></Custom>" + Environment.NewLine;
                                }

                                // Text order does not decide execution; the Sequence numbers do.
                                // So the AllUsers action (997), ResumeForm (998) and
                                // MaintenanceForm (999) fall between the web-site action (996) and
                                // CostFinalize (1000), although they are written last.
                                installUiContent =
                                    "<InstallUISequence>" + Environment.NewLine +
                                    "    <Custom Action=\"ERRCA_UIANDADVERTISED\" Sequence=\"5\"><![CDATA[ProductState=1]]></Custom>" + Environment.NewLine +
                                    "    <AppSearch Sequence=\"100\" />" + Environment.NewLine +
                                    "    <FindRelatedProducts Sequence=\"200\" />" + Environment.NewLine +
                                    "    <LaunchConditions Sequence=\"400\"><![CDATA[NOT Installed]]></LaunchConditions>" + Environment.NewLine +
                                    "    <CCPSearch Sequence=\"500\"><![CDATA[NOT Installed]]></CCPSearch>" + Environment.NewLine +
                                    "    <RMCCPSearch Sequence=\"600\"><![CDATA[NOT Installed]]></RMCCPSearch>" + Environment.NewLine +
                                    "    <ValidateProductID Sequence=\"700\" />" + Environment.NewLine +
                                    otherActions +
                                    "    <CostInitialize Sequence=\"800\" />" + Environment.NewLine +
                                    "    <FileCost Sequence=\"900\" />" + Environment.NewLine +
                                    "    <IsolateComponents Sequence=\"950\"><![CDATA[RedirectedDllSupport]]></IsolateComponents>" + Environment.NewLine +
                                    webFolderFormSection +
                                    "    <CostFinalize Sequence=\"1000\" />" + Environment.NewLine +
                                    "    <ExecuteAction Sequence=\"1300\" />" + Environment.NewLine +
                                      uiProperties +
                                    showResume +
                                    showProgress +
                                    showEnd +
                                    "    <Show Dialog=\"FatalErrorForm\" OnExit=\"error\"><![CDATA[NOT HideFatalErrorForm]]></Show>" + Environment.NewLine +
                                    "    <Show Dialog=\"UserExitForm\" OnExit=\"cancel\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"FinishedForm\" OnExit=\"success\" />" + Environment.NewLine +
                                        (installScope == "perMachine" ? 
                                            "<Custom Action=\"VSDCA_FolderForm_AllUsers\" Sequence=\"997\"><![CDATA[Installed=\"\" AND NOT RESUME AND ALLUSERS=1]]></Custom>" + Environment.NewLine 
                                            : "") +
                                    "    <Show Dialog=\"ResumeForm\" Sequence=\"998\"><![CDATA[Installed=\"\" AND RESUME]]></Show>" + Environment.NewLine +
                                    "    <Show Dialog=\"MaintenanceForm\" Sequence=\"999\"><![CDATA[Installed<>\"\"]]></Show>" + Environment.NewLine +
                                    "</InstallUISequence>" + Environment.NewLine;

                                string wsxContentStr = this.wsxContent.WxsDocument.OuterXml;

                                // The same UIProperty actions are also placed into
                                // InstallExecuteSequence, keeping their numbers from 701. If
                                // "</InstallExecuteSequence>" is not in the text, this step is
                                // skipped.
                                int insertIndex = wsxContentStr.IndexOf("</InstallExecuteSequence>");
                                if (insertIndex >= 0)
                                {
                                    wsxContentStr = wsxContentStr.Insert(insertIndex, uiProperties);
                                    this.wsxContent.WxsDocument.LoadXml(wsxContentStr);
                                }
                            }
                            else
                            {
                                // Without install dialogs, the sequence holds only the collected
                                // actions and Show entries plus the admin-named exit, resume and
                                // maintenance dialogs.
                                installUiContent =
                                    "<InstallUISequence>" + Environment.NewLine +
                                    otherActions +
                                    uiProperties +
                                    showResume +
                                    showProgress +
                                    showEnd +
                                    "    <Show Dialog=\"AdminFatalErrorForm\" OnExit=\"error\"><![CDATA[NOT HideFatalErrorForm]]></Show>" + Environment.NewLine +
                                    "    <Show Dialog=\"AdminUserExitForm\" OnExit=\"cancel\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"AdminFinishedForm\" OnExit=\"success\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"AdminResumeForm\" Sequence=\"998\"><![CDATA[Installed=\"\" AND RESUME]]></Show>" + Environment.NewLine +
                                    "    <Show Dialog=\"AdminMaintenanceForm\" Sequence=\"999\"><![CDATA[Installed<>\"\"]]></Show>" + Environment.NewLine +
                                    "</InstallUISequence>" + Environment.NewLine;
                            }


                            // The admin sequence mirrors the install one: the first Start dialog
                            // at 1001, AdminProgressForm at 1299 and, with two or more End
                            // dialogs, the first End dialog at 1301.
                            string adminUiSeqContent = string.Empty;
                            string adminShowResume = string.Empty;
                            string adminShowProgress = string.Empty;
                            string adminShowEnd = string.Empty;
                            if (AdminDialogs.Start.Count > 0)
                            {
                                string startDialogName = AdminDialogs.Start[0].DialogName;
                                adminShowResume = "    <Show Dialog=\"" + startDialogName + "\" Sequence=\"1001\"><![CDATA[Installed=\"\" AND NOT RESUME]]></Show>" + Environment.NewLine;
                            }
                            if (AdminDialogs.Progress.Count > 0)
                            {
                                adminShowProgress = "    <Show Dialog=\"AdminProgressForm\" Sequence=\"1299\" />" + Environment.NewLine;
                            }
                            if (AdminDialogs.End.Count > 1)
                            {
                                string endDialogName = AdminDialogs.End[0].DialogName;
                                adminShowEnd = "    <Show Dialog=\"" + endDialogName + "\" Sequence=\"1301\"><![CDATA[REMOVE=\"\"]]></Show>" + Environment.NewLine;
                            }

                            // Rebuilding from empty drops the PreventDowngrading entry, so the
                            // admin sequence gets only the folder custom actions.
                            otherActions = string.Empty; // workaround for webFolderForm with perMachine setup -IIS dialogs should display in Admin Installer Sequence when run with /a key
                            if (folderCustomActionList.Count > 0)
                            {
                                foreach (FolderCustomActionProperties folderCustomAction in folderCustomActionList)
                                {
                                    if (String.IsNullOrEmpty(folderCustomAction.BeforeActionName))
                                    {
                                        otherActions += "    <Custom Action=\"" + folderCustomAction.Id + "\" Sequence=\"" + folderCustomAction.Sequence + "\"><![CDATA[" + folderCustomAction.Condition + "]]></Custom>" + Environment.NewLine;
                                    }
                                    else
                                    {
                                        otherActions += "    <Custom Action=\"" + folderCustomAction.Id + "\" Before=\"" + folderCustomAction.BeforeActionName + "\"><![CDATA[" + folderCustomAction.Condition + "]]></Custom>" + Environment.NewLine;
                                    }
                                }
                            }

                            // With no admin dialogs, the admin sequence names the install-side
                            // exit, resume and maintenance dialogs, mirroring the install-side
                            // else branch.
                            if (AdminDialogs.Count > 0)
                            {
                                string webFolderFormSection = string.Empty;
                                bool bFoundWebFolderForm = false;

                                foreach (VSDialog vsdDialogInfo in AdminDialogs)
                                {
                                    // On the admin side, the web dialog must be named
                                    // AdminWebFolderForm for the gathering actions to be
                                    // scheduled.
                                    if (vsdDialogInfo.DialogName == "AdminWebFolderForm")
                                    {
                                        bFoundWebFolderForm = true;
                                        break;
                                    }
                                }
                                if (bFoundWebFolderForm)
                                {
                                    webFolderFormSection =
                                        "    <Custom Action=\"WEBCA_GatherAppPools\" Sequence=\"995\"><![CDATA[NOT Installed AND TARGETAPPPOOL<>\"\"]]></Custom>" + Environment.NewLine +
                                        "    <Custom Action=\"WEBCA_GatherWebSites\" Sequence=\"996\"><![CDATA[NOT Installed]]></Custom>" + Environment.NewLine;
                                }

                                adminUiSeqContent =
                                    "<AdminUISequence>" + Environment.NewLine +
                                    otherActions +
                                    "    <CostInitialize Sequence=\"800\" />" + Environment.NewLine +
                                    "    <FileCost Sequence=\"900\" />" + Environment.NewLine +
                                    webFolderFormSection +
                                    "    <CostFinalize Sequence=\"1000\" />" + Environment.NewLine +
                                    "    <ExecuteAction Sequence=\"1300\" />" + Environment.NewLine +
                                    adminShowResume +
                                    adminShowProgress +
                                    adminShowEnd +
                                    "    <Show Dialog=\"AdminFatalErrorForm\" OnExit=\"error\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"AdminUserExitForm\" OnExit=\"cancel\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"AdminFinishedForm\" OnExit=\"success\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"AdminResumeForm\" Sequence=\"998\"><![CDATA[Installed=\"\" AND RESUME]]></Show>" + Environment.NewLine +
                                    "    <Show Dialog=\"AdminMaintenanceForm\" Sequence=\"999\"><![CDATA[Installed<>\"\"]]></Show>" + Environment.NewLine +
                                    "</AdminUISequence>" + Environment.NewLine;
                            }
                            else
                            {
                                adminUiSeqContent =
                                    "<AdminUISequence>" + Environment.NewLine +
                                    otherActions +
                                    adminShowResume +
                                    adminShowProgress +
                                    adminShowEnd +
                                    "    <Show Dialog=\"FatalErrorForm\" OnExit=\"error\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"UserExitForm\" OnExit=\"cancel\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"FinishedForm\" OnExit=\"success\" />" + Environment.NewLine +
                                    "    <Show Dialog=\"ResumeForm\" Sequence=\"998\"><![CDATA[Installed=\"\" AND RESUME]]></Show>" + Environment.NewLine +
                                    "    <Show Dialog=\"MaintenanceForm\" Sequence=\"999\"><![CDATA[Installed<>\"\"]]></Show>" + Environment.NewLine +
                                    "</AdminUISequence>" + Environment.NewLine;
                            }

                            string finalContent = this.wsxContent.WxsDocument.OuterXml;
                            // Both sequences are spliced in before the first "<UI" text in the
                            // serialized document. If none exists, neither sequence is written.
                            int uiIndex = finalContent.IndexOf("<UI");
                            if (uiIndex >= 0)
                            {
                                finalContent = finalContent.Insert(uiIndex, installUiContent + adminUiSeqContent);
                                this.wsxContent.WxsDocument.LoadXml(finalContent);
                            }

                        }
                        else
                        {
                            // The User Interface has no parts: limit the installer to the basic UI and disable modifying
                            wsxWixParentElem = wsxContent.WxsDocument["Wix"];
                            // Wix and Product are fetched again because any earlier reload
                            // replaced the document's nodes, leaving the wsxProduct captured above
                            // outside WxsDocument.
                            wsxProduct = wsxWixParentElem["Product"];
                            wsxUIElem = wsxProduct["UI"];
                            // Without a UI element nothing is limited, and the method returns
                            // before the folder-control pass below.
                            if (wsxUIElem == null)
                            {
                                return;
                            }
                            // LIMITUI and ARPNOMODIFY are each set to "1" and placed just before
                            // the UI element, created in the WiX namespace like the other Product
                            // children.
                            XmlElement wsxControlElem = this.wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            XmlAttribute wsxElemAttrId = this.wsxContent.WxsDocument.CreateAttribute("Id");
                            wsxElemAttrId.Value = "LIMITUI";
                            wsxControlElem.Attributes.Append(wsxElemAttrId);
                            XmlAttribute wsxElemAttrValue = this.wsxContent.WxsDocument.CreateAttribute("Value");
                            wsxElemAttrValue.Value = "1";
                            wsxControlElem.Attributes.Append(wsxElemAttrValue);
                            wsxProduct.InsertBefore(wsxControlElem, wsxUIElem);
                            wsxControlElem = this.wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
                            wsxElemAttrId = this.wsxContent.WxsDocument.CreateAttribute("Id");
                            wsxElemAttrId.Value = "ARPNOMODIFY";
                            wsxControlElem.Attributes.Append(wsxElemAttrId);
                            wsxElemAttrValue = this.wsxContent.WxsDocument.CreateAttribute("Value");
                            wsxElemAttrValue.Value = "1";
                            wsxControlElem.Attributes.Append(wsxElemAttrValue);
                            wsxProduct.InsertBefore(wsxControlElem, wsxUIElem);
                        }
                    }
                }
            }

            // suppress folder editing in WiX Install Folders Scenary
            {
                // This pass works on the final document after all splicing, so it also reaches
                // folder dialogs that came from inserted resource markup.
                XmlElement wsxWixElem = wsxContent.WxsDocument["Wix"];
                if (wsxWixElem == null)
                {
                    return;
                }
                XmlElement wsxProductElem = wsxWixElem["Product"];
                if (wsxProductElem == null)
                {
                    return;
                }

                for (int i = 0; i < wsxProductElem.ChildNodes.Count; i++)
                {
                    // UI children are matched by name case-insensitively and by a lower-cased Id,
                    // so FolderDlg and AdminFolderDlg both qualify.
                    if (wsxProductElem.ChildNodes[i].Name.ToUpper() == "UI")
                    {
                        if (wsxProductElem.ChildNodes[i].Attributes.Count > 0)
                        {
                            XmlNode wsxInstallDirNode = wsxProductElem.ChildNodes[i].Attributes.GetNamedItem("Id");
                            if (wsxInstallDirNode != null)
                            {
                                if (wsxInstallDirNode.Value.ToLower() == "folderdlg" || wsxInstallDirNode.Value.ToLower() == "adminfolderdlg")
                                {
                                    XmlNode wsxEditNode = null;
                                    try
                                    {
                                        // The query relies on the wix prefix registered in
                                        // WxsNsmgr. Any XPath or prefix failure is swallowed and
                                        // treated as no match, which leaves the control unchanged.
                                        wsxEditNode = wsxProductElem.ChildNodes[i].SelectSingleNode("descendant::wix:Control[@Id='FolderEdit']", wsxContent.WxsNsmgr);

                                    }
                                    catch
                                    {
                                        wsxEditNode = null;
                                    }
                                    if (wsxEditNode != null)
                                    {
                                        // XmlAttributeCollection.Append replaces an existing
                                        // attribute of the same name rather than adding a second
                                        // Disabled attribute.
                                        XmlAttribute wsxDisabledAttr = wsxContent.WxsDocument.CreateAttribute("Disabled");
                                        wsxDisabledAttr.Value = "yes";
                                        wsxEditNode.Attributes.Append(wsxDisabledAttr);
                                    }
                                    XmlNode wsxBrowseButtonEditNode = null;
                                    try
                                    {
                                        wsxBrowseButtonEditNode = wsxProductElem.ChildNodes[i].SelectSingleNode("descendant::wix:Control[@Id='BrowseButton']", wsxContent.WxsNsmgr);

                                    }
                                    catch
                                    {
                                        wsxBrowseButtonEditNode = null;
                                    }
                                    if (wsxBrowseButtonEditNode != null)
                                    {
                                        XmlAttribute wsxDisabledAttr = wsxContent.WxsDocument.CreateAttribute("Disabled");
                                        wsxDisabledAttr.Value = "yes";
                                        wsxBrowseButtonEditNode.Attributes.Append(wsxDisabledAttr);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Inserts the language's base UI markup just before the first "&lt;/Product&gt;" and
        /// reloads the document. An empty resource or a missing closing tag leaves the document
        /// unchanged. Placement works on the serialized text, so element references the caller
        /// holds do not belong to the reloaded document afterwards.
        /// </summary>
        private void InsertVsdBasePart(XmlElement wsxProductElem, string language)
        {
            string VsdProductContent = this.GetVsdBaseDialog(language);
            if (!string.IsNullOrEmpty(VsdProductContent))
            {
                string wsxContentStr = this.wsxContent.WxsDocument.OuterXml;
                int prodIndex = wsxContentStr.IndexOf("</Product>");
                if (prodIndex >= 0)
                {
                    wsxContentStr = wsxContentStr.Insert(prodIndex, VsdProductContent);
                    this.wsxContent.WxsDocument.LoadXml(wsxContentStr);
                }
            }
        }
        /// <summary>
        /// Writes one dialog list into the product before "&lt;/Product&gt;": its custom actions
        /// and binaries, the web-folder combo properties when needed, the Prev/Next navigation
        /// properties, then the Start, Progress and End dialog markup. All of it goes in with a
        /// single splice and reload. If the serialized text has no "&lt;/Product&gt;", nothing
        /// happens.
        /// </summary>
        private void InsertVsdDialogs(XmlElement wsxProductElem, VSDialogs dialogs)
        {
            string wsxContentStr = this.wsxContent.WxsDocument.OuterXml;
            int prodIndex = wsxContentStr.IndexOf("</Product>");
            if (prodIndex >= 0)
            {

                string vsdDialogsContent = string.Empty;
                vsdDialogsContent += dialogs.MsiCustomActions.ToXml();
                vsdDialogsContent += dialogs.MsiBinaries.ToXml();

                bool wasWebFolderDlg = false;
                foreach (VSDialog dialogInfo in dialogs)
                {
                    if (dialogInfo.DialogName == "AdminWebFolderForm" || dialogInfo.DialogName == "WebFolderForm")
                    {
                        // The combo properties are added only when no VsdAppPoolsCombo text is
                        // already present, so a second call, e.g. for the admin list after the
                        // install list, does not add them again.
                        if (wsxContentStr.IndexOf("VsdAppPoolsCombo") == -1)
                        {
                            wasWebFolderDlg = true;
                            break;
                        }
                    }
                }
                if (wasWebFolderDlg)
                {
                    vsdDialogsContent +=
                            "    <Property Id=\"VsdAppPoolsCombo\" Value=\"TARGETAPPPOOL\" />" + Environment.NewLine +
                            "    <Property Id=\"VsdSiteCombo\" Value=\"TARGETSITE\" />" + Environment.NewLine;
                }
                var startDialogs = dialogs.Start;
                var progressDialogs = dialogs.Progress;
                var endDialogs = dialogs.End;
                // Each Start dialog is linked to its neighbours. For A, B and C this writes
                // A_NextArgs=B, B_PrevArgs=A, B_NextArgs=C and C_PrevArgs=B.
                for (int i = 0; i < startDialogs.Count; i++)
                {
                    if (i > 0)
                    {
                        vsdDialogsContent += "    <Property Id=\"" + startDialogs[i].DialogName + "_PrevArgs\" Value=\"" + startDialogs[i - 1].DialogName + "\" />" + Environment.NewLine;
                    }
                    if (i + 1 < startDialogs.Count)
                    {
                        vsdDialogsContent += "    <Property Id=\"" + startDialogs[i].DialogName + "_NextArgs\" Value=\"" + startDialogs[i + 1].DialogName + "\" />" + Environment.NewLine;
                    }
                }

                // End dialogs are chained the same way except the last, which gets no property and
                // is named by none. For X, Y and Z, only X_NextArgs=Y and Y_PrevArgs=X are
                // written.
                for (int i = 0; i < endDialogs.Count - 1; i++)
                {
                    if (i > 0)
                    {
                        vsdDialogsContent += "    <Property Id=\"" + endDialogs[i].DialogName + "_PrevArgs\" Value=\"" + endDialogs[i - 1].DialogName + "\" />" + Environment.NewLine;
                    }
                    if (i + 1 < endDialogs.Count - 1)
                    {
                        vsdDialogsContent += "    <Property Id=\"" + endDialogs[i].DialogName + "_NextArgs\" Value=\"" + endDialogs[i + 1].DialogName + "\" />" + Environment.NewLine;
                    }
                }
                        
                // Dialog markup follows the properties, group by group in Start, Progress, End
                // order and each group in list order.
                for (int i = 0; i < startDialogs.Count; i++)
                {
                    vsdDialogsContent += startDialogs[i].VsdContent;
                }
                for (int i = 0; i < progressDialogs.Count; i++)
                {
                    vsdDialogsContent += progressDialogs[i].VsdContent;
                }
                for (int i = 0; i < endDialogs.Count; i++)
                {
                    vsdDialogsContent += endDialogs[i].VsdContent;
                }
                if (!string.IsNullOrEmpty(vsdDialogsContent))
                {
                    wsxContentStr = wsxContentStr.Insert(prodIndex, vsdDialogsContent);
                    this.wsxContent.WxsDocument.LoadXml(wsxContentStr);
                }
            }
        }

        #endregion
    }
}
