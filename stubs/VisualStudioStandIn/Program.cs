// Stands in for Visual Studio: the host program. It does the IDE's part and no more: opens the solution, loads the
// edition's package, sites it, selects the setup project, runs the "Convert to WiX" command (256) and prints the
// Output window, the Error List and the dialogs' texts.
using System;
using System.IO;
using System.Linq;

namespace VisualStudioStandIn
{
    public static class Program
    {
        private const string Usage = "usage: VisualStudioStandIn.exe <2012|2015> <solution.sln> <setup project name> [package assembly]";

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 4 || (args[0] != "2012" && args[0] != "2015"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string edition = args[0];
            string solutionPath = Path.GetFullPath(args[1]);
            string setupName = args[2];
            string assembly = args.Length > 3 ? Path.GetFullPath(args[3]) : null;
            if (!File.Exists(solutionPath))
            {
                Console.Error.WriteLine("No such solution: " + solutionPath);
                return 2;
            }
            using (var host = new StandInHost(edition, solutionPath, assembly))
            {
                ProjectStandIn setup = host.Solution.FindProject(setupName);
                if (setup == null)
                {
                    Console.Error.WriteLine("The solution has no project " + setupName + ".");
                    return 2;
                }
                int hr;
                try
                {
                    // Visual Studio loads packages on demand and lets the user pick the project.
                    // Here the host loads the package, selects the setup project and runs the
                    // command itself, always in this order.
                    host.LoadPackage();
                    host.Select(setup.Name);
                    hr = host.Exec();
                }
                catch (Exception ex)
                {
                    Console.Write(host.Report());
                    Console.WriteLine("== Result: the host could not run the package: " + ex + " ==");
                    return 1;
                }
                Console.Write(host.Report());

                string expected = Path.GetFileNameWithoutExtension(setup.FullName) + "_wix";
                ProjectStandIn produced = host.Solution.Added.FirstOrDefault(p =>
                    p.Name.Equals(expected, StringComparison.OrdinalIgnoreCase) && host.Solution.AllProjects.Contains(p) && File.Exists(p.FullName));
                if (hr != 0 || produced == null)
                {
                    Console.WriteLine("== Result: no " + expected + " project was added (Exec returned 0x" + hr.ToString("X8") + ") ==");
                    return 1;
                }
                Console.WriteLine("== Result: " + produced.UniqueName + " added to " + Path.GetFileName(host.Solution.FullName) + " ==");
                return 0;
            }
        }
    }
}
