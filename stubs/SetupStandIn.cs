// Stand-in for the real setup, which can't be had here. It prints each argument that it was started
// with on a line of its own and ends with the exit code that STANDIN_SETUP_EXIT_CODE names (0 when
// unset), so that a run shows what the preinstaller passes on and returns.
using System;
using System.Globalization;

static class SetupStandIn
{
    static int Main(string[] args)
    {
        foreach (string argument in args) Console.WriteLine(argument);
        string exitCode = Environment.GetEnvironmentVariable("STANDIN_SETUP_EXIT_CODE");
        return String.IsNullOrEmpty(exitCode) ? 0 : Int32.Parse(exitCode, CultureInfo.InvariantCulture);
    }
}
