// Stands in for Visual Studio: the little of a project system that reads a project file (.csproj, .vbproj,
// .wixproj, old or SDK style) plainly, the way Visual Studio would show its properties and references.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VisualStudioStandIn
{
    /// <summary>A project file's properties and references for one configuration and platform.</summary>
    public sealed class ProjectFile
    {
        public string FullName { get; }
        public bool IsSdkStyle { get; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Reference items: Include, HintPath.</summary>
        public List<KeyValuePair<string, string>> References { get; } = new List<KeyValuePair<string, string>>();
        /// <summary>ProjectReference items: Include (as written), Name metadata.</summary>
        public List<KeyValuePair<string, string>> ProjectReferences { get; } = new List<KeyValuePair<string, string>>();

        public ProjectFile(string fullName, string configuration, string platform)
        {
            FullName = fullName;
            // Configuration and Platform are set here like global properties, but a PropertyGroup
            // in the file can overwrite them below. In MSBuild a project cannot change a global
            // property.
            Properties["Configuration"] = configuration;
            Properties["Platform"] = platform;
            Properties["MSBuildProjectName"] = Path.GetFileNameWithoutExtension(fullName);
            Properties["MSBuildProjectDirectory"] = Path.GetDirectoryName(fullName);
            if (!File.Exists(fullName))
            {
                return;
            }
            XDocument doc;
            try
            {
                doc = XDocument.Load(fullName);
            }
            catch (Exception)
            {
                return;
            }
            XElement root = doc.Root;
            if (root == null || root.Name.LocalName != "Project")
            {
                return;
            }
            IsSdkStyle = root.Attribute("Sdk") != null || root.Elements().Any(e => e.Name.LocalName == "Sdk");
            // Elements are read once, in file order, and Import and Choose are skipped. A
            // condition or an Include therefore sees only the properties set above it. MSBuild
            // instead follows imports and evaluates every property before any item.
            foreach (XElement group in root.Elements())
            {
                if (!IsTrue((string)group.Attribute("Condition")))
                {
                    continue;
                }
                if (group.Name.LocalName == "PropertyGroup")
                {
                    foreach (XElement prop in group.Elements())
                    {
                        if (IsTrue((string)prop.Attribute("Condition")))
                        {
                            Properties[prop.Name.LocalName] = Expand(prop.Value.Trim());
                        }
                    }
                }
                else if (group.Name.LocalName == "ItemGroup")
                {
                    foreach (XElement item in group.Elements())
                    {
                        if (!IsTrue((string)item.Attribute("Condition")))
                        {
                            continue;
                        }
                        string include = (string)item.Attribute("Include");
                        if (string.IsNullOrEmpty(include))
                        {
                            continue;
                        }
                        string Meta(string name) =>
                            item.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim()
                            ?? (string)item.Attribute(name);
                        if (item.Name.LocalName == "Reference")
                        {
                            References.Add(new KeyValuePair<string, string>(Expand(include), Meta("HintPath")));
                        }
                        else if (item.Name.LocalName == "ProjectReference")
                        {
                            ProjectReferences.Add(new KeyValuePair<string, string>(Expand(include), Meta("Name")));
                        }
                    }
                }
            }
        }

        public string Get(string name, string fallback = "")
        {
            return Properties.TryGetValue(name, out string value) && !string.IsNullOrEmpty(value) ? value : fallback;
        }

        /// <summary>The output folder as Visual Studio shows it (relative to the project folder, trailing separator).</summary>
        public string OutputPath
        {
            get
            {
                string path = Get("OutputPath");
                if (string.IsNullOrEmpty(path))
                {
                    // Without OutputPath, this stub uses bin plus the configuration, then the
                    // target framework. The .NET SDK would also add a platform other than AnyCPU
                    // and honour BaseOutputPath; this stub does neither.
                    path = Path.Combine("bin", Get("Configuration", "Debug")) + Path.DirectorySeparatorChar;
                    if (IsSdkStyle && !Get("AppendTargetFrameworkToOutputPath", "true").Equals("false", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(Get("TargetFramework")))
                    {
                        path = Path.Combine(path, Get("TargetFramework")) + Path.DirectorySeparatorChar;
                    }
                }
                path = NativePath(path);
                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    path += Path.DirectorySeparatorChar;
                }
                return path;
            }
        }

        public string AssemblyName =>
            Get("AssemblyName", Get("OutputName", Path.GetFileNameWithoutExtension(FullName)));

        public string OutputType => Get("OutputType", Path.GetExtension(FullName).Equals(".wixproj", StringComparison.OrdinalIgnoreCase) ? "Package" : "Library");

        public string OutputFileName
        {
            get
            {
                string ext;
                switch (OutputType.ToLowerInvariant())
                {
                    case "exe":
                    case "winexe":
                    case "appcontainerexe":
                    case "bundle":
                        ext = ".exe";
                        break;
                    case "package":
                        ext = ".msi";
                        break;
                    case "module":
                        ext = ".msm";
                        break;
                    default:
                        ext = Path.GetExtension(FullName).Equals(".wixproj", StringComparison.OrdinalIgnoreCase) ? ".wixlib" : ".dll";
                        break;
                }
                return AssemblyName + ext;
            }
        }

        public string ProjectGuid => Get("ProjectGuid");

        /// <summary>Turns the separators of a path as written in a project or solution into this machine's.</summary>
        public static string NativePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path ?? string.Empty;
            }
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        private string Expand(string text)
        {
            // Only $(Name) is expanded; property functions, item lists and metadata stay as
            // written. Environment variables are not seen as properties, unlike in MSBuild.
            return Regex.Replace(text ?? string.Empty, @"\$\(([A-Za-z_][A-Za-z0-9_.\-]*)\)",
                m => Properties.TryGetValue(m.Groups[1].Value, out string v) ? v : string.Empty);
        }

        /// <summary>Evaluates the plain MSBuild conditions project files carry ('a' == 'b', !=, and, or).</summary>
        private bool IsTrue(string condition)
        {
            if (string.IsNullOrWhiteSpace(condition))
            {
                return true;
            }
            string expanded = Expand(condition);
            foreach (string alternative in Regex.Split(expanded, @"\s+or\s+", RegexOptions.IgnoreCase))
            {
                bool all = true;
                foreach (string part in Regex.Split(alternative, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    all &= IsTrueSimple(part.Trim().Trim('(', ')').Trim());
                }
                if (all)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsTrueSimple(string part)
        {
            Match m = Regex.Match(part, @"^'(?<a>[^']*)'\s*(?<op>==|!=)\s*'(?<b>[^']*)'$");
            if (m.Success)
            {
                bool equal = string.Equals(m.Groups["a"].Value.Trim(), m.Groups["b"].Value.Trim(), StringComparison.OrdinalIgnoreCase);
                return m.Groups["op"].Value == "==" ? equal : !equal;
            }
            if (part.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (part.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Exists(...), HasTrailingSlash(...) and the like: taken as true, as a plain reading does.
            return !part.StartsWith("!");
        }
    }
}
