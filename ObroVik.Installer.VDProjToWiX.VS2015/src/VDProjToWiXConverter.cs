/*
 * Converts a Visual Studio deployment project (.vdproj) into WiX project output and returns it as
 * a string. Convert reads the file's lines into vdProjContent, and CreateXmlContent rebuilds the
 * brace-nested text as an XmlDocument rooted at a DeployProject element. ParseFileSystem and
 * ParseUI then run in that order, and CreateWixProject produces the returned text. The parsed
 * settings and the config, file, shortcut, registry, locator, launch-condition and custom-action
 * collections are instance state shared by these steps. ClearInternalData empties that state at
 * the start of every conversion and on Dispose. The remaining helpers turn designer IDs into
 * GUID-shaped names, map folder IDs to display names and place nodes into the WiX document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace ObroVik.Installer.VDProjToWiX {
	internal partial class VDProjToWiXConverter : IDisposable {

		#region Private members

		#region Common
		/// <summary>
		/// Set on the first Dispose so ClearInternalData runs once, even if Dispose is called again
		/// or by the finalizer.
		/// </summary>
		private bool _isDisposed;
		private string _vdProjFilePath = string.Empty;
		private string _projectOutputName = string.Empty;
		private int _dteMajorVersion;
		/// <summary>
		/// Raw lines of the .vdproj file, read once per Convert and consumed by CreateXmlContent by
		/// index.
		/// </summary>
		private List<string> vdProjContent = new List<string>();
		/// <summary>
		/// Built by CreateXmlContent, with DeployProject as the root and Hierarchy, Deployable and
		/// Configurations subtrees below it.
		/// </summary>
		private XmlDocument xmlContent;
		private WixFiles wsxContent;
		/// <summary>
		/// Ancestors of the element being built, used as a stack whose top is index 0: PushElement
		/// inserts at 0 and PopElement removes index 0.
		/// </summary>
		private List<XmlElement> parentStack = new List<XmlElement>();
		private string projectName = string.Empty;
		private string languageId = string.Empty;
		private string codePage = string.Empty;
		private string uiLanguageId = string.Empty;
		private string bootstrapperLanguageId = string.Empty;
		private string projectType = string.Empty;
		private string productName = string.Empty;
		private string productCode = string.Empty;
		private string packageCode = string.Empty;
		private string upgradeCode = string.Empty;
		private string restartWWWService = string.Empty;
		private bool detectNewerInstalledVersion = true;
		private string installScope = string.Empty;
		private string productVersion = string.Empty;
		private string manufacturer = string.Empty;
		private string arpHelpTelephone = string.Empty;
		private string arpHelpLink = string.Empty;
		private string title = string.Empty;
		private string runPostBuildEvent = string.Empty;
		private string subject = string.Empty;
		private string arpContact = string.Empty;
		private string keywords = string.Empty;
		private string arpComments = string.Empty;
		private string arpUrlInfoAbout = string.Empty;
		private string arpProductIcon = string.Empty;
		private string searchPath = string.Empty;
		private string arpIconIndex = string.Empty;
		private string useSystemSearchPath = string.Empty;
		private string targetPlatform = string.Empty;
		private string preBuildEvent = string.Empty;
		private string postBuildEvent = string.Empty;
		private string moduleSignature = string.Empty;
		private string aspNetVersion = string.Empty;
		private bool isWebType = false;
		private bool hasWebFolders = false;
		private bool removePreviousVersions = false;
		private XmlElement targetDirElement = null;
		private string targetDirDefaultLocation = string.Empty;
		private bool hasSystemFolders = false;
		/// <summary>
		/// Numbers unnamed configuration elements as Config1, Config2 and so on; reset to 0 at the
		/// start of each CreateXmlContent.
		/// </summary>
		private int configCounter = 0;
		private bool supportManagedCustomActions = false;
		private string managedRuntimeVersion = string.Empty;
		/// <summary>
		/// ClearInternalData removes entries by elem.Name, so each key has to equal its
		/// ConfigProperties.Name.
		/// </summary>
		private SortedList<string, ConfigProperties> configList = new SortedList<string, ConfigProperties>();
		/// <summary>
		/// Keyed by FileProperties.Id; ClearInternalData removes entries by that Id.
		/// </summary>
		private SortedList<string, FileProperties> fileList = new SortedList<string, FileProperties>();
		private SortedList<string, ShortcutProperties> shortcutList = new SortedList<string, ShortcutProperties>();
		private List<RegistryKeyProperties> registryKeyList = new List<RegistryKeyProperties>();
		private List<LocatorProperties> locatorList = new List<LocatorProperties>();
		private List<LaunchConditionProperties> launchConditionList = new List<LaunchConditionProperties>();
		/// <summary>
		/// Keyed by CustomActionProperties.Id, which ClearInternalData uses for removal.
		/// </summary>
		private SortedList<string, CustomActionProperties> customActionList = new SortedList<string, CustomActionProperties>();
		private List<FolderCustomActionProperties> folderCustomActionList = new List<FolderCustomActionProperties>();
		private static string searchText = null;

		private SortedList _solutionProjects;
		#endregion // Common

		#region UI dialogs
		private VSDialogs _installDialogs;
		private VSDialogs _adminDialogs;
		#endregion // UI dialogs

		#region WiX constant strings
		/// <summary>
		/// Product template with positional slots {0}, {1} and {2} and a $namespace$ token, which
		/// are filled in before the text is loaded as a document.
		/// </summary>
		private readonly string emptyWxs = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
			"<Wix xmlns=\"$namespace$\" >\r\n" +
			"  <Product Id=\"{0}\" Name=\"Product Name\" Language=\"1033\" Version=\"1.0.0.0\" Manufacturer=\"Default Company\" UpgradeCode=\"{1}\" Codepage=\"1252\">\r\n" +
			"    <Package/>\r\n" +
			"    <Media Id=\"1\" Cabinet=\"product.cab\" EmbedCab=\"yes\" DiskPrompt=\"CD-ROM #1\"/>\r\n" +
			"    <Property Id='DiskPrompt' Value=\"{2} Installation [1]\" />\r\n" +
			"  </Product>\r\n" +
			"</Wix>";
		/// <summary>
		/// Merge-module template; {0} is the Module Id slot and $namespace$ the namespace token.
		/// </summary>
		private readonly string emptyModuleWxs = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
			"<Wix xmlns=\"$namespace$\" >\r\n" +
			"  <Module Id=\"{0}\" Language=\"1033\" Version=\"1.0.0.0\" Codepage=\"1252\">\r\n" +
			"    <Package/>\r\n" +
			"  </Module>\r\n" +
			"</Wix>";
		/// <summary>
		/// Per-configuration PropertyGroup template; $name$ and $platform$ are replaced to build
		/// the Configuration|Platform condition.
		/// </summary>
		private readonly string emptyConfigWxs = "    <PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == '$name$|$platform$' \">\r\n" +
			"    <OutputPath>bin\\$(Configuration)\\</OutputPath>\r\n" +
			"    <DefineConstants/>\r\n" +
			"    <SuppressSpecificWarnings>1076;1072</SuppressSpecificWarnings>\r\n" +
			"    </PropertyGroup>";
		/// <summary>
		/// Per-configuration bootstrapper ItemGroup; $prerequisites$ receives the item lines for
		/// that configuration.
		/// </summary>
		private readonly string emptyPrerequisiteWxs = "<ItemGroup Condition=\" '$(Configuration)|$(Platform)' == '$name$|$platform$' \">\r\n" +
			"      <!-- Add bootstrapper items here -->\r\n" +
			"      $prerequisites$\r\n" +
			"    </ItemGroup>";
		/// <summary>
		/// ProjectReference template; each $...$ token is replaced by a value of the referenced
		/// project.
		/// </summary>
		private readonly string emptyProjectRefWxs = "    <ProjectReference Include=\"$projectpath$\">\r\n" +
			"      <Name>$projectname$</Name>\r\n" +
			"      <Project>$projectguid$</Project>\r\n" +
			"      <Private>True</Private>\r\n" +
			"      $harvest$\r\n" +
			"      <RefProjectOutputGroups>$outputgroup$</RefProjectOutputGroups>\r\n" +
			"      <RefTargetDir>INSTALLDIR</RefTargetDir>\r\n" +
			"      <ImportedFromVDProj>True</ImportedFromVDProj>\r\n" +
			"    </ProjectReference>";
		/// <summary>
		/// GenerateBootstrapper task line; optional tokens such as $applicationurl$ or
		/// $componentsurl$ stand in for whole attributes, so they can be replaced with an empty
		/// string.
		/// </summary>
		private readonly string generateBootstrapperTaskText = "<GenerateBootstrapper ApplicationFile=\"$(TargetFileName)\" ApplicationName=\"$applicationname$\" $applicationurl$ BootstrapperItems=\"@(BootstrapperFile)\" " +
			"ComponentsLocation=\"$componentslocation$\" CopyComponents=\"$copycomponents$\" $componentsurl$ OutputPath=\"$(OutputPath)\" Path=\"$bootstrapperpath$\" $requireselevation$ $bootstrapperculture$ Condition=\" '$(Configuration)|$(Platform)' == '$name$|$platform$' \" />";
		/// <summary>
		/// The condition loads the XslTransformation task from the local DLL only when
		/// VisualStudioVersion is empty, 8.0 or 9.0.
		/// </summary>
		private readonly string xslTransformationTaskImportText = @"<UsingTask TaskName=""XslTransformation"" AssemblyFile=""XSLT\XslTransformationTask.dll"" Condition=""'$(VisualStudioVersion)'=='' Or '$(VisualStudioVersion)'=='8.0' Or '$(VisualStudioVersion)'=='9.0'""/>";
		#endregion // WiX constant strings
		#endregion // Private members


		#region Constructors
		public VDProjToWiXConverter() { }

		/// <summary>
		/// The output name is the file name without extension, e.g. C:\Work\Setup1.vdproj gives
		/// Setup1.
		/// </summary>
		public VDProjToWiXConverter(string fileName) : this() {
			// Set the VS Deployment Project file path
			_vdProjFilePath = fileName;
			// Set the compiled files file name to use as project name
			_projectOutputName = System.IO.Path.GetFileNameWithoutExtension(fileName);
		}

		public VDProjToWiXConverter(string fileName, string projectOutputName)
			: this() {
			// Set the VS Deployment Project file path
			_vdProjFilePath = fileName;
			// Set the compiled files file name to use as project name
			_projectOutputName = projectOutputName;
		}

		/// <summary>
		/// The solution project list and DTE major version are only stored here, for use during
		/// conversion.
		/// </summary>
		public VDProjToWiXConverter(string fileName, string projectOutputName, SortedList solutionProjects, int dteMajorVersion)
			: this() {
			// Set the VS Deployment Project file path
			_vdProjFilePath = fileName;
			// Set the compiled files file name to use as project name
			_projectOutputName = projectOutputName;
			_solutionProjects = solutionProjects;
			_dteMajorVersion = dteMajorVersion;
		}
		#endregion // Constructors

		#region Destructor
		/// <summary>
		/// The finalizer runs the same clearing as Dispose; Dispose then suppresses any further
		/// finalization.
		/// </summary>
		~VDProjToWiXConverter() { this.Dispose(); }
		#endregion // Destructor

		#region IDisposable members
		/// <summary>
		/// Repeated calls do no further clearing; GC.SuppressFinalize still runs on each call.
		/// </summary>
		public void Dispose() {
			if (!_isDisposed) {
				_isDisposed = true;
				_vdProjFilePath = string.Empty;
				this.ClearInternalData();
			}
			GC.SuppressFinalize(this);
		}
		#endregion // IDisposable member

		#region Public Members

		#region Properties
		/// <summary>
		/// Directory part of the current .vdproj path, e.g. C:\Work\Setup1.vdproj gives C:\Work.
		/// </summary>
		public string WiXProjectDirectory {
			get { return Path.GetDirectoryName(_vdProjFilePath); }
		}
		#endregion // Properties

		/// <summary>
		/// The stored path is passed as an argument because Convert(string) clears _vdProjFilePath
		/// before it reads the path again.
		/// </summary>
		public string Convert() { return Convert(_vdProjFilePath); }

		public string Convert(string fileName) {
			// Clears all state left by a previous conversion, including _vdProjFilePath, so the
			// path has to be set again after this call.
			this.ClearInternalData();

			#region VS Deployment Project
			_vdProjFilePath = fileName;
			this.supportManagedCustomActions = false;
			// Check the file existance
			if (System.IO.File.Exists(_vdProjFilePath)) {
				// Get files's lines
				this.vdProjContent.AddRange(System.IO.File.ReadAllLines(_vdProjFilePath));
				// Transform the VS Deployment Project content into XML format for easier work
				this.CreateXmlContent();
				// Parse the XML content for UI, Custom Actions and other important project file details
				this.ParseXmlContent();
				// Create WiX XML content
				return CreateWixProject();
			}
			// A missing file gives an empty string rather than an exception, and the cleared state
			// stays empty.
			return string.Empty;
			#endregion // VS Deployment Project
		}
		#endregion // Public Members


		#region Private Members

		/// <summary>
		/// Each collection is emptied by repeatedly taking its first item, removing it, clearing or
		/// disposing its nested lists, and then disposing the item itself.
		/// </summary>
		private void ClearInternalData() {
			this.vdProjContent.Clear();
			_vdProjFilePath = string.Empty;
			while (this.configList.Count > 0) {
				ConfigProperties elem = configList.Values[0];
				configList.Remove(elem.Name);
				// Prerequisites may be null for a configuration, so it is checked before clearing.
				if (elem.Prerequisites != null)
					elem.Prerequisites.Clear();
				elem.Dispose();
			}
			while (this.fileList.Count > 0) {
				FileProperties elem = fileList.Values[0];
				fileList.Remove(elem.Id);
				if (elem.Dependencies != null)
					elem.Dependencies.Clear();
				// File types own verb lists, so the verbs are disposed before their file type, and
				// the file type before its file.
				if (elem.FileTypes != null) {
					while (elem.FileTypes.Count > 0) {
						FileTypeProperties elem1 = elem.FileTypes[0];
						elem.FileTypes.Remove(elem1);
						while (elem1.VerbList.Count > 0) {
							VerbProperties elem2 = elem1.VerbList[0];
							elem1.VerbList.Remove(elem2);
							elem2.Dispose();
						}
						elem1.Dispose();
					}
				}
				if (elem.IconResIds != null)
					elem.IconResIds.Clear();
				if (elem.IconResources != null)
					elem.IconResources.Dispose();
				elem.Dispose();
			}
			while (this.shortcutList.Count > 0) {
				ShortcutProperties elem = shortcutList.Values[0];
				shortcutList.Remove(elem.Id);
				elem.Dispose();
			}
			while (this.registryKeyList.Count > 0) {
				RegistryKeyProperties elem = registryKeyList[0];
				registryKeyList.Remove(elem);
				// Registry values are disposed before the key that holds them.
				while (elem.ValueList.Count > 0) {
					RegistryValueProperties elem1 = elem.ValueList[0];
					elem.ValueList.Remove(elem1);
					elem1.Dispose();
				}
				elem.Dispose();
			}
			while (this.locatorList.Count > 0) {
				LocatorProperties elem = locatorList[0];
				locatorList.Remove(elem); elem.Dispose();
			}
			while (this.launchConditionList.Count > 0) {
				LaunchConditionProperties elem = launchConditionList[0];
				launchConditionList.Remove(elem); elem.Dispose();
			}
			while (this.customActionList.Count > 0) {
				CustomActionProperties elem = customActionList.Values[0];
				customActionList.Remove(elem.Id);
				elem.Dispose();
			}
			while (this.folderCustomActionList.Count > 0) {
				FolderCustomActionProperties elem = folderCustomActionList[0];
				folderCustomActionList.Remove(elem);
				elem.Dispose();
			}
		}

		#region VS Deployment Project
		// Process and fill in the installer library
		private void ParseXmlContent() {
			// Parse the VS Deployment Project file system
			ParseFileSystem();
			// Parse the VS Deployment Project UI dialogs
			ParseUI();
		}

		#region Auxiliary methods
		// Verify that the line is open element
		private bool IsOpenElement(string str) { return (!string.IsNullOrEmpty(str) && str.Equals("{")); }

		// Verify that the line is closed element
		private bool IsCloseElement(string str) { return (!string.IsNullOrEmpty(str) && str.Equals("}")); }

		// Tranform the string into the Guid
		private bool TryParse(string input, out Guid result) {
			// Only a 32-character hex string is accepted. Each pair of characters becomes one
			// byte, and new Guid(byte[]) reads the first three groups little-endian, e.g.
			// 00112233445566778899AABBCCDDEEFF gives 33221100-5544-7766-8899-aabbccddeeff.
			if (input.Length == 32) {
				try {
					string currentbyte;
					int i = 0;
					byte[] bytes = new byte[16];
					for (int index = 0; index < input.Length; index += 2) {
						currentbyte = input.Substring(index, 2);
						bytes[i++] = byte.Parse(currentbyte, System.Globalization.NumberStyles.AllowHexSpecifier);
					}
					result = new Guid(bytes);
					return true;
				}
				catch (Exception) { }
			}
			result = Guid.Empty;
			return false;
		}

		// Clean up the line from the unnecessary symbols
		private string NormalizeValue(string value) {
			// Remove a Setup Designer ID
			int pos = value.IndexOf(':');
			// Only the text after the first colon is kept, so later colons stay in the value, e.g.
			// "SourcePath = 8:C:\x" gives C:\x.
			if (pos != -1) {
				string result = value.Substring(pos + 1).Trim();
				if (result.StartsWith("_")) {
					Guid guid;
					string id = result.Substring(1);
					if (TryParse(id, out guid)) {
						// Designer IDs become "_" plus the uppercase GUID with dashes turned into
						// underscores, e.g. _33221100_5544_7766_8899_AABBCCDDEEFF.
						result = "_" + guid.ToString("D").ToUpperInvariant().Replace("-", "_");
					}
				}
				return result;
			}
			return value.Trim();
		}

		/// <summary>
		/// Same GUID-shaped rewrite as NormalizeValue, for a bare ID with no type prefix; any other
		/// value is returned unchanged.
		/// </summary>
		private string NormalizeId(string value) {
			if (value.StartsWith("_")) {
				Guid guid;
				string id = value.Substring(1);
				if (TryParse(id, out guid)) {
					value = "_" + guid.ToString("D").ToUpperInvariant().Replace("-", "_");
				}
			}
			return value;
		}
		
		// Add the element to the stack
		private void PushElement(XmlElement elem) { parentStack.Insert(0, elem); }

		// Remove the element from the stack
		private XmlElement PopElement() {
			// Returns null when the stack is empty. CreateXmlContent relies on this when the
			// closing brace of a section pops past its root.
			XmlElement curElem = null;
			if (parentStack.Count > 0) {
				curElem = parentStack[0];
				parentStack.RemoveAt(0);
			}
			return curElem;
		}

		// Remove the quotes
		private string RemoveQuotes(string value) { return value.Replace("\"", string.Empty).Trim(); }

		// Remove all undesirable symbols from the string
		private string RemoveUndesirableSymbols(string value) {
			// The order matters. Escaped quotes are parked as &quot; before bare quotes are
			// stripped, then restored, e.g. "Name" = "8:a \"b\" c" becomes Name = 8:a "b" c.
			// Stripping quotes first would also drop the escaped ones.
			value = (value.Replace("\\\"", "&quot;"));
			value = (value.Replace("\\\\", "\\"));
			value = (value.Replace("\"", string.Empty));
			value = (value.Replace("&quot;", "\""));
			return value.Trim();
		}
		#endregion // Auxiliary methods

		// Transform the VS Deployment Project content into XML
		private void CreateXmlContent() {
			string[] valPair;
			string currentLine, nextLine, elementName, elementValue, elementId;
			// The project root element
			XmlElement parentElement = null;
			XmlAttribute newAttr = null;

			this.configCounter = 0;
			this.xmlContent = new XmlDocument();
			// The declaration node is created but not appended to xmlContent.
			xmlContent.CreateXmlDeclaration("1.0", "UTF-8", "yes");
			// Parse the files's lines
			for (int i = 0; i < vdProjContent.Count; i++) {
				// Quotes are stripped so a section header such as "DeployProject" matches the
				// switch cases.
				currentLine = RemoveQuotes(vdProjContent[i]);
				switch (currentLine) {
					// Reads the attribute lines that follow the header. The loop stops at the
					// first line with no "=", leaving i on the last consumed line, so the outer
					// for loop moves onto that line and can match it as the next section.
					case "DeployProject":  // Starting portion of the VS Deployment Project
						parentElement = xmlContent.CreateElement(currentLine);
						xmlContent.AppendChild(parentElement);
						while (i < vdProjContent.Count) {
							nextLine = RemoveUndesirableSymbols(vdProjContent[i + 1]);
							if (IsOpenElement(nextLine) || string.IsNullOrEmpty(nextLine)) {
								i++;
								continue;
							}
							if (nextLine.Contains("=")) {  // It's an attribute
								i++;
								// The attribute name is the text before the first "=", and the
								// value is the whole line run through NormalizeValue, e.g.
								// "ProjectType = 8:{X}" gives ProjectType with value {X}.
								valPair = nextLine.Split('=');
								newAttr = xmlContent.CreateAttribute(valPair[0].Trim());
								newAttr.Value = NormalizeValue(nextLine);
								parentElement.Attributes.Append(newAttr);
							}
							else  // It's an element
								break;
						}
						break;
					// Each of these sections becomes a child of DeployProject, so a DeployProject
					// header has to come first. Otherwise parentElement is null and the section is
					// skipped.
					case "Hierarchy":  // The FileSystem section opening
					case "Deployable":
					case "Configurations":  // Project Configurations
						if (parentElement != null) {
							// Counts open braces. The section ends when a closing brace brings the
							// depth back to 0.
							int nested = 0;
							this.parentStack.Clear();
							XmlElement currentElement = xmlContent.CreateElement(currentLine);
							parentElement.AppendChild(currentElement);
							while (i < vdProjContent.Count) {
								nextLine = RemoveUndesirableSymbols(vdProjContent[i + 1]);
								if (string.IsNullOrEmpty(nextLine)) {
									// Move to the next line
									i++;
								}
								else if (IsOpenElement(nextLine)) {
									// Move to the next line
									i++;
									nested++;
								}
								else if (IsCloseElement(nextLine)) {
									// Move to the next line
									i++;
									// The closing brace returns to the parent saved by
									// PushElement. For example, Hierarchy { Entry { ... } } pops
									// back to Hierarchy and then to null, at which point nested is
									// 0.
									currentElement = PopElement();
									if ((--nested) == 0)
										break;
								}
								else if (nextLine.Contains("=") && !nextLine.StartsWith("{") && currentElement != null) { // It's an attribute
									#region Attributes
									i++;
									valPair = nextLine.Split('=');
									elementName = valPair[0].Trim();
									// A name repeated on one element is joined with ";", e.g. two
									// Folder lines with values A and B give Folder="A;B".
									if (currentElement.HasAttribute(elementName)) {
										newAttr = currentElement.Attributes[elementName];
										if (!string.IsNullOrEmpty(newAttr.Value)) {
											newAttr.Value += ";";
										}
										newAttr.Value += NormalizeValue(nextLine);
									}
									else {
										newAttr = xmlContent.CreateAttribute(elementName);
										newAttr.Value = NormalizeValue(nextLine);
										currentElement.Attributes.Append(newAttr);
									}
									#endregion // Attributes
								}
								else {
									if (currentElement != null) {  // It's an element
										XmlElement newElem = null;
										#region Elements
										// An element line "type:id" gives an element named after
										// the id with a Type attribute, e.g. {ABC}:_123 gives
										// element _123 with Type ABC. When the part after the
										// colon does not start with "{" or "_", the two halves are
										// swapped first.
										if (nextLine.Contains(":")) {
											elementValue = nextLine.Substring(0, nextLine.IndexOf(":"));
											elementId = nextLine.Substring(nextLine.IndexOf(":") + 1);
											if (!elementId.StartsWith("{") && !elementId.StartsWith("_")) {
												string tmp = elementValue;
												elementValue = elementId;
												elementId = tmp;
											}
											elementValue = elementValue.Replace("{", string.Empty).Replace("}", string.Empty);
											elementId = elementId.Replace("{", string.Empty).Replace("}", string.Empty);
											newElem = xmlContent.CreateElement(elementId);
											newAttr = xmlContent.CreateAttribute("Type");
											newAttr.Value = NormalizeValue(elementValue);
											newElem.Attributes.Append(newAttr);
										}
										else {
											// Inside Configurations, every plain element line
											// except Items becomes Config1, Config2 and so on in
											// document order, e.g. Debug then Release give Config1
											// and Config2.
											if (currentLine.Equals("Configurations", StringComparison.InvariantCultureIgnoreCase) && !nextLine.Equals("Items")) {
												configCounter++;
												newElem = xmlContent.CreateElement("Config" + configCounter.ToString());
											}
											else {
												elementName = nextLine.Replace("{", string.Empty).Replace("}", string.Empty);
												newElem = xmlContent.CreateElement(elementName);
											}
										}
										currentElement.AppendChild(newElem);
										// The current element is pushed before descending, so the
										// matching "}" returns to it through PopElement.
										PushElement(currentElement);
										currentElement = newElem;
										i++;
										#endregion  // Elements
									}
								}
							}
						}
						break;
				}
			}
		}

		// Obtain the folder name from the Setup folder ID
		private string GetFolderNameBySetupID(string folderID) {
			// Only IDs starting with "#" are looked up, and an unlisted "#" ID gives an empty
			// string. Any other value is returned unchanged, as it is already a folder name.
			if (folderID.StartsWith("#")) {
				switch (folderID) {
					case "#1937": return "64-bit Common Files";
					case "#1919": return "Program Menu";
					case "#1914": return "System";
					case "#1920": return "SendTo";
					case "#1924": return "Windows";
					case "#1921": return "Start menu";
					case "#1917": return "Favorites";
					case "#1915": return "Roaming";
					case "#1926":
					case "#1925": return "SourceDir";
					case "#1935": return "64-bit Program Files";
					case "#1936": return "System64";
					case "#1916": return "Desktop";
					case "#1922": return "Template";
					case "#1918": return "Documents";
					case "#1927": return "Global Assembly Cache";
					case "#1912": return "32-bit Program Files";
					case "#1928": return "Startup";
					case "#1910": return "Common Files";
					case "#1911": return "Fonts";
					default: return string.Empty;
				}
			}
			else
				return folderID;
		}

		/// <summary>
		/// Maps a system folder property to its display name; unknown IDs give an empty string.
		/// </summary>
		private string GetFolderNameBySystemID(string systemID) {
			switch (systemID) {
				case "AdminToolsFolder": return "Administrative Tools";
				case "AppDataFolder": return "Roaming";
				case "CommonAppDataFolder": return "All Users Common Files";
				case "CommonFiles64Folder": return "64-bit Common Files";
				case "CommonFilesFolder": return "Common Files";
				case "DesktopFolder": return "Desktop";
				case "FavoritesFolder": return "Favorites";
				case "FontsFolder": return "Fonts";
				case "LocalAppDataFolder": return "Local";
				case "MyPicturesFolder": return "Pictures";
				case "PersonalFolder": return "Documents";
				case "ProgramFiles64Folder": return "64-bit Program Files";
				case "ProgramFilesFolder": return "32-bit Program Files";
				case "ProgramMenuFolder": return "Program Menu";
				case "SendToFolder": return "SendTo";
				case "StartMenuFolder": return "Start menu";
				case "StartupFolder": return "Startup";
				case "System16Folder": return "System16";
				case "System64Folder": return "System64";
				case "SystemFolder": return "System";
				case "TempFolder": return "Temp";
				case "TemplateFolder": return "Template";
				case "WindowsFolder": return "Windows Path";
				case "WindowsVolume": return "Windows Volume";
				default: return string.Empty;
			}
		}

		#region WiX Project
		// Insert new WiX node
		private void InsertNewXmlNode(XmlNode parentElement, XmlNode beforeElement, XmlNode newElement, WixFiles wixOutput) {
			// Falls back to appending when beforeElement is null or is not a direct child of
			// parentElement.
			if ((beforeElement != null) && (beforeElement.ParentNode == parentElement)) {
				parentElement.InsertBefore(newElement, beforeElement);
			}
			else
				parentElement.AppendChild(newElement);
		}

		// Insert new WiX node
		private void InsertNewXmlNode(XmlNode parentElement, XmlNode newElement, WixFiles wixOutput) {
			// Names without a prefix get "wix:" so the XPath resolves through WxsNsmgr. The new
			// node goes after the last sibling with the same name, e.g. a Component lands after
			// the last existing wix:Component, or at the end if there is none.
			string nodeName = newElement.Name;
			if (nodeName.IndexOf(":") < 0)
				nodeName = "wix:" + newElement.Name;
			XmlNodeList otherElements = parentElement.SelectNodes(nodeName, wixOutput.WxsNsmgr);
			if (otherElements.Count > 0) {
				parentElement.InsertAfter(newElement, otherElements[otherElements.Count - 1]);
			}
			else
				parentElement.AppendChild(newElement);
		}

		// Insert new WiX node
		private void InsertNewXmlNode(XmlNode parentElement, XmlNode newElement, int position, WixFiles wixOutput) {
			// The position is clamped to the last child index and the node is inserted before that
			// child. For example, with 3 children and position 10 the index becomes 2, so the node
			// goes before the third child.
			if (parentElement.HasChildNodes) {
				position = Math.Min(position, parentElement.ChildNodes.Count - 1);
				parentElement.InsertBefore(newElement, parentElement.ChildNodes[position]);
			}
			else
				parentElement.AppendChild(newElement);
		}

		// Insert new WiX node
		private void InsertBeforeNewXmlNode(XmlNode parentElement, XmlNode beforeElement, XmlNode newElement, WixFiles wixOutput) {
			if ((beforeElement != null) && (beforeElement.ParentNode == parentElement)) {
				parentElement.InsertBefore(newElement, beforeElement);
			}
			else
				parentElement.AppendChild(newElement);
		}

		// Insert new WiX node
		private void InsertAfterNewXmlNode(XmlNode parentElement, XmlNode afterElement, XmlNode newElement, WixFiles wixOutput) {
			// Appends when afterElement is null or belongs to another parent.
			if ((afterElement != null) && (afterElement.ParentNode == parentElement)) {
				parentElement.InsertAfter(newElement, afterElement);
			}
			else
				parentElement.AppendChild(newElement);
		}

		// Insert WiX comment node
		private XmlNode InsertCommentXmlNode(string text, XmlNode beforeElement, WixFiles wixOutput) {
			// beforeElement must already be in the tree, because the comment is inserted into its
			// parent just ahead of it. The comment node is returned so callers can use it as an
			// anchor.
			XmlNode parent = beforeElement.ParentNode;
			XmlComment xmlComm = wixOutput.WxsDocument.CreateComment(text);
			parent.InsertBefore(xmlComm, beforeElement);
			return xmlComm;
		}

		// Insert new attribute
		private void AddXmlAttribute(XmlElement parentElement, string name, string value, WixFiles wixOutput) {
			XmlAttribute attr = wixOutput.WxsDocument.CreateAttribute(name);
			attr.Value = value;
			parentElement.Attributes.Append(attr);
		}

		// Add a new Fragment
		private XmlNode AddFragmentXmlNode(string id, XmlNode parentElement, WixFiles wixOutput) {
			// The Fragment is created in the WiX namespace, and the appended node is returned so
			// children can be added to it.
			XmlElement newElem = wixOutput.WxsDocument.CreateElement("Fragment", WixFiles.WixNamespaceUri);
			XmlAttribute newAttr = wixOutput.WxsDocument.CreateAttribute("Id");
			newAttr.Value = id;
			newElem.Attributes.Append(newAttr);
			return parentElement.AppendChild(newElem);
		}

		// Verify that the folder ID is in the predefined WiX list
		private bool IsPreDefinedFolderId(string folderID) {
			// Accepts the standard Windows Installer folder properties plus GAC; matching is
			// case-sensitive.
			switch (folderID) {
				case "AdminToolsFolder":
				case "AppDataFolder":
				case "CommonAppDataFolder":
				case "CommonFiles64Folder":
				case "CommonFilesFolder":
				case "DesktopFolder":
				case "FavoritesFolder":
				case "FontsFolder":
				case "LocalAppDataFolder":
				case "MyPicturesFolder":
				case "PersonalFolder":
				case "ProgramFiles64Folder":
				case "ProgramFilesFolder":
				case "ProgramMenuFolder":
				case "SendToFolder":
				case "StartMenuFolder":
				case "StartupFolder":
				case "System16Folder":
				case "System64Folder":
				case "SystemFolder":
				case "TempFolder":
				case "TemplateFolder":
				case "WindowsFolder":
				case "WindowsVolume":
				case "GAC":
					return true;
				default:
					return false;
			}
		}

		// Create new GUID
		private string CreateNewGuid() {
			// Uppercase D format, e.g. 0A1B2C3D-... with dashes and no braces.
			return Guid.NewGuid().ToString("D").ToUpperInvariant();
		}
		#endregion // WiX Project

		// Verify that the folder is in the predefined Wix user profile folders list
		private bool IsUserProfileFolder(string directoryLocation) {
			// Only the first path element is checked. The assignment inside the condition drops
			// its leading "[" before the lookup, e.g. a first element of [AppDataFolder is tested
			// as AppDataFolder and gives true.
			ArrayList defPathElements = ParseDefaultLocation(directoryLocation);
			if (defPathElements.Count > 0) {
				string predefFolderName = (string)defPathElements[0];
				if ((predefFolderName.StartsWith("[")) && (this.IsPreDefinedFolderId(predefFolderName = predefFolderName.Substring(1)))) {
					if (predefFolderName.Equals("ProgramMenuFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("PersonalFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("StartMenuFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("TemplateFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("SendToFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("DesktopFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("AppDataFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("LocalAppDataFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("FavoritesFolder", StringComparison.InvariantCultureIgnoreCase) ||
						predefFolderName.Equals("StartupFolder", StringComparison.InvariantCultureIgnoreCase)) {
						return true;
					}
				}
			}
			return false;
		}
		private bool IsUserProfileFolder(XmlElement dirElem) {
			// Walks up through Directory ancestors until one has a predefined Id. Reaching a node
			// that is not a Directory ends the walk with no match, and the result is false.
			XmlElement parentElem = dirElem;
			XmlAttribute attr;
			do {
				if (!parentElem.Name.Equals("Directory", StringComparison.InvariantCultureIgnoreCase)) {
					parentElem = null;
					break;
				}
				attr = parentElem.Attributes["Id"];
				if (attr != null && this.IsPreDefinedFolderId(attr.Value)) {
					break;
				}
				parentElem = parentElem.ParentNode as XmlElement;
			} while (parentElem != null);
			// Of the predefined folders, only these ten per-user folders count. For example, a
			// Directory under DesktopFolder gives true, while one under ProgramFilesFolder gives
			// false.
			if (parentElem != null) {
				attr = parentElem.Attributes["Id"];
				if (attr.Value.Equals("ProgramMenuFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("PersonalFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("StartMenuFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("TemplateFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("SendToFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("DesktopFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("AppDataFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("LocalAppDataFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("FavoritesFolder", StringComparison.InvariantCultureIgnoreCase) ||
					attr.Value.Equals("StartupFolder", StringComparison.InvariantCultureIgnoreCase)) {
					return true;
				}
			}
			return false;
		}
		#endregion // VS Deployment Project

		#endregion // Private Members
	}
}
