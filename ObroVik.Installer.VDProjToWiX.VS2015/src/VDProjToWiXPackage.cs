/*
 * Adds a Visual Studio command that converts one selected setup project (.vdproj) into a WiX
 * project and adds the result to the open solution. Command state is reported in two places,
 * MenuCommand_QueryStatus and IOleCommandTarget.QueryStatus, and both use IsSupportedProject and
 * the trial flag. Exec and the menu callback both lead into ProcessButtonClick. That method checks
 * the WiX installation and resolves the setup project's file path. It then walks every solution
 * project with CollectAllProjectReferences to build a GUID-keyed list of names, files, primary
 * outputs and references, runs VDProjToWiXConverter and adds the generated project. Most members
 * dereference `application` directly, so they rely on it being set before any command runs.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Setup.Configuration;

using EnvDTE;
using EnvDTE80;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Net;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Threading;
using Constants = EnvDTE.Constants;
using System.Text;
using ObroVik.VDProj2WiX.Forms;
using System.Diagnostics.CodeAnalysis;

namespace ObroVik.Installer.VDProjToWiX {
  /// <summary>
  ///   VS Package class that converts Visual Studio setup projects to WiX projects
  /// </summary>
  [ADXPackageRegistration(UseManagedResourcesOnly = true)]
  [ADXProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")]
  [ADXInstalledProductRegistration("#110", "#112", "", IconResourceID = 400, LanguageIndependentName = "VDProj to WiX Converter")]
  [ADXProvideMenuResource("Menus.ctmenu", 1)]
  [Guid("a942260d-76bc-4952-2015-e3893d15c982")]
  public sealed partial class VDProjToWiXPackage : Package, IWin32Window, IOleCommandTarget {
    #region Fields
    private bool disposed;
    /// <summary>
    /// Automation root object, read for the selection, the solution, commands, the main window
    /// handle and the registry root.
    /// </summary>
    private _DTE application;
    /// <summary>
    /// After a conversion, a non-empty ErrorTaskList on this provider turns the final success
    /// message into a warning. ProcessButtonClick empties it at the start of each run.
    /// </summary>
    private ErrorList errorListProvider;
    /// <summary>
    /// Build event source whose handlers, DoBeforeBuild and DoAfterBuild, keep buildStarted in step
    /// with builds.
    /// </summary>
    private BuildEvents dteBuildEvents;
    /// <summary>
    /// True between the start and end of a build. While it is set, MenuCommand_QueryStatus leaves
    /// the convert command visible but disabled.
    /// </summary>
    private bool buildStarted;
    /// <summary>
    /// Service provider passed to the solution listener. It is also used to reach IVsSolution when
    /// an old WiX project has no automation object to remove.
    /// </summary>
    private ServiceProvider serviceProvider;
    private SolutionListenerForProjectReferenceUpdate solutionItemsEvents;
    /// <summary>
    /// Exposed read-only through IsVSIXPackage.
    /// </summary>
    private bool vsixPackage;
    /// <summary>
    /// Written by QueryStatus: reset to false for each query of the convert command and set to true
    /// only when the command is reported enabled.
    /// </summary>
    private bool prevVisibilityState;
    /// <summary>
    /// When true, the command is shown disabled and both Exec and ProcessButtonClick return without
    /// converting anything.
    /// </summary>
    private bool trialPeriodExpired;
    /// <summary>
    /// Windows Forms timer whose tick shows the trial expiration warning. The constructor creates
    /// it but does not start it.
    /// </summary>
    private System.Windows.Forms.Timer licenseTimer;
    private bool allowCheckForUpdates = true;
    #endregion

    #region Constructor

    /// <summary>
    ///   VDProjToWiXPackage constructor
    /// </summary>
    public VDProjToWiXPackage() {
      // Each construction overwrites the static CurrentInstance, so it always refers to the most
      // recently created package.
      CurrentInstance = this;
      Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering constructor for: {0}", this.ToString()));

      // A Windows Forms timer starts disabled, so setting the 5000 ms interval here arms nothing
      // until Enabled is set elsewhere.
      this.licenseTimer = new System.Windows.Forms.Timer();
      this.licenseTimer.Interval = 5000;
    }

    ~VDProjToWiXPackage() {
      Dispose( true);
    }
    #endregion

    #region Package Members
    /// <summary>
    ///   Initialization of the package.
    /// </summary>
    protected override void Initialize() {
      // base.Initialize runs before the package's own setup in InitPackage.
      base.Initialize();
      this.InitPackage();
    }
    #endregion

    #region Command handlers

    private void MenuCommand_Callback(object sender, EventArgs e) {
      // The menu path passes the convert command ID straight to ProcessButtonClick. The trial
      // check is still applied, because ProcessButtonClick tests trialPeriodExpired itself.
      ProcessButtonClick(PkgCmdIDList.cmdidConvertToWiXProject);
    }

    #endregion

    #region Helper methods
    /// <summary>
    /// Shows the trial expiration message
    /// </summary>
    private void licenseTimer_Tick(object sender, EventArgs e) {
      // The timer is disabled before the modal box opens. A Windows Forms timer keeps ticking
      // while the modal message loop runs, so without this the warning could open again on top of
      // itself.
      licenseTimer.Enabled = false;
      MessageBox.Show(this, "Your trial period has expired. You can either purchase a license or uninstall the VDProj to WiX Converter product.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    #region BuildEvents
    private void DoBeforeBuild(vsBuildScope scope, vsBuildAction action) {
      // Cleared again by DoAfterBuild. Between the two calls the convert command is greyed out.
      buildStarted = true;
    }

    private void DoAfterBuild(vsBuildScope scope, vsBuildAction action) {
      buildStarted = false;
    }
    #endregion

    /// <summary>
    /// The command is visible only when exactly one item is selected and it is a supported setup
    /// project. It is enabled only if, in addition, no build is running and the trial has not
    /// expired. Any exception while looking up or updating the menu command is swallowed, so a
    /// status query never fails on that part.
    /// </summary>
    private void MenuCommand_QueryStatus(object sender, EventArgs e) {
      bool bEnabled = false;
      bool bVisible = false;

      // We should show the command only if a Visual Studio setup project is selected
      if (1 == application.SelectedItems.Count) {
        // Automation collections are 1-based, so Item(1) is the only selected item.
        SelectedItem item = application.SelectedItems.Item(1);

        if (IsSupportedProject(item, null)) {
          bVisible = true;
          if (!buildStarted && !trialPeriodExpired)
            bEnabled = true;
        }
      }

      try {
        OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
        MenuCommand command = mcs.FindCommand(new CommandID(GuidList.guidVDProjToWiXPackageCmdSet, (int)PkgCmdIDList.cmdidConvertToWiXProject));
        if (null != command) {
          command.Visible = bVisible;
          command.Enabled = bEnabled;
        }
      } catch (Exception) {
      }
    }

    /// <summary>
    /// Creates an instance of the SolutionListenerForProjectReferenceUpdate class 
    /// and initiates all its members
    /// </summary>
    private void ConnectToSolutionEvents() {
      // A failure while creating or initializing the listener is passed to
      // DTEHelperObject.ReportError instead of stopping package startup.
      try {
        //
        // http://www.codeproject.com/Articles/13454/How-to-catch-all-Project-Level-Events-in-one-Proje
        //
        solutionItemsEvents = new SolutionListenerForProjectReferenceUpdate(this, serviceProvider);
        solutionItemsEvents.Init();
      } catch (Exception exception) {
        DTEHelperObject.ReportError(ExceptionToMore(exception));
      }
    }

    /// <summary>
    /// Returns 'true' if the deployment project kind has been detected
    /// </summary>
    /// <param name="project">A project instance 'EnvDTE.Project'</param>
    /// <returns>'True' or 'False'</returns>
    private bool IsVSDeploymentProject(Project project) {
      // Kinds are compared without regard to case. Any exception while reading Kind, such as from
      // an unloaded project, yields false. CollectAllProjectReferences uses this to send setup and
      // WiX projects to its name-clash check instead of collecting references from them.
      try {
        // Setup project kinds
        if (project.Kind.Equals("{06A35CCD-C46D-44D5-987B-CF40FF872267}", StringComparison.InvariantCultureIgnoreCase)) {
          return true;
        } else if (project.Kind.Equals("{54435603-DBB4-11D2-8724-00A0C9A8B90C}", StringComparison.InvariantCultureIgnoreCase)) {
          return true;
        // WiX project kind
        } else if (project.Kind.Equals("{930C7802-8A8C-48F9-8165-68863BCCD9DD}", StringComparison.InvariantCultureIgnoreCase)) {
          return true;
        }
      } catch (Exception) { }

      return false;
    }

    /// <summary>
    /// Returns 'true' if the solution folder kind has been detected
    /// </summary>
    /// <param name="project">A project instance 'EnvDTE.Project'</param>
    /// <returns>'True' or 'False'</returns>
    private bool IsSolutionFolder(Project project) {
      // Solution folders are not projects themselves. CollectAllProjectReferences uses this test
      // to recurse into their sub-projects.
      try {
        // Solution folder project kind
        if (project.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.InvariantCultureIgnoreCase)) {
          return true;
        }
      } catch (Exception) { }

      return false;
    }

    /// <summary>
    /// Returns 'true' if the project is a setup project that can be converted
    /// </summary>
    /// <param name="item">A selected item instance 'EnvDTE.SelectedItem'</param>
    /// <param name="prj">A project instance 'EnvDTE.Project'</param>
    /// <returns>'True' or 'False'</returns>
    private bool IsSupportedProject(SelectedItem item, Project prj) {
      // An explicit project takes priority over the selected item's project. Kinds here are
      // compared with == and are therefore case-sensitive, unlike in IsVSDeploymentProject.
      Project project = prj;
      if (project == null && item != null) project = item.Project;

      if (project != null) {
        // Setup project
        if (project.Kind == "{06A35CCD-C46D-44D5-987B-CF40FF872267}" || project.Kind == "{54435603-DBB4-11D2-8724-00A0C9A8B90C}") {
          return true;
        // Unmodeled project with a .vdproj file
        } else if (project.Kind == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}") {
          // UniqueName is relative to the solution folder. With a solution at C:\Src\App.sln and
          // UniqueName Setup\Setup.vdproj, the checked path is C:\Src\Setup\Setup.vdproj, and it
          // must exist and end in .vdproj.
          string configFileName = (string)project.UniqueName;
          if (!Path.IsPathRooted(configFileName))
            configFileName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), configFileName));
          if (File.Exists(configFileName) && Path.GetExtension(configFileName).Equals(".vdproj", StringComparison.InvariantCultureIgnoreCase))
            return true;
        }
      } else {
        // With no project available, such as when the selection is not a project, the check falls
        // back to the active solution projects, but only when exactly one is active.
        bool solution = false;
        try {
          // Any of these property reads can throw when no solution is loaded. The exception leaves
          // `solution` false, and the method returns false.
          solution = application.Solution != null && application.Solution.IsOpen && null != application.ActiveSolutionProjects;
        } catch (System.Exception) { }

        if (solution) {
          Array array = application.ActiveSolutionProjects as Array;

          if (array != null) {
            if (1 == array.Length) {
              Project activeProject = array.GetValue(0) as Project;
              if (null != activeProject && activeProject.Kind == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}") {
                string projectFullName = activeProject.UniqueName;
                if (!Path.IsPathRooted(projectFullName))
                  projectFullName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), projectFullName));
                if (File.Exists(projectFullName) && Path.GetExtension(projectFullName).Equals(".vdproj", StringComparison.InvariantCultureIgnoreCase))
                  return true;
              }
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Gets the project file path from the 'FullName' property
    /// </summary>
    /// <param name="project">A project instance 'EnvDTE.Project'</param>
    /// <returns>Project file path</returns>
    private string GetProjectFilePath(Project project) {
      // FullName is tried first. The fallback UniqueName path is returned without checking that it
      // exists, so callers must still test the result.
      string configFileName = (string)project.FullName;

      // The web setup project contains only relative path hence we should make its absolute path
      if (!File.Exists(configFileName)) {
        configFileName = (string)project.UniqueName;
        if (!Path.IsPathRooted(configFileName))
          configFileName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), configFileName));
      }

      return configFileName;
    }

    /// <summary>
    /// Gets the project file path from the 'FullName' property
    /// </summary>
    /// <param name="item">A selected item instance 'EnvDTE.SelectedItem'</param>
    /// <returns>Project file path</returns>
    private string GetProjectFilePath(SelectedItem item) {
      // Besides returning the path, this records the project's UniqueName in
      // DTEHelperObject.ActiveUniqueProjectName. ProcessButtonClick's error handler reads it to
      // decide whether errors go to the Error List.
      if (item.Project != null) {
        // Setup project, or an unmodeled project with a .vdproj file
        if (item.Project.Kind == "{06A35CCD-C46D-44D5-987B-CF40FF872267}" || item.Project.Kind == "{54435603-DBB4-11D2-8724-00A0C9A8B90C}" || item.Project.Kind == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}") {
          string configFileName = (string)item.Project.FullName;
          DTEHelperObject.ActiveUniqueProjectName = (string)item.Project.UniqueName;

          // The web setup project contains only relative path hence we should make its absolute path
          if (!File.Exists(configFileName)) {
            configFileName = (string)item.Project.UniqueName;
            if (!Path.IsPathRooted(configFileName))
              configFileName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), configFileName));
          }

          // A setup project's path is returned even if the fallback file does not exist.
          // ProcessButtonClick checks File.Exists before it converts.
          return configFileName;
        }
      } else if (application.Solution != null && application.Solution.IsOpen && null != application.ActiveSolutionProjects) {
        Array array = application.ActiveSolutionProjects as Array;
        if (array != null) {
          // Unmodeled setup project
          if (1 == array.Length) {
            Project project = array.GetValue(0) as Project;
            if (project != null && project.Kind == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}") {
              string configFileName = (string)project.UniqueName;
              DTEHelperObject.ActiveUniqueProjectName = (string)project.UniqueName;
              if (!Path.IsPathRooted(configFileName))
                configFileName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(application.Solution.FullName), configFileName));
              // In this fallback only the .vdproj extension is checked, not existence. Every other
              // case falls through to an empty string.
              if (Path.GetExtension(configFileName).Equals(".vdproj", StringComparison.InvariantCultureIgnoreCase))
                return configFileName;
            }
          }
        }
      }

      return string.Empty;
    }

    /// <summary>
    /// Returns the name of the active project configuration
    /// </summary>
    /// <param name="proj">A project instance 'EnvDTE.Project'</param>
    /// <returns>A project configuration name</returns>
    private string GetProjectConfigurationName(Project proj) {
      // Yields "Debug" when the platform name is empty and "Debug|Any CPU" otherwise. The VC++
      // branch of GetPrimaryOutput matches configurations by substring against this value.
      if (string.IsNullOrEmpty(proj.ConfigurationManager.ActiveConfiguration.PlatformName))
        return proj.ConfigurationManager.ActiveConfiguration.ConfigurationName;

      // Returns for example: Debug|Any CPU
      return proj.ConfigurationManager.ActiveConfiguration.ConfigurationName + "|" + proj.ConfigurationManager.ActiveConfiguration.PlatformName;
    }

    /// <summary>
    /// Streams the project XML and tracks whether the current PropertyGroup's Condition contains
    /// the configuration name. A match counts only after the first character, which fits conditions
    /// such as '$(Configuration)' == 'Debug'. The first non-empty OutputPath inside a matching
    /// group is returned. Any read or parse error, including a missing file, yields an empty
    /// string.
    /// </summary>
    private string GetChromeOutputPath(string fullPath, string configuration) {
      bool isConfiguration = false;
      XmlTextReader reader = null;
      string outputPath = string.Empty;
    
      try {
        reader = new XmlTextReader(fullPath);
        // With no resolver, no external DTDs or entities are fetched while the project file is
        // read.
        reader.XmlResolver = null;
        reader.MoveToContent();

        reader.Read();

        while (!reader.EOF) {
          reader.Read();
          reader.MoveToContent();

          if (reader.NodeType == XmlNodeType.Element) {
            if ("PropertyGroup".Equals(reader.Name, StringComparison.InvariantCultureIgnoreCase)) {
              // Each new PropertyGroup resets the flag, so an OutputPath is taken only from the
              // group currently being read.
              isConfiguration = false;
              if (reader.HasAttributes && (reader.GetAttribute("Condition") ?? string.Empty).IndexOf(configuration, StringComparison.InvariantCultureIgnoreCase) > 0)
                isConfiguration = true;
            } else if (isConfiguration && "OutputPath".Equals(reader.Name, StringComparison.InvariantCultureIgnoreCase) && !reader.IsEmptyElement) {
              // ReadElementString returns only text content. If OutputPath has child elements it
              // throws, and the catch below turns that into an empty result.
              return reader.ReadElementString();
            }
          }
        }

      } catch {
      } finally {
        if (reader != null)
          reader.Close();
      }
    
      return string.Empty;
    }
      
    /// <summary>
    /// Calculate the full path to the project's primary ouput assembly
    /// </summary>
    /// <param name="project">The project object</param>
    /// <returns>The path to the project's primary output assembly</returns>
    private string GetPrimaryOutput(Project project) {
      // The primary output is chosen by project kind. Kinds not listed in the switch return an
      // empty string, which CollectAllProjectReferences logs as unknown.
      string primaryOutput = string.Empty;
      SolutionBuild solutionBuild = project.DTE.Solution.SolutionBuild;

      switch (project.Kind) {
        // C# project
        // VB.NET project
        // J# project
        case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
        case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
        case "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}": {
          Property property;
          string projDir = string.Empty, assemPath = string.Empty;

          // http://msdn.microsoft.com/en-us/library/envdte.property(v=vs.12).aspx
          for (int i = 1; i <= project.Properties.Count; i++) {
            property = project.Properties.Item(i);
            if (!string.IsNullOrEmpty(property.Name)) {
              if (property.Name.Equals("FullPath", StringComparison.InvariantCultureIgnoreCase))
                projDir = (string)property.Value;
              else if (property.Name.Equals("OutputFileName", StringComparison.InvariantCultureIgnoreCase))
                assemPath = (string)property.Value;
            }
          }

          // Example: with folder C:\Src\Lib\, OutputPath bin\Debug\ and OutputFileName Lib.dll,
          // the result is C:\Src\Lib\bin\Debug\Lib.dll. A rooted OutputPath is combined with the
          // file name directly.
          string outputPath = Convert.ToString(project.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value);
          if (string.Empty != outputPath) {
            if (Path.IsPathRooted(outputPath)) {
              primaryOutput = Path.Combine(outputPath, assemPath);
            } else {
              primaryOutput = Path.GetFullPath(Path.Combine(projDir, outputPath));
              primaryOutput = Path.Combine(primaryOutput, assemPath);
            }
          } else {
            primaryOutput = Path.Combine(projDir, assemPath);
          }
          break;
        }

        // VC++ project
        case "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}": {
          object projectObject, properties, objProp;
          int index = 0, count;

          projectObject = project.Object;
          // The VC++ project model is reached only through late-bound reflection calls, so no VC
          // project types are referenced at compile time.
          properties = projectObject.GetType().InvokeMember("Configurations", BindingFlags.GetProperty, null, projectObject, null);
          count = Convert.ToInt32(properties.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, properties, null));
          for (int i = 1; i <= count; i++) {
            objProp = properties.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, properties, new object[] { i });
            // The first configuration whose Name contains the active configuration name (for
            // example "Debug|Win32") wins, and its PrimaryOutput is returned. If none matches, the
            // result stays empty.
            if (Convert.ToString(objProp.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, objProp, null)).IndexOf(this.GetProjectConfigurationName(project), StringComparison.InvariantCultureIgnoreCase) >= 0) {
              primaryOutput = Convert.ToString(objProp.GetType().InvokeMember("PrimaryOutput", BindingFlags.GetProperty, null, objProp, null));
              break;
            }
          }
          break;
        }

        // Chrome (Oxygene) project
        case "{656346D9-4656-40DA-A068-22D5425D4639}": {
          // Save solution
          SaveSolution(project);

          // The project is saved first because its output path is then read straight from the
          // project file on disk by GetChromeOutputPath.
          Property propD, propA;
          string projDir = string.Empty, assemPath = string.Empty;
          string assemDir = string.Empty;
          Configuration projectConfiguration = null;

          // http://msdn.microsoft.com/en-us/library/envdte.property(v=vs.12).aspx
          for (int i = 1; i <= project.Properties.Count; i++) {
            propD = project.Properties.Item(i);
            if (!string.IsNullOrEmpty(propD.Name)) {
              if (propD.Name.Equals("FullPath", StringComparison.InvariantCultureIgnoreCase))
                  projDir = (string)propD.Value;
              else if (propD.Name.Equals("AssemblyName", StringComparison.InvariantCultureIgnoreCase))
                  assemPath = (string)propD.Value;
            }
          }

          try {
            // Reading the active configuration can throw for this project kind. In that case the
            // solution's active configuration name is used instead.
            projectConfiguration = project.ConfigurationManager.ActiveConfiguration;
          } catch {
          }

          string outputPath = string.Empty;

          if (projectConfiguration == null)
            outputPath = GetChromeOutputPath(project.FullName, project.DTE.Solution.SolutionBuild.ActiveConfiguration.Name);
          else
            outputPath = GetChromeOutputPath(project.FullName, projectConfiguration.ConfigurationName);

          if (outputPath != string.Empty) {
              if (Path.IsPathRooted(outputPath)) {
                // The extension is forced to .dll. An AssemblyName of Lib with output folder
                // bin\Release gives <projectDir>\bin\Release\Lib.dll. The fallback below combines
                // the folder and the raw AssemblyName without an extension.
                primaryOutput = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(assemPath) + ".dll");
              } else {
                primaryOutput = Path.GetFullPath(Path.Combine(projDir, outputPath));
                primaryOutput = Path.Combine(primaryOutput, Path.GetFileNameWithoutExtension(assemPath) + ".dll");
              }
          } else {
            primaryOutput = Path.Combine(projDir, assemPath);
          }
          break;
        }
      }

      return primaryOutput;
    }

    /// <summary>
    /// A routine for saving a solution
    /// </summary>
    /// <param name="project">A project instance 'EnvDTE.Project'</param>
    private void SaveSolution(Project project) {
      // Item throws when the command is unknown. That is swallowed, and the save runs only when
      // the command exists and is currently available.
      Command command = null;
      try {
        command = project.DTE.Commands.Item("File.SaveAll", -1);
      } catch {
      }
      
      if (command != null && command.IsAvailable)
        project.DTE.ExecuteCommand("File.SaveAll", "");
    }

    #region Message box
    /// <summary>
    /// These overloads fill in defaults before calling the full version: centered on screen, no
    /// application icon, and Ok as the default button.
    /// </summary>
    private static string Showdialog(IWin32Window parent, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon) {
      return Showdialog(parent, FormStartPosition.CenterScreen, null, false, text, caption, buttons, icon, MessageBoxExButtons.Ok);
    }

    private static string Showdialog(IWin32Window parent, FormStartPosition startPosition, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon) {
      return Showdialog(parent, startPosition, null, false, text, caption, buttons, icon, MessageBoxExButtons.Ok);
    }

    private static string Showdialog(IWin32Window parent, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon, MessageBoxExButtons defaultButton) {
      return Showdialog(parent, FormStartPosition.CenterScreen, null, false, text, caption, buttons, icon, defaultButton);
    }

    private static string Showdialog(IWin32Window parent, Icon appIcon, bool showAppIcon, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon) {
      return Showdialog(parent, FormStartPosition.CenterScreen, appIcon, showAppIcon, text, caption, buttons, icon, MessageBoxExButtons.Ok);
    }

    /// <summary>
    /// The message box is registered under a fixed name and always deleted in finally by that same
    /// name, so each call starts from a fresh box. The return value is whatever string
    /// MessageBoxEx.Show returns for the pressed button.
    /// </summary>
    private static string Showdialog(IWin32Window parent, FormStartPosition startPosition, Icon appIcon, bool showAppIcon, string text, string caption, MessageBoxExButtons buttons, MessageBoxExIcon icon, MessageBoxExButtons defaultButton) {
      MessageBoxEx messageBoxEx = null;
      string result = string.Empty;
      
      try {
        messageBoxEx = MessageBoxExManager.CreateMessageBox("VDProj to WiX Converter");
        messageBoxEx.Caption = caption;
        messageBoxEx.Font = SystemFonts.MessageBoxFont;
        if (appIcon != null)
          messageBoxEx.AppIcon = appIcon;
        messageBoxEx.ShowAppIcon = showAppIcon;

        messageBoxEx.StartPosition = startPosition;
        
        // Button sets are matched in this order: Abort/Retry/Ignore, exact OkCancel, Retry/Cancel,
        // Yes/No without Cancel, and Yes/No/Cancel. Any other set falls through to adding each
        // flag on its own. In the matched sets the last button becomes the form's
        // CustomCancelButton.
        if (0 != (buttons & MessageBoxExButtons.Abort) && 0 != (buttons & MessageBoxExButtons.Retry) && 0 != (buttons & MessageBoxExButtons.Ignore)) {
          // A default of None makes the first button the default. With the short overloads the
          // default is Ok, so in these branches no button is marked as default.
          if (MessageBoxExButtons.None == defaultButton) {
            messageBoxEx.AddButton(MessageBoxExButtons.Abort, true);
          } else {
            messageBoxEx.AddButton(MessageBoxExButtons.Abort, defaultButton == MessageBoxExButtons.Abort ? true : false);
          }
          messageBoxEx.AddButton(MessageBoxExButtons.Retry, defaultButton == MessageBoxExButtons.Retry ? true : false);
          messageBoxEx.NativeForm.CustomCancelButton = messageBoxEx.AddButton(MessageBoxExButtons.Ignore, defaultButton == MessageBoxExButtons.Ignore ? true : false);
        } else if (MessageBoxExButtons.OkCancel == buttons) {
          messageBoxEx.AddButton(MessageBoxExButtons.None, MessageBoxExButtons.None == defaultButton ? true : false);
          messageBoxEx.NativeForm.CustomCancelButton = messageBoxEx.AddButton(MessageBoxExButtons.Cancel, defaultButton == MessageBoxExButtons.Cancel ? true : false);
        } else if (0 != (buttons & MessageBoxExButtons.Retry) && 0 != (buttons & MessageBoxExButtons.Cancel)) {
          if (MessageBoxExButtons.None == defaultButton) {
            messageBoxEx.AddButton(MessageBoxExButtons.Retry, true);
          } else {
            messageBoxEx.AddButton(MessageBoxExButtons.Retry, defaultButton == MessageBoxExButtons.Retry ? true : false);
          }
          messageBoxEx.NativeForm.CustomCancelButton = messageBoxEx.AddButton(MessageBoxExButtons.Cancel, defaultButton == MessageBoxExButtons.Cancel ? true : false);
        } else if (0 != (buttons & MessageBoxExButtons.Yes) && 0 != (buttons & MessageBoxExButtons.No) && 0 == (buttons & MessageBoxExButtons.Cancel)) {
          if (MessageBoxExButtons.None == defaultButton) {
            messageBoxEx.AddButton(MessageBoxExButtons.Yes, true);
          } else {
            messageBoxEx.AddButton(MessageBoxExButtons.Yes, defaultButton == MessageBoxExButtons.Yes ? true : false);
          }
          messageBoxEx.NativeForm.CustomCancelButton = messageBoxEx.AddButton(MessageBoxExButtons.No, defaultButton == MessageBoxExButtons.No ? true : false);
        } else if (0 != (buttons & MessageBoxExButtons.Yes)
                && 0 != (buttons & MessageBoxExButtons.No)
                && 0 != (buttons & MessageBoxExButtons.Cancel)) {
          if (MessageBoxExButtons.None == defaultButton) {
            messageBoxEx.AddButton(MessageBoxExButtons.Yes, true);
          } else {
            messageBoxEx.AddButton(MessageBoxExButtons.Yes, defaultButton == MessageBoxExButtons.Yes ? true : false);
          }
          messageBoxEx.AddButton(MessageBoxExButtons.No, defaultButton == MessageBoxExButtons.No ? true : false);
          messageBoxEx.NativeForm.CustomCancelButton = messageBoxEx.AddButton(MessageBoxExButtons.Cancel, defaultButton == MessageBoxExButtons.Cancel ? true : false);
        } else {
          if (0 == (buttons & MessageBoxExButtons.Ok)) {
            messageBoxEx.AddButton(MessageBoxExButtons.None, MessageBoxExButtons.None == defaultButton ? true : false);
          }
          if (0 != (buttons & MessageBoxExButtons.Cancel)) {
            messageBoxEx.AddButton(MessageBoxExButtons.Cancel, defaultButton == MessageBoxExButtons.Cancel ? true : false);
          }
          if (0 != (buttons & MessageBoxExButtons.Abort)) {
            messageBoxEx.AddButton(MessageBoxExButtons.Abort, defaultButton == MessageBoxExButtons.Abort ? true : false);
          }
          if (0 != (buttons & MessageBoxExButtons.Retry)) {
            messageBoxEx.AddButton(MessageBoxExButtons.Retry, defaultButton == MessageBoxExButtons.Retry ? true : false);
          }
          if (0 != (buttons & MessageBoxExButtons.Ignore)) {
            messageBoxEx.AddButton(MessageBoxExButtons.Ignore, defaultButton == MessageBoxExButtons.Ignore ? true : false);
          }
          if (0 != (buttons & MessageBoxExButtons.Yes)) {
            messageBoxEx.AddButton(MessageBoxExButtons.Yes, defaultButton == MessageBoxExButtons.Yes ? true : false);
          }
          if (0 != (buttons & MessageBoxExButtons.No)) {
            messageBoxEx.AddButton(MessageBoxExButtons.No, defaultButton == MessageBoxExButtons.No ? true : false);
          }
        }

        // Icon and text are set after the buttons, just before the box is shown modally over
        // `parent`.
        messageBoxEx.Icon = icon;
        messageBoxEx.Text = text;
        result = messageBoxEx.Show(parent);
      } finally {
        if (null != messageBoxEx) {
          MessageBoxExManager.DeleteMessageBox("VDProj to WiX Converter");
        }
      }

      return result;
    }
    #endregion

    // File.SaveAll can be slow, i.e. when there are many Web Sites in the solution
    private void SaveSolution() {
      // Unlike the overload that takes a project, this one does not check IsAvailable. Any failure
      // of the command is ignored.
      try {
        Command command = application.Commands.Item("File.SaveAll", -1);
        if (command != null)
          application.ExecuteCommand("File.SaveAll", "");
      } catch (Exception) {
      }
    }

    /// <summary>
    /// Recursively records one entry per project in projectPathList, keyed by GUID. Ordinary
    /// projects are recorded; solution folders are walked through their sub-projects. Setup, WiX
    /// and object-less projects are only checked against the WiX output name. The method returns
    /// false only when the user declines to replace a same-named project. That false travels up
    /// through nested folders and makes ProcessButtonClick stop. A null project counts as success.
    /// </summary>
    private bool CollectAllProjectReferences(Project project, SortedList projectPathList, string wixProjectName, ref Project previousWiXProject) {
      if (project == null)
        return true;

      object projectObject = project.Object;

      if (projectObject != null && !IsVSDeploymentProject(project)) {
        bool webProject;
        string guid;
        string projName = project.Name, configFile = string.Empty, primaryOutput = string.Empty;

        // Each step is written to the output window so a failed conversion can be traced per
        // project.
        OutputWindowHelper.WriteLine(string.Format("The '{0}' project item found.", projName));

        // Solution folder project kind
        if (IsSolutionFolder(project)) {
          for (int i = 1; i <= project.ProjectItems.Count; i++) {
            ProjectItem pi = project.ProjectItems.Item(i);
            // Any ProjectItem without a SubProject is skipped. The first false from a nested
            // project ends the walk at once.
            if (null != pi.SubProject && !CollectAllProjectReferences(pi.SubProject, projectPathList, wixProjectName, ref previousWiXProject))
              return false;
          }
          return true;
        }

        // The dashed footer written in finally matches this header's length. For project Lib the
        // header is 44 characters, so 44 dashes follow.
        string separatorString = string.Format("Start processing the project: {0} ----------", projName);
        OutputWindowHelper.WriteLine(separatorString);
        try {
          //
          // Gets the project file path from the 'FullName' property
          //
          try {
            // Failures in this step and the next are reported and processing goes on. The entry is
            // then recorded with an empty path or an empty output.
            configFile = this.GetProjectFilePath(project);
            OutputWindowHelper.WriteLine(string.Format("The path to the '{0}' project: {1}", projName, configFile));
            if (string.IsNullOrEmpty(configFile))
              DTEHelperObject.ReportWarning("Could not get the path to the '" + projName + "' project.");
          } catch (Exception ex_gpfp) {
            DTEHelperObject.ReportError(ExceptionToMore("The 'GetProjectFilePath' function failed (Project: " + projName + ").", ex_gpfp));
          }
           
          //
          // Returns the primary output path of the project
          //
          try {
            primaryOutput = this.GetPrimaryOutput(project);

            if (string.IsNullOrEmpty(primaryOutput))
              OutputWindowHelper.WriteLine("Could not get the primary output path of the '" + projName + "' project.");
            else
              OutputWindowHelper.WriteLine(string.Format("The primary output of the '{0}' project: {1}", projName, primaryOutput));
          } catch (Exception ex_gpo) {
            DTEHelperObject.ReportError(ExceptionToMore("The 'GetPrimaryOutput' function failed (Project: " + projName + ").", ex_gpo));
          }

          //
          // Collect all project references
          //
          string refs = string.Empty;
          try {
            object vsPrjRefs = null;
            
            try {
              // References are read late-bound. Project types without a References property leave
              // vsPrjRefs null, and the reference list is left empty.
              vsPrjRefs = projectObject.GetType().InvokeMember("References", BindingFlags.GetProperty, null, projectObject, null);
            } catch (Exception) {
            }
            
            if (vsPrjRefs != null) {
              string refStr;
              bool foundRef;
              string refName;
              bool justStarted = true;
              bool referencesFound = false;

              object vsReference = null;
              OutputWindowHelper.WriteLine("Getting the project references...");
              // The collection is enumerated through its own GetEnumerator, called by reflection,
              // because its type is not known at compile time.
              IEnumerator vsEnumReferences = vsPrjRefs.GetType().InvokeMember("GetEnumerator", BindingFlags.InvokeMethod, null, vsPrjRefs, null) as IEnumerator;
              while (vsEnumReferences.MoveNext()) {
                vsReference = vsEnumReferences.Current;
                if (vsReference != null) {
                  foundRef = false;

                  refName = string.Empty;
                  try {
                    refName = (string)vsReference.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, vsReference, null);
                  } catch (Exception) {
                  }

                  try {
                    refStr = (string)vsReference.GetType().InvokeMember("Path", BindingFlags.GetProperty, null, vsReference, null);
                    if (!string.IsNullOrEmpty(refStr)) {
                      // A relative reference path is resolved against the project file's folder.
                      // If configFile is empty, GetDirectoryName throws, the catch below absorbs
                      // it, and the reference is reported as not found.
                      if (!Path.IsPathRooted(refStr))
                        refStr = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(configFile), refStr));

                      if (File.Exists(refStr)) {
                        foundRef = true;
                        referencesFound = true;
                        // "found." or "not found." is written with Write, not WriteLine, so it
                        // finishes the "Getting the project references..." line. That happens only
                        // once per project.
                        if (justStarted) {
                          justStarted = false;
                          OutputWindowHelper.Write("found.");
                        }
                        OutputWindowHelper.WriteLine(string.Format("--> {0}", refStr));
                        if (!string.IsNullOrEmpty(refs))
                          refs += "\r\n";
                        // Resolved reference paths are joined with CRLF, so an entry can carry
                        // several paths in one field.
                        refs += refStr;
                      }
                    }
                  } catch (Exception) { }
                  
                  // A reference with a name but no existing file is only logged as NOT FOUND and
                  // is left out of refs.
                  if (!foundRef && !string.IsNullOrEmpty(refName)) {
                    referencesFound = true;
                    if (justStarted) {
                      justStarted = false;
                      OutputWindowHelper.Write("found.");
                    }
                    OutputWindowHelper.WriteLine(string.Format("--> {0}: NOT FOUND.", refName));
                  }
                }
              }

              // Print "not found." if there were no references collected
              if (!referencesFound)
                 OutputWindowHelper.Write("not found.");
            }
          } catch (Exception) { }
          
          //
          // Gets the GUID of a project from its configuration file
          //
          guid = GetProjectGuid(configFile, out webProject);
          // An empty GUID, from an unreadable file or a file without a GUID, means the project is
          // logged but not added to the list.
          OutputWindowHelper.WriteLine(string.Format("The GUID of the '{0}' project: {1}", projName, guid));

          //
          // Writes a project reference info to the internal list
          //
          if (!string.IsNullOrEmpty(guid))
            projectPathList[guid] = projName + ";" + configFile + ";" + primaryOutput + ";" + refs + ";" + (webProject ? "web" : "desktop");
          else
            OutputWindowHelper.WriteLine("Could not find the guid of the '" + projName + "' project.");
        } finally {
          // This runs in finally, so the footer is written even when an exception escapes the
          // processing above.
          string separatorChar = string.Empty;
          for (int i = 0; i < separatorString.Length; i++)
            separatorChar += "-";
          OutputWindowHelper.WriteLine(separatorChar);
        }
      } else if (null == previousWiXProject) {
        // Check whether the solution already contains WiX projects with the same name
        string projectName = string.Empty;
       
        try {
          projectName = project.UniqueName;
        } catch (Exception) {
        }
       
        // The name comparison ignores case and the extension. A UniqueName of
        // Setup_wix\Setup_wix.wixproj matches the output name Setup_wix. Only the first match is
        // handled, because this branch runs only while previousWiXProject is still null.
        if (IsValidPath(projectName) && Path.GetFileNameWithoutExtension(projectName).Equals(wixProjectName, StringComparison.InvariantCultureIgnoreCase)) {
          if (MessageBox.Show(this, "The solution already contains a setup project with the '" + wixProjectName + "' name. Do you want to replace it?", "VDProj to WiX Converter", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
            return false;
          // The project is only remembered here. ProcessButtonClick removes it from the solution
          // once all projects have been walked.
          previousWiXProject = project;
        }
      }

      return true;
    }

    private bool IsValidPath(string path) {
      // Rejecting invalid path characters keeps Path.GetFileNameWithoutExtension from throwing on
      // a malformed UniqueName.
      return !string.IsNullOrEmpty(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
    }

    private string RemoveInvalidFileNameChars(string fileName) {
      // Remove all the invalid characters from a file name 
      foreach (char c in Path.GetInvalidFileNameChars()) {
        // Each invalid character is removed rather than replaced, so "a:b?.txt" becomes "ab.txt".
        fileName = fileName.Replace(c.ToString(), string.Empty);
      }

      return fileName;
    }

    private static void CheckValidPath(string pathFile) {
      // Nothing
    }

    /// <summary>
    /// Both arguments must be absolute paths, because the Uri constructor throws on relative ones.
    /// A trailing separator marks a folder. From C:\Src\App\ to C:\Src\Lib\Lib.dll gives
    /// ..\Lib\Lib.dll, while from C:\Src\App gives Lib\Lib.dll.
    /// </summary>
    private static string MakeRelativePath(string fromPath, string toPath) {
      if (string.IsNullOrEmpty(fromPath))
         throw new ArgumentNullException("fromPath");

      if (string.IsNullOrEmpty(toPath))
          throw new ArgumentNullException("toPath");

      Uri fromUri = new Uri(fromPath);
      Uri toUri = new Uri(toPath);

      // Unescaping restores characters such as spaces that the Uri encoded as %20, and the forward
      // slashes are turned into the platform separator.
      return Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// These attributes tell PathRelativePathTo whether each endpoint is a folder or a file, which
    /// changes the relative path it builds.
    /// </summary>
    private const int FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
    private const int FILE_ATTRIBUTE_NORMAL = 0x00000080;

    /// <summary>
    /// PathRelativePathTo returns nonzero on success and writes into a caller buffer of at least
    /// MAX_PATH characters.
    /// </summary>
    [DllImport("shlwapi.dll", SetLastError = true)]
    private static extern int PathRelativePathTo(StringBuilder pszPath , string pszFrom, int dwAttrFrom, string pszTo , int dwAttrTo);

    /// <summary>
    /// Both paths must exist, because GetPathAttribute throws FileNotFoundException otherwise.
    /// Paths without a common root, such as ones on different drives, make the API fail, and that
    /// surfaces as an ArgumentException.
    /// </summary>
    private string GetRelativePath(string fromPath, string toPath) {
        int fromAttr = GetPathAttribute(fromPath);
        int toAttr = GetPathAttribute(toPath);

        StringBuilder path = new StringBuilder(260); // MAX_PATH 
        if (PathRelativePathTo(path, fromPath, fromAttr, toPath, toAttr) == 0) {
            throw new ArgumentException("Paths must have a common prefix");
        }
        return path.ToString();
    }

    private int GetPathAttribute(string path) {
      DirectoryInfo di = new DirectoryInfo(path);
      // A path is tested as a folder first, then as a file.
      if (di.Exists) {
          return FILE_ATTRIBUTE_DIRECTORY;
      }

      FileInfo fi = new FileInfo(path);
      if (fi.Exists)
          return FILE_ATTRIBUTE_NORMAL;
      throw new FileNotFoundException();
    }

    /// <summary>
    /// Reads the log settings from the registry
    /// </summary>
    private void InitializeLog() {
      // The key is opened read-only. A missing key leaves the static log settings as they were.
      // The casts expect DWORD values for the two flags.
      using (RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ObroVik\\InstalledProducts\\VDProj to WiX Converter\\", false)) {
        if (null != settingsKey) {
          OutputWindowHelper.EnableLog = (int)settingsKey.GetValue("EnableLog", 0);
          OutputWindowHelper.WriteLogToFile = (int)settingsKey.GetValue("WriteLogToFile", 0);
          OutputWindowHelper.LogFileLocation = (string)settingsKey.GetValue("LogFileLocation", string.Empty);
        }
      }

      // The log file location is prepared only when logging and file logging are both enabled. A
      // folder that cannot be created clears the location, and an empty location falls back to
      // OutputWindowHelper.GetLogFilePath.
      if (OutputWindowHelper.EnableLog > 0 && OutputWindowHelper.WriteLogToFile > 0) {
        if (!string.IsNullOrEmpty(OutputWindowHelper.LogFileLocation)) {
          try {
            string directoryName = Path.GetDirectoryName(OutputWindowHelper.LogFileLocation);
            if (!Directory.Exists(directoryName)) {
              Directory.CreateDirectory(directoryName);
            }
          } catch (Exception) {
            OutputWindowHelper.LogFileLocation = string.Empty;
          }
        }
        if (string.IsNullOrEmpty(OutputWindowHelper.LogFileLocation)) {
          OutputWindowHelper.LogFileLocation = OutputWindowHelper.GetLogFilePath();
        }
      }
    }

    /// <summary>
    /// Contains all the logic of program
    /// </summary>
    private void ProcessButtonClick(uint button) {
      // Settings are read again on every conversion, so registry changes take effect without
      // restarting Visual Studio.
      InitializeLog();
      OutputWindowHelper.Clear();
      OutputWindowHelper.WriteLine("Start converting...");
      // Remove the active project name
      DTEHelperObject.ActiveUniqueProjectName = string.Empty;

      // Error List entries left from an earlier run are removed before anything else. The success
      // message relies on an empty list meaning this run produced no errors.
      if (this.errorListProvider != null)
        this.errorListProvider.RemoveAllTasks();

      if (this.trialPeriodExpired)
        return;

      // Conversion runs only when exactly one item is selected. Otherwise the method only clears
      // and writes the start and finish log lines.
      if (1 == application.SelectedItems.Count) {
        try {
          // The version of VS the package is running under.
          int vsMajorVersion = GetVSVersion();
          OutputWindowHelper.WriteLine(string.Format("Visual Studio major version: {0}", vsMajorVersion));

          // WiX must be installed
          if (!WixFiles.IsWixInstalled || !WixFiles.IsWixVSPackageInstalled(vsMajorVersion)) {
            VDProjToWiXPackage.Showdialog(this, "Windows Installer Xml (WiX) is not installed.\r\nYou can download it here: http://wix.codeplex.com/", "VDProj to WiX Converter", MessageBoxExButtons.Ok, MessageBoxExIcon.Error);
            return;
          }

          // Check for WiX version (only starting from v3.6 is supported)
          if (!WixFiles.IsWixSupportedVersion) {
            VDProjToWiXPackage.Showdialog(this, "Windows Installer Xml (WiX) version 3.6 and higher is supported.\r\nYou can download the latest version here: http://wix.codeplex.com/", "VDProj to WiX Converter", MessageBoxExButtons.Ok, MessageBoxExIcon.Error);
            return;
          }

          // The availability of 'wix.xsd' is obligatory
          if (!WixFiles.CheckForXsd()) {
            VDProjToWiXPackage.Showdialog(this, "Cannot find 'wix.xsd'. Please reinstall Windows Installer Xml (WiX).\r\nYou can download the latest version of WiX here: http://wix.codeplex.com/", "VDProj to WiX Converter", MessageBoxExButtons.Ok, MessageBoxExIcon.Error);
            return;
          }
          
          OutputWindowHelper.WriteLine("Getting the path to the selected setup project...");
          SelectedItem item = application.SelectedItems.Item(1);
          string fullPath = this.GetProjectFilePath(item);

          // A path that cannot be resolved or does not exist ends the run silently.
          if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath)) {
             OutputWindowHelper.WriteLine(string.Format("Saving the setup project: {0}", fullPath));
             // Everything is saved so the converter and the project XML readers see the current
             // files on disk.
             this.SaveSolution();

            // Trial message
            if (!VDProjToWiXPackage.TrialPopup.IsTrialPopupShown) {
              VDProjToWiXPackage.TrialPopup.IsTrialPopupShown = true;
              MessageBox.Show(this, "You are using a 7-day trial version of VDProj to WiX Converter.\r\nThis version is for evaluation purposes only.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            Project wixProject = null;
            Project project;
            SortedList projectPathList = new SortedList();
            Solution solution = application.Solution;

            // For C:\Src\Setup\Setup.vdproj this gives Setup_wix. The value holds no extension and
            // is compared with existing project names.
            string wiXProjectNameWithExtension = Path.GetFileNameWithoutExtension(fullPath) + "_wix";
            OutputWindowHelper.WriteLine(string.Format("The name of the WiX output project: {0}", wiXProjectNameWithExtension));

            for (int i = 1; i <= solution.Projects.Count; i++) {
              if (1 == i)
                OutputWindowHelper.WriteLine("Populating the list of solution projects and references...");

              project = solution.Projects.Item(i);
              // A false result means the user declined to replace an existing project with the
              // same name. The run then ends with the solution unchanged.
              if (!CollectAllProjectReferences(project, projectPathList, wiXProjectNameWithExtension, ref wixProject))
                return;
            }

            // Remove the previous WiX project from the solution
            if (null != wixProject) {
              OutputWindowHelper.WriteLine("The old WiX project with the same name was detected.");
              try {
                // A project with an automation object is removed through the solution. Otherwise
                // it is looked up by unique name through IVsSolution and removed as a virtual
                // project. Any failure is reported and conversion continues.
                if (null != wixProject.Object)
                  solution.Remove(wixProject);
                else {
                  IVsHierarchy hierarchy = null;
                  IVsSolution vsSolution = serviceProvider.GetService(typeof(SVsSolution)) as IVsSolution;
                  if (vsSolution.GetProjectOfUniqueName(wixProject.UniqueName, out hierarchy) == VSConstants.S_OK)
                    vsSolution.RemoveVirtualProject(hierarchy, 2);
                }
              } catch (Exception ex) {
                DTEHelperObject.ReportError(ExceptionToMore(ex));
              }
            }

            OutputWindowHelper.WriteLine("Creating an instance of the 'VDProjToWiXConverter' class...");
            // The using block disposes the converter even when Convert throws.
            using (VDProjToWiXConverter wixConvert = new VDProjToWiXConverter(fullPath, wiXProjectNameWithExtension, projectPathList, vsMajorVersion)) {
              OutputWindowHelper.WriteLine("Calling the 'Convert' method of the 'VDProjToWiXConverter' class...");
              string wixProjectPath = wixConvert.Convert();
              OutputWindowHelper.WriteLine(string.Format("The WiX output project path: {0}", wixProjectPath));
              // An empty or missing output path is reported as a warning, and nothing is added to
              // the solution.
              if (string.IsNullOrEmpty(wixProjectPath) || !File.Exists(wixProjectPath)) {
                DTEHelperObject.ReportWarning("Could not find the output project file: " + wixProjectPath + ".");
                return;
              }

              //
              // Add the WiX project to the solution
              //
              OutputWindowHelper.WriteLine("Adding the WiX project to the solution...");
              // Passing false adds the project to the open solution instead of closing it. A null
              // result skips the closing message.
              if (solution.AddFromFile(wixProjectPath, false) != null) {
                OutputWindowHelper.WriteLine("Success.");

                // Message box
                if (errorListProvider != null && errorListProvider.ErrorTaskList != null && errorListProvider.ErrorTaskList.Count > 0) {
                  MessageBox.Show(this, "The Visual Studio setup project has been converted with errors or warning messages. See the Error List for full details.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } else {
                  MessageBox.Show(this, "The Visual Studio setup project has been converted successfully.\r\nA new WiX setup project was added to the current solution.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
              }
            }
          }
        } catch (Exception ex) {
          // Errors raised before any project was resolved, or when the error window is
          // unavailable, are shown directly. Otherwise a short notice is shown and the details go
          // to the Error List.
          if (string.IsNullOrEmpty(DTEHelperObject.ActiveUniqueProjectName) || !DTEHelperObject.IsErrorToolWindowAvailable) {
            MessageBox.Show(this, ex.Message, "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Error);
          } else {
            MessageBox.Show(this, "Some errors occurred during conversion.\r\nFor more information, see the Error List.", "VDProj to WiX Converter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DTEHelperObject.ReportError(ExceptionToMore(ex));
          }
        } finally {
          // This runs in finally, so it is logged even after the early returns inside the try
          // block.
          OutputWindowHelper.WriteLine("Finish converting.");
        }
      }
    }

    /// <summary>
    /// The download runs on a worker thread. When started from the UI thread, RunWorkerCompleted
    /// comes back on that thread, so the update dialog is shown there.
    /// </summary>
    private void CheckForUpdates(string url) {
      BackgroundWorker bw = new BackgroundWorker();
      bw.DoWork += WorkerDoWork;
      bw.RunWorkerCompleted += WorkerRunWorkerCompleted;
      bw.RunWorkerAsync(url);
    }

    private void CompareVersions(string versionInfo) {

      if (string.IsNullOrEmpty(versionInfo))
        return;

      Version newVersion;
      if (!Version.TryParse(versionInfo, out newVersion))
        return;
      Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

      if (currentVersion < newVersion) {
        MessageBoxEx messageBoxEx = null;
        DialogResult result = DialogResult.Yes;

        try {
          messageBoxEx = MessageBoxExManager.CreateMessageBox("CheckForUpdatesMessageBox");
          messageBoxEx.Caption = "VDProj to WiX Converter";
          messageBoxEx.Text = "A newer version of 'VDProj to WiX Converter' is available.\r\nDo you want to download it now?";

          // Special properties
          messageBoxEx.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
          // Manual start position with the Visual Studio main window handle places the box
          // relative to that window.
          messageBoxEx.MainWindowHandle = this.Handle;

          MessageBoxExButton btnYes = new MessageBoxExButton();
          btnYes.Text = "Yes";
          btnYes.Value = "Yes";
          btnYes.HelpText = "";

          MessageBoxExButton btnNo = new MessageBoxExButton();
          btnNo.Text = "Remind me later";
          btnNo.Value = "No";
          btnNo.HelpText = "";
          btnNo.IsCancelButton = true;

          messageBoxEx.AddButton(btnYes);
          messageBoxEx.AddButton(btnNo);

          messageBoxEx.Icon = MessageBoxExIcon.Question;
          messageBoxEx.SaveResponseText = "Don’t show this dialog";
          messageBoxEx.AllowSaveResponse = true;
          messageBoxEx.UseSavedResponse = false;
          messageBoxEx.Font = System.Drawing.SystemFonts.MessageBoxFont;

          // Show returns the clicked button's Value. Only "No" (Remind me later) counts as a
          // refusal, and any other result keeps the default Yes.
          string saved = messageBoxEx.Show(this);
          if (saved == "No")
            result = DialogResult.No;

          // When the user ticks the save-response box, CheckForUpdates is set to 0 under the
          // current user's key, whichever button was pressed.
          if (messageBoxEx.SaveResponse) {
            // Save response
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\ObroVik\\User Settings\\VDProj to WiX Converter\\")) {
              if (key != null)
                key.SetValue("CheckForUpdates", 0);
            }
          }
        } finally {
          if (null != messageBoxEx) {
            MessageBoxExManager.DeleteMessageBox("CheckForUpdatesMessageBox");
          }
        }
        
        // The download page is opened through the shell. A failure to launch is ignored, and the
        // Process object is disposed either way.
        if (DialogResult.Yes == result) {
          System.Diagnostics.Process currentProcess = null;

          try {
            currentProcess = new System.Diagnostics.Process();
            currentProcess.StartInfo.FileName = "http://www.add-in-express.com/downloads/vdproj-wix-converter.php";
            currentProcess.Start();
            return;
          } catch (Exception) {
            return;
          } finally {
            if (null != currentProcess)
              currentProcess.Dispose();
          }
        }
      }
    }

    private void WorkerDoWork(object sender, DoWorkEventArgs e) {
      // An empty default result makes any download failure reach CompareVersions as an empty
      // string, which it ignores.
      e.Result = string.Empty;
      
      WebClient client = new WebClient();
      try {
        // Delay checking for updates because its setting from registry can be changed in the options dialog
        System.Threading.Thread.Sleep(3000);
        // The argument is the URL passed to RunWorkerAsync. The response body is expected to be a
        // plain version string.
        e.Result = client.DownloadString(new Uri((string)e.Argument));
      } catch {
      } finally {
        client.Dispose();
      }
    }

    private void WorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
      // A cancelled or failed worker skips the comparison, so no dialog appears.
      if (!e.Cancelled && null == e.Error)
        CompareVersions((string)e.Result);
    }
    #endregion

    #region Static members
		/// <summary>
		/// Set by each constructor call. It stays null until a package instance has been
		/// constructed.
		/// </summary>
		internal static VDProjToWiXPackage CurrentInstance = null;
    private static volatile object Mutex = new object();

		/// <summary>
    /// Gets the project GUID number as hex
    /// </summary>
    /// <param name="filePath">The path to the project file</param>
    /// <param name="webProject">Returns 'true' if the project is a web project</param>
    /// <returns>Hex GUID value e.g. f6411530-5c26-49d8-aa7c-bb0ee7f5d69c</returns>
    internal static string GetProjectGuid(string filePath, out bool webProject) {
      // The MSBuild ProjectGuid element is tried first, and a WebProjectProperties element then
      // marks a web project. Otherwise the ProjectGUID attribute of a VisualStudioProject element
      // is used. Any load failure, or an empty ProjectGuid element whose FirstChild is null,
      // yields an empty string with webProject false.
      webProject = false;

      try {
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.XmlResolver = null;
        xmlDocument.Load(filePath);

        XmlNodeList projectGUIDNodes = xmlDocument.GetElementsByTagName("ProjectGuid");
          
        if (projectGUIDNodes.Count > 0) {
          webProject = xmlDocument.GetElementsByTagName("WebProjectProperties").Count > 0;
          return GetGuidInSafeFormat(projectGUIDNodes[0].FirstChild.Value);
        } else {
          projectGUIDNodes = xmlDocument.GetElementsByTagName("VisualStudioProject");
          if (null != projectGUIDNodes && projectGUIDNodes.Count > 0) {
            XmlAttribute attr = projectGUIDNodes[0].Attributes["ProjectGUID"];
            if (null != attr)
              return GetGuidInSafeFormat(attr.Value);
          }
        }
      } catch (Exception) { }

      return string.Empty;
    }

    /// <summary>
    /// Converts the standard GUID format to a 'safe' one for using by VS
    /// </summary>
    /// <param name="guid">The GUID value in { } format</param>
    /// <returns>GUID value in safe format</returns>
    internal static string GetGuidInSafeFormat(string guid) {
      // Only one leading and one trailing brace are stripped, and only when both are present.
      // {F6411530-5C26-...} becomes F6411530-5C26-..., and letter case is kept. A null input
      // throws.
      if (guid.StartsWith("{") && guid.EndsWith("}")) {
        guid = guid.Substring(1);
        guid = guid.Substring(0, guid.Length - 1);
      }

      return guid;
    }

    /// <summary>
    /// Returns an error message (if exists)
    /// </summary>
    internal static string ExceptionToMore(Exception objException) {
      return ExceptionToMore(string.Empty, objException);
    }

    /// <summary>
    /// Returns an error message with the source and the error details
    /// </summary>
    internal static string ExceptionToMore(string source, Exception objException) {
      StringBuilder message = new StringBuilder();

      // The header is "VDProj to WiX Converter error: " followed by the source and a space (when a
      // source is given), then the exception message.
      string errorStr = "VDProj to WiX Converter error: " + (string.IsNullOrEmpty(source) ? string.Empty : source + " ") + objException.Message;
      message.Append(errorStr + Environment.NewLine);

      string errorTextStr = ExceptionManager.GetErrorText(objException);
      if (!string.IsNullOrEmpty(errorTextStr)) {
        string tmpStr = string.Empty;
        // When ExceptionManager adds details, they are set apart from the header by a dash line of
        // the same length as the header.
        for (int i = 0; i < errorStr.Length; i++) {
          tmpStr += "-";
        }

        message.Append(tmpStr + Environment.NewLine);
        message.Append(errorTextStr);
      }
      return message.ToString();
    }

    #endregion
    
    #region IWin32Window implementation
    public IntPtr Handle {
      get {
        // The Visual Studio main window serves as the owner for this package's message boxes.
        // Without an automation object the handle is zero, and boxes open unowned.
        if ( null != application)
          return application.MainWindow.HWnd;
        return IntPtr.Zero;
      }
    }
    #endregion

    #region IOleCommandTarget implementation

    /// <summary>
    /// Property for getting the VS version as string
    /// </summary>
    public string VSVersion {
      get {
        if (null != application)
          return Path.GetFileName(application.RegistryRoot.Replace("Exp", string.Empty).Replace('\\', Path.DirectorySeparatorChar));
        else
          return string.Empty;
      }
    }

    /// <summary>
    /// Result of the GetService function called from the GetServiceObject method
    /// </summary>
    /// <param name="serviceType"></param>
    /// <returns></returns>
    public object GetServiceObject(Type serviceType) {
      // Makes the protected Package.GetService available to other classes.
      return GetService(serviceType);
    }

    internal bool IsVSIXPackage {
      get {
        return vsixPackage;
      }
    }

    /// <summary>
    /// Returns the folder the package assembly is located in
    /// </summary>
    internal string GetLocation() {
      // Going through Uri.LocalPath gives a plain file-system path for the assembly before its
      // folder is taken.
      Uri location = new Uri(GetType().Assembly.Location);
      return Path.GetDirectoryName(location.LocalPath);
    }

    /// <summary>
    /// Returns the major version of Visual Studio
    /// </summary>
    public int GetVSVersion() {
      if (null != application) {
        int version;
        // "14.0" splits to "14", which parses as 14. Without an automation object, or when the
        // first part does not parse, the result is 0.
        string[] versionParts = VSVersion.Split('.');
        if (versionParts.Length != 0 && int.TryParse(versionParts[0], out version))
          return version;
      }
      return 0;
    }

    /// <summary>
    /// Returns the installation folders of the specified Visual Studio version
    /// </summary>
    internal static List<string> GetVSInstallDir(int vsVersion) {
      // Setup instances are fetched one at a time, and the loop ends as soon as Next returns a
      // count other than 1. An instance's major version must equal vsVersion. A version
      // "15.9.28307.108" matches 15. Any exception returns the folders collected so far, which is
      // an empty list if the setup API is unavailable.
      List<string> installDirs = new List<string>();
      try {
        IEnumSetupInstances enumInstances = new SetupConfiguration().EnumInstances();
        enumInstances.Reset();
        int majorVersion;
        ISetupInstance[] instances = new ISetupInstance[1];
        int fetched = 1;
        while (fetched == 1) {
          enumInstances.Next(1, instances, out fetched);
          if (instances.Length != 0 && instances[0] != null) {
            string installationPath = instances[0].GetInstallationPath();
            string[] versionParts = instances[0].GetInstallationVersion().Split('.');
            if (versionParts.Length != 0 && int.TryParse(versionParts[0], out majorVersion) && vsVersion == majorVersion) {
              // A trailing separator is trimmed, so callers get C:\VS\Community rather than
              // C:\VS\Community\.
              if (installationPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                installDirs.Add(installationPath.TrimEnd(Path.DirectorySeparatorChar));
              else
                installDirs.Add(installationPath);
            }
            // Each COM instance is released straight after use, and the array slot is cleared for
            // the next Next call.
            Marshal.ReleaseComObject(instances[0]);
            instances[0] = null;
          }
        }
      } catch (Exception) {
      }
      return installDirs;
    }

    /// <summary>
    /// Returns the instance IDs of the installed Visual Studio instances
    /// </summary>
    internal static List<string> GetVSInstanceID(int vsVersion) {
      List<string> instanceIds = new List<string>();
      // Versions below 15 get an empty list. From 15 on, every instance's ID is returned, whatever
      // its own version.
      if (vsVersion >= 15) {
        try {
          IEnumSetupInstances enumInstances = new SetupConfiguration().EnumInstances();
          enumInstances.Reset();
          ISetupInstance[] instances = new ISetupInstance[1];
          int fetched = 1;
          while (fetched == 1) {
            enumInstances.Next(1, instances, out fetched);
            if (instances.Length != 0 && instances[0] != null) {
              instanceIds.Add(instances[0].GetInstanceId());
              Marshal.ReleaseComObject(instances[0]);
              instances[0] = null;
            }
          }
        } catch (Exception) {
        }
      }
      return instanceIds;
    }

    internal static bool CheckInstalledVSVersion2(int version, out List<string> installDirs) {
      installDirs = null;
      // installDirs stays null unless at least one matching install folder is found. In that case
      // the method returns true.
      if (version >= 15) {
        try {
          List<string> dirs = GetVSInstallDir(version);
          if (dirs.Count > 0) {
            installDirs = dirs;
            return true;
          }
        } catch {
        }
      }
      return false;
    }

    /// <summary>
    /// Returns the private registry files of the installed Visual Studio instances
    /// </summary>
    internal static bool GetVSRegistryFile(int version, out List<string> files, out List<string> instances) {
      files = null;
      instances = null;
      if (version >= 15) {
        try {
          string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
          // The IDs come from every setup instance. For version 15 and instance abcd1234, the file
          // checked is %LOCALAPPDATA%\Microsoft\VisualStudio\15.0_abcd1234\privateregistry.bin.
          List<string> instanceIds = GetVSInstanceID(15);
          if (instanceIds.Count > 0) {
            files = new List<string>();
            instances = new List<string>();
            string registryFile;
            foreach (string instanceId in instanceIds) {
              registryFile = Path.Combine(localAppData, string.Format("Microsoft\\VisualStudio\\{0}.0_{1}\\privateregistry.bin", version.ToString(), instanceId));
              if (File.Exists(registryFile)) {
                files.Add(registryFile);
                instances.Add(instanceId);
              }
            }
            // True whenever any instance ID exists, even if no registry file matched. In that case
            // both lists come back empty, not null.
            return true;
          }
        } catch {
        }
      }
      return false;
    }

    public static void SaveItem(string fileName, string text, Encoding encoding) {
      FileStream stream = null;
      StreamWriter writer = null;
      try {
        // FileMode.Create truncates an existing file. The writer is closed before the stream so
        // its buffered text is flushed first.
        stream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        writer = new StreamWriter(stream, encoding);
        writer.Write(text);
      } finally {
        if (writer != null)
          writer.Close();
        if (stream != null)
          stream.Close();
      }
    }

    internal static string GetProductInstallationBinDirectory() {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework\\AssemblyFolders\\VDProj to WiX Converter", false)) {
        if (key != null)
          return (string)key.GetValue(string.Empty, string.Empty);
      }
      return string.Empty;
    }

    /// <summary>
    ///   Parent package behavior for the 'QueryStatus' method
    /// </summary>
    /// <param name="guidCmdGroup">Unique identifier of the command group; the GUID for the Visual Studio 97 command group is CGID_MSVSStd97</param>
    /// <param name="cCmds">The number of commands in the prgCmds array</param>
    /// <param name="prgCmds">A caller-allocated array of OLECMD structures that indicate the commands for which the container should retrieve status information.</param>
    /// <param name="pCmdText">A pointer to the OLECMDTEXT structure in which to return name and/or status information of a single command. Can be NULL to indicate that the caller does not require this information.</param>
    /// <returns>S_OK if the method succeeds. 
    /// OLECMDERR_E_NOTSUPPORTED is returned if the pguidCmdGroup parameter is not NULL and does not specify a recognized command group. See the Return Values section below for a list of additional error codes that you can return from QueryStatus.</returns>
    public int QueryStatus(ref Guid guidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText) {
      // Only the first OLECMD entry is examined, whatever cCmds says. A null array is rejected,
      // and groups other than the package's command set and the Visual Studio 97 set are reported
      // as not supported.
      const int VS_COMMAND_NOT_SUPPORTED = -2147221248;

      if (null == prgCmds)
        return VSConstants.E_INVALIDARG;

      if (guidCmdGroup != GuidList.guidVDProjToWiXPackageCmdSet && guidCmdGroup != VSConstants.GUID_VSStandardCommandSet97)
        return VS_COMMAND_NOT_SUPPORTED;

      // The command starts out supported but invisible. It becomes visible when exactly one active
      // project is supported, and enabled as well unless the trial has expired.
      OLECMDF nReturn = (OLECMDF)(OLECMDF.OLECMDF_INVISIBLE | OLECMDF.OLECMDF_SUPPORTED);

      uint cmdId = prgCmds[0].cmdID;

      if (cmdId == PkgCmdIDList.cmdidConvertToWiXProject) {
        Array projects = null;

        prevVisibilityState = false;

        // http://www.mztools.com/refs_anet_2005/a77ms.aspx
        // http://bytes.com/groups/net-vc/422186-vsmacroops-executecommand-vs2005-mac-problem
        // http://msdn.microsoft.com/en-us/library/system.array.length.aspx
        try {
          // Reading the active projects can throw, for example when no solution is open. The
          // command then stays invisible.
          projects = application.ActiveSolutionProjects as Array;
        } catch {
        }
        if (projects != null && projects.Length == 1) {
            Project project = (Project)projects.GetValue(0);
            if (IsSupportedProject(null, project)) {
                nReturn = OLECMDF.OLECMDF_SUPPORTED;
                if (!this.trialPeriodExpired) {
                  nReturn |= OLECMDF.OLECMDF_ENABLED;
                  prevVisibilityState = true;
                }
            }
        }
      } else
          return VS_COMMAND_NOT_SUPPORTED;

      prgCmds[0].cmdf = (uint)nReturn;
      return VSConstants.S_OK;
    }

    /// <summary>
    ///   Parent package behavior for the 'Exec' method
    /// </summary>
    /// <param name="pguidCmdGroup">Unique identifier of the command group; the GUID for the Visual Studio 97 command group is CGID_MSVSStd97</param>
    /// <param name="nCmdID">The command to be executed. This command must belong to the group specified with pguidCmdGroup. </param>
    /// <param name="nCmdexecopt">Values taken from the OLECMDEXECOPT enumeration that describe how the object should execute the command.</param>
    /// <param name="pvaIn">A pointer to a VARIANTARG structure containing input arguments. Can be NULL.</param>
    /// <param name="pvaOut">A pointer to a VARIANTARG structure in which to place command output. Can be NULL </param>
    /// <returns>S_OK if the command was successfully executed. 
    /// OLECMDERR_E_NOTSUPPORTED is returned if the pguidCmdGroup parameter is not NULL and does not specify a recognized command group. 
    /// OLECMDERR_E_UNKNOWNGROUP is returned if pguidCmdGroup is not NULL and does not specify a recognized command group. See the Return Values section below for a list of additional error codes that you can return from Exec. </returns>
    public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut) {
      // An unknown group and an unknown command ID in a known group both return the unknown-group
      // code. When the trial has expired, the convert command returns S_OK without doing anything.
      const int VS_UNKNOWN_GROUP = -2147221244;

      int nResult = VS_UNKNOWN_GROUP;
      if (pguidCmdGroup == GuidList.guidVDProjToWiXPackageCmdSet || pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97) {
        if (nCmdID == PkgCmdIDList.cmdidConvertToWiXProject) {
          if (!this.trialPeriodExpired)
            this.ProcessButtonClick(nCmdID);
          nResult = VSConstants.S_OK;
        }
      }

      return nResult;
    }

    /// <summary>
    /// Runs during COM registration. Only when the VS14 DWORD under the product's HKLM key equals 1
    /// are all of the type's registration attributes written under the Visual Studio 14.0 hive with
    /// code-base registration. CreateSubKey opens the key, creating it if missing, so this needs
    /// write access to HKLM.
    /// </summary>
    [ComRegisterFunction()]
    public static void PackageRegister(Type t) {
      #region Register for Visual Studio 2015
      bool includeVS14 = false;
      using (RegistryKey settingsKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ObroVik\\InstalledProducts\\VDProj to WiX Converter\\")) {
        if (null != settingsKey) {
          includeVS14 = (int)settingsKey.GetValue("VS14", 0) == 1;
        }
      }

      if (includeVS14) {
        List<RegistrationAttribute> vs14Attributes = new List<RegistrationAttribute>();
        foreach (object attr in t.GetCustomAttributes(false))
          if (attr is RegistrationAttribute)
            vs14Attributes.Add(attr as RegistrationAttribute);

        if (vs14Attributes.Count > 0) {
          using (RegPkgContext context = new RegPkgContext(t, new RegHive("Software\\Microsoft\\VisualStudio\\14.0"), RegistrationMethod.CodeBase)) {
            foreach (RegistrationAttribute attr in vs14Attributes)
              attr.Register(context);
          }
        }
      }
      #endregion
    }

    /// <summary>
    /// Mirrors PackageRegister. It removes the same attributes from the 14.0 hive under the same
    /// VS14 flag, so a package registered with the flag is unregistered only while the flag is
    /// still 1.
    /// </summary>
    [ComUnregisterFunction()]
    public static void PackageUnregister(Type t) {
      #region Unregister for Visual Studio 2015
      bool includeVS14 = false;
      using (RegistryKey settingsKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ObroVik\\InstalledProducts\\VDProj to WiX Converter\\")) {
        if (null != settingsKey) {
          includeVS14 = (int)settingsKey.GetValue("VS14", 0) == 1;
        }
      }

      if (includeVS14) {
        List<RegistrationAttribute> vs14Attributes = new List<RegistrationAttribute>();
        foreach (object attr in t.GetCustomAttributes(false))
          if (attr is RegistrationAttribute)
            vs14Attributes.Add(attr as RegistrationAttribute);

        if (vs14Attributes.Count > 0) {
          using (RegPkgContext context = new RegPkgContext(t, new RegHive("Software\\Microsoft\\VisualStudio\\14.0"), RegistrationMethod.CodeBase)) {
            foreach (RegistrationAttribute attr in vs14Attributes)
              attr.Unregister(context);
          }
        }
      }
      #endregion
    }
    #endregion

    /// <summary>
    /// Holds a static flag so the trial notice in ProcessButtonClick is shown only once per
    /// process.
    /// </summary>
    internal class TrialPopup {
      public static bool IsTrialPopupShown;
    }
  }
}
