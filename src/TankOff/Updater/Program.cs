/*
 * Runs one update pass for an installed game. Command-line flags are parsed into Options, and each
 * step is logged to a file and to the console. Main waits for the game process to exit, checks the
 * zip's SHA-256, and hands extraction and file replacement to UpdateCore. On a hash mismatch or an
 * unhandled failure it still tries to relaunch the existing build. On access denied without admin
 * rights it starts an elevated copy of itself with the same arguments plus --elevated and returns.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;

namespace TankOff.Updater;

internal static class Program
{
    // exit codes: 0 ok, 2 bad args, 3 verify fail, 4 apply fail / fallback, 1 unhandled
    [STAThread]
    private static int Main(string[] args)
    {
        var opt = Options.Parse(args);
        // With no --install the log goes to the temp folder, so even the missing-arguments error
        // below is recorded somewhere.
        var log = new Logger(Path.Combine(string.IsNullOrEmpty(opt.InstallDir) ? Path.GetTempPath() : opt.InstallDir, "update-log.txt"));
        log.Info($"Updater {ThisVersion()} starting. args: {string.Join(' ', args)}");

        try
        {
            // All three are needed: ExeName and InstallDir also build the path Relaunch starts,
            // and ZipPath is both verified and deleted later.
            if (string.IsNullOrEmpty(opt.ZipPath) || string.IsNullOrEmpty(opt.InstallDir) || string.IsNullOrEmpty(opt.ExeName))
            {
                log.Error("Missing required args (--zip, --install, --exe). Aborting.");
                return 2;
            }

            // 1 — wait for the game to exit so no exe is locked.
            if (opt.Pid > 0)
            {
                log.Info($"Waiting for game PID {opt.Pid} to exit…");
                // Waits at most 30 seconds and then continues regardless, relying on the copy
                // retries to cover a process that is still releasing files.
                WaitForExit(opt.Pid, TimeSpan.FromSeconds(30), log);
            }
            Thread.Sleep(750); // release-grace before touching files

            // 2 — verify integrity.
            if (!UpdateCore.VerifyZip(opt.ZipPath, opt.Sha256))
            {
                log.Error($"SHA-256 mismatch on '{opt.ZipPath}'. Update aborted — relaunching existing build.");
                Relaunch(opt, log);
                return 3;
            }
            log.Info("Zip verified (or no hash provided).");

            // 3 — apply.
            var staging = Path.Combine(opt.InstallDir, ".update-staging");
            var backup = Path.Combine(opt.InstallDir, ".update-backup");
            // Null unless the updater runs from the install root itself; with null, no payload
            // file is treated as the running image and no sweep of old relocated copies happens.
            var selfPath = SelfImagePath(opt);
            // housekeeping: drop a previous run's relocated updater images from this install root
            if (!string.IsNullOrEmpty(selfPath)) UpdateCore.SweepOldRelocations(opt.InstallDir, Path.GetFileName(selfPath));
            try
            {
                var res = UpdateCore.ApplyUpdate(opt.ZipPath, opt.InstallDir, staging, backup, selfImagePath: selfPath,
                                                 exeName: opt.ExeName);
                log.Info($"Applied {res.Written.Count} file(s) over '{opt.InstallDir}'.");
                if (res.Skipped.Count > 0)
                    log.Info($"Skipped {res.Skipped.Count} locked self-image file(s) (still updated " +
                             $"everything else; the new updater takes effect next launch): " +
                             string.Join(", ", res.Skipped));
            }
            catch (UnauthorizedAccessException) when (!opt.Elevated && !IsElevated())
            {
                log.Info("Access denied applying update. Relaunching updater elevated (UAC)…");
                // Returns 0 as soon as the elevated copy starts; this process does not wait for
                // it, and that copy does its own cleanup and relaunch.
                return RelaunchElevated(opt, args, log);
            }

            // 4 — cleanup: staging + zip (backup kept for rollback).
            TryDelete(() => Directory.Delete(staging, true), log, "staging");
            TryDelete(() => File.Delete(opt.ZipPath), log, "temp zip");

            // 5 — relaunch.
            if (!opt.NoRelaunch) Relaunch(opt, log);
            log.Info("Update complete.");
            return 0;
        }
        catch (Exception ex)
        {
            log.Error($"Unhandled failure: {ex}");
            // The relaunch is wrapped so a second failure cannot escape Main, which still returns
            // 1.
            try { Relaunch(opt, log); } catch { }
            return 1;
        }
    }

    /// <summary>Full path of the running updater's own main module (usually &lt;install>\updater.exe).</summary>
    private static string? SelfImagePath(Options opt)
    {
        try
        {
            var img = Environment.ProcessPath;          // running apphost / exe path
            // Null when the runtime reports no process path or no install directory was given.
            if (string.IsNullOrEmpty(img) || string.IsNullOrEmpty(opt.InstallDir)) return null;
            var full = Path.GetFullPath(img);
            var installFull = Path.GetFullPath(opt.InstallDir);
            var dir = Path.GetDirectoryName(full);
            return dir != null && string.Equals(Path.GetFullPath(dir), installFull, StringComparison.OrdinalIgnoreCase)
                 ? full : null;
        }
        catch { return null; }
    }

    private static void WaitForExit(int pid, TimeSpan timeout, Logger log)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // The timeout converts to 30000 milliseconds here; a false result means the process is
            // still alive.
            if (!p.WaitForExit((int)timeout.TotalMilliseconds))
                log.Error($"PID {pid} did not exit within {timeout.TotalSeconds}s — proceeding anyway (files may be locked; CopyWithRetry will cover brief overlap).");
        }
        catch (ArgumentException) { log.Info($"PID {pid} already exited."); } // often the case
    }

    private static void Relaunch(Options opt, Logger log)
    {
        var exe = Path.Combine(opt.InstallDir, opt.ExeName);
        if (!File.Exists(exe)) { log.Error($"Cannot relaunch — '{exe}' not found."); return; }
        log.Info($"Relaunching '{exe}'…");
        Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = opt.InstallDir, UseShellExecute = true });
    }

    private static int RelaunchElevated(Options opt, string[] originalArgs, Logger log)
    {
        try
        {
            // Falls back to the main module's file name when ProcessPath is unavailable.
            var self = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!;
            // The added --elevated flag sets Options.Elevated in the child, so its own
            // access-denied filter will not try to elevate again.
            Process.Start(new ProcessStartInfo(self, originalArgs.Append("--elevated"))
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            return 0;
        }
        catch (Exception ex)
        {
            // Reached when Process.Start throws, for example when the user declines the UAC
            // prompt.
            log.Error($"Elevation failed/declined: {ex.Message}. Relaunching old build so the player isn't stranded.");
            Relaunch(opt, log);
            return 4;
        }
    }

    private static void TryDelete(Action del, Logger log, string what)
    {
        try { del(); } catch (Exception ex) { log.Info($"Cleanup of {what} skipped: {ex.Message}"); }
    }

    private static bool IsElevated()
    {
        // Off Windows the process is treated as not elevated, so access denied there always
        // triggers the elevation attempt.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static string ThisVersion() => typeof(Program).Assembly.GetName().Version?.ToString() ?? "?";
}

// ---------------- options ----------------

internal sealed class Options
{
    public int Pid;
    public string ZipPath = "";
    public string InstallDir = "";
    public string ExeName = "";
    public string? Sha256;
    public bool NoRelaunch;
    public bool Elevated;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // A missing or non-numeric pid becomes 0, which skips waiting entirely.
                case "--pid":        o.Pid = int.TryParse(Next(args, ref i), out var p) ? p : 0; break;
                case "--zip":        o.ZipPath    = Next(args, ref i); break;
                case "--install":    o.InstallDir = Next(args, ref i); break;
                case "--exe":        o.ExeName    = Next(args, ref i); break;
                case "--sha":        o.Sha256     = Next(args, ref i); break;
                case "--no-relaunch":o.NoRelaunch = true; break;
                case "--elevated":   o.Elevated   = true; break;
            }
        }
        return o;
    }

    /// <summary>
    /// A flag given as the last argument gets an empty value; for example a trailing --zip leaves
    /// ZipPath empty and Main exits with 2. Unknown arguments are ignored by the switch.
    /// </summary>
    private static string Next(string[] args, ref int i) => i + 1 < args.Length ? args[++i] : "";
}

// ---------------- logging ----------------

internal sealed class Logger
{
    private readonly string _path;
    public Logger(string path) { _path = path; }

    public void Info(string msg) => Write("INFO", msg);
    public void Error(string msg) => Write("ERROR", msg);

    private void Write(string level, string msg)
    {
        // Timestamps use local time.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {msg}";
        // Both writes swallow their own failures, so logging can never throw into Main's control
        // flow.
        try { File.AppendAllText(_path, line + Environment.NewLine); } catch { }
        try { Console.WriteLine(line); } catch { }
    }
}
