/*
 * Builds the markup for one dialog of a setup project by loading a template text and filling its
 * placeholders from the dialog node's settings. The constructor reads the node's attributes first,
 * then loads the template into _vsdContent, then collects the child properties. It then walks the
 * properties once and sends each recognised name to a Handle method that edits _vsdContent in
 * place. Some handlers also look up files in the converter's fileList and add shared entries on
 * the owner, either binaries in MsiBinaries or custom actions in MsiCustomActions. Settings that
 * come in property-and-value pairs are held back until both halves have been seen, so their order
 * in the node does not matter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.ComponentModel.Design;
using System.Drawing;

namespace ObroVik.Installer.VDProjToWiX
{
  internal partial class VDProjToWiXConverter
  {
    internal partial class VSDialog
    {
      /// <summary>
      /// Template text for this dialog. It is empty until the constructor loads it, and every
      /// Handle method rewrites it through ref calls, so its final text depends on which properties
      /// the node carried.
      /// </summary>
      private string _vsdContent = string.Empty;
      /// <summary>
      /// Child properties of the dialog node; the constructor reads this list only after
      /// LoadVSDialogProps has run for every child node.
      /// </summary>
      private List<VSDialogProperty> _properties = new List<VSDialogProperty>();
      /// <summary>
      /// Set from the constructor's groupName argument.
      /// </summary>
      private string _groupName = string.Empty;

      // Primary constructor. 
      internal VSDialog(XmlNode node, string language, string groupName, VSDialogs owner)
      {
        // The order of the stages matters. Attributes are read first, so Type, SourcePath and the
        // other values are already set when LoadVsdContent runs. The template must then be loaded
        // before the property loop, because every handler edits _vsdContent.
        _owner = owner;
        _groupName = groupName;
        // Attribute names are compared in lower case, so "Sequence" and "SEQUENCE" both match.
        for (int i = 0; i < node.Attributes.Count; i++)
        {
          XmlAttribute attr = node.Attributes[i];
          if (attr.Name.ToLower() == "type")
          {
            this.Type = attr.Value;
          }
          else if (attr.Name.ToLower() == "sequence")
          {
            // Convert.ToInt32 throws FormatException for text that is not a whole number, which
            // stops the constructor.
            this.Sequence = System.Convert.ToInt32(attr.Value);
          }
          else if (attr.Name.ToLower() == "displayname")
          {
            this.DisplayName = attr.Value;
          }
          else if (attr.Name.ToLower() == "usedynamicproperties")
          {
            // Convert.ToBoolean accepts "True" or "False" in any letter case and throws
            // FormatException on anything else, for example "1".
            this.UseDynamicProperties = System.Convert.ToBoolean(attr.Value);
          }
          else if (attr.Name.ToLower() == "isdependency")
          {
            this.IsDependency = System.Convert.ToBoolean(attr.Value);
          }
          else if (attr.Name.ToLower() == "sourcepath")
          {
            SourcePath = attr.Value;
            // Only the part after the last backslash is kept, so "a\\b\\c.wid" becomes "c.wid"; a
            // value with no backslash is kept as it is.
            if (SourcePath.Contains("\\"))
            {
              SourcePath = SourcePath.Substring(SourcePath.LastIndexOf("\\") + 1);
            }
          }
          else
          {
            // An unrecognised attribute is only written to the trace output and otherwise ignored.
            Trace.WriteLine("*** Dialog attribute: " + attr.Name);
          }
        }

        // The same language value is also passed to each LoadVSDialogProps call below.
        _vsdContent = LoadVsdContent(language);

        // A node without children leaves _properties empty, so the loop below does nothing and no
        // placeholder is touched.
        if (node.HasChildNodes)
        {
          for (int i = 0; i < node.ChildNodes.Count; i++)
          {
            LoadVSDialogProps(node.ChildNodes[i], language);
          }
        }

        // Each of these holds one half of a pair until the other half turns up, whether earlier or
        // later in the list. If a pair's second half never appears, its handler is never called.
        VSDialogProperty registerExeArgsProp = null;
        VSDialogProperty registerExeBinProp = null;

        VSDialogProperty checkbox1Prop = null;
        VSDialogProperty checkbox2Prop = null;
        VSDialogProperty checkbox3Prop = null;
        VSDialogProperty checkbox4Prop = null;
        VSDialogProperty checkbox1Value = null;
        VSDialogProperty checkbox2Value = null;
        VSDialogProperty checkbox3Value = null;
        VSDialogProperty checkbox4Value = null;

        VSDialogProperty edit1Prop = null;
        VSDialogProperty edit2Prop = null;
        VSDialogProperty edit3Prop = null;
        VSDialogProperty edit4Prop = null;
        VSDialogProperty edit1Value = null;
        VSDialogProperty edit2Value = null;
        VSDialogProperty edit3Value = null;
        VSDialogProperty edit4Value = null;

        // Each property is tested against every name in turn rather than through else-if, so
        // handlers run in the order the properties appear in the node.
        for (int j = 0; j < _properties.Count; j++)
        {
          if (_properties[j].Name.ToLower() == "bannerbitmap")
          {
            HandleBannerBitmapProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "copyrightwarning")
          {
            HandleCopyrightWarningTextProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "welcome")
          {
            HandleWelcomeTextProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "showprogress")
          {
            HandleShowProgressBarProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "updatetext")
          {
            HandleUpdateTextProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "installallusersvisible")
          {
            HandleInstallAllUsersVisibleProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "installallusersvisible")
          {
            HandleInstallAllUsersVisibleProperty(_properties[j]);
          }

          // The licence text and the readme text share one handler and therefore the same
          // {SourceLicenseReadmeFilePlaceholder}.
          if (_properties[j].Name.ToLower() == "eulatext" || _properties[j].Name.ToLower() == "readmetext")
          {
            HandleLicenseReadmeProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "sunken")
          {
            HandleSunkenControlProperty(_properties[j]);
          }

          // A splash bitmap goes through the banner bitmap handler and so fills the same
          // {BannerBitmapPlaceholder}.
          if (_properties[j].Name.ToLower() == "splashbitmap")
          {
            HandleBannerBitmapProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "registerexeargs")
          {
            registerExeArgsProp = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "registerexebin")
          {
            registerExeBinProp = _properties[j];
          }

          // This check runs on every pass, so the pair is handled in the iteration where its
          // second half arrives. Clearing both halves afterwards means a later complete pair is
          // handled on its own instead of being matched with a stale half.
          if (registerExeArgsProp != null && registerExeBinProp != null)
          {
            HandleRegisterBinandArgsProperties(registerExeBinProp, registerExeArgsProp);

            registerExeBinProp = null;
            registerExeArgsProp = null;
          }

          // The serial template value goes straight into the PID template placeholder.
          if (_properties[j].Name.ToLower() == "serial")
          {
            HandleSerialTemplateProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "showorg")
          {
            HandleShowOrganizationProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "showserial")
          {
            HandleShowSerialProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "bannertext")
          {
            HandleBannerTextProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "bodytext")
          {
            HandleBodyTextProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "button1label")
          {
            HandleButtonLabelProperty(_properties[j], "1");
          }

          if (_properties[j].Name.ToLower() == "button2label")
          {
            HandleButtonLabelProperty(_properties[j], "2");
          }

          if (_properties[j].Name.ToLower() == "button3label")
          {
            HandleButtonLabelProperty(_properties[j], "3");
          }

          if (_properties[j].Name.ToLower() == "button4label")
          {
            HandleButtonLabelProperty(_properties[j], "4");
          }

          if (_properties[j].Name.ToLower() == "button1value")
          {
            HandleButtonValueProperty(_properties[j], "1");
          }

          if (_properties[j].Name.ToLower() == "button2value")
          {
            HandleButtonValueProperty(_properties[j], "2");
          }

          if (_properties[j].Name.ToLower() == "button3value")
          {
            HandleButtonValueProperty(_properties[j], "3");
          }

          if (_properties[j].Name.ToLower() == "button4value")
          {
            HandleButtonValueProperty(_properties[j], "4");
          }

          if (_properties[j].Name.ToLower() == "buttonproperty")
          {
            HandleButtonIDProperty(_properties[j]);
          }

          if (_properties[j].Name.ToLower() == "defaultvalue")
          {
            HandleDefaultValueProperty(_properties[j]);
          }

          // Dialog custom checkboxes properties as strings.
          if (_properties[j].Name.ToLower() == "checkbox1label")
          {
            HandleCheckboxLabelProperty(_properties[j], "1");
          }

          if (_properties[j].Name.ToLower() == "checkbox2label")
          {
            HandleCheckboxLabelProperty(_properties[j], "2");
          }

          if (_properties[j].Name.ToLower() == "checkbox3label")
          {
            HandleCheckboxLabelProperty(_properties[j], "3");
          }

          if (_properties[j].Name.ToLower() == "checkbox4label")
          {
            HandleCheckboxLabelProperty(_properties[j], "4");
          }

          if (_properties[j].Name.ToLower() == "checkbox1property")
          {
            checkbox1Prop = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "checkbox2property")
          {
            checkbox2Prop = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "checkbox3property")
          {
            checkbox3Prop = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "checkbox4property")
          {
            checkbox4Prop = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "checkbox1value")
          {
            checkbox1Value = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "checkbox2value")
          {
            checkbox2Value = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "checkbox3value")
          {
            checkbox3Value = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "checkbox4value")
          {
            checkbox4Value = _properties[j];
          }

          // Same buffering as for the register properties, with one pair per checkbox index. For
          // example, CheckBox2Property at position 5 and CheckBox2Value at position 9 are handled
          // together at position 9.
          if (checkbox1Prop != null && checkbox1Value != null)
          {
            HandleCheckboxPropertyAndValueProperties(checkbox1Prop, checkbox1Value, "1");

            checkbox1Prop = null;
            checkbox1Value = null;
          }

          if (checkbox2Prop != null && checkbox2Value != null)
          {
            HandleCheckboxPropertyAndValueProperties(checkbox2Prop, checkbox2Value, "2");

            checkbox2Prop = null;
            checkbox2Value = null;
          }

          if (checkbox3Prop != null && checkbox3Value != null)
          {
            HandleCheckboxPropertyAndValueProperties(checkbox3Prop, checkbox3Value, "3");

            checkbox3Prop = null;
            checkbox3Value = null;
          }

          if (checkbox4Prop != null && checkbox4Value != null)
          {
            HandleCheckboxPropertyAndValueProperties(checkbox4Prop, checkbox4Value, "4");

            checkbox4Prop = null;
            checkbox4Value = null;
          }

          if (_properties[j].Name.ToLower() == "checkbox1visible")
          {
            HandleCheckboxVisibleProperty(_properties[j], "1");
          }

          if (_properties[j].Name.ToLower() == "checkbox2visible")
          {
            HandleCheckboxVisibleProperty(_properties[j], "2");
          }

          if (_properties[j].Name.ToLower() == "checkbox3visible")
          {
            HandleCheckboxVisibleProperty(_properties[j], "3");
          }

          if (_properties[j].Name.ToLower() == "checkbox4visible")
          {
            HandleCheckboxVisibleProperty(_properties[j], "4");
          }
          

          // Dialog custom edit text properties as strings.
          if (_properties[j].Name.ToLower() == "edit1label")
          {
            HandleEditLabelProperty(_properties[j], "1");
          }

          if (_properties[j].Name.ToLower() == "edit2label")
          {
            HandleEditLabelProperty(_properties[j], "2");
          }

          if (_properties[j].Name.ToLower() == "edit3label")
          {
            HandleEditLabelProperty(_properties[j], "3");
          }

          if (_properties[j].Name.ToLower() == "edit4label")
          {
            HandleEditLabelProperty(_properties[j], "4");
          }

          if (_properties[j].Name.ToLower() == "edit1property")
          {
            edit1Prop = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "edit2property")
          {
            edit2Prop = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "edit3property")
          {
            edit3Prop = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "edit4property")
          {
            edit4Prop = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "edit1value")
          {
            edit1Value = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "edit2value")
          {
            edit2Value = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "edit3value")
          {
            edit3Value = _properties[j];
          }

          if (_properties[j].Name.ToLower() == "edit4value")
          {
            edit4Value = _properties[j];
          }

          // Edit boxes use the same buffering as the checkboxes, with a separate pair for each of
          // the indexes 1 to 4.
          if (edit1Prop != null && edit1Value != null)
          {
            HandleEditPropertyAndValueProperties(edit1Prop, edit1Value, "1");

            edit1Prop = null;
            edit1Value = null;
          }

          if (edit2Prop != null && edit2Value != null)
          {
            HandleEditPropertyAndValueProperties(edit2Prop, edit2Value, "2");

            edit2Prop = null;
            edit2Value = null;
          }

          if (edit3Prop != null && edit3Value != null)
          {
            HandleEditPropertyAndValueProperties(edit3Prop, edit3Value, "3");

            edit3Prop = null;
            edit3Value = null;
          }

          if (edit4Prop != null && edit4Value != null)
          {
            HandleEditPropertyAndValueProperties(edit4Prop, edit4Value, "4");

            edit4Prop = null;
            edit4Value = null;
          }

          if (_properties[j].Name.ToLower() == "edit1visible")
          {
            HandleEditVisibleProperty(_properties[j], "1");
          }

          if (_properties[j].Name.ToLower() == "edit2visible")
          {
            HandleEditVisibleProperty(_properties[j], "2");
          }

          if (_properties[j].Name.ToLower() == "edit3visible")
          {
            HandleEditVisibleProperty(_properties[j], "3");
          }

          if (_properties[j].Name.ToLower() == "edit4visible")
          {
            HandleEditVisibleProperty(_properties[j], "4");
          }
        }
      }
  
      /// <summary>
      /// Setting "0" turns the bitmap control into a text control and drops the placeholder, and
      /// "1" fills in the text "DefBannerBitmap". Setting "2" points the control at a Binary built
      /// from the file named in Value. An empty Setting or any other value leaves the template
      /// unchanged.
      /// </summary>
      private void HandleBannerBitmapProperty(VSDialogProperty vsDialogProperty)
      {
        string sSetting = vsDialogProperty.FindPropValue("Setting");

        if (!string.IsNullOrEmpty(sSetting))
        {
          if (sSetting == "0")
          {
            // Each edit is issued in a double-quoted and a single-quoted form so that attributes
            // written with either quote are matched.
            ReplaceSubstring(ref _vsdContent, "Type=\"Bitmap\"", "Type=\"Text\" ");
            ReplaceSubstring(ref _vsdContent, "Type='Bitmap'", "Type='Text' ");

            RemoveSubstring(ref _vsdContent, "{BannerBitmapPlaceholder}");
          }
          else if (sSetting == "1")
          {
            // Both calls search for the same placeholder, so the single-quoted text only goes in
            // if a placeholder is still present after the first call.
            ReplaceSubstring(ref _vsdContent, "{BannerBitmapPlaceholder}", "Text = \"DefBannerBitmap\" ");
            ReplaceSubstring(ref _vsdContent, "{BannerBitmapPlaceholder}", "Text = 'DefBannerBitmap' ");
          }
          else if (sSetting == "2")
          {
            string filePath = vsDialogProperty.FindPropValue("Value");

            // Setting "2" with no file path falls back to the same edits as setting "0".
            if (string.IsNullOrEmpty(filePath))
            {
              ReplaceSubstring(ref _vsdContent, "Type=\"Bitmap\"", "Type=\"Text\" ");
              ReplaceSubstring(ref _vsdContent, "Type='Bitmap'", "Type='Text' ");

              RemoveSubstring(ref _vsdContent, "{BannerBitmapPlaceholder}");
            }
            else
            {
              FileProperties filePropFromList = null;
              // If the path is not in the converter's file list, nothing is replaced and the
              // placeholder stays in the template.
              if (_owner.Converter.fileList.TryGetValue(filePath, out filePropFromList))
              {
                // Binaries are shared by source path, so two dialogs that use the same bitmap file
                // get one Binary entry with one Id.
                MsiBinary msiBinaryFromList = this._owner.MsiBinaries.FindBySourcePath(filePropFromList.SourcePath);
                if (msiBinaryFromList == null)
                {
                  // Format "N" gives 32 hex digits with no hyphens, so the Id is 33 characters: a
                  // leading underscore followed by letters and digits.
                  string idGuid = "_" + Guid.NewGuid().ToString("N");
                  // Binary element Id when created must start with "_" otherwise Darice/WiX throws a IL3012 error on Binary validation
                  // example: IL3012:ERROR:BinaryFile/@Id 'BANNER1.BIN' has a value that is not a valid identifier.  A valid identifier
                  // must be non-empty and composed of letters, digits, underscores (_), and/or periods (.).  Moreover, the value must
                  // start with a letter or underscore (_).
                  msiBinaryFromList = new MsiBinary(idGuid, filePropFromList.SourcePath);
                  this._owner.MsiBinaries.Add(msiBinaryFromList);
                }

                // The binary records each dialog that refers to it, whether the binary was just
                // created or found in the list.
                msiBinaryFromList.usedIn.Add(this);

                ReplaceSubstring(ref _vsdContent, "{BannerBitmapPlaceholder}", "Text=\"" + msiBinaryFromList.Id + "\" ");
                ReplaceSubstring(ref _vsdContent, "{BannerBitmapPlaceholder}", "Text='" + msiBinaryFromList.Id + "' ");
              }
            }
          }
        }
      }

      /// <summary>
      /// When Value equals DefaultValue, only the two markers are removed, and this method leaves
      /// the text between them untouched. Any other value is passed, together with both markers, to
      /// the four-argument ReplaceSubstring.
      /// </summary>
      private void HandleCopyrightWarningTextProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");
        string defValProp = vsDialogProperty.FindPropValue("DefaultValue");

        // String == compares content ordinally, so a value that differs from the default only in
        // letter case counts as a custom value.
        if (valProp == defValProp)
        {
          RemoveSubstring(ref _vsdContent, "{CWT_START}");
          RemoveSubstring(ref _vsdContent, "{CWT_END}");
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, "{CWT_START}", "{CWT_END}", valProp);
        }
      }

      private void HandleWelcomeTextProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");
        string defValProp = vsDialogProperty.FindPropValue("DefaultValue");

        if (valProp == defValProp)
        {
          RemoveSubstring(ref _vsdContent, "{WT_START}");
          RemoveSubstring(ref _vsdContent, "{WT_END}");
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, "{WT_START}", "{WT_END}", valProp);
        }
      }

      /// <summary>
      /// Value "1" removes the placeholder, so the control gets no Hidden attribute. Any other
      /// non-empty value, such as "0", inserts Hidden yes. An empty or missing value leaves the
      /// placeholder in place.
      /// </summary>
      private void HandleShowProgressBarProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        if (!string.IsNullOrEmpty(valProp))
        {
          if (valProp == "1")
          {
            RemoveSubstring(ref _vsdContent, "{ShowProgress}");
          }
          else
          {
            ReplaceSubstring(ref _vsdContent, "{ShowProgress}", "Hidden=\"yes\" ");
            ReplaceSubstring(ref _vsdContent, "{ShowProgress}", "Hidden='yes' ");
          }
        }
      }

      /// <summary>
      /// Uses the same marker scheme, with {UT_START} and {UT_END}.
      /// </summary>
      private void HandleUpdateTextProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");
        string defValProp = vsDialogProperty.FindPropValue("DefaultValue");

        if (valProp == defValProp)
        {
          RemoveSubstring(ref _vsdContent, "{UT_START}");
          RemoveSubstring(ref _vsdContent, "{UT_END}");
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, "{UT_START}", "{UT_END}", valProp);
        }
      }

      /// <summary>
      /// Only "0" maps to "0"; any other non-empty value, for example "2", becomes "1".
      /// </summary>
      private void HandleInstallAllUsersVisibleProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        if (!string.IsNullOrEmpty(valProp))
        {
          if (valProp == "0")
          {
            ReplaceSubstring(ref _vsdContent, "{FolderFormAllUsersVisiblePlaceholder}", "0");
          }
          else
          {
            ReplaceSubstring(ref _vsdContent, "{FolderFormAllUsersVisiblePlaceholder}", "1");
          }
        }
      }

      /// <summary>
      /// Setting "0" drops the SourceFile placeholder, and "2" fills it with the source path of the
      /// file named in Value. Any other setting, including "1", leaves the template as it is.
      /// </summary>
      private void HandleLicenseReadmeProperty(VSDialogProperty vsDialogProperty)
      {
        string sSetting = vsDialogProperty.FindPropValue("Setting");

        if (!string.IsNullOrEmpty(sSetting))
        {
          if (sSetting == "0")
          {
            RemoveSubstring(ref _vsdContent, "{SourceLicenseReadmeFilePlaceholder}");
          }
          else if (sSetting == "2")
          {
            string filePath = vsDialogProperty.FindPropValue("Value");
            FileProperties filePropFromList = null;
            // A path that is not in the file list leaves the placeholder unreplaced.
            if (_owner.Converter.fileList.TryGetValue(filePath, out filePropFromList))
            {
              ReplaceSubstring(ref _vsdContent, "{SourceLicenseReadmeFilePlaceholder}", "SourceFile=\"" + filePropFromList.SourcePath + "\" ");
              ReplaceSubstring(ref _vsdContent, "{SourceLicenseReadmeFilePlaceholder}", "SourceFile='" + filePropFromList.SourcePath + "' ");
            }
          }
        }
      }

      /// <summary>
      /// "0" writes Sunken no, and every other non-empty value writes Sunken yes.
      /// </summary>
      private void HandleSunkenControlProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        if (!string.IsNullOrEmpty(valProp))
        {
          if (valProp == "0")
          {
            ReplaceSubstring(ref _vsdContent, "{SunkenControlPlaceholder}", "Sunken=\"no\" ");
            ReplaceSubstring(ref _vsdContent, "{SunkenControlPlaceholder}", "Sunken='no' ");
          }
          else
          {
            ReplaceSubstring(ref _vsdContent, "{SunkenControlPlaceholder}", "Sunken=\"yes\" ");
            ReplaceSubstring(ref _vsdContent, "{SunkenControlPlaceholder}", "Sunken='yes' ");
          }
        }
      }

      /// <summary>
      /// Setting "0" adds a custom action with an empty source and removes {BinaryIDPlaceholder}.
      /// Setting "2" adds the same action using the Id of a Binary made from the file named in
      /// Value, and writes that Id into the placeholder. The args Value is the action's fourth
      /// argument in both branches, and the action name is always "RegisterUserExeForm_Action".
      /// </summary>
      private void HandleRegisterBinandArgsProperties(VSDialogProperty exe, VSDialogProperty args)
      {
        // Get args property to start the changes there.
        string argsProp = args.FindPropValue("Value");

        // Get exe property to start the add the custom action there if necessary.
        string sSettingExe = exe.FindPropValue("Setting");

        if (!string.IsNullOrEmpty(sSettingExe))
        {
          if (sSettingExe == "0")
          {
            // If installer specification is for binary on the target machine we just 
            // add the custom action directly.
            this._owner.MsiCustomActions.Add(new MsiCustomAction(
                            MsiCustomType.Binary,
                            "RegisterUserExeForm_Action",
                            "",
                            argsProp,
                            "ignore"));

            // With no binary to refer to, the binary Id placeholder is simply dropped.
            RemoveSubstring(ref _vsdContent, "{BinaryIDPlaceholder}");

          }
          else if (sSettingExe == "2")
          {
            string filePath = exe.FindPropValue("Value");

            FileProperties filePropFromList = null;
            // Without a file list entry, neither the binary nor the action is added and the
            // placeholder stays.
            if (this._owner.Converter.fileList.TryGetValue(filePath, out filePropFromList))
            {
              // The binary is reused by source path, as in the banner bitmap handler, so one file
              // gives one Binary Id.
              MsiBinary binaryFromList = this._owner.MsiBinaries.FindBySourcePath(filePropFromList.SourcePath);
              if (binaryFromList == null)
              {
                string idGuid = "_" + Guid.NewGuid().ToString("N");
                // Binary element Id when created must start with "_" otherwise Darice/WiX throws a IL3012 error on Binary validation
                // example: IL3012:ERROR:BinaryFile/@Id 'USEREXE.BIN' has a value that is not a valid identifier.  A valid identifier
                // must be non-empty and composed of letters, digits, underscores (_), and/or periods (.).  Moreover, the value must
                // start with a letter or underscore (_).
                binaryFromList = new MsiBinary(idGuid, filePropFromList.SourcePath);
                this._owner.MsiBinaries.Add(binaryFromList);
              }
              binaryFromList.usedIn.Add(this);

              this._owner.MsiCustomActions.Add(new MsiCustomAction(
                                            MsiCustomType.Binary,
                                            "RegisterUserExeForm_Action",
                                            binaryFromList.Id,
                                            argsProp,
                                            "ignore"));

              // The same Id goes into the dialog markup and into the custom action, which links
              // the two.
              ReplaceSubstring(ref _vsdContent, "{BinaryIDPlaceholder}", binaryFromList.Id);
            }
          }
        }
      }

      /// <summary>
      /// The Value text is inserted without added quotes or escaping.
      /// </summary>
      private void HandleSerialTemplateProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        ReplaceSubstring(ref _vsdContent, "{PIDTemplateValuePlaceholder}", valProp);
      }

      /// <summary>
      /// "0" sets the value placeholder to "0" and hides the organization control. Anything else,
      /// including an empty or missing value, sets "1" and removes the hide placeholder. Unlike
      /// most handlers, this one has no empty-value check.
      /// </summary>
      private void HandleShowOrganizationProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        if (valProp == "0")
        {
          ReplaceSubstring(ref _vsdContent, "{CIF_SO_ValuePlaceholder}", "0");
          ReplaceSubstring(ref _vsdContent, "{CIF_SO_HidePlaceholder}", "Hidden=\"yes\" ");
          ReplaceSubstring(ref _vsdContent, "{CIF_SO_HidePlaceholder}", "Hidden='yes' ");
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, "{CIF_SO_ValuePlaceholder}", "1");
          RemoveSubstring(ref _vsdContent, "{CIF_SO_HidePlaceholder}");
        }
      }

      /// <summary>
      /// Uses the same scheme as the organization flag, applied to the CIF_SS placeholders.
      /// </summary>
      private void HandleShowSerialProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        if (valProp == "0")
        {
          ReplaceSubstring(ref _vsdContent, "{CIF_SS_ValuePlaceholder}", "0");
          ReplaceSubstring(ref _vsdContent, "{CIF_SS_HidePlaceholder}", "Hidden=\"yes\" ");
          ReplaceSubstring(ref _vsdContent, "{CIF_SS_HidePlaceholder}", "Hidden='yes' ");
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, "{CIF_SS_ValuePlaceholder}", "1");
          RemoveSubstring(ref _vsdContent, "{CIF_SS_HidePlaceholder}");
        }
      }

      /// <summary>
      /// Uses the default-versus-custom marker scheme with {Banner_START} and {Banner_END}.
      /// </summary>
      private void HandleBannerTextProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");
        string defValProp = vsDialogProperty.FindPropValue("DefaultValue");

        if (valProp == defValProp)
        {
          RemoveSubstring(ref _vsdContent, "{Banner_START}");
          RemoveSubstring(ref _vsdContent, "{Banner_END}");
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, "{Banner_START}", "{Banner_END}", valProp);
        }
      }

      /// <summary>
      /// Uses the default-versus-custom marker scheme with {Body_START} and {Body_END}.
      /// </summary>
      private void HandleBodyTextProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");
        string defValProp = vsDialogProperty.FindPropValue("DefaultValue");

        if (valProp == defValProp)
        {
          RemoveSubstring(ref _vsdContent, "{Body_START}");
          RemoveSubstring(ref _vsdContent, "{Body_END}");
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, "{Body_START}", "{Body_END}", valProp);
        }
      }

      /// <summary>
      /// The index picks the marker pair, so index "3" gives {Button3_START} and {Button3_END}. The
      /// default-versus-custom rule is the same as for the welcome text.
      /// </summary>
      private void HandleButtonLabelProperty(VSDialogProperty vsDialogProperty, string index)
      {
        string startPlaceholder = "{Button" + index + "_START}";
        string endPlaceholder = "{Button" + index + "_END}";

        string valProp = vsDialogProperty.FindPropValue("Value");
        string defValProp = vsDialogProperty.FindPropValue("DefaultValue");

        if (valProp == defValProp)
        {
          RemoveSubstring(ref _vsdContent, startPlaceholder);
          RemoveSubstring(ref _vsdContent, endPlaceholder);
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, startPlaceholder, endPlaceholder, valProp);
        }
      }

      /// <summary>
      /// Value placeholders use upper-case names, so index "2" targets {BUTTON2_VALUE} and not the
      /// {Button2_...} label markers.
      /// </summary>
      private void HandleButtonValueProperty(VSDialogProperty vsDialogProperty, string index)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        string searchedPlaceholder = "{BUTTON" + index + "_VALUE}";
        ReplaceSubstring(ref _vsdContent, searchedPlaceholder, valProp);
      }

      /// <summary>
      /// The Value text is written into {BUTTON_PROP_ID} as it is.
      /// </summary>
      private void HandleButtonIDProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        ReplaceSubstring(ref _vsdContent, "{BUTTON_PROP_ID}", valProp);
      }

      /// <summary>
      /// The Value text is written into {BUTTON_DEF_VALUE} as it is.
      /// </summary>
      private void HandleDefaultValueProperty(VSDialogProperty vsDialogProperty)
      {
        string valProp = vsDialogProperty.FindPropValue("Value");

        ReplaceSubstring(ref _vsdContent, "{BUTTON_DEF_VALUE}", valProp);
      }

      private void HandleCheckboxLabelProperty(VSDialogProperty vsDialogProperty, string index)
      {
        // For some weird reason VS has predefined checkbox dialog with different kinds of 
        // places holders so all of them have to be checked and replaced as necessary.
        // 
        string startPlaceholderA = "{CHECKBOXA" + index + "_START}";
        // With index "2" the three marker pairs are {CHECKBOXA2_START} and {CHECKBOXA2_END}, and
        // the same names with B and C. All three pairs get the same value or the same marker
        // removal.
        string endPlaceholderA = "{CHECKBOXA" + index + "_END}";

        string startPlaceholderB = "{CHECKBOXB" + index + "_START}";
        string endPlaceholderB = "{CHECKBOXB" + index + "_END}";

        string startPlaceholderC = "{CHECKBOXC" + index + "_START}";
        string endPlaceholderC = "{CHECKBOXC" + index + "_END}";

        string valProp = vsDialogProperty.FindPropValue("Value");
        string defValProp = vsDialogProperty.FindPropValue("DefaultValue");

        if (valProp == defValProp)
        {
          RemoveSubstring(ref _vsdContent, startPlaceholderA);
          RemoveSubstring(ref _vsdContent, endPlaceholderA);

          RemoveSubstring(ref _vsdContent, startPlaceholderB);
          RemoveSubstring(ref _vsdContent, endPlaceholderB);

          RemoveSubstring(ref _vsdContent, startPlaceholderC);
          RemoveSubstring(ref _vsdContent, endPlaceholderC);
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, startPlaceholderA, endPlaceholderA, valProp);

          ReplaceSubstring(ref _vsdContent, startPlaceholderB, endPlaceholderB, valProp);

          ReplaceSubstring(ref _vsdContent, startPlaceholderC, endPlaceholderC, valProp);
        }
      }

      /// <summary>
      /// "0" hides the checkbox in all three families. Any other value, including an empty one,
      /// removes the hidden placeholders.
      /// </summary>
      private void HandleCheckboxVisibleProperty(VSDialogProperty vsDialogProperty, string index)
      {
        // For some weird reason VS has predefined checkbox dialog with different kinds of 
        // places holders so all of them have to be checked and replaced as necessary.
        // 
        string hiddenPlaceholderA = "{CHECKBOXA" + index + "_HIDDEN}";
        string hiddenPlaceholderB = "{CHECKBOXB" + index + "_HIDDEN}";
        string hiddenPlaceholderC = "{CHECKBOXC" + index + "_HIDDEN}";

        string valProp = vsDialogProperty.FindPropValue("Value");

        if (valProp == "0")
        {
          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderA, "Hidden=\"yes\" ");
          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderA, "Hidden='yes' ");

          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderB, "Hidden=\"yes\" ");
          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderB, "Hidden='yes' ");

          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderC, "Hidden=\"yes\" ");
          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderC, "Hidden='yes' ");
        }
        else
        {
          RemoveSubstring(ref _vsdContent, hiddenPlaceholderA);
          RemoveSubstring(ref _vsdContent, hiddenPlaceholderB);
          RemoveSubstring(ref _vsdContent, hiddenPlaceholderC);
        }
      }

      /// <summary>
      /// The custom action name depends on which dialog id the current template text contains.
      /// "CustomCheck1Dlg" is tested first, then "CustomCheck2Dlg", and any other template gets the
      /// C name. For example, index "3" in a template containing CustomCheck2Dlg gives
      /// "CustomCheckB_SetProperty_CHECKBOX3".
      /// </summary>
      private void HandleCheckboxPropertyAndValueProperties(VSDialogProperty checkProperty, VSDialogProperty checkValue, string index)
      {
        string propertyPlaceholderA = "{CHECKBOXA" + index + "_PROP}";
        string propertyPlaceholderB = "{CHECKBOXB" + index + "_PROP}";
        string propertyPlaceholderC = "{CHECKBOXC" + index + "_PROP}";

        string prop = checkProperty.FindPropValue("Value");
        string val = checkValue.FindPropValue("Value");

        string customCheckName = "";

        // To identify custom check dialog id.
        if (_vsdContent.Contains("CustomCheck1Dlg"))
        {
          customCheckName = "CustomCheckA_SetProperty_CHECKBOX" + index;
        }
        else if (_vsdContent.Contains("CustomCheck2Dlg"))
        {
          customCheckName = "CustomCheckB_SetProperty_CHECKBOX" + index;
        }
        else
        {
          customCheckName = "CustomCheckC_SetProperty_CHECKBOX" + index;
        }

        // The action carries the property name and its initial value. One action is added for each
        // handled pair, so a dialog with four complete pairs adds four actions.
        this._owner.MsiCustomActions.Add(new MsiCustomAction(
                            MsiCustomType.UIProperty,
                            customCheckName,
                            prop,
                            val,
                            "firstSequence"));

        // All three property placeholders receive the property name, not its value.
        ReplaceSubstring(ref _vsdContent, propertyPlaceholderA, prop);
        ReplaceSubstring(ref _vsdContent, propertyPlaceholderB, prop);
        ReplaceSubstring(ref _vsdContent, propertyPlaceholderC, prop);
      }

      private void HandleEditLabelProperty(VSDialogProperty vsDialogProperty, string index)
      {
        // For some weird reason VS has predefined edit dialog with different kinds of 
        // places holders so all of them have to be checked and replaced as necessary.
        // 
        string startPlaceholderA = "{EDITA" + index + "_START}";
        // Same three-family scheme as the checkbox labels, with names such as {EDITA1_START} and
        // {EDITC1_END}.
        string endPlaceholderA = "{EDITA" + index + "_END}";

        string startPlaceholderB = "{EDITB" + index + "_START}";
        string endPlaceholderB = "{EDITB" + index + "_END}";

        string startPlaceholderC = "{EDITC" + index + "_START}";
        string endPlaceholderC = "{EDITC" + index + "_END}";

        string valProp = vsDialogProperty.FindPropValue("Value");
        string defValProp = vsDialogProperty.FindPropValue("DefaultValue");

        if (valProp == defValProp)
        {
          RemoveSubstring(ref _vsdContent, startPlaceholderA);
          RemoveSubstring(ref _vsdContent, endPlaceholderA);

          RemoveSubstring(ref _vsdContent, startPlaceholderB);
          RemoveSubstring(ref _vsdContent, endPlaceholderB);

          RemoveSubstring(ref _vsdContent, startPlaceholderC);
          RemoveSubstring(ref _vsdContent, endPlaceholderC);
        }
        else
        {
          ReplaceSubstring(ref _vsdContent, startPlaceholderA, endPlaceholderA, valProp);

          ReplaceSubstring(ref _vsdContent, startPlaceholderB, endPlaceholderB, valProp);

          ReplaceSubstring(ref _vsdContent, startPlaceholderC, endPlaceholderC, valProp);
        }
      }

      private void HandleEditVisibleProperty(VSDialogProperty vsDialogProperty, string index)
      {
        // For some weird reason VS has predefined edit dialog with different kinds of 
        // places holders so all of them have to be checked and replaced as necessary.
        // 
        string hiddenPlaceholderA = "{EDITA" + index + "_HIDDEN}";
        // Same as checkbox visibility: "0" hides the edit box in every family, and anything else
        // removes the hidden placeholders.
        string hiddenPlaceholderB = "{EDITB" + index + "_HIDDEN}";
        string hiddenPlaceholderC = "{EDITC" + index + "_HIDDEN}";

        string valProp = vsDialogProperty.FindPropValue("Value");

        if (valProp == "0")
        {
          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderA, "Hidden=\"yes\" ");
          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderA, "Hidden='yes' ");

          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderB, "Hidden=\"yes\" ");
          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderB, "Hidden='yes' ");

          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderC, "Hidden=\"yes\" ");
          ReplaceSubstring(ref _vsdContent, hiddenPlaceholderC, "Hidden='yes' ");
        }
        else
        {
          RemoveSubstring(ref _vsdContent, hiddenPlaceholderA);
          RemoveSubstring(ref _vsdContent, hiddenPlaceholderB);
          RemoveSubstring(ref _vsdContent, hiddenPlaceholderC);
        }
      }

      private void HandleEditPropertyAndValueProperties(VSDialogProperty editProperty, VSDialogProperty editValue, string index)
      {
        string propertyPlaceholderA = "{EDITA" + index + "_PROP}";
        string propertyPlaceholderB = "{EDITB" + index + "_PROP}";
        string propertyPlaceholderC = "{EDITC" + index + "_PROP}";

        string prop = editProperty.FindPropValue("Value");
        string val = editValue.FindPropValue("Value");

        // The name is chosen as for checkboxes, testing CustomText1Dlg first, then CustomText2Dlg,
        // and otherwise using the C name. Index "1" in a CustomText1Dlg template gives
        // "CustomTextA_SetProperty_EDIT1".
        string customTextName = "";

        // To identify custom text dialog id.
        if (_vsdContent.Contains("CustomText1Dlg"))
        {
          customTextName = "CustomTextA_SetProperty_EDIT" + index;
        }
        else if (_vsdContent.Contains("CustomText2Dlg"))
        {
          customTextName = "CustomTextB_SetProperty_EDIT" + index;
        }
        else
        {
          customTextName = "CustomTextC_SetProperty_EDIT" + index;
        }

        this._owner.MsiCustomActions.Add(new MsiCustomAction(
                            MsiCustomType.UIProperty,
                            customTextName,
                            prop,
                            val,
                            "firstSequence"));

        // The property name, not the value, goes into all three property placeholders.
        ReplaceSubstring(ref _vsdContent, propertyPlaceholderA, prop);
        ReplaceSubstring(ref _vsdContent, propertyPlaceholderB, prop);
        ReplaceSubstring(ref _vsdContent, propertyPlaceholderC, prop);
      }
    }
  }
}
