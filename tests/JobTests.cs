using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.VisualStudio.OLE.Interop;
using VisualStudioStandIn;
using Xunit;

namespace VDProjToWiX.Tests
{
    /// <summary>One test a job of the package, each in both editions, through the Visual Studio stand-in.</summary>
    public class JobTests
    {
        [Theory, InlineData("2012"), InlineData("2015")]
        public void Load_joins_the_host(string edition)
        {
            using (StandInHost host = Repo.Open(edition))
            {
                Assert.NotNull(host.Menu.QueryCommand());
                Assert.Single(host.VsSolution.Sinks);
                host.Select("SampleSetup");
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
                Assert.Equal((uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED), host.QueryStatus());
                MenuCommandStatus(host, visible: true, enabled: true);
                host.BeginBuild();
                MenuCommandStatus(host, visible: true, enabled: false);
                host.EndBuild();
                host.Select("SampleApp");
                Assert.Equal((uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE), host.QueryStatus());
                MenuCommandStatus(host, visible: false, enabled: false);
                host.Select("SampleSetup", "SampleApp");
                MenuCommandStatus(host, visible: false, enabled: false);
            }
        }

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
                host.Exec();
                host.Exec();
                Assert.Single(host.Solution.AllProjects, p => p.Name == "SampleSetup_wix");
                string dir = Path.Combine(Path.GetDirectoryName(host.Solution.FullName), "SampleSetup");
                Assert.True(File.Exists(Path.Combine(dir, "SampleSetup_wix.wixproj")), host.Report());
                string wxs = Path.Combine(dir, "Product.wxs");
                XDocument doc = XDocument.Load(wxs);
                XNamespace wix = "http://schemas.microsoft.com/wix/2006/wi";
                XElement product = doc.Root.Element(wix + "Product");
                Assert.Equal("SampleSetup", (string)product.Attribute("Name"));
                Assert.Equal("Sample Company", (string)product.Attribute("Manufacturer"));
                Assert.Contains(doc.Descendants(wix + "File"), f => ((string)f.Attribute("Source")).EndsWith("readme.rtf"));
                Assert.Contains(doc.Descendants(wix + "Shortcut"), s => (string)s.Attribute("Name") == "SampleApp");
                Assert.Contains(doc.Descendants(wix + "RegistryValue"), r => (string)r.Attribute("Name") == "InstallDir");
                Assert.Contains(doc.Descendants(wix + "CustomAction"), c => ((string)c.Attribute("ExeCommand") ?? "").Contains("/install"));
                Assert.Contains(doc.Descendants(wix + "Dialog"), d => (string)d.Attribute("Id") == "WelcomeForm");
                var candle = Repo.Candle(wxs);
                Assert.True(candle.ExitCode == 0, candle.Output);
                Assert.Contains(host.Dialogs, d => d.Text.Contains("has been converted"));
            }
        }
    }
}
