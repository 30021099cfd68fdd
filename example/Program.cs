// The start: loads the plugin in the stand-in host and either runs the QA harness (a marker file in
// the output's Assets folder) or plays the commands on the command line.
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string assets = Path.Combine(Path.GetDirectoryName(typeof(DordaLio.Plugin).Assembly.Location), "Assets");
            if (File.Exists(Path.Combine(assets, "RUN_ASUMA_QA")) || File.Exists(Path.Combine(assets, "RUN_ASUMA_PASS01A")))
                return Host.RunQA(3600f) ? 0 : 1;
            Host.Run(args);
            return 0;
        }
    }
}
