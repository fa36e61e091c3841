/*
 * Turns a dialog's source file name and a language identifier into a form name plus localized
 * template text, and separately loads the dialog's property list from an XML node. LoadVsdContent
 * lowercases SourcePath, matches it against a fixed set of .wid file names, sets DialogName as a
 * side effect and hands off to one per-dialog getter. Each getter then picks a ResData string by
 * an exact match on the language string, and falls back to a member ending in 0 for anything
 * unlisted. An unrecognized file name leaves both DialogName and the returned text empty.
 * LoadVSDialogProps plays no part in this path and only appends to _properties.
 */
using System;
using System.Xml;
using ObroVik.Installer;

namespace ObroVik.Installer.VDProjToWiX
{
	internal partial class VDProjToWiXConverter : IDisposable
	{
		internal partial class VSDialog
		{
			/// <summary>
			/// Appends one VSDialogProperty per child node of node and passes the same language to
			/// each. The list is never cleared here, so calling this twice for the same node
			/// duplicates every entry, and a node with zero children adds nothing. No filter runs
			/// before construction, so every child node counts, whatever its node type.
			/// </summary>
			private void LoadVSDialogProps(XmlNode node, string language)
			{
				// Walking by index keeps the properties in child order after any entries already
				// present. For example, three children on an empty list become _properties entries
				// 0, 1 and 2 in document order.
				for (var i = 0; i < node.ChildNodes.Count; i++)
				{
					_properties.Add(new VSDialogProperty(node.ChildNodes[i], language));
				}
			}

			/// <summary>
			/// Returns the localized template text for the dialog named by SourcePath and records
			/// its form name in DialogName before returning, so DialogName always matches the
			/// branch that produced the result. Example: SourcePath "VsdWelcomeDlg.wid" lowercases
			/// to "vsdwelcomedlg.wid", which sets DialogName to "WelcomeForm" and returns
			/// GetVsdWelcomeDialog(language); with language "1033" that is ResData.WelcomeDlg1033.
			/// </summary>
			private string LoadVsdContent(string language)
			{
				// Lowercasing, which uses the current culture, makes the match case-insensitive,
				// but the whole string must still equal a bare file name. A value that carries a
				// folder, such as "dlg\vsdwelcomedlg.wid", matches no case and reaches the empty
				// fallback. A null SourcePath throws NullReferenceException here, before
				// DialogName is touched.
				switch (SourcePath.ToLower())
				{
					// Each branch assigns DialogName and then returns at once, so no case falls
					// through and exactly one getter runs per call.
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

					// The numbered button templates map to form names by button count: 2, 3 and 4
					// in the file name give Custom2Buttons, Custom3Buttons and Custom4Buttons.
					case "vsdcustom2buttondlg.wid":
						DialogName = "Custom2Buttons";
						return GetVsd2ButtonDialog(language);

					case "vsdcustom3buttondlg.wid":
						DialogName = "Custom3Buttons";
						return GetVsd3ButtonDialog(language);

					case "vsdcustom4buttondlg.wid":
						DialogName = "Custom4Buttons";
						return GetVsd4ButtonDialog(language);

					// The numbered check and text templates switch from digits to letters in
					// DialogName. check1, check2 and check3 become CustomCheckA, CustomCheckB and
					// CustomCheckC, and text1 to text3 become CustomTextA to CustomTextC.
					case "vsdcustomcheck1dlg.wid":
						DialogName = "CustomCheckA";
						return GetVsdCustomCheck1Dialog(language);

					case "vsdcustomcheck2dlg.wid":
						DialogName = "CustomCheckB";
						return GetVsdCustomCheck2Dialog(language);

					case "vsdcustomcheck3dlg.wid":
						DialogName = "CustomCheckC";
						return GetVsdCustomCheck3Dialog(language);

					case "vsdcustomtext1dlg.wid":
						DialogName = "CustomTextA";
						return GetVsdCustomText1Dialog(language);

					case "vsdcustomtext2dlg.wid":
						DialogName = "CustomTextB";
						return GetVsdCustomText2Dialog(language);

					case "vsdcustomtext3dlg.wid":
						DialogName = "CustomTextC";
						return GetVsdCustomText3Dialog(language);

					// File names with the admin prefix get form names with an Admin prefix and
					// dispatch to their own Admin getters rather than reusing the ones above.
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
				}

				// Reached only when no case matched, for example "mydialog.wid". Clearing
				// DialogName here stops a name left over from an earlier call on the same instance
				// from being paired with the empty result.
				DialogName = string.Empty;
				return string.Empty;
			}

