// Stand-in for the RageMate installer, not the real one: records that it was started, with its path
// and arguments, as a line in RAGE_SETUP_LOG (default /tmp/ragemate-setup.log).
using System;
using System.IO;

static class Setup
{
    static void Main(string[] args)
    {
        string log = Environment.GetEnvironmentVariable("RAGE_SETUP_LOG") ?? "/tmp/ragemate-setup.log";
        File.AppendAllText(log, "started " + Environment.GetCommandLineArgs()[0] + " " + string.Join(" ", args) + "\n");
    }
}
