using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests share the download server's port and the display's windows, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test a job of shared/JOBS.md. Each runs the stand-in build of the preinstaller (stubs/build) with
/// mono, as a user would, from a folder of its own with TMPDIR inside it; downloads come from an
/// HttpListener on the address that the stand-in package names.
/// </summary>
public sealed class ProgramPreinstallerTests : IDisposable
{
    // xdotool matches window names in the C locale, so the pattern keeps to ASCII.
    const string TitlePattern = "^Inwentarz .* Selsalin Desktop$";
    const string Arguments = "/SELSALINPROGRAM=1\n/SELSALINPROGRAMNAME=Inwentarz Żywy\n";
    static readonly string StandInBuild = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "bin");
    static readonly byte[] Setup = File.ReadAllBytes(Path.Combine(StandInBuild, "setup", "SelsalinDesktop.exe"));

    readonly string folder = Directory.CreateTempSubdirectory("preinstaller-test-").FullName;
    readonly string temp;
    readonly ManualResetEventSlim finished = new ManualResetEventSlim();
    HttpListener listener;

    public ProgramPreinstallerTests()
    {
        foreach (string file in Directory.GetFiles(Path.Combine(StandInBuild, "preinstaller")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        temp = Directory.CreateDirectory(Path.Combine(folder, "temp")).FullName;
    }

    public void Dispose()
    {
        finished.Set();
        if (listener != null) listener.Close();
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("--all-users", "/ALLUSERS\n")]
    [InlineData("--current-user", "/CURRENTUSER\n")]
    public void InstallsFromTheSetupBesideWithTheScopeArgument(string argument, string scope)
    {
        PutSetupBeside(Setup);
        Process process = Start(argument.Length == 0 ? new string[0] : new[] { argument });
        Assert.Equal(7, WaitForExit(process));
        Assert.Equal(Arguments + scope, process.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void InstallsByDownloadAndDeletesTheDownloadFolder()
    {
        Serve("whole");
        Process process = Start();
        Assert.Equal(7, WaitForExit(process));
        Assert.Equal(Arguments, process.StandardOutput.ReadToEnd());
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public void EscapeInTheDownloadDialogCancelsTheDownload()
    {
        Serve("half");
        Process process = Start();
        PressUntilExit(process, "Escape");
        // Under Linux the exit status keeps only the low 8 bits of 1223.
        Assert.Equal(1223 & 0xFF, WaitForExit(process));
        Assert.Equal("", process.StandardOutput.ReadToEnd());
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Theory]
    [InlineData("beside", 0)]
    [InlineData("missing", 1)]
    [InlineData("changed", 1)]
    [InlineData("longer", 1)]
    public void VerifiesTheSetupBesideWithoutDownloading(string setup, int exitCode)
    {
        if (setup != "missing") PutSetupBeside(Changed(setup));
        Assert.Equal(exitCode, WaitForExit(Start("--verify")));
    }

    [Theory]
    [InlineData("whole", 0)]
    [InlineData("redirect", 1)]
    [InlineData("wrong length", 1)]
    [InlineData("longer", 1)]
    [InlineData("shorter", 1)]
    public void VerifiesOnline(string answer, int exitCode)
    {
        Serve(answer);
        Assert.Equal(exitCode, WaitForExit(Start("--verify-online")));
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--verify", "--verify")]
    public void RefusesOtherArguments(params string[] arguments)
    {
        PutSetupBeside(Setup);
        Process process = Start(arguments);
        Assert.Equal(2, WaitForExit(process));
        Assert.Equal("", process.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void ShowsTheErrorInAMessageBox()
    {
        PutSetupBeside(Changed("changed"));
        Process process = Start();
        PressUntilExit(process, "Return");
        Assert.Equal(1, WaitForExit(process));
        Assert.Equal("", process.StandardOutput.ReadToEnd());
    }

    /// <summary>
    /// The stand-in setup as it is ("beside"), with one byte changed at the same size, or one byte longer.
    /// </summary>
    static byte[] Changed(string setup)
    {
        byte[] bytes = setup == "longer" ? Setup.Concat(new byte[1]).ToArray() : (byte[])Setup.Clone();
        if (setup == "changed") bytes[bytes.Length / 2] ^= 1;
        return bytes;
    }

    void PutSetupBeside(byte[] bytes)
    {
        File.WriteAllBytes(Path.Combine(folder, "SelsalinDesktop.exe"), bytes);
    }

    Process Start(params string[] arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(folder, "ProgramPreinstaller.exe"));
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["TMPDIR"] = temp;
        // Mono writes the program name's Polish letters as "?" outside a UTF-8 locale.
        start.Environment["LC_ALL"] = "C.UTF-8";
        start.Environment["STANDIN_SETUP_EXIT_CODE"] = "7";
        return Process.Start(start);
    }

    static int WaitForExit(Process process)
    {
        if (!process.WaitForExit(60000)) process.Kill();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Waits for the preinstaller's window, then sends it the key until the process ends.
    /// </summary>
    static void PressUntilExit(Process process, string key)
    {
        string window = "";
        for (int tries = 0; window.Length == 0 && tries < 120 && !process.HasExited; tries++)
        {
            window = Xdotool("search", "--name", TitlePattern).Split('\n')[0];
            if (window.Length == 0) Thread.Sleep(250);
        }
        Assert.NotEqual("", window);
        for (int tries = 0; tries < 40 && !process.WaitForExit(250); tries++) Xdotool("key", "--window", window, key);
    }

    static string Xdotool(params string[] arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
    }

    /// <summary>
    /// Serves the stand-in setup on 127.0.0.1:8093: "whole", "redirect" (to where it is served whole),
    /// "wrong length" (a Content-Length one byte short, and that many bytes), "longer" or "shorter" by a
    /// byte with no length, or "half" of it, then nothing until the test ends.
    /// </summary>
    void Serve(string answer)
    {
        listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8093/");
        listener.Start();
        Task.Run(delegate
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    Answer(context.Request.Url.AbsolutePath == "/moved" ? "whole" : answer, context.Response);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
                catch (IOException) { }
            }
        });
    }

    void Answer(string answer, HttpListenerResponse response)
    {
        switch (answer)
        {
            case "redirect":
                response.Redirect("http://127.0.0.1:8093/moved");
                return;
            case "wrong length":
                response.ContentLength64 = Setup.Length - 1;
                response.OutputStream.Write(Setup, 0, Setup.Length - 1);
                return;
            case "longer":
            case "shorter":
                response.SendChunked = true;
                response.OutputStream.Write(Changed("longer"), 0, Setup.Length + (answer == "longer" ? 1 : -1));
                return;
            case "half":
                response.ContentLength64 = Setup.Length;
                response.OutputStream.Write(Setup, 0, Setup.Length / 2);
                response.OutputStream.Flush();
                finished.Wait();
                return;
            default:
                response.ContentLength64 = Setup.Length;
                response.OutputStream.Write(Setup, 0, Setup.Length);
                return;
        }
    }
}
