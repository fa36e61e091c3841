/*
 * Writes a WiX setup project from data the converter has already gathered from a Visual Studio
 * setup project: the generated wxs document, configuration and file lists, prerequisites, platform
 * and version settings. CreateWixProject saves the wxs document, writes the XSLT helpers and
 * support binaries from embedded resources into the project folder, then fills the placeholders of
 * the ResData.Setup template with MSBuild fragments built from configList and fileList and writes
 * the result as the .wixproj. It reads many converter fields and updates managedRuntimeVersion.
 * Its finally block disposes and clears wsxContent, so each loaded wsxContent yields one project.
 * InstallDialogs and AdminDialogs hand out lazily created VSDialogs objects bound to this
 * converter.
 */
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

using Microsoft.Win32;

using EnvDTE;
using EnvDTE80;
using System.Xml.Linq;
using System.Linq;

namespace ObroVik.Installer.VDProjToWiX
{
    internal partial class VDProjToWiXConverter : IDisposable
    {
        /// <summary>
        /// Returns the full path of the written .wixproj, or an empty string when wsxContent is
        /// null, either because nothing was generated or because an earlier call consumed it.
        /// Exceptions from file I/O or parsing leave the method after the finally block has
        /// released resources.
        /// </summary>
        private string CreateWixProject()
        {
            // Everything below depends on wsxContent, and every exit from the try block, failing
            // or not, disposes it and sets it to null.
            if (wsxContent != null)
            {
                OutputWindowHelper.WriteLine("Creating the WiX project...");

                string fullPath = WiXProjectDirectory;

                // With no output name set, the .vdproj name without extension is used; for
                // example, C:\src\Setup1.vdproj gives Setup1, so the project file becomes
                // Setup1.wixproj in WiXProjectDirectory.
                string projectOutputName = _projectOutputName;
                if (string.IsNullOrEmpty(projectOutputName))
                    projectOutputName = Path.GetFileNameWithoutExtension(this._vdProjFilePath);

                string wsxFilePath = Path.Combine(fullPath, "Product.wxs");
                // The same project type test later sets $outputtype$ and $wxsfilename$, so the
                // file name chosen here and the name the project refers to must stay in step.
                if (projectType == "{06A35CCD-C46D-44D5-987B-CF40FF872267}")  //Merge Module
                    wsxFilePath = Path.Combine(fullPath, "Module.wxs");

                string wixProjectfile = Path.Combine(fullPath, projectOutputName + ".wixproj");

                // All helper files share the XSLT subfolder. These file names are repeated as
                // literals in the placeholder replacements near the end, so a rename has to change
                // both places.
                string xsltFolder = Path.Combine(fullPath, @"XSLT");
                string xslProjectOutput = Path.Combine(xsltFolder, @"XslProjectOutput.xslt");
                string xslFile = Path.Combine(xsltFolder, @"XslFile.xslt");
                string xslRegisterForCOM = Path.Combine(xsltFolder, @"XslRegisterForCOM.xslt");
                string xmlRegisterForCOM = Path.Combine(xsltFolder, @"RegisterForCOM.xml");
                string xslTransformationTaskDll = Path.Combine(xsltFolder, @"XslTransformationTask.dll");
                string txtReadMe = Path.Combine(xsltFolder, @"readme.txt");

                // Keyed by project reference name, so each referenced project yields one entry
                // however many files come from it. SortedList makes the references come out in key
                // order. The entries are disposable and are released in the finally block.
                SortedList<string, ReferenceProperties> projectRefs = new SortedList<string, ReferenceProperties>();

                try
                {
                    // save main file
                    wsxContent.SaveAs(wsxFilePath);

                    if (!Directory.Exists(xsltFolder))
                    {
                        Directory.CreateDirectory(xsltFolder);
                    }

                    // The two stylesheets get the namespace URI reported by WixFiles, so they
                    // target the same WiX namespace as the rest of the generated output.
                    CreateFileFromTemplate(xslProjectOutput, ResData.XslProjectOutput.Replace("$wix_namespace$", WixFiles.WixNamespaceUri));
                    CreateFileFromTemplate(xslFile, ResData.XslFile.Replace("$wix_namespace$", WixFiles.WixNamespaceUri));
                    CreateFileFromTemplate(xslRegisterForCOM, ResData.XslRegisterForCOM);
                    CreateFileFromTemplate(xmlRegisterForCOM, ResData.RegisterForCOM);
                    CreateFileFromTemplate(txtReadMe, ResData.readme);

                    // Versions prior to VS2010 should build the transformation task dll
                    if (this._dteMajorVersion < 10)
                    {
                        // This pairs with the later $usingxsltransformation$ replacement under the
                        // same version test, which puts xslTransformationTaskImportText into the
                        // project.
                        CreateFileFromTemplate(xslTransformationTaskDll, ResData.XslTransformationTask);
                    }

                    // The custom action dll is written in both branches of this if. Only the
                    // managed custom action branch also prepares the InstallUtil files.
                    if (supportManagedCustomActions || isWebType)
                    {
                        string binFolderName = Path.Combine(fullPath, Path.Combine("Resources", "Binary"));
                        if (!Directory.Exists(binFolderName))
                        {
                            Directory.CreateDirectory(binFolderName);
                        }

                        byte[] bitsForInstallerDll = null;
                        string adxdpca = string.Empty;

                        // Only x86 gets adxdpca.dll from ResData.adxdpca. Every other platform
                        // value, including x64 and ia64, gets adxdpca64.dll.
                        if (targetPlatform == "x86")
                        {
                            bitsForInstallerDll = ResData.adxdpca;
                            adxdpca = Path.Combine(binFolderName, "adxdpca.dll");
                        }
                        else
                        {
                            bitsForInstallerDll = ResData.adxdpca64;
                            adxdpca = Path.Combine(binFolderName, "adxdpca64.dll");
                        }

                        // FileMode.Create truncates an existing file, so running the conversion
                        // again replaces the dll.
                        using (FileStream fileStream = new FileStream(adxdpca, FileMode.Create))
                        {
                            if (fileStream != null)
                            {
                                fileStream.Write(bitsForInstallerDll, 0, bitsForInstallerDll.Length);
                                fileStream.Flush();
                            }
                        }

                        if (supportManagedCustomActions)
                        {
                            string pathExecInstallUtilLib = string.Empty;

                            // Both targets are extensionless names under Resources\Binary. The
                            // File.Copy below overwrites InstallUtil on every run.
                            string installUtilConfig = Path.Combine(binFolderName, "InstallUtilConfig");
                            string installUtilInstances = Path.Combine(binFolderName, "InstallUtil");
                            // Framework64 is used for x64 and ia64, and Framework for every other
                            // platform value.
                            string netFrameworkFolder = this.GetRootFrameworkFolder();
                            if (targetPlatform == "x64" || targetPlatform == "ia64")
                                netFrameworkFolder = Path.Combine(netFrameworkFolder, "Framework64");
                            else
                                netFrameworkFolder = Path.Combine(netFrameworkFolder, "Framework");

                            // Older hosts use the v2 config template and InstallUtilLib.dll from
                            // the v2.0.50727 folder, without looking at other installed framework
                            // versions.
                            if (this._dteMajorVersion < 10)
                            {
                                CreateFileFromTemplate(installUtilConfig, ResData.VSDNETCFG_v2);
                                pathExecInstallUtilLib = Path.Combine(Path.Combine(netFrameworkFolder, "v2.0.50727"), "InstallUtilLib.dll");
                            }
                            else
                            {
                                // This writes back to the managedRuntimeVersion field, so code run
                                // after this method also sees v4.0 when no version was set.
                                if (string.IsNullOrEmpty(managedRuntimeVersion))
                                    managedRuntimeVersion = "v4.0";

                                CreateFileFromTemplate(installUtilConfig, ResData.VSDNETCFG_v4.Replace("$supportedRuntimeVersion$", managedRuntimeVersion));

                                // The last entry returned is tried first. If its
                                // InstallUtilLib.dll is missing, the v4.0.30319 folder is the
                                // fallback. For example, a last entry of v4.5 with no dll there
                                // leads to Framework\v4.0.30319\InstallUtilLib.dll.
                                ArrayList frameworkVersions = GetFrameworkVersions();
                                if (frameworkVersions.Count > 0)
                                {
                                    string localVersion = (string)frameworkVersions[frameworkVersions.Count - 1];
                                    pathExecInstallUtilLib = Path.Combine(Path.Combine(netFrameworkFolder, localVersion), "InstallUtilLib.dll");
                                    if (!File.Exists(pathExecInstallUtilLib) && localVersion != "v4.0.30319")
                                        pathExecInstallUtilLib = Path.Combine(Path.Combine(netFrameworkFolder, "v4.0.30319"), "InstallUtilLib.dll");
                                }
                                else
                                {
                                    // With no versions found, the path stays empty, so the copy
                                    // below is skipped and this warning is the only trace.
                                    DTEHelperObject.ReportWarning("Could not find the .NET Framework instalation folder.");
                                }
                            }

                            // A dll that is still missing is skipped here without a warning. The
                            // InstallUtilConfig file has already been written either way.
                            if (!string.IsNullOrEmpty(pathExecInstallUtilLib) && File.Exists(pathExecInstallUtilLib))
                                File.Copy(pathExecInstallUtilLib, installUtilInstances, true);
                        }
                    }
                    else
                    {
                        // This branch repeats the dll output of the first branch, so adxdpca.dll
                        // or adxdpca64.dll ends up in Resources\Binary whichever branch runs.
                        string binFolderName = Path.Combine(fullPath, Path.Combine("Resources", "Binary"));
                        if (!Directory.Exists(binFolderName))
                        {
                            Directory.CreateDirectory(binFolderName);
                        }

                        byte[] bitsForInstallerDll = null;
                        string adxdpca = string.Empty;

                        if (targetPlatform == "x86")
                        {
                            bitsForInstallerDll = ResData.adxdpca;
                            adxdpca = Path.Combine(binFolderName, "adxdpca.dll");
                        }
                        else
                        {
                            bitsForInstallerDll = ResData.adxdpca64;
                            adxdpca = Path.Combine(binFolderName, "adxdpca64.dll");
                        }

                        using (FileStream fileStream = new FileStream(adxdpca, FileMode.Create))
                        {
                            if (fileStream != null)
                            {
                                fileStream.Write(bitsForInstallerDll, 0, bitsForInstallerDll.Length);
                                fileStream.Flush();
                            }
                        }
                    }

                    // These strings collect MSBuild XML fragments that are spliced into the
                    // template later. The empty-string checks before each append decide whether a
                    // line break goes in front of a fragment.
                    string outputName = string.Empty;
                    string prerequisites = string.Empty;
                    string generateBootstrapperTasks = string.Empty;
                    string bootstrapperProductFiles = string.Empty;
                    string xsltContent = string.Empty;
                    string projectReferences = string.Empty;
                    string configs = string.Empty;
                    string activeConfigName = string.Empty;
                    string activePlatform = string.Empty;
                    string loc = string.Empty;
                    string copyComponents = string.Empty;
                    string componentsUrl = string.Empty;
                    string applicationUrl = string.Empty;
                    // ResData.Setup is the .wixproj template. string.Replace changes every
                    // occurrence of a placeholder and leaves the text unchanged when the
                    // placeholder is absent.
                    string wixSetupContent = ResData.Setup;


                    activePlatform = targetPlatform;

                    // create the WiX configuration elements 
                    if (configList.Count > 0)
                    {
                        // Each configuration adds one configuration block. outputName and
                        // activeConfigName come from the first configuration that supplies a
                        // value, in the enumeration order of configList.Values.
                        foreach (ConfigProperties config in configList.Values)
                        {
                            if (!string.IsNullOrEmpty(config.OutputFilename) && string.IsNullOrEmpty(outputName))
                                outputName = Path.GetFileNameWithoutExtension(config.OutputFilename);

                            if (string.IsNullOrEmpty(activeConfigName))
                                activeConfigName = config.Name;

                            // componentsUrl and applicationUrl are reset for each configuration,
                            // so one configuration's URLs never carry over into the next.
                            componentsUrl = string.Empty;
                            applicationUrl = string.Empty;

                            // loc is compared with Equals, so it must not be null. Relative sets
                            // copyComponents to True, and Absolute adds a ComponentsUrl attribute.
                            // Any other value gives False and no attribute.
                            loc = config.BootstrapperPrerequisitesLocation;
                            if (loc.Equals("Relative"))
                                copyComponents = "True";
                            else
                                copyComponents = "False";

                            if (loc.Equals("Absolute"))
                                componentsUrl = "ComponentsUrl=\"" + config.BootstrapperComponentsUrl + "\"";

                            if (!string.IsNullOrEmpty(config.BootstrapperUrl))
                                applicationUrl = "ApplicationUrl=\"" + config.BootstrapperUrl + "\"";

                            // For configurations Debug then Release, configs becomes the Debug
                            // block, a CRLF, then the Release block. The first block gets no
                            // leading break.
                            string currConfig = emptyConfigWxs.Replace("$name$", config.Name);
                            currConfig = currConfig.Replace("$platform$", targetPlatform);
                            if (!string.IsNullOrEmpty(configs))
                                currConfig = "\r\n" + currConfig;
                            configs += currConfig;

                            // A bootstrapper block is built when the configuration lists
                            // prerequisites or has the bootstrapper enabled. An enabled
                            // bootstrapper with no prerequisites therefore still gets a block,
                            // with $prerequisites$ replaced by an empty string.
                            if ((config.Prerequisites != null && config.Prerequisites.Count > 0) || config.BootstrapperEnabled == true)
                            {
                                currConfig = emptyPrerequisiteWxs.Replace("$name$", config.Name);
                                currConfig = currConfig.Replace("$platform$", targetPlatform);

                                prerequisites = string.Empty;
                                if (config.Prerequisites != null && config.Prerequisites.Count > 0)
                                {
                                    foreach (string prerequisiteProduct in config.Prerequisites.Keys)
                                    {
                                        if (!string.IsNullOrEmpty(prerequisites))
                                            prerequisites += "\r\n      ";

                                        // Prerequisites maps product name to the Include value.
                                        // One entry gives <BootstrapperFile Include="value"
                                        // ><ProductName>name</ProductName></BootstrapperFile>, and
                                        // further entries follow on new indented lines.
                                        prerequisites += "<BootstrapperFile Include=\"" + config.Prerequisites[prerequisiteProduct] + "\" ><ProductName>" +
                                            prerequisiteProduct + "</ProductName></BootstrapperFile>";
                                    }
                                }

                                currConfig = currConfig.Replace("$prerequisites$", prerequisites);
                                if (!string.IsNullOrEmpty(bootstrapperProductFiles))
                                    currConfig = "\r\n    " + currConfig;
                                bootstrapperProductFiles = bootstrapperProductFiles + currConfig;

                                // Clearing currConfig means that when the bootstrapper is
                                // disabled, nothing is added to generateBootstrapperTasks below.
                                currConfig = string.Empty;
                                if (config.BootstrapperEnabled == true)
                                {
                                    currConfig = generateBootstrapperTaskText.Replace("$name$", config.Name);
                                    currConfig = currConfig.Replace("$platform$", targetPlatform);
                                    currConfig = currConfig.Replace("$applicationname$", productName);
                                    currConfig = currConfig.Replace("$componentslocation$", loc);
                                    currConfig = currConfig.Replace("$copycomponents$", copyComponents);
                                    currConfig = currConfig.Replace("$componentsurl$", componentsUrl);
                                    currConfig = currConfig.Replace("$applicationurl$", applicationUrl);

                                    // The bootstrapper directory is looked up again for each
                                    // configuration name, so configurations may resolve to
                                    // different paths.
                                    string bootstrapperPath = FindBootstrapperDirectory(config.Name);

                                    currConfig = currConfig.Replace("$bootstrapperpath$", bootstrapperPath);

                                    // bootstrapperLanguageId is read as a Windows LCID; for
                                    // example, 1033 gives Culture="en-US". Int32.Parse throws on a
                                    // non-numeric value and GetCultureInfo throws on an unknown
                                    // id, and either exception ends the conversion through the
                                    // finally block.
                                    if (string.IsNullOrEmpty(bootstrapperLanguageId))
                                        currConfig = currConfig.Replace("$bootstrapperculture$", string.Empty);
                                    else
                                        currConfig = currConfig.Replace("$bootstrapperculture$", "Culture=\"" + CultureInfo.GetCultureInfo(Int32.Parse(bootstrapperLanguageId)).Name + "\"");

                                    // ApplicationRequiresElevation is only written for newer
                                    // hosts. An installScope of perUser gives False, and every
                                    // other value, including an unset one, gives True.
                                    if (this._dteMajorVersion < 10)
                                        currConfig = currConfig.Replace("$requireselevation$", string.Empty);
                                    else
                                    {
                                        if (this.installScope == "perUser")
                                            currConfig = currConfig.Replace("$requireselevation$", "ApplicationRequiresElevation=\"False\"");
                                        else
                                            currConfig = currConfig.Replace("$requireselevation$", "ApplicationRequiresElevation=\"True\"");
                                    }
                                }

                                if (!string.IsNullOrEmpty(currConfig))
                                {
                                    if (!string.IsNullOrEmpty(generateBootstrapperTasks))
                                        currConfig = "\r\n    " + currConfig;
                                    generateBootstrapperTasks += currConfig;
                                }
                            }
                        }
                    }

                    // For each file, icons are extracted first, whether or not the file is
                    // excluded. The file then either joins a project reference or, as a plain
                    // file, may get a COM entry; excluded files get neither.
                    if (fileList.Count > 0)
                    {
                        foreach (FileProperties file in fileList.Values)
                        {
                            if (file.IconResIds != null && file.IconResIds.Count > 0 && file.IconResources != null)
                            {
                                // Icons go into Resources as the source name, the resource id and
                                // .ico; for example, app.exe with resource id 1 gives app.1.ico.
                                // An existing icon file is kept and not extracted again.
                                string fullPathRes = Path.Combine(fullPath, "Resources");
                                if (!Directory.Exists(fullPathRes))
                                    Directory.CreateDirectory(fullPathRes);

                                foreach (int resourceId in file.IconResIds)
                                {
                                    string iconPath = Path.Combine(fullPathRes, Path.GetFileNameWithoutExtension(file.SourcePath) + "." + resourceId.ToString() + ".ico");

                                    if (!File.Exists(iconPath))
                                    {
                                        Icon resourceIcon = file.IconResources.GetIconByResourceId(resourceId);
                                        if (resourceIcon != null)
                                        {
                                            try
                                            {
                                                using (FileStream fileStream = new FileStream(iconPath, FileMode.Create))
                                                {
                                                    resourceIcon.Save(fileStream);
                                                }
                                            }
                                            finally
                                            {
                                                resourceIcon.Dispose();
                                            }

                                            // After a successful save, continue skips the warning
                                            // below. The warning is reached only when
                                            // GetIconByResourceId returns null. The icon is
                                            // disposed even if saving throws.
                                            continue;
                                        }

                                        DTEHelperObject.ReportWarning(string.Concat("Could not extract the icon with id=", resourceId.ToString(), " from the '",
                                            Path.GetFileName(file.SourcePath), "' file."));
                                    }
                                }
                            }

                            // A file counts as project output only when both the canonical group
                            // name and the reference name are set. A file with either one missing
                            // is handled as a plain file.
                            if (!string.IsNullOrEmpty(file.ProjectOutputGroupCanonicalName) && !string.IsNullOrEmpty(file.ProjectReferenceName))
                            {
                                if (!file.Exclude)
                                {
                                    if (projectRefs.ContainsKey(file.ProjectReferenceName))
                                    {
                                        ReferenceProperties props = projectRefs[file.ProjectReferenceName];
                                        // Further files from the same reference add their group to
                                        // a semicolon list; for example, groups A then B give
                                        // "A;B". Contains looks for a substring of the joined
                                        // string, so a value already found inside it is not added
                                        // again.
                                        if (!props.OutputGroups.Contains(file.ProjectOutputGroupValue.ToString()))
                                            props.OutputGroups = props.OutputGroups + ";" + file.ProjectOutputGroupValue.ToString();
                                    }
                                    else
                                    {
                                        // The first file seen for a reference supplies the project
                                        // name, path and GUID and is kept as fileRef.
                                        ReferenceProperties props = new ReferenceProperties(file);
                                        props.ProjectName = file.ProjectOutputNameOriginal;
                                        props.ProjectReferenceName = file.ProjectReferenceName;
                                        props.Include = file.ProjectOutputPath;
                                        props.ProjectGuid = file.ProjectOutputGuid;
                                        props.OutputGroups = file.ProjectOutputGroupValue.ToString();
                                        props.fileRef = file;

                                        projectRefs[file.ProjectReferenceName] = props;
                                    }
                                }
                            }
                            else if (!file.Exclude)
                            {
                                // Register is compared with Equals, so it must not be null for any
                                // non-excluded plain file. Only COM and COMRelativePath lead to an
                                // entry, which AddCOMentry adds using the XSLT folder.
                                if (file.Register.Equals(@"COM") || file.Register.Equals(@"COMRelativePath"))
                                {
                                    this.AddCOMentry(file, xsltFolder);
                                }
                            }
                        }

                        // create a list of project references
                        if (projectRefs.Count > 0)
                        {
                            // Both strings start with an ItemGroup opening tag, so they are never
                            // empty inside the loop and every entry gets a leading line break. The
                            // closing tags are appended after the loop.
                            xsltContent = "  <ItemGroup>";
                            projectReferences = "  <ItemGroup>";
                            foreach (ReferenceProperties props in projectRefs.Values)
                            {
                                // Include is made relative to the .wixproj folder and then joined
                                // with the project file name to form $projectpath$.
                                string relPath = GetRelativeDirectory(Path.GetDirectoryName(wixProjectfile), Path.GetDirectoryName(props.Include));
                                string pRef = emptyProjectRefWxs.Replace("$projectpath$", Path.Combine(relPath, Path.GetFileName(props.Include)));
                                pRef = pRef.Replace("$projectname$", props.ProjectReferenceName);
                                pRef = pRef.Replace("$projectguid$", props.ProjectGuid);

                                // $harvest$ follows the Exclude flag of the file stored as
                                // fileRef, which is the first file recorded for this reference.
                                if (props.fileRef.Exclude)
                                    pRef = pRef.Replace("$harvest$", "<DoNotHarvest>True</DoNotHarvest>");
                                else
                                    pRef = pRef.Replace("$harvest$", "<DoNotHarvest/>");

                                pRef = pRef.Replace("$outputgroup$", props.OutputGroups);

                                if (!string.IsNullOrEmpty(projectReferences))
                                    pRef = "\r\n" + pRef;
                                projectReferences = projectReferences + pRef;

                                if (!string.IsNullOrEmpty(xsltContent))
                                    xsltContent = xsltContent + "\r\n";
                                // CreateProjectOutputXml supplies the XSLT fragment for this
                                // reference. Building xsltContent and projectReferences in the
                                // same loop keeps their entries in the same order.
                                xsltContent = xsltContent + CreateProjectOutputXml(props, xsltFolder);
                            }
                            xsltContent = xsltContent + "\r\n  </ItemGroup>";
                            projectReferences = projectReferences + "\r\n  </ItemGroup>";
                        }
                    }

                    // Versions prior to VS2010 should use the custom transformation task
                    if (this._dteMajorVersion < 10)
                    {
                        // Older hosts get no ToolsVersion, the custom task import, and the
                        // bootstrapper files in the 2.0 slot. Newer hosts get ToolsVersion 4.0 and
                        // the files in the 4.0 slot. Exactly one slot receives
                        // bootstrapperProductFiles, and the other is emptied.
                        wixSetupContent = wixSetupContent.Replace("$toolsversion$", string.Empty);
                        wixSetupContent = wixSetupContent.Replace("$usingxsltransformation$", xslTransformationTaskImportText);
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

                    // replace placeholders
                    wixSetupContent = wixSetupContent.Replace("$projectguid$", Guid.NewGuid().ToString("B").ToUpperInvariant());
                    // The GUID filled in just above is new, braced and upper-case on every run, so
                    // repeated conversions give the project different GUIDs. VDProj macros in both
                    // build events are rewritten by ReplaceVDProjMacros.
                    wixSetupContent = wixSetupContent.Replace("$projectname$", projectName);
                    wixSetupContent = wixSetupContent.Replace("$generatebootstrapper$", generateBootstrapperTasks);
                    wixSetupContent = wixSetupContent.Replace("$prebuildevent$", ReplaceVDProjMacros(preBuildEvent));
                    wixSetupContent = wixSetupContent.Replace("$postbuildevent$", ReplaceVDProjMacros(postBuildEvent));

                    // runPostBuildEvent is compared with Equals, so it must not be null. A value
                    // of 1 maps to Always, and anything else maps to OnBuildSuccess.
                    if (runPostBuildEvent.Equals("1"))
                        wixSetupContent = wixSetupContent.Replace("$runpostbuildevent$", "Always");
                    else
                        wixSetupContent = wixSetupContent.Replace("$runpostbuildevent$", "OnBuildSuccess");

                    // The first configuration's output file name wins over projectOutputName; for
                    // example, an OutputFilename of Debug\MySetup.msi gives MySetup.
                    if (string.IsNullOrEmpty(outputName))
                        wixSetupContent = wixSetupContent.Replace("$outputname$", projectOutputName);
                    else
                        wixSetupContent = wixSetupContent.Replace("$outputname$", outputName);

                    if (projectType == "{06A35CCD-C46D-44D5-987B-CF40FF872267}")  //Merge Module
                    {
                        wixSetupContent = wixSetupContent.Replace("$outputtype$", "Module");
                        wixSetupContent = wixSetupContent.Replace("$wxsfilename$", "Module");
                    }
                    else
                    {
                        wixSetupContent = wixSetupContent.Replace("$outputtype$", "Package");
                        wixSetupContent = wixSetupContent.Replace("$wxsfilename$", "Product");
                    }

                    // Harvesting is switched on only when at least one project reference was
                    // collected.
                    if (projectRefs.Count > 0)
                        wixSetupContent = wixSetupContent.Replace("$enableharvesting$", "True");
                    else
                        wixSetupContent = wixSetupContent.Replace("$enableharvesting$", "False");

                    // Versions prior to WiX 4 should use the WiX v3.x import path for Wix.targets
                    if (WixFiles.WixVersionInfo.FileMajorPart >= 4)
                    {
                        // WiX 4 and later are looked up under WiX Toolset\v4, and older versions
                        // under Microsoft\WiX\v3.x. Both conditions set WixTargetsPath only while
                        // it is still empty.
                        wixSetupContent = wixSetupContent.Replace("$wixtargetspath1$", "<WixTargetsPath Condition=\" '$(WixTargetsPath)' == '' AND '$(MSBuildExtensionsPath32)' != '' \">$(MSBuildExtensionsPath32)\\WiX Toolset\\v4\\Wix.targets</WixTargetsPath>");
                        wixSetupContent = wixSetupContent.Replace("$wixtargetspath2$", "<WixTargetsPath Condition=\" '$(WixTargetsPath)' == '' \">$(MSBuildExtensionsPath)\\WiX Toolset\\v4\\Wix.targets</WixTargetsPath>");
                    }
                    else
                    {
                        wixSetupContent = wixSetupContent.Replace("$wixtargetspath1$", "<WixTargetsPath Condition=\" '$(WixTargetsPath)' == '' AND '$(MSBuildExtensionsPath32)' != '' \">$(MSBuildExtensionsPath32)\\Microsoft\\WiX\\v3.x\\Wix.targets</WixTargetsPath>");
                        wixSetupContent = wixSetupContent.Replace("$wixtargetspath2$", "<WixTargetsPath Condition=\" '$(WixTargetsPath)' == '' \">$(MSBuildExtensionsPath)\\Microsoft\\WiX\\v3.x\\Wix.targets</WixTargetsPath>");
                    }

                    wixSetupContent = wixSetupContent.Replace("$configs$", configs);
                    wixSetupContent = wixSetupContent.Replace("$iissupport$", this.GetIISExtensionSupportText());

                    wixSetupContent = wixSetupContent.Replace("$projectrefs$", projectReferences);
                    wixSetupContent = wixSetupContent.Replace("$xsltcontent$", xsltContent);
                    // activeConfigName is the first configuration's name, or empty when configList
                    // is empty. activePlatform is always targetPlatform.
                    wixSetupContent = wixSetupContent.Replace("$activeconfigname$", activeConfigName);
                    wixSetupContent = wixSetupContent.Replace("$activeplatform$", activePlatform);

                    // These literal names must match the files written into the XSLT folder at the
                    // start of the method.
                    wixSetupContent = wixSetupContent.Replace("$XSLTDir$", "XSLT");
                    wixSetupContent = wixSetupContent.Replace("$XslProjectOutput$", "XslProjectOutput.xslt");
                    wixSetupContent = wixSetupContent.Replace("$XslFile$", "XslFile.xslt");
                    wixSetupContent = wixSetupContent.Replace("$XslRegisterForCOM$", "XslRegisterForCOM.xslt");
                    wixSetupContent = wixSetupContent.Replace("$XmlRegisterForCOM$", "RegisterForCOM.xml");
                    wixSetupContent = wixSetupContent.Replace("$TxtReadMe$", "readme.txt");

                    // The path is returned even if the file is missing afterwards. Only the
                    // Success message depends on this check.
                    CreateFileFromTemplate(wixProjectfile, wixSetupContent);
                    if (File.Exists(wixProjectfile))
                        OutputWindowHelper.WriteLine("Success.");

                    return wixProjectfile;
                }
                finally
                {
                    // Each collected reference is removed and disposed whether the method returned
                    // or threw. wsxContent is then disposed and nulled, so a later call takes the
                    // empty-string path.
                    while (projectRefs.Count > 0)
                    {
                        ReferenceProperties prop = projectRefs.Values[0];
                        projectRefs.Remove(prop.ProjectReferenceName);
                        prop.Dispose();
                    }
                    wsxContent.Dispose();
                    wsxContent = null;
                }
            }

            // Reached only when wsxContent was null on entry, in which case no files are written.
            return String.Empty;
        }

        /// <summary>
        /// Created on first read and reused afterwards. It is a separate VSDialogs instance from
        /// AdminDialogs, although both are bound to this converter.
        /// </summary>
        internal VSDialogs InstallDialogs
        {
            get
            {
                if (this._installDialogs == null)
                    this._installDialogs = new VSDialogs(this);

                return this._installDialogs;
            }
        }

        /// <summary>
        /// Created on first read like InstallDialogs and kept in its own field, so changes made
        /// through one property never show in the other.
        /// </summary>
        internal VSDialogs AdminDialogs
        {
            get
            {
                if (this._adminDialogs == null)
                    this._adminDialogs = new VSDialogs(this);

                return this._adminDialogs;
            }
        }
    }
}
