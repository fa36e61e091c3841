/*
 * Converts a Visual Studio deployment project (.vdproj) into WiX output. Convert clears the
 * previous run's data, reads the file as lines and has CreateXmlContent rebuild its brace-nested
 * "DeployProject", "Hierarchy", "Deployable" and "Configurations" sections as an XmlDocument in
 * xmlContent. It then calls ParseFileSystem and ParseUI in that order and returns the string
 * CreateWixProject produces. The many fields form shared state across those steps, and
 * ClearInternalData resets only the line buffer, the path and the collections. The remaining
 * helpers normalize GUID-style ids, map folder ids to display names, sort predefined folders into
 * user-profile and system groups, and insert nodes, comments, attributes and fragments into a
 * WixFiles document.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
        /// <summary>
        /// Set before cleanup runs, so a second Dispose call, such as the one from the finalizer
        /// after an explicit Dispose, skips ClearInternalData.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Path read by the parameterless Convert and by WiXProjectDirectory; ClearInternalData and
        /// Dispose set it to empty.
        /// </summary>
        private string _vdProjFilePath = string.Empty;
        /// <summary>
        /// Taken from the constructor argument, or from the file name without its extension when
        /// only a path is given (for example "Setup1.vdproj" gives "Setup1").
        /// </summary>
        private string _projectOutputName = string.Empty;
        // lines of the .vdproj file
        private List<string> vdProjContent = new List<string>();
        /// <summary>
        /// Stays 0 unless the four-argument constructor sets it.
        /// </summary>
        private int _dteMajorVersion = 0;
        /// <summary>
        /// Reset to false at the start of every Convert(fileName) call, unlike most other scalar
        /// fields.
        /// </summary>
        private bool supportManagedCustomActions = false;
        private string managedRuntimeVersion = string.Empty;
        /// <summary>
        /// Stays null unless the four-argument constructor supplies it.
        /// </summary>
        private SortedList _solutionProjects = null;
        /// <summary>
        /// Rebuilt from scratch by each CreateXmlContent call; its root element is "DeployProject"
        /// once that header line has been seen.
        /// </summary>
        private XmlDocument xmlContent = null;
        private WixFiles wsxContent = null;
        /// <summary>
        /// Used as a stack whose top is index 0: PushElement inserts there and PopElement removes
        /// from there, so CreateXmlContent can return to the parent element at each closing brace.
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
        /// <summary>
        /// The only boolean flag here that starts as true.
        /// </summary>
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
        private string targetDirDefaultLocation = string.Empty;
        private bool isWebType = false;
        private bool hasWebFolders = false;
        private bool removePreviousVersions = false;
        // Root Xml element that refers to the virtual directory that is expected to be the INSTALLLDIR
        private XmlElement targetDirElement = null;
        private bool hasSystemFolders = false;
        /// <summary>
        /// ClearInternalData removes entries by cp.Name, so each entry must be stored under its own
        /// Name; otherwise Remove finds nothing and the draining loop never shrinks the list.
        /// </summary>
        private SortedList<string, ConfigProperties> configList = new SortedList<string, ConfigProperties>();
        /// <summary>
        /// ClearInternalData removes entries by fp.Id, so the key must equal the entry's Id for its
        /// draining loop to end.
        /// </summary>
        private SortedList<string, FileProperties> fileList = new SortedList<string, FileProperties>();
        private SortedList<string, ShortcutProperties> shortcutList = new SortedList<string, ShortcutProperties>();
        private List<RegistryKeyProperties> registryKeyList = new List<RegistryKeyProperties>();
        private List<LocatorProperties> locatorList = new List<LocatorProperties>();
        private List<LaunchConditionProperties> launchConditionList = new List<LaunchConditionProperties>();
        /// <summary>
        /// Keyed the same way as fileList: ClearInternalData removes each entry by its Id.
        /// </summary>
        private SortedList<string, CustomActionProperties> customActionList = new SortedList<string, CustomActionProperties>();
        private List<FolderCustomActionProperties> folderCustomActionList = new List<FolderCustomActionProperties>();
        private VSDialogs _installDialogs = null;
        private VSDialogs _adminDialogs = null;
        /// <summary>
        /// Reset to 0 by each CreateXmlContent call and used to give configuration entries the
        /// names Config1, Config2 and so on, in the order they appear in the file.
        /// </summary>
        private int configCounter = 0;
        /// <summary>
        /// Product skeleton with three composite-format slots: {0} for the Product Id, {1} for the
        /// UpgradeCode and {2} inside the DiskPrompt text. It also carries a $namespace$ token for
        /// the xmlns value.
        /// </summary>
        private readonly string emptyWxs = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Wix xmlns=\"$namespace$\" >" +
                                           "\r\n  <Product Id=\"{0}\" Name=\"Product Name\" Language=\"1033\" Version=\"1.0.0.0\" Manufacturer=\"Default Company\" UpgradeCode=\"{1}\" Codepage=\"1252\">" +
                                           "\r\n    <Package/>" +
                                           "\r\n    <Media Id=\"1\" Cabinet=\"product.cab\" EmbedCab=\"yes\" DiskPrompt=\"CD-ROM #1\"/>" +
                                           "\r\n    <Property Id='DiskPrompt' Value=\"{2} Installation [1]\" />" +
                                           "\r\n  </Product>" +
                                           "\r\n</Wix>";
        /// <summary>
        /// Merge-module skeleton with a single format slot, {0}, for the Module Id, plus the same
        /// $namespace$ token.
        /// </summary>
        private readonly string emptyModuleWxs = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Wix xmlns=\"$namespace$\" >" +
                                                 "\r\n  <Module Id=\"{0}\" Language=\"1033\" Version=\"1.0.0.0\" Codepage=\"1252\">" +
                                                 "\r\n    <Package/>" +
                                                 "\r\n  </Module>" +
                                                 "\r\n</Wix>";

        /// <summary>
        /// MSBuild PropertyGroup applied only when the $name$|$platform$ pair equals the build's
        /// Configuration|Platform pair; the tokens are placeholders to be replaced by text.
        /// </summary>
        private readonly string emptyConfigWxs = "    <PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == '$name$|$platform$' \">" +
                                                 "\r\n    <OutputPath>bin\\$(Configuration)\\</OutputPath>" +
                                                 "\r\n    <DefineConstants/>" +
                                                 "\r\n    <SuppressSpecificWarnings>1076;1072</SuppressSpecificWarnings>" +
                                                 "\r\n    </PropertyGroup>";
        /// <summary>
        /// Bootstrapper ItemGroup with the same Configuration|Platform condition; $prerequisites$
        /// marks where the item lines are placed.
        /// </summary>
        private readonly string emptyPrerequisiteWxs = "<ItemGroup Condition=\" '$(Configuration)|$(Platform)' == '$name$|$platform$' \">" +
                                                       "\r\n      <!-- Add bootstrapper items here -->" +
                                                       "\r\n      $prerequisites$" +
                                                       "\r\n    </ItemGroup>";

        /// <summary>
        /// ProjectReference item template; $projectpath$, $projectname$, $projectguid$, $harvest$
        /// and $outputgroup$ are tokens, and RefTargetDir is fixed to INSTALLDIR.
        /// </summary>
        private readonly string emptyProjectRefWxs = "    <ProjectReference Include=\"$projectpath$\">" +
                                                     "\r\n      <Name>$projectname$</Name>" +
                                                     "\r\n      <Project>$projectguid$</Project>" +
                                                     "\r\n      <Private>True</Private>" +
                                                     "\r\n      $harvest$" +
                                                     "\r\n      <RefProjectOutputGroups>$outputgroup$</RefProjectOutputGroups>" +
                                                     "\r\n      <RefTargetDir>INSTALLDIR</RefTargetDir>" +
                                                     "\r\n      <ImportedFromVDProj>True</ImportedFromVDProj>" +
                                                     "\r\n    </ProjectReference>";
        
        /// <summary>
        /// Several tokens, such as $applicationurl$, $componentsurl$, $requireselevation$ and
        /// $bootstrapperculture$, sit outside any quotes, so each stands for a whole attribute or
        /// for nothing at all.
        /// </summary>
        private readonly string generateBootstrapperTaskText = "<GenerateBootstrapper ApplicationFile=\"$(TargetFileName)\" ApplicationName=\"$applicationname$\" $applicationurl$ BootstrapperItems=\"@(BootstrapperFile)\" ComponentsLocation=\"$componentslocation$\" CopyComponents=\"$copycomponents$\" $componentsurl$ OutputPath=\"$(OutputPath)\" Path=\"$bootstrapperpath$\" $requireselevation$ $bootstrapperculture$ Condition=\" '$(Configuration)|$(Platform)' == '$name$|$platform$' \" />";
        /// <summary>
        /// The condition loads the XslTransformation task only when VisualStudioVersion is empty,
        /// 8.0 or 9.0.
        /// </summary>
        private readonly string xslTransformationTaskImportText = "<UsingTask TaskName=\"XslTransformation\" AssemblyFile=\"XSLT\\XslTransformationTask.dll\" Condition=\"'$(VisualStudioVersion)'=='' Or '$(VisualStudioVersion)'=='8.0' Or '$(VisualStudioVersion)'=='9.0'\"/>";
        public VDProjToWiXConverter()
        { 
        }
        /// <summary>
        /// Every constructor chains to the empty one, so the field initializers above always run
        /// first.
        /// </summary>
        public VDProjToWiXConverter(string fileName) : this()
        {
            _vdProjFilePath = fileName;
            _projectOutputName = Path.GetFileNameWithoutExtension(fileName);
        }
        public VDProjToWiXConverter(string fileName, string projectOutputName) : this()
        {
            _vdProjFilePath = fileName;
            _projectOutputName = projectOutputName;
        }
        public VDProjToWiXConverter(string fileName, string projectOutputName, SortedList solutionProjects, int dteMajorVersion) : this()
        {
            _vdProjFilePath = fileName;
            _projectOutputName = projectOutputName;
            _solutionProjects = solutionProjects;
            _dteMajorVersion = dteMajorVersion;
        }
        /// <summary>
        /// Reaches only the managed cleanup in Dispose; the object holds no native handle of its
        /// own here.
        /// </summary>
        ~VDProjToWiXConverter()
        {
            Dispose();
        }
        private static string searchText;
        /// <summary>
        /// Clears the path and every collection once. GC.SuppressFinalize is called on every call,
        /// so after an explicit Dispose the finalizer will not run.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                _vdProjFilePath = string.Empty;
                ClearInternalData();
            }
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Folder that contains the .vdproj file; it depends on _vdProjFilePath, which Convert sets
        /// and Dispose empties.
        /// </summary>
        public string WiXProjectDirectory
        {
            get
            {
                return Path.GetDirectoryName(_vdProjFilePath);
            }
        }
        public string Convert()
        {
            // The field is read as the argument before Convert(fileName) clears it, so the path
            // survives into the call.
            return Convert(_vdProjFilePath);
        }
        public string Convert(string fileName)
        {
            // Resets the data from a previous conversion so one instance can convert several
            // files. String fields such as productName are not reset here and keep their earlier
            // values unless later code sets them.
            ClearInternalData();
            // file name of a yet explored .vdproj file
            _vdProjFilePath = fileName;
            supportManagedCustomActions = false;
            // A missing file produces an empty string instead of an exception, and xmlContent is
            // left as it was.
            if (File.Exists(_vdProjFilePath))
            {
                // The buffer was emptied just above, so it now holds exactly this file's lines.
                vdProjContent.AddRange(File.ReadAllLines(_vdProjFilePath));
                // Transform the VS Deployment Project content into XML format for easier work
                CreateXmlContent(); // xmlContent field is updated
                // Parse the XML content for UI, Custom Actions and other important project file details
                ParseXmlContent();
                // Create WiX XML content
                return CreateWixProject();
            }
            return string.Empty;
        }
        /// <summary>
        /// Drains each collection by taking the entry at index 0, removing it and then emptying or
        /// disposing what it owns before disposing the entry itself. Because every loop removes its
        /// entry before anything else happens, each pass shrinks the collection by one.
        /// </summary>
        private void ClearInternalData()
        {
            vdProjContent.Clear();
            _vdProjFilePath = string.Empty;
            // Configurations own a Prerequisites list, which is cleared before the configuration
            // is disposed.
            while (configList.Count > 0)
            {
                ConfigProperties cp = configList.Values[0];
                configList.Remove(cp.Name);
                if (cp.Prerequisites != null)
                    cp.Prerequisites.Clear();
                cp.Dispose();
            }
            while (fileList.Count > 0)
            {
                FileProperties fp = fileList.Values[0];
                fileList.Remove(fp.Id);
                if (fp.Dependencies != null)
                    fp.Dependencies.Clear();
                // Files own file types, which own verbs. Each verb is disposed before its file
                // type, and each file type before the file.
                if (fp.FileTypes != null)
                    while (fp.FileTypes.Count > 0)
                    {
                        FileTypeProperties ft = fp.FileTypes[0];
                        fp.FileTypes.Remove(ft);
                        while(ft.VerbList.Count > 0)
                        {
                            VerbProperties v = ft.VerbList[0];
                            ft.VerbList.Remove(v);
                            v.Dispose();
                        }
                        ft.Dispose();
                    }
                if (fp.IconResIds != null)
                    fp.IconResIds.Clear();
                if (fp.IconResources != null)
                    fp.IconResources.Dispose();
                fp.Dispose();
            }
            while (shortcutList.Count > 0)
            {
                ShortcutProperties sp = shortcutList.Values[0];
                shortcutList.Remove(sp.Id);
                sp.Dispose();
            }
            // Registry keys own value lists, and each value is disposed before its key.
            while (registryKeyList.Count > 0)
            {
                RegistryKeyProperties rp = registryKeyList[0];
                registryKeyList.Remove(rp);
                while (rp.ValueList.Count > 0) 
                {
                    RegistryValueProperties rv = rp.ValueList[0];
                    rp.ValueList.Remove(rv);
                    rv.Dispose();
                }
                rp.Dispose();
            }
            while (locatorList.Count > 0)
            {
                LocatorProperties lp = locatorList[0];
                locatorList.Remove(lp);
                lp.Dispose();
            }
            while (launchConditionList.Count > 0)
            {
                LaunchConditionProperties lp = launchConditionList[0];
                launchConditionList.Remove(lp);
                lp.Dispose();
            }
            while (customActionList.Count > 0)
            {
                CustomActionProperties cp = customActionList.Values[0];
                customActionList.Remove(cp.Id);
                cp.Dispose();
            }
            while (folderCustomActionList.Count > 0)
            {
                FolderCustomActionProperties fp = folderCustomActionList[0];
                folderCustomActionList.Remove(fp);
                fp.Dispose();
            }
        }
        /// <summary>
        /// The file system is parsed before the UI, and both read the xmlContent built by
        /// CreateXmlContent.
        /// </summary>
        private void ParseXmlContent()
        {
            ParseFileSystem();
            ParseUI();
        }
        /// <summary>
        /// True only for a line that is exactly "{". Callers pass lines already trimmed by
        /// RemoveUndesirableSymbols, so indentation does not matter.
        /// </summary>
        private bool IsOpenElement(string str)
        {
            return !string.IsNullOrEmpty(str) && str.Equals("{");
        }
        private bool IsCloseElement(string str)
        {
            return !string.IsNullOrEmpty(str) && str.Equals("}");
        }
        /// <summary>
        /// Accepts only 32 characters. Each pair is parsed as a hex byte into data in string order.
        /// new Guid(byte[]) reads the first four, next two and next two bytes as little-endian
        /// numbers, so the printed Guid reorders them: "00112233445566778899AABBCCDDEEFF" becomes
        /// 33221100-5544-7766-8899-AABBCCDDEEFF. A non-hex pair throws inside the try and gives
        /// false with Guid.Empty. A null input throws before the try.
        /// </summary>
        private bool TryParse(string input, out Guid result)
        {
            if (input.Length == 32)
            {
                try
                {
                    string token;
                    int index = 0;
                    byte[] data = new byte[16];
                    for (int i = 0; i < input.Length; i += 2)
                    {
                        token = input.Substring(i, 2);
                        data[index++] = Byte.Parse(token, NumberStyles.AllowHexSpecifier);
                    }
                    result = new Guid(data);
                    return true;
                }
                catch (Exception) { }
            }
            result = Guid.Empty;
            return false;
        }
        /// <summary>
        /// Keeps the trimmed text after the first colon only, so "8:C:\Temp" gives "C:\Temp", and a
        /// whole line "Name = 8:Foo" gives "Foo". When the kept text is "_" followed by 32 hex
        /// digits, it is rewritten as an uppercase dashed Guid with dashes turned into underscores,
        /// so "8:_00112233445566778899AABBCCDDEEFF" gives "_33221100_5544_7766_8899_AABBCCDDEEFF".
        /// Text without a colon is only trimmed.
        /// </summary>
        private string NormalizeValue(string value)
        {
            int index = value.IndexOf(':');
            if (index != -1)
            {
                string res = value.Substring(index + 1).Trim();
                if (res.StartsWith("_"))
                {
                    Guid guidValue;
                    string id = res.Substring(1);
                    if (TryParse(id, out guidValue))
                        res = "_" + guidValue.ToString("D").ToUpperInvariant().Replace("-", "_");
                }
                return res;
            }
            return value.Trim();
        }
        /// <summary>
        /// Applies the same "_"+32-hex rewrite as NormalizeValue, but with no colon stripping and
        /// no trimming. Values not starting with "_" are returned unchanged.
        /// </summary>
        private string NormalizeId(string value)
        {
            if (value.StartsWith("_"))
            {
                Guid guidValue;
                string id = value.Substring(1);
                if (TryParse(id, out guidValue))
                    value = "_" + guidValue.ToString("D").ToUpperInvariant().Replace("-", "_");
            }
            return value;
        }
        private void PushElement(XmlElement elem)
        {
            parentStack.Insert(0, elem);
        }
        /// <summary>
        /// Returns null when the stack is empty, which is how CreateXmlContent ends a section with
        /// childElem set to null.
        /// </summary>
        private XmlElement PopElement()
        {
            XmlElement elem = null;
            if (parentStack.Count > 0)
            {
                elem = parentStack[0];
                parentStack.RemoveAt(0);
            }
            return elem;
        }
        /// <summary>
        /// Removes every double quote, including escaped ones, and trims. This lets a header line
        /// such as "\"DeployProject\"" match the switch cases.
        /// </summary>
        private string RemoveQuotes(string value)
        {
            return value.Replace("\"", string.Empty).Trim();
        }
        /// <summary>
        /// The order matters. An escaped quote is first hidden as &amp;quot;, doubled backslashes
        /// are then collapsed, bare quotes are dropped and the hidden quotes are restored. For
        /// example, "A" = "8:say \"hi\" in C:\\Temp" becomes A = 8:say "hi" in C:\Temp.
        /// </summary>
        private string RemoveUndesirableSymbols(string value)
        {
            value = value.Replace("\\\"", "&quot;");
            value = value.Replace("\\\\", "\\");
            value = value.Replace("\"", string.Empty);
            value = value.Replace("&quot;", "\"");
            return value.Trim();
        }
        /// <summary>
        /// Walks the lines once. Only the DeployProject header and the Hierarchy, Deployable and
        /// Configurations sections produce XML; every other line falls through the switch and is
        /// skipped by the outer loop.
        /// </summary>
        private void CreateXmlContent()
        {
            string[] valPair;
            string nextLine, currentLine, attrName, elementValue, elementId;
            XmlElement rootElem = null, childElem = null;
            XmlAttribute attrElem = null;
            configCounter = 0;
            xmlContent = new XmlDocument();
            xmlContent.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            
            for(int i = 0; i < vdProjContent.Count; i++)
            {
                // Quotes are removed and the line is trimmed, so the header names match regardless
                // of indentation.
                currentLine = RemoveQuotes(vdProjContent[i]);
                switch(currentLine)
                {
                    case "DeployProject":
                        rootElem = xmlContent.CreateElement(currentLine);
                        xmlContent.AppendChild(rootElem);
                        // The key = value lines after the header become attributes of the root
                        // element, and blank lines and "{" are skipped. The loop stops at the
                        // first other line, leaving i on the last consumed line, so the outer i++
                        // moves to that line and the switch examines it next. For example,
                        // "ProductName" = "8:My App" gives ProductName="My App".
                        do
                        {
                            nextLine = RemoveUndesirableSymbols(vdProjContent[i + 1]);
                            if (IsOpenElement(nextLine) || string.IsNullOrEmpty(nextLine))
                                i++;
                            else if (nextLine.Contains("="))
                            {
                                i++;
                                // Only the part before the first '=' is used, as the name. The
                                // value comes from NormalizeValue on the whole line, so an '='
                                // inside the value is kept.
                                valPair = nextLine.Split('=');
                                attrElem = xmlContent.CreateAttribute(valPair[0].Trim());
                                attrElem.Value = NormalizeValue(nextLine);
                                rootElem.Attributes.Append(attrElem);
                            }
                            else
                                break;
                        } while (i < vdProjContent.Count);
                        break;
                    case "Hierarchy":
                    case "Deployable":
                    case "Configurations":
                        // Sections that appear before the DeployProject header have no root to
                        // attach to and are skipped.
                        if (rootElem == null)
                            continue;
                        // Counts brace depth within the section. The section ends at the "}" that
                        // brings the count back to zero, so nested blocks stay inside it.
                        int elementCounter = 0;
                        // Each section starts with an empty stack. The section element itself is
                        // never pushed, so the last closing brace pops null.
                        parentStack.Clear();
                        childElem = xmlContent.CreateElement(currentLine);
                        rootElem.AppendChild(childElem);
                        do
                        {
                            nextLine = RemoveUndesirableSymbols(vdProjContent[i + 1]);
                            if(string.IsNullOrEmpty(nextLine))
                                i++;
                            else if (IsOpenElement(nextLine))
                            {
                                i++;
                                elementCounter++;
                            }
                            else if (IsCloseElement(nextLine))
                            {
                                i++;
                                // Every closing brace returns to the element that was current
                                // before the block opened. For example, in Hierarchy, "Entry" then
                                // "{" then "MsmKey" = ... then "}" puts MsmKey on the Entry
                                // element and then returns to Hierarchy.
                                childElem = PopElement();
                                if (--elementCounter == 0)
                                    break;
                            }
                            else if (nextLine.Contains("=") && !nextLine.StartsWith("{") && childElem != null)
                            {
                                i++;
                                valPair = nextLine.Split('=');
                                attrName = valPair[0].Trim();
                                // Repeated keys in one element are joined with ';'. "Name" = "8:A"
                                // followed by "Name" = "8:B" gives Name="A;B". If the first value
                                // is empty, no separator is added, so the result is just "B".
                                if (childElem.HasAttribute(attrName))
                                {
                                    attrElem = childElem.Attributes[attrName];
                                    if (!string.IsNullOrEmpty(attrElem.Value))
                                        attrElem.Value += ";";
                                    attrElem.Value += NormalizeValue(nextLine);
                                }
                                else
                                {
                                    attrElem = xmlContent.CreateAttribute(attrName);
                                    attrElem.Value = NormalizeValue(nextLine);
                                    childElem.Attributes.Append(attrElem);
                                }
                            }
                            else if (childElem != null)
                            {
                                XmlElement newElem = null;
                                // A "Type:Id" line becomes an element named by its id, with the
                                // other part stored in a Type attribute. If the part after the
                                // colon starts with neither "{" nor "_", the two parts are
                                // swapped: "{ABC}:_1234" and "_1234:ABC" both give element "_1234"
                                // with Type "ABC".
                                if (nextLine.Contains(":"))
                                {
                                    elementValue = nextLine.Substring(0, nextLine.IndexOf(":"));
                                    elementId = nextLine.Substring(nextLine.IndexOf(":") + 1);
                                    if (!elementId.StartsWith("{") && !elementId.StartsWith("_"))
                                    {
                                        nextLine = elementValue;
                                        elementValue = elementId;
                                        elementId = nextLine;
                                    }
                                    // Braces are stripped from both parts. The element name itself
                                    // is not passed through NormalizeId, while the Type value goes
                                    // through NormalizeValue.
                                    elementValue = elementValue.Replace("{", string.Empty).Replace("}", string.Empty);
                                    elementId = elementId.Replace("{", string.Empty).Replace("}", string.Empty);
                                    newElem = xmlContent.CreateElement(elementId);
                                    attrElem = xmlContent.CreateAttribute("Type");
                                    attrElem.Value = NormalizeValue(elementValue);
                                    newElem.Attributes.Append(attrElem);
                                }
                                else if (currentLine.Equals("Configurations", StringComparison.InvariantCultureIgnoreCase) && !nextLine.Equals("Items"))
                                {
                                    configCounter++;
                                    newElem = xmlContent.CreateElement("Config" + configCounter.ToString());
                                }
                                else
                                {
                                    // Any other plain line becomes an element named by its text
                                    // with braces removed.
                                    nextLine = nextLine.Replace("{", string.Empty).Replace("}", string.Empty);
                                    newElem = xmlContent.CreateElement(nextLine);                                    
                                }
                                childElem.AppendChild(newElem);
                                // The current element is saved on the stack before descending, and
                                // the new element receives the attributes that follow until its
                                // closing brace pops back.
                                PushElement(childElem);
                                childElem = newElem;
                                i++;
                            }
                        } while (i < vdProjContent.Count);
                        break;
                }
            }
        }
        /// <summary>
        /// Ids that do not start with '#' are returned unchanged. Known '#' ids map to display
        /// names, two of them both mapping to "SourceDir", and unknown '#' ids give an empty
        /// string.
        /// </summary>
        private string GetFolderNameBySetupID(string folderID)
        {
            if (!folderID.StartsWith("#"))
                return folderID;
            switch (folderID)
            {
                case "#1937": return "64-bit Common Files";
                case "#1919": return "Program Menu";
                case "#1914": return "System";
                case "#1920": return "SendTo";
                case "#1924": return "Windows";
                case "#1921": return "Start menu";
                case "#1917": return "Favorites";
                case "#1915": return "Roaming";
                case "#1925":
                case "#1926": return "SourceDir";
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
        /// <summary>
        /// Exact, case-sensitive lookup from a predefined folder id to a display name; unknown ids
        /// give an empty string. "GAC" is not listed here, so it also gives an empty string even
        /// though IsPreDefinedFolderId accepts it.
        /// </summary>
        private string GetFolderNameBySystemID(string systemID)
        {
            switch (systemID)
            {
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

        /// <summary>
        /// Inserts before beforeElement only when that node is a direct child of parentElement;
        /// otherwise, including when it is null, the new node is appended at the end. The wixOutput
        /// argument plays no part in where the node goes.
        /// </summary>
        private void InsertNewXmlNode(XmlNode parentElement, XmlNode beforeElement, XmlNode newElement, WixFiles wixOutput)
        {
            if (beforeElement != null && beforeElement.ParentNode == parentElement)
                parentElement.InsertBefore(newElement, beforeElement);
            else
                parentElement.AppendChild(newElement);
        }
        /// <summary>
        /// Keeps elements of one kind grouped by placing the new node after the last existing child
        /// with the same name, or appending it when there is none. Unprefixed names get the "wix:"
        /// prefix, resolved through WxsNsmgr. For example, if the children are Component,
        /// Component, Feature, a new Component goes between the second Component and Feature.
        /// </summary>
        private void InsertNewXmlNode(XmlNode parentElement, XmlNode newElement, WixFiles wixOutput)
        {
            string sElemName = newElement.Name;
            if (sElemName.IndexOf(":") < 0)
                sElemName = "wix:" + newElement.Name;
            XmlNodeList nodeList = parentElement.SelectNodes(sElemName, wixOutput.WxsNsmgr);
            if (nodeList.Count > 0)
                parentElement.InsertAfter(newElement, nodeList[nodeList.Count - 1]);
            else
                parentElement.AppendChild(newElement);
        }
        private void InsertNewXmlNode(XmlNode parentElement, XmlNode newElement, int position, WixFiles wixOutput)
        {
            if (parentElement.HasChildNodes)
            {
                // The position is clamped to the last child index, so an oversized position
                // inserts before the last child and never after it. With three children, position
                // 5 becomes 2, and the new node ends up third of four.
                position = Math.Min(position, parentElement.ChildNodes.Count - 1);
                parentElement.InsertBefore(newElement, parentElement.ChildNodes[position]);
            }
            else
                parentElement.AppendChild(newElement);
        }
        /// <summary>
        /// Behaves the same as the first InsertNewXmlNode overload: it inserts before the given
        /// sibling only when that node is a direct child, and appends otherwise.
        /// </summary>
        private void InsertBeforeNewXmlNode(XmlNode parentElement, XmlNode beforeElement, XmlNode newElement, WixFiles wixOutput)
        {
            if (beforeElement != null && beforeElement.ParentNode == parentElement)
                parentElement.InsertBefore(newElement, beforeElement);
            else
                parentElement.AppendChild(newElement);
        }
        /// <summary>
        /// Mirror of the before-insert: it inserts right after afterElement when that node is a
        /// direct child of parentElement, and appends otherwise.
        /// </summary>
        private void InsertAfterNewXmlNode(XmlNode parentElement, XmlNode afterElement, XmlNode newElement, WixFiles wixOutput)
        {
            if (afterElement != null && afterElement.ParentNode == parentElement)
                parentElement.InsertAfter(newElement, afterElement);
            else
                parentElement.AppendChild(newElement);
        }
        /// <summary>
        /// The comment is created in wixOutput.WxsDocument and placed directly before
        /// beforeElement, so beforeElement must already have a parent in that document. The new
        /// comment node is returned.
        /// </summary>
        private XmlNode InsertCommentXmlNode(string text, XmlNode beforeElement, WixFiles wixOutput)
        {
            XmlNode parent = beforeElement.ParentNode;
            XmlComment newNode = wixOutput.WxsDocument.CreateComment(text);
            parent.InsertBefore(newNode, beforeElement);
            return newNode;
        }
        /// <summary>
        /// The attribute is created without a namespace. XmlAttributeCollection.Append replaces an
        /// existing attribute with the same name instead of adding a duplicate.
        /// </summary>
        private void AddXmlAttribute(XmlElement parentElement, string name, string value, WixFiles wixOutput)
        {
            XmlAttribute attrElem = wixOutput.WxsDocument.CreateAttribute(name);
            attrElem.Value = value;
            parentElement.Attributes.Append(attrElem);
        }
        /// <summary>
        /// Creates a Fragment element in the WiX namespace with the given Id, appends it as the
        /// last child of parentElement and returns it so callers can fill it.
        /// </summary>
        private XmlNode AddFragmentXmlNode(string id, XmlNode parentElement, WixFiles wixOutput)
        {
            XmlElement newElem = wixOutput.WxsDocument.CreateElement("Fragment", WixFiles.WixNamespaceUri);
            XmlAttribute attrElem = wixOutput.WxsDocument.CreateAttribute("Id");
            attrElem.Value = id;
            newElem.Attributes.Append(attrElem);
            return parentElement.AppendChild(newElem);
        }
        /// <summary>
        /// Exact, case-sensitive match against the same predefined ids as GetFolderNameBySystemID,
        /// plus "GAC".
        /// </summary>
        private bool IsPreDefinedFolderId(string folderID)
        {
            switch (folderID)
            {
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
                case "GAC": return true;
                default: return false;
            }
        }
        /// <summary>
        /// Random Guid in "D" format with uppercase hex and no braces, for example
        /// XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX.
        /// </summary>
        private string CreateNewGuid()
        {
            return Guid.NewGuid().ToString("D").ToUpperInvariant();
        }
        /// <summary>
        /// Only the first element returned by ParseDefaultLocation is checked. It must begin with
        /// '[', and the text after that character must exactly match a predefined id. The
        /// ignore-case comparisons below therefore only ever see ids that have already passed that
        /// case-sensitive check.
        /// </summary>
        private bool IsUserProfileFolder(string directoryLocation)
        {
            ArrayList defPathElements = ParseDefaultLocation(directoryLocation);
            if (defPathElements.Count > 0)
            {
                string predefinedId = (string)defPathElements[0];
                if (predefinedId.StartsWith("["))
                {
                    predefinedId = predefinedId.Substring(1);
                    if (IsPreDefinedFolderId(predefinedId))
                    {
                        if (predefinedId.Equals("ProgramMenuFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("PersonalFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("StartMenuFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("TemplateFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("SendToFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("DesktopFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("AppDataFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("LocalAppDataFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("FavoritesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("StartupFolder", StringComparison.InvariantCultureIgnoreCase) )
                            return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Walks up from dirElem itself through ancestors named "Directory" until one has a
        /// predefined Id. If a non-Directory element is reached first, the result is false. The
        /// same ten user-profile ids as the string overload count as a match.
        /// </summary>
        private bool IsUserProfileFolder(XmlElement dirElem)
        {
            XmlAttribute attrElem;
            XmlElement element = dirElem;
            do
            {
                if (!element.Name.Equals("Directory", StringComparison.InvariantCultureIgnoreCase))
                {
                    element = null;
                    break;
                }
                attrElem = element.Attributes["Id"];
                if (attrElem != null && IsPreDefinedFolderId(attrElem.Value))
                    break;
                // A parentless element ends the walk with null, which also gives false.
                element = element.ParentNode as XmlElement;
            }
            while (element != null);
            if (element != null)
            {
                attrElem = element.Attributes["Id"];
                if (attrElem.Value.Equals("ProgramMenuFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("PersonalFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("StartMenuFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("TemplateFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("SendToFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("DesktopFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("AppDataFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("LocalAppDataFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("FavoritesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("StartupFolder", StringComparison.InvariantCultureIgnoreCase) )
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the same first-element rule as the string IsUserProfileFolder but checks twelve
        /// system-wide ids, GAC included. CommonAppDataFolder, MyPicturesFolder and TempFolder are
        /// predefined yet fall in neither group.
        /// </summary>
        private bool IsSystemFolder(string directoryLocation)
        {
            ArrayList defPathElements = ParseDefaultLocation(directoryLocation);
            if (defPathElements.Count > 0)
            {
                string predefinedId = (string)defPathElements[0];
                if (predefinedId.StartsWith("["))
                {
                    predefinedId = predefinedId.Substring(1);
                    if (IsPreDefinedFolderId(predefinedId))
                    {
                        if (predefinedId.Equals("AdminToolsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("CommonFiles64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("CommonFilesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("FontsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("ProgramFiles64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("ProgramFilesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("System16Folder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("System64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("SystemFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("WindowsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("WindowsVolume", StringComparison.InvariantCultureIgnoreCase) ||
                            predefinedId.Equals("GAC", StringComparison.InvariantCultureIgnoreCase) )
                            return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the same upward Directory walk as the XmlElement IsUserProfileFolder, then tests
        /// the found predefined Id against the twelve system-wide ids.
        /// </summary>
        private bool IsSystemFolder(XmlElement dirElem)
        {
            XmlAttribute attrElem;
            XmlElement element = dirElem;
            do
            {
                if (!element.Name.Equals("Directory", StringComparison.InvariantCultureIgnoreCase))
                {
                    element = null;
                    break;
                }
                attrElem = element.Attributes["Id"];
                if (attrElem != null && IsPreDefinedFolderId(attrElem.Value))
                    break;
                element = element.ParentNode as XmlElement;
            }
            while (element != null);
            if (element != null)
            {
                attrElem = element.Attributes["Id"];
                if (attrElem.Value.Equals("AdminToolsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("CommonFiles64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("CommonFilesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("FontsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("ProgramFiles64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("ProgramFilesFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("System16Folder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("System64Folder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("SystemFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("WindowsFolder", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("WindowsVolume", StringComparison.InvariantCultureIgnoreCase) ||
                    attrElem.Value.Equals("GAC", StringComparison.InvariantCultureIgnoreCase) )
                    return true;
            }
            return false;
        }
    }
}
