/*
 * Fills in installer dialog templates by editing a template string in place. LoadVsdContent picks
 * a template from ResData using the lower-cased SourcePath and a language code, and records the
 * matching DialogName as a side effect. LoadVSDialogProps turns the child nodes of an XML element
 * into VSDialogProperty objects in _properties. Each Handle method reads the Value, and sometimes
 * the DefaultValue, of one property through FindPropValue, then rewrites placeholder tokens in
 * _vsdContent with ReplaceSubstring and RemoveSubstring. The checkbox and edit handlers also read
 * _vsdContent to choose an action name, and they append an MsiCustomAction to the owning
 * converter's MsiCustomActions list.
 */
using System;
using System.Xml;

namespace ObroVik.Installer.VDProjToWiX {
    internal partial class VDProjToWiXConverter : IDisposable
    {
        internal partial class VSDialog {

            /// <summary>
            /// Resolves the two organization placeholders from the property's Value. Only the exact
            /// string "0" hides the field. Any other result, including an empty or null Value,
            /// takes the visible branch. The {CIF_SO_ValuePlaceholder} token receives the same "0"
            /// or "1" in both cases. This method changes something only if _vsdContent already
            /// holds a template that contains these tokens.
            /// </summary>
            private void HandleShowOrganizationProperty(VSDialogProperty vsDialogProperty) {
                var showOrganization = vsDialogProperty.FindPropValue("Value");
                // String == is an ordinal comparison, so a Value such as " 0" or "00" does not
                // count as hidden and falls to the else branch.
                if (showOrganization == "0") {
                    ReplaceSubstring(ref this._vsdContent, "{CIF_SO_ValuePlaceholder}", "0");
                    // Inserts a double-quoted Hidden attribute, with a trailing space so the next
                    // attribute in the template stays separated.
                    ReplaceSubstring(ref this._vsdContent, "{CIF_SO_HidePlaceholder}", "Hidden=\"yes\" ");
                    // This single-quoted variant only takes effect if a {CIF_SO_HidePlaceholder}
                    // is still present after the previous call. That covers templates that carry
                    // the token more than once or inside single-quoted markup.
                    ReplaceSubstring(ref this._vsdContent, "{CIF_SO_HidePlaceholder}", "Hidden='yes' ");
                }
                else {
                    // For the visible case the value token becomes "1" and the hide token is
                    // removed outright, so no Hidden attribute is written for the control.
                    ReplaceSubstring(ref this._vsdContent, "{CIF_SO_ValuePlaceholder}", "1");
                    RemoveSubstring(ref this._vsdContent, "{CIF_SO_HidePlaceholder}");
                }
            }

            /// <summary>
            /// Same scheme as the organization handler, applied to the serial-number tokens
            /// {CIF_SS_ValuePlaceholder} and {CIF_SS_HidePlaceholder}. A Value of exactly "0"
            /// writes "0" and a Hidden attribute. Anything else writes "1" and deletes the hide
            /// token. The two handlers touch separate tokens, so they can run in either order.
            /// </summary>
            private void HandleShowSerialProperty(VSDialogProperty vsDialogProperty) {
                var showSerial = vsDialogProperty.FindPropValue("Value");
                if (showSerial == "0") {
                    ReplaceSubstring(ref this._vsdContent, "{CIF_SS_ValuePlaceholder}", "0");
                    ReplaceSubstring(ref this._vsdContent, "{CIF_SS_HidePlaceholder}", "Hidden=\"yes\" ");
                    ReplaceSubstring(ref this._vsdContent, "{CIF_SS_HidePlaceholder}", "Hidden='yes' ");
                }
                else {
                    ReplaceSubstring(ref this._vsdContent, "{CIF_SS_ValuePlaceholder}", "1");
                    RemoveSubstring(ref this._vsdContent, "{CIF_SS_HidePlaceholder}");
                }
            }

            /// <summary>
            /// Decides whether the banner text in the template is kept or overridden. If the
            /// property's Value equals its DefaultValue, only the {Banner_START} and {Banner_END}
            /// markers are deleted, and whatever template text lies between them stays. Otherwise
            /// the marker pair and the new value go to the four-argument ReplaceSubstring.
            /// </summary>
            private void HandleBannerTextProperty(VSDialogProperty vsDialogProperty) {
                var value = vsDialogProperty.FindPropValue("Value");
                var defaultValue = vsDialogProperty.FindPropValue("DefaultValue");
                // Ordinal string equality. If FindPropValue returns null for both keys, == also
                // treats them as equal and the template text is kept.
                if (value == defaultValue) {
                    RemoveSubstring(ref this._vsdContent, "{Banner_START}");
                    RemoveSubstring(ref this._vsdContent, "{Banner_END}");
                }
                else {
                    // The start and end markers are passed as a pair so the replacement is bounded
                    // by them rather than by a single token.
                    ReplaceSubstring(ref this._vsdContent, "{Banner_START}", "{Banner_END}", value);
                }
            }

            /// <summary>
            /// Applies the same keep-or-override rule to the body text, using the
            /// {Body_START}/{Body_END} marker pair. When Value matches DefaultValue the markers
            /// vanish and the template's own body text remains. A differing Value is handed to the
            /// four-argument ReplaceSubstring together with both markers.
            /// </summary>
            private void HandleBodyTextProperty(VSDialogProperty vsDialogProperty) {
                var value = vsDialogProperty.FindPropValue("Value");
                var defaultValue = vsDialogProperty.FindPropValue("DefaultValue");
                if (value == defaultValue) {
                    RemoveSubstring(ref this._vsdContent, "{Body_START}");
                    RemoveSubstring(ref this._vsdContent, "{Body_END}");
                }
                else {
                    ReplaceSubstring(ref this._vsdContent, "{Body_START}", "{Body_END}", value);
                }
            }

