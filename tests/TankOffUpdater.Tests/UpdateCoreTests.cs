/*
 * UpdateCore's methods are called directly against a throw-away install built by TempTree. Each
 * test writes some files and a zip, makes one call, then checks the files left in the install and
 * the Written and Skipped lists the call returns. The checks cover hash verification, unwrapping
 * of one enclosing folder, the updater's own control folders, rollback after a failed apply, and
 * how the running updater image is moved aside, put back and later swept.
 */
namespace TankOff.Updater.Tests;

public class UpdateCoreTests
{
    /// <summary>
    /// Staging and backup both sit inside the install as .update-staging and .update-backup, names
    /// that Snapshot leaves out. exeName defaults to game.sh, and passing null turns unwrapping
    /// off, as the third unwrap case shows. A null selfImage means there is no running updater
    /// image to protect.
    /// </summary>
    private static UpdateCore.ApplyResult Apply(TempTree t, string zip, string? exeName = "game.sh", string? selfImage = null) =>
        UpdateCore.ApplyUpdate(zip, t.Install, t.Path(".update-staging"), t.Path(".update-backup"), selfImage, exeName);

    /// <summary>
    /// Sorting makes the assertions independent of the order in which ApplyUpdate or the file
    /// system yields paths.
    /// </summary>
    private static string[] Sorted(IEnumerable<string> rels) => rels.Order().ToArray();

    [Theory]
    [InlineData("upper-padded", true)]
    [InlineData("00", false)]
    public void VerifyZipComparesIgnoringCaseAndPadding(string? sha, bool ok)
    {
        using var t = new TempTree();
        var zip = t.Zip(("game.sh", "x"));
        // The upper-padded case takes the zip's real hash, uppercases it and pads it with spaces,
        // so passing shows that VerifyZip trims and ignores case. "00" is a short, wrong hash and
        // must fail.
        if (sha == "upper-padded") sha = $" {UpdateCore.ComputeSha256(zip).ToUpperInvariant()} ";
        Assert.Equal(ok, UpdateCore.VerifyZip(zip, sha));
    }

    [Theory]
    [InlineData("", "game.sh", "")]                        // game folder at the zip root
    [InlineData("Game-linux/", "game.sh", "")]             // one enclosing folder is stripped
    [InlineData("Game-linux/", null, "Game-linux/")]       // no exe name: nothing is unwrapped
    public void UnwrapsOneEnclosingFolderOnlyWhenTheGameExeIsInIt(string prefix, string? exeName, string installedUnder)
    {
        using var t = new TempTree();
        var zip = t.Zip((prefix + "game.sh", "new game"), (prefix + "data/a.txt", "a"));

        var res = Apply(t, zip, exeName);

        Assert.Equal("a", t.Read(installedUnder + "data/a.txt"));
        // Written holds install-relative paths, so a kept wrapper folder appears in them as well.
        Assert.Equal([installedUnder + "data/a.txt", installedUnder + "game.sh"], Sorted(res.Written));
    }

    [Fact]
    public void ControlPathsInThePayloadAreNeverWritten()
    {
        using var t = new TempTree();
        // The zip names the updater's own backup and staging folders. Only game.sh may land, so a
        // payload cannot put files into the folders ApplyUpdate uses to roll back.
        var zip = t.Zip(("game.sh", "new"), (".update-backup/data.txt", "evil"), (".update-staging/x.txt", "evil"));

        var res = Apply(t, zip);

        Assert.Equal(["game.sh"], res.Written);
        Assert.False(File.Exists(t.Path(".update-backup/data.txt")));
        Assert.False(File.Exists(t.Path(".update-staging/x.txt")));
    }

