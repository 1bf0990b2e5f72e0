using System.IO.Compression;

namespace TankOff.Updater.Tests;

/// <summary>A throw-away folder holding an install, update zips and the game script they carry.</summary>
internal sealed class TempTree : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("updater-test-").FullName;
    public string Install => System.IO.Path.Combine(Root, "install");

    public TempTree() => Directory.CreateDirectory(Install);

    /// <summary>A shell script standing for the game: when launched it records which build ran.</summary>
    public static string GameScript(string build) => $"#!/bin/sh\necho {build} > \"$(dirname \"$0\")/relaunched.txt\"\n";

    public string Path(string rel) => System.IO.Path.Combine(Install, rel);

    public string Read(string rel) => File.ReadAllText(Path(rel));

    public void Write(string rel, string text)
    {
        var full = Path(rel);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        if (rel.EndsWith(".sh") && !OperatingSystem.IsWindows()) File.SetUnixFileMode(full, (UnixFileMode)0b111_101_101);
    }

    /// <summary>Writes a zip beside the install; entries ending in .sh are marked executable.</summary>
    public string Zip(params (string Path, string Text)[] entries)
    {
        var zip = System.IO.Path.Combine(Root, $"update-{Guid.NewGuid():N}.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (rel, text) in entries)
        {
            var entry = archive.CreateEntry(rel);
            if (rel.EndsWith(".sh")) entry.ExternalAttributes = 0b111_101_101 << 16;
            using var w = new StreamWriter(entry.Open());
            w.Write(text);
        }
        return zip;
    }

    /// <summary>The install's files and contents, less the updater's own bookkeeping and the launch marker.</summary>
    public Dictionary<string, string> Snapshot() =>
        Directory.EnumerateFiles(Install, "*", SearchOption.AllDirectories)
            .Select(f => System.IO.Path.GetRelativePath(Install, f))
            .Where(rel => !rel.StartsWith(".update-") && rel is not "update-log.txt" and not "relaunched.txt")
            .ToDictionary(rel => rel, Read);

    /// <summary>Waits for the relaunched game to leave its marker; null if it never ran.</summary>
    public string? Relaunched()
    {
        for (var i = 0; i < 50 && !File.Exists(Path("relaunched.txt")); i++) Thread.Sleep(100);
        Thread.Sleep(50);
        return File.Exists(Path("relaunched.txt")) ? Read("relaunched.txt").Trim() : null;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
