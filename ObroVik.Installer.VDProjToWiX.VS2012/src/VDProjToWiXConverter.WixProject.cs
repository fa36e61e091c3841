/*
 * Turns the converted installer data into a buildable WiX project on disk, then releases the WiX
 * source it was built from. CreateWixProject saves the WiX source, writes the XSLT support files
 * and the helper DLL, and fills the project template from the configurations and file list. That
 * template is filled by plain string replacement of $placeholder$ tokens. Two lazy properties give
 * each dialog set its own VSDialogs instance, created on first use. Because the source is disposed
 * and set to null at the end, the project can be created only once per loaded source.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using EnvDTE;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE80;
using System.Collections;

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter: IDisposable
    {
        #region Properties
        /// <summary>
        /// Returns the full path of the written .wixproj file, or string.Empty when there is no WiX
        /// source to write. All output goes under WiXProjectDirectory. Any file that already exists
        /// there is overwritten, except extracted icons. Whether the method succeeds or throws, the
        /// finally block disposes every collected project reference and the WiX source. A second
        /// call therefore takes the empty-string branch.
        /// </summary>
        private string CreateWixProject()
        {
            // wsxContent is set to null in the finally block below, so this test also stops the
            // project from being generated twice from one source.
            if (this.wsxContent != null)
            {
                OutputWindowHelper.WriteLine("Creating the WiX project...");
                // wix project directory.
                string wixProjectDirectory = WiXProjectDirectory;
                // wix project output name.
                string wixProjectOutputName = this._projectOutputName;
                // Falls back to the .vdproj file name without its extension. For example,
                // "C:\Setup\MySetup.vdproj" gives "MySetup", so the project file becomes
                // "MySetup.wixproj".
                if (string.IsNullOrEmpty(wixProjectOutputName))
                    wixProjectOutputName = System.IO.Path.GetFileNameWithoutExtension(_vdProjFilePath);
                // wix content file path.
                string wixContentFilePath = System.IO.Path.Combine(wixProjectDirectory, "Product.wxs");
                // For this one project-type GUID the source file is named Module.wxs. The same
                // GUID test later sets the template's output type and wxs file name to "Module",
                // so the two checks must stay in step.
                if (this.projectType == "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                    wixContentFilePath = System.IO.Path.Combine(wixProjectDirectory, "Module.wxs");
                // wix project file path.
                string wixProjectFilePath = System.IO.Path.Combine(wixProjectDirectory, wixProjectOutputName + ".wixproj");
                string xsltProjectOutputFilePath = string.Empty;
                string xsltFileFilePath = string.Empty;
                string xsltRegisterForCOMFilePath = string.Empty;
                string xmlRegisterForCOMFilePath = string.Empty;
                string readMeFilePath = string.Empty;
                string xsltTransformationTaskPath = string.Empty;
                // XSLT directory
                string xsltDirectory = System.IO.Path.Combine(wixProjectDirectory, "XSLT");
                // Every support file lives in the "XSLT" subfolder. These file names must match
                // the literal names substituted into the project template near the end of the
                // method. Otherwise the generated project would refer to files that do not exist.
                xsltProjectOutputFilePath = System.IO.Path.Combine(xsltDirectory, "XslProjectOutput.xslt");
                xsltFileFilePath = System.IO.Path.Combine(xsltDirectory, "XslFile.xslt");
                xsltRegisterForCOMFilePath = System.IO.Path.Combine(xsltDirectory, "XslRegisterForCOM.xslt");
                xmlRegisterForCOMFilePath = System.IO.Path.Combine(xsltDirectory, "RegisterForCOM.xml");
                xsltTransformationTaskPath = System.IO.Path.Combine(xsltDirectory, "XslTransformationTask.dll");
                readMeFilePath = System.IO.Path.Combine(xsltDirectory, "readme.txt");

                // Collects one entry per referenced project, keyed by ProjectReferenceName, so
                // several files from the same project merge into a single reference. A SortedList
                // enumerates by key with the default string comparer. The emitted ItemGroup
                // entries therefore follow reference-name order, not file-list order. The entries
                // are disposed in the finally block.
                SortedList<string, ReferenceProperties> projectRefList = new SortedList<string, ReferenceProperties>();

                try
                {
                    // The WiX source is written first. If anything after this throws, the finally
                    // block still disposes the references and the source, and the exception
                    // propagates with no path returned.
                    this.wsxContent.SaveAs(wixContentFilePath);
                    // XSLT directory
                    if(!System.IO.Directory.Exists(xsltDirectory))
                        System.IO.Directory.CreateDirectory(xsltDirectory);
                    // Transformation file that creates the solution outputs (DLL, EXE, etc.) wxs element.
                    this.CreateFileFromTemplate(xsltProjectOutputFilePath, ResData.XslProjectOutput.Replace("$wix_namespace$", WixFiles.WixNamespaceUri));
                    // Transformation file that creates all files wxs element.
                    this.CreateFileFromTemplate(xsltFileFilePath, ResData.XslFile.Replace("$wix_namespace$", WixFiles.WixNamespaceUri));
                    // Transformation file that creates the registry registration keys for the COM reg-free infrastructure.
                    this.CreateFileFromTemplate(xsltRegisterForCOMFilePath, ResData.XslRegisterForCOM);
                    // Create an empty xml file for the register for com component task.
                    this.CreateFileFromTemplate(xmlRegisterForCOMFilePath, ResData.RegisterForCOM);
                    // readme file
                    this.CreateFileFromTemplate(readMeFilePath, ResData.readme);
                    // The custom MSBuild task DLL is written only for DTE major versions below 10.
                    // The same condition puts xslTransformationTaskImportText into the project
                    // template further down, so the import and the DLL always appear together.
                    if (_dteMajorVersion < 10)
                    {
                        // XslTransformationTask. This file is a custom MSBuild task required for the XSL transformation
                        this.CreateFileFromTemplate(xsltTransformationTaskPath, ResData.XslTransformationTask);
                    }
                    // The helper DLL is written in both branches of this if. This branch also
                    // prepares the InstallUtil files when managed custom actions are supported.
                    if (this.supportManagedCustomActions || isWebType)
                    {
                        // Resources folder
                        string resourcesFolder = System.IO.Path.Combine(WiXProjectDirectory, System.IO.Path.Combine("Resources", "Binary"));
                        // Directory.CreateDirectory also creates the missing "Resources" parent.
                        if (!System.IO.Directory.Exists(resourcesFolder))
                            System.IO.Directory.CreateDirectory(resourcesFolder);
                        byte[] dllContent = null;
                        string binFilePath = null;
                        // Only the exact value "x86" selects the 32-bit resource. Every other
                        // platform value, including "x64", "ia64" or an empty string, gets
                        // adxdpca64.dll.
                        if (this.targetPlatform == "x86")
                        {
                            dllContent = ResData.adxdpca;
                            binFilePath = System.IO.Path.Combine(resourcesFolder, "adxdpca.dll");
                        }
                        else
                        {
                            dllContent = ResData.adxdpca64;
                            binFilePath = System.IO.Path.Combine(resourcesFolder, "adxdpca64.dll");
                        }
                        // FileMode.Create truncates an existing file, so the embedded bytes always
                        // replace an earlier copy.
                        using (FileStream fs = new FileStream(binFilePath, FileMode.Create))
                        {
                            if (fs != null)
                            {
                                fs.Write(dllContent, 0, dllContent.Length);
                                fs.Flush();
                            }
                        }
                        // Two files are placed beside the helper DLL: a runtime configuration
                        // named "InstallUtilConfig", and a copy of InstallUtilLib.dll renamed
                        // "InstallUtil" without an extension.
                        if (this.supportManagedCustomActions)
                        {
                            // copy the following files to "Resources/Binary" folder:
                            // dotnet runtime install utility. We need the "InstallUtilLib.dll" file. (supporting managed custom actions)
                            string installUtilLibDLLPath = string.Empty;
                            // VisualStudioInstallerService configuration file (supporting managed custom actions)
                            string visualStudioInstallerServiceConfigFilePath = System.IO.Path.Combine(resourcesFolder, "InstallUtilConfig");
                            // visualStudioInstallerService executable file (supporting managed custom actions)
                            string visualStudioInstallerServiceFilePath = System.IO.Path.Combine(resourcesFolder, "InstallUtil");
                            string installRootFolder = GetRootFrameworkFolder();
                            // "x64" and "ia64" use the Framework64 folder under the root returned
                            // by GetRootFrameworkFolder. Every other platform, "x86" included,
                            // uses Framework.
                            if (targetPlatform == "x64" || targetPlatform == "ia64")
                                installRootFolder = System.IO.Path.Combine(installRootFolder, "Framework64");
                            else
                                installRootFolder = System.IO.Path.Combine(installRootFolder, "Framework");
                            // Below DTE major version 10 the v2 configuration is used, and the
                            // library is always taken from the fixed "v2.0.50727" folder without
                            // checking which versions exist.
                            if (_dteMajorVersion < 10)
                            {
                                CreateFileFromTemplate(visualStudioInstallerServiceConfigFilePath, ResData.VSDNETCFG_v2);
                                installUtilLibDLLPath = System.IO.Path.Combine(System.IO.Path.Combine(installRootFolder, "v2.0.50727"), "InstallUtilLib.dll");
                            }
                            else
                            {
                                // The default "v4.0" is written back into the
                                // managedRuntimeVersion field, not a local, so it stays set after
                                // this call.
                                if (string.IsNullOrEmpty(managedRuntimeVersion))
                                    managedRuntimeVersion = "v4.0";
                                CreateFileFromTemplate(visualStudioInstallerServiceConfigFilePath, ResData.VSDNETCFG_v4.Replace("$supportedRuntimeVersion$", managedRuntimeVersion));
                                // The last entry returned by GetFrameworkVersions is taken as the
                                // version folder to use. For example, [v2.0.50727, v4.0.30319] on
                                // x64 gives Framework64\v4.0.30319\InstallUtilLib.dll.
                                ArrayList versions = GetFrameworkVersions();
                                if (versions.Count > 0)
                                {
                                    string maxFXVersion = (string)versions[versions.Count - 1];
                                    installUtilLibDLLPath = System.IO.Path.Combine(System.IO.Path.Combine(installRootFolder, maxFXVersion), "InstallUtilLib.dll");
                                    // If the chosen version folder has no InstallUtilLib.dll, the
                                    // code falls back to the "v4.0.30319" folder. The fallback
                                    // path is not checked here; the existence test below decides
                                    // whether anything is copied.
                                    if (!System.IO.File.Exists(installUtilLibDLLPath) && maxFXVersion != "v4.0.30319")
                                        installUtilLibDLLPath = System.IO.Path.Combine(System.IO.Path.Combine(installRootFolder, "v4.0.30319"), "InstallUtilLib.dll");
                                }
                                else
                                    DTEHelperObject.ReportWarning("Could not find the .NET Framework instalation folder.");
                            }

                            // When no library is found, the copy is skipped silently. Only an
                            // empty version list produces a warning. The copy overwrites an
                            // existing InstallUtil file.
                            if (!string.IsNullOrEmpty(installUtilLibDLLPath) && System.IO.File.Exists(installUtilLibDLLPath))
                                System.IO.File.Copy(installUtilLibDLLPath, visualStudioInstallerServiceFilePath, true);
                        }
                    }
                    else
                    {
                        // Resources folder
                        string resourcesFolder = System.IO.Path.Combine(WiXProjectDirectory, System.IO.Path.Combine("Resources", "Binary"));
                        if (!System.IO.Directory.Exists(resourcesFolder))
                            System.IO.Directory.CreateDirectory(resourcesFolder);
                        byte[] dllContent = null;
                        string binFilePath = null;
                        if (this.targetPlatform == "x86")
                        {
                            dllContent = ResData.adxdpca;
                            binFilePath = System.IO.Path.Combine(resourcesFolder, "adxdpca.dll");
                        }
                        else
                        {
                            dllContent = ResData.adxdpca64;
                            binFilePath = System.IO.Path.Combine(resourcesFolder, "adxdpca64.dll");
                        }
                        // Overwrites any existing helper DLL, exactly as in the first branch.
                        using (FileStream fs = new FileStream(binFilePath, FileMode.Create))
                        {
                            if (fs != null)
                            {
                                fs.Write(dllContent, 0, dllContent.Length);
                                fs.Flush();
                            }
                        }
                    }
                    // Fill the WiX project file content.
                    string primaryOutputFilename = string.Empty;
                    // Each of these strings is accumulated across configurations or references and
                    // then substituted into one template placeholder. A string that stays empty
                    // makes its placeholder vanish.
                    string wxsConfigsContent = string.Empty;
                    string productComponentReferences = string.Empty;
                    string xsltContent = string.Empty;
                    string bootstrapperProductFiles = string.Empty;
                    string generateBootstrapperTasks = string.Empty;
                    string activeConfiguration = string.Empty;
                    // The active platform is the single target platform. Every configuration block
                    // below uses the same platform value.
                    string activePlatform = this.targetPlatform;
                    string prerequisites = string.Empty;
                    string componentsUrl = string.Empty;
                    string applicationUrl = string.Empty;
                    // ResData.Setup is the project template. Its $...$ tokens are replaced one by
                    // one below, and String.Replace replaces every occurrence of a token.
                    string wixSetupContent = ResData.Setup;
                    string bootstrapperFullPath = string.Empty;
                    // Builds one configuration block per configuration, plus bootstrapper entries
                    // where they apply. The enumeration order of configList decides which
                    // configuration becomes active and the order of blocks in the project.
                    foreach (ConfigProperties configProperties in this.configList.Values)
                    {
                        // The first configuration with an output file name supplies the primary
                        // output name, without extension. For example, "Release\MySetup.msi" gives
                        // "MySetup". Later configurations cannot override it.
                        if (!string.IsNullOrEmpty(configProperties.OutputFilename) && string.IsNullOrEmpty(primaryOutputFilename))
                        {
                            primaryOutputFilename = System.IO.Path.GetFileNameWithoutExtension(configProperties.OutputFilename);
                        }
                        // get the active configuration.
                        if (string.IsNullOrEmpty(activeConfiguration))
                        {
                            // The first configuration enumerated becomes the active configuration
                            // written into the project.
                            activeConfiguration = configProperties.Name;
                        }
                        // Replace the Configuration elements.
                        componentsUrl = string.Empty;
                        // Both URL fragments are reset for each configuration, so a URL from one
                        // configuration never leaks into the next.
                        applicationUrl = string.Empty;
                        string bootstrapperPath = configProperties.BootstrapperPrerequisitesLocation;
                        string copyPrerequisites = string.Empty;
                        // Only a location of exactly "Relative" turns on copying of prerequisite
                        // components. Any other value, including "Absolute", gives "False".
                        if (bootstrapperPath.Equals("Relative"))
                            copyPrerequisites = "True";
                        else
                            copyPrerequisites = "False";

                        if (bootstrapperPath.Equals("Absolute"))
                            componentsUrl = "ComponentsUrl=\"" + configProperties.BootstrapperComponentsUrl + "\"";
                        if (!string.IsNullOrEmpty(configProperties.BootstrapperUrl))
                            applicationUrl = "ApplicationUrl=\"" + configProperties.BootstrapperUrl + "\"";
                        
                        // The configuration template gets this configuration's name and the shared
                        // target platform.
                        string configContent = this.emptyConfigWxs.Replace("$name$", configProperties.Name);
                        configContent = configContent.Replace("$platform$", this.targetPlatform);
                        // Blocks are joined by CRLF with none before the first. For example, Debug
                        // then Release gives "blockDebug\r\nblockRelease".
                        if (!string.IsNullOrEmpty(wxsConfigsContent))
                            configContent = "\r\n" + configContent;
                        wxsConfigsContent += configContent;
                        // A bootstrapper file group is emitted when the configuration has
                        // prerequisites or has the bootstrapper enabled. The group can therefore
                        // be empty of files when only the bootstrapper is enabled.
                        if ((configProperties.Prerequisites != null && configProperties.Prerequisites.Count > 0) || configProperties.BootstrapperEnabled)
                        {
                            string wxsBootstrapperFiles = this.emptyPrerequisiteWxs.Replace("$name$", configProperties.Name);
                            wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$platform$", this.targetPlatform);
                            // Reset for each configuration, so one configuration's prerequisites
                            // are not repeated under the next.
                            prerequisites = string.Empty;
                            // enumerate the prerequisites elements for the current configuration.
                            if (configProperties.Prerequisites != null && configProperties.Prerequisites.Count > 0)
                            {
                                foreach (string prerequisite in configProperties.Prerequisites.Keys)
                                {
                                    if (!string.IsNullOrEmpty(prerequisites))
                                        prerequisites += "\r\n      ";
                                    // Each prerequisite name becomes a BootstrapperFile whose
                                    // Include is the value stored under that name. For example,
                                    // A→pA and B→pB give two elements separated by a CRLF and six
                                    // spaces.
                                    prerequisites += "<BootstrapperFile Include=\"" + configProperties.Prerequisites[prerequisite] + "\" ><ProductName>" + prerequisite + "</ProductName></BootstrapperFile>";
                                }
                            }
                            wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$prerequisites$", prerequisites);
                            if (!string.IsNullOrEmpty(bootstrapperProductFiles))
                                wxsBootstrapperFiles = "\r\n    " + wxsBootstrapperFiles;
                            bootstrapperProductFiles += wxsBootstrapperFiles;
                            // Cleared so that, when the bootstrapper is disabled, the test below
                            // finds it empty and adds no task for this configuration.
                            wxsBootstrapperFiles = string.Empty;
                            // generate the bootstrapper task
                            if (configProperties.BootstrapperEnabled)
                            {
                                // The bootstrapper directory is looked up by configuration name.
                                // bootstrapperFullPath keeps the value from the last enabled
                                // configuration.
                                bootstrapperFullPath = FindBootstrapperDirectory(configProperties.Name);
                                wxsBootstrapperFiles = generateBootstrapperTaskText.Replace("$name$", configProperties.Name);
                                wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$platform$", this.targetPlatform);
                                wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$applicationname$", this.productName);
                                wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$componentslocation$", bootstrapperPath);
                                wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$copycomponents$", copyPrerequisites);
                                wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$componentsurl$", componentsUrl);
                                wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$applicationurl$", applicationUrl);
                                wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$bootstrapperpath$", bootstrapperFullPath);
                                // bootstrapperLanguageId must be a decimal culture identifier.
                                // int.Parse throws on other text, and CultureInfo.GetCultureInfo
                                // throws for an unknown identifier. Either exception ends the
                                // method through the finally block.
                                if (string.IsNullOrEmpty(this.bootstrapperLanguageId))
                                    wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$bootstrapperculture$", string.Empty);
                                else
                                    wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$bootstrapperculture$", "Culture=\"" + CultureInfo.GetCultureInfo(int.Parse(this.bootstrapperLanguageId)).Name + "\"");

                                // Below DTE major version 10 no elevation attribute is written.
                                // Otherwise only an install scope of exactly "perUser" gives
                                // "False", and every other scope gives "True".
                                if (_dteMajorVersion < 10)
                                {
                                    wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$requireselevation$", string.Empty);
                                }
                                else
                                {
                                    if (installScope == "perUser")
                                    {
                                        wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$requireselevation$", "ApplicationRequiresElevation=\"False\"");
                                    }
                                    else
                                    {
                                        wxsBootstrapperFiles = wxsBootstrapperFiles.Replace("$requireselevation$", "ApplicationRequiresElevation=\"True\"");
                                    }
                                }
                            }

                            // Tasks after the first are preceded by a CRLF and four spaces,
                            // matching the bootstrapper file groups.
                            if (!string.IsNullOrEmpty(wxsBootstrapperFiles))
                            {
                                if (!string.IsNullOrEmpty(generateBootstrapperTasks))
                                    wxsBootstrapperFiles = "\r\n    " + wxsBootstrapperFiles;
                                generateBootstrapperTasks += wxsBootstrapperFiles;
                            }
                        }
                    }
                    // Extract the file icons and collect the project references.
                    if (this.fileList.Count > 0)
                    {
                        // Each file is handled independently, so one file can produce icons, a
                        // project reference or a COM entry, depending on its properties.
                        foreach (FileProperties fileProperties in this.fileList.Values)
                        {
                            // Icons are extracted only when both the resource id list and the
                            // resource source are present.
                            if (fileProperties.IconResIds != null && fileProperties.IconResIds.Count > 0 && fileProperties.IconResources != null)
                            {
                                string icofileDirectory = System.IO.Path.Combine(WiXProjectDirectory, "Resources");
                                if (!System.IO.Directory.Exists(icofileDirectory))
                                    System.IO.Directory.CreateDirectory(icofileDirectory);
                                foreach (int resindex in fileProperties.IconResIds)
                                {
                                    // The icon file name combines the source file name and the
                                    // resource id. For example, "C:\src\App.exe" with id 101 gives
                                    // "Resources\App.101.ico".
                                    string icofilename = System.IO.Path.Combine(icofileDirectory, System.IO.Path.GetFileNameWithoutExtension(fileProperties.SourcePath) + "." + resindex.ToString() + ".ico");
                                    // An existing icon file is kept, not rewritten. This also
                                    // means two files with the same base name and resource id
                                    // share one icon file.
                                    if (!System.IO.File.Exists(icofilename))
                                    {
                                        using (Icon ico = fileProperties.IconResources.GetIconByResourceId(resindex))
                                        {
                                            // When extraction returns null, a warning is reported
                                            // and the conversion continues without that icon.
                                            if (ico != null)
                                            {
                                                using (FileStream fs = new FileStream(icofilename, FileMode.Create))
                                                {
                                                    ico.Save(fs);
                                                }
                                            }
                                            else
                                                DTEHelperObject.ReportWarning("Could not extract the icon with id=" + resindex.ToString() + " from the '" + System.IO.Path.GetFileName(fileProperties.SourcePath) + "' file.");
                                        }
                                    }
                                }
                            }
                            // create projet reference element.
                            if (!string.IsNullOrEmpty(fileProperties.ProjectOutputGroupCanonicalName) && !string.IsNullOrEmpty(fileProperties.ProjectReferenceName))
                            {
                                // Only files that are not excluded and come from a project output
                                // group contribute to references. The first file of a project
                                // creates the entry. Later files from the same project only add
                                // their output group.
                                if (!fileProperties.Exclude)
                                {
                                    if (projectRefList.ContainsKey(fileProperties.ProjectReferenceName))
                                    {
                                        ReferenceProperties referenceProperties = projectRefList[fileProperties.ProjectReferenceName];
                                        // Groups are joined with ';' and added only when their
                                        // text does not already occur in the joined string. For
                                        // example, Binaries then Symbols then Binaries gives
                                        // "Binaries;Symbols".
                                        if (!referenceProperties.OutputGroups.Contains(fileProperties.ProjectOutputGroupValue.ToString()))
                                            referenceProperties.OutputGroups = referenceProperties.OutputGroups + ";" + fileProperties.ProjectOutputGroupValue.ToString();
                                    }
                                    else
                                    {
                                        // The entry keeps the first file as fileRef. That file's
                                        // Exclude flag later decides the harvest setting written
                                        // for the whole reference.
                                        ReferenceProperties referenceProperties = new ReferenceProperties(fileProperties);
                                        referenceProperties.ProjectName = fileProperties.ProjectOutputNameOriginal;
                                        referenceProperties.ProjectReferenceName = fileProperties.ProjectReferenceName;
                                        referenceProperties.Include = fileProperties.ProjectOutputPath;
                                        referenceProperties.ProjectGuid = fileProperties.ProjectOutputGuid;
                                        referenceProperties.OutputGroups = fileProperties.ProjectOutputGroupValue.ToString();
                                        referenceProperties.fileRef = fileProperties;
                                        projectRefList[fileProperties.ProjectReferenceName] = referenceProperties;
                                    }
                                }
                            }
                            else
                            {
                                // Files that do not belong to a project output group can still add
                                // COM registration data, but only when they are not excluded.
                                if(!fileProperties.Exclude)
                                {
                                    // Only the exact Register values "COM" and "COMRelativePath"
                                    // add an entry. AddCOMentry receives the XSLT folder, where
                                    // the COM-related files were written above.
                                    if (fileProperties.Register.Equals("COM") || fileProperties.Register.Equals("COMRelativePath"))
                                    {
                                        // Com registration support entry
                                        AddCOMentry(fileProperties, xsltDirectory);
                                    }
                                }
                            }
                        }
                        // With no references, both strings stay empty and their placeholders are
                        // removed. Otherwise each string is opened with "  <ItemGroup>" and closed
                        // after the loop.
                        if (projectRefList.Count > 0)
                        {
                            // Product Components references
                            xsltContent = "  <ItemGroup>";
                            productComponentReferences = "  <ItemGroup>";
                            foreach (ReferenceProperties referenceProperties in projectRefList.Values)
                            {
                                // The project path in the reference comes from the directory
                                // GetRelativeDirectory returns for the referenced project's
                                // folder, measured from the .wixproj folder, joined with the
                                // referenced project's file name.
                                string relativeDir = GetRelativeDirectory(System.IO.Path.GetDirectoryName(wixProjectFilePath),
                                    System.IO.Path.GetDirectoryName(referenceProperties.Include));
                                string componentContent = this.emptyProjectRefWxs.Replace("$projectpath$", System.IO.Path.Combine(relativeDir, System.IO.Path.GetFileName(referenceProperties.Include)));
                                componentContent = componentContent.Replace("$projectname$", referenceProperties.ProjectReferenceName);
                                componentContent = componentContent.Replace("$projectguid$", referenceProperties.ProjectGuid);
                                // An excluded first file writes DoNotHarvest as True. Otherwise an
                                // empty DoNotHarvest element is written.
                                if (referenceProperties.fileRef.Exclude)
                                    componentContent = componentContent.Replace("$harvest$", "<DoNotHarvest>True</DoNotHarvest>");
                                else
                                    componentContent = componentContent.Replace("$harvest$", "<DoNotHarvest/>");
                                componentContent = componentContent.Replace("$outputgroup$", referenceProperties.OutputGroups);
                                // The string already holds the opening ItemGroup tag, so every
                                // component entry starts on a new line.
                                if (!string.IsNullOrEmpty(productComponentReferences))
                                    componentContent = "\r\n" + componentContent;
                                productComponentReferences += componentContent;
                                if (!string.IsNullOrEmpty(xsltContent))
                                    xsltContent += "\r\n";
                                // Each reference also adds its output-transformation XML, built by
                                // CreateProjectOutputXml from the XSLT folder, and separated by
                                // CRLF.
                                xsltContent += CreateProjectOutputXml(referenceProperties, xsltDirectory);
                            }
                            xsltContent += "\r\n  </ItemGroup>";
                            productComponentReferences += "\r\n  </ItemGroup>";
                        }
                    }
                    // Wix setup content.
                    if (this._dteMajorVersion < 10)
                    {
                        wixSetupContent = wixSetupContent.Replace("$toolsversion$", string.Empty);
                        wixSetupContent = wixSetupContent.Replace("$usingxsltransformation$", this.xslTransformationTaskImportText);
                        wixSetupContent = wixSetupContent.Replace("$bootstrapperfiles20$", bootstrapperProductFiles);
                        wixSetupContent = wixSetupContent.Replace("$bootstrapperfiles40$", string.Empty);
                    }
                    else
                    {
                        wixSetupContent = wixSetupContent.Replace("$toolsversion$", "ToolsVersion=\"4.0\"");
                        wixSetupContent = wixSetupContent.Replace("$usingxsltransformation$", string.Empty);
                        wixSetupContent = wixSetupContent.Replace("$bootstrapperfiles20$", string.Empty);
                        wixSetupContent = wixSetupContent.Replace("$bootstrapperfiles40$", bootstrapperProductFiles);
                    }
                    wixSetupContent = wixSetupContent.Replace("$wixversion$", WixFiles.WixShortVersion);
                    // Each call writes a fresh project GUID, in braces and upper case.
                    // Regenerating the project therefore changes its GUID.
                    wixSetupContent = wixSetupContent.Replace("$projectguid$", Guid.NewGuid().ToString("B").ToUpperInvariant());
                    wixSetupContent = wixSetupContent.Replace("$projectname$", this.projectName);
                    wixSetupContent = wixSetupContent.Replace("$generatebootstrapper$", generateBootstrapperTasks);
                    // Pre- and post-build events pass through ReplaceVDProjMacros before they are
                    // inserted into the template.
                    wixSetupContent = wixSetupContent.Replace("$prebuildevent$", ReplaceVDProjMacros(preBuildEvent));
                    wixSetupContent = wixSetupContent.Replace("$postbuildevent$", ReplaceVDProjMacros(postBuildEvent));
                    // Only the exact text "1" gives "Always". Any other value gives
                    // "OnBuildSuccess".
                    if (runPostBuildEvent.Equals("1"))
                        wixSetupContent = wixSetupContent.Replace("$runpostbuildevent$", "Always");
                    else 
                        wixSetupContent = wixSetupContent.Replace("$runpostbuildevent$", "OnBuildSuccess");
                    // The primary output name taken from the configurations wins. The project
                    // output name is used only when no configuration supplied one.
                    if (string.IsNullOrEmpty(primaryOutputFilename))
                        wixSetupContent = wixSetupContent.Replace("$outputname$", wixProjectOutputName);
                    else
                        wixSetupContent = wixSetupContent.Replace("$outputname$", primaryOutputFilename);
                    // Must agree with the GUID test that named the source file, since
                    // $wxsfilename$ names the .wxs file the project compiles.
                    if (this.projectType == "{06A35CCD-C46D-44D5-987B-CF40FF872267}")
                    {
                        wixSetupContent = wixSetupContent.Replace("$outputtype$", "Module");
                        wixSetupContent = wixSetupContent.Replace("$wxsfilename$", "Module");
                    }
                    else
                    {
                        wixSetupContent = wixSetupContent.Replace("$outputtype$", "Package");
                        wixSetupContent = wixSetupContent.Replace("$wxsfilename$", "Product");
                    }
                    // Harvesting is switched on exactly when at least one project reference was
                    // collected.
                    if (projectRefList.Count > 0)
                        wixSetupContent = wixSetupContent.Replace("$enableharvesting$", "True");
                    else
                        wixSetupContent = wixSetupContent.Replace("$enableharvesting$", "False");
                    // WiX major version 4 and above uses the "WiX Toolset\v4" targets path. Lower
                    // versions use the "Microsoft\WiX\v3.x" path. Both lines check the 32-bit
                    // extensions path first and the default path second.
                    if (WixFiles.WixVersionInfo.FileMajorPart >= 4)
                    {
                        wixSetupContent = wixSetupContent.Replace("$wixtargetspath1$", "<WixTargetsPath Condition=\" '$(WixTargetsPath)' == '' AND '$(MSBuildExtensionsPath32)' != '' \">$(MSBuildExtensionsPath32)\\WiX Toolset\\v4\\Wix.targets</WixTargetsPath>");
                        wixSetupContent = wixSetupContent.Replace("$wixtargetspath2$", "<WixTargetsPath Condition=\" '$(WixTargetsPath)' == '' \">$(MSBuildExtensionsPath)\\WiX Toolset\\v4\\Wix.targets</WixTargetsPath>");
                    }
                    else
                    {
                        wixSetupContent = wixSetupContent.Replace("$wixtargetspath1$", "<WixTargetsPath Condition=\" '$(WixTargetsPath)' == '' AND '$(MSBuildExtensionsPath32)' != '' \">$(MSBuildExtensionsPath32)\\Microsoft\\WiX\\v3.x\\Wix.targets</WixTargetsPath>");
                        wixSetupContent = wixSetupContent.Replace("$wixtargetspath2$", "<WixTargetsPath Condition=\" '$(WixTargetsPath)' == '' \">$(MSBuildExtensionsPath)\\Microsoft\\WiX\\v3.x\\Wix.targets</WixTargetsPath>");
                    }

                    wixSetupContent = wixSetupContent.Replace("$configs$", wxsConfigsContent);
                    wixSetupContent = wixSetupContent.Replace("$iissupport$", GetIISExtensionSupportText());
                    wixSetupContent = wixSetupContent.Replace("$projectrefs$", productComponentReferences);
                    wixSetupContent = wixSetupContent.Replace("$xsltcontent$", xsltContent);
                    // Sets the default configuration and platform the project builds when none is
                    // given.
                    wixSetupContent = wixSetupContent.Replace("$activeconfigname$", activeConfiguration);
                    wixSetupContent = wixSetupContent.Replace("$activeplatform$", activePlatform);
                    // These literal names must match the files written into the XSLT folder at the
                    // start of the method.
                    wixSetupContent = wixSetupContent.Replace("$XSLTDir$", "XSLT");
                    wixSetupContent = wixSetupContent.Replace("$XslProjectOutput$", "XslProjectOutput.xslt");
                    wixSetupContent = wixSetupContent.Replace("$XslFile$", "XslFile.xslt");
                    wixSetupContent = wixSetupContent.Replace("$XslRegisterForCOM$", "XslRegisterForCOM.xslt");
                    wixSetupContent = wixSetupContent.Replace("$XmlRegisterForCOM$", "RegisterForCOM.xml");
                    wixSetupContent = wixSetupContent.Replace("$TxtReadMe$", "readme.txt");

                    // create the WiX project file.
                    this.CreateFileFromTemplate(wixProjectFilePath, wixSetupContent);
                    // "Success." is printed only when the project file exists. The path is
                    // returned either way.
                    if (System.IO.File.Exists(wixProjectFilePath))
                        OutputWindowHelper.WriteLine("Success.");
                    // The return value is computed first, then the finally block runs its disposal
                    // before the caller receives it.
                    return wixProjectFilePath;
                }
                finally
                {
                    // Each pass takes the first remaining value, removes it by its key and
                    // disposes it, until the list is empty. This runs on success and on any
                    // exception alike.
                    while(projectRefList.Count > 0)
                    {
                        ReferenceProperties referenceProperties = projectRefList.Values[0];
                        projectRefList.Remove(referenceProperties.ProjectReferenceName);
                        referenceProperties.Dispose();
                    }
                    // Disposing the source and clearing the field makes any later call return
                    // string.Empty. The source has to be loaded again before another project can
                    // be generated.
                    this.wsxContent.Dispose();
                    this.wsxContent = null;
                }
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Created on first access with this converter as its owner, then reused for later calls.
        /// </summary>
        internal VSDialogs InstallDialogs
        {
            get {
                if (_installDialogs == null)
                    _installDialogs = new VSDialogs(this);
                return _installDialogs;
            }
        }
        /// <summary>
        /// Kept separate from the install dialogs, so the two properties never return the same
        /// instance.
        /// </summary>
        internal VSDialogs AdminDialogs
        {
            get
            {
                if (_adminDialogs == null)
                    _adminDialogs = new VSDialogs(this);
                return _adminDialogs;
            }
        }
        #endregion
    }
}