            /// <summary>
            /// Applies the keep-or-override rule to one button label, identified by the
            /// caller-supplied index string. The index is pasted into the marker names as-is, so it
            /// must match the numbering used in the template.
            /// </summary>
            private void HandleButtonLabelProperty(VSDialogProperty vsDialogProperty, string index) {
                // For index "2" the markers become "{Button2_START}" and "{Button2_END}". These
                // are mixed-case, unlike the all-caps "{BUTTON2_VALUE}" token used by
                // HandleButtonValueProperty.
                var tagStart = "{Button" + index + "_START}";
                var tagEnd = "{Button" + index + "_END}";
                var value = vsDialogProperty.FindPropValue("Value");
                var defaultValue = vsDialogProperty.FindPropValue("DefaultValue");
                if (value == defaultValue) {
                    RemoveSubstring(ref this._vsdContent, tagStart);
                    RemoveSubstring(ref this._vsdContent, tagEnd);
                }
                else {
                    ReplaceSubstring(ref this._vsdContent, tagStart, tagEnd, value);
                }
            }

            /// <summary>
            /// Writes the property's Value into the per-button value token without comparing
            /// against any default, so the token is always replaced with whatever FindPropValue
            /// returns.
            /// </summary>
            private void HandleButtonValueProperty(VSDialogProperty vsDialogProperty, string index) {
                // For index "3" this builds "{BUTTON3_VALUE}". The upper-case "BUTTON" spelling
                // differs from the label markers, and the template must use this exact spelling
                // for the replacement to hit.
                var tag = "{BUTTON" + index + "_VALUE}";
                var value = vsDialogProperty.FindPropValue("Value");
                ReplaceSubstring(ref this._vsdContent, tag, value);
            }

            /// <summary>
            /// Copies the property's Value into the single {BUTTON_PROP_ID} token. No index is
            /// involved, so one call covers the whole dialog's button-group property name.
            /// </summary>
            private void HandleButtonIDProperty(VSDialogProperty vsDialogProperty) {
                var value = vsDialogProperty.FindPropValue("Value");
                ReplaceSubstring(ref this._vsdContent, "{BUTTON_PROP_ID}", value);
            }

            /// <summary>
            /// Copies the property's Value into the single {BUTTON_DEF_VALUE} token, again
            /// unconditionally and without an index.
            /// </summary>
            private void HandleDefaultValueProperty(VSDialogProperty vsDialogProperty) {
                var value = vsDialogProperty.FindPropValue("Value");
                ReplaceSubstring(ref this._vsdContent, "{BUTTON_DEF_VALUE}", value);
            }

            /// <summary>
            /// Applies the keep-or-override label rule to three parallel token sets, A, B and C,
            /// for one checkbox index. All three sets are handled in every call, whichever custom
            /// checkbox template is loaded. Sets absent from the current template are simply not
            /// found. For index "1" the markers are "{CHECKBOXA1_START}" through
            /// "{CHECKBOXC1_END}".
            /// </summary>
            private void HandleCheckboxLabelProperty(VSDialogProperty vsDialogProperty, string index) {
                var tagAstart = "{CHECKBOXA" + index + "_START}";
                var tagAEnd = "{CHECKBOXA" + index + "_END}";
                var tagBstart = "{CHECKBOXB" + index + "_START}";
                var tagBEnd = "{CHECKBOXB" + index + "_END}";
                var tagCstart = "{CHECKBOXC" + index + "_START}";
                var tagCEnd = "{CHECKBOXC" + index + "_END}";
                var value = vsDialogProperty.FindPropValue("Value");
                var defaultValue = vsDialogProperty.FindPropValue("DefaultValue");
                // When the label is unchanged, all six markers are removed so each template
                // variant keeps its own label text.
                if (value == defaultValue) {
                    RemoveSubstring(ref this._vsdContent, tagAstart);
                    RemoveSubstring(ref this._vsdContent, tagAEnd);
                    RemoveSubstring(ref this._vsdContent, tagBstart);
                    RemoveSubstring(ref this._vsdContent, tagBEnd);
                    RemoveSubstring(ref this._vsdContent, tagCstart);
                    RemoveSubstring(ref this._vsdContent, tagCEnd);
                }
                else {
                    // With a custom label, each marker pair is replaced through the four-argument
                    // ReplaceSubstring with the same value, one pair per template variant.
                    ReplaceSubstring(ref this._vsdContent, tagAstart, tagAEnd, value);
                    ReplaceSubstring(ref this._vsdContent, tagBstart, tagBEnd, value);
                    ReplaceSubstring(ref this._vsdContent, tagCstart, tagCEnd, value);
                }
            }

