using System;

namespace SampleApp
{
    internal static class Program
    {
        // Run by the setup's custom action with "/install"; otherwise a plain console program.
        private static int Main(string[] args)
        {
            Console.WriteLine(args.Length > 0 ? "SampleApp " + string.Join(" ", args) : "Hello from SampleApp.");
            return 0;
        }
    }
}
