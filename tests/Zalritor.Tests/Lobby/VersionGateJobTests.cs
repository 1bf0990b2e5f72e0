using System.IO.Compression;
using System.Reflection;
using StandIn.Servers;
using Xunit;
using Zalritor.Tests.Harness;
using Zalritor.UI;

namespace Zalritor.Tests.Lobby
{
    [Collection("Engine")]
    public class VersionGateJobTests
    {
        /// <summary>
        /// The servers announce build 101 with its zip; the game (100) shows the gate, downloads and checks
        /// the zip, hands it to the updater and quits; the updater applies it and relaunches the new build.
        /// </summary>
        [Fact]
        public void ForcedUpdateIsAppliedByTheUpdaterWhichRelaunches()
        {
            var root = Directory.CreateTempSubdirectory("forced-update-").FullName;
            var install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            string exe = Assembly.GetEntryAssembly().GetName().Name; // the game's program name, as the controller finds it
            var zip = Path.Combine(root, "101.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                Entry(archive, "Zalritor-101/build.txt", "101");
                // The new build, relaunched by the updater: it leaves a mark beside itself.
                Entry(archive, "Zalritor-101/" + exe, "#!/bin/sh\necho relaunched > \"$(dirname \"$0\")/relaunched.txt\"\n").ExternalAttributes = 0x1ED << 16;
            }
            // The shipped updater; the test host (the "game") cannot exit, so it is not waited for (--pid 0).
            File.WriteAllText(Path.Combine(install, ForcedUpdateController.UpdaterFileName),
                "#!/bin/sh\nexec dotnet \"" + Path.Combine(AppContext.BaseDirectory, "updater.dll") + "\" \"$@\" --pid 0\n");
            File.SetUnixFileMode(Path.Combine(install, ForcedUpdateController.UpdaterFileName), (UnixFileMode)0x1ED);
            File.WriteAllText(Path.Combine(install, "build.txt"), "100");

            var php = PhpBackendSettings.Load();
            php.NewestBuild = 101;
            php.UpdateZip = zip;
            var installDir = ForcedUpdateController.InstallDir;
            ForcedUpdateController.InstallDir = install;
            try
            {
                using var servers = StandInServers.Start("http://127.0.0.1:0", php);
                using (var game = GameHarness.SignedOut(servers))
                {
                    game.OpenPage();
                    Frames.Until(() => game.State("auth.versionGate.required") == "true", "the version gate");
                    Assert.Contains("\"newestVersion\":101", game.State("auth.versionGate"));
                    Frames.Until(() => UnityEngine.StandIn.Engine.QuitRequested, "the game quitting for the updater");
                }
                var end = DateTime.UtcNow.AddSeconds(30);
                while (!File.Exists(Path.Combine(install, "relaunched.txt")) && DateTime.UtcNow < end) Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(install, "relaunched.txt")), File.ReadAllText(Path.Combine(install, "update-log.txt")));
                Assert.Equal("101", File.ReadAllText(Path.Combine(install, "build.txt")));
                Assert.Equal("100", File.ReadAllText(Path.Combine(install, ".update-backup", "build.txt")));
            }
            finally
            {
                ForcedUpdateController.InstallDir = installDir;
                VersionGateRulesTests.ResetGate();
                Directory.Delete(root, true);
            }
        }

        static ZipArchiveEntry Entry(ZipArchive archive, string name, string text)
        {
            var entry = archive.CreateEntry(name);
            using (var w = new StreamWriter(entry.Open())) w.Write(text);
            return entry;
        }
    }
}
