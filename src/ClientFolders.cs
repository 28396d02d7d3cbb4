/*
 * Decides where each server's client files live under the launcher's folder and keeps those
 * folders usable. Featured servers, or a null server, share one fixed official folder; any other
 * server gets a folder named from its sanitized server name, which EnsureClientDirectory creates
 * and seeds with a LEEME.txt note while it is empty. CloneClientDirectory copies an installed
 * client into another folder with throttled progress, skipping logs and LEEME.txt, and removes the
 * partial copy when copying fails or is cancelled. The remaining helpers detect executables, list
 * candidate client roots in a fixed order, and move a client installed directly in the launcher
 * folder into the official one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CLCore.Models;

namespace CLCore.Updater
{
    public static class ClientFolders
    {
        /// <summary>Carpeta donde vive el cliente oficial.</summary>
        public const string OfficialFolderName = "quaroria";

        public static string GetLauncherRoot()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrWhiteSpace(baseDir))
                baseDir = Directory.GetCurrentDirectory();
            // Trailing separators are trimmed and the path made absolute so that string
            // comparisons against paths built from this root, such as the official-folder check in
            // CloneClientDirectory, see one consistent form.
            return Path.GetFullPath(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        public static string GetOfficialClientDirectory()
        {
            return Path.Combine(GetLauncherRoot(), OfficialFolderName);
        }

        public static string GetClientDirectory(ServerConfiguration server)
        {
            // A null server and any featured server both resolve to the official folder, so they
            // share one installation; only other servers get a per-name folder.
            if (server == null || FeaturedServer.IsFeatured(server))
                return GetOfficialClientDirectory();

            return Path.Combine(GetLauncherRoot(), SanitizeFolderName(server.ServerName));
        }

        public static string GetCustomClientDirectory(string serverName)
        {
            // Unlike GetClientDirectory this applies no featured-server check, so it always yields
            // a name-based folder, which SanitizeFolderName keeps distinct from the official one.
            return Path.Combine(GetLauncherRoot(), SanitizeFolderName(serverName));
        }

        public static string SanitizeFolderName(string serverName)
        {
            if (string.IsNullOrWhiteSpace(serverName))
                return "custom-server";

            var invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(serverName.Trim().Length);
            foreach (var ch in serverName.Trim())
            {
                if (invalid.Contains(ch))
                    builder.Append('_');
                else
                    builder.Append(ch);
            }

            // Invalid characters become underscores before leading and trailing spaces, dots and
            // underscores are stripped. Example: "a/b" becomes "a_b"; "..." strips to empty and
            // falls back to "custom-server"; "QUARORIA" matches the official name ignoring case
            // and becomes "QUARORIA-custom".
            var safe = builder.ToString().Trim(' ', '.', '_');
            if (string.IsNullOrWhiteSpace(safe))
                safe = "custom-server";

            // No colisionar con la carpeta oficial aunque el usuario use ese nombre.
            if (string.Equals(safe, OfficialFolderName, StringComparison.OrdinalIgnoreCase))
                safe += "-custom";

            return safe;
        }

        public static bool HasClientExecutable(string clientDirectory, string executableName = null)
        {
            if (string.IsNullOrWhiteSpace(clientDirectory) || !Directory.Exists(clientDirectory))
                return false;

            // A blank executable name defaults to Conquer.exe, which is looked for in the folder
            // itself and then in its Env_DX8 and Env_DX9 subfolders; any hit counts.
            var exe = string.IsNullOrWhiteSpace(executableName) ? "Conquer.exe" : executableName;
            return File.Exists(Path.Combine(clientDirectory, exe))
                || File.Exists(Path.Combine(clientDirectory, "Env_DX8", exe))
                || File.Exists(Path.Combine(clientDirectory, "Env_DX9", exe));
        }

        // --- Copiar cliente oficial a otra carpeta sin volver a descargar ---

        public static long EstimateDirectorySize(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return 0L;

            long total = 0L;
            // Uses the same skip rule as the copy, so logs and LEEME.txt are left out of the
            // total; files whose length cannot be read count as zero, making the result an
            // estimate.
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                if (ShouldSkipClonePath(file))
                    continue;
                try { total += new FileInfo(file).Length; }
                catch { /* ignorar archivos inaccesibles */ }
            }
            return total;
        }

        /// <summary>
        /// Copies a client tree into destinationDirectory, replacing whatever is there. Directories
        /// are created first, then files are streamed one at a time, with cancellation checked
        /// before each entry and after each chunk read. Throws DirectoryNotFoundException for a
        /// missing source and InvalidOperationException for a forbidden target.
        /// </summary>
        public static void CloneClientDirectory(
            string sourceDirectory,
            string destinationDirectory,
            IProgress<CloneProgress> progress,
            CancellationToken cancellation)
        {
            if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
                throw new DirectoryNotFoundException("No existe la carpeta de origen del cliente: " + sourceDirectory);

            var source = Path.GetFullPath(sourceDirectory);
            var destination = Path.GetFullPath(destinationDirectory);
            var officialRoot = Path.GetFullPath(GetOfficialClientDirectory());

            // The official folder is refused as a target because the destination is wiped before
            // copying.
            if (string.Equals(destination, officialRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("No se puede clonar hacia la carpeta oficial quaroria/.");

            // Rejects identical paths and either folder nested inside the other: a destination
            // inside the source would be picked up by the source enumeration, and a source inside
            // the destination would be deleted by the wipe below.
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)
                || destination.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || source.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Origen y destino de la copia no son validos.");

            var totalBytes = EstimateDirectorySize(source);
            long completed = 0;
            var success = false;
            long lastReported = -1;
            var lastReportUtc = DateTime.MinValue;

            // Throttles progress: a report is sent when the count reaches the estimated total,
            // after at least 1 MiB since the last report, or after 250 ms. The initial -1 and
            // DateTime.MinValue make the first call always report; with 256 KiB chunks the byte
            // rule alone fires every fourth chunk. It reads the captured completed variable, which
            // CopyFileWithProgress advances by reference before each call.
            Action<string> report = currentFile =>
            {
                if (progress == null)
                    return;

                var now = DateTime.UtcNow;
                if (completed == totalBytes || completed - lastReported >= 1024 * 1024 || (now - lastReportUtc).TotalMilliseconds >= 250)
                {
                    lastReported = completed;
                    lastReportUtc = now;
                    progress.Report(new CloneProgress
                    {
                        CompletedBytes = completed,
                        TotalBytes = totalBytes,
                        CurrentFile = currentFile,
                    });
                }
            };

            // Existing content at the destination is deleted first, so old files are not left
            // mixed with the clone.
            if (Directory.Exists(destination))
                Directory.Delete(destination, recursive: true);

            Directory.CreateDirectory(destination);

            try
            {
                foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
                {
                    cancellation.ThrowIfCancellationRequested();
                    var relative = GetRelativePath(source, dir);
                    // A directory is skipped only by its own name, so one ending in .log is not
                    // created here; files inside it are still copied, because the file loop
                    // creates each target's parent folder.
                    if (ShouldSkipClonePath(relative))
                        continue;
                    Directory.CreateDirectory(Path.Combine(destination, relative));
                }

                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    cancellation.ThrowIfCancellationRequested();
                    var relative = GetRelativePath(source, file);
                    if (ShouldSkipClonePath(relative) || ShouldSkipClonePath(file))
                        continue;

                    var target = Path.Combine(destination, relative);
                    var targetDir = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(targetDir))
                        Directory.CreateDirectory(targetDir);

                    CopyFileWithProgress(file, target, ref completed, report, cancellation);
                }

                success = true;
                // This final report bypasses the throttle; when the estimate was zero, for
                // instance because every file was skipped, the copied byte count stands in as the
                // total.
                if (progress != null)
                {
                    progress.Report(new CloneProgress
                    {
                        CompletedBytes = completed,
                        TotalBytes = totalBytes > 0 ? totalBytes : completed,
                        CurrentFile = null,
                    });
                }
            }
            finally
            {
                // Deletes the half-built destination after cancellation or an error; a failure
                // during that delete is swallowed so the original exception keeps propagating.
                if (!success)
                {
                    try
                    {
                        if (Directory.Exists(destination))
                            Directory.Delete(destination, recursive: true);
                    }
                    catch { /* no ocultar excepcion original */ }
                }
            }
        }

        private static void CopyFileWithProgress(
            string sourceFile,
            string destFile,
            ref long completed,
            Action<string> report,
            CancellationToken cancellation)
        {
            // One 256 KiB buffer sets both the chunk size and the FileStream buffer size;
            // FileMode.Create truncates an existing target.
            var buffer = new byte[256 * 1024];
            using (var input = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan))
            using (var output = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.SequentialScan))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each read and before writing, so a cancelled copy stops within
                    // one chunk and leaves a partial target for the caller's cleanup to remove.
                    cancellation.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    completed += read;
                    if (report != null)
                        report(Path.GetFileName(sourceFile));
                }
            }

            try
            {
                // The source's attributes are applied with ReadOnly cleared so the cloned files
                // stay writable; errors here do not fail the copy.
                var attrs = File.GetAttributes(sourceFile) & ~FileAttributes.ReadOnly;
                File.SetAttributes(destFile, attrs);
            }
            catch { /* best-effort */ }
        }

        private static bool ShouldSkipClonePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            var name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name))
                return false;

            // No copiar los logs a la carpeta nueva.
            if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                return true;

            // Matches by file name only: any name ending in .log, or exactly LEEME.txt, ignoring
            // case; a blank path or one without a file name is never skipped. LEEME.txt is the
            // note EnsureClientDirectory writes, so it is not carried into a new folder.
            return string.Equals(name, "LEEME.txt", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetRelativePath(string root, string fullPath)
        {
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var prefix = rootFull + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(fullPath);
            // A path outside the root falls back to its bare file name instead of throwing.
            // Example: root C:\L\quaroria and path C:\L\quaroria\data\a.dat give data\a.dat.
            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(target);
            return target.Substring(prefix.Length);
        }

        public static string EnsureClientDirectory(ServerConfiguration server)
        {
            var dir = GetClientDirectory(server);
            Directory.CreateDirectory(dir);

            // Only non-official folders get the note, and only when the folder holds nothing
            // besides LEEME.txt and the note is absent, which in practice means an empty folder.
            if (server != null && !FeaturedServer.IsFeatured(server))
            {
                var hasClient = Directory.EnumerateFileSystemEntries(dir)
                    .Any(p => !string.Equals(Path.GetFileName(p), "LEEME.txt", StringComparison.OrdinalIgnoreCase));
                var readme = Path.Combine(dir, "LEEME.txt");
                if (!hasClient && !File.Exists(readme))
                {
                    File.WriteAllText(readme,
                        "QuaroRia Launcher" + Environment.NewLine +
                        "=====================" + Environment.NewLine +
                        Environment.NewLine +
                        "Carpeta del realm: " + server.ServerName + Environment.NewLine +
                        Environment.NewLine +
                        "Copia aqui los archivos del cliente de este servidor" + Environment.NewLine +
                        "(Conquer.exe, data, ani, etc.) y vuelve a pulsar ENTRAR." + Environment.NewLine +
                        Environment.NewLine +
                        "El cliente oficial de quaroria.com se descarga solo" + Environment.NewLine +
                        "en la carpeta \"" + OfficialFolderName + "\"." + Environment.NewLine,
                        Encoding.UTF8);
                }
            }

            return dir;
        }

        public static string GetExecutablePath(ServerConfiguration server)
        {
            // Resolving the path goes through EnsureClientDirectory, so it also creates the folder
            // and may write the note; it returns the top-level path without checking that the file
            // exists.
            var dir = EnsureClientDirectory(server);
            var exe = string.IsNullOrWhiteSpace(server?.ExecutableName) ? "Conquer.exe" : server.ExecutableName;
            return Path.Combine(dir, exe);
        }

        public static string ResolveFlashDirectory()
        {
            foreach (var root in EnumerateClientRoots())
            {
                var candidate = Path.Combine(root, "data", "main", "flash");
                // Returns the first root, in EnumerateClientRoots order, whose data/main/flash
                // folder has a subfolder whose name starts with Group; null when none qualifies.
                if (Directory.Exists(candidate) && Directory.EnumerateDirectories(candidate, "Group*").Any())
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Yields roots lazily in priority order: Constants.ClientPath when set, the official
        /// folder, the launcher root, then the working directory. Each is made absolute and
        /// duplicates are dropped ignoring case, so a working directory equal to the launcher root
        /// is yielded once.
        /// </summary>
        public static IEnumerable<string> EnumerateClientRoots()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidates = new[]
            {
                string.IsNullOrWhiteSpace(Constants.ClientPath) ? null : Constants.ClientPath,
                GetOfficialClientDirectory(),
                GetLauncherRoot(),
                Directory.GetCurrentDirectory(),
            };
            foreach (var c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c))
                    continue;
                var full = Path.GetFullPath(c);
                if (seen.Add(full))
                    yield return full;
            }
        }

        public static void TryMigrateFlatClientLayout()
        {
            var root = GetLauncherRoot();
            var game = GetOfficialClientDirectory();
            Directory.CreateDirectory(game);

            var legacyExe = Path.Combine(root, "Conquer.exe");
            // Runs only when the launcher root holds Conquer.exe and the official folder does not;
            // the official folder is created either way.
            if (File.Exists(Path.Combine(game, "Conquer.exe")) || !File.Exists(legacyExe))
                return;

            var gameFiles = new[]
            {
                "Conquer.exe", "Env_DX8", "Env_DX9", "ani", "data", "map", "sound", "ini", "c3",
                "effects", "help", "interface", "UserData", "Version.dat", "COServer.dat",
                "Servers.dat", "settings.ini", "client.version", ".client-index.json",
            };

            var keepAtRoot = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ConquerLoader.exe", "Plugins", "CLHook.dll", "CLHook.ini", "COHook.dll",
                "ConquerCipherHook.dll", "COFlashFixer.dll", "TQAnp.dll", "LoaderConfig.json",
                "LoaderConfig.json.enc", "languages", "logs",
            };

            foreach (var name in gameFiles)
            {
                if (keepAtRoot.Contains(name))
                    continue;
                var src = Path.Combine(root, name);
                var dst = Path.Combine(game, name);
                // Each listed entry is moved only if it exists at the root and nothing of that
                // name is already in the official folder; failed moves are ignored. Conquer.exe is
                // first in the list, so once it has moved, later calls return at the guard above.
                if ((File.Exists(src) || Directory.Exists(src)) && !File.Exists(dst) && !Directory.Exists(dst))
                {
                    try { Directory.Move(src, dst); }
                    catch { /* ignorar */ }
                }
            }
        }
    }
}
