/*
 * Checks one conversion rule per test. Convert copies a sample solution, rewrites the .vdproj
 * where the rule reads, selects the setup project and runs the command. The test then reads the
 * written Product.wxs, Module.wxs, RegisterForCOM.xml or .wixproj with LINQ to XML. Each theory
 * runs for the 2012 and 2015 editions, and most end by compiling the written source with the
 * restored candle under mono. Written and Load find output files anywhere under the solution
 * folder and fail with the host's report when one is missing.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using VisualStudioStandIn;
using Xunit;

namespace VDProjToWiX.Tests
{
    /// <summary>The rules the conversion rests on: each test converts a copy of the data, changed where the rule reads.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The WiX source namespace; element names must carry it or lookups find nothing.
        /// </summary>
        private static readonly XNamespace W = "http://schemas.microsoft.com/wix/2006/wi";
        /// <summary>
        /// The IIS extension namespace, which the web-setup elements use.
        /// </summary>
        private static readonly XNamespace Iis = "http://schemas.microsoft.com/wix/IIsExtension";
        /// <summary>
        /// The MSBuild namespace that the .wixproj elements are in.
        /// </summary>
        private static readonly XNamespace B = "http://schemas.microsoft.com/developer/msbuild/2003";

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Reader_nests_folders_reads_typed_values_and_makes_ids_of_guid_keys(string edition)
        {
            // A folder key whose 32 hex digits make the expected Directory id easy to trace.
            const string Docs = "_0123456789ABCDEF0123456789ABCDEF";
            // Each pair replaces only its first match. The Folder edit moves the first file into
            // the new Docs folder, while the Vital, ReadOnly, Hidden and PackageAs edits change
            // the first file entry, expected to be readme.rtf. The TARGETDIR edit inserts Docs as
            // a child folder, DeleteAtUninstall turns on, and the first TARGETDIR registry value
            // becomes the number 42 with another value type.
            using (StandInHost host = Convert(edition, "sample", "SampleSetup",
                "\"Folder\" = \"8:_BAF7359B25B941589D28B1265EB9522E\"", "\"Folder\" = \"8:" + Docs + "\"",
                "\"Vital\" = \"11:TRUE\"", "\"Vital\" = \"11:FALSE\"",
                "\"ReadOnly\" = \"11:FALSE\"", "\"ReadOnly\" = \"11:TRUE\"",
                "\"Hidden\" = \"11:FALSE\"", "\"Hidden\" = \"11:TRUE\"",
                "\"PackageAs\" = \"3:1\"", "\"PackageAs\" = \"3:2\"",
                "\"8:TARGETDIR\" \"Folders\" {", "\"8:TARGETDIR\"\n\"Folders\"\n{\n\"{9EF0B969-E518-4E46-987F-47570745A589}:" + Docs +
                    "\"\n{\n\"Name\" = \"8:Docs\"\n\"Property\" = \"8:" + Docs + "\"\n\"Folders\"\n{\n}\n}",
                "\"DeleteAtUninstall\" = \"11:FALSE\"", "\"DeleteAtUninstall\" = \"11:TRUE\"",
                "\"ValueTypes\" = \"3:1\" \"Value\" = \"8:[TARGETDIR]\"", "\"ValueTypes\" = \"3:3\"\n\"Value\" = \"3:42\""))
            {
                XDocument wxs = Load(host, "Product.wxs");
                XElement docs = wxs.Descendants(W + "Directory").SingleOrDefault(d => A(d, "Name") == "Docs");
                Assert.True(docs != null && A(docs.Parent, "Id") == "TARGETDIR", "The nested folder is no Directory in TARGETDIR.\n" + wxs);
                // Ids come from the key's 32 hex digits read as a GUID in byte order, with the
                // first three groups reversed byte by byte and dashes written as underscores. So
                // 01234567 89AB CDEF 0123 456789ABCDEF gives
                // _67452301_AB89_EFCD_0123_456789ABCDEF.
                Assert.Equal("_67452301_AB89_EFCD_0123_456789ABCDEF", A(docs, "Id"));
                XElement file = docs.Descendants(W + "File").Single();
                // The file's id follows the same rule; it equals the converted form of the key
                // _2A3C83590B4A4BECBA3968BF419CFB5D that the next test's FileType command names.
                Assert.Equal("_59833C2A_4A0B_EC4B_BA39_68BF419CFB5D", A(file, "Id"));
                // PackageAs 3:2 is expected to show as Compressed no, next to the flipped Vital,
                // ReadOnly and Hidden values.
                Assert.Equal("readme.rtf|no|yes|yes|no", string.Join("|", new[] { "Name", "Vital", "ReadOnly", "Hidden", "Compressed" }.Select(n => A(file, n))));
                // DeleteAtUninstall TRUE must become ForceDeleteOnUninstall yes on the Software
                // key.
                Assert.Equal("yes", A(wxs.Descendants(W + "RegistryKey").Single(k => A(k, "Key") == "Software"), "ForceDeleteOnUninstall"));
                XElement value = wxs.Descendants(W + "RegistryValue").Single(v => A(v, "Name") == "InstallDir");
                // The value 3:42 with ValueTypes 3:3 must come out as Type integer and Value 42.
                Assert.Equal("integer:42", A(value, "Type") + ":" + A(value, "Value"));
                Compiles(host, "Product.wxs");
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void File_search_limits_and_the_file_types_of_a_com_file_are_written(string edition)
        {
            // Adds a file search for tool.exe in ProgramFilesFolder with Depth 0, MinVersion 1.2.0
            // and result property TOOLFOUND. It changes the first Register value from 3:1 to 3:2
            // and adds a file type Sample.Document for extension sdoc, whose command names a file
            // key.
            using (StandInHost host = Convert(edition, "sample", "SampleSetup",
                "\"Locator\" { }", "\"Locator\"\n{\n\"{39E1837C-0DB9-45A2-89C8-438377A77565}:_0123456789ABCDEF0123456789ABCDEF\"\n{\n" +
                    "\"Name\" = \"8:Tool\"\n\"Folder\" = \"8:[ProgramFilesFolder]\"\n\"FileName\" = \"8:tool.exe\"\n\"Depth\" = \"3:0\"\n" +
                    "\"MinVersion\" = \"8:1.2.0\"\n\"Property\" = \"8:TOOLFOUND\"\n}\n}",
                "\"Register\" = \"3:1\"", "\"Register\" = \"3:2\"",
                "\"FileType\" { }", "\"FileType\"\n{\n\"{5EB83D71-FA18-4901-BE56-DE22E13CC478}:_FEDCBA9876543210FEDCBA9876543210\"\n{\n" +
                    "\"Name\" = \"8:Sample.Document\"\n\"Extensions\" = \"8:sdoc\"\n\"Command\"\n{\n\"Command\" = \"8:_2A3C83590B4A4BECBA3968BF419CFB5D\"\n}\n}\n}"))
            {
                XElement search = Load(host, "Product.wxs").Descendants(W + "FileSearch").SingleOrDefault();
                Assert.True(search != null, host.Report());
                Assert.Equal("tool.exe|1.2.0", A(search, "Name") + "|" + A(search, "MinVersion"));
                // The file type is written to RegisterForCOM.xml, not Product.wxs, as a ProgId
                // with an Extension element.
                XElement progId = Load(host, "RegisterForCOM.xml").Descendants(W + "ProgId").SingleOrDefault();
                Assert.True(progId != null, host.Report());
                Assert.Equal("sdoc", A(progId.Element(W + "Extension"), "Id"));
                Compiles(host, "Product.wxs");
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Convert_refuses_without_wix_an_old_wix_wix_xsd_or_the_wix_package(string edition)
        {
            // The current WIX value, restored in finally together with the WiX project type
            // registration.
            string wix = Environment.GetEnvironmentVariable("WIX");
            string temp = Path.Combine(Path.GetTempPath(), "vdproj2wix-" + Guid.NewGuid().ToString("N"));
            string old = Directory.CreateDirectory(Path.Combine(temp, "old")).FullName;
            string noXsd = Directory.CreateDirectory(Path.Combine(temp, "bin")).FullName;
            File.Copy(Path.Combine(WixToolset.Directory, "candle.exe"), Path.Combine(noXsd, "candle.exe"));
            var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(old, "candle.exe") };
            CompilerResults built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[assembly: System.Reflection.AssemblyFileVersion(\"3.5.0.0\")] class Candle { static void Main() { } }");
            Assert.False(built.Errors.HasErrors, string.Join("\n", built.Errors.Cast<CompilerError>()));
            StandInHost host = null;
            try
            {
                // WIX is unset while the host is built with wixInstalled false but the project
                // type registered, so only the missing variable can cause the first refusal.
                Environment.SetEnvironmentVariable("WIX", null);
                host = new StandInHost(edition, Path.Combine(Repo.CopyOf("sample"), "Sample.sln"), Repo.Package(edition), wixInstalled: false);
                WixProjectType.Register(host.VsVersion);
                host.LoadPackage();
                host.Select("SampleSetup");
                Refused(host, "Windows Installer Xml (WiX) is not installed.");
                // Each step fixes one cause and exposes the next: a candle that is too old, then
                // no wix.xsd, then the real toolset with the project type unregistered, which
                // again reads as WiX not installed.
                Environment.SetEnvironmentVariable("WIX", old);
                Refused(host, "version 3.6 and higher is supported");
                Environment.SetEnvironmentVariable("WIX", noXsd);
                Refused(host, "Cannot find 'wix.xsd'");
                Environment.SetEnvironmentVariable("WIX", WixToolset.Directory);
                WixProjectType.Unregister(host.VsVersion);
                Refused(host, "Windows Installer Xml (WiX) is not installed.");
            }
            finally
            {
                Environment.SetEnvironmentVariable("WIX", wix);
                // If the host was never built, the version comes from the edition instead: 2012
                // maps to 11.0 and 2015 to 14.0.
                WixProjectType.Register(host?.VsVersion ?? (edition == "2012" ? "11.0" : "14.0"));
                host?.Dispose();
            }
        }

        private static void Refused(StandInHost host, string message)
        {
            // Only dialogs shown after this Exec count, so a message left from an earlier step
            // cannot satisfy the check.
            int shown = host.Dialogs.Count;
            host.Exec();
            Assert.True(host.Dialogs.Skip(shown).Any(d => d.Text.Contains(message)), "No dialog \"" + message + "\".\n" + host.Report());
            // A refusal must leave no _wix project in the solution and no .wixproj file anywhere
            // under the solution folder.
            Assert.DoesNotContain(host.Solution.AllProjects, p => p.Name.EndsWith("_wix"));
            Assert.Empty(Directory.GetFiles(Dir(host), "*.wixproj", SearchOption.AllDirectories));
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Nothing_is_converted_unless_one_setup_project_is_selected(string edition)
        {
            using (StandInHost host = Repo.Open(edition))
            {
                // Three selections are tried in turn: the application only, nothing, and both
                // projects together.
                foreach (string[] selection in new[] { new[] { "SampleApp" }, new string[0], new[] { "SampleSetup", "SampleApp" } })
                {
                    host.Select(selection);
                    host.Exec();
                }
                Assert.DoesNotContain(host.Solution.AllProjects, p => p.Name.EndsWith("_wix"));
                // The pattern *.wx* covers .wxs and the other .wx extensions; with no dialog
                // either, every attempt did nothing and said nothing.
                Assert.Empty(Directory.GetFiles(Dir(host), "*.wx*", SearchOption.AllDirectories));
                Assert.True(host.Dialogs.Count == 0, host.Report());
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Merge_module_becomes_a_Module_that_candle_compiles(string edition)
        {
            // Uses the tests/data/MergeModule folder, whose solution is MergeModule.sln, with no
            // edits.
            using (StandInHost host = Convert(edition, Path.Combine("tests", "data", "MergeModule"), "MergeModule"))
            {
                XElement module = Load(host, "Module.wxs").Root.Element(W + "Module");
                Assert.True(module != null, host.Report());
                // A merge module is written as a Module element with no Product beside it.
                Assert.Null(module.Document.Root.Element(W + "Product"));
                Assert.Equal("MergeModule", A(module, "Id"));
                // The Package id is expected as the module's GUID, without braces or dashes.
                Assert.Equal("7364A1206B0A44508ED71421D0403E5D", A(module.Element(W + "Package"), "Id"));
                Assert.Contains(module.Descendants(W + "File"), f => A(f, "Name") == "module.txt");
                Assert.Equal("_RetargetableFolder", A(module.Element(W + "Configuration"), "ContextData"));
                // The .wixproj must declare Module as its OutputType.
                Assert.Equal("Module", (string)Load(host, "MergeModule_wix.wixproj").Descendants(B + "OutputType").Single());
                Compiles(host, "Module.wxs");
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Web_setup_writes_the_iis_parts_that_candle_compiles_with_the_iis_extension(string edition)
        {
            // InstallAllUsers is turned off, yet the web setup is still expected to install per
            // machine.
            using (StandInHost host = Convert(edition, Path.Combine("tests", "data", "WebSetup"), "WebSetup",
                "\"InstallAllUsers\" = \"11:TRUE\"", "\"InstallAllUsers\" = \"11:FALSE\""))
            {
                XDocument wxs = Load(host, "Product.wxs");
                // The iis prefix must be declared on the root so the extension elements are
                // written under it.
                Assert.Equal(Iis.NamespaceName, (string)wxs.Root.Attribute(XNamespace.Xmlns + "iis"));
                Assert.Equal("perMachine", A(wxs.Descendants(W + "Package").Single(), "InstallScope"));
                Assert.Equal("WebSetup", A(wxs.Descendants(W + "Property").Single(p => A(p, "Id") == "TARGETVDIR"), "Value"));
                Assert.NotNull(wxs.Descendants(Iis + "WebSite").Single(s => A(s, "Id") == "TARGETSITE").Element(Iis + "WebAddress"));
                XElement vdir = wxs.Descendants(Iis + "WebVirtualDir").Single();
                Assert.Equal("[TARGETVDIR]|TARGETSITE", A(vdir, "Alias") + "|" + A(vdir, "WebSite"));
                Assert.Equal("default.htm", A(vdir.Element(Iis + "WebDirProperties"), "DefaultDocuments"));
                Assert.NotNull(vdir.Element(Iis + "WebApplication"));
                Assert.Contains(Load(host, "WebSetup_wix.wixproj").Descendants(B + "WixExtension"), e => A(e, "Include") == "WixIIsExtension");
                // candle needs the IIS extension to compile these elements.
                Compiles(host, "Product.wxs", "-ext WixIIsExtension");
            }
        }

        [Theory]
        [InlineData("2012", "TRUE", "ProgramFilesFolder", "perMachine"), InlineData("2015", "TRUE", "ProgramFilesFolder", "perMachine")]
        [InlineData("2012", "FALSE", "LocalAppDataFolder", "perUser"), InlineData("2015", "FALSE", "LocalAppDataFolder", "perUser")]
        [InlineData("2012", "FALSE", "ProgramFilesFolder", null), InlineData("2015", "FALSE", "ProgramFilesFolder", null)]
        public void InstallAllUsers_sets_the_install_scope_and_elevation(string edition, string allUsers, string folder, string scope)
        {
            // Three cases. All users with Program Files gives perMachine; per user with
            // LocalAppData gives perUser; per user but still Program Files gives no InstallScope
            // at all (null). The second edit replaces the first folder reference.
            using (StandInHost host = Convert(edition, "sample", "SampleSetup",
                "\"InstallAllUsers\" = \"11:FALSE\"", "\"InstallAllUsers\" = \"11:" + allUsers + "\"",
                "\"8:[ProgramFilesFolder]", "\"8:[" + folder + "]"))
            {
                XDocument wxs = Load(host, "Product.wxs");
                bool perMachine = scope == "perMachine";
                Assert.Equal(scope, A(wxs.Descendants(W + "Package").Single(), "InstallScope"));
                XElement allUsersAction = wxs.Descendants(W + "CustomAction").SingleOrDefault(c => A(c, "Id") == "VSDCA_FolderForm_AllUsers");
                // Per machine, the VSDCA_FolderForm_AllUsers action sets FolderForm_AllUsers to
                // ALL and is scheduled in the install UI sequence. Otherwise the action is absent,
                // so the joined text is null.
                Assert.Equal(perMachine ? "FolderForm_AllUsers=ALL" : null, allUsersAction == null ? null : A(allUsersAction, "Property") + "=" + A(allUsersAction, "Value"));
                Assert.Equal(perMachine, wxs.Descendants(W + "InstallUISequence").Elements(W + "Custom").Any(c => A(c, "Action") == "VSDCA_FolderForm_AllUsers"));
                var tasks = Load(host, "SampleSetup_wix.wixproj").Descendants(B + "GenerateBootstrapper").ToList();
                // Both bootstrapper tasks must ask for elevation exactly when the install is per
                // machine.
                Assert.True(tasks.Count == 2 && tasks.All(t => A(t, "ApplicationRequiresElevation") == (perMachine ? "True" : "False")), string.Join("\n", tasks));
                Compiles(host, "Product.wxs");
            }
        }

        [Theory]
        [InlineData("2012", false, true), InlineData("2015", false, true)]
        [InlineData("2012", true, false), InlineData("2015", true, false)]
        [InlineData("2012", false, false), InlineData("2015", false, false)]
        public void Upgrade_follows_RemovePreviousVersions_and_DetectNewerInstalledVersion(string edition, bool remove, bool detect)
        {
            // The cases are remove without detect, detect without remove, and neither.
            using (StandInHost host = Convert(edition, "sample", "SampleSetup",
                "\"RemovePreviousVersions\" = \"11:TRUE\"", "\"RemovePreviousVersions\" = \"11:" + (remove ? "TRUE" : "FALSE") + "\"",
                "\"DetectNewerInstalledVersion\" = \"11:TRUE\"", "\"DetectNewerInstalledVersion\" = \"11:" + (detect ? "TRUE" : "FALSE") + "\""))
            {
                XDocument wxs = Load(host, "Product.wxs");
                XElement product = wxs.Root.Element(W + "Product");
                // Either flag makes the product id *, so WiX makes a new product code on each
                // build; with neither flag the fixed GUID is kept.
                Assert.Equal(remove || detect ? "*" : "{8EFB56AB-7E25-4317-A283-1C0F71337089}", A(product, "Id"));
                XElement upgrade = product.Element(W + "Upgrade");
                Assert.Equal(remove || detect, upgrade != null);
                // RemovePreviousVersions must add the OLDPRODUCTFOUND upgrade version up to 1.0.0
                // and RemoveExistingProducts. DetectNewerInstalledVersion must add the detect-only
                // NEWPRODUCTFOUND and the PreventDowngrading action.
                Assert.Equal(remove, wxs.Descendants(W + "UpgradeVersion").Any(u => A(u, "Property") == "OLDPRODUCTFOUND" && A(u, "Maximum") == "1.0.0"));
                Assert.Equal(remove, product.Element(W + "InstallExecuteSequence").Elements(W + "RemoveExistingProducts").Any());
                Assert.Equal(detect, wxs.Descendants(W + "UpgradeVersion").Any(u => A(u, "Property") == "NEWPRODUCTFOUND" && A(u, "OnlyDetect") == "yes"));
                Assert.Equal(detect, product.Elements(W + "CustomAction").Any(c => A(c, "Id") == "PreventDowngrading"));
                Compiles(host, "Product.wxs");
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Configurations_and_platform_make_the_wixproj_property_groups_and_bootstrappers(string edition)
        {
            // Renames the Release configuration to Staging and changes the first OutputFilename to
            // Custom.msi. It also disables the first Enabled entry and sets TargetPlatform to 3:1,
            // which must yield x64.
            using (StandInHost host = Convert(edition, "sample", "SampleSetup",
                "\"DisplayName\" = \"8:Release\"", "\"DisplayName\" = \"8:Staging\"",
                "\"OutputFilename\" = \"8:Debug\\\\SampleSetup.msi\"", "\"OutputFilename\" = \"8:Debug\\\\Custom.msi\"",
                "\"Enabled\" = \"11:TRUE\"", "\"Enabled\" = \"11:FALSE\"",
                "\"TargetPlatform\" = \"3:0\"", "\"TargetPlatform\" = \"3:1\""))
            {
                XDocument wixproj = Load(host, "SampleSetup_wix.wixproj");
                string[] conditions = wixproj.Root.Elements(B + "PropertyGroup").Select(g => A(g, "Condition")).Where(c => c != null).ToArray();
                // Each configuration gets a PropertyGroup conditioned on Configuration|Platform;
                // the conditions are trimmed before comparing.
                Assert.Equal(new[] { "'$(Configuration)|$(Platform)' == 'Debug|x64'", "'$(Configuration)|$(Platform)' == 'Staging|x64'" }, conditions.Select(c => c.Trim()));
                // The defaults are the first configuration, Debug, and the platform x64.
                Assert.Equal("Debug", (string)wixproj.Descendants(B + "Configuration").Single());
                Assert.Equal("x64", (string)wixproj.Descendants(B + "Platform").Single());
                Assert.EndsWith("Custom", (string)wixproj.Descendants(B + "OutputName").Single());
                // Only Staging keeps a GenerateBootstrapper task, so the Enabled edit is expected
                // to have turned off Debug's.
                Assert.Equal(new[] { "'$(Configuration)|$(Platform)' == 'Staging|x64'" }, wixproj.Descendants(B + "GenerateBootstrapper").Select(t => A(t, "Condition").Trim()));
                XDocument wxs = Load(host, "Product.wxs");
                Assert.Equal("x64", A(wxs.Descendants(W + "Package").Single(), "Platform"));
                // The 64-bit platform must also select the 64-bit custom action DLL.
                Assert.EndsWith("adxdpca64.dll", A(wxs.Descendants(W + "Binary").Single(b => A(b, "Id") == "ADXDPCADLL"), "SourceFile"));
            }
        }

        [Theory, InlineData("2012"), InlineData("2015")]
        public void Language_ids_set_the_product_language_and_bootstrapper_culture(string edition)
        {
            // Changes the product, UI and bootstrapper language ids from 1033 to 1031.
            using (StandInHost host = Convert(edition, "sample", "SampleSetup",
                "\"LanguageId\" = \"3:1033\"", "\"LanguageId\" = \"3:1031\"",
                "\"UILanguageId\" = \"3:1033\"", "\"UILanguageId\" = \"3:1031\"",
                "\"LangId\" = \"3:1033\"", "\"LangId\" = \"3:1031\""))
            {
                XDocument wxs = Load(host, "Product.wxs");
                XElement product = wxs.Root.Element(W + "Product");
                // 1031 must reach the Product language, the Package languages and every
                // UpgradeVersion.
                Assert.Equal("1031|1031", A(product, "Language") + "|" + A(product.Element(W + "Package"), "Languages"));
                Assert.All(wxs.Descendants(W + "UpgradeVersion"), u => Assert.Equal("1031", A(u, "Language")));
                // Other parts must stay: the launch condition message still names v4.0, and the
                // WelcomeForm dialog is still written.
                Assert.Contains("v4.0", A(product.Element(W + "Condition"), "Message"));
                Assert.Contains(wxs.Descendants(W + "Dialog"), d => A(d, "Id") == "WelcomeForm");
                var tasks = Load(host, "SampleSetup_wix.wixproj").Descendants(B + "GenerateBootstrapper").ToList();
                // LCID 1031 must become the culture de-DE on both bootstrapper tasks.
                Assert.True(tasks.Count == 2 && tasks.All(t => A(t, "Culture") == "de-DE"), string.Join("\n", tasks));
                Compiles(host, "Product.wxs");
            }
        }

        /// <summary>Opens a copy of the folder's solution, edits the copied .vdproj (each pair: the first match of a text,
        /// whose spaces stand for any white space, and what replaces it), selects the project and runs the command.</summary>
        private static StandInHost Convert(string edition, string folder, string project, params string[] edits)
        {
            // The sample folder holds Sample.sln; every other folder holds a solution named after
            // the project.
            StandInHost host = Repo.Open(edition, folder, folder == "sample" ? "Sample.sln" : project + ".sln");
            string vdproj = Directory.GetFiles(Dir(host), project + ".vdproj", SearchOption.AllDirectories).Single();
            string text = File.ReadAllText(vdproj);
            for (int i = 0; i < edits.Length; i += 2)
            {
                // Regex.Escape turns each space into an escaped space, which becomes \s* so it
                // matches any run of white space or none. That way "Locator" { } also matches
                // braces on separate lines.
                var pattern = new Regex(Regex.Escape(edits[i]).Replace("\\ ", "\\s*"));
                // A search text that no longer matches fails here, rather than silently leaving
                // the data unchanged.
                Assert.True(pattern.IsMatch(text), "The .vdproj has no " + edits[i]);
                // Only the first match is replaced; $ is doubled because Regex.Replace reads it as
                // a substitution marker.
                text = pattern.Replace(text, edits[i + 1].Replace("$", "$$"), 1);
            }
            File.WriteAllText(vdproj, text);
            host.Select(project);
            // The host is returned still open; the caller's using block disposes it.
            host.Exec();
            return host;
        }

        /// <summary>
        /// Output files are searched for from the folder of the solution the host opened.
        /// </summary>
        private static string Dir(StandInHost host) => Path.GetDirectoryName(host.Solution.FullName);

        private static string Written(StandInHost host, string name)
        {
            // Takes the first file of that name anywhere below the solution folder, failing with
            // the host's report if there is none.
            string file = Directory.GetFiles(Dir(host), name, SearchOption.AllDirectories).FirstOrDefault();
            Assert.True(file != null, name + " was not written.\n" + host.Report());
            return file;
        }

        private static XDocument Load(StandInHost host, string name) => XDocument.Load(Written(host, name));

        /// <summary>
        /// The ?. makes a missing element give null, just as a missing attribute does.
        /// </summary>
        private static string A(XElement e, string name) => (string)e?.Attribute(name);

        private static void Compiles(StandInHost host, string wxs, string options = "")
        {
            string file = Written(host, wxs);
            // Runs the restored candle.exe through mono from the file's folder, passing the bare
            // file name and any extra options such as -ext.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(WixToolset.Directory, "candle.exe") + "\" -nologo " + options + " \"" + Path.GetFileName(file) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(file),
            };
            using (Process candle = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall candle; a non-zero exit fails with that output.
                string output = candle.StandardOutput.ReadToEnd();
                candle.WaitForExit();
                Assert.True(candle.ExitCode == 0, output);
            }
        }
    }
}
