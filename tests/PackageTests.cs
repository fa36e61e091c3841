using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.Win32;
using VisualStudioStandIn;
using Xunit;

namespace VDProjToWiX.Tests
{
    /// <summary>One test for each thing the package does, in both editions, through the Visual Studio stand-in.</summary>
    public class PackageTests
    {
        [Theory, InlineData("2012"), InlineData("2015")]
        public void Load_joins_the_host(string edition)
        {
            using (StandInHost host = Repo.Open(edition))
            {
                // The command must exist as soon as the package is loaded, before anything is
                // selected, and exactly one solution event sink is expected.
                Assert.NotNull(host.Menu.QueryCommand());
                Assert.Single(host.VsSolution.Sinks);
                host.Select("SampleSetup");
                // Starting a build is enough to disable the command, even with the one setup
                // project selected.
                host.BeginBuild();
                Assert.False(host.Menu.QueryCommand().Enabled);
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Command_is_offered_for_one_setup_project_only(string edition)
        {
            using (StandInHost host = Repo.Open(edition))
            {
                host.Select("SampleSetup");
                // Both the OLE status flags from QueryStatus and the MenuCommand's Visible and
                // Enabled are checked for each selection. With the setup project alone selected
                // and no build running, the flags are supported and enabled.
                Assert.Equal((uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED), host.QueryStatus());
                MenuCommandStatus(host, visible: true, enabled: true);
                host.BeginBuild();
                // During a build the command stays visible but is disabled; after EndBuild only
                // the selection decides again.
                MenuCommandStatus(host, visible: true, enabled: false);
                host.EndBuild();
                host.Select("SampleApp");
                // A non-setup project leaves the command supported but invisible, not unsupported.
                Assert.Equal((uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE), host.QueryStatus());
                MenuCommandStatus(host, visible: false, enabled: false);
                // Two projects hide the command even when one of them is the setup project: it is
                // offered for exactly one selected project.
                host.Select("SampleSetup", "SampleApp");
                MenuCommandStatus(host, visible: false, enabled: false);
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Setup_project_of_the_unmodeled_kind_is_offered_and_converted(string edition)
        {
            // Works on the copy Repo.CopyOf returns, so the edited .sln does not touch the sample
            // data other tests use.
            string sln = Path.Combine(Repo.CopyOf("sample"), "Sample.sln");
            // Every occurrence of the first GUID in the .sln is replaced with the second, so
            // SampleSetup is listed under the other GUID; the package must still offer and convert
            // it.
            File.WriteAllText(sln, File.ReadAllText(sln).Replace("{54435603-DBB4-11D2-8724-00A0C9A8B90C}", "{67294A52-A4F0-11D2-AA88-00C04F688DDE}"));
            // The host is built directly on the edited solution, and the package is loaded
            // explicitly with LoadPackage before selecting.
            using (var host = new StandInHost(edition, sln, Repo.Package(edition)))
            {
                host.LoadPackage();
                host.Select("SampleSetup");
                MenuCommandStatus(host, visible: true, enabled: true);
                host.Exec();
                Assert.True(host.Solution.AllProjects.Any(p => p.Name == "SampleSetup_wix"), host.Report());
            }
        }

        /// <summary>
        /// Asserts the menu command's Visible and Enabled together, for whatever selection and
        /// build state the host has at that moment.
        /// </summary>
        private static void MenuCommandStatus(StandInHost host, bool visible, bool enabled)
        {
            var command = host.Menu.QueryCommand();
            Assert.Equal(visible, command.Visible);
            Assert.Equal(enabled, command.Enabled);
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Convert_writes_a_wix_project_that_candle_compiles(string edition)
        {
            using (StandInHost host = Repo.Open(edition))
            {
                host.Select("SampleSetup");
                // Running the command twice must still leave a single SampleSetup_wix project, so
                // a repeated conversion adds no duplicate.
                host.Exec();
                host.Exec();
                Assert.Single(host.Solution.AllProjects, p => p.Name == "SampleSetup_wix");
                // The converter writes into the setup project's folder, SampleSetup, beside the
                // solution file.
                string dir = Path.Combine(Path.GetDirectoryName(host.Solution.FullName), "SampleSetup");
                Assert.True(File.Exists(Path.Combine(dir, "SampleSetup_wix.wixproj")), host.Report());
                string wxs = Path.Combine(dir, "Product.wxs");
                XDocument doc = XDocument.Load(wxs);
                XNamespace wix = "http://schemas.microsoft.com/wix/2006/wi";
                // Product is looked up in the WiX namespace; the same name without that namespace
                // would not match.
                XElement product = doc.Root.Element(wix + "Product");
                Assert.Equal("SampleSetup", (string)product.Attribute("Name"));
                Assert.Equal("Sample Company", (string)product.Attribute("Manufacturer"));
                Assert.Contains(doc.Descendants(wix + "File"), f => ((string)f.Attribute("Source")).EndsWith("readme.rtf"));
                Assert.Contains(doc.Descendants(wix + "Shortcut"), s => (string)s.Attribute("Name") == "SampleApp");
                Assert.Contains(doc.Descendants(wix + "RegistryValue"), r => (string)r.Attribute("Name") == "InstallDir");
                // CustomAction elements without ExeCommand give null, hence the fallback to an
                // empty string before Contains.
                Assert.Contains(doc.Descendants(wix + "CustomAction"), c => ((string)c.Attribute("ExeCommand") ?? "").Contains("/install"));
                Assert.Contains(doc.Descendants(wix + "Dialog"), d => (string)d.Attribute("Id") == "WelcomeForm");
                // Repo.Candle compiles the written source with candle; a non-zero exit code fails
                // with candle's output as the message.
                var candle = Repo.Candle(wxs);
                Assert.True(candle.ExitCode == 0, candle.Output);
                Assert.Contains(host.Dialogs, d => d.Text.Contains("has been converted"));
            }
        }
    
        [Theory, InlineData("2012"), InlineData("2015")]
        public void Renamed_or_removed_projects_are_updated_in_the_wix_project(string edition)
        {
            using (StandInHost host = Repo.Open(edition))
            {
                host.Select("SampleSetup");
                host.Exec();
                string wixproj = Path.Combine(Path.GetDirectoryName(host.Solution.FullName), "SampleSetup", "SampleSetup_wix.wixproj");
                // Before any change, the WiX project holds one ProjectReference, and it points to
                // SampleApp.csproj.
                Assert.EndsWith("SampleApp.csproj", ProjectReferences(wixproj).Single());
                // Renaming a project in the host must rewrite the reference's Include to the new
                // name, and removing it must drop the reference entirely.
                host.RenameProject("SampleApp", "RenamedApp");
                Assert.EndsWith("RenamedApp.csproj", ProjectReferences(wixproj).Single());
                host.RemoveProject("RenamedApp");
                Assert.Empty(ProjectReferences(wixproj));
            }
        }

        /// <summary>
        /// Matches on LocalName, so ProjectReference elements are found whatever XML namespace the
        /// .wixproj uses; an element without Include gives null.
        /// </summary>
        private static string[] ProjectReferences(string wixproj) =>
            XDocument.Load(wixproj).Descendants().Where(e => e.Name.LocalName == "ProjectReference")
                .Select(e => (string)e.Attribute("Include")).ToArray();

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Update_check_asks_once_and_remembers_dont_show(string edition)
        {
            // Counts the HTTP requests served; it is incremented on the server thread with
            // Interlocked and read after each host has closed.
            int requests = 0;
            var listener = new HttpListener();
            // The port differs per edition: 18000 + 2012 % 1000 gives 18012 and 18000 + 2015 %
            // 1000 gives 18015, since % binds tighter than +.
            string url = "http://127.0.0.1:" + (18000 + int.Parse(edition) % 1000) + "/version/";
            listener.Prefixes.Add(url);
            listener.Start();
            var server = new Thread(() =>
            {
                try
                {
                    // Serves requests until listener.Close in the finally block makes GetContext
                    // throw HttpListenerException, which the empty catch turns into the end of the
                    // thread.
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        Interlocked.Increment(ref requests);
                        byte[] body = System.Text.Encoding.ASCII.GetBytes("99.0.0.0");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException)
                {
                }
            });
            server.Start();
            // Points the package's update URL at the local listener and turns the check on; the
            // previous values returned here are written back in finally.
            object previousUrl = Repo.SetValue(Registry.CurrentUser, Repo.ProductSettingsRegKey, "UpdateUrl", url);
            object previousCheck = Repo.SetValue(Registry.CurrentUser, Repo.ProductSettingsRegKey, "CheckForUpdates", 1);
            try
            {
                using (StandInHost host = Repo.Open(edition))
                {
                    // The user ticks "Don't show this dialog" and answers "Remind me later".
                    host.DialogAnswerer.DialogShown += dialog =>
                    {
                        // The newest open form is taken as the dialog just shown. Every check box
                        // anywhere in it is ticked, and Remind me later becomes its AcceptButton,
                        // the button Enter presses.
                        Form form = Application.OpenForms.Cast<Form>().Last();
                        foreach (Control control in All(form))
                        {
                            if (control is CheckBox check)
                            {
                                check.Checked = true;
                            }
                            if (control is Button button && button.Text == "Remind me later")
                            {
                                form.AcceptButton = button;
                            }
                        }
                    };
                    // The dialog may appear only later, so messages are pumped for up to 20
                    // seconds until the newer-version dialog is seen.
                    Assert.True(host.PumpUntil(() => host.Dialogs.Any(d => d.Text.Contains("A newer version")), TimeSpan.FromSeconds(20)), host.Report());
                }
                // The first host must have made exactly one request.
                Assert.Equal(1, requests);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Repo.ProductSettingsRegKey))
                {
                    // Ticking the box is expected to have stored CheckForUpdates as 0 for the
                    // current user.
                    Assert.Equal(0, key.GetValue("CheckForUpdates"));
                }
                using (StandInHost host = Repo.Open(edition))
                {
                    // A second host pumps for four seconds; with the check now off, no dialog may
                    // appear and the request count must stay at 1.
                    host.Pump(TimeSpan.FromSeconds(4));
                    Assert.Empty(host.Dialogs);
                }
                Assert.Equal(1, requests);
            }
            finally
            {
                // Closing the listener ends the server thread before the registry values are
                // restored.
                listener.Close();
                Repo.SetValue(Registry.CurrentUser, Repo.ProductSettingsRegKey, "UpdateUrl", previousUrl);
                Repo.SetValue(Registry.CurrentUser, Repo.ProductSettingsRegKey, "CheckForUpdates", previousCheck);
            }
        }

        /// <summary>
        /// Yields each control followed by all its descendants, depth first, so check boxes and
        /// buttons inside panels are reached too.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Trial_notice_once_then_expiry_disables_the_command(string edition)
        {
            using (StandInHost host = Repo.Open(edition))
            {
                // Reads the package's static flag through Repo.Static; '+' is how reflection names
                // the nested type TrialPopup. The trial notice is expected only when that flag was
                // not already set.
                bool noticeShownBefore = (bool)Repo.Static(host, "VDProjToWiXPackage+TrialPopup", "IsTrialPopupShown");
                host.Select("SampleSetup");
                host.Exec();
                Assert.Equal(!noticeShownBefore, host.Dialogs.Any(d => d.Text.Contains("7-day trial")));
                Assert.Contains(host.Solution.AllProjects, p => p.Name == "SampleSetup_wix");
            }
            // FirstUse is set to eight days ago in round-trip ISO 8601 form, one day past the
            // 7-day trial the notice names.
            string eightDaysAgo = DateTime.UtcNow.AddDays(-8).ToString("o", CultureInfo.InvariantCulture);
            object firstUse = Repo.SetValue(Registry.CurrentUser, Repo.ProductTrialRegKey, "FirstUse", eightDaysAgo);
            try
            {
                using (StandInHost host = Repo.Open(edition))
                {
                    host.Select("SampleSetup");
                    // Once the trial has expired, the command stays supported but is neither
                    // enabled nor hidden. Executing it anyway converts nothing.
                    Assert.Equal((uint)OLECMDF.OLECMDF_SUPPORTED, host.QueryStatus());
                    Assert.False(host.Menu.QueryCommand().Enabled);
                    host.Exec();
                    Assert.DoesNotContain(host.Solution.AllProjects, p => p.Name == "SampleSetup_wix");
                    // The expiry message comes later, so messages are pumped for up to 15 seconds.
                    Assert.True(host.PumpUntil(() => host.Dialogs.Any(d => d.Text.Contains("trial period has expired")), TimeSpan.FromSeconds(15)), host.Report());
                }
            }
            finally
            {
                Repo.SetValue(Registry.CurrentUser, Repo.ProductTrialRegKey, "FirstUse", firstUse);
            }
        }

        [Theory, InlineData("2012", "VS11", "11.0", "a942260d-76bc-4952-2012-e3893d15c982"), InlineData("2015", "VS14", "14.0", "a942260d-76bc-4952-2015-e3893d15c982")]
        public void Register_and_unregister_write_and_remove_the_hive_entries(string edition, string flag, string vsVersion, string guid)
        {
            // Loads the built package assembly and resolves the package type by name; the true
            // argument makes a missing type throw.
            Type package = Assembly.LoadFrom(Repo.Package(edition))
                .GetType(StandInHost.PackageTypeName, true);
            string hive = @"Software\Microsoft\VisualStudio\" + vsVersion + @"\";
            // Sets the edition's flag (VS11 or VS14) to 1 under the product's install key; its
            // previous value is restored in finally.
            object previous = Repo.SetValue(Registry.LocalMachine, Repo.ProductInstRegKey, flag, 1);
            try
            {
                package.GetMethod("PackageRegister").Invoke(null, new object[] { package });
                // Registration must create the package key under the version's hive, with Class
                // naming the package type. It must also add an AutoLoadPackages entry for the
                // package GUID and the InstalledProducts key.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(hive + @"Packages\{" + guid + "}"))
                {
                    Assert.NotNull(key);
                    Assert.Equal(package.FullName, key.GetValue("Class"));
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(hive + @"AutoLoadPackages\{F1536EF8-92EC-443C-9ED7-FDADF150DA82}"))
                {
                    Assert.NotNull(key.GetValue("{" + guid + "}"));
                }
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(hive + @"InstalledProducts\VDProj to WiX Converter"));
                package.GetMethod("PackageUnregister").Invoke(null, new object[] { package });
                // Unregistering must remove the package key and the InstalledProducts key again.
                Assert.Null(Registry.LocalMachine.OpenSubKey(hive + @"Packages\{" + guid + "}"));
                Assert.Null(Registry.LocalMachine.OpenSubKey(hive + @"InstalledProducts\VDProj to WiX Converter"));
            }
            finally
            {
                Repo.SetValue(Registry.LocalMachine, Repo.ProductInstRegKey, flag, previous);
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Log_settings_send_the_conversion_messages_to_the_log_file(string edition)
        {
            // The test never creates this folder, whose name carries a 32-digit GUID. The read
            // below therefore passes only if the conversion wrote the log there, folder included.
            string log = Path.Combine(Path.GetTempPath(), "vdproj2wix-log-" + Guid.NewGuid().ToString("N"), "convert.log");
            // Turns on logging to a file at that location; each previous value is restored in
            // finally.
            object enable = Repo.SetValue(Registry.LocalMachine, Repo.ProductInstRegKey, "EnableLog", 1);
            object toFile = Repo.SetValue(Registry.LocalMachine, Repo.ProductInstRegKey, "WriteLogToFile", 1);
            object location = Repo.SetValue(Registry.LocalMachine, Repo.ProductInstRegKey, "LogFileLocation", log);
            try
            {
                using (StandInHost host = Repo.Open(edition))
                {
                    host.Select("SampleSetup");
                    host.Exec();
                    string text = File.ReadAllText(log);
                    Assert.Contains("Start converting...", text);
                    Assert.Contains("Parsing UI...", text);
                    Assert.Contains("Finish converting.", text);
                    // The same conversion messages must also reach the host's output text.
                    Assert.Contains("Parsing UI...", host.OutputText);
                }
            }
            finally
            {
                Repo.SetValue(Registry.LocalMachine, Repo.ProductInstRegKey, "EnableLog", enable);
                Repo.SetValue(Registry.LocalMachine, Repo.ProductInstRegKey, "WriteLogToFile", toFile);
                Repo.SetValue(Registry.LocalMachine, Repo.ProductInstRegKey, "LogFileLocation", location);
            }
        }
    }
}
