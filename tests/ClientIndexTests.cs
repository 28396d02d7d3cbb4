/*
 * Tests ClientIndex in its own temp folder per test instance, which the constructor creates and
 * Dispose deletes with all contents. The tests cover lookup across different spellings of a path,
 * a save and load round trip, tolerant loading of bad or missing files, and the IsComplete rule.
 */
using System;
using System.IO;
using CLCore.Updater;
using Xunit;

namespace CLCore.Tests
{
    public class ClientIndexTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "clcore-" + Guid.NewGuid().ToString("N"));

        public ClientIndexTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, recursive: true);
        }

        private FileInfo ThreeByteFile()
        {
            var path = Path.Combine(dir, "a.dds");
            // Rewrites the same three-byte file on every call, so Size is 3 whenever an entry
            // comes from it.
            File.WriteAllBytes(path, new byte[3]);
            return new FileInfo(path);
        }

        [Fact]
        public void FindsOneEntryUnderEverySpellingOfAPath()
        {
            var index = new ClientIndex();
            // Recorded with backslashes. Lookups with "./", doubled slashes or different casing
            // must reach the same entry, while a different file name must not.
            index.Record(@"data\main\a.dds", ThreeByteFile(), "abc");
            Assert.Equal(3, index.Find("./data/main/a.dds").Size);
            Assert.Equal("abc", index.Find("Data//Main/A.DDS").Sha256);
            Assert.Null(index.Find("data/main/b.dds"));

            // Forget with a leading slash and a "." segment must remove that entry, leaving Files
            // empty.
            index.Forget("/data/./main/a.dds");
            Assert.Null(index.Find(@"data\main\a.dds"));
            Assert.Empty(index.Files);
        }

        [Fact]
        public void SavesAndLoadsTheIndex()
        {
            var index = new ClientIndex { Version = "1.2" };
            index.Record("data/main/a.dds", ThreeByteFile(), "old");
            index.Save(dir);
            // The second Save overwrites the first; after both, the index file must exist and no
            // *.tmp file may remain.
            index.Record("data/main/a.dds", ThreeByteFile(), "new");
            index.Save(dir);

            Assert.True(File.Exists(Path.Combine(dir, "QuaroRia.update.json")));
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
            var loaded = ClientIndex.Load(dir);
            Assert.Equal("1.2", loaded.Version);
            Assert.Equal("new", loaded.Find(@"DATA\main\a.dds").Sha256);
        }

        [Fact]
        public void LoadsAnUnreadableOrMissingIndexAsEmpty()
        {
            // Malformed JSON and a null files list both load as an empty index instead of
            // throwing; a missing folder loads with a null Version.
            File.WriteAllText(ClientIndex.GetPath(dir), "{ not json");
            Assert.Empty(ClientIndex.Load(dir).Files);
            File.WriteAllText(ClientIndex.GetPath(dir), "{\"version\":\"1\",\"files\":null}");
            Assert.Empty(ClientIndex.Load(dir).Files);
            Assert.Null(ClientIndex.Load(Path.Combine(dir, "missing")).Version);
        }

        [Fact]
        public void IsCompleteOnlyForTheSameVersionWithNothingPending()
        {
            // A null Version does not count as complete even for a null request. Matching versions
            // count only while PendingVersion is unset.
            var index = new ClientIndex();
            Assert.False(index.IsComplete(null));
            index.Version = "1.2";
            Assert.True(index.IsComplete("1.2"));
            Assert.False(index.IsComplete("1.3"));
            index.PendingVersion = "1.3";
            Assert.False(index.IsComplete("1.2"));
        }
    }
}