            /// <summary>
            /// Controls one checkbox's visibility across the A, B and C token variants. A Value of
            /// exactly "0" turns every matching {CHECKBOX?n_HIDDEN} token into a Hidden attribute.
            /// Any other Value deletes the tokens so the checkbox stays visible.
            /// </summary>
            private void HandleCheckboxVisibleProperty(VSDialogProperty vsDialogProperty, string index) {
                var tagA = "{CHECKBOXA" + index + "_HIDDEN}";
                var tagB = "{CHECKBOXB" + index + "_HIDDEN}";
                var tagC = "{CHECKBOXC" + index + "_HIDDEN}";
                var value = vsDialogProperty.FindPropValue("Value");
                // Each tag gets the double-quoted form first and the single-quoted form second.
                // The second call matters only if an occurrence of that tag is still left after
                // the first.
                if (value == "0") {
                    ReplaceSubstring(ref this._vsdContent, tagA, "Hidden=\"yes\" ");
                    ReplaceSubstring(ref this._vsdContent, tagA, "Hidden='yes' ");
                    ReplaceSubstring(ref this._vsdContent, tagB, "Hidden=\"yes\" ");
                    ReplaceSubstring(ref this._vsdContent, tagB, "Hidden='yes' ");
                    ReplaceSubstring(ref this._vsdContent, tagC, "Hidden=\"yes\" ");
                    ReplaceSubstring(ref this._vsdContent, tagC, "Hidden='yes' ");
                }
                else {
                    // In the visible case the tokens are removed entirely, leaving no Hidden
                    // attribute in the output.
                    RemoveSubstring(ref this._vsdContent, tagA);
                    RemoveSubstring(ref this._vsdContent, tagB);
                    RemoveSubstring(ref this._vsdContent, tagC);
                }
            }

            /// <summary>
            /// Links one checkbox to a property. It reads the property name from checkProperty and
            /// the initial value from checkValue, records a UI property custom action on the owner,
            /// and writes the property name into the A, B and C {CHECKBOX?n_PROP} tokens. Each call
            /// appends one action, so calling it twice for the same index adds two entries with the
            /// same action name.
            /// </summary>
            private void HandleCheckboxPropertyAndValueProperties(VSDialogProperty checkProperty, VSDialogProperty checkValue, string index) {
                var tagA = "{CHECKBOXA" + index + "_PROP}";
                var tagB = "{CHECKBOXB" + index + "_PROP}";
                var tagC = "{CHECKBOXC" + index + "_PROP}";
                var checkPropertyValue = checkProperty.FindPropValue("Value");
                var checkValueValue = checkValue.FindPropValue("Value");
                var action = string.Empty;
                // The first matching dialog marker wins. A template containing "CustomCheck1Dlg"
                // always yields the A prefix, even if it also contains "CustomCheck2Dlg". A
                // template containing neither falls through to the C prefix. For index "2" with
                // only "CustomCheck2Dlg" present, the action name is
                // "CustomCheckB_SetProperty_CHECKBOX2".
                if (_vsdContent.Contains("CustomCheck1Dlg")) {
                    action = "CustomCheckA_SetProperty_CHECKBOX" + index;
                }
                else if (_vsdContent.Contains("CustomCheck2Dlg")) {
                    action = "CustomCheckB_SetProperty_CHECKBOX" + index;
                }
                else {
                    action = "CustomCheckC_SetProperty_CHECKBOX" + index;
                }
                // The action goes on the outer converter's shared MsiCustomActions list, so it
                // outlives this dialog object. It carries the property name, the initial value and
                // the "firstSequence" sequence string.
                _owner.MsiCustomActions.Add(new MsiCustomAction(
                    MsiCustomType.UIProperty,
                    action,
                    checkPropertyValue,
                    checkValueValue,
                    "firstSequence"));
                // All three variants receive the property name, not the value. The value reaches
                // the output only through the custom action added above.
                ReplaceSubstring(ref this._vsdContent, tagA, checkPropertyValue);
                ReplaceSubstring(ref this._vsdContent, tagB, checkPropertyValue);
                ReplaceSubstring(ref this._vsdContent, tagC, checkPropertyValue);
            }

            /// <summary>
            /// The edit-field counterpart of HandleCheckboxLabelProperty, using the {EDITA
            /// n_START}/{EDITA n_END} family, without the space, for sets A, B and C. If Value
            /// equals DefaultValue, all six markers are removed and the template's labels remain.
            /// Otherwise each pair is replaced with the new label.
            /// </summary>
            private void HandleEditLabelProperty(VSDialogProperty vsDialogProperty, string index) {
                var tagAstart = "{EDITA" + index + "_START}";
                var tagAEnd = "{EDITA" + index + "_END}";
                var tagBstart = "{EDITB" + index + "_START}";
                var tagBEnd = "{EDITB" + index + "_END}";
                var tagCstart = "{EDITC" + index + "_START}";
                var tagCEnd = "{EDITC" + index + "_END}";
                var value = vsDialogProperty.FindPropValue("Value");
                var defaultValue = vsDialogProperty.FindPropValue("DefaultValue");
                if (value == defaultValue) {
                    RemoveSubstring(ref this._vsdContent, tagAstart);
                    RemoveSubstring(ref this._vsdContent, tagAEnd);
                    RemoveSubstring(ref this._vsdContent, tagBstart);
                    RemoveSubstring(ref this._vsdContent, tagBEnd);
                    RemoveSubstring(ref this._vsdContent, tagCstart);
                    RemoveSubstring(ref this._vsdContent, tagCEnd);
                }
                else {
                    ReplaceSubstring(ref this._vsdContent, tagAstart, tagAEnd, value);
                    ReplaceSubstring(ref this._vsdContent, tagBstart, tagBEnd, value);
                    ReplaceSubstring(ref this._vsdContent, tagCstart, tagCEnd, value);
                }
            }

