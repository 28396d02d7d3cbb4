/*
 * Keeps a per-client-folder JSON record of each file's size, last-write time in UTC ticks and
 * SHA-256, keyed by relative path, together with installed and pending version strings. Load
 * treats a missing or unreadable record as an empty one, and Save replaces the stored record
 * through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CLCore.Updater
{
    /// <summary>
    /// Entrada del registro de archivos del cliente: tamano, fecha de modificacion y SHA-256.
    /// </summary>
    public class IndexedFile
    {
        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("modifiedUtc")]
        public long ModifiedUtcTicks { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }

    public class ClientIndex
    {
        private const string FileName = "QuaroRia.update.json";

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("verifiedUtc")]
        public DateTime? VerifiedUtc { get; set; }

        [JsonProperty("pendingVersion")]
        public string PendingVersion { get; set; }

        [JsonProperty("files")]
        public Dictionary<string, IndexedFile> Files { get; set; }

        public ClientIndex()
        {
            // Keys use PathUtils.PathComparer, and Find, Record and Forget pass every path through
            // PathUtils.Normalize before using it as a key.
            Files = new Dictionary<string, IndexedFile>(PathUtils.PathComparer);
        }

        /// <summary>
        /// Cierto solo si el indice describe exactamente la version publicada y no quedan
        /// descargas pendientes.
        /// </summary>
        public bool IsComplete(string remoteVersion)
        {
            // Example: Version 1.2 with no PendingVersion is complete for remote 1.2 in any letter
            // case; a non-blank PendingVersion or a blank Version makes it incomplete.
            return !string.IsNullOrWhiteSpace(Version)
                && string.IsNullOrWhiteSpace(PendingVersion)
                && string.Equals(Version, remoteVersion, StringComparison.OrdinalIgnoreCase);
        }

        public IndexedFile Find(string relativePath)
        {
            IndexedFile entry;
            // Returns null when no entry exists for the normalized path.
            return Files.TryGetValue(PathUtils.Normalize(relativePath), out entry) ? entry : null;
        }

        public void Record(string relativePath, FileInfo file, string sha256)
        {
            // Overwrites any earlier entry with the file's current length, UTC last-write ticks
            // and the given hash, which is stored as passed rather than computed here.
            Files[PathUtils.Normalize(relativePath)] = new IndexedFile
            {
                Size = file.Length,
                ModifiedUtcTicks = file.LastWriteTimeUtc.Ticks,
                Sha256 = sha256,
            };
        }

        public void Forget(string relativePath)
        {
            Files.Remove(PathUtils.Normalize(relativePath));
        }

        public static string GetPath(string clientDirectory)
        {
            return Path.Combine(clientDirectory, FileName);
        }

        public static ClientIndex Load(string clientDirectory)
        {
            var path = GetPath(clientDirectory);
            try
            {
                if (File.Exists(path))
                {
                    var index = JsonConvert.DeserializeObject<ClientIndex>(File.ReadAllText(path));
                    if (index != null)
                    {
                        // The dictionary is rebuilt with PathComparer whatever the deserializer
                        // produced, and a missing files list becomes empty; if two stored keys are
                        // equal under that comparer, the constructor throws and the catch below
                        // yields an empty index.
                        if (index.Files == null)
                            index.Files = new Dictionary<string, IndexedFile>(PathUtils.PathComparer);
                        else
                            index.Files = new Dictionary<string, IndexedFile>(index.Files, PathUtils.PathComparer);
                        return index;
                    }
                }
            }
            catch (Exception)
            {
                // Un indice ilegible no es un error: se empieza con uno vacio.
            }

            return new ClientIndex();
        }

        public void Save(string clientDirectory)
        {
            var path = GetPath(clientDirectory);
            var temp = path + ".tmp";
            // Writing to a .tmp file first leaves the existing index untouched if serialization or
            // writing fails; the old file is deleted before the move because File.Move does not
            // overwrite an existing target.
            File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.None));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }
    }
}