			/// <summary>
			/// Compares language as an exact, case-sensitive string against fourteen identifiers
			/// and returns the ResData member carrying that suffix. Any other value, including an
			/// empty string or a padded form like " 1033", returns WelcomeDlg0.
			/// </summary>
			private string GetVsdWelcomeDialog(string language)
			{
				switch (language)
				{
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

					// A null language also lands here, because no case lists null.
					default:
						return ResData.WelcomeDlg0;
				}
			}

			/// <summary>
			/// Called from LoadVsdContent after DialogName is set to ProgressForm. It returns
			/// ResData.ProgressDlg with the matching identifier as suffix, so "2052" yields
			/// ProgressDlg2052 and "1034" yields ProgressDlg0.
			/// </summary>
			private string GetVsdProgressDialog(string language)
			{
				switch (language)
				{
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
			/// Uses the same fourteen identifiers and fallback as the welcome lookup, applied to
			/// the FinishedDlg members. The result becomes the content paired with DialogName
			/// FinishedForm.
			/// </summary>
			private string GetVsdFinishedDialog(string language)
			{
				switch (language)
				{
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
			/// Backs the ConfirmInstallForm branch. The identifier is compared as text and never
			/// parsed, so any format other than these exact digit strings, such as "01033", gets
			/// ConfirmDlg0.
			/// </summary>
			private string GetVsdConfirmDialog(string language)
			{
				switch (language)
				{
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
			/// Backs FolderForm. For language "1031" it returns ResData.FolderDlg1031, and for any
			/// identifier outside the fourteen cases it returns FolderDlg0 instead of throwing.
			/// </summary>
			private string GetVsdFolderDialog(string language)
			{
				switch (language)
				{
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
			/// Selects the EulaForm template from the LicenseDlg members. The file name and the
			/// ResData members say license while the form name says Eula, which matters when
			/// searching for where a form's text comes from.
			/// </summary>
			private string GetVsdLicenseDialog(string language)
			{
				switch (language)
				{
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
			/// Backs ReadmeForm. Adding a language here takes a new case plus a ReadmeDlg member in
			/// ResData with the same suffix for it to return; without the case, that identifier
			/// keeps getting ReadmeDlg0.
			/// </summary>
			private string GetVsdReadmeDialog(string language)
			{
				switch (language)
				{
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
			/// Backs WebFolderForm with the WebFolderDlg members. It is kept separate from the
			/// folder lookup above even though both use the same fourteen identifiers and the same
			/// kind of default.
			/// </summary>
			private string GetVsdWebFolderDialog(string language)
			{
				switch (language)
				{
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
			/// Backs SplashForm. LoadVsdContent passes its language argument through unchanged, so
			/// this switch sees exactly what the caller supplied.
			/// </summary>
			private string GetVsdSplashDialog(string language)
			{
				switch (language)
				{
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
			/// Backs the form named RegisterUserExeForm, reached from vsdregisterdlg.wid. For
			/// example, language "1049" returns RegisterDlg1049 and "1050" returns RegisterDlg0.
			/// </summary>
			private string GetVsdRegisterDialog(string language)
			{
				switch (language)
				{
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
			/// Backs CustomerInfoForm from the CustomerInfoDlg members. Like every getter here it
			/// writes no instance state, unlike LoadVsdContent, which also sets DialogName.
			/// </summary>
			private string GetVsdCustomerInfoDialog(string language)
			{
				switch (language)
				{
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
			/// Backs Custom2Buttons. The method and ResData names put the button count first, while
			/// the file name puts it after custom; vsdcustom2buttondlg.wid is what leads here.
			/// </summary>
			private string GetVsd2ButtonDialog(string language)
			{
				switch (language)
				{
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
			/// Backs Custom3Buttons. Language "1042" returns Custom3ButtonDlg1042, and an empty
			/// language string returns Custom3ButtonDlg0.
			/// </summary>
			private string GetVsd3ButtonDialog(string language)
			{
				switch (language)
				{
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
			/// Backs Custom4Buttons. The order of cases has no effect on the result, because every
			/// label is a distinct constant and each one returns at once.
			/// </summary>
			private string GetVsd4ButtonDialog(string language)
			{
				switch (language)
				{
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
			/// Backs CustomCheckA. The 1 in the method and ResData names corresponds to the letter
			/// A in DialogName.
			/// </summary>
			private string GetVsdCustomCheck1Dialog(string language)
			{
				switch (language)
				{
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

			/// <summary>
			/// Backs CustomCheckB through the CustomCheck2Dlg members. For example, "1045" returns
			/// CustomCheck2Dlg1045.
			/// </summary>
			private string GetVsdCustomCheck2Dialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.CustomCheck2Dlg1028;

					case "1029":
						return ResData.CustomCheck2Dlg1029;

					case "1031":
						return ResData.CustomCheck2Dlg1031;

					case "1033":
						return ResData.CustomCheck2Dlg1033;

					case "1036":
						return ResData.CustomCheck2Dlg1036;

					case "1040":
						return ResData.CustomCheck2Dlg1040;

					case "1041":
						return ResData.CustomCheck2Dlg1041;

					case "1042":
						return ResData.CustomCheck2Dlg1042;

					case "1045":
						return ResData.CustomCheck2Dlg1045;

					case "1046":
						return ResData.CustomCheck2Dlg1046;

					case "1049":
						return ResData.CustomCheck2Dlg1049;

					case "1055":
						return ResData.CustomCheck2Dlg1055;

					case "2052":
						return ResData.CustomCheck2Dlg2052;

					case "3082":
						return ResData.CustomCheck2Dlg3082;

					default:
						return ResData.CustomCheck2Dlg0;
				}
			}

			/// <summary>
			/// Backs CustomCheckC. Case-sensitive matching only matters for input that is not
			/// digits, and any such value goes to CustomCheck3Dlg0.
			/// </summary>
			private string GetVsdCustomCheck3Dialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.CustomCheck3Dlg1028;

					case "1029":
						return ResData.CustomCheck3Dlg1029;

					case "1031":
						return ResData.CustomCheck3Dlg1031;

					case "1033":
						return ResData.CustomCheck3Dlg1033;

					case "1036":
						return ResData.CustomCheck3Dlg1036;

					case "1040":
						return ResData.CustomCheck3Dlg1040;

					case "1041":
						return ResData.CustomCheck3Dlg1041;

					case "1042":
						return ResData.CustomCheck3Dlg1042;

					case "1045":
						return ResData.CustomCheck3Dlg1045;

					case "1046":
						return ResData.CustomCheck3Dlg1046;

					case "1049":
						return ResData.CustomCheck3Dlg1049;

					case "1055":
						return ResData.CustomCheck3Dlg1055;

					case "2052":
						return ResData.CustomCheck3Dlg2052;

					case "3082":
						return ResData.CustomCheck3Dlg3082;

					default:
						return ResData.CustomCheck3Dlg0;
				}
			}

			/// <summary>
			/// Backs CustomTextA from the CustomText1Dlg members, using the same number-to-letter
			/// pairing as the check lookups.
			/// </summary>
			private string GetVsdCustomText1Dialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.CustomText1Dlg1028;

					case "1029":
						return ResData.CustomText1Dlg1029;

					case "1031":
						return ResData.CustomText1Dlg1031;

					case "1033":
						return ResData.CustomText1Dlg1033;

					case "1036":
						return ResData.CustomText1Dlg1036;

					case "1040":
						return ResData.CustomText1Dlg1040;

					case "1041":
						return ResData.CustomText1Dlg1041;

					case "1042":
						return ResData.CustomText1Dlg1042;

					case "1045":
						return ResData.CustomText1Dlg1045;

					case "1046":
						return ResData.CustomText1Dlg1046;

					case "1049":
						return ResData.CustomText1Dlg1049;

					case "1055":
						return ResData.CustomText1Dlg1055;

					case "2052":
						return ResData.CustomText1Dlg2052;

					case "3082":
						return ResData.CustomText1Dlg3082;

					default:
						return ResData.CustomText1Dlg0;
				}
			}

			/// <summary>
			/// Backs CustomTextB. Language "1055" returns CustomText2Dlg1055, while "1055 " with a
			/// trailing space misses every case and returns CustomText2Dlg0.
			/// </summary>
			private string GetVsdCustomText2Dialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.CustomText2Dlg1028;

					case "1029":
						return ResData.CustomText2Dlg1029;

					case "1031":
						return ResData.CustomText2Dlg1031;

					case "1033":
						return ResData.CustomText2Dlg1033;

					case "1036":
						return ResData.CustomText2Dlg1036;

					case "1040":
						return ResData.CustomText2Dlg1040;

					case "1041":
						return ResData.CustomText2Dlg1041;

					case "1042":
						return ResData.CustomText2Dlg1042;

					case "1045":
						return ResData.CustomText2Dlg1045;

					case "1046":
						return ResData.CustomText2Dlg1046;

					case "1049":
						return ResData.CustomText2Dlg1049;

					case "1055":
						return ResData.CustomText2Dlg1055;

					case "2052":
						return ResData.CustomText2Dlg2052;

					case "3082":
						return ResData.CustomText2Dlg3082;

					default:
						return ResData.CustomText2Dlg0;
				}
			}

			/// <summary>
			/// Backs CustomTextC. If a language is added to the other lookups but not here, this
			/// dialog alone falls back to CustomText3Dlg0 for it.
			/// </summary>
			private string GetVsdCustomText3Dialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.CustomText3Dlg1028;

					case "1029":
						return ResData.CustomText3Dlg1029;

					case "1031":
						return ResData.CustomText3Dlg1031;

					case "1033":
						return ResData.CustomText3Dlg1033;

					case "1036":
						return ResData.CustomText3Dlg1036;

					case "1040":
						return ResData.CustomText3Dlg1040;

					case "1041":
						return ResData.CustomText3Dlg1041;

					case "1042":
						return ResData.CustomText3Dlg1042;

					case "1045":
						return ResData.CustomText3Dlg1045;

					case "1046":
						return ResData.CustomText3Dlg1046;

					case "1049":
						return ResData.CustomText3Dlg1049;

					case "1055":
						return ResData.CustomText3Dlg1055;

					case "2052":
						return ResData.CustomText3Dlg2052;

					case "3082":
						return ResData.CustomText3Dlg3082;

					default:
						return ResData.CustomText3Dlg0;
				}
			}

			/// <summary>
			/// Backs AdminWelcomeForm with the AdminWelcomeDlg members. It mirrors the non-admin
			/// welcome lookup case for case but reads a separate set of ResData entries.
			/// </summary>
			private string GetVsdAdminWelcomeDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminWelcomeDlg1028;

					case "1029":
						return ResData.AdminWelcomeDlg1029;

					case "1031":
						return ResData.AdminWelcomeDlg1031;

					case "1033":
						return ResData.AdminWelcomeDlg1033;

					case "1036":
						return ResData.AdminWelcomeDlg1036;

					case "1040":
						return ResData.AdminWelcomeDlg1040;

					case "1041":
						return ResData.AdminWelcomeDlg1041;

					case "1042":
						return ResData.AdminWelcomeDlg1042;

					case "1045":
						return ResData.AdminWelcomeDlg1045;

					case "1046":
						return ResData.AdminWelcomeDlg1046;

					case "1049":
						return ResData.AdminWelcomeDlg1049;

					case "1055":
						return ResData.AdminWelcomeDlg1055;

					case "2052":
						return ResData.AdminWelcomeDlg2052;

					case "3082":
						return ResData.AdminWelcomeDlg3082;

					default:
						return ResData.AdminWelcomeDlg0;
				}
			}

			/// <summary>
			/// Backs AdminProgressForm. Language "1036" returns AdminProgressDlg1036, and any
			/// unlisted identifier returns AdminProgressDlg0.
			/// </summary>
			private string GetVsdAdminProgressDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminProgressDlg1028;

					case "1029":
						return ResData.AdminProgressDlg1029;

					case "1031":
						return ResData.AdminProgressDlg1031;

					case "1033":
						return ResData.AdminProgressDlg1033;

					case "1036":
						return ResData.AdminProgressDlg1036;

					case "1040":
						return ResData.AdminProgressDlg1040;

					case "1041":
						return ResData.AdminProgressDlg1041;

					case "1042":
						return ResData.AdminProgressDlg1042;

					case "1045":
						return ResData.AdminProgressDlg1045;

					case "1046":
						return ResData.AdminProgressDlg1046;

					case "1049":
						return ResData.AdminProgressDlg1049;

					case "1055":
						return ResData.AdminProgressDlg1055;

					case "2052":
						return ResData.AdminProgressDlg2052;

					case "3082":
						return ResData.AdminProgressDlg3082;

					default:
						return ResData.AdminProgressDlg0;
				}
			}

			/// <summary>
			/// Backs AdminFinishedForm. It returns whatever ResData holds under the chosen name and
			/// checks nothing about that text.
			/// </summary>
			private string GetVsdAdminFinishedDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminFinishedDlg1028;

					case "1029":
						return ResData.AdminFinishedDlg1029;

					case "1031":
						return ResData.AdminFinishedDlg1031;

					case "1033":
						return ResData.AdminFinishedDlg1033;

					case "1036":
						return ResData.AdminFinishedDlg1036;

					case "1040":
						return ResData.AdminFinishedDlg1040;

					case "1041":
						return ResData.AdminFinishedDlg1041;

					case "1042":
						return ResData.AdminFinishedDlg1042;

					case "1045":
						return ResData.AdminFinishedDlg1045;

					case "1046":
						return ResData.AdminFinishedDlg1046;

					case "1049":
						return ResData.AdminFinishedDlg1049;

					case "1055":
						return ResData.AdminFinishedDlg1055;

					case "2052":
						return ResData.AdminFinishedDlg2052;

					case "3082":
						return ResData.AdminFinishedDlg3082;

					default:
						return ResData.AdminFinishedDlg0;
				}
			}

			/// <summary>
			/// Backs AdminConfirmInstallForm, the admin counterpart of ConfirmInstallForm. The
			/// default, AdminConfirmDlg0, covers identifiers outside the fourteen.
			/// </summary>
			private string GetVsdAdminConfirmDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminConfirmDlg1028;

					case "1029":
						return ResData.AdminConfirmDlg1029;

					case "1031":
						return ResData.AdminConfirmDlg1031;

					case "1033":
						return ResData.AdminConfirmDlg1033;

					case "1036":
						return ResData.AdminConfirmDlg1036;

					case "1040":
						return ResData.AdminConfirmDlg1040;

					case "1041":
						return ResData.AdminConfirmDlg1041;

					case "1042":
						return ResData.AdminConfirmDlg1042;

					case "1045":
						return ResData.AdminConfirmDlg1045;

					case "1046":
						return ResData.AdminConfirmDlg1046;

					case "1049":
						return ResData.AdminConfirmDlg1049;

					case "1055":
						return ResData.AdminConfirmDlg1055;

					case "2052":
						return ResData.AdminConfirmDlg2052;

					case "3082":
						return ResData.AdminConfirmDlg3082;

					default:
						return ResData.AdminConfirmDlg0;
				}
			}

			/// <summary>
			/// Backs AdminFolderForm. For example, "3082" returns AdminFolderDlg3082 and "2057"
			/// returns AdminFolderDlg0.
			/// </summary>
			private string GetVsdAdminFolderDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminFolderDlg1028;

					case "1029":
						return ResData.AdminFolderDlg1029;

					case "1031":
						return ResData.AdminFolderDlg1031;

					case "1033":
						return ResData.AdminFolderDlg1033;

					case "1036":
						return ResData.AdminFolderDlg1036;

					case "1040":
						return ResData.AdminFolderDlg1040;

					case "1041":
						return ResData.AdminFolderDlg1041;

					case "1042":
						return ResData.AdminFolderDlg1042;

					case "1045":
						return ResData.AdminFolderDlg1045;

					case "1046":
						return ResData.AdminFolderDlg1046;

					case "1049":
						return ResData.AdminFolderDlg1049;

					case "1055":
						return ResData.AdminFolderDlg1055;

					case "2052":
						return ResData.AdminFolderDlg2052;

					case "3082":
						return ResData.AdminFolderDlg3082;

					// Unlisted identifiers, null included, land here.
					default:
						return ResData.AdminFolderDlg0;
				}
			}
		}
	}
}
