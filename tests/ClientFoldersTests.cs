/*
 * Tests ClientFolders against the real launcher root and the official folder, and against fresh
 * temp folders. The tests cover folder naming, readme writing, executable search, cloning with
 * exclusions and cancellation, flash lookup and flat-layout migration. Each test adds the paths it
 * creates to the made list. Dispose removes them along with the official folder and clears
 * Constants.ClientPath, so no test sees another's files or configured path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CLCore;
using CLCore.Models;
using CLCore.Updater;
using Xunit;

namespace CLCore.Tests
{
    // The launcher root is the test assembly's folder; all tests that touch it or Constants.ClientPath
    // live in this one class, so xunit runs them one after another.
    public class ClientFoldersTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so these fields and the made list start fresh
        /// every time.
        /// </summary>
        private readonly string root = ClientFolders.GetLauncherRoot();
        private readonly string official = ClientFolders.GetOfficialClientDirectory();
        private readonly List<string> made = new List<string>();

        public void Dispose()
        {
            // Clears the path set by the flash test, which EnumerateClientRoots would otherwise
            // keep yielding first.
            Constants.ClientPath = null;
            // The official folder is always added, because several tests create it without
            // registering it.
            made.Add(official);
            foreach (var path in made)
            {
                // The made list also holds plain files in the root, such as the migrated
                // Conquer.exe, so both kinds are handled.
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
                else if (File.Exists(path))
                    File.Delete(path);
            }
        }

        private string Temp()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each folder name is unique
            // and has no separators.
            var dir = Path.Combine(Path.GetTempPath(), "clcore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            made.Add(dir);
            return dir;
        }

        /// <summary>
        /// Writes a zero-filled file of exactly the given size and creates any missing parent
        /// folders; the clone and size checks depend on those byte counts.
        /// </summary>
        private static string Write(string dir, string relative, int bytes)
        {
            var path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }

        private static ServerConfiguration Server(string name, string exe = null)
        {
            return new ServerConfiguration { ServerName = name, ExecutableName = exe };
        }

        private class ProgressRecorder : IProgress<CloneProgress>
        {
            /// <summary>
            /// Keeps every report in order, so a test can read the final one.
            /// </summary>
            public readonly List<CloneProgress> Reports = new List<CloneProgress>();
            public void Report(CloneProgress value) { Reports.Add(value); }
        }

        [Fact]
        public void ChoosesTheFolderOfEachServer()
        {
            // A null server maps to root/quaroria. Any casing of "quaroria" maps to the official
            // folder, and names are trimmed. "quaroria." is not the featured server, so it gets
            // "quaroria-custom" rather than sharing the official folder. A slash becomes an
            // underscore, while null and "..." fall back to "custom-server".
            Assert.Equal(Path.Combine(root, "quaroria"), ClientFolders.GetClientDirectory(null));
            Assert.Equal(official, ClientFolders.GetClientDirectory(Server("quaroria")));
            Assert.Equal(Path.Combine(root, "Mi Realm"), ClientFolders.GetClientDirectory(Server("  Mi Realm ")));
            Assert.Equal(Path.Combine(root, "quaroria-custom"), ClientFolders.GetClientDirectory(Server("quaroria.")));
            Assert.Equal("a_b", ClientFolders.SanitizeFolderName("a/b"));
            Assert.Equal("custom-server", ClientFolders.SanitizeFolderName(null));
            Assert.Equal("custom-server", ClientFolders.SanitizeFolderName("..."));
        }

        [Fact]
        public void PreparesTheFolderAndExecutablePath()
        {
            var dir = Path.Combine(root, "Realm B");
            // Registered before the call, because GetExecutablePath creates this folder and writes
            // a readme into it.
            made.Add(dir);
            // With no ExecutableName the path ends in Conquer.exe.
            Assert.Equal(Path.Combine(dir, "Conquer.exe"), ClientFolders.GetExecutablePath(Server("Realm B")));
            var readme = Path.Combine(dir, "LEEME.txt");
            Assert.Contains("Carpeta del realm: Realm B", File.ReadAllText(readme));

            // Written once: a second call leaves the existing readme alone.
            File.WriteAllText(readme, "mine");
            // A custom ExecutableName replaces the default; the existing readme must still say
            // "mine".
            Assert.Equal(Path.Combine(dir, "Game.exe"), ClientFolders.GetExecutablePath(Server("Realm B", "Game.exe")));
            Assert.Equal("mine", File.ReadAllText(readme));
        }

        [Fact]
        public void WritesNoReadmeBesideClientFilesOrIntoTheOfficialFolder()
        {
            var dir = Path.Combine(root, "Realm C");
            made.Add(dir);
            // The folder already holds a client executable, so EnsureClientDirectory must not add
            // a readme.
            Write(dir, "Conquer.exe", 1);
            ClientFolders.EnsureClientDirectory(Server("Realm C"));
            Assert.False(File.Exists(Path.Combine(dir, "LEEME.txt")));

            Assert.Equal(Path.Combine(official, "Conquer.exe"), ClientFolders.GetExecutablePath(null));
            ClientFolders.EnsureClientDirectory(Server("QuaroRia"));
            // The official folder exists after these calls but must stay empty.
            Assert.Empty(Directory.EnumerateFileSystemEntries(official));
        }

        [Fact]
        public void FindsTheClientExecutable()
        {
            var dir = Temp();
            // Both an empty folder and a missing one return false without throwing.
            Assert.False(ClientFolders.HasClientExecutable(dir));
            Assert.False(ClientFolders.HasClientExecutable(Path.Combine(dir, "missing")));

            // The default name is found in the Env_DX9 subfolder. A custom name is found in
            // Env_DX8 and also directly in the folder.
            Write(dir, "Env_DX9/Conquer.exe", 1);
            Assert.True(ClientFolders.HasClientExecutable(dir));
            Assert.False(ClientFolders.HasClientExecutable(dir, "Game.exe"));
            Write(dir, "Env_DX8/Game.exe", 1);
            Assert.True(ClientFolders.HasClientExecutable(dir, "Game.exe"));
            Write(dir, "Other.exe", 1);
            Assert.True(ClientFolders.HasClientExecutable(dir, "Other.exe"));
        }

        [Fact]
        public void ClonesTheClientWithoutLogsOrReadme()
        {
            var source = Temp();
            // The logs file (500 bytes) and LEEME.txt (40 bytes) are excluded, so the estimate is
            // 3000 + 2097152 = 2100152 rather than 2100692.
            Write(source, "Conquer.exe", 3000);
            Write(source, "data/main/a.dds", 2 * 1024 * 1024);
            Write(source, "logs/client.log", 500);
            Write(source, "LEEME.txt", 40);
            var destination = Path.Combine(Temp(), "copy");
            // The stale file must be gone afterwards, so the clone replaces the destination rather
            // than merging into it.
            Write(destination, "stale.txt", 1);

            Assert.Equal(3000 + 2 * 1024 * 1024, ClientFolders.EstimateDirectorySize(source));
            var progress = new ProgressRecorder();
            ClientFolders.CloneClientDirectory(source, destination, progress, CancellationToken.None);

            // In the last report CompletedBytes equals TotalBytes and CurrentFile is null.
            var last = progress.Reports[progress.Reports.Count - 1];
            Assert.Equal(3000 + 2 * 1024 * 1024, last.TotalBytes);
            Assert.Equal(last.TotalBytes, last.CompletedBytes);
            Assert.Null(last.CurrentFile);
            Assert.True(ClientFolders.HasClientExecutable(destination));
            Assert.Equal(2 * 1024 * 1024, new FileInfo(Path.Combine(destination, "data", "main", "a.dds")).Length);
            Assert.False(File.Exists(Path.Combine(destination, "logs", "client.log")));
            Assert.False(File.Exists(Path.Combine(destination, "LEEME.txt")));
            Assert.False(File.Exists(Path.Combine(destination, "stale.txt")));
        }

        [Fact]
        public void RefusesBadClonesAndRemovesACancelledCopy()
        {
            var source = Temp();
            Write(source, "data/Conquer.exe", 10);

            // A missing source throws DirectoryNotFoundException. The official folder as
            // destination, or either folder nested inside the other, throws
            // InvalidOperationException, and the source file must survive every refusal.
            Assert.Throws<DirectoryNotFoundException>(() =>
                ClientFolders.CloneClientDirectory(Path.Combine(source, "missing"), Temp(), null, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() =>
                ClientFolders.CloneClientDirectory(source, official, null, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() =>
                ClientFolders.CloneClientDirectory(source, Path.Combine(source, "data"), null, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() =>
                ClientFolders.CloneClientDirectory(Path.Combine(source, "data"), source, null, CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(source, "data", "Conquer.exe")));

            var destination = Path.Combine(Temp(), "copy");
            // An already cancelled token must throw and leave no partial destination; ThrowsAny
            // also accepts types derived from OperationCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() =>
                ClientFolders.CloneClientDirectory(source, destination, null, new CancellationToken(true)));
            Assert.False(Directory.Exists(destination));
        }

        [Fact]
        public void FindsTheFlashFolderConfiguredPathFirst()
        {
            var configured = Temp();
            // Once ClientPath is set, it is the first root enumerated.
            Constants.ClientPath = configured;
            Assert.Equal(configured, ClientFolders.EnumerateClientRoots().First());

            // An empty flash folder under the configured path is passed over for the official one.
            Directory.CreateDirectory(Path.Combine(configured, "data", "main", "flash"));
            // Group2 makes the official flash folder non-empty, so it wins over the empty
            // configured one.
            Directory.CreateDirectory(Path.Combine(official, "data", "main", "flash", "Group2"));
            Assert.Equal(Path.Combine(official, "data", "main", "flash"), ClientFolders.ResolveFlashDirectory());

            // Once the configured flash folder has content, it wins again.
            Directory.CreateDirectory(Path.Combine(configured, "data", "main", "flash", "Group1"));
            Assert.Equal(Path.Combine(configured, "data", "main", "flash"), ClientFolders.ResolveFlashDirectory());
        }

        [Fact]
        public void MigratesTheFlatLayoutOnce()
        {
            // Registered before writing, so Dispose removes whatever migration leaves in the root;
            // LoaderConfig.json is expected to stay there.
            made.AddRange(new[] { "Conquer.exe", "data", "Version.dat", "LoaderConfig.json" }.Select(n => Path.Combine(root, n)));
            Write(root, "Conquer.exe", 5);
            Write(root, "data/main/flash/Group1/x.swf", 5);
            Write(root, "Version.dat", 5);
            Write(root, "LoaderConfig.json", 5);

            ClientFolders.TryMigrateFlatClientLayout();
            Assert.True(ClientFolders.HasClientExecutable(official));
            Assert.True(File.Exists(Path.Combine(official, "data", "main", "flash", "Group1", "x.swf")));
            Assert.True(File.Exists(Path.Combine(official, "Version.dat")));
            Assert.False(File.Exists(Path.Combine(root, "Conquer.exe")));
            Assert.False(Directory.Exists(Path.Combine(root, "data")));
            Assert.True(File.Exists(Path.Combine(root, "LoaderConfig.json")));

            // Once the official folder has the client, a new root exe stays where it is.
            Write(root, "Conquer.exe", 7);
            ClientFolders.TryMigrateFlatClientLayout();
            // The sizes 7 and 5 tell the new root executable apart from the migrated one, showing
            // that the second migration moved nothing.
            Assert.Equal(7, new FileInfo(Path.Combine(root, "Conquer.exe")).Length);
            Assert.Equal(5, new FileInfo(Path.Combine(official, "Conquer.exe")).Length);
        }
    }
}
