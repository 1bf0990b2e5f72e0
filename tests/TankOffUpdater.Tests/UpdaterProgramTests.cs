/*
 * The built updater runs as its own dotnet process against a TempTree install, and it is judged
 * only by its exit code and the files it leaves behind. A good wrapped zip must be applied, with
 * the old files backed up, staging and the zip removed, and the new build relaunched. Each bad
 * input must produce its own exit code and leave the install's files and the zip as they were.
 */
using System.Diagnostics;

namespace TankOff.Updater.Tests;

/// <summary>The updater run as its users run it: <c>dotnet updater.dll --zip … --install … --exe …</c>.</summary>
public class UpdaterProgramTests
{
    private static int RunUpdater(params string[] args)
    {
        // If DOTNET_HOST_PATH is set, it points at a dotnet host. Otherwise dotnet is looked up on
        // the PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The dll run is the assembly that holds UpdateCore, so the process runs the same build
        // the tests reference.
        psi.ArgumentList.Add(typeof(UpdateCore).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stdout is read asynchronously while stderr is drained on this thread, so neither pipe
        // can fill up and block the child before WaitForExit.
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        output.Wait();
        return p.ExitCode;
    }

    [Fact]
    public void AppliesVerifiedWrappedZipAndRelaunchesNewBuild()
    {
        using var t = new TempTree();
        t.Write("game.sh", TempTree.GameScript("v1"));
        t.Write("data/level.txt", "old level");
        t.Write("keep.txt", "not in the update");
        var zip = t.Zip(("Game-linux/game.sh", TempTree.GameScript("v2")),
                        ("Game-linux/data/level.txt", "new level"),
                        ("Game-linux/data/added.txt", "added"));

        // --sha is the zip's real hash, so verification passes.
        var code = RunUpdater("--zip", zip, "--install", t.Install, "--exe", "game.sh", "--sha", UpdateCore.ComputeSha256(zip));

        Assert.Equal(0, code);
        Assert.Equal("new level", t.Read("data/level.txt"));
        Assert.Equal("added", t.Read("data/added.txt"));
        Assert.Equal("not in the update", t.Read("keep.txt"));
        // The old copy of each replaced file stays in .update-backup, while staging and the zip
        // are deleted after a successful run.
        Assert.Equal("old level", t.Read(".update-backup/data/level.txt"));
        Assert.False(Directory.Exists(t.Path(".update-staging")));
        Assert.False(File.Exists(zip));
        Assert.Contains("Update complete.", t.Read("update-log.txt"));
        // Relaunched polls for the marker for about five seconds (50 tries of 100 ms). A result of
        // v2 shows the new script ran.
        Assert.Equal("v2", t.Relaunched());
    }

    [Theory]
    [InlineData("missing --exe", 2, false)]
    [InlineData("wrong sha", 3, true)]
    [InlineData("file outside the wrapper", 1, true)]
    [InlineData("exe name with a folder", 1, false)]
    public void RefusesBadInputAndLeavesInstallAsItWas(string fault, int expectedExit, bool relaunchesOldBuild)
    {
        using var t = new TempTree();
        t.Write("game.sh", TempTree.GameScript("v1"));
        t.Write("data/level.txt", "old level");
        // Snapshot leaves out the .update-* folders, the log and the marker, so a refused run may
        // still write those.
        var before = t.Snapshot();
        var game = TempTree.GameScript("v2");
        // Only the stray-file case adds an entry outside the Game/ wrapper.
        var zip = fault switch
        {
            "file outside the wrapper" => t.Zip(("Game/game.sh", game), ("Game/data/level.txt", "new"), ("stray.txt", "x")),
            _ => t.Zip(("Game/game.sh", game), ("Game/data/level.txt", "new")),
        };
        var args = new List<string> { "--zip", zip, "--install", t.Install };
        // The folder case passes Game/game.sh as the exe name, and the missing --exe case passes
        // no --exe at all.
        if (fault != "missing --exe") args.AddRange(["--exe", fault == "exe name with a folder" ? "Game/game.sh" : "game.sh"]);
        // Sixty-four zeros make a well-formed hash that does not match the zip.
        if (fault == "wrong sha") args.AddRange(["--sha", new string('0', 64)]);

        Assert.Equal(expectedExit, RunUpdater(args.ToArray()));
        Assert.Equal(before, t.Snapshot());
        Assert.True(File.Exists(zip));
        // A relaunch of the old build is checked only for the wrong hash and the stray file. The
        // two argument faults are not checked for a relaunch.
        if (relaunchesOldBuild) Assert.Equal("v1", t.Relaunched());
    }
}
