/*
 * Defines the data holders the converter fills while reading a setup project: build
 * configurations, files, shortcuts, registry keys and values, file types and verbs, references,
 * locators, launch conditions and custom actions. They are public fields with defaults and no
 * logic. Their Dispose only records that it ran and suppresses finalization, and each finalizer
 * calls Dispose. IsDirectoryEqual supplies case-insensitive string equality for hashed
 * collections. VSDialogs keeps each VSDialog's _owner pointing at the collection that holds it,
 * and serves the Start, Progress and End groups sorted by Sequence.
 */
namespace ObroVik.Installer.VDProjToWiX {
	/// <summary>
	/// Partial Class defintions used to store the different object types in our proprietary 
	/// object model.
	/// </summary>
	/// <remarks />
	internal partial class VDProjToWiXConverter : System.IDisposable {
		/// <summary>
		/// ConfigProperties object.
		/// </summary>
		/// <remarks />
		private class ConfigProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public ConfigProperties() { }
			/// <summary>
			/// The finalizer calls Dispose, which only sets disposed. Dispose also calls
			/// GC.SuppressFinalize, so after an explicit Dispose the finalizer no longer runs.
			/// Every class below repeats this pattern.
			/// </summary>
			~ConfigProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Name=string.Empty;
			public string DisplayName = string.Empty;
			public string OutputFilename = string.Empty;
			public bool IsDebugOnly = false;
			public bool IsReleaseOnly = false;
			public bool SignOutput = false;
			public string CertificateFile = string.Empty;
			public string PrivateKeyFile = string.Empty;
			public string TimeStampServer = string.Empty;
			public bool BootstrapperEnabled = false;
			public bool BootstrapperPromptEnabled = false;
			public string InstallerBootstrapper = string.Empty;
			/// <summary>
			/// Has no initializer, so it is null until assigned; FindBootstrapperDirectory treats
			/// null and an empty list alike and keeps its default folder.
			/// </summary>
			public System.Collections.SortedList Prerequisites;
			public string BootstrapperPrerequisitesLocation = string.Empty;
			public string BootstrapperUrl = string.Empty;
			public string BootstrapperComponentsUrl = string.Empty;
			public string PackageFilesAs = string.Empty;
			public string PackageFileSize = string.Empty;
			public string CabType = string.Empty;
			public string Compression = string.Empty;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// FileProperties object.
		/// </summary>
		/// <remarks />
		private class FileProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public FileProperties() { }
			~FileProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Id=string.Empty;
			public string SharedFileId=string.Empty;
			public string FileType=string.Empty;
			public bool IsInUserProfile=false;
			public bool AssemblyIsInGAC=false;
			public string AssemblyRegister=string.Empty;
			public string AssemblyDisplayName=string.Empty;
			public FileProperties Owner = null;
			public bool Transitive=false;
			public string ProjectOutputGroupRegister=string.Empty;
			public WiXProjectOutputGroups ProjectOutputGroupValue;
			public string SourcePath=string.Empty;
			public string TargetName=string.Empty;
			public string Tag=string.Empty;
			public bool ReadOnly=false;
			public bool Hidden=false;
			public bool System=false;
			public bool Permanent=false;
			public bool SharedLegacy=false;
			public string Folder=string.Empty;
			public string FolderProperty=string.Empty;
			public string Condition=string.Empty;
			public bool Vital=true;
			public bool Exclude=false;
			public string ExcludeFilters=string.Empty;
			public string PackageAs=string.Empty;
			public string Register=string.Empty;
			public string IsolateTo=string.Empty;
			public string ProjectOutputConfiguration=string.Empty;
			public string ProjectOutputGroupCanonicalName=string.Empty;
			public string ProjectOutputGuid=string.Empty;
			public string ProjectOutputPath=string.Empty;
			public string ProjectReferenceName=string.Empty;
			public string ProjectVariableName=string.Empty;
			public string ProjectReferenceTag=string.Empty;
			public string ProjectOutputNameOriginal=string.Empty;
			public string ProjectOutputTargetDir=string.Empty;
			public string ProjectOutputTargetFile=string.Empty;
			public bool ShowKeyOutput=true;
			public bool IsDependency=false;
			public System.Collections.Generic.List<FileProperties> Dependencies=null;
			public System.Collections.Generic.List<FileTypeProperties> FileTypes;
			public IconExtractor IconResources=null;
			public System.Collections.Generic.List<int> IconResIds=null;
			public System.Xml.XmlElement BinaryElement=null;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				// global:: is needed because, inside this class, System names the bool field
				// declared above rather than the namespace.
				global::System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// ShortcutProperties object.
		/// </summary>
		/// <remarks />
		private class ShortcutProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public ShortcutProperties() { }
			~ShortcutProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Id=string.Empty;
			public string Name=string.Empty;
			public bool Transitive=false;
			public string Arguments=string.Empty;
			public string Folder=string.Empty;
			public string FolderProperty=string.Empty;
			public string Description=string.Empty;
			public string ShowCmd=string.Empty;
			public string TargetFileId=string.Empty;
			public string TargetFolderId=string.Empty;
			public string WorkingFolder=string.Empty;
			public string WorkingFolderProperty=string.Empty;
			public string IconIndex="0";
			public string IconId=string.Empty;
			public FileProperties Icon=null;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// RegistryKeyProperties object.
		/// </summary>
		/// <remarks />
		private class RegistryKeyProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public RegistryKeyProperties() { }
			~RegistryKeyProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Id=string.Empty;
			public string RootKeyName=string.Empty;
			public string Name=string.Empty;
			public string Condition=string.Empty;
			public bool AlwaysCreate=false;
			public bool Transitive=false;
			public bool DeleteAtUninstall=false;
			public System.Collections.Generic.List<RegistryValueProperties> ValueList=new System.Collections.Generic.List<RegistryValueProperties>();
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// RegistryValueProperties object.
		/// </summary>
		/// <remarks />
		private class RegistryValueProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public RegistryValueProperties() { }
			~RegistryValueProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Id=string.Empty;
			public string Name=string.Empty;
			public string Condition=string.Empty;
			public string ValueType=string.Empty;
			public string Value=string.Empty;
			public bool Transitive=false;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// FileTypeProperties object.
		/// </summary>
		/// <remarks />
		private class FileTypeProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public FileTypeProperties() { }
			~FileTypeProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Name=string.Empty;
			public string Description=string.Empty;
			public string Extension=string.Empty;
			public string MIME=string.Empty;
			public string IconFileId=string.Empty;
			public string IconIndex=string.Empty;
			public string IconId=string.Empty;
			public System.Collections.Generic.List<VerbProperties> VerbList=new System.Collections.Generic.List<VerbProperties>();
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// VerbProperties object.
		/// </summary>
		/// <remarks />
		private class VerbProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public VerbProperties() { }
			~VerbProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Command=string.Empty;
			public string Verb=string.Empty;
			public string Argument=string.Empty;
			public string Order="0";
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// ReferenceProperties object.
		/// </summary>
		/// <remarks />
		private class ReferenceProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			/// <summary>
			/// The file is stored as given, without a null check.
			/// </summary>
			public ReferenceProperties(FileProperties file) {
				this.fileRef=file;
			}
			~ReferenceProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public FileProperties fileRef;
			public string Include=string.Empty;
			public string ProjectReferenceName=string.Empty;
			public string ProjectName=string.Empty;
			public string ProjectGuid=string.Empty;
			public string OutputGroups=string.Empty;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// LocatorProperties object.
		/// </summary>
		/// <remarks />
		private class LocatorProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			/// <summary>
			/// The locator type is fixed at construction. Every search criterion, including sizes,
			/// versions and dates, is a string that defaults to empty.
			/// </summary>
			public LocatorProperties(string type) {
				this.Type=type;
			}
			~LocatorProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Id=string.Empty;
			public string Type=string.Empty;
			public string Name=string.Empty;
			public string ComponentId=string.Empty;
			public string Property=string.Empty;
			public string Root=string.Empty;
			public string RegKey=string.Empty;
			public string Value=string.Empty;
			public string Folder=string.Empty;
			public string Depth=string.Empty;
			public string FileName=string.Empty;
			public string MinVersion=string.Empty;
			public string MaxVersion=string.Empty;
			public string MinSize=string.Empty;
			public string MaxSize=string.Empty;
			public string MinDate=string.Empty;
			public string MaxDate=string.Empty;
			public string Languages=string.Empty;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// LaunchConditionProperties object.
		/// </summary>
		/// <remarks />
		private class LaunchConditionProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public LaunchConditionProperties() { }
			~LaunchConditionProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Id=string.Empty;
			public string Name=string.Empty;
			public string Condition=string.Empty;
			public string Message=string.Empty;
			public string InstallUrl=string.Empty;
			public string FrameworkVersion=string.Empty;
			public string ShortFrameworkVersion=string.Empty;
			public bool AllowLaterVersions=false;
			public string FrameworkProfile=string.Empty;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// CustomActionProperties object.
		/// </summary>
		/// <remarks />
		private class CustomActionProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public CustomActionProperties() { }
			~CustomActionProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Id=string.Empty;
			public string Name=string.Empty;
			public string Condition=string.Empty;
			public string Object=string.Empty;
			public string FileType=string.Empty;
			public string InstallAction=string.Empty;
			public string Arguments=string.Empty;
			public string EntryPoint=string.Empty;
			public string Sequence=string.Empty;
			public bool InstallerClass=false;
			public string Identifier=string.Empty;
			public string CustomActionData=string.Empty;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// FolderCustomActionProperties object.
		/// </summary>
		/// <remarks />
		private class FolderCustomActionProperties : System.IDisposable {
			private bool disposed=false;
			#region Constructors
			public FolderCustomActionProperties() { }
			~FolderCustomActionProperties() { this.Dispose(); }
			#endregion
			#region class definition objects
			public string Id=string.Empty;
			public string DisplayName=string.Empty;
			public string Property=string.Empty;
			public string Value=string.Empty;
			public string Execute=string.Empty;
			public string Condition=string.Empty;
			public string Sequence=string.Empty;
			public string BeforeActionName=string.Empty;
			public string BinaryKey=string.Empty;
			public string DllEntry=string.Empty;
			public bool IsRetargetable=false;
			public bool AlreadyAdded=false;
			#endregion
			#region IDispose pattern to ensure class is cleaned up
			public void Dispose() {
				if(!this.disposed) this.disposed=true;
				System.GC.SuppressFinalize(this);
			}
			#endregion
		}
		/// <summary>
		/// IsDirectoryEqual object.
		/// </summary>
		/// <remarks />
		private class IsDirectoryEqual : System.Collections.Generic.IEqualityComparer<string> {
			public System.Collections.CaseInsensitiveComparer myComparer;
			/// <summary>
			/// Constructors.
			/// </summary>
			public IsDirectoryEqual() {
				myComparer=System.Collections.CaseInsensitiveComparer.DefaultInvariant;
			}
			public IsDirectoryEqual(System.Globalization.CultureInfo myCulture) {
				myComparer=new System.Collections.CaseInsensitiveComparer(myCulture);
			}
			/// <summary>
			/// Equals method.
			/// </summary>
			/// <param name="x">The x.</param>
			/// <param name="y">The y.</param>
			/// <returns>
			///   <c>true</c> if this instance equals; otherwise, <c>false</c>.
			/// </returns>
			public bool Equals(string x, string y) {
				// CaseInsensitiveComparer returns 0 for strings that differ only in case, so
				// C:\Temp and c:\temp are equal.
				if(myComparer.Compare(x,y)==0) return true;
				else return false;
			}
			/// <summary>
			/// GetHashCode method.
			/// </summary>
			/// <param name="obj">The obj.</param>
			/// <returns>
			/// A <see cref="System.Int32"/> value.
			/// </returns>
			public int GetHashCode(string obj) {
				// Lower-casing under the invariant culture before hashing gives C:\Temp and
				// c:\temp the same hash, as hash-based collections need for values that Equals
				// treats as equal. A null argument throws, since ToLowerInvariant is called on it.
				return(obj.ToLowerInvariant().GetHashCode());
			}
		}
		/// <summary>
		/// Used by the Collection boject class to over-ride the object method and create public methods that can 
		/// then be accessed to enumerate the collection.
		/// </summary>
		/// <remarks />
		internal class VSDialogs : System.Collections.ObjectModel.Collection<VSDialog> {
			private VDProjToWiXConverter _converter;
			private MsiBinaries _binaries=new MsiBinaries();
			private MsiCustomActions _customActions=new MsiCustomActions();
			private System.Collections.Generic.List<string> _uiSequences=new System.Collections.Generic.List<string>();
			#region Constructors
			/// <summary>
			/// Constructors.
			/// </summary>
			internal VSDialogs(VDProjToWiXConverter converter) {
				this._converter=converter;
			}
			#endregion
			#region Properties
			internal VDProjToWiXConverter Converter {
				get { return this._converter; }
			}
			internal MsiBinaries MsiBinaries {
				get { return this._binaries; }
			}
			internal MsiCustomActions MsiCustomActions {
				get { return this._customActions; }
			}
			/// <summary>
			/// Get the collections or dialogs organized by groups.
			/// </summary>
			/// <remarks />
			internal System.Collections.Generic.List<VSDialog> Start {
				// Builds a new list on each read with the dialogs whose GroupName is exactly
				// Start, compared case-sensitively, sorted by Sequence. Editing that list does not
				// change the collection. List.Sort is not stable, so dialogs with equal Sequence
				// may come back in any order.
				get {
					System.Collections.Generic.List<VSDialog> _dialogs=new System.Collections.Generic.List<VDProjToWiXConverter.VSDialog>();
					foreach(VSDialog item in this) {
						if(item.GroupName=="Start") _dialogs.Add(item);
					}
					if(_dialogs.Count>1) _dialogs.Sort(CompareDialogsBySequence);
					return _dialogs;
				}
			}
			internal System.Collections.Generic.List<VSDialog> Progress {
				// Same as Start, for the Progress group.
				get {
					System.Collections.Generic.List<VSDialog> _dialogs=new System.Collections.Generic.List<VDProjToWiXConverter.VSDialog>();
					foreach(VSDialog item in this) {
						if(item.GroupName=="Progress") _dialogs.Add(item);
					}
					if(_dialogs.Count>1) _dialogs.Sort(CompareDialogsBySequence);
					return _dialogs;
				}
			}
			internal System.Collections.Generic.List<VSDialog> End {
				// Same as Start, for the End group.
				get {
					System.Collections.Generic.List<VSDialog> _dialogs=new System.Collections.Generic.List<VDProjToWiXConverter.VSDialog>();
					foreach(VSDialog item in this) {
						if(item.GroupName=="End") _dialogs.Add(item);
					}
					if(_dialogs.Count>1) _dialogs.Sort(CompareDialogsBySequence);
					return _dialogs;
				}
			}
			/// <summary>
			/// Comparing instead of subtracting stops extreme values, such as int.MinValue against
			/// a positive Sequence, from overflowing into the wrong sign.
			/// </summary>
			private int CompareDialogsBySequence(VSDialog x,VSDialog y) {
				if(x.Sequence<y.Sequence) return -1;
				else if(x.Sequence>y.Sequence) return 1;
				else return 0;
			}
			#endregion
			#region workers
			/// <summary>
			/// Collection class overrides that set and maintain owner of item for object model.
			/// </summary>
			/// <remarks />
			protected override void ClearItems() {
				// Owners are cleared while the items can still be enumerated, before
				// base.ClearItems empties the list.
				foreach(VSDialog item in this) {
					if(item!=null) item._owner=null;
				}
				base.ClearItems();
			}
			protected override void InsertItem(int index,VSDialog item) {
				// The owner is set only after the base insert succeeds, so an out-of-range index
				// leaves the item's _owner unchanged.
				base.InsertItem(index,item);
				if(item!=null) item._owner=this;
			}
			protected override void RemoveItem(int index) {
				// Reading this[index] first means an invalid index throws before anything is
				// changed.
				if(this[index]!=null) this[index]._owner=null;
				base.RemoveItem(index);
			}
			protected override void SetItem(int index,VSDialog item) {
				// The old item is detached before the swap and the new one attached after it, so
				// setting an item to itself still leaves its _owner set.
				if(this[index]!=null) this[index]._owner=null;
				base.SetItem(index,item);
				if(item!=null) item._owner=this;
			}
			#endregion
		}
		/// <summary>
		/// UI dialog container object. 
		/// </summary>
		/// <remarks />
		internal partial class VSDialog {
			/// <summary>
			/// Kept by VSDialogs: the collection holding this dialog, or null when it is in none.
			/// </summary>
			internal VSDialogs _owner;
			internal string Type {
				get;
				set;
			}
			/// <summary>
			/// Order within a group; the VSDialogs group lists sort ascending by this value.
			/// </summary>
			internal int Sequence {
				get;
				set;
			}
			internal string DisplayName {
				get;
				set;
			}
			internal bool UseDynamicProperties {
				get;
				set;
			}
			internal bool IsDependency {
				get;
				set;
			}
			internal string SourcePath {
				get;
				set;
			}
			internal string VsdContent {
				get { return this._vsdContent; }
			}
			/// <summary>
			/// VSDialogs chooses Start, Progress and End members by exact, case-sensitive
			/// comparison with this value, so a dialog with any other group name appears in none of
			/// those lists.
			/// </summary>
			internal string GroupName {
				get { return this._groupName; }
			}
			internal string DialogName {
				get;
				set;
			}
		}
	}
}
