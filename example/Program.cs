/*
 * Runs the library the way a launcher would for one server, whose name is the first argument, or
 * null without one. It first moves a flat client layout out of the launcher root, then copies the
 * official client into the server's folder when that folder lacks its executable and the official
 * one has it. It then hashes every file there into the folder's index and saves it once. Finally
 * it looks for the flash folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using CLCore.Models;
using CLCore.Updater;

namespace CLCore.Example
{
    /// <summary>
    /// Uso de la biblioteca como lo hace un launcher. La carpeta del programa es la raiz del launcher.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The final report has a null CurrentFile, which string concatenation prints as empty, so
        /// that line ends in a space.
        /// </summary>
        private class ConsoleProgress : IProgress<CloneProgress>
        {
            public void Report(CloneProgress value)
            {
                Console.WriteLine("  " + value.CompletedBytes + "/" + value.TotalBytes + " " + value.CurrentFile);
            }
        }

        public static void Main(string[] args)
        {
            // Runs before the official folder is checked, so a client just moved out of the
            // launcher root already counts as installed.
            ClientFolders.TryMigrateFlatClientLayout();

            var official = ClientFolders.GetOfficialClientDirectory();
            var officialReady = ClientFolders.HasClientExecutable(official);
            Console.WriteLine("Cliente oficial: " + official + (officialReady ? " (instalado)" : " (sin cliente)"));

            var server = new ServerConfiguration { ServerName = args.Length > 0 ? args[0] : null };
            var dir = ClientFolders.GetClientDirectory(server);
            // For the official server, dir is the official folder itself, so once that folder
            // holds the executable the first check fails and no copy onto itself is tried.
            if (!ClientFolders.HasClientExecutable(dir, server.ExecutableName) && officialReady)
            {
                Console.WriteLine("Copiando " + ClientFolders.EstimateDirectorySize(official) + " bytes a " + dir);
                ClientFolders.CloneClientDirectory(official, dir, new ConsoleProgress(), CancellationToken.None);
            }

            Console.WriteLine("Ejecutable: " + ClientFolders.GetExecutablePath(server));

            // Indice de los archivos del cliente de este servidor, salvo el propio indice.
            var index = ClientIndex.Load(dir);
            var indexPath = ClientIndex.GetPath(dir);
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Save rewrites this file, so an entry for it would be out of date as soon as the
                // index is saved.
                if (file == indexPath)
                    continue;
                using (var stream = File.OpenRead(file))
                {
                    // Hashes the whole stream into 64 lowercase hex characters; Record stores it
                    // under the path relative to dir.
                    var sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
                    index.Record(Path.GetRelativePath(dir, file), new FileInfo(file), sha256);
                }
            }
            // Saved once after the loop, not once per file.
            index.Save(dir);
            Console.WriteLine("Indice: " + index.Files.Count + " archivos en " + indexPath);

            var flash = ClientFolders.ResolveFlashDirectory();
            Console.WriteLine(flash == null ? "No se encontro la carpeta flash." : "Carpeta flash: " + flash);
        }
    }
}
