// Stands in for Visual Studio: reads and writes the .sln file of the open solution, keeping its lines as they are
// and changing only the entries of the projects that are added, removed or renamed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VisualStudioStandIn
{
    /// <summary>One Project(...) entry of a .sln file.</summary>
    public sealed class SolutionEntry
    {
        public string TypeGuid;     // "{FAE04EC0-...}" upper case with braces
        public string Name;
        public string RelativePath; // as written in the .sln
        public string ProjectGuid;  // "{...}" upper case with braces
        public string ParentGuid;   // the solution folder holding it (NestedProjects), or null
    }

    public sealed class SolutionFile
    {
        private static readonly Regex ProjectLine = new Regex(
            "^Project\\(\"(?<type>[^\"]*)\"\\)\\s*=\\s*\"(?<name>[^\"]*)\"\\s*,\\s*\"(?<path>[^\"]*)\"\\s*,\\s*\"(?<guid>[^\"]*)\"",
            RegexOptions.Compiled);

        private readonly List<string> lines;

        public string FullName { get; private set; }
        public List<SolutionEntry> Entries { get; } = new List<SolutionEntry>();
        /// <summary>"Debug|Any CPU" and the like, in the order of the file.</summary>
        public List<string> SolutionConfigurations { get; } = new List<string>();
        /// <summary>"{GUID}.Debug|Any CPU.ActiveCfg" -> "Debug|Any CPU".</summary>
        public Dictionary<string, string> ProjectConfigurations { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SolutionFile(string fullName)
        {
            FullName = Path.GetFullPath(fullName);
            lines = File.ReadAllLines(FullName).ToList();
            Parse();
        }

        public static string NormalizeGuid(string guid)
        {
            Guid g;
            return Guid.TryParse(guid, out g) ? g.ToString("B").ToUpperInvariant() : guid;
        }

        private void Parse()
        {
            string section = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                Match m = ProjectLine.Match(line);
                if (m.Success)
                {
                    Entries.Add(new SolutionEntry
                    {
                        TypeGuid = NormalizeGuid(m.Groups["type"].Value),
                        Name = m.Groups["name"].Value,
                        RelativePath = m.Groups["path"].Value,
                        ProjectGuid = NormalizeGuid(m.Groups["guid"].Value),
                    });
                    continue;
                }
                if (line.StartsWith("GlobalSection(", StringComparison.Ordinal))
                {
                    section = line.Substring("GlobalSection(".Length).Split(')')[0];
                    continue;
                }
                if (line.StartsWith("EndGlobalSection", StringComparison.Ordinal))
                {
                    section = null;
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section == null || eq < 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (section == "SolutionConfigurationPlatforms")
                {
                    SolutionConfigurations.Add(key);
                }
                else if (section == "ProjectConfigurationPlatforms")
                {
                    ProjectConfigurations[key] = value;
                }
                else if (section == "NestedProjects")
                {
                    SolutionEntry child = Find(key);
                    if (child != null)
                    {
                        child.ParentGuid = NormalizeGuid(value);
                    }
                }
            }
        }

        public SolutionEntry Find(string projectGuid)
        {
            string g = NormalizeGuid(projectGuid);
            return Entries.FirstOrDefault(e => e.ProjectGuid == g);
        }

        /// <summary>The active solution configuration, "Debug|Any CPU" when the file names none.</summary>
        public string ActiveSolutionConfiguration => SolutionConfigurations.FirstOrDefault() ?? "Debug|Any CPU";

        /// <summary>The project's configuration and platform mapped from the active solution configuration.</summary>
        public string ProjectConfiguration(string projectGuid)
        {
            string value;
            // The active configuration here is the first one the .sln lists. Visual Studio instead
            // uses the configuration the user last chose, which it keeps outside the .sln.
            if (ProjectConfigurations.TryGetValue(NormalizeGuid(projectGuid) + "." + ActiveSolutionConfiguration + ".ActiveCfg", out value))
            {
                return value;
            }
            return ActiveSolutionConfiguration;
        }

        private int FindProjectLine(string projectGuid)
        {
            string g = NormalizeGuid(projectGuid);
            for (int i = 0; i < lines.Count; i++)
            {
                Match m = ProjectLine.Match(lines[i].Trim());
                if (m.Success && NormalizeGuid(m.Groups["guid"].Value) == g)
                {
                    return i;
                }
            }
            return -1;
        }

        private static string FormatProjectLine(SolutionEntry e)
        {
            return string.Format("Project(\"{0}\") = \"{1}\", \"{2}\", \"{3}\"", e.TypeGuid, e.Name, e.RelativePath, e.ProjectGuid);
        }

        public void Add(SolutionEntry entry)
        {
            Entries.Add(entry);
            int at = lines.FindIndex(l => l.Trim() == "Global");
            if (at < 0)
            {
                at = lines.Count;
            }
            // Only the Project and EndProject lines are written here, and ProjectConfigurations is
            // not updated. Visual Studio also adds the new project's lines under
            // ProjectConfigurationPlatforms, but in this stub ProjectConfiguration gives the
            // solution configuration itself for an added project.
            lines.Insert(at, FormatProjectLine(entry));
            lines.Insert(at + 1, "EndProject");
        }

        public void Remove(SolutionEntry entry)
        {
            Entries.Remove(entry);
            int start = FindProjectLine(entry.ProjectGuid);
            if (start >= 0)
            {
                int end = start;
                while (end < lines.Count && lines[end].Trim() != "EndProject")
                {
                    end++;
                }
                lines.RemoveRange(start, Math.Min(end, lines.Count - 1) - start + 1);
            }
            // The project's configuration and nesting lines go with it.
            lines.RemoveAll(l => l.IndexOf(entry.ProjectGuid, StringComparison.OrdinalIgnoreCase) >= 0 && l.TrimStart().StartsWith("{"));
        }

        public void Update(SolutionEntry entry)
        {
            int at = FindProjectLine(entry.ProjectGuid);
            if (at >= 0)
            {
                lines[at] = FormatProjectLine(entry);
            }
        }

        public void Save()
        {
            SaveAs(FullName);
        }

        public void SaveAs(string fullName)
        {
            FullName = Path.GetFullPath(fullName);
            Directory.CreateDirectory(Path.GetDirectoryName(FullName));
            // Visual Studio writes solutions in UTF-8 with a byte order mark and CRLF line ends.
            File.WriteAllText(FullName, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(true));
        }
    }
}