    [Fact]
    public void FailedApplyRollsBackWhatWasWritten()
    {
        using var t = new TempTree();
        t.Write("a.txt", "old a");
        // sub is a file, so creating sub/x.txt must fail with an IO error partway through the
        // apply.
        t.Write("sub", "a file where the update wants a folder");
        // root files are copied before sub-folders, so a.txt is written before sub/x.txt fails
        var zip = t.Zip(("a.txt", "new a"), ("sub/x.txt", "x"));

        // exeName is null because the zip carries no game.sh to unwrap around. The IOException
        // still has to reach the caller.
        Assert.ThrowsAny<IOException>(() => Apply(t, zip, exeName: null));

        Assert.Equal("old a", File.ReadAllText(t.Path(".update-backup/a.txt"))); // a.txt was reached

        // a.txt was overwritten and then restored from its backup, and the file named sub was left
        // alone.
        Assert.Equal("old a", t.Read("a.txt"));
        Assert.Equal("a file where the update wants a folder", t.Read("sub"));
    }

    [Fact]
    public void OwnImageIsMovedAsideToTheNextFreeOldSlot()
    {
        using var t = new TempTree();
        t.Write("updater", "running updater");
        // updater.old-1 is already taken, so the running image has to go to the next number,
        // updater.old-2, and the earlier image stays where it is.
        t.Write("updater.old-1", "earlier image");
        var zip = t.Zip(("game.sh", "game"), ("updater", "new updater"));

        var res = Apply(t, zip, selfImage: t.Path("updater"));

        Assert.Equal("new updater", t.Read("updater"));
        Assert.Equal("running updater", t.Read("updater.old-2"));
        Assert.Equal("earlier image", t.Read("updater.old-1"));
        Assert.Contains("updater", res.Written);
        // Moving the running image aside and writing the new one counts as an ordinary write, so
        // nothing is skipped.
        Assert.Empty(res.Skipped);
    }

    [Fact]
    public void OwnImageIsPutBackWhenTheNewOneCannotBeWritten()
    {
        using var t = new TempTree();
        t.Write("a.txt", "old a");
        t.Write("bin/updater", "running updater");
        var zip = t.Zip(("a.txt", "new a"), ("bin/updater", "new updater"));
        UpdateCore.ApplyResult res;
        // a.txt held open stalls the apply on it (root files come first) until the new image is held open too
        using (var game = File.Open(t.Path("a.txt"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Apply runs on a pool thread so that this thread can hold files open while
            // ApplyUpdate stalls on a.txt.
            var apply = Task.Run(() => Apply(t, zip, exeName: null, selfImage: t.Path("bin/updater")));
            while (!File.Exists(t.Path(".update-backup/a.txt"))) Thread.Sleep(10);
            // Once a.txt's backup exists, the staged new image must already be there, because
            // File.Open would throw otherwise. Holding it with FileShare.None keeps it from being
            // put into place.
            using var newImage = File.Open(t.Path(".update-staging/bin/updater"), FileMode.Open, FileAccess.Read, FileShare.None);
            // Releasing a.txt lets the apply go on while the new image is still held open.
            game.Dispose();
            // Result blocks until ApplyUpdate returns. Any exception it threw surfaces here
            // wrapped in an AggregateException.
            res = apply.Result;
        }

        // The moved-aside running image was put back and reported as skipped, and ApplyUpdate
        // returned normally instead of throwing.
        Assert.Equal("running updater", t.Read("bin/updater"));
        Assert.Equal(["bin/updater"], res.Skipped);
    }

    [Fact]
    public void SweepDeletesOldImagesOfThatNameInTheRootOnly()
    {
        using var t = new TempTree();
        // updater.old-1 and updater.old-7 are root files with the updater's name and must go.
        // game.sh.old-1 has another name, sub/updater.old-1 is not in the root, and the live
        // updater must stay.
        foreach (var rel in new[] { "updater", "updater.old-1", "updater.old-7", "game.sh.old-1", "sub/updater.old-1" })
            t.Write(rel, rel);

        UpdateCore.SweepOldRelocations(t.Install, "updater");

        Assert.Equal(["game.sh.old-1", "sub/updater.old-1", "updater"], Sorted(t.Snapshot().Keys));
    }
}
