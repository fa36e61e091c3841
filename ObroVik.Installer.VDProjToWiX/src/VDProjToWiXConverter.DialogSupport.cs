/*
 * The fetched dialog templates are changed with the substring helpers here. Binary and
 * custom action entries are also collected here and rendered as installer markup lines.
 * VSDialogProperty turns an XML element's attributes into
 * escaped name/value pairs. MsiBinaries and MsiCustomActions hold entries that ToXml renders one
 * line each, and both keep each item's _owner pointing at the collection that currently holds it.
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
			/// Returns the AdminLicense resource for the code, else AdminLicenseDlg0.
			/// </summary>
			private string GetVsdAdminLicenseDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminLicenseDlg1028;
					case "1029":
						return ResData.AdminLicenseDlg1029;
					case "1031":
						return ResData.AdminLicenseDlg1031;
					case "1033":
						return ResData.AdminLicenseDlg1033;
					case "1036":
						return ResData.AdminLicenseDlg1036;
					case "1040":
						return ResData.AdminLicenseDlg1040;
					case "1041":
						return ResData.AdminLicenseDlg1041;
					case "1042":
						return ResData.AdminLicenseDlg1042;
					case "1045":
						return ResData.AdminLicenseDlg1045;
					case "1046":
						return ResData.AdminLicenseDlg1046;
					case "1049":
						return ResData.AdminLicenseDlg1049;
					case "1055":
						return ResData.AdminLicenseDlg1055;
					case "2052":
						return ResData.AdminLicenseDlg2052;
					case "3082":
						return ResData.AdminLicenseDlg3082;
					default:
						return ResData.AdminLicenseDlg0;
				}
			}

			/// <summary>
			/// Returns the AdminReadme resource for the code, else AdminReadmeDlg0.
			/// </summary>
			private string GetVsdAdminReadmeDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminReadmeDlg1028;
					case "1029":
						return ResData.AdminReadmeDlg1029;
					case "1031":
						return ResData.AdminReadmeDlg1031;
					case "1033":
						return ResData.AdminReadmeDlg1033;
					case "1036":
						return ResData.AdminReadmeDlg1036;
					case "1040":
						return ResData.AdminReadmeDlg1040;
					case "1041":
						return ResData.AdminReadmeDlg1041;
					case "1042":
						return ResData.AdminReadmeDlg1042;
					case "1045":
						return ResData.AdminReadmeDlg1045;
					case "1046":
						return ResData.AdminReadmeDlg1046;
					case "1049":
						return ResData.AdminReadmeDlg1049;
					case "1055":
						return ResData.AdminReadmeDlg1055;
					case "2052":
						return ResData.AdminReadmeDlg2052;
					case "3082":
						return ResData.AdminReadmeDlg3082;
					default:
						return ResData.AdminReadmeDlg0;
				}
			}

			/// <summary>
			/// Returns the AdminWebFolder resource for the code, else AdminWebFolderDlg0.
			/// </summary>
			private string GetVsdAdminWebFolderDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminWebFolderDlg1028;
					case "1029":
						return ResData.AdminWebFolderDlg1029;
					case "1031":
						return ResData.AdminWebFolderDlg1031;
					case "1033":
						return ResData.AdminWebFolderDlg1033;
					case "1036":
						return ResData.AdminWebFolderDlg1036;
					case "1040":
						return ResData.AdminWebFolderDlg1040;
					case "1041":
						return ResData.AdminWebFolderDlg1041;
					case "1042":
						return ResData.AdminWebFolderDlg1042;
					case "1045":
						return ResData.AdminWebFolderDlg1045;
					case "1046":
						return ResData.AdminWebFolderDlg1046;
					case "1049":
						return ResData.AdminWebFolderDlg1049;
					case "1055":
						return ResData.AdminWebFolderDlg1055;
					case "2052":
						return ResData.AdminWebFolderDlg2052;
					case "3082":
						return ResData.AdminWebFolderDlg3082;
					default:
						return ResData.AdminWebFolderDlg0;
				}
			}

			/// <summary>
			/// Returns the AdminSplash resource for the code, else AdminSplashDlg0.
			/// </summary>
			private string GetVsdAdminSplashDialog(string language)
			{
				switch (language)
				{
					case "1028":
						return ResData.AdminSplashDlg1028;
					case "1029":
						return ResData.AdminSplashDlg1029;
					case "1031":
						return ResData.AdminSplashDlg1031;
					case "1033":
						return ResData.AdminSplashDlg1033;
					case "1036":
						return ResData.AdminSplashDlg1036;
					case "1040":
						return ResData.AdminSplashDlg1040;
					case "1041":
						return ResData.AdminSplashDlg1041;
					case "1042":
						return ResData.AdminSplashDlg1042;
					case "1045":
						return ResData.AdminSplashDlg1045;
					case "1046":
						return ResData.AdminSplashDlg1046;
					case "1049":
						return ResData.AdminSplashDlg1049;
					case "1055":
						return ResData.AdminSplashDlg1055;
					case "2052":
						return ResData.AdminSplashDlg2052;
					case "3082":
						return ResData.AdminSplashDlg3082;
					default:
						return ResData.AdminSplashDlg0;
				}
			}

			/// <summary>
			/// Removes a substring from a string. 
			/// </summary>
			private void RemoveSubstring(ref string str, string signature)
			{
				// String.Replace removes every occurrence, not just the first. An empty signature
				// throws ArgumentException and a null one throws ArgumentNullException.
				str = str.Replace(signature, string.Empty);
			}
			/// <summary>
			/// Replace a single-line (usually, one) substring inside the string
			/// </summary>
			private void ReplaceSubstring(ref string str, string signature, string value)
			{
				// Every occurrence is replaced, however many there are. Passing a null value
				// removes the signature text instead of inserting anything.
				str = str.Replace(signature, value);
			}
			/// <summary>
			/// Replaces substring(s) from the StartSignature to the EndSignature with Value
			/// Replacement is executed in a loop, might be dangerous
			/// </summary>
			/// <param name="str">String with the source text</param>
			/// <param name="startSignature">start signature location in str</param>
			/// <param name="endSignature">end signature location in str, searched for after the start signature</param>
			/// <param name="value">new substring</param>
			private void ReplaceSubstring(ref string str, string startSignature, string endSignature, string value)
			{
				// The counter caps the loop at 101 passes. If a start marker has no end marker
				// after it, nothing is removed on that pass, so only this cap ends the loop.
				int step = 0; // if something goes wrong, this might be an infinite loop
				// Each pass rewrites only the first start..end span. The loop repeats until no
				// start marker is left or the cap is reached.
				while (str.Contains(startSignature))
				{
					int startIndex = str.IndexOf(startSignature);
					// The end marker is searched for only after the whole start marker, so a start
					// marker's own text is never taken as its end. Example with start "[", end
					// "]", value "Z": "a[x]b[y]c" becomes "aZb[y]c" on the first pass, then
					// "aZbZc" on the second.
					int endIndex = str.IndexOf(endSignature, startIndex + startSignature.Length);
					if (startIndex >= 0 && endIndex >= 0)
					{
						// The removed length runs from the first character of the start marker
						// through the last character of the end marker. With startIndex 1 and
						// endIndex 3 in "a[x]b", 3 - 1 + 1 = 3 characters "[x]" are cut.
						str = str.Remove(startIndex, endIndex - startIndex + endSignature.Length);
						str = str.Insert(startIndex, value);
					}
					step = step + 1;
					if (step > 100)
					{
						// Writes the partly edited string, both markers and the value to the trace
						// listeners so the case can be inspected. The string keeps every
						// replacement made before the break.
						Trace.WriteLine("*** ReplaceSubstring: " + Environment.NewLine + str + Environment.NewLine + startSignature + Environment.NewLine + endSignature + Environment.NewLine + value);
						break;
					}
				}

			}
		}

		/// <summary>
		/// Holds a snapshot of one XML element's name and its attributes in document order, for
		/// reading dialog settings without keeping the node.
		/// </summary>
		internal class VSDialogProperty
		{
			internal string Name { get; set; }
			internal List<KeyValuePair<string, string>> Properties { get; set; }

			internal VSDialogProperty(XmlNode node, string language)
			{
				Name = node.Name;
				Properties = new List<KeyValuePair<string, string>>();
				// Expects an element node. XmlNode.Attributes is null for other node types, which
				// makes Count throw here.
				for (int i = 0; i < node.Attributes.Count; i++)
				{
					// Only the values are escaped, so a stored value can be pasted straight into
					// markup text. Attribute names are kept as they are.
					Properties.Add(new KeyValuePair<string, string>(
						node.Attributes[i].Name, XmlEncode(node.Attributes[i].Value)));
				}
			}
			/// <summary>
			/// The search ignores case by lowercasing both sides, and the first match wins. A
			/// missing name returns an empty string, so an absent attribute and an empty one look
			/// the same to callers. A null propName throws.
			/// </summary>
			internal string FindPropValue(string propName)
			{
				foreach (KeyValuePair<string, string> kv in Properties)
				{
					if (kv.Key.ToLower() == propName.ToLower())
					{
						return kv.Value;
					}
				}
				return string.Empty;
			}

			private string XmlEncode(string value)
			{
				// "&" is escaped first so the entities added afterwards are not escaped again.
				// "<a&b>" becomes "&lt;a&amp;b&gt;", whereas escaping "&" last would turn "&lt;"
				// into "&amp;lt;".
				return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("\'", "&apos;");
			}
		}
		/// <summary>
		/// Pairs a binary Id with its source path. _owner is set and cleared by MsiBinaries only as
		/// the item is added or removed.
		/// </summary>
		internal class MsiBinary
		{
			internal MsiBinaries _owner;
			/// <summary>
			/// The list object is created once and exposed through usedIn without a setter. Callers
			/// add the dialogs that reference this binary to it directly.
			/// </summary>
			private List<VSDialog> _usedIn = new List<VSDialog>();
			internal MsiBinary(string id, string sourcePath)
			{
				Id = id;
				SourceFile = sourcePath;
			}
			internal string Id { get; set; }
			internal string SourceFile { get; set; }
			internal List<VSDialog> usedIn
			{
				get { return _usedIn; }
			}
		}
		/// <summary>
		/// Overrides the Collection hooks so every path that adds or removes an item also keeps
		/// that item's _owner back-reference in step.
		/// </summary>
		internal class MsiBinaries : System.Collections.ObjectModel.Collection<MsiBinary>
		{
			/// <summary>
			/// Linear scan with ordinal, case-sensitive equality that returns the first match. With
			/// duplicate Ids the earliest one wins, and null means none was found.
			/// </summary>
			internal MsiBinary FindById(string id)
			{
				foreach (MsiBinary binary in this)
				{
					if (id == binary.Id)
					{
						return binary;
					}
				}
				return null;
			}
			/// <summary>
			/// Compares paths as plain strings, so paths that differ only in case or in separators
			/// count as different binaries.
			/// </summary>
			internal MsiBinary FindBySourcePath(string sourcePath)
			{
				foreach (MsiBinary binary in this)
				{
					if (sourcePath == binary.SourceFile)
					{
						return binary;
					}
				}
				return null;

			}
			/// <summary>
			/// Emits one four-space-indented Binary line per item, in collection order. Id and
			/// SourceFile are inserted without escaping, so they must already be valid attribute
			/// text. An empty collection yields an empty string.
			/// </summary>
			internal string ToXml()
			{
				string result = string.Empty;

				foreach (MsiBinary binary in this)
				{
					result += "    <Binary Id=\"" + binary.Id + "\" SourceFile=\"" + binary.SourceFile + "\" />" + Environment.NewLine;
				}

				return result;
			}
			/// <summary>
			/// Owners are detached before base.ClearItems, because after that call the items can no
			/// longer be enumerated.
			/// </summary>
			protected override void ClearItems()
			{
				foreach (MsiBinary binary in this)
				{
					if (binary != null)
					{
						binary._owner = null;
					}
				}

				base.ClearItems();
			}

			/// <summary>
			/// The owner is set only after base.InsertItem succeeds, so an out-of-range index
			/// throws before the item is marked as owned.
			/// </summary>
			protected override void InsertItem(int index, MsiBinary item)
			{
				base.InsertItem(index, item);

				if (item != null)
				{
					item._owner = this;
				}

			}
			/// <summary>
			/// The item is detached while it can still be reached by index, before the base removal
			/// shifts the list.
			/// </summary>
			protected override void RemoveItem(int index)
			{
				if (this[index] != null)
				{
					this[index]._owner = null;
				}

				base.RemoveItem(index);
			}

			/// <summary>
			/// Detaches the old item first and attaches the new one last. Setting an item onto its
			/// own slot therefore still leaves it owned.
			/// </summary>
			protected override void SetItem(int index, MsiBinary item)
			{
				if (this[index] != null)
				{
					this[index]._owner = null;
				}

				base.SetItem(index, item);

				if (item != null)
				{
					item._owner = this;
				}
			}
		}

		/// <summary>
		/// The type decides how the constructor maps its three string arguments and which attribute
		/// form MsiCustomActions.ToXml writes.
		/// </summary>
		internal enum MsiCustomType
		{
			Binary = 0,
			Property = 1,
			UIProperty = 2,
			Error = 3
		}

		internal class MsiCustomAction
		{
			internal MsiCustomActions _owner;
			private List<VSDialog> _usedIn = new List<VSDialog>();
			/// <summary>
			/// Reuses three positional strings by type. For Binary they become BinaryKey,
			/// ExeCommand and Return. For Property and UIProperty they become Property, Value and
			/// ExecuteSequence. For Error only the first becomes Property and the other two are
			/// ignored. Properties not mapped for a type stay null.
			/// </summary>
			internal MsiCustomAction(MsiCustomType type,
				string id, string binaryKey, string exeCommand, string ret)
			{
				Type = type;
				Id = id;
				if (type == MsiCustomType.Binary)
				{
					BinaryKey = binaryKey;
					ExeCommand = exeCommand;
					Return = ret;
				}
				if (type == MsiCustomType.Property || type == MsiCustomType.UIProperty)
				{
					Property = binaryKey;
					Value = exeCommand;
					ExecuteSequence = ret;
				}
				if (type == MsiCustomType.Error)
				{
					Property = binaryKey;
				}

			}
			internal MsiCustomType Type { get; set; }
			internal string Id { get; set; }
			internal string BinaryKey { get; set; }
			internal string ExeCommand { get; set; }
			internal string Return { get; set; }
			internal string Property { get; set; }
			internal string Value { get; set; }
			internal string ExecuteSequence { get; set; }
			/// <summary>
			/// Like MsiBinary.usedIn, this is a fixed list instance that callers fill with the
			/// dialogs using this action.
			/// </summary>
			internal List<VSDialog> usedIn
			{
				get { return _usedIn; }
			}
		}

		/// <summary>
		/// Keeps the same _owner bookkeeping as MsiBinaries, and adds rendering that depends on the
		/// entry type.
		/// </summary>
		internal class MsiCustomActions : System.Collections.ObjectModel.Collection<MsiCustomAction>
		{

			/// <summary>
			/// Writes one line per action, in collection order, with values inserted unescaped.
			/// Property and UIProperty produce the same markup. A null item throws when its Type is
			/// read.
			/// </summary>
			internal string ToXml()
			{
				string result = string.Empty;

				for (int i = 0; i < this.Count; i++)
				{
					if (this[i].Type == MsiCustomType.Binary)
					{
						result += "    <CustomAction Id=\"" + this[i].Id +
								   "\" BinaryKey=\"" + this[i].BinaryKey +
								   "\" ExeCommand=\"" + this[i].ExeCommand +
							   "\" Return=\"" + this[i].Return + "\" />" + Environment.NewLine;
					}
					if (this[i].Type == MsiCustomType.Property || this[i].Type == MsiCustomType.UIProperty)
					{
						// The Execute attribute is written only when ExecuteSequence has text.
						// Both null and "" give the three-attribute form.
						if (string.IsNullOrEmpty(this[i].ExecuteSequence))
						{
							result += "    <CustomAction Id=\"" + this[i].Id +
									   "\" Property=\"" + this[i].Property +
									   "\" Value=\"" + this[i].Value + "\" />" + Environment.NewLine;
						}
						else
						{
							// Example: Id "CA1", Property "P", Value "v", ExecuteSequence
							// "immediate" gives <CustomAction Id="CA1" Property="P" Value="v"
							// Execute="immediate" />.
							result += "    <CustomAction Id=\"" + this[i].Id +
									   "\" Property=\"" + this[i].Property +
									   "\" Value=\"" + this[i].Value +
								"\" Execute=\"" + this[i].ExecuteSequence + "\" />" + Environment.NewLine;
						}
					}
					if (this[i].Type == MsiCustomType.Error)
					{
						// The property name is wrapped in square brackets. Property "ERRMSG"
						// renders as Error="[ERRMSG]".
						result += "    <CustomAction Id=\"" + this[i].Id +
								   "\" Error=\"[" + this[i].Property + "]\" />" + Environment.NewLine;
					}
				}
				return result;
			}
			/// <summary>
			/// Owners are cleared before base.ClearItems empties the list, for the same reason as
			/// in MsiBinaries.
			/// </summary>
			protected override void ClearItems()
			{
				foreach (MsiCustomAction action in this)
				{
					if (action != null)
					{
						action._owner = null;
					}
				}

				base.ClearItems();
			}

			/// <summary>
			/// The owner is set only after a successful base insert.
			/// </summary>
			protected override void InsertItem(int index, MsiCustomAction item)
			{
				base.InsertItem(index, item);

				if (item != null)
				{
					item._owner = this;
				}

			}
			/// <summary>
			/// Detaches the owner before the item leaves the list.
			/// </summary>
			protected override void RemoveItem(int index)
			{
				if (this[index] != null)
				{
					this[index]._owner = null;
				}

				base.RemoveItem(index);
			}

			/// <summary>
			/// Detaches the replaced action, then attaches the new one.
			/// </summary>
			protected override void SetItem(int index, MsiCustomAction item)
			{
				if (this[index] != null)
				{
					this[index]._owner = null;
				}

				base.SetItem(index, item);

				if (item != null)
				{
					item._owner = this;
				}
			}
		}

		#endregion UiDialog support classes
	}
}