            /// <summary>
            /// Hides or shows one edit field in all three token variants. Only a Value of exactly
            /// "0" writes the Hidden attribute, in both quote styles, into each {EDIT?n_HIDDEN}
            /// token. Any other Value removes the tokens.
            /// </summary>
            private void HandleEditVisibleProperty(VSDialogProperty vsDialogProperty, string index) {
                var tagA = "{EDITA" + index + "_HIDDEN}";
                var tagB = "{EDITB" + index + "_HIDDEN}";
                var tagC = "{EDITC" + index + "_HIDDEN}";
                var value = vsDialogProperty.FindPropValue("Value");
                if (value == "0") {
                    ReplaceSubstring(ref this._vsdContent, tagA, "Hidden=\"yes\" ");
                    ReplaceSubstring(ref this._vsdContent, tagA, "Hidden='yes' ");
                    ReplaceSubstring(ref this._vsdContent, tagB, "Hidden=\"yes\" ");
                    ReplaceSubstring(ref this._vsdContent, tagB, "Hidden='yes' ");
                    ReplaceSubstring(ref this._vsdContent, tagC, "Hidden=\"yes\" ");
                    ReplaceSubstring(ref this._vsdContent, tagC, "Hidden='yes' ");
                }
                else {
                    RemoveSubstring(ref this._vsdContent, tagA);
                    RemoveSubstring(ref this._vsdContent, tagB);
                    RemoveSubstring(ref this._vsdContent, tagC);
                }
            }

            /// <summary>
            /// Edit-field counterpart of the checkbox property handler. It reads the property name
            /// and initial value, appends one UI property custom action to the owner's
            /// MsiCustomActions, and writes the property name into the {EDIT?n_PROP} tokens of sets
            /// A, B and C. Repeated calls for the same index append repeated actions.
            /// </summary>
            private void HandleEditPropertyAndValueProperties(VSDialogProperty editProperty, VSDialogProperty editValue, string index) {
                var tagA = "{EDITA" + index + "_PROP}";
                var tagB = "{EDITB" + index + "_PROP}";
                var tagC = "{EDITC" + index + "_PROP}";
                var editPropertyValue = editProperty.FindPropValue("Value");
                var editValueValue = editValue.FindPropValue("Value");
                var action = string.Empty;
                // Checked in order: "CustomText1Dlg" gives the A prefix, otherwise
                // "CustomText2Dlg" gives B, and anything else gives C. For index "1" in a template
                // that mentions only "CustomText3Dlg", the action is
                // "CustomTextC_SetProperty_EDIT1".
                if (_vsdContent.Contains("CustomText1Dlg")) {
                    action = "CustomTextA_SetProperty_EDIT" + index;
                }
                else if (_vsdContent.Contains("CustomText2Dlg")) {
                    action = "CustomTextB_SetProperty_EDIT" + index;
                }
                else {
                    action = "CustomTextC_SetProperty_EDIT" + index;
                }
                // Same action shape as for checkboxes: UIProperty type, the chosen name, the
                // property name, its initial value and "firstSequence".
                _owner.MsiCustomActions.Add(new MsiCustomAction(
                    MsiCustomType.UIProperty,
                    action,
                    editPropertyValue,
                    editValueValue,
                    "firstSequence"));
                ReplaceSubstring(ref this._vsdContent, tagA, editPropertyValue);
                ReplaceSubstring(ref this._vsdContent, tagB, editPropertyValue);
                ReplaceSubstring(ref this._vsdContent, tagC, editPropertyValue);
            }

            /// <summary>
            /// Appends one VSDialogProperty per child of node, passing the same language to each.
            /// Existing entries in _properties are not cleared, so loading twice accumulates
            /// entries. XmlNode.ChildNodes includes every child node type, not only elements. A
            /// node with no children adds nothing.
            /// </summary>
            private void LoadVSDialogProps(XmlNode node, string language) {
                for (var i = 0; i < node.ChildNodes.Count; i++) {
                    _properties.Add(new VSDialogProperty(node.ChildNodes[i], language));
                }
            }


