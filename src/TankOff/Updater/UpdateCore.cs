using System.IO.Compression;
using System.Security.Cryptography;

namespace TankOff.Updater;

/// <summary>
/// Pure, unit-testable primitives: checksum, backup/apply/rollback over a directory tree.
/// </summary>
public static class UpdateCore
{
    /// <param name="Written">relative paths we successfully wrote (the update includes them)</param>
    /// <param name="Skipped">self-image files we could NOT replace because the OS has them locked (our own
    /// running apphost when the update ships a new <c>updater.exe</c>). The caller relaunches the game with an
    /// old updater; the fresh one takes effect on the next launch. Everything else still updated.</param>
    public readonly record struct ApplyResult(IReadOnlyList<string> Written, IReadOnlyList<string> Skipped);

    /// <summary>Lower-case hex SHA-256 of a file (streamed — safe for large archives).</summary>
    public static string ComputeSha256(string filePath)
    {
        using var fs = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <returns>true if <paramref name="expectedSha256"/> is null/empty (nothing to verify) or matches.</returns>
    public static bool VerifyZip(string zipPath, string? expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256)) return true;
        return string.Equals(ComputeSha256(zipPath), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extract <paramref name="zipPath"/> into <paramref name="stagingDir"/>, then overwrite every file it
    /// contains into <paramref name="installDir"/>, backing up any displaced original under
    /// <paramref name="backupDir"/> first (same relative path).
    /// <para>Control/bookkeeping entries (anything under <c>.update-staging/</c>
    /// or <c>.update-backup/</c>) are never copied over the live install.</para>
    /// <para><paramref name="selfImagePath"/> — an EXISTING absolute target path that is OUR OWN running
    /// process image (the updater holds its own apphost open, so a plain overwrite fails). That single file
    /// is written via a Move-aside swap; if that fails it is reported in <see cref="ApplyResult.Skipped"/>;
    /// everything else aborts the whole apply on first failure with a backup-based <see cref="Rollback"/>.</para>
    /// </summary>
    public static ApplyResult ApplyUpdate(string zipPath, string installDir, string stagingDir, string backupDir,
                                          string? selfImagePath = null, string? exeName = null)
    {
        if (!File.Exists(zipPath))
            throw new FileNotFoundException("update zip not found", zipPath);
        if (!Directory.Exists(installDir))
            throw new DirectoryNotFoundException($"install dir not found: {installDir}");

        ResetDir(stagingDir);
        ResetDir(backupDir);

        ZipFile.ExtractToDirectory(zipPath, stagingDir, overwriteFiles: true);

        // GitHub release zips are commonly wrapped in one directory that itself is the game folder
        // (`TankOff-win-x64/TankOff.exe`). Strip that exact single level only when the result is unambiguous;
        // extra top-level files are still rejected below instead of being guessed around.
        var payloadDir = stagingDir;
        if (exeName is not null)
        {
            if (string.IsNullOrWhiteSpace(exeName) || Path.GetFileName(exeName) != exeName)
                throw new ArgumentException("Expected a game executable filename.", nameof(exeName));
            var candidates = new[] { stagingDir }.Concat(Directory.EnumerateDirectories(stagingDir))
                .Where(dir => File.Exists(Path.Combine(dir, exeName))).ToList();
            if (candidates.Count != 1)
                throw new InvalidDataException("Update must contain exactly one game executable at the root or in one enclosing directory.");
            payloadDir = candidates[0];
            if (payloadDir != stagingDir && Directory.EnumerateFiles(stagingDir, "*", SearchOption.AllDirectories)
                .Any(file => !Path.GetFullPath(file).StartsWith(Path.GetFullPath(payloadDir) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Wrapped update contains files outside the game directory.");
        }

        // Collect every file in the extracted payload (relative).
        var rels = Directory.EnumerateFiles(payloadDir, "*", SearchOption.AllDirectories)
                            .Select(f => Path.GetRelativePath(payloadDir, f))
                            .Where(rel => !IsControlPath(rel)) // skip our own bookkeeping
                            .ToList();

        var selfImage = string.IsNullOrEmpty(selfImagePath) ? null : Path.GetFullPath(selfImagePath);
        var written = new List<string>();                          // fully replaced
        var skipped = new List<string>();                          // self-image file, replacement deferred
        try
        {
            foreach (var rel in rels)
            {
                var src = Path.Combine(payloadDir, rel);
                var dst = Path.Combine(installDir, rel);
                var isSelf = selfImage != null
                          && string.Equals(Path.GetFullPath(dst), selfImage, StringComparison.OrdinalIgnoreCase);

                // Original snapshot for rollback (the in-place copy never touches the running apphost, so its
                // backup is safe to take too — and a Move-aside swap may need it to restore the original).
                if (File.Exists(dst))
                {
                    var bak = Path.Combine(backupDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                    try { File.Copy(dst, bak, overwrite: true); }
                    catch (IOException) when (isSelf) { /* snapshot best-effort for our own running exe */ }
                    catch (UnauthorizedAccessException) when (isSelf) { }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

                if (isSelf)
                {
                    // Our own running image is locked: move it aside and drop the new one in its place.
                    if (!TrySwapSelfImage(src, dst))
                    {
                        skipped.Add(rel);   // old updater keeps running; the new one arrives next launch
                        continue;
                    }
                }
                else
                {
                    CopyWithRetry(src, dst);
                }
                written.Add(rel);
            }
        }
        catch
        {
            // rollback: restore from backup whatever we touched, leave the install consistent.
            Rollback(backupDir, installDir, written);
            throw;
        }

        return new ApplyResult(written, skipped);
    }

    /// <summary>
    /// Replace the running updater's own image: move the existing file aside to a free <c>&lt;name&gt;.old-N</c>
    /// slot (renaming a locked image is allowed on NTFS — the loader holds the handle, the name is free for us),
    /// then drop the new one in its place. <see cref="SweepOldRelocations"/> removes the leftovers on a later run.
    /// Returns false if the original could not be moved; the caller then defers the replacement (the old updater
    /// keeps running and picks it up on the next launch).
    /// </summary>
    private static bool TrySwapSelfImage(string srcPath, string dstPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(dstPath);
            var name = Path.GetFileName(dstPath);       // "updater.exe"
            if (string.IsNullOrEmpty(dir)) return false;

            // Brand-new updater binary: there may be no original at `dst` — just drop the file in.
            if (!File.Exists(dstPath))
            {
                CopyWithRetry(srcPath, dstPath);
                return true;
            }

            for (var n = 1; n <= 9999; n++)
            {
                var aside = Path.Combine(dir, $"{name}.old-{n}");
                if (File.Exists(aside)) continue;

                try
                {
                    File.Move(dstPath, aside);
                }
                catch (IOException) { return false; }     // aside slot taken / still locked
                catch (UnauthorizedAccessException) { return false; }

                // Drop the new image in place; if that fails, put the original back.
                try { CopyWithRetry(srcPath, dstPath); }
                catch { File.Move(aside, dstPath, overwrite: true); return false; }
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Deletes leftover <c>&lt;name&gt;.old-N</c> apphost images in <paramref name="dir"/> (non-recursive
    /// — only the install root). Best-effort: a still-locked one is skipped and dies with its owner.</summary>
    public static void SweepOldRelocations(string dir, string exeName)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir, exeName + ".old-*"))
        {
            try { File.Delete(f); } catch { }
        }
    }

    /// <summary>Restores the files listed in <paramref name="written"/> from <paramref name="backupDir"/> (best-effort).</summary>
    public static void Rollback(string backupDir, string installDir, IReadOnlyList<string> written)
    {
        foreach (var rel in written)
        {
            var bak = Path.Combine(backupDir, rel);
            var dst = Path.Combine(installDir, rel);
            if (!File.Exists(bak)) continue;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(bak, dst, overwrite: true);
            }
            catch { /* best-effort; next launch will re-check/update */ }
        }
    }

    /// <summary>File.Copy with retry — the exiting game might briefly hold a handle.</summary>
    private static void CopyWithRetry(string src, string dst, int attempts = 10, int delayMs = 300)
    {
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                File.Copy(src, dst, overwrite: true);
                return;
            }
            catch (IOException) when (i < attempts - 1)
            {
                Thread.Sleep(delayMs);
            }
            catch (UnauthorizedAccessException) when (i < attempts - 1)
            {
                Thread.Sleep(delayMs);
            }
        }
    }

    /// <summary>True for entries we must never write into the live install (update bookkeeping).</summary>
    private static bool IsControlPath(string rel)
    {
        var norm = rel.Replace('\\', '/');
        return norm.StartsWith(".update-staging/", StringComparison.OrdinalIgnoreCase)
            || norm.StartsWith(".update-backup/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Fresh-create a directory (delete then create so stale files never linger).</summary>
    private static void ResetDir(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
    }
}
