/*
 * Holds the data types the converter fills while it reads a setup project: files, shortcuts,
 * registry keys and values, file types and verbs, references, searches, launch conditions and
 * custom actions. It also holds a case-insensitive string comparer and the wizard-dialog model.
 * VSDialogs owns the VSDialog objects, keeps each dialog's back-reference to it, and holds one
 * binary list and one custom-action list that every dialog shares. Each VSDialog reads its XML
 * attributes, loads a template text for its language, collects its child properties, and then runs
 * Handle methods that rewrite placeholders in that text in place. File-based handlers look ids up
 * in the converter's fileList, so that list must be filled before any dialog is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Diagnostics;
using System.Globalization;
using ObroVik.Installer.VDProjToWiX;
using System.Linq;

namespace ObroVik.Installer.VDProjToWiX
{
	internal partial class VDProjToWiXConverter : IDisposable
	{
		#region Classes
		private partial class FileProperties : IDisposable
		{
            /// <summary>
            /// Only sets the disposed flag and releases nothing else. Repeated calls do no harm
            /// because the flag is checked first.
            /// </summary>
            public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
                // Runs on every call, so the collector never finalizes an instance once it has
                // been disposed.
                GC.SuppressFinalize(this);
            }
		}

		/// <summary>
		/// Plain data holder for one shortcut. Every string field starts empty rather than null, so
		/// later code can concatenate or compare it without null checks. Dispose, and the finalizer
		/// that calls it, only set the flag.
		/// </summary>
		private class ShortcutProperties : IDisposable
        {
			private bool disposed = false;
			public string Id = string.Empty;
			public string Name = string.Empty;
			public string Arguments = string.Empty;
			public string Folder = string.Empty;
			public string FolderProperty = string.Empty;
			public string Description = string.Empty;
			public string ShowCmd = string.Empty;	//NORMAL, SHOWMINNOACTIVE, SHOWMAXIMIZED, SHOWNORMAL
			public string TargetFileId = string.Empty;
			public string TargetFolderId = string.Empty;
			public string WorkingFolder = string.Empty;
			public string WorkingFolderProperty = string.Empty;
			/// <summary>
			/// Starts at "0" rather than empty, so an icon index is always present even when the
			/// project gives none.
			/// </summary>
			public string IconIndex = "0";
			public string IconId = string.Empty;
			public bool Transitive = false;
			/// <summary>
			/// The icon file entry for the shortcut. Unlike the string fields, it stays null until
			/// it is assigned.
			/// </summary>
			public VDProjToWiXConverter.FileProperties Icon;

			~ShortcutProperties()
			{
				Dispose();
			}

			public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true; 
                }
				GC.SuppressFinalize(this);
            }
        }

		/// <summary>
		/// One registry key and the values written under it. ValueList is created with the object,
		/// so values can be appended at once without a null check.
		/// </summary>
		private class RegistryKeyProperties : IDisposable
        {
			private bool disposed = false;
			public string Id = string.Empty;
			public string RootKeyName = string.Empty; // HKCU, HKCR, HKLM, HKMU
			public string Name = string.Empty;
			public string Condition = string.Empty;
			public bool AlwaysCreate = false;
			public List<VDProjToWiXConverter.RegistryValueProperties> ValueList = new List<VDProjToWiXConverter.RegistryValueProperties>();
			public bool Transitive = false;
			public bool DeleteAtUninstall = false;
			~RegistryKeyProperties()
			{
				Dispose();
			}

			public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
				GC.SuppressFinalize(this);
            }
		}

		/// <summary>
		/// A single value under a RegistryKeyProperties key. Its type is kept as text, as the
		/// trailing comment lists.
		/// </summary>
		private class RegistryValueProperties : IDisposable
        {
			private bool disposed = false;
			public string Id = string.Empty;
			public string Name = string.Empty;
			public string Condition = string.Empty;
			public string ValueType = string.Empty;	//string, integer, binary
			public string Value = string.Empty;
			public bool Transitive = false;

			~RegistryValueProperties()
			{
				Dispose();
			}
			public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
				GC.SuppressFinalize(this);
            }
		}

		/// <summary>
		/// One file association: its extension, MIME type, icon source and the verbs in VerbList,
		/// which starts empty and is ready for appending.
		/// </summary>
		private class FileTypeProperties : IDisposable
		{
			private bool disposed = false;
			public string Name = string.Empty;
			public string Description = string.Empty;
			public string Extension = string.Empty;
			public string MIME = string.Empty;

			public string IconFileId = string.Empty;
			public string IconIndex = string.Empty;
			public string IconId = string.Empty;

			public List<VDProjToWiXConverter.VerbProperties> VerbList = new List<VDProjToWiXConverter.VerbProperties>();

			~FileTypeProperties()
			{
				Dispose();
			}

			public void Dispose()
			{
				if (!this.disposed)
				{
					this.disposed = true;
				}
				GC.SuppressFinalize(this);
			}
		}

		private class VerbProperties : IDisposable
		{
			private bool disposed = false;
			public string Command = string.Empty;
			public string Verb = string.Empty;
			public string Argument = string.Empty;
			/// <summary>
			/// Order is text and starts at "0", so a verb with no order read from the project still
			/// carries a value.
			/// </summary>
			public string Order = "0";

			~VerbProperties()
			{
				Dispose();
			}

			public void Dispose()
			{
				if (!this.disposed)
				{
					this.disposed = true;
				}
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// One reference from the setup project. The FileProperties it wraps is supplied at
		/// construction and kept in fileRef.
		/// </summary>
		private class ReferenceProperties : IDisposable
		{
			private bool disposed = false;
			public string Include = string.Empty;
			public string ProjectReferenceName = string.Empty;
			public string ProjectName = string.Empty;
			public string ProjectGuid = string.Empty;
			public string OutputGroups = string.Empty;
			public FileProperties fileRef;

			public ReferenceProperties(FileProperties file)
			{
				this.fileRef = file;
			}

			~ReferenceProperties()
			{
				Dispose();
			}
			public void Dispose()
			{
				if (!this.disposed)
				{
					this.disposed = true;
				}
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// One search entry. Type is fixed at construction; the registry, folder and file criteria
		/// fields all start empty.
		/// </summary>
		private class LocatorProperties : IDisposable
		{
			private bool disposed = false;
			public string Id = string.Empty;
			public string Type = string.Empty;
			public string Name = string.Empty;
			public string ComponentId = string.Empty;
			public string Property = string.Empty;
			public string Root = string.Empty;	// msidbRegistryRootClassesRoot	msidbRegistryRootLocalMachine	msidbRegistryRootCurrentUser	msidbRegistryRootUsers
			public string RegKey = string.Empty;
			public string Value = string.Empty;
			public string Folder = string.Empty;
			public string Depth = string.Empty;
			public string FileName = string.Empty;
			public string MinVersion = string.Empty;
			public string MaxVersion = string.Empty;
			public string MinSize = string.Empty;
			public string MaxSize = string.Empty;
			public string MinDate = string.Empty;
			public string MaxDate = string.Empty;
			public string Languages = string.Empty;

			public LocatorProperties(string type)
			{
				this.Type = type;
			}

			~LocatorProperties()
			{
				Dispose();
			}

			public void Dispose()
			{
				if (!this.disposed)
				{
					this.disposed = true;
				}
				GC.SuppressFinalize(this);
			}

		}

		/// <summary>
		/// One launch condition with its message, install location and framework version fields.
		/// AllowLaterVersions starts false.
		/// </summary>
		private class LaunchConditionProperties : IDisposable
		{
			private bool disposed = false;
			public string Id = string.Empty;
			public string Name = string.Empty;
			public string Condition = string.Empty;
			public string Message = string.Empty;
			public string InstallUrl = string.Empty;
			public string FrameworkVersion = string.Empty;
			public string ShortFrameworkVersion = string.Empty;
			public string FrameworkProfile = string.Empty;
			public bool AllowLaterVersions = false;
			
			~LaunchConditionProperties()
			{
				Dispose();
			}

			public void Dispose()
			{
				if (!this.disposed)
				{
					this.disposed = true;
				}
				GC.SuppressFinalize(this);
			}
		}


		/// <summary>
		/// One custom action read from the project. InstallerClass starts false, and every other
		/// field starts empty.
		/// </summary>
		private class CustomActionProperties : IDisposable
		{
			private bool disposed = false;
			public bool InstallerClass = false;
			public string Id = string.Empty;
			public string Name = string.Empty;
			public string Condition = string.Empty;
			public string Object = string.Empty;
			public string FileType = string.Empty;
			public string InstallAction = string.Empty;
			public string Arguments = string.Empty;
			public string EntryPoint = string.Empty;
			public string Sequence = string.Empty;
			public string Identifier = string.Empty;
			public string CustomActionData = string.Empty;

            ~CustomActionProperties()
            {
                Dispose();
            }

            public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
                GC.SuppressFinalize(this);
            }

		}

		/// <summary>
		/// Custom-action data for a folder property. IsRetargetable and AlreadyAdded both start
		/// false, and the strings start empty.
		/// </summary>
		private class FolderCustomActionProperties : IDisposable
		{
			private bool disposed = false;
			public bool IsRetargetable = false;
			public bool AlreadyAdded = false;
			public string Id = string.Empty;
			public string DisplayName = string.Empty;
			public string Property = string.Empty;
			public string Value = string.Empty;
			public string Execute = string.Empty;
			public string Condition = string.Empty;
			public string Sequence = string.Empty;
			public string BeforeActionName = string.Empty;
			public string BinaryKey = string.Empty;
			public string DllEntry = string.Empty;

            ~FolderCustomActionProperties()
            {
                Dispose();
            }

            public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
                GC.SuppressFinalize(this);
            }
		}

		/// <summary>
		/// Compares strings without regard to case. Equals uses CaseInsensitiveComparer with the
		/// invariant culture or a supplied culture, while GetHashCode lowercases with the invariant
		/// culture. Strings that Equals treats as equal must also hash alike, or dictionary and set
		/// lookups will not find them.
		/// </summary>
		private class IsDirectoryEqual : IEqualityComparer<string>
		{
			public IsDirectoryEqual()
			{
				myComparer = CaseInsensitiveComparer.DefaultInvariant;
			}

			public IsDirectoryEqual(CultureInfo myCulture)
			{
			  myComparer = new CaseInsensitiveComparer(myCulture);
			}

			/// <summary>
			/// Compare returns 0 for text that is equal ignoring case, so "Program Files" and
			/// "PROGRAM FILES" give true. Two nulls compare equal; a null against a string does
			/// not.
			/// </summary>
			public bool Equals(string x, string y)
			{
				if (myComparer.Compare(x, y ) == 0)
				{
					return true;
				}
				else
				{
					return false;
				}
			}

			public int GetHashCode(string obj)
			{
				// ToLowerInvariant throws NullReferenceException on a null key, so null must never be
				// hashed through this comparer.
				return obj.ToLowerInvariant().GetHashCode();
			}

			/// <summary>
			/// This field is public and can be replaced after construction. Equals depends on it,
			/// but GetHashCode does not.
			/// </summary>
			public CaseInsensitiveComparer myComparer;
		}

		/// <summary>
		/// Owning collection of dialogs. The four overridden Collection hooks keep each contained
		/// dialog's _owner pointing at this collection and clear it when the dialog leaves.
		/// Handlers rely on that link to reach the converter and the shared binary and
		/// custom-action lists.
		/// </summary>
		internal class VSDialogs : Collection<VDProjToWiXConverter.VSDialog>
		{
			private VDProjToWiXConverter _converter = null;
			/// <summary>
			/// Shared by all dialogs in the collection. A bitmap or executable used by several
			/// dialogs is registered once and then found again by its source path.
			/// </summary>
			private MsiBinaries _binaries = new MsiBinaries();
			/// <summary>
			/// Custom actions added by the dialog handlers collect here for the whole set of
			/// dialogs.
			/// </summary>
			private MsiCustomActions _customActions = new MsiCustomActions();
			private List<string> _uiSequences = new List<string>();

			/// <summary>
			/// The converter is kept so that dialogs can reach its fileList through the Converter
			/// property.
			/// </summary>
			internal VSDialogs(VDProjToWiXConverter converter)
			{
				this._converter = converter;
			}

			internal VDProjToWiXConverter Converter
			{
				get
				{
					return this._converter;
				}
			}

			internal MsiBinaries MsiBinaries
			{
				get
				{
					return this._binaries;
				}
			}

			internal MsiCustomActions MsiCustomActions
			{
				get
				{
					return this._customActions;
				}
			}

			/// <summary>
			/// Dialogs of the Start group in ascending Sequence order. The group match is exact and
			/// case-sensitive. A new list is built on each read, so changing the returned list does
			/// not change the collection.
			/// </summary>
			internal List<VDProjToWiXConverter.VSDialog> Start
			{
				get
				{
					List<VDProjToWiXConverter.VSDialog> ret = new List<VDProjToWiXConverter.VSDialog>();
					foreach (VDProjToWiXConverter.VSDialog dialog in this)
					{
						if (dialog.GroupName == "Start")
						{
							ret.Add(dialog);
						}
					}
					// List.Sort is not stable, so dialogs with equal Sequence values may come back
					// in any order relative to each other.
					if (ret.Count > 1)
					{
						ret.Sort(this.CompareDialogsBySequence);
					}
					return ret;
				}
			}

			/// <summary>
			/// Same filter and ordering as Start, applied to the Progress group.
			/// </summary>
			internal List<VDProjToWiXConverter.VSDialog> Progress
			{
				get
				{
					List<VDProjToWiXConverter.VSDialog> ret = new List<VDProjToWiXConverter.VSDialog>();
					foreach (VDProjToWiXConverter.VSDialog dialog in this)
					{
						if (dialog.GroupName == "Progress")
						{
							ret.Add(dialog);
						}
					}
					if (ret.Count > 1)
					{
						ret.Sort(this.CompareDialogsBySequence);
					}
					return ret;
				}
			}

			/// <summary>
			/// Same filter and ordering as Start, applied to the End group.
			/// </summary>
			internal List<VDProjToWiXConverter.VSDialog> End
			{
				get
				{
					List<VDProjToWiXConverter.VSDialog> ret = new List<VDProjToWiXConverter.VSDialog>();
					foreach (VDProjToWiXConverter.VSDialog dialog in this)
					{
						if (dialog.GroupName == "End")
						{
							ret.Add(dialog);
						}
					}
					if (ret.Count > 1)
					{
						ret.Sort(this.CompareDialogsBySequence);
					}
					return ret;
				}
			}

			/// <summary>
			/// Returns -1, 1 or 0 by direct comparison rather than by subtraction, so extreme
			/// values cannot overflow. For example, Sequence 2 against 5 gives -1, which puts the
			/// first dialog earlier.
			/// </summary>
			private int CompareDialogsBySequence(VDProjToWiXConverter.VSDialog x, VDProjToWiXConverter.VSDialog y)
			{
				if (x.Sequence < y.Sequence)
				{
					return -1;
				}
				else if (x.Sequence > y.Sequence)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}


			#region Collection<VSDialog> Members

			/// <summary>
			/// Detaches every dialog before the base class empties the list, because the items
			/// cannot be enumerated afterwards.
			/// </summary>
			protected override void ClearItems()
			{
				foreach (VDProjToWiXConverter.VSDialog dialog in this)
				{
					if (dialog != null)
					{
						dialog._owner = null;
					}
				}
				base.ClearItems();
			}

			/// <summary>
			/// The owner is set after the base insert, so an insert that throws, for example on a
			/// bad index, leaves the dialog's owner unchanged. Null entries are allowed and
			/// skipped.
			/// </summary>
			protected override void InsertItem(int index, VDProjToWiXConverter.VSDialog item)
			{
				base.InsertItem(index, item);
				if (item != null)
				{
					item._owner = this;
				}
			}

			/// <summary>
			/// The outgoing dialog is detached before removal, because after the base call the
			/// index points at a different item or is out of range.
			/// </summary>
			protected override void RemoveItem(int index)
			{
				if (base[index] != null)
				{
					base[index]._owner = null;
				}
				base.RemoveItem(index);
			}

			/// <summary>
			/// The old dialog is detached first and the new one attached after the base call.
			/// Assigning a dialog to its own slot therefore leaves it attached.
			/// </summary>
			protected override void SetItem(int index, VDProjToWiXConverter.VSDialog item)
			{
				if (base[index] != null)
				{
					base[index]._owner = null;
				}
				base.SetItem(index, item);
				if (item != null)
				{
					item._owner = this;
				}
			}
			#endregion

		}

		internal partial class VSDialog
		{
			/// <summary>
			/// Child properties that LoadVSDialogProps collects during construction. The
			/// constructor's dispatch loop then walks them once.
			/// </summary>
			private List<VSDialogProperty> _properties = new List<VSDialogProperty>();
			private string _groupName = string.Empty;
			/// <summary>
			/// Template text for this dialog. Handle methods edit it in place through ref calls and
			/// swap placeholders such as {ShowProgress} for attributes, so the text left after
			/// construction is the finished dialog.
			/// </summary>
			private string _vsdContent = string.Empty;
			/// <summary>
			/// Back-reference kept in step by the Insert, Set, Remove and Clear overrides in
			/// VSDialogs. Handlers read the converter and the shared lists through it, so it must
			/// be set before they run.
			/// </summary>
			internal VDProjToWiXConverter.VSDialogs _owner;

			internal string Type
			{
				get;
				set;
			}

			internal int Sequence
			{
				get;
				set;
			}

			internal string DisplayName
			{
				get;
				set;
			}

            internal bool UseDynamicProperties
            {
                get;
                set;
            }

			internal bool IsDependency
			{
				get;
				set;
			}

			internal string SourcePath
			{
				get;
				set;
			}

			internal string VsdContent
			{
				get
				{
					return _vsdContent;
				}
			}

			/// <summary>
			/// Set only by the constructor. The Start, Progress and End properties of VSDialogs
			/// filter on this exact text.
			/// </summary>
			internal string GroupName
			{
				get
				{
					return this._groupName;
				}
			}

			internal string DialogName
			{
				get;
				set;
			}

			/// <summary>
			/// Builds the dialog in a fixed order: read the attributes, load the language template,
			/// collect the child properties, then send each property to its handler. The owner is
			/// assigned first because the handlers use it, and the template must exist before they
			/// edit it.
			/// </summary>
			internal VSDialog(XmlNode node, string language, string groupName, VDProjToWiXConverter.VSDialogs owner)
			{
				this._owner = owner;
				_groupName = groupName;

				XmlAttribute xmlAttrib;
				for (int i = 0; i < node.Attributes.Count; i++)
				{
					xmlAttrib = node.Attributes[i];
					// Attribute names are matched case-insensitively by lowercasing them; the
					// values are used exactly as written.
					if (xmlAttrib.Name.ToLower() == "type")
					{
						this.Type = xmlAttrib.Value;
					}
					else if (xmlAttrib.Name.ToLower() == "sequence")
					{
						// Convert.ToInt32 throws FormatException on non-numeric text, and the
						// exception leaves the constructor.
						this.Sequence = System.Convert.ToInt32(xmlAttrib.Value);
					}
					else if (xmlAttrib.Name.ToLower() == "displayname")
					{
						this.DisplayName = xmlAttrib.Value;
					}
                    else if (xmlAttrib.Name.ToLower() == "usedynamicproperties")
                    {
                        // Convert.ToBoolean accepts only "True" or "False" in any case, with
                        // surrounding spaces ignored. Any other text throws FormatException.
                        this.UseDynamicProperties = System.Convert.ToBoolean(xmlAttrib.Value);
                    }
					else if (xmlAttrib.Name.ToLower() == "isdependency")
					{
						this.IsDependency = System.Convert.ToBoolean(xmlAttrib.Value);
					}
					else if (xmlAttrib.Name.ToLower() == "sourcepath")
					{
						this.SourcePath = xmlAttrib.Value;
						if (this.SourcePath.Contains("\\"))
						{
							// Keeps only the text after the last backslash, so
							// "Dialogs\Welcome.wid" becomes "Welcome.wid". A value without a
							// backslash is kept whole.
							this.SourcePath = this.SourcePath.Substring(this.SourcePath.LastIndexOf("\\") + 1);
						}
					}
					else
					{
						// Unrecognised attributes are only traced and not stored, so they have no
						// effect on the dialog.
						Trace.WriteLine("*** Dialog attribute: " + xmlAttrib.Name);
					}
				}
				// Loaded before the child properties are read, because every handler below
				// rewrites this text.
				this._vsdContent = LoadVsdContent(language);
				if (node.HasChildNodes)
				{
					for (int i = 0; i < node.ChildNodes.Count; i++)
					{
						LoadVSDialogProps(node.ChildNodes[i], language);
					}
				}

				// Handle dependencies
				VSDialogProperty tmpPropExe = null;
				VSDialogProperty tmpPropArgs = null;

				VSDialogProperty tmpPropCheckbox1Prop = null;
				VSDialogProperty tmpPropCheckbox1Val = null;
				VSDialogProperty tmpPropCheckbox2Prop = null;
				VSDialogProperty tmpPropCheckbox2Val = null;
				VSDialogProperty tmpPropCheckbox3Prop = null;
				VSDialogProperty tmpPropCheckbox3Val = null;
				VSDialogProperty tmpPropCheckbox4Prop = null;
				VSDialogProperty tmpPropCheckbox4Val = null;

				VSDialogProperty tmpEdit1Prop = null;
				VSDialogProperty tmpEdit1Val = null;
				VSDialogProperty tmpEdit2Prop = null;
				VSDialogProperty tmpEdit2Val = null;
				VSDialogProperty tmpEdit3Prop = null;
				VSDialogProperty tmpEdit3Val = null;
				VSDialogProperty tmpEdit4Prop = null;
				VSDialogProperty tmpEdit4Val = null;

				// Walks the properties once, in list order. A single property goes straight to its
				// handler. Each half of a pair is parked in a tmp variable, and the pair is
				// handled as soon as both halves are set. The variables are then cleared, so a
				// later pair with the same number is handled again. A half whose partner never
				// appears is never handled.
				for (int i = 0; i < _properties.Count; i++)
				{
					if (_properties[i].Name.ToLower() == "bannerbitmap")
					{
						this.HandleBannerBitmapProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "copyrightwarning")
					{
						this.HandleCopyrightWarningTextProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "welcome")
					{
						this.HandleWelcomeTextProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "showprogress")
					{
						this.HandleShowProgressBarProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "updatetext")
					{
						this.HandleUpdateTextProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "installallusersvisible")
					{
						this.HandleInstallAllUsersVisibleProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "installallusersvisible")
					{
						this.HandleInstallAllUsersVisibleProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "eulatext" ||
						_properties[i].Name.ToLower() == "readmetext")
					{
						this.HandleLicenseReadmeProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "sunken")
					{
						this.HandleSunkenControlProperty(_properties[i]);
					}
					// The splash bitmap reuses the banner handler, so it fills the same
					// {BannerBitmapPlaceholder} marker.
					if (_properties[i].Name.ToLower() == "splashbitmap")
					{
						this.HandleBannerBitmapProperty(_properties[i]);
					}
					#region IEDownloadForm
					if (_properties[i].Name.ToLower() == "registerexeargs")
					{
						tmpPropArgs = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "registerexebin")
					{
						tmpPropExe = _properties[i];
					}
					// Runs on the iteration where the second half arrives. For example, args at
					// index 3 and exe at index 7 are handled at index 7.
					if (tmpPropArgs != null && tmpPropExe != null)
					{
						this.HandleRegisterBinandArgsProperties(tmpPropExe, tmpPropArgs);
						tmpPropExe = null;
						tmpPropArgs = null;
					}
					#endregion //IEDownloadForm
					if (_properties[i].Name.ToLower() == "serial")
					{
						this.HandleSerialTemplateProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "showorg")
					{
						this.HandleShowOrganizationProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "showserial")
					{
						this.HandleShowSerialProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "bannertext")
					{
						this.HandleBannerTextProperty(_properties[i]);
					}
					if (_properties[i].Name.ToLower() == "bodytext")
					{
						this.HandleBodyTextProperty(_properties[i]);
					}
					#region Buttons
					if (_properties[i].Name.ToLower() == "button1label")
					{
						// Each numbered label goes to the shared handler with its slot number
						// passed as a string, "1" to "4".
						this.HandleButtonLabelProperty(_properties[i], "1");
					}
					if (_properties[i].Name.ToLower() == "button2label")
					{
						this.HandleButtonLabelProperty(_properties[i], "2");
					}
					if (_properties[i].Name.ToLower() == "button3label")
					{
						this.HandleButtonLabelProperty(_properties[i], "3");
					}
					if (_properties[i].Name.ToLower() == "button4label")
					{
						this.HandleButtonLabelProperty(_properties[i], "4");
					}
					if (_properties[i].Name.ToLower() == "button1value")
					{
						this.HandleButtonValueProperty(_properties[i], "1");
					}
					if (_properties[i].Name.ToLower() == "button2value")
					{
						this.HandleButtonValueProperty(_properties[i], "2");
					}
					if (_properties[i].Name.ToLower() == "button3value")
					{
						this.HandleButtonValueProperty(_properties[i], "3");
					}
					if (_properties[i].Name.ToLower() == "button4value")
					{
						this.HandleButtonValueProperty(_properties[i], "4");
					}
					if (_properties[i].Name.ToLower() == "buttonproperty")
					{
						this.HandleButtonIDProperty(_properties[i]);
					}
					// buttonproperty and defaultvalue have no slot number; each is passed on
					// whole.
					if (_properties[i].Name.ToLower() == "defaultvalue")
					{
						this.HandleDefaultValueProperty(_properties[i]);
					}
					#endregion // Buttons

					#region Checkboxes
					if (_properties[i].Name.ToLower() == "checkbox1label")
					{
						this.HandleCheckboxLabelProperty(_properties[i], "1");
					}
					if (_properties[i].Name.ToLower() == "checkbox2label")
					{
						this.HandleCheckboxLabelProperty(_properties[i], "2");
					}
					if (_properties[i].Name.ToLower() == "checkbox3label")
					{
						this.HandleCheckboxLabelProperty(_properties[i], "3");
					}
					if (_properties[i].Name.ToLower() == "checkbox4label")
					{
						this.HandleCheckboxLabelProperty(_properties[i], "4");
					}
					if (_properties[i].Name.ToLower() == "checkbox1property")
					{
						tmpPropCheckbox1Prop = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "checkbox2property")
					{
						tmpPropCheckbox2Prop = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "checkbox3property")
					{
						tmpPropCheckbox3Prop = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "checkbox4property")
					{
						tmpPropCheckbox4Prop = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "checkbox1value")
					{
						tmpPropCheckbox1Val = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "checkbox2value")
					{
						tmpPropCheckbox2Val = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "checkbox3value")
					{
						tmpPropCheckbox3Val = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "checkbox4value")
					{
						tmpPropCheckbox4Val = _properties[i];
					}
					// Property and value are applied only together. For example, checkbox2property
					// at index 4 and checkbox2value at index 9 reach the handler at index 9 with
					// slot "2".
					if (tmpPropCheckbox1Prop != null && tmpPropCheckbox1Val != null)
					{
						this.HandleCheckboxPropertyAndValueProperties(tmpPropCheckbox1Prop, tmpPropCheckbox1Val, "1");
						tmpPropCheckbox1Prop = null;
						tmpPropCheckbox1Val = null;
					}
					if (tmpPropCheckbox2Prop != null && tmpPropCheckbox2Val != null)
					{
						this.HandleCheckboxPropertyAndValueProperties(tmpPropCheckbox2Prop, tmpPropCheckbox2Val, "2");
						tmpPropCheckbox2Prop = null;
						tmpPropCheckbox2Val = null;
					}
					if (tmpPropCheckbox3Prop != null && tmpPropCheckbox3Val != null)
					{
						this.HandleCheckboxPropertyAndValueProperties(tmpPropCheckbox3Prop, tmpPropCheckbox3Val, "3");
						tmpPropCheckbox3Prop = null;
						tmpPropCheckbox3Val = null;
					}
					if (tmpPropCheckbox4Prop != null && tmpPropCheckbox4Val != null)
					{
						this.HandleCheckboxPropertyAndValueProperties(tmpPropCheckbox4Prop, tmpPropCheckbox4Val, "4");
						tmpPropCheckbox4Prop = null;
						tmpPropCheckbox4Val = null;
					}
					// Visibility is handled on its own for each slot, whether or not that slot's
					// property/value pair was completed.
					if (_properties[i].Name.ToLower() == "checkbox1visible")
					{
						this.HandleCheckboxVisibleProperty(_properties[i], "1");
					}
					if (_properties[i].Name.ToLower() == "checkbox2visible")
					{
						this.HandleCheckboxVisibleProperty(_properties[i], "2");
					}
					if (_properties[i].Name.ToLower() == "checkbox3visible")
					{
						this.HandleCheckboxVisibleProperty(_properties[i], "3");
					}
					if (_properties[i].Name.ToLower() == "checkbox4visible")
					{
						this.HandleCheckboxVisibleProperty(_properties[i], "4");
					}
					#endregion // Checkboxes

					#region Edits
					if (_properties[i].Name.ToLower() == "edit1label")
					{
						this.HandleEditLabelProperty(_properties[i], "1");
					}
					if (_properties[i].Name.ToLower() == "edit2label")
					{
						this.HandleEditLabelProperty(_properties[i], "2");
					}
					if (_properties[i].Name.ToLower() == "edit3label")
					{
						this.HandleEditLabelProperty(_properties[i], "3");
					}
					if (_properties[i].Name.ToLower() == "edit4label")
					{
						this.HandleEditLabelProperty(_properties[i], "4");
					}
					if (_properties[i].Name.ToLower() == "edit1property")
					{
						tmpEdit1Prop = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "edit2property")
					{
						tmpEdit2Prop = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "edit3property")
					{
						tmpEdit3Prop = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "edit4property")
					{
						tmpEdit4Prop = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "edit1value")
					{
						tmpEdit1Val = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "edit2value")
					{
						tmpEdit2Val = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "edit3value")
					{
						tmpEdit3Val = _properties[i];
					}
					if (_properties[i].Name.ToLower() == "edit4value")
					{
						tmpEdit4Val = _properties[i];
					}
					// Edits follow the same park-and-pair rule as the checkboxes, so an edit with
					// only a property or only a value sets nothing through this handler.
					if (tmpEdit1Prop != null && tmpEdit1Val != null)
					{
						this.HandleEditPropertyAndValueProperties(tmpEdit1Prop, tmpEdit1Val, "1");
						tmpEdit1Prop = null;
						tmpEdit1Val = null;
					}
					if (tmpEdit2Prop != null && tmpEdit2Val != null)
					{
						this.HandleEditPropertyAndValueProperties(tmpEdit2Prop, tmpEdit2Val, "2");
						tmpEdit2Prop = null;
						tmpEdit2Val = null;
					}
					if (tmpEdit3Prop != null && tmpEdit3Val != null)
					{
						this.HandleEditPropertyAndValueProperties(tmpEdit3Prop, tmpEdit3Val, "3");
						tmpEdit3Prop = null;
						tmpEdit3Val = null;
					}
					if (tmpEdit4Prop != null && tmpEdit4Val != null)
					{
						this.HandleEditPropertyAndValueProperties(tmpEdit4Prop, tmpEdit4Val, "4");
						tmpEdit4Prop = null;
						tmpEdit4Val = null;
					}
					if (_properties[i].Name.ToLower() == "edit1visible")
					{
						this.HandleEditVisibleProperty(_properties[i], "1");
					}
					if (_properties[i].Name.ToLower() == "edit2visible")
					{
						this.HandleEditVisibleProperty(_properties[i], "2");
					}
					if (_properties[i].Name.ToLower() == "edit3visible")
					{
						this.HandleEditVisibleProperty(_properties[i], "3");
					}
					if (_properties[i].Name.ToLower() == "edit4visible")
					{
						this.HandleEditVisibleProperty(_properties[i], "4");
					}
					#endregion // Edits
				}
			}

			/// <summary>
			/// Setting "0" hides the banner: the control type changes from Bitmap to Text and the
			/// placeholder is removed. Setting "1" points the control at DefBannerBitmap. Setting
			/// "2" resolves the Value file id through fileList, reuses or creates a shared
			/// MsiBinary for that source path, records this dialog as a user, and writes the binary
			/// id. Each edit is made with both double and single quotes, so either template style
			/// is matched.
			/// </summary>
			private void HandleBannerBitmapProperty(VSDialogProperty vsDialogProperty)
			{
				string setting = vsDialogProperty.FindPropValue("Setting");
				if (!string.IsNullOrEmpty(setting))
				{
					if (setting == "0")
					{
						ReplaceSubstring(ref this._vsdContent, "Type=\"Bitmap\"", "Type=\"Text\" ");
						ReplaceSubstring(ref this._vsdContent, "Type='Bitmap'", "Type='Text' ");
						RemoveSubstring(ref this._vsdContent, "{BannerBitmapPlaceholder}");
					}
					else if (setting == "1")
					{
						// default banner bitmap is used
						ReplaceSubstring(ref this._vsdContent, "{BannerBitmapPlaceholder}", "Text = \"DefBannerBitmap\" ");
						ReplaceSubstring(ref this._vsdContent, "{BannerBitmapPlaceholder}", "Text = 'DefBannerBitmap' ");
					}
					else if (setting == "2")
					{
						// banner bitmap path is used
						string fileId = vsDialogProperty.FindPropValue("Value");
						// An empty file id under setting "2" is treated like setting "0", so the
						// control falls back to text.
						if (string.IsNullOrEmpty(fileId))
						{
							ReplaceSubstring(ref this._vsdContent, "Type=\"Bitmap\"", "Type=\"Text\" ");
							ReplaceSubstring(ref this._vsdContent, "Type='Bitmap'", "Type='Text' ");
							RemoveSubstring(ref this._vsdContent, "{BannerBitmapPlaceholder}");
						}
						else
						{
							FileProperties filePropFromList;
							// If the id is not in fileList, nothing is written and the placeholder
							// stays in the template.
							if (this._owner.Converter.fileList.TryGetValue(fileId, out filePropFromList))
							{
								// The lookup is by source path, so two dialogs that use the same
								// bitmap file share one binary entry.
								MsiBinary msiBinary = this._owner.MsiBinaries.FindBySourcePath(filePropFromList.SourcePath);
								if (msiBinary == null)
								{
									// The id is an underscore followed by the GUID's 32 hex digits
									// without hyphens ("N" format). It therefore never starts with
									// a digit and differs from every other binary's id.
									msiBinary = new MsiBinary("_" + Guid.NewGuid().ToString("N"), filePropFromList.SourcePath);
									this._owner.MsiBinaries.Add(msiBinary);
								}
								// usedIn records each dialog that references the binary. The
								// dialog is added every time the handler runs, even when the
								// binary already existed.
								msiBinary.usedIn.Add(this);
								ReplaceSubstring(ref this._vsdContent, "{BannerBitmapPlaceholder}", "Text=\"" + msiBinary.Id + "\" ");
								ReplaceSubstring(ref this._vsdContent, "{BannerBitmapPlaceholder}", "Text='" + msiBinary.Id + "' ");
							}
						}
					}
				}
			}

			/// <summary>
			/// When Value equals DefaultValue, only the {CWT_START} and {CWT_END} markers are
			/// removed, and whatever the template holds between them is kept. Otherwise both
			/// markers and the custom text are passed to ReplaceSubstring. Two missing values
			/// compare equal and take the first branch.
			/// </summary>
			private void HandleCopyrightWarningTextProperty(VSDialogProperty vsDialogProperty)
			{
				string propValue = vsDialogProperty.FindPropValue("Value");
				string propDefaultValue = vsDialogProperty.FindPropValue("DefaultValue");
				if (propValue == propDefaultValue)
				{
					RemoveSubstring(ref this._vsdContent, "{CWT_START}");
					RemoveSubstring(ref this._vsdContent, "{CWT_END}");
				}
				else
				{
					ReplaceSubstring(ref this._vsdContent, "{CWT_START}", "{CWT_END}", propValue);
				}
			}

			private void HandleWelcomeTextProperty(VSDialogProperty vsDialogProperty)
			{
				string propValue = vsDialogProperty.FindPropValue("Value");
				string propDefaultValue = vsDialogProperty.FindPropValue("DefaultValue");
				if (propValue == propDefaultValue)
				{
					RemoveSubstring(ref this._vsdContent, "{WT_START}");
					RemoveSubstring(ref this._vsdContent, "{WT_END}");
				}
				else
				{
					ReplaceSubstring(ref this._vsdContent, "{WT_START}", "{WT_END}", propValue);
				}
			}

			/// <summary>
			/// Value "1" removes the marker, so the progress bar shows. Any other non-empty value,
			/// such as "0", writes Hidden="yes". An empty or missing value leaves the marker as it
			/// is.
			/// </summary>
			private void HandleShowProgressBarProperty(VSDialogProperty vsDialogProperty)
			{
				string propValue = vsDialogProperty.FindPropValue("Value");
				if (!string.IsNullOrEmpty(propValue))
				{
					if (propValue == "1")
					{
						RemoveSubstring(ref this._vsdContent, "{ShowProgress}");
					}
					else
					{
						// Both quote styles are written because the template may quote its
						// attributes either way.
						ReplaceSubstring(ref this._vsdContent, "{ShowProgress}", "Hidden=\"yes\" ");
						ReplaceSubstring(ref this._vsdContent, "{ShowProgress}", "Hidden='yes' ");
					}
				}
			}

			private void HandleUpdateTextProperty(VSDialogProperty vsDialogProperty)
			{
				string propValue = vsDialogProperty.FindPropValue("Value");
				string propDefaultValue = vsDialogProperty.FindPropValue("DefaultValue");
				if (propValue == propDefaultValue)
				{
					RemoveSubstring(ref this._vsdContent, "{UT_START}");
					RemoveSubstring(ref this._vsdContent, "{UT_END}");
				}
				else
				{
					ReplaceSubstring(ref this._vsdContent, "{UT_START}", "{UT_END}", propValue);
				}
			}

			/// <summary>
			/// Writes "0" only for a value of exactly "0"; any other non-empty value, such as
			/// "True", becomes "1". An empty value leaves the placeholder.
			/// </summary>
			private void HandleInstallAllUsersVisibleProperty(VSDialogProperty vsDialogProperty)
			{
				string visibleValue = vsDialogProperty.FindPropValue("Value");
				if (!string.IsNullOrEmpty(visibleValue))
				{
					if (visibleValue == "0")
					{
						ReplaceSubstring(ref this._vsdContent, "{FolderFormAllUsersVisiblePlaceholder}", "0");
					}
					else
					{
						ReplaceSubstring(ref this._vsdContent, "{FolderFormAllUsersVisiblePlaceholder}", "1");
					}
				}
			}

			/// <summary>
			/// Shared by the EULA and readme properties. Setting "0" removes the source-file
			/// placeholder. Setting "2" writes SourceFile with the path of the file whose id is in
			/// Value, in both quote styles. Any other setting, or an id missing from fileList,
			/// leaves the placeholder untouched.
			/// </summary>
			private void HandleLicenseReadmeProperty(VSDialogProperty vsDialogProperty)
			{
				string propSetting = vsDialogProperty.FindPropValue("Setting");
				if (!string.IsNullOrEmpty(propSetting))
				{
					if (propSetting == "0")
					{
						RemoveSubstring(ref this._vsdContent, "{SourceLicenseReadmeFilePlaceholder}");
					}
					else if (propSetting == "2")
					{
						// license/readme path is used
						string fileId = vsDialogProperty.FindPropValue("Value");
						FileProperties filePropFromList;
						if (this._owner.Converter.fileList.TryGetValue(fileId, out filePropFromList))
						{
							ReplaceSubstring(ref this._vsdContent, "{SourceLicenseReadmeFilePlaceholder}", "SourceFile=\"" + filePropFromList.SourcePath + "\" ");
							ReplaceSubstring(ref this._vsdContent, "{SourceLicenseReadmeFilePlaceholder}", "SourceFile='" + filePropFromList.SourcePath + "' ");
						}
					}
				}
			}

			/// <summary>
			/// Only "0" gives Sunken="no"; any other non-empty value gives Sunken="yes". An empty
			/// value leaves the placeholder.
			/// </summary>
			private void HandleSunkenControlProperty(VSDialogProperty vsDialogProperty)
			{
				string sunkenValue = vsDialogProperty.FindPropValue("Value");
				if (!string.IsNullOrEmpty(sunkenValue))
				{
					if (sunkenValue == "0")
					{
						ReplaceSubstring(ref this._vsdContent, "{SunkenControlPlaceholder}", "Sunken=\"no\" ");
						ReplaceSubstring(ref this._vsdContent, "{SunkenControlPlaceholder}", "Sunken='no' ");
					}
					else
					{
						ReplaceSubstring(ref this._vsdContent, "{SunkenControlPlaceholder}", "Sunken=\"yes\" ");
						ReplaceSubstring(ref this._vsdContent, "{SunkenControlPlaceholder}", "Sunken='yes' ");
					}
				}
			}

			/// <summary>
			/// Adds a RegisterUserExeForm_Action custom action that carries the argument text to
			/// the shared list. Setting "2" resolves the executable's file id and shares or creates
			/// its MsiBinary, as the banner handler does. Any other setting, or an unknown id, adds
			/// nothing.
			/// </summary>
			private void HandleRegisterBinandArgsProperties(VSDialogProperty exe, VSDialogProperty args)
			{
				string argsValue = args.FindPropValue("Value");
				string settingValue = exe.FindPropValue("Setting");
				if (!string.IsNullOrEmpty(settingValue))
				{
					if (settingValue == "0")
					{
						// Under setting "0" no binary is registered, so the action's binary id is
						// the empty string.
						this._owner.MsiCustomActions.Add(new MsiCustomAction(MsiCustomType.Binary, "RegisterUserExeForm_Action", "", argsValue, "ignore"));
						RemoveSubstring(ref this._vsdContent, "{BinaryIDPlaceholder}");
					}
					else if (settingValue == "2")
					{
						// binary path is used
						string fileId = exe.FindPropValue("Value");
						FileProperties filePropFromList;
						if (this._owner.Converter.fileList.TryGetValue(fileId, out filePropFromList))
						{
							MsiBinary msiBinary = this._owner.MsiBinaries.FindBySourcePath(filePropFromList.SourcePath);
							if (msiBinary == null)
							{
								msiBinary = new MsiBinary("_" + Guid.NewGuid().ToString("N"), filePropFromList.SourcePath);
								this._owner.MsiBinaries.Add(msiBinary);
							}
							msiBinary.usedIn.Add(this);
							// One action is added for each dialog that carries the pair, and all
							// of them have the same name.
							this._owner.MsiCustomActions.Add(new MsiCustomAction(MsiCustomType.Binary, "RegisterUserExeForm_Action", msiBinary.Id, argsValue, "ignore"));
							// Unlike the banner, the id is inserted bare, without an attribute
							// name or quotes, so the template must supply the surrounding
							// attribute.
							ReplaceSubstring(ref this._vsdContent, "{BinaryIDPlaceholder}", msiBinary.Id);
						}
					}
				}
			}

			/// <summary>
			/// Writes the Value text over {PIDTemplateValuePlaceholder} exactly as read, even when
			/// it is empty.
			/// </summary>
			private void HandleSerialTemplateProperty(VSDialogProperty vsDialogProperty)
			{
				string pidTemplate = vsDialogProperty.FindPropValue("Value");
				ReplaceSubstring(ref this._vsdContent, "{PIDTemplateValuePlaceholder}", pidTemplate);
			}
		}
		#endregion
	}
}