            /// <summary>
            /// Chooses the template for this dialog from its SourcePath and the given language, and
            /// sets DialogName as a side effect before returning. Matching is on the whole
            /// lower-cased file name. For example, "VsdWelcomeDlg.wid" becomes "vsdwelcomedlg.wid",
            /// sets DialogName to "WelcomeForm" and returns the welcome template for that language.
            /// </summary>
            private string LoadVsdContent(string language) {
                // Lower-casing makes the match case-insensitive for the listed names. A null
                // SourcePath throws here, because ToLower is called on it directly.
                switch (SourcePath.ToLower()) {
                    case "vsdwelcomedlg.wid":
                        DialogName = "WelcomeForm";
                        return GetVsdWelcomeDialog(language);
                    case "vsdprogressdlg.wid":
                        DialogName = "ProgressForm";
                        return GetVsdProgressDialog(language);
                    case "vsdfinisheddlg.wid":
                        DialogName = "FinishedForm";
                        return GetVsdFinishedDialog(language);
                    case "vsdconfirmdlg.wid":
                        DialogName = "ConfirmInstallForm";
                        return GetVsdConfirmDialog(language);
                    case "vsdfolderdlg.wid":
                        DialogName = "FolderForm";
                        return GetVsdFolderDialog(language);
                    case "vsdlicensedlg.wid":
                        DialogName = "EulaForm";
                        return GetVsdLicenseDialog(language);
                    case "vsdreadmedlg.wid":
                        DialogName = "ReadmeForm";
                        return GetVsdReadmeDialog(language);
                    case "vsdwebfolderdlg.wid":
                        DialogName = "WebFolderForm";
                        return GetVsdWebFolderDialog(language);
                    case "vsdsplashdlg.wid":
                        DialogName = "SplashForm";
                        return GetVsdSplashDialog(language);
                    case "vsdregisterdlg.wid":
                        DialogName = "RegisterUserExeForm";
                        return GetVsdRegisterDialog(language);
                    case "vsdcustomerinfodlg.wid":
                        DialogName = "CustomerInfoForm";
                        return GetVsdCustomerInfoDialog(language);
                    case "vsdcustom2buttondlg.wid":
                        DialogName = "Custom2Buttons";
                        return GetVsd2ButtonDialog(language);
                    case "vsdcustom3buttondlg.wid":
                        DialogName = "Custom3Buttons";
                        return GetVsd3ButtonDialog(language);
                    case "vsdcustom4buttondlg.wid":
                        DialogName = "Custom4Buttons";
                        return GetVsd4ButtonDialog(language);
                    // The three custom checkbox files map to DialogName suffixes A, B and C. These
                    // correspond to the CustomCheckA/B/C prefixes that
                    // HandleCheckboxPropertyAndValueProperties picks from the template contents.
                    case "vsdcustomcheck1dlg.wid":
                        DialogName = "CustomCheckA";
                        return GetVsdCustomCheck1Dialog(language);
                    case "vsdcustomcheck2dlg.wid":
                        DialogName = "CustomCheckB";
                        return GetVsdCustomCheck2Dialog(language);
                    case "vsdcustomcheck3dlg.wid":
                        DialogName = "CustomCheckC";
                        return GetVsdCustomCheck3Dialog(language);
                    // The custom text files likewise map to the A, B and C suffixes used by the
                    // CustomTextA/B/C action names in HandleEditPropertyAndValueProperties.
                    case "vsdcustomtext1dlg.wid":
                        DialogName = "CustomTextA";
                        return GetVsdCustomText1Dialog(language);
                    case "vsdcustomtext2dlg.wid":
                        DialogName = "CustomTextB";
                        return GetVsdCustomText2Dialog(language);
                    case "vsdcustomtext3dlg.wid":
                        DialogName = "CustomTextC";
                        return GetVsdCustomText3Dialog(language);
                    // Admin Install
                    case "vsdadminwelcomedlg.wid":
                        DialogName = "AdminWelcomeForm";
                        return GetVsdAdminWelcomeDialog(language);
                    case "vsdadminprogressdlg.wid":
                        DialogName = "AdminProgressForm";
                        return GetVsdAdminProgressDialog(language);
                    case "vsdadminfinisheddlg.wid":
                        DialogName = "AdminFinishedForm";
                        return GetVsdAdminFinishedDialog(language);
                    case "vsdadminconfirmdlg.wid":
                        DialogName = "AdminConfirmInstallForm";
                        return GetVsdAdminConfirmDialog(language);
                    case "vsdadminfolderdlg.wid":
                        DialogName = "AdminFolderForm";
                        return GetVsdAdminFolderDialog(language);
                    case "vsdadminlicensedlg.wid":
                        DialogName = "AdminEulaForm";
                        return GetVsdAdminLicenseDialog(language);
                    case "vsdadminreadmedlg.wid":
                        DialogName = "AdminReadmeForm";
                        return GetVsdAdminReadmeDialog(language);
                    case "vsdadminwebfolderdlg.wid":
                        DialogName = "AdminWebFolderForm";
                        return GetVsdAdminWebFolderDialog(language);
                    case "vsdadminsplashdlg.wid":
                        DialogName = "AdminSplashForm";
                        return GetVsdAdminSplashDialog(language);
                    // An unrecognized file name yields an empty DialogName and an empty template.
                    // The placeholder handlers then find nothing to replace.
                    default:
                        DialogName = string.Empty;
                        return string.Empty;
                }
            }

            /// <summary>
            /// Returns the welcome template for the language code. The string is matched exactly
            /// against 14 listed codes. Any other string, including an empty one, a padded one such
            /// as " 1033" or null, falls to the default resource WelcomeDlg0.
            /// </summary>
            private string GetVsdWelcomeDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.WelcomeDlg1028;
                    case "1029":
                        return ResData.WelcomeDlg1029;
                    case "1031":
                        return ResData.WelcomeDlg1031;
                    case "1033":
                        return ResData.WelcomeDlg1033;
                    case "1036":
                        return ResData.WelcomeDlg1036;
                    case "1040":
                        return ResData.WelcomeDlg1040;
                    case "1041":
                        return ResData.WelcomeDlg1041;
                    case "1042":
                        return ResData.WelcomeDlg1042;
                    case "1045":
                        return ResData.WelcomeDlg1045;
                    case "1046":
                        return ResData.WelcomeDlg1046;
                    case "1049":
                        return ResData.WelcomeDlg1049;
                    case "1055":
                        return ResData.WelcomeDlg1055;
                    case "2052":
                        return ResData.WelcomeDlg2052;
                    case "3082":
                        return ResData.WelcomeDlg3082;
                    // The fallback keeps the converter producing a dialog when the requested code
                    // has no dedicated resource.
                    default:
                        return ResData.WelcomeDlg0;
                }
            }

