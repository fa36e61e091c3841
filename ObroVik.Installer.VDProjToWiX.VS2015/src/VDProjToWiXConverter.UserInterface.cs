/*
 * Converts the UserInterface section of the source project XML (xmlContent) into WiX UI markup
 * inside the shared output document wsxContent.WxsDocument. ParseUI drives the whole conversion.
 * It inserts a base fragment, collects each group's dialogs into InstallDialogs or AdminDialogs,
 * adds section-module fragments, writes the collected dialogs, and then builds InstallUISequence
 * and AdminUISequence text. Most insertions serialize the document to a string, splice text before
 * a marker such as "</Product>", and reload it, so XmlElement references taken before a reload are
 * no longer part of the document. Fragments come from ResData and are chosen by the Product
 * Language attribute; two nested classes hold per-configuration and per-file settings.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Microsoft.VisualStudio.Shell.Interop;

namespace ObroVik.Installer.VDProjToWiX
{
  internal partial class VDProjToWiXConverter: IDisposable
  {
    #region Private methods
    //*********************************************************************
    //
    // P a r s e U I ( )
    //
    // Parameters:
    //
    // Description:  Converts and inserts UI information part.
    //						   
    //*********************************************************************
    private void ParseUI()
    {
      // Stays null when the source document is missing or has no children. That skips all
      // conversion but still runs the folder-control pass at the end of the method.
      XmlElement deployableElem = null;
      if (xmlContent != null && xmlContent.HasChildNodes)
      {
        OutputWindowHelper.WriteLine("Parsing UI...");
        deployableElem = xmlContent.DocumentElement["Deployable"];
      }
      
      if (deployableElem != null)
      {
        XmlElement xmlUIElem = deployableElem["UserInterface"];

        if (xmlUIElem != null)
        {
          // The Product element and its Language string are read once here. The language string
          // selects every ResData fragment used by the calls below.
          XmlElement wsxProductElem = wsxContent.WxsDocument["Wix"]["Product"];
          string wsxProductElemLanguage = wsxProductElem.Attributes["Language"].Value;

          // Sums the child counts returned by every group. Zero selects the branch that only adds
          // LIMITUI and ARPNOMODIFY instead of building dialog sequences.
          int dialogCnt = 0;

          //Base part
          InsertVsdBasePart(wsxProductElem, wsxProductElemLanguage);

          // Becomes true as soon as any custom action in customActionList has InstallerClass set;
          // the loop stops at the first such action.
          bool addErrDialog = false;
          if (customActionList != null)
          {
            foreach (var action in customActionList.Values)
            {
              if (action.InstallerClass)
              {
                addErrDialog = true;
                break;
              }
            }
          }
          if (addErrDialog)
          {
            // Works on serialized text rather than on nodes: the fragment is spliced in and the
            // whole document is reparsed.
            string wsxContentStr = wsxContent.WxsDocument.OuterXml;
            int posBase = wsxContentStr.IndexOf("<UI Id=\"Base\">");
            if (posBase >= 0)
            {
              string strAdditional = "    <Error Id=\"1001\">Error [1]. [2]</Error>" + Environment.NewLine;
              // The offset is the match position plus the tag length, which is 14 characters. For
              // example, a match at 500 puts the Error element at 514, which makes it the first
              // child of that UI element. Nothing is added if the exact tag text is absent.
              wsxContentStr = wsxContentStr.Insert(posBase + "<UI Id=\"Base\">".Length, strAdditional);
              // On reparse, the spliced element takes on whatever default namespace is in scope at
              // that point in the text.
              wsxContent.WxsDocument.LoadXml(wsxContentStr);
            }
          }

          //Group part
          for (int k = 0; k < xmlUIElem.ChildNodes.Count; k++)
          {
            // Non-element children such as comments or whitespace give null and are skipped. Type
            // is compared case-insensitively against the id that marks a group.
            XmlElement xmlDefNode = xmlUIElem.ChildNodes[k] as XmlElement;
            if (xmlDefNode != null)
            {
              string xmlDefNodeAttrType = GetXmlAttributeValue(xmlDefNode, "Type");
              if (!string.IsNullOrEmpty(xmlDefNodeAttrType))
              {
                // Group
                if ("DF760B10-853B-4699-99F2-AFF7185B4A62".ToLower() == xmlDefNodeAttrType.ToLower())
                {
                  // Each group adds its dialog count and fills InstallDialogs or AdminDialogs as a
                  // side effect.
                  dialogCnt = dialogCnt + ParseUIGroup(xmlDefNode, wsxProductElemLanguage, wsxProductElem);
                }
              }
            }  // *** if
          }  // *** for

          if (dialogCnt > 0)
          {
            //UISectionModule
            for (int k = 0; k < xmlUIElem.ChildNodes.Count; k++)
            {
              XmlElement xmlDefNode = xmlUIElem.ChildNodes[k] as XmlElement;
              if (xmlDefNode != null)
              {
                string xmlDefNodeAttrType = GetXmlAttributeValue(xmlDefNode, "Type");
                if (!string.IsNullOrEmpty(xmlDefNodeAttrType))
                {
                  if ("2479F3F5-0309-486D-8047-8187E2CE5BA0".ToLower() == xmlDefNodeAttrType.ToLower())
                  {
                    ParseUISectionModule(xmlDefNode, wsxProductElemLanguage, wsxProductElem);
                  }
                }
              }
            }

            // For per-machine installs this adds a property custom action. The install UI sequence
            // below schedules it at 997 under an ALLUSERS=1 condition.
            if (installScope == "perMachine")
            {
              InstallDialogs.MsiCustomActions.Add(new MsiCustomAction(MsiCustomType.Property, 
                                                                     "VSDCA_FolderForm_AllUsers", 
                                                                     "FolderForm_AllUsers", 
                                                                     "ALL", 
                                                                     ""));
            }
            // Added only when install dialogs exist. That matches the install UI fragment, which
            // references ERRCA_UIANDADVERTISED at Sequence 5 and is built only in that case.
            if (InstallDialogs.Count>0)
              InstallDialogs.MsiCustomActions.Add(new MsiCustomAction(MsiCustomType.Error, 
                                                                     "ERRCA_UIANDADVERTISED", 
                                                                     "VSDUIANDADVERTISED", 
                                                                     string.Empty, 
                                                                     string.Empty));

            // Install dialogs are written first, then admin dialogs. Each call inserts before
            // "</Product>", so the admin markup follows the install markup. The web-template
            // properties are added at most once across the two calls.
            InsertVsdDialogs(wsxProductElem, InstallDialogs);
            InsertVsdDialogs(wsxProductElem, AdminDialogs);

            string strUIPropertyAction = string.Empty;
            string strStartShow = string.Empty;
            string strProgressShow = string.Empty;
            string strEndShow = string.Empty;
            // UI property actions are numbered in the order they appear. For example, three of
            // them get 701, 702 and 703, which is between ValidateProductID at 700 and
            // CostInitialize at 800.
            int uipropCaIndex = 701;
            for (int i = 0; i < InstallDialogs.MsiCustomActions.Count; i++)
            {
              MsiCustomAction action = InstallDialogs.MsiCustomActions[i];
              if (action.Type == MsiCustomType.UIProperty)
              {
                strUIPropertyAction = strUIPropertyAction + 
                                      "    <Custom Action=\"" + action.Id + 
                                      "\" Sequence=\"" + System.Convert.ToString(uipropCaIndex) + "\" />" + 
                                      Environment.NewLine;
                uipropCaIndex++;
              }
            }
            if (InstallDialogs.Start.Count > 0)
            {
              // Only the first Start dialog is scheduled, at 1001, on a fresh install that is not
              // a resume. The other Start dialogs are reached through the _PrevArgs/_NextArgs
              // properties written by InsertVsdDialogs.
              string strStartDialog = InstallDialogs.Start[0].DialogName;
              strStartShow = "    <Show Dialog=\"" + strStartDialog + 
                "\" Sequence=\"1001\"><![CDATA[Installed=\"\" AND NOT RESUME]]></Show>" + 
                                   Environment.NewLine;
            }
            if (InstallDialogs.Progress.Count > 0)
            {
              // Schedules the fixed name ProgressForm at 1299, whatever dialog the progress group
              // actually holds.
              strProgressShow = "    <Show Dialog=\"ProgressForm\" Sequence=\"1299\" />" + 
                                   Environment.NewLine;
            }
            // Requires at least two End dialogs. With exactly one, no Show at 1301 is emitted for
            // it.
            if (InstallDialogs.End.Count > 1)
            {
              string strEndDialog = InstallDialogs.End[0].DialogName;
              strEndShow = "    <Show Dialog=\"" + strEndDialog + 
                "\" Sequence=\"1301\"><![CDATA[REMOVE=\"\"]]></Show>" + 
                                   Environment.NewLine;
            }


            string uiSequenceTag = string.Empty;
            string folderCustomActTag = string.Empty;
            if (folderCustomActionList.Count > 0)
            {
              // Each folder custom action is scheduled either by its numeric Sequence or, when
              // BeforeActionName is set, before that named action. Its Condition is wrapped in
              // CDATA.
              foreach (var prop in folderCustomActionList)
              {
                if (string.IsNullOrEmpty(prop.BeforeActionName))
                  folderCustomActTag = folderCustomActTag + "    <Custom Action=\"" + 
                    prop.Id + "\" Sequence=\"" + prop.Sequence + "\"><![CDATA[" + 
                    prop.Condition + "]]></Custom>" + Environment.NewLine;
                else
                  folderCustomActTag = folderCustomActTag + "    <Custom Action=\"" + 
                    prop.Id + "\" Before=\"" + prop.BeforeActionName + "\"><![CDATA[" + 
                    prop.Condition + "]]></Custom>" + Environment.NewLine;
              }
            }

            // This entry goes only into the install UI fragment, because folderCustomActTag is
            // rebuilt for the admin fragment without it.
            if (detectNewerInstalledVersion)
              folderCustomActTag = folderCustomActTag + "<Custom Action=\"PreventDowngrading\" " + 
                "After=\"FindRelatedProducts\"><![CDATA[NEWPRODUCTFOUND]]></Custom>" + 
               Environment.NewLine;

            if (InstallDialogs.Count > 0)
            {
              string webTemplateSequence = string.Empty;
              bool bFoundWebFolderForm = false;
              // The gather actions at 995 and 996 are added only when the install dialogs include
              // WebFolderForm; the search stops at the first match.
              foreach (var vsdDialogInfo in InstallDialogs)
              {
                if (vsdDialogInfo.DialogName == "WebFolderForm")
                {
                  bFoundWebFolderForm = true;
                  break;
                }
              }
              if (bFoundWebFolderForm)
              {
                webTemplateSequence = 
                  "    <Custom Action=\"WEBCA_GatherAppPools\" " + 
                  "Sequence=\"995\"><![CDATA[NOT Installed AND TARGETAPPPOOL<>\"\"]]></Custom>" + 
                  Environment.NewLine +
"    <Custom Action=\"WEBCA_GatherWebSites\" Sequence=\"996\"><![CDATA[NOT Installed]]></Custom>"+ 
                  Environment.NewLine;
              }
              
              // Each entry carries its own Sequence, Before, After or OnExit value. For example,
              // the folder actions sit after ValidateProductID in the text, but their own Sequence
              // or Before value decides where they run.
              uiSequenceTag = 
                  "<InstallUISequence>" + Environment.NewLine +
                  "    <Custom Action=\"ERRCA_UIANDADVERTISED\" Sequence=\"5\"><![CDATA[ProductState=1]]></Custom>" + 
                  Environment.NewLine +
                  "    <AppSearch Sequence=\"100\" />" + Environment.NewLine +
                  "    <FindRelatedProducts Sequence=\"200\" />" + Environment.NewLine +
                  "    <LaunchConditions Sequence=\"400\"><![CDATA[NOT Installed]]></LaunchConditions>" + Environment.NewLine +
                  "    <CCPSearch Sequence=\"500\"><![CDATA[NOT Installed]]></CCPSearch>" + Environment.NewLine +
                  "    <RMCCPSearch Sequence=\"600\"><![CDATA[NOT Installed]]></RMCCPSearch>" + Environment.NewLine +
                  "    <ValidateProductID Sequence=\"700\" />" + Environment.NewLine +
                  folderCustomActTag +
                  "    <CostInitialize Sequence=\"800\" />" + Environment.NewLine +
                  "    <FileCost Sequence=\"900\" />" + Environment.NewLine +
                  "    <IsolateComponents Sequence=\"950\"><![CDATA[RedirectedDllSupport]]></IsolateComponents>" +
                    Environment.NewLine +
                  webTemplateSequence +
                  "    <CostFinalize Sequence=\"1000\" />" + Environment.NewLine +
                  "    <ExecuteAction Sequence=\"1300\" />" + Environment.NewLine +
                  strUIPropertyAction +
                  strStartShow +
                  strProgressShow +
                  strEndShow +
                  "    <Show Dialog=\"FatalErrorForm\" OnExit=\"error\">" +
                  "<![CDATA[NOT HideFatalErrorForm]]></Show>" +
                  Environment.NewLine +
                  "    <Show Dialog=\"UserExitForm\" OnExit=\"cancel\" />" + Environment.NewLine +
                  "    <Show Dialog=\"FinishedForm\" OnExit=\"success\" />" + Environment.NewLine +
                  (installScope == "perMachine" ? "<Custom Action=\"VSDCA_FolderForm_AllUsers\" Sequence=\"997\">" + 
                    "<![CDATA[Installed=\"\" AND NOT RESUME AND ALLUSERS=1]]></Custom>" + Environment.NewLine : 
                    string.Empty) +
                  "    <Show Dialog=\"ResumeForm\" Sequence=\"998\"><![CDATA[Installed=\"\" AND RESUME]]></Show>" + 
                  Environment.NewLine +
                  "    <Show Dialog=\"MaintenanceForm\" Sequence=\"999\"><![CDATA[Installed<>\"\"]]></Show>" + 
                  Environment.NewLine +
                  "</InstallUISequence>" + Environment.NewLine;

              // The same 701-onward UI property actions are also placed before the closing
              // InstallExecuteSequence tag. If that tag is absent, the document is left as is.
              string wsxContentStr = wsxContent.WxsDocument.OuterXml;
              int execPos = wsxContentStr.IndexOf("</InstallExecuteSequence>");
              if (execPos >= 0)
              {
                wsxContentStr = wsxContentStr.Insert(execPos, strUIPropertyAction);
                wsxContent.WxsDocument.LoadXml(wsxContentStr);
              }
            }
            else 
            {
              // With no install dialogs, the install UI fragment holds only the folder and
              // property actions plus the Admin-prefixed exit, resume and maintenance forms. It
              // has no standard costing or search actions.
              uiSequenceTag = "<InstallUISequence>" + Environment.NewLine +
                  folderCustomActTag +
                  strUIPropertyAction +
                  strStartShow +
                  strProgressShow +
                  strEndShow +
                  "    <Show Dialog=\"AdminFatalErrorForm\" OnExit=\"error\">" + 
                  "<![CDATA[NOT HideFatalErrorForm]]></Show>" +
                  Environment.NewLine +
                  "    <Show Dialog=\"AdminUserExitForm\" OnExit=\"cancel\" />" + Environment.NewLine +
                  "    <Show Dialog=\"AdminFinishedForm\" OnExit=\"success\" />" + Environment.NewLine +
                  "    <Show Dialog=\"AdminResumeForm\" Sequence=\"998\"><![CDATA[" + 
                  "Installed=\"\" AND RESUME]]></Show>" + Environment.NewLine +
                  "    <Show Dialog=\"AdminMaintenanceForm\" Sequence=\"999\"><![CDATA[" + 
                  "Installed<>\"\"]]></Show>" + Environment.NewLine +
                  "</InstallUISequence>" + Environment.NewLine;
            }

            // Resets the Show strings so the admin fragment is built only from AdminDialogs, using
            // the same numbers 1001, 1299 and 1301.
            strStartShow = string.Empty;
            strProgressShow = string.Empty;
            strEndShow = string.Empty;
            string strFatalError = string.Empty;
            // As with install, only the first admin Start dialog is scheduled. The progress entry
            // uses the fixed name AdminProgressForm.
            if (AdminDialogs.Start.Count > 0)
            {
              string strStartDialog = AdminDialogs.Start[0].DialogName;
              strStartShow = "    <Show Dialog=\"" + strStartDialog + 
                "\" Sequence=\"1001\"><![CDATA[Installed=\"\" AND NOT RESUME]]></Show>" + 
                                      Environment.NewLine;
            }
            if (AdminDialogs.Progress.Count > 0)
            {
              strProgressShow = "    <Show Dialog=\"AdminProgressForm\" Sequence=\"1299\" />" + 
                                      Environment.NewLine;
            }
            // As with install, at least two admin End dialogs are needed before the first one is
            // scheduled.
            if (AdminDialogs.End.Count > 1)
            {
              string strEndDialog = AdminDialogs.End[0].DialogName;
              strEndShow = "    <Show Dialog=\"" + strEndDialog + 
                "\" Sequence=\"1301\"><![CDATA[REMOVE=\"\"]]></Show>" + 
                                      Environment.NewLine;
            }

            string adminUiSequenceTag = string.Empty;
            // Rebuilt from the same folderCustomActionList, so the admin fragment gets the same
            // folder actions but without PreventDowngrading.
            folderCustomActTag = string.Empty;
            if (folderCustomActionList.Count > 0)
            {
              foreach (var prop in folderCustomActionList)
              {
                if (string.IsNullOrEmpty(prop.BeforeActionName))
                  folderCustomActTag = folderCustomActTag + "    <Custom Action=\"" + 
                    prop.Id + "\" Sequence=\"" + prop.Sequence + "\"><![CDATA[" + 
                    prop.Condition + "]]></Custom>" + Environment.NewLine;
                else
                  folderCustomActTag = folderCustomActTag + "    <Custom Action=\"" + 
                    prop.Id + "\" Before=\"" + prop.BeforeActionName + "\"><![CDATA[" + 
                    prop.Condition + "]]></Custom>" + Environment.NewLine;
              }
            }
            if (AdminDialogs.Count > 0)
            {
              string webTemplateSequence = string.Empty;
              bool bFoundWebFolderForm = false;
              // Looks for the admin counterpart, AdminWebFolderForm, before adding the gather
              // actions at 995 and 996.
              foreach (var vsdDialogInfo in AdminDialogs)
              {
                if (vsdDialogInfo.DialogName == "AdminWebFolderForm")
                {
                  bFoundWebFolderForm = true;
                  break;
                }
              }
              if (bFoundWebFolderForm)
              {
                webTemplateSequence =
                  "    <Custom Action=\"WEBCA_GatherAppPools\" " +
                  "Sequence=\"995\"><![CDATA[NOT Installed AND TARGETAPPPOOL<>\"\"]]></Custom>" +
                  Environment.NewLine +
"    <Custom Action=\"WEBCA_GatherWebSites\" Sequence=\"996\"><![CDATA[NOT Installed]]></Custom>" +
                  Environment.NewLine;
              }

              // The admin fragment has only the costing actions, ExecuteAction and the
              // Admin-prefixed forms. It has no AppSearch, launch conditions or UI property
              // actions.
              adminUiSequenceTag = 
                  "<AdminUISequence>" + Environment.NewLine +
                  folderCustomActTag +
                  "    <CostInitialize Sequence=\"800\" />" + Environment.NewLine +
                  "    <FileCost Sequence=\"900\" />" + Environment.NewLine +
                  webTemplateSequence +
                  "    <CostFinalize Sequence=\"1000\" />" + Environment.NewLine +
                  "    <ExecuteAction Sequence=\"1300\" />" + Environment.NewLine +
                  strFatalError +
                  strStartShow +
                  strProgressShow +
                  strEndShow +
                  "    <Show Dialog=\"AdminFatalErrorForm\" OnExit=\"error\" />" + Environment.NewLine +
                  "    <Show Dialog=\"AdminUserExitForm\" OnExit=\"cancel\" />" + Environment.NewLine +
                  "    <Show Dialog=\"AdminFinishedForm\" OnExit=\"success\" />" + Environment.NewLine +
                  "    " + "<Show Dialog=\"AdminResumeForm\" Sequence=\"998\"><![CDATA[" + 
                  "Installed=\"\" AND RESUME]]></Show>" + Environment.NewLine +
                  "    " + "<Show Dialog=\"AdminMaintenanceForm\" Sequence=\"999\"><![CDATA[" + 
                  "Installed<>\"\"]]></Show>" + Environment.NewLine +
                  "</AdminUISequence>" + Environment.NewLine;
            }
            else 
            {
              // With no admin dialogs, the admin fragment falls back to the non-admin form names
              // for error, cancel, success, resume and maintenance.
              adminUiSequenceTag = "<AdminUISequence>" + Environment.NewLine +
                  folderCustomActTag +
                  strFatalError +
                  strStartShow +
                  strProgressShow +
                  strEndShow +
                  "    <Show Dialog=\"FatalErrorForm\" OnExit=\"error\" />" + 
                  Environment.NewLine +
                  "    <Show Dialog=\"UserExitForm\" OnExit=\"cancel\" />" + 
                  Environment.NewLine +
                  "    <Show Dialog=\"FinishedForm\" OnExit=\"success\" />" + 
                  Environment.NewLine +
                  "    <Show Dialog=\"ResumeForm\" Sequence=\"998\"><![CDATA[" + 
                  "Installed=\"\" AND RESUME]]></Show>" + Environment.NewLine +
                  "    <Show Dialog=\"MaintenanceForm\" Sequence=\"999\"><![CDATA[" + 
                  "Installed<>\"\"]]></Show>" + Environment.NewLine +
                  "</AdminUISequence>" + Environment.NewLine;
            }

            string xmlWsxContent = wsxContent.WxsDocument.OuterXml;
            // Both sequence fragments are inserted together just before the first "<UI" text in
            // the serialized document, so they precede that element as siblings. Nothing is
            // inserted if no such text exists.
            int uiPos = xmlWsxContent.IndexOf("<UI");
            if (uiPos >= 0)
            {
              xmlWsxContent = xmlWsxContent.Insert(uiPos, uiSequenceTag + adminUiSequenceTag);
              wsxContent.WxsDocument.LoadXml(xmlWsxContent);
            }
          }  //*** if (dialogCnt > 0)
          else 
          {
            // Fetched again because earlier LoadXml calls replace the document tree, so the
            // reference taken at the start may no longer be in it.
            wsxProductElem = wsxContent.WxsDocument["Wix"]["Product"];
            XmlElement uiElem = wsxProductElem["UI"];
            // Without a UI element this returns at once, which also skips the folder-control pass
            // at the end of the method.
            if (uiElem == null)
              return;

            // LIMITUI=1 is created in the WiX namespace so that it matches its sibling elements,
            // and it is placed just before the UI element.
            XmlElement wsxControlElem = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
            XmlAttribute wsxElemAttrId = wsxContent.WxsDocument.CreateAttribute("Id");
            wsxElemAttrId.Value = "LIMITUI";
            wsxControlElem.Attributes.Append(wsxElemAttrId);
            XmlAttribute wsxElemAttrValue = wsxContent.WxsDocument.CreateAttribute("Value");
            wsxElemAttrValue.Value = "1";
            wsxControlElem.Attributes.Append(wsxElemAttrValue);
            wsxProductElem.InsertBefore(wsxControlElem, uiElem);

            // ARPNOMODIFY=1 is built the same way and also inserted before UI, so it lands after
            // LIMITUI.
            wsxControlElem = wsxContent.WxsDocument.CreateElement("Property", WixFiles.WixNamespaceUri);
            wsxElemAttrId = wsxContent.WxsDocument.CreateAttribute("Id");
            wsxElemAttrId.Value = "ARPNOMODIFY";
            wsxControlElem.Attributes.Append(wsxElemAttrId);
            wsxElemAttrValue = wsxContent.WxsDocument.CreateAttribute("Value");
            wsxElemAttrValue.Value = "1";
            wsxControlElem.Attributes.Append(wsxElemAttrValue);
            wsxProductElem.InsertBefore(wsxControlElem, uiElem);
          }
        }   //***  if (xmlUIElem != null)
      }  //***  if (deployableElem != null)

      // This pass runs whether or not any dialogs were converted. It returns quietly when the Wix
      // or Product element is missing.
      XmlElement wixElem = wsxContent.WxsDocument["Wix"];
      if (wixElem == null) 
      {
        return;
      }
      XmlElement productElem = wixElem["Product"];
      if (productElem == null) 
      {
        return;
      }
      for (int k = 0; k < productElem.ChildNodes.Count; k++) 
      {
        // The element name is compared case-insensitively with UI. Elements without attributes are
        // skipped, because an Id is needed below.
        if (productElem.ChildNodes[k].Name.ToUpper() == "UI" && 
          productElem.ChildNodes[k].Attributes.Count > 0) 
        {
          XmlNode idAttrNode = productElem.ChildNodes[k].Attributes.GetNamedItem("Id");
          if (idAttrNode != null)
          {
            // The Id check is lowercased, so FolderDlg and ADMINFOLDERDLG both match.
            if (idAttrNode.Value.ToLower() == "folderdlg" || 
              idAttrNode.Value.ToLower() == "adminfolderdlg") 
            {
              XmlNode folderEditNode = null;
              try 
              {
                // The descendant search uses the wix prefix bound in WxsNsmgr. Any XPath exception
                // turns into null, and the control is then simply left unchanged.
                folderEditNode = productElem.ChildNodes[k].SelectSingleNode(
                  "descendant::wix:Control[@Id='FolderEdit']", wsxContent.WxsNsmgr);
              } 
              catch 
              {
                folderEditNode = null;
              }
              if (folderEditNode != null) 
              {
                // Adds Disabled="yes" to the folder edit control. Append replaces an existing
                // attribute of the same name, so running this twice leaves a single attribute.
                XmlAttribute disabledAttr = wsxContent.WxsDocument.CreateAttribute("Disabled");
                disabledAttr.Value = "yes";
                folderEditNode.Attributes.Append(disabledAttr);
              }

              XmlNode browseBtnNode = null;
              try 
              {
                // The browse button is found and disabled the same way as the folder edit box
                // above.
                browseBtnNode = productElem.ChildNodes[k].SelectSingleNode(
                  "descendant::wix:Control[@Id='BrowseButton']", wsxContent.WxsNsmgr);
              } 
              catch 
              {
                browseBtnNode = null;
              }
              if (browseBtnNode != null) 
              {
                XmlAttribute disabledAttr = wsxContent.WxsDocument.CreateAttribute("Disabled");
                disabledAttr.Value = "yes";
                browseBtnNode.Attributes.Append(disabledAttr);
              }
            }
          }
        }
      }
    }    //***ParseUI
    //*********************************************************************
    //
    // I n s e r t V s d B a s e P a r t ( .. . )
    //
    // Parameters:
    //
    // Description:  Inserts VSD-like base UI.                       
    //						   
    //*********************************************************************
    private void InsertVsdBasePart(XmlElement wsxProductElem, string language)
    {
      // A language code not listed in GetVsdBaseDialog gets the generic Base0 fragment. An empty
      // fragment leaves the document untouched.
      string strContent = GetVsdBaseDialog(language);
      if (!string.IsNullOrEmpty(strContent))
      {
        string xmlWsxContent = wsxContent.WxsDocument.OuterXml;
        // The fragment goes just before the first "</Product>" text, making it the last child of
        // Product at this point. Later insertions at the same marker follow it.
        int posProd = xmlWsxContent.IndexOf("</Product>");
        if (posProd >= 0)
        {
          xmlWsxContent = xmlWsxContent.Insert(posProd, strContent);
          wsxContent.WxsDocument.LoadXml(xmlWsxContent);
        }
      }
    }     //***InsertVsdBasePart
    //*********************************************************************
    //
    // I n s e r t V s d D i a l o g s ( .. . )
    //
    // Parameters:
    //
    // Description:  Converts and inserts VSD-like custom dialogs.                      
    //						   
    //*********************************************************************
    private void InsertVsdDialogs(XmlElement wsxProductElem, VSDialogs dialogs)
    {
      // The position of "</Product>" is taken once, and all parts built below are inserted there
      // in a single splice.
      string xmlWsxContent = wsxContent.WxsDocument.OuterXml;
      int posProd = xmlWsxContent.IndexOf("</Product>");
      // Without "</Product>" nothing at all is written, not even the custom actions or binaries.
      if (posProd < 0)
      {
        return;
      }
      string strContent = string.Empty;
      // Emits the collection's custom actions first, then its binaries, and only then the
      // dialog-related properties and content.
      strContent = strContent + dialogs.MsiCustomActions.ToXml();
      strContent = strContent + dialogs.MsiBinaries.ToXml();

      bool webTemplateDialog = false;
      foreach (VSDialog dialog in dialogs)
      {
        if (dialog.DialogName == "AdminWebFolderForm" ||
            dialog.DialogName == "WebFolderForm")
        {
          // The check looks for VsdAppPoolsCombo in the current document text. The second call,
          // for admin dialogs, therefore skips the properties if the first call already added
          // them.
          if (xmlWsxContent.IndexOf("VsdAppPoolsCombo") == -1)
          {
            webTemplateDialog = true;
            break;
          }
        }
      }

      if (webTemplateDialog)
      {
        strContent = strContent + 
          "    <Property Id=\"VsdAppPoolsCombo\" Value=\"TARGETAPPPOOL\" />" + 
           Environment.NewLine +
"    <Property Id=\"VsdSiteCombo\" Value=\"TARGETSITE\" />" + Environment.NewLine;
      }

      List<VSDialog> startList = dialogs.Start;
      List<VSDialog> progList = dialogs.Progress;
      List<VSDialog> endList = dialogs.End;
      // Links neighbouring Start dialogs. For [A, B, C] this writes A_NextArgs=B, B_PrevArgs=A,
      // B_NextArgs=C and C_PrevArgs=B; a single dialog gets no properties.
      for (int spCnt = 0; spCnt < startList.Count; spCnt++)
      {
        if (spCnt > 0)
        {
          strContent = strContent + "    <Property Id=\"" + startList[spCnt].DialogName + 
            "_PrevArgs\" Value=\"" + startList[spCnt - 1].DialogName + 
            "\" />" + Environment.NewLine;
        }
        if (spCnt + 1 < startList.Count)
        {
          strContent = strContent + "    <Property Id=\"" + startList[spCnt].DialogName + 
            "_NextArgs\" Value=\"" + startList[spCnt + 1].DialogName + 
            "\" />" + Environment.NewLine;
        }
      }
      // The last End dialog is left out of the linking. For [X, Y, Z] only X_NextArgs=Y and
      // Y_PrevArgs=X are written; one or two End dialogs give none.
      for (int spCnt = 0; spCnt < endList.Count - 1; spCnt++)
      {
        if (spCnt > 0)
        {
          strContent = strContent + "    <Property Id=\"" + endList[spCnt].DialogName + 
            "_PrevArgs\" Value=\"" + endList[spCnt - 1].DialogName + 
            "\" />" + Environment.NewLine;
        }
        if (spCnt + 1 < endList.Count - 1)
        {
          strContent = strContent + "    <Property Id=\"" + endList[spCnt].DialogName + 
            "_NextArgs\" Value=\"" + endList[spCnt + 1].DialogName + 
            "\" />" + Environment.NewLine;
        }
      }
      // Dialog markup is appended in Start, Progress, End order, and within each group in the
      // order the dialogs were collected.
      for (int spCnt = 0; spCnt < startList.Count; spCnt++)
      {
        strContent = strContent + startList[spCnt].VsdContent;
      }

      for (int spCnt = 0; spCnt < progList.Count; spCnt++)
      {
        strContent = strContent + progList[spCnt].VsdContent;
      }
      for (int spCnt = 0; spCnt < endList.Count; spCnt++)
      {
        strContent = strContent + endList[spCnt].VsdContent;
      }

      if (!string.IsNullOrEmpty(strContent))
      {
        xmlWsxContent = xmlWsxContent.Insert(posProd, strContent);
        wsxContent.WxsDocument.LoadXml(xmlWsxContent);
      }
    }     //***InsertVsdDialogs
    //*********************************************************************
    //
    // P a r s e U I G r o u p ( . .. ) 
    //
    // Parameters:
    //
    // Description:  Converts UI Group part.
    //						   
    //*********************************************************************
    private int ParseUIGroup(XmlElement node, string language, XmlElement wsxProductElem)
    {
      // Returns how many child nodes the group's first child holds; the caller adds this to its
      // dialog count.
      int result = 0;
      string parentGroupType = string.Empty;
      // Name selects the group type passed to each VSDialog. Any other value, or no Name, leaves
      // it empty.
      if (node.HasAttribute("Name"))
      {
        if (node.Attributes["Name"].Value == "#1900")
        {
          parentGroupType = "Start";
        }
        else if (node.Attributes["Name"].Value == "#1901")
        {
          parentGroupType = "Progress";
        }
        else if (node.Attributes["Name"].Value == "#1902")
        {
          parentGroupType = "End";
        }
      }
      string parentGroupSequence = string.Empty;
      // Sequence "1" sends the dialogs to InstallDialogs. Every other value, including a missing
      // attribute, sends them to AdminDialogs through the else branch below.
      if (node.HasAttribute("Sequence"))
      {
        if (node.Attributes["Sequence"].Value == "1")
        {
          parentGroupSequence = "Install";
        }
        else if (node.Attributes["Sequence"].Value == "2")
        {
          parentGroupSequence = "Administrative Install";
        }
      }
      string parentGroupAttribute = string.Empty;
      if (node.HasAttribute("Attributes"))
      {
        parentGroupAttribute = node.Attributes["Attributes"].Value;
      }

      if (node.HasChildNodes)
      {
        // Only the first child of the group is read; each of its children is handed to VSDialog as
        // one dialog.
        XmlElement childNode = node.ChildNodes[0] as XmlElement;
        if (childNode != null && childNode.HasChildNodes)
        {
          // Counts every child node, not just elements, and the loop passes each one to VSDialog.
          result = childNode.ChildNodes.Count;
          for (int i = 0; i < childNode.ChildNodes.Count; i++)
          {
            if (parentGroupSequence == "Install")
            {
              // Each VSDialog also gets the collection it is being added to.
              InstallDialogs.Add(new VSDialog(childNode.ChildNodes[i], 
                                              language, 
                                              parentGroupType, InstallDialogs));
            }
            else
            {
              AdminDialogs.Add(new VSDialog(childNode.ChildNodes[i], 
                                            language,
                                            parentGroupType, 
                                            AdminDialogs));
            }
          }
        }
      }

      return result;
    }     //***ParseUIGroup
    //*********************************************************************
    //
    // P a r s e U I S e c t i o n M o d u l e ( . . . ) 
    //
    // Parameters:
    //
    // Description:  Converts UI SectionModule part.
    //						   
    //*********************************************************************
    private void ParseUISectionModule(XmlElement node, string language, XmlElement wsxProductElem)
    {
      bool UseDynamicProperties = false;
      if (node.HasAttribute("UseDynamicProperties"))
      {
        UseDynamicProperties = TryConvertToBoolean(node.Attributes["UseDynamicProperties"].Value, 
                                                   UseDynamicProperties);
      }
      bool IsDependency = false;
      if (node.HasAttribute("IsDependency"))
      {
        IsDependency = TryConvertToBoolean(node.Attributes["IsDependency"].Value, 
                                           IsDependency);
      }
      string mergePath = string.Empty;
      // SourcePath picks which ResData fragment to add. An empty or missing path adds nothing.
      if (node.HasAttribute("SourcePath"))
      {
        mergePath = node.Attributes["SourcePath"].Value;
      }
      if (!string.IsNullOrEmpty(mergePath))
      {
        // Matched as a case-insensitive substring of the path. Any path containing
        // "vsdbasicdialogs.wim" takes this branch before the user-interface check is tried.
        if (mergePath.ToLower().Contains("vsdbasicdialogs.wim"))
        {
          string strContent = GetVsdBasicDialog(language);
          if (!string.IsNullOrEmpty(strContent))
          {
            // The Resources folder under WiXProjectDirectory is created on demand. The image files
            // are written there and referenced by relative path.
            if (!Directory.Exists(Path.Combine(WiXProjectDirectory, "Resources")))
              Directory.CreateDirectory(Path.Combine(WiXProjectDirectory, "Resources"));
            string outputPath = Path.Combine(WiXProjectDirectory, "Resources");
            //***Create icon files
            using (FileStream fs = 
                   new FileStream(Path.Combine(WiXProjectDirectory, 
                                               "Resources\\"+"WiXUpFolderBtn.ico"), 
                                  FileMode.Create, 
                                  FileAccess.Write)) 
            {
              ResData.WiXUpFolderBtn.Save(fs);
              fs.Close();
            }
            using (FileStream fs = 
                        new FileStream(Path.Combine(WiXProjectDirectory, 
                                                    "Resources\\" + "WiXNewFolderBtn.ico"),
                                                    FileMode.Create, 
                                                    FileAccess.Write)) 
            {
              ResData.WiXNewFolderBtn.Save(fs);
              fs.Close();
            }
            // Every "{0}" and "{1}" in the fragment is replaced with the relative icon paths
            // written just above.
            strContent = strContent.Replace("{0}", "Resources\\" + "WiXNewFolderBtn.ico");
            strContent = strContent.Replace("{1}", "Resources\\" + "WiXUpFolderBtn.ico");

            string xmlWsxContent = wsxContent.WxsDocument.OuterXml;
            int posProd = xmlWsxContent.IndexOf("</Product>");
            if (posProd >= 0)
            {
              xmlWsxContent = xmlWsxContent.Insert(posProd, strContent);
              wsxContent.WxsDocument.LoadXml(xmlWsxContent);
            }
          }
        }
        else if (mergePath.ToLower().Contains("vsduserinterface.wim"))
        {
          string strContent = GetVsdUserInterface(language);
          if (!string.IsNullOrEmpty(strContent))
          {
            if (!Directory.Exists(Path.Combine(WiXProjectDirectory, "Resources")))
              Directory.CreateDirectory(Path.Combine(WiXProjectDirectory, "Resources"));

            // Saves the banner bitmap under Resources. "{0}" in the user-interface fragment is
            // then replaced with its relative path.
            ResData.WiXDefBannerBitmap.Save(Path.Combine(WiXProjectDirectory,
                                            "Resources\\" + "WiXDefBannerBitmap.bmp"));
            strContent = strContent.Replace("{0}", "Resources\\" + "WiXDefBannerBitmap.bmp");

            // Like the other fragments, this is spliced before the first "</Product>" and the
            // document is reloaded.
            string xmlWsxContent = wsxContent.WxsDocument.OuterXml;
            int posProd = xmlWsxContent.IndexOf("</Product>");
            if (posProd >= 0)
            {
              xmlWsxContent = xmlWsxContent.Insert(posProd, strContent);
              wsxContent.WxsDocument.LoadXml(xmlWsxContent);
            }
          }
        }
      }
    }     //***ParseUISectionModule
    //*********************************************************************
    //
    // G e t V s d B a s e D i a l o g ( . . . ) 
    //
    // Parameters:
    //
    // Description:  Returns appropriate VSD-like base dialog XML code.
    //						   
    //*********************************************************************
    private string GetVsdBaseDialog(string language)
    {
      // The match is an exact string match, so a code with extra spaces or leading zeros falls to
      // the default Base0. The same fourteen codes are handled by the two lookups below.
      switch (language)
      {
        case "1028":
          return ResData.Base1028;
        case "1029":
          return ResData.Base1029;
        case "1031":
          return ResData.Base1031;
        case "1033":
          return ResData.Base1033;
        case "1036":
          return ResData.Base1036;
        case "1040":
          return ResData.Base1040;
        case "1041":
          return ResData.Base1041;
        case "1042":
          return ResData.Base1042;
        case "1045":
          return ResData.Base1045;
        case "1046":
          return ResData.Base1046;
        case "1049":
          return ResData.Base1049;
        case "1055":
          return ResData.Base1055;
        case "2052":
          return ResData.Base2052;
        case "3082":
          return ResData.Base3082;
        default:
          return ResData.Base0;
      }
    }     //***GetVsdBaseDialog
    //*********************************************************************
    //
    // G e t V s d B a s i c D i a l o g ( . . . ) 
    //
    // Parameters:
    //
    // Description:  Returns appropriate VSD-like basic dialogs XML code.
    //						   
    //*********************************************************************
    private string GetVsdBasicDialog(string language)
    {
      // Same language table as GetVsdBaseDialog, for the basic-dialogs fragment; unlisted codes
      // get BasicDialogs0.
      switch (language)
      {
        case "1028":
          return ResData.BasicDialogs1028;
        case "1029":
          return ResData.BasicDialogs1029;
        case "1031":
          return ResData.BasicDialogs1031;
        case "1033":
          return ResData.BasicDialogs1033;
        case "1036":
          return ResData.BasicDialogs1036;
        case "1040":
          return ResData.BasicDialogs1040;
        case "1041":
          return ResData.BasicDialogs1041;
        case "1042":
          return ResData.BasicDialogs1042;
        case "1045":
          return ResData.BasicDialogs1045;
        case "1046":
          return ResData.BasicDialogs1046;
        case "1049":
          return ResData.BasicDialogs1049;
        case "1055":
          return ResData.BasicDialogs1055;
        case "2052":
          return ResData.BasicDialogs2052;
        case "3082":
          return ResData.BasicDialogs3082;
        default:
          return ResData.BasicDialogs0;
      }
    }      //***GetVsdBasicDialog
    //*********************************************************************
    //
    // G e t V s d U s e r I n t e r f a c e ( . . . ) 
    //
    // Parameters:
    //
    // Description:  Returns appropriate VSD-like user interface XML code.
    //						   
    //*********************************************************************
    private string GetVsdUserInterface(string language)
    {
      // Same language table again, for the user-interface fragment; unlisted codes get
      // UserInterface0.
      switch (language)
      {
        case "1028":
          return ResData.UserInterface1028;
        case "1029":
          return ResData.UserInterface1029;
        case "1031":
          return ResData.UserInterface1031;
        case "1033":
          return ResData.UserInterface1033;
        case "1036":
          return ResData.UserInterface1036;
        case "1040":
          return ResData.UserInterface1040;
        case "1041":
          return ResData.UserInterface1041;
        case "1042":
          return ResData.UserInterface1042;
        case "1045":
          return ResData.UserInterface1045;
        case "1046":
          return ResData.UserInterface1046;
        case "1049":
          return ResData.UserInterface1049;
        case "1055":
          return ResData.UserInterface1055;
        case "2052":
          return ResData.UserInterface2052;
        case "3082":
          return ResData.UserInterface3082;
        default:
          return ResData.UserInterface0;
      }
    }   //***GetVsdUserInterface
    //*********************************************************************
    //
    // private bool TryConvertToBoolean( string, bool).
    //						   
    //*********************************************************************
    private bool TryConvertToBoolean(string value, bool defaultValue)
    {
      try
      {
        // Accepts "True" or "False" in any letter case. Convert.ToBoolean returns false for a null
        // string rather than defaultValue.
        return System.Convert.ToBoolean(value);
      }
      catch
      {
        // Any parse failure, for example "yes" or "1", returns defaultValue.
        return defaultValue;
      }
    }  //***private bool TryConvertToBoolean
    //*********************************************************************
    //
    // private int TryConvertToInt(string, int).
    //						   
    //*********************************************************************
    private int TryConvertToInt(string value, int defaultValue)
    {
      try
      {
        // Convert.ToInt32 returns 0 for a null string rather than defaultValue.
        return System.Convert.ToInt32(value);
      }
      catch
      {
        // Malformed text such as "12a", or an out-of-range value such as "2147483648", returns
        // defaultValue.
        return defaultValue;
      }
    }  //***private int TryConvertToInt
    #endregion
    #region Inner classes
    /// <summary>
    /// Holds the settings of one build configuration as public fields with empty or false defaults.
    /// It holds no resources; Dispose only sets a flag.
    /// </summary>
    private class ConfigProperties : IDisposable
    {
      private bool disposed;
      public string Name = string.Empty;
      public string DisplayName = string.Empty;
      public string OutputFilename = string.Empty;
      public string PackageFilesAs = string.Empty;
      public string PackageFileSize = string.Empty;
      public string CabType = string.Empty;
      public string Compression = string.Empty;
      public bool IsDebugOnly = false;
      public bool IsReleaseOnly = false;
      public bool SignOutput = false;
      public string CertificateFile = string.Empty;
      public string PrivateKeyFile = string.Empty;
      public string TimeStampServer = string.Empty;
      public bool BootstrapperEnabled = false;
      public bool BootstrapperPromptEnabled = false;
      /// <summary>
      /// Left null until a caller assigns a list.
      /// </summary>
      public SortedList Prerequisites;
      public string InstallerBootstrapper = string.Empty;
      public string BootstrapperPrerequisitesLocation = string.Empty;
      public string BootstrapperUrl = string.Empty;
      public string BootstrapperComponentsUrl = string.Empty;

      public ConfigProperties()
      {
      }
      /// <summary>
      /// The finalizer calls Dispose, which calls GC.SuppressFinalize.
      /// </summary>
      ~ConfigProperties()
      {
        Dispose();
      }

      /// <summary>
      /// Safe to call more than once: the flag is set the first time, and later calls only suppress
      /// finalization again.
      /// </summary>
      public void Dispose()
      {
        if (!disposed)
        {
          disposed = true;
        }
        GC.SuppressFinalize(this);
      }
    }

    private partial class FileProperties : IDisposable
    {
      /// <summary>
      /// Holds one file or project output entry as public fields. String fields start empty, and
      /// most flags start false.
      /// </summary>
      private bool disposed;
      public string Id = string.Empty;
      public string SharedFileId = string.Empty;
      public string FileType = string.Empty;
      public bool IsInUserProfile = false;
      public bool AssemblyIsInGAC = false;
      public string AssemblyRegister = string.Empty;
      public string AssemblyDisplayName = string.Empty;
      public string SourcePath = string.Empty;
      public string ProjectOutputGroupRegister = string.Empty;
      /// <summary>
      /// Points to another FileProperties entry; null by default.
      /// </summary>
      public FileProperties Owner = null;
      public bool Transitive = false;
      public string TargetName = string.Empty;
      public string Tag = string.Empty;
      public string Folder = string.Empty;
      public string FolderProperty = string.Empty;
      public string Condition = string.Empty;
      /// <summary>
      /// Vital and ShowKeyOutput are the only flags that start true.
      /// </summary>
      public bool Vital = true;
      public string PackageAs = string.Empty;
      public bool ReadOnly = false;
      public bool Hidden = false;
      public bool System = false;
      public bool Permanent = false;
      public bool SharedLegacy = false;
      public string Register = string.Empty;
      public string IsolateTo = string.Empty;
      public bool Exclude = false;
      public string ExcludeFilters = string.Empty;
      public bool IsDependency = false;
      public WiXProjectOutputGroups ProjectOutputGroupValue;
      public string ProjectOutputConfiguration = string.Empty;
      public string ProjectOutputGroupCanonicalName = string.Empty;
      public string ProjectOutputGuid = string.Empty;
      public string ProjectOutputPath = string.Empty;
      public string ProjectReferenceName = string.Empty;
      public string ProjectVariableName = string.Empty;
      public string ProjectReferenceTag = string.Empty;
      public string ProjectOutputNameOriginal = string.Empty;
      public string ProjectOutputTargetDir = string.Empty;
      public string ProjectOutputTargetFile = string.Empty;
      /// <summary>
      /// Dependencies, FileTypes, IconResIds and IconResources stay null until a caller assigns
      /// them, so readers need a null check.
      /// </summary>
      public List<FileProperties> Dependencies = null;
      public List<FileTypeProperties> FileTypes = null;
      public IconExtractor IconResources = null;
      public List<int> IconResIds = null;
      public XmlElement BinaryElement = null;
      public bool ShowKeyOutput = true;
      public FileProperties()
      {
      }
      /// <summary>
      /// The finalizer runs Dispose for this class.
      /// </summary>
      ~FileProperties()
      {
        Dispose();
      }
    }
    #endregion
  }  //***internal class VDProjToWiXConverter:IDisposable
}
