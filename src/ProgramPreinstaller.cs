/*
 * Starts a setup executable only after its exact size and SHA-256 digest match ProgramPackage,
 * then waits for it and returns its exit code. Main accepts at most one switch: the verify
 * switches only check the file, and the scope switches add an install-scope argument. Normal runs
 * are limited to one per session by a named mutex. Run uses the setup file next to this executable
 * or downloads it into a new temporary folder that is always removed afterwards. An interactive
 * download runs DownloadSetup and then OpenVerifiedSetup on a worker task, while a UI timer polls
 * a byte count the two share.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;

static class ProgramPreinstaller
{
    [STAThread]
    static int Main(string[] args)
    {
        // "--verify-online" also sets verifyOnly, so it checks a fresh download without launching
        // anything.
        bool verifyOnline = args.Length == 1 && args[0] == "--verify-online";
        bool verifyOnly = verifyOnline || (args.Length == 1 && args[0] == "--verify");
        // For example, "--all-users" yields " /ALLUSERS", including the leading space, which is
        // appended after the other setup arguments.
        string installScope = args.Length == 1 && args[0] == "--all-users" ? " /ALLUSERS" : args.Length == 1 && args[0] == "--current-user" ? " /CURRENTUSER" : "";
        // Two or more arguments, or a single unknown one, return 2 without doing anything.
        if (args.Length != 0 && !verifyOnly && installScope.Length == 0) return 2;
        // Verification runs skip the mutex, so they can run while an install is in progress.
        if (verifyOnly) return Run(verifyOnly, verifyOnline, installScope);
        bool ownsMutex;
        // "Local\" limits the mutex to the current session, and the package id in the name keeps
        // different packages from blocking each other.
        using (Mutex mutex = new Mutex(true, @"Local\SelsalinDesktop.Preinstaller." + ProgramPackage.Id.ToString(CultureInfo.InvariantCulture), out ownsMutex))
        {
            // A second instance exits with 0 and shows nothing.
            if (!ownsMutex) return 0;
            try { return Run(verifyOnly, false, installScope); }
            finally { mutex.ReleaseMutex(); }
        }
    }

    static int Run(bool verifyOnly, bool verifyOnline, string installScope)
    {
        // Set only when a temporary folder is created, so the finally block deletes nothing else.
        string downloadFolder = null;
        try
        {
            string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProgramPackage.SetupFile);
            // Online verification always downloads, even when a local copy exists.
            bool download = verifyOnline || !File.Exists(setup);
            if (download)
            {
                // Offline verification never downloads, so a missing local file counts as a
                // failure.
                if ((!verifyOnline && verifyOnly) || ProgramPackage.DownloadUrl.Length == 0) throw new IOException("Umieść plik SelsalinDesktop.exe w tym samym folderze co preinstalator.");
                // A fresh GUID-named folder, together with CreateNew in ReceiveSetup, ensures the
                // download never lands on an existing file.
                downloadFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SelsalinSetup-" + Guid.NewGuid().ToString("N"))).FullName;
                setup = Path.Combine(downloadFolder, ProgramPackage.SetupFile);
            }
            // This download is silent; the file is then checked by OpenVerifiedSetup on the next
            // line.
            if (verifyOnline) DownloadSetup(setup, null);
            Process process;
            // The verified stream stays open until after Process.Start, and because it allows only
            // shared reads, the file cannot be rewritten between hashing and launch.
            using (FileStream setupStream = download && !verifyOnly ? DownloadSetupWithProgress(setup) : OpenVerifiedSetup(setup))
            {
                // Only the download dialog returns null, when the user cancels or closes it; that
                // case is reported as 1223.
                if (setupStream == null) return 1223;
                if (verifyOnly) return 0;
                ProcessStartInfo start = new ProcessStartInfo(
                    setup,
                    "/SELSALINPROGRAM=" + ProgramPackage.Id.ToString(CultureInfo.InvariantCulture) + " " + QuoteArgument("/SELSALINPROGRAMNAME=" + ProgramPackage.Title) + installScope)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(setup)
                };
                process = Process.Start(start);
            }
            using (process)
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            // Verify modes stay silent and report failure only through the exit code 1.
            if (!verifyOnly) MessageBox.Show(ex.Message, ProgramPackage.Title + " · Selsalin Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            // Deletion errors are ignored so that cleanup cannot replace the real result or
            // exception.
            if (downloadFolder != null)
                try { Directory.Delete(downloadFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Quotes a value for a Windows command line: backslashes before a quote or before the end are
    /// doubled, and each quote gets one extra backslash.
    /// </summary>
    static string QuoteArgument(string value)
    {
        return "\"" + Regex.Replace(value, @"(\\*)(""|$)", delegate(Match match)
        {
            // For example, a\"b has one backslash before the quote, giving 1*2+1 = 3 backslashes
            // plus the quote; a trailing x\ becomes x\\ before the closing quote is added.
            return new string('\\', match.Groups[1].Length * 2 + match.Groups[2].Length) + match.Groups[2].Value;
        }) + "\"";
    }

    /// <summary>
    /// The size is checked first, which cheaply rejects a wrong file before it is read in full.
    /// </summary>
    static FileStream OpenVerifiedSetup(string setup, CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        FileStream stream = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (stream.Length != ProgramPackage.SetupSize) throw VerificationFailed();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[128 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checking between 128 KB blocks lets the dialog's Cancel button stop hashing
                    // partway through.
                    cancellationToken.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                }
                cancellationToken.ThrowIfCancellationRequested();
                sha.TransformFinalBlock(buffer, 0, 0);
                // BitConverter produces dashed uppercase hex, so the dashes are removed and the
                // comparison ignores case.
                string hash = BitConverter.ToString(sha.Hash).Replace("-", "");
                if (!hash.Equals(ProgramPackage.SetupHash, StringComparison.OrdinalIgnoreCase)) throw VerificationFailed();
            }
            return stream;
        }
        catch
        {
            // On any failure, including cancellation, the stream is closed before the exception is
            // rethrown, so callers receive only verified streams.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Size and hash mismatches share this message.
    /// </summary>
    static IOException VerificationFailed()
    {
        return new IOException("Weryfikacja instalatora nie powiodła się. Użyj pliku z tego samego zestawu.");
    }

    static FileStream DownloadSetupWithProgress(string setup)
    {
        // These calls must come before any control is created, which is why they run first.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (Form dialog = new Form { Text = ProgramPackage.Title + " · Selsalin Desktop", ClientSize = new Size(460, 160), AutoScaleMode = AutoScaleMode.Font, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = true, MaximizeBox = false, MinimizeBox = false })
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
        using (CancellationTokenSource cancellation = new CancellationTokenSource())
        {
            Label stage = new Label { Text = "Pobieranie pełnej wersji programu…", AutoSize = true, Location = new Point(20, 20) };
            ProgressBar bar = new ProgressBar { Style = ProgressBarStyle.Marquee, AccessibleName = "Postęp pobierania instalatora", Location = new Point(20, 54), Size = new Size(420, 22) };
            Label details = new Label { Text = "Łączenie z serwerem pobierania…", AutoSize = true, Location = new Point(20, 92) };
            Button cancel = new Button { Text = "Anuluj", Location = new Point(340, 114), Size = new Size(100, 28) };
            dialog.Controls.AddRange(new Control[] { stage, bar, details, cancel });
            // Escape triggers the Cancel button; DialogResult None stops the button from closing
            // the dialog itself, so the dialog stays open until the task ends.
            dialog.CancelButton = cancel;
            cancel.DialogResult = DialogResult.None;
            // A repeated cancel request does nothing.
            Action cancelDownload = delegate
            {
                if (cancellation.IsCancellationRequested) return;
                cancel.Enabled = false;
                stage.Text = "Anulowanie pobierania…";
                cancellation.Cancel();
            };
            cancel.Click += delegate { cancelDownload(); };

            // Written by the worker and read by the timer through Interlocked, because 64-bit
            // reads are not atomic on 32-bit processes.
            long received = 0;
            Task<FileStream> transfer = null;
            // The task starts only once the dialog is visible, so the timer always has a shown
            // form to close.
            dialog.Shown += delegate
            {
                transfer = Task.Run<FileStream>(delegate
                {
                    DownloadSetup(setup, delegate(long bytes) { Interlocked.Exchange(ref received, bytes); }, cancellation.Token);
                    return OpenVerifiedSetup(setup, cancellation.Token);
                });
                timer.Start();
            };
            dialog.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing before Shown means no task exists, so the attempt is only marked as
                // cancelled and the method returns null.
                if (transfer == null) { cancelDownload(); return; }
                // A stopped timer means Tick itself is closing the dialog after the task has
                // finished.
                if (!timer.Enabled) return;
                // Any other close request becomes a cancel, and the dialog waits for the task to
                // stop.
                e.Cancel = true;
                cancelDownload();
            };
            timer.Tick += delegate
            {
                // Completion is checked before cancellation, so a cancelled task still closes the
                // dialog.
                if (transfer.IsCompleted)
                {
                    timer.Stop();
                    dialog.Close();
                    return;
                }
                if (cancellation.IsCancellationRequested) return;
                long bytes = Interlocked.Read(ref received);
                if (bytes == 0) return;
                // For example, 181,869,492 of 363,738,984 bytes gives 50. ReceiveSetup never
                // reports more than SetupSize, so the value stays within 0 to 100, and 100 means
                // the file is being hashed.
                int percent = (int)Math.Floor(100.0 * bytes / ProgramPackage.SetupSize);
                bar.Style = ProgressBarStyle.Continuous;
                bar.Value = percent;
                stage.Text = percent == 100 ? "Sprawdzanie pobranego instalatora…" : "Pobieranie pełnej wersji programu…";
                // Shows megabytes of one million bytes in Polish format, for example "50%  ·
                // 181,9 z 363,7 MB".
                details.Text = String.Format(CultureInfo.GetCultureInfo("pl-PL"), "{0}%  ·  {1:N1} z {2:N1} MB", percent, bytes / 1000000.0, ProgramPackage.SetupSize / 1000000.0);
            };
            dialog.ShowDialog();
            if (transfer == null) return null;
            FileStream result;
            // GetResult rethrows the task's own exception; errors other than a cancel reach Run's
            // message box.
            try { result = transfer.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return null; }
            // The task may succeed after a late cancel request; its stream is then discarded.
            if (!cancellation.IsCancellationRequested) return result;
            result.Dispose();
            return null;
        }
    }

    /// <summary>
    /// TLS 1.2 is forced for the whole process, and redirects are not followed, so only a 200 reply
    /// from the exact address is accepted.
    /// </summary>
    static void DownloadSetup(string destination, Action<long> reportBytes, CancellationToken cancellationToken = default(CancellationToken))
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ProgramPackage.DownloadUrl);
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        // Cancelling aborts the request, which makes blocking calls fail; the catch blocks turn
        // those failures into OperationCanceledException when a cancel was requested.
        using (cancellationToken.Register(request.Abort))
        {
            try { ReceiveSetup(request, destination, reportBytes, cancellationToken); }
            catch (WebException) { cancellationToken.ThrowIfCancellationRequested(); throw; }
            catch (IOException) { cancellationToken.ThrowIfCancellationRequested(); throw; }
        }
    }

    static void ReceiveSetup(HttpWebRequest request, string destination, Action<long> reportBytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (FileStream output = new FileStream(destination, FileMode.CreateNew))
        {
            // A missing Content-Length (-1) skips this check, leaving the running total as the
            // only limit.
            if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != ProgramPackage.SetupSize)) throw new IOException("Serwer zwrócił nieoczekiwany plik instalatora.");
            byte[] buffer = new byte[128 * 1024];
            long total = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                total += read;
                // The total is checked before writing, so the file never grows past SetupSize.
                if (total > ProgramPackage.SetupSize) throw new IOException("Pobrany instalator przekracza dozwolony rozmiar.");
                output.Write(buffer, 0, read);
                if (reportBytes != null) reportBytes(total);
            }
            // A stream that ends early is rejected here.
            if (total != ProgramPackage.SetupSize) throw new IOException("Pobrany instalator jest niekompletny.");
        }
    }
}