            /// <summary>
            /// Returns the progress template. It uses the same 14 exact code matches as the welcome
            /// getter, and any other input falls back to ProgressDlg0.
            /// </summary>
            private string GetVsdProgressDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.ProgressDlg1028;
                    case "1029":
                        return ResData.ProgressDlg1029;
                    case "1031":
                        return ResData.ProgressDlg1031;
                    case "1033":
                        return ResData.ProgressDlg1033;
                    case "1036":
                        return ResData.ProgressDlg1036;
                    case "1040":
                        return ResData.ProgressDlg1040;
                    case "1041":
                        return ResData.ProgressDlg1041;
                    case "1042":
                        return ResData.ProgressDlg1042;
                    case "1045":
                        return ResData.ProgressDlg1045;
                    case "1046":
                        return ResData.ProgressDlg1046;
                    case "1049":
                        return ResData.ProgressDlg1049;
                    case "1055":
                        return ResData.ProgressDlg1055;
                    case "2052":
                        return ResData.ProgressDlg2052;
                    case "3082":
                        return ResData.ProgressDlg3082;
                    default:
                        return ResData.ProgressDlg0;
                }
            }

            /// <summary>
            /// Returns the finished-dialog template. The same exact matches apply, with
            /// FinishedDlg0 as the fallback for unlisted codes.
            /// </summary>
            private string GetVsdFinishedDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.FinishedDlg1028;
                    case "1029":
                        return ResData.FinishedDlg1029;
                    case "1031":
                        return ResData.FinishedDlg1031;
                    case "1033":
                        return ResData.FinishedDlg1033;
                    case "1036":
                        return ResData.FinishedDlg1036;
                    case "1040":
                        return ResData.FinishedDlg1040;
                    case "1041":
                        return ResData.FinishedDlg1041;
                    case "1042":
                        return ResData.FinishedDlg1042;
                    case "1045":
                        return ResData.FinishedDlg1045;
                    case "1046":
                        return ResData.FinishedDlg1046;
                    case "1049":
                        return ResData.FinishedDlg1049;
                    case "1055":
                        return ResData.FinishedDlg1055;
                    case "2052":
                        return ResData.FinishedDlg2052;
                    case "3082":
                        return ResData.FinishedDlg3082;
                    default:
                        return ResData.FinishedDlg0;

                }
            }

            /// <summary>
            /// Returns the confirm-install template. Unlisted or malformed codes fall back to
            /// ConfirmDlg0.
            /// </summary>
            private string GetVsdConfirmDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.ConfirmDlg1028;
                    case "1029":
                        return ResData.ConfirmDlg1029;
                    case "1031":
                        return ResData.ConfirmDlg1031;
                    case "1033":
                        return ResData.ConfirmDlg1033;
                    case "1036":
                        return ResData.ConfirmDlg1036;
                    case "1040":
                        return ResData.ConfirmDlg1040;
                    case "1041":
                        return ResData.ConfirmDlg1041;
                    case "1042":
                        return ResData.ConfirmDlg1042;
                    case "1045":
                        return ResData.ConfirmDlg1045;
                    case "1046":
                        return ResData.ConfirmDlg1046;
                    case "1049":
                        return ResData.ConfirmDlg1049;
                    case "1055":
                        return ResData.ConfirmDlg1055;
                    case "2052":
                        return ResData.ConfirmDlg2052;
                    case "3082":
                        return ResData.ConfirmDlg3082;
                    default:
                        return ResData.ConfirmDlg0;
                }
            }

            /// <summary>
            /// Returns the installation-folder template. Unlisted codes fall back to FolderDlg0.
            /// </summary>
            private string GetVsdFolderDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.FolderDlg1028;
                    case "1029":
                        return ResData.FolderDlg1029;
                    case "1031":
                        return ResData.FolderDlg1031;
                    case "1033":
                        return ResData.FolderDlg1033;
                    case "1036":
                        return ResData.FolderDlg1036;
                    case "1040":
                        return ResData.FolderDlg1040;
                    case "1041":
                        return ResData.FolderDlg1041;
                    case "1042":
                        return ResData.FolderDlg1042;
                    case "1045":
                        return ResData.FolderDlg1045;
                    case "1046":
                        return ResData.FolderDlg1046;
                    case "1049":
                        return ResData.FolderDlg1049;
                    case "1055":
                        return ResData.FolderDlg1055;
                    case "2052":
                        return ResData.FolderDlg2052;
                    case "3082":
                        return ResData.FolderDlg3082;
                    default:
                        return ResData.FolderDlg0;
                }
            }

            /// <summary>
            /// Returns the license-agreement template. It uses the same code list as the other
            /// getters, with LicenseDlg0 as the fallback.
            /// </summary>
            private string GetVsdLicenseDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.LicenseDlg1028;
                    case "1029":
                        return ResData.LicenseDlg1029;
                    case "1031":
                        return ResData.LicenseDlg1031;
                    case "1033":
                        return ResData.LicenseDlg1033;
                    case "1036":
                        return ResData.LicenseDlg1036;
                    case "1040":
                        return ResData.LicenseDlg1040;
                    case "1041":
                        return ResData.LicenseDlg1041;
                    case "1042":
                        return ResData.LicenseDlg1042;
                    case "1045":
                        return ResData.LicenseDlg1045;
                    case "1046":
                        return ResData.LicenseDlg1046;
                    case "1049":
                        return ResData.LicenseDlg1049;
                    case "1055":
                        return ResData.LicenseDlg1055;
                    case "2052":
                        return ResData.LicenseDlg2052;
                    case "3082":
                        return ResData.LicenseDlg3082;
                    default:
                        return ResData.LicenseDlg0;
                }
            }

            /// <summary>
            /// Returns the readme template. Unlisted codes fall back to ReadmeDlg0.
            /// </summary>
            private string GetVsdReadmeDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.ReadmeDlg1028;
                    case "1029":
                        return ResData.ReadmeDlg1029;
                    case "1031":
                        return ResData.ReadmeDlg1031;
                    case "1033":
                        return ResData.ReadmeDlg1033;
                    case "1036":
                        return ResData.ReadmeDlg1036;
                    case "1040":
                        return ResData.ReadmeDlg1040;
                    case "1041":
                        return ResData.ReadmeDlg1041;
                    case "1042":
                        return ResData.ReadmeDlg1042;
                    case "1045":
                        return ResData.ReadmeDlg1045;
                    case "1046":
                        return ResData.ReadmeDlg1046;
                    case "1049":
                        return ResData.ReadmeDlg1049;
                    case "1055":
                        return ResData.ReadmeDlg1055;
                    case "2052":
                        return ResData.ReadmeDlg2052;
                    case "3082":
                        return ResData.ReadmeDlg3082;
                    default:
                        return ResData.ReadmeDlg0;
                }
            }

            /// <summary>
            /// Returns the web-folder template. Unlisted codes fall back to WebFolderDlg0.
            /// </summary>
            private string GetVsdWebFolderDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.WebFolderDlg1028;
                    case "1029":
                        return ResData.WebFolderDlg1029;
                    case "1031":
                        return ResData.WebFolderDlg1031;
                    case "1033":
                        return ResData.WebFolderDlg1033;
                    case "1036":
                        return ResData.WebFolderDlg1036;
                    case "1040":
                        return ResData.WebFolderDlg1040;
                    case "1041":
                        return ResData.WebFolderDlg1041;
                    case "1042":
                        return ResData.WebFolderDlg1042;
                    case "1045":
                        return ResData.WebFolderDlg1045;
                    case "1046":
                        return ResData.WebFolderDlg1046;
                    case "1049":
                        return ResData.WebFolderDlg1049;
                    case "1055":
                        return ResData.WebFolderDlg1055;
                    case "2052":
                        return ResData.WebFolderDlg2052;
                    case "3082":
                        return ResData.WebFolderDlg3082;
                    default:
                        return ResData.WebFolderDlg0;
                }
            }

            /// <summary>
            /// Returns the splash template. Unlisted codes fall back to SplashDlg0.
            /// </summary>
            private string GetVsdSplashDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.SplashDlg1028;
                    case "1029":
                        return ResData.SplashDlg1029;
                    case "1031":
                        return ResData.SplashDlg1031;
                    case "1033":
                        return ResData.SplashDlg1033;
                    case "1036":
                        return ResData.SplashDlg1036;
                    case "1040":
                        return ResData.SplashDlg1040;
                    case "1041":
                        return ResData.SplashDlg1041;
                    case "1042":
                        return ResData.SplashDlg1042;
                    case "1045":
                        return ResData.SplashDlg1045;
                    case "1046":
                        return ResData.SplashDlg1046;
                    case "1049":
                        return ResData.SplashDlg1049;
                    case "1055":
                        return ResData.SplashDlg1055;
                    case "2052":
                        return ResData.SplashDlg2052;
                    case "3082":
                        return ResData.SplashDlg3082;
                    default:
                        return ResData.SplashDlg0;
                }
            }

            /// <summary>
            /// Returns the register-user template. Unlisted codes fall back to RegisterDlg0.
            /// </summary>
            private string GetVsdRegisterDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.RegisterDlg1028;
                    case "1029":
                        return ResData.RegisterDlg1029;
                    case "1031":
                        return ResData.RegisterDlg1031;
                    case "1033":
                        return ResData.RegisterDlg1033;
                    case "1036":
                        return ResData.RegisterDlg1036;
                    case "1040":
                        return ResData.RegisterDlg1040;
                    case "1041":
                        return ResData.RegisterDlg1041;
                    case "1042":
                        return ResData.RegisterDlg1042;
                    case "1045":
                        return ResData.RegisterDlg1045;
                    case "1046":
                        return ResData.RegisterDlg1046;
                    case "1049":
                        return ResData.RegisterDlg1049;
                    case "1055":
                        return ResData.RegisterDlg1055;
                    case "2052":
                        return ResData.RegisterDlg2052;
                    case "3082":
                        return ResData.RegisterDlg3082;
                    default:
                        return ResData.RegisterDlg0;
                }
            }

            /// <summary>
            /// Returns the customer-information template. This template is the one the organization
            /// and serial handlers edit through their {CIF_SO_...} and {CIF_SS_...} tokens, and
            /// unlisted codes fall back to CustomerInfoDlg0.
            /// </summary>
            private string GetVsdCustomerInfoDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.CustomerInfoDlg1028;
                    case "1029":
                        return ResData.CustomerInfoDlg1029;
                    case "1031":
                        return ResData.CustomerInfoDlg1031;
                    case "1033":
                        return ResData.CustomerInfoDlg1033;
                    case "1036":
                        return ResData.CustomerInfoDlg1036;
                    case "1040":
                        return ResData.CustomerInfoDlg1040;
                    case "1041":
                        return ResData.CustomerInfoDlg1041;
                    case "1042":
                        return ResData.CustomerInfoDlg1042;
                    case "1045":
                        return ResData.CustomerInfoDlg1045;
                    case "1046":
                        return ResData.CustomerInfoDlg1046;
                    case "1049":
                        return ResData.CustomerInfoDlg1049;
                    case "1055":
                        return ResData.CustomerInfoDlg1055;
                    case "2052":
                        return ResData.CustomerInfoDlg2052;
                    case "3082":
                        return ResData.CustomerInfoDlg3082;
                    default:
                        return ResData.CustomerInfoDlg0;
                }
            }

            /// <summary>
            /// Returns the two-button template, whose button tokens are filled by the button label,
            /// value, ID and default-value handlers. Unlisted codes fall back to Custom2ButtonDlg0.
            /// </summary>
            private string GetVsd2ButtonDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.Custom2ButtonDlg1028;
                    case "1029":
                        return ResData.Custom2ButtonDlg1029;
                    case "1031":
                        return ResData.Custom2ButtonDlg1031;
                    case "1033":
                        return ResData.Custom2ButtonDlg1033;
                    case "1036":
                        return ResData.Custom2ButtonDlg1036;
                    case "1040":
                        return ResData.Custom2ButtonDlg1040;
                    case "1041":
                        return ResData.Custom2ButtonDlg1041;
                    case "1042":
                        return ResData.Custom2ButtonDlg1042;
                    case "1045":
                        return ResData.Custom2ButtonDlg1045;
                    case "1046":
                        return ResData.Custom2ButtonDlg1046;
                    case "1049":
                        return ResData.Custom2ButtonDlg1049;
                    case "1055":
                        return ResData.Custom2ButtonDlg1055;
                    case "2052":
                        return ResData.Custom2ButtonDlg2052;
                    case "3082":
                        return ResData.Custom2ButtonDlg3082;
                    default:
                        return ResData.Custom2ButtonDlg0;
                }
            }

            /// <summary>
            /// Returns the three-button template. Unlisted codes fall back to Custom3ButtonDlg0.
            /// </summary>
            private string GetVsd3ButtonDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.Custom3ButtonDlg1028;
                    case "1029":
                        return ResData.Custom3ButtonDlg1029;
                    case "1031":
                        return ResData.Custom3ButtonDlg1031;
                    case "1033":
                        return ResData.Custom3ButtonDlg1033;
                    case "1036":
                        return ResData.Custom3ButtonDlg1036;
                    case "1040":
                        return ResData.Custom3ButtonDlg1040;
                    case "1041":
                        return ResData.Custom3ButtonDlg1041;
                    case "1042":
                        return ResData.Custom3ButtonDlg1042;
                    case "1045":
                        return ResData.Custom3ButtonDlg1045;
                    case "1046":
                        return ResData.Custom3ButtonDlg1046;
                    case "1049":
                        return ResData.Custom3ButtonDlg1049;
                    case "1055":
                        return ResData.Custom3ButtonDlg1055;
                    case "2052":
                        return ResData.Custom3ButtonDlg2052;
                    case "3082":
                        return ResData.Custom3ButtonDlg3082;
                    default:
                        return ResData.Custom3ButtonDlg0;
                }
            }

            /// <summary>
            /// Returns the four-button template. Unlisted codes fall back to Custom4ButtonDlg0.
            /// </summary>
            private string GetVsd4ButtonDialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.Custom4ButtonDlg1028;
                    case "1029":
                        return ResData.Custom4ButtonDlg1029;
                    case "1031":
                        return ResData.Custom4ButtonDlg1031;
                    case "1033":
                        return ResData.Custom4ButtonDlg1033;
                    case "1036":
                        return ResData.Custom4ButtonDlg1036;
                    case "1040":
                        return ResData.Custom4ButtonDlg1040;
                    case "1041":
                        return ResData.Custom4ButtonDlg1041;
                    case "1042":
                        return ResData.Custom4ButtonDlg1042;
                    case "1045":
                        return ResData.Custom4ButtonDlg1045;
                    case "1046":
                        return ResData.Custom4ButtonDlg1046;
                    case "1049":
                        return ResData.Custom4ButtonDlg1049;
                    case "1055":
                        return ResData.Custom4ButtonDlg1055;
                    case "2052":
                        return ResData.Custom4ButtonDlg2052;
                    case "3082":
                        return ResData.Custom4ButtonDlg3082;
                    default:
                        return ResData.Custom4ButtonDlg0;
                }
            }

            /// <summary>
            /// Returns the first custom checkbox template. Its contents are what
            /// HandleCheckboxPropertyAndValueProperties later searches for the "CustomCheck1Dlg"
            /// marker, and unlisted codes fall back to CustomCheck1Dlg0.
            /// </summary>
            private string GetVsdCustomCheck1Dialog(string language) {
                switch (language) {
                    case "1028":
                        return ResData.CustomCheck1Dlg1028;
                    case "1029":
                        return ResData.CustomCheck1Dlg1029;
                    case "1031":
                        return ResData.CustomCheck1Dlg1031;
                    case "1033":
                        return ResData.CustomCheck1Dlg1033;
                    case "1036":
                        return ResData.CustomCheck1Dlg1036;
                    case "1040":
                        return ResData.CustomCheck1Dlg1040;
                    case "1041":
                        return ResData.CustomCheck1Dlg1041;
                    case "1042":
                        return ResData.CustomCheck1Dlg1042;
                    case "1045":
                        return ResData.CustomCheck1Dlg1045;
                    case "1046":
                        return ResData.CustomCheck1Dlg1046;
                    case "1049":
                        return ResData.CustomCheck1Dlg1049;
                    case "1055":
                        return ResData.CustomCheck1Dlg1055;
                    case "2052":
                        return ResData.CustomCheck1Dlg2052;
                    case "3082":
                        return ResData.CustomCheck1Dlg3082;
                    default:
                        return ResData.CustomCheck1Dlg0;
                }
            }
        }
    }
}
