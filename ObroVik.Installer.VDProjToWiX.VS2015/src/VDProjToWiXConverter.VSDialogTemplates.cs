/*
 * Localized dialog templates are picked here by language code and then edited as text. Each
 * template getter compares the language string with fourteen fixed codes and falls back to the
 * matching "Dlg0" resource for any other value, including null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

namespace ObroVik.Installer.VDProjToWiX
{
	internal partial class VDProjToWiXConverter : IDisposable
	{
		#region UiDialog support classes
		internal partial class VSDialog
		{
			/// <summary>
			/// Exact, case-sensitive match on the code string, so "1033" matches but " 1033" or
			/// "01033" gets the CustomCheck2Dlg0 fallback. A null language also lands in default,
			/// because a null string matches no case.
			/// </summary>
			private string GetVsdCustomCheck2Dialog(string language)
			{
				// The switch on a string compares with ordinal equality, the same test as ==, so
				// the current culture never changes which case is taken, and nothing is trimmed or
				// parsed as a number before the compare.
				switch (language)
				{
					// Each case returns at once, so there is no fall-through and the order of the
					// cases has no effect on the result; they are kept in rising numeric order,
					// which a new case can follow.
					case "1028":
						return ResData.CustomCheck2Dlg1028;
					case "1029":
						return ResData.CustomCheck2Dlg1029;
					case "1031":
						return ResData.CustomCheck2Dlg1031;
					// Worked example: a language of "1033" stops at this case and returns
					// ResData.CustomCheck2Dlg1033, while "1034" matches none of the listed cases
					// and goes on to the default.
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
					// The switch itself never throws for an unknown code. Every input, including a
					// code that has no translation in the resources, still gets a template back
					// from this branch.
					default:
						return ResData.CustomCheck2Dlg0;
				}
			}
			/// <summary>
			/// Same fourteen codes and fallback rule as the CustomCheck2 lookup, returning the
			/// CustomCheck3 resource for the code.
			/// </summary>
			private string GetVsdCustomCheck3Dialog(string language)
			{
				// Each getter keeps its own copy of the code list. Adding a language therefore
				// means adding the same case to every getter in this class, or the getter that
				// lacks it quietly returns its Dlg0 template for that code.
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
					// This default returns CustomCheck3Dlg0, not a CustomCheck2 resource, so a
					// fallback always stays within the dialog it was asked for.
					default:
						return ResData.CustomCheck3Dlg0;
				}
			}

			/// <summary>
			/// Returns the CustomText1 resource for one of the fourteen codes, else
			/// CustomText1Dlg0.
			/// </summary>
			private string GetVsdCustomText1Dialog(string language)
			{
				// Every ResData member named in these cases is read as a member, so it must exist
				// when the code is built. Renaming a resource without updating its case stops
				// compilation instead of failing at run time.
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
						// An integer language must become a plain digit string before it reaches
						// this switch, because 1033 formatted with a group separator, as "1,033",
						// would fall back to CustomText1Dlg0.
						return ResData.CustomText1Dlg0;
				}
			}

			/// <summary>
			/// Returns the CustomText2 template; an unmatched or null code yields CustomText2Dlg0.
			/// </summary>
			private string GetVsdCustomText2Dialog(string language)
			{
				// When the getters are called with the same language string, they all resolve it
				// against the same list of codes. A listed code gets a coded resource from each of
				// them.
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
					// For example, "2052" returns CustomText2Dlg2052, while an unlisted code such
					// as "2057" reaches this line and returns CustomText2Dlg0.
					default:
						return ResData.CustomText2Dlg0;
				}
			}
			/// <summary>
			/// Returns the CustomText3 template by exact code match, with CustomText3Dlg0 as the
			/// fallback.
			/// </summary>
			private string GetVsdCustomText3Dialog(string language)
			{
				// The method reads no field of VSDialog and changes nothing, so the order in which
				// the dialog getters are called does not matter.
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
						// An unlisted code and a listed code with stray spacing both end here, so
						// the result alone does not show whether the fallback was used unless it
						// is compared with CustomText3Dlg0.
						return ResData.CustomText3Dlg0;
				}
			}

			/// <summary>
			/// AdminWelcome lookup; all Admin getters below use the same code list and the same
			/// "Dlg0" fallback.
			/// </summary>
			private string GetVsdAdminWelcomeDialog(string language)
			{
				// The Admin getters take the same language string as the Custom ones, so one code
				// value can be passed to every getter in turn.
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
						// Any code outside the list returns AdminWelcomeDlg0 here, the same way
						// the Custom getters fall back.
						return ResData.AdminWelcomeDlg0;
				}
			}

			/// <summary>
			/// Returns the AdminProgress resource for the code, else AdminProgressDlg0.
			/// </summary>
			private string GetVsdAdminProgressDialog(string language)
			{
				// .NET strings are immutable, so later text edits on a returned template produce
				// new strings and leave the ResData value unchanged for the next lookup.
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
						// For example, "1034" is not listed, so it reaches this default and gets
						// AdminProgressDlg0.
						return ResData.AdminProgressDlg0;
				}
			}

			/// <summary>
			/// Returns the AdminFinished resource for the code, else AdminFinishedDlg0.
			/// </summary>
			private string GetVsdAdminFinishedDialog(string language)
			{
				// The code table matches the other getters case for case. Keeping it identical
				// stops a language from being localized for one Admin dialog but falling back for
				// another.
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
						// Unmatched codes get AdminFinishedDlg0, the finished-dialog counterpart
						// of the other Dlg0 fallbacks.
						return ResData.AdminFinishedDlg0;
				}
			}

			/// <summary>
			/// Returns the AdminConfirm resource for the code, else AdminConfirmDlg0.
			/// </summary>
			private string GetVsdAdminConfirmDialog(string language)
			{
				// Here too each case maps a code to the resource whose name ends in that same
				// code, so AdminConfirmDlg plus the code names the property to return.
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
						// The default returns AdminConfirmDlg0 for every value that is not one of
						// the listed strings.
						return ResData.AdminConfirmDlg0;
				}
			}

			/// <summary>
			/// Returns the AdminFolder resource for the code, else AdminFolderDlg0.
			/// </summary>
			private string GetVsdAdminFolderDialog(string language)
			{
				// With the same switch shape as the getters above, a change to the set of codes
				// has to be made here as well.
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
					default:
						// Like every other getter, this one returns its Dlg0 resource, here
						// AdminFolderDlg0, for anything outside the listed codes. Every dialog
						// therefore needs a Dlg0 entry in ResData.
						return ResData.AdminFolderDlg0;
				}
			}
		}

		#endregion UiDialog support classes
	}
}
