/*
 * Checks the overlay DataManager against its own database file in the temp folder, using real
 * files and folders under a per-instance temp directory. xUnit builds a new instance for each
 * fact, so every fact opens a fresh file, and Dispose closes the manager before deleting the file
 * and directory. Add records a status for an application and a path; IsMember checks a path
 * against one status; Remove clears by application, by application and path, or everything.
 */
using System;
using System.IO;
using Mellera.OverlayDatabase;
using Xunit;

namespace Mellera.Sync.Tests.OverlayDatabase
{
    public class DataManagerTests : IDisposable
    {
        /// <summary>
        /// A new GUID in each name keeps instances from sharing a file or directory.
        /// </summary>
        readonly string DbPath = Path.Combine(Path.GetTempPath(), "mellera-overlay-tests-" + Guid.NewGuid() + ".db");

        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "mellera-overlay-" + Guid.NewGuid());
        readonly DataManager m_Db;

        public DataManagerTests()
        {
            Directory.CreateDirectory(m_Dir);
            m_Db = new DataManager(DbPath);
            m_Db.Open();
        }

        public void Dispose()
        {
            // Close comes first so the database file is no longer held open when it is deleted.
            m_Db.Close();
            Directory.Delete(m_Dir, true);
            File.Delete(DbPath);
        }

        /// <summary>
        /// Writes a one-character file so the path exists on disk.
        /// </summary>
        string NewFile(string name)
        {
            var path = Path.Combine(m_Dir, name);
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void AFileMatchesExactlyAndAddReplacesItsStatus()
        {
            var file = NewFile("a.txt");
            var other = NewFile("b.txt");
            m_Db.Add("app", file, 1);
            Assert.True(m_Db.IsMember(file, 1));
            Assert.False(m_Db.IsMember(other, 1));

            // A second Add for the same application and path replaces status 1 with 2 rather than
            // adding to it.
            m_Db.Add("app", file, 2);
            Assert.False(m_Db.IsMember(file, 1));
            Assert.True(m_Db.IsMember(file, 2));
        }

        [Fact]
        public void AFolderMatchesThroughWhatLiesBeneathItButNotASiblingWithTheSamePrefix()
        {
            var folder = Path.Combine(m_Dir, "a");
            var sibling = Path.Combine(m_Dir, "ab");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(sibling);
            // Only a path beneath the folder is recorded; the folder itself is never added.
            m_Db.Add("app", folder + @"\sub\c.txt", 3);

            Assert.True(m_Db.IsMember(folder, 3));
            Assert.False(m_Db.IsMember(folder, 1));
            // "ab" begins with the folder's name "a" but is a sibling, so matching stops at a
            // separator boundary.
            Assert.False(m_Db.IsMember(sibling, 3));
        }

        [Fact]
        public void OnePathKeepsAStatusPerApplicationAndRemoveTakesOnlyTheNamedOnes()
        {
            var file = NewFile("a.txt");
            m_Db.Add("one", file, 1);
            // Two applications keep separate statuses for the same file.
            m_Db.Add("two", file, 2);

            m_Db.Remove("one");
            Assert.False(m_Db.IsMember(file, 1));
            Assert.True(m_Db.IsMember(file, 2));

            m_Db.Add("one", file, 1);
            // Removing by application and path drops only that pair; the "one" entry stays.
            m_Db.Remove("two", file);
            Assert.True(m_Db.IsMember(file, 1));
            Assert.False(m_Db.IsMember(file, 2));

            // Remove with no arguments clears every application's entries.
            m_Db.Remove();
            Assert.False(m_Db.IsMember(file, 1));
        }
    }
}
