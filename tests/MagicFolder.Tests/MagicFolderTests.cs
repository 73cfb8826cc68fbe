/*
 * Exercises MagicFolder against a live SQL Server database and checks the resulting rows with the
 * Scalar and Count queries from StandIns. Most tests build a folder through SavedFolder or
 * FolderWith, which save its topics before its paths, so the folder has an ID before any links to
 * it are written. Most tests also work under their own topic and path prefix, such as job5, so
 * that rows left by other tests in the same database don't change their counts. The tests cover
 * account listing, finding a folder by its topic set, saving items, term searches, folder
 * listings, renames, wipes and link deletion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using MagicFolderCreator;
using Ralvavan.SQL;
using Xunit;
using static MagicFolderCreator.Tests.StandIns;

namespace MagicFolderCreator.Tests
{
    /// <summary>
    /// Putting this class in the StandIns collection shares that fixture, and xUnit runs classes in
    /// one collection one at a time, so these tests never overlap the class that rewrites the
    /// server list.
    /// </summary>
    [Collection("StandIns")]
    public class MagicFolderTests
    {
        /// <summary>
        /// Passed as the event arguments to the searches and renames that take a worker; its
        /// argument is null.
        /// </summary>
        readonly DoWorkEventArgs e = new DoWorkEventArgs(null);

        /// <summary>
        /// The fixture is taken only so that xUnit builds it before these tests run; the tests use
        /// its static members instead.
        /// </summary>
        public MagicFolderTests(StandIns standIns)
        {
        }

        /// <summary>
        /// Creates a folder on the test connection, adds each topic and saves it, which gives the
        /// folder an ID, or the ID of an existing folder with the same topic set.
        /// </summary>
        static MagicFolder SavedFolder(params string[] topics)
        {
            MagicFolder folder = new MagicFolder(SqlConnectionString);
            foreach (string topic in topics)
            {
                folder.addTopic(topic);
            }
            folder.Save();
            return folder;
        }

        /// <summary>
        /// Saves a one-topic folder, then adds and saves the paths, failing the test at once if
        /// SaveUriToDatabase returns false so that later asserts never run on a partial setup.
        /// </summary>
        static MagicFolder FolderWith(string topic, params string[] paths)
        {
            MagicFolder folder = SavedFolder(topic);
            foreach (string path in paths)
            {
                folder.AddUri(path);
            }
            Assert.True(folder.SaveUriToDatabase());
            return folder;
        }

        /// <summary>
        /// Returns the GlobalID of the row whose Type is 6 and whose LocalID matches the FileTable
        /// row with this path.
        /// </summary>
        static long GlobalIDOfFile(string path)
        {
            return Convert.ToInt64(Scalar("SELECT GlobalID FROM GlobalID INNER JOIN FileTable ON GlobalID.LocalID=FileTable.LocalID WHERE Type=6 AND Path=@p0", path));
        }

        /// <summary>
        /// Collects the Path of each result in the order the search returned them, so that tests
        /// can assert that order.
        /// </summary>
        static string[] Paths(ArrayList found)
        {
            List<string> paths = new List<string>();
            foreach (MagicFileType item in found)
            {
                paths.Add(item.Path);
            }
            return paths.ToArray();
        }

        /// <summary>
        /// Sorts in place with ordinal comparison, for searches whose result order isn't asserted;
        /// for example, ".../b" sorts before ".../rome/guide".
        /// </summary>
        static string[] Sorted(string[] paths)
        {
            Array.Sort(paths, StringComparer.Ordinal);
            return paths;
        }

        [Fact]
        public void ListsTheAccountsButUserZero()
        {
            // Users 0, 1 and 2 are inserted with one parameterised statement; user 0 must be left
            // out of the list.
            string sql = "INSERT INTO UserTable(UserID, Email, FirstName, LastName) VALUES (@p0, @p1, @p2, @p3)";
            Scalar(sql, 0, "system@example.com", "System", "Account");
            Scalar(sql, 1, "ann@example.com", "Ann", "Lee");
            Scalar(sql, 2, "bob@example.com", "Bob", "Ray");

            ArrayList accounts = MagicFolder.getAccountList(sqlTypes.SQLServer);

            // Each entry is the email, two spaces, then "(ID" with the user ID, a colon and the
            // first and last names in parentheses.
            Assert.Equal(new object[] { "ann@example.com  (ID1: Ann Lee)", "bob@example.com  (ID2: Bob Ray)" }, accounts.ToArray());
        }

        [Fact]
        public void SaveCreatesTheFolderOfItsTopicsAndFindsItAgain()
        {
            MagicFolder folder = SavedFolder("job4 sea", "job4 sun");

            long id = Convert.ToInt64(folder.ID);
            // The folder's own GlobalID row has Type 4, and it links through Network to exactly
            // two rows of Type 3, one per topic.
            Assert.Equal(4L, Convert.ToInt64(Scalar("SELECT Type FROM GlobalID WHERE GlobalID=@p0", id)));
            Assert.Equal(2, Count("Network INNER JOIN GlobalID ON ToGlobalID=GlobalID.GlobalID WHERE FromGlobalID=@p0 AND Type=3", id));
            // Saving the same topics in the other order finds the existing folder instead of
            // creating a new one, so the IDs match.
            Assert.Equal(folder.ID, SavedFolder("job4 sun", "job4 sea").ID);
        }

        [Fact]
        public void OnlyTheSameSetOfTopicsFindsTheSameFolder()
        {
            string pair = SavedFolder("rule a", "rule b").ID;
            string superset = SavedFolder("rule a", "rule b", "rule c").ID;
            string subset = SavedFolder("rule a").ID;

            // Two, three and one topics give three different IDs, so sharing some topics is not
            // enough to match a folder.
            Assert.Equal(3, new HashSet<string>(new string[] { pair, superset, subset }).Count);
            // Reordering the three topics still finds the superset folder.
            Assert.Equal(superset, SavedFolder("rule c", "rule b", "rule a").ID);
        }

        [Fact]
        public void WithNoConnectionStringNothingIsSaved()
        {
            // With an empty connection string, Save leaves ID null, SaveUriToDatabase returns
            // false and no GlobalID row holds the topic.
            MagicFolder folder = new MagicFolder("");
            folder.addTopic("never saved");
            folder.Save();
            folder.AddUri("/home/test/never/saved.txt");

            Assert.Null(folder.ID);
            Assert.False(folder.SaveUriToDatabase());
            Assert.Equal(0, Count("GlobalID WHERE Value=@p0", "never saved"));
        }

        [Fact]
        public void SavesFilesFoldersAndWebPagesIntoTheFolder()
        {
            MagicFolder folder = SavedFolder("job5");
            // A path without a trailing separator is saved as a file, one ending in a separator as
            // a folder, and an http URL with a title as a web page.
            folder.AddUri("/home/test/job5/notes.txt");
            folder.AddUri("/home/test/job5/");
            folder.AddUri("http://www.example.com/job5", "Job five");

            Assert.True(folder.SaveUriToDatabase());
            long id = Convert.ToInt64(folder.ID);
            // This shared join takes row T of the item table, its GlobalID by LocalID and the
            // Network link from this folder; each count then adds the item's Type and key.
            string linked = " INNER JOIN GlobalID ON GlobalID.LocalID=T.LocalID INNER JOIN Network ON ToGlobalID=GlobalID.GlobalID WHERE FromGlobalID=@p0 AND ";
            Assert.Equal(1, Count("FileTable T" + linked + "Type=6 AND Path=@p1", id, "/home/test/job5/notes.txt"));
            Assert.Equal(1, Count("FolderTable T" + linked + "Type=20 AND Path=@p1", id, "/home/test/job5/"));
            Assert.Equal(1, Count("WebPage T" + linked + "Type=7 AND URL=@p1 AND Title=@p2", id, "http://www.example.com/job5", "Job five"));
        }

        [Fact]
        public void SearchesTheFilesHoldingEveryTermNewestFirst()
        {
            MagicFolder folder = FolderWith("job6", "/home/test/job6/red/apple.txt");
            // The pause makes the first file older than the two saved after it, so newest-first
            // order puts green/apple before red/apple.
            Thread.Sleep(20);
            folder.AddUri("/home/test/job6/green/apple.txt");
            folder.AddUri("/home/test/job6/green/pear.txt");
            Assert.True(folder.SaveUriToDatabase());

            // Repeating job6 doesn't change the match: a file must hold both job6 and apple, which
            // leaves out pear.txt.
            ArrayList found = folder.SearchFilesInDatabase("job6 apple job6", Worker(), e);

            Assert.Equal(new string[] { "/home/test/job6/green/apple.txt", "/home/test/job6/red/apple.txt" }, Paths(found));
            // Items from this search are MagicFileType values whose Type is "file".
            Assert.Equal("file", ((MagicFileType)found[0]).Type);
        }

        [Fact]
        public void ASearchWithAnEmptyTermReturnsNull()
        {
            MagicFolder folder = new MagicFolder(SqlConnectionString);

            // An empty term makes each of the three searches return null rather than an empty
            // list, even on a working connection.
            Assert.Null(folder.SearchFilesInDatabase("", Worker(), e));
            Assert.Null(folder.SearchWebInDatabase("", Worker(), e));
            Assert.Null(folder.SearchFoldersInDatabase("", Worker(), e));
        }

        [Fact]
        public void SearchesTheWebPagesWhoseUrlOrWhoseTitleHoldsEveryTerm()
        {
            MagicFolder folder = SavedFolder("job7");
            folder.AddUri("http://www.example.com/job7/rome/guide", "Travel");
            folder.AddUri("http://www.example.com/job7/b", "Rome city guide");
            folder.AddUri("http://www.example.com/job7/rome", "Guide");
            Assert.True(folder.SaveUriToDatabase());

            // A page matches when its URL alone or its title alone holds every term, regardless of
            // case. /rome/guide matches by URL and /b by title, but /rome has rome only in its URL
            // and guide only in its title, so it is left out.
            ArrayList found = folder.SearchWebInDatabase("rome guide rome", Worker(), e);

            // Sorted because this test doesn't assert the result order.
            Assert.Equal(new string[] { "http://www.example.com/job7/b", "http://www.example.com/job7/rome/guide" }, Sorted(Paths(found)));
        }

        [Fact]
        public void SearchesTheFoldersHoldingEveryTerm()
        {
            MagicFolder folder = FolderWith("job8", "/home/test/job8/music/jazz/", "/home/test/job8/music/rock/", "/home/test/job8/films/jazz/");

            // Both jazz folders hold job8 and jazz, while music/rock lacks jazz.
            ArrayList found = folder.SearchFoldersInDatabase("job8 jazz job8", Worker(), e);

            Assert.Equal(new string[] { "/home/test/job8/films/jazz/", "/home/test/job8/music/jazz/" }, Sorted(Paths(found)));
        }

        [Fact]
        public void ListsEveryFileUnderAFolderPath()
        {
            MagicFolder folder = FolderWith("job9", "/home/test/job9/a/x.txt", "/home/test/job9/a/sub/y.txt", "/home/test/job9/b/z.txt");

            // Lists files at any depth under the prefix, here x.txt and sub/y.txt, and nothing
            // under the sibling folder b.
            ArrayList found = folder.SearchFoldersAndSubFoldersInDatabase("/home/test/job9/a/");

            Assert.Equal(new string[] { "/home/test/job9/a/x.txt", "/home/test/job9/a/sub/y.txt" }, Paths(found));
        }

        [Fact]
        public void ListsOnlyTheFilesDirectlyInsideAFolder()
        {
            MagicFolder folder = FolderWith("job13", "/home/test/job13/a/x.txt", "/home/test/job13/a/sub/y.txt");

            // The uppercase A still matches the stored lowercase a, and sub/y.txt is left out
            // because it sits one level deeper.
            ArrayList found = folder.SearchFilesWithinAFolder("/home/test/job13/A/");

            Assert.Equal(new string[] { "/home/test/job13/a/x.txt" }, Paths(found));
            Assert.Equal("file", ((MagicFileType)found[0]).Type);
            // An empty folder path returns null.
            Assert.Null(folder.SearchFilesWithinAFolder(""));
        }

        [Fact]
        public void RenamesAFileAndAFolderWithEveryFileUnderItAndPassesOverAWebPage()
        {
            // The stored set holds a file, a folder with files at two depths, a web page, and a
            // sibling folder docs2 whose name starts with docs.
            FolderWith("job10", "/home/test/job10/old.txt", "/home/test/job10/docs/", "/home/test/job10/docs/a.txt", "/home/test/job10/docs/sub/b.txt", "http://www.example.com/job10",
                "/home/test/job10/docs2/", "/home/test/job10/docs2/c.txt");
            // This unsaved folder only carries the renames; each three-argument AddUri gives the
            // new path, its last segment and the path to rename.
            MagicFolder rename = new MagicFolder(SqlConnectionString);
            rename.AddUri("/home/test/job10/new.txt", "new.txt", "/home/test/job10/old.txt");
            // The stored folder named without its separator; its sibling docs2 is not renamed.
            rename.AddUri("/home/test/job10/papers/", "papers", "/home/test/job10/docs");
            // The web page pair is given too, yet the asserts below expect its URL to stay
            // unchanged.
            rename.AddUri("http://www.example.com/job10/new", "new", "http://www.example.com/job10");

            // With false, the files beneath docs move at every depth; the next test shows the true
            // case.
            Assert.True(rename.RenameUriToDatabase(false, Worker(), e));
            Assert.Equal(1, Count("FileTable WHERE Path=@p0", "/home/test/job10/new.txt"));
            Assert.Equal(1, Count("FolderTable WHERE Path=@p0", "/home/test/job10/papers/"));
            // Both nested files now sit under papers, and the listing returns sub/b.txt before
            // a.txt.
            Assert.Equal(new string[] { "/home/test/job10/papers/sub/b.txt", "/home/test/job10/papers/a.txt" },
                Paths(rename.SearchFoldersAndSubFoldersInDatabase("/home/test/job10/papers/")));
            // No file keeps the old name or the old docs prefix, and the old folder row is gone.
            Assert.Equal(0, Count("FileTable WHERE Path=@p0 OR Path LIKE @p1", "/home/test/job10/old.txt", "/home/test/job10/docs/%"));
            Assert.Equal(0, Count("FolderTable WHERE Path=@p0", "/home/test/job10/docs/"));
            // The web page keeps its URL, and docs2 and its file keep their paths.
            Assert.Equal(1, Count("WebPage WHERE URL=@p0", "http://www.example.com/job10"));
            Assert.Equal(1, Count("FolderTable WHERE Path=@p0", "/home/test/job10/docs2/"));
            Assert.Equal(1, Count("FileTable WHERE Path=@p0", "/home/test/job10/docs2/c.txt"));
        }

        [Fact]
        public void AnExactMatchRenameMovesOnlyTheFilesDirectlyInsideTheFolder()
        {
            FolderWith("exact", "/home/test/exact/docs/", "/home/test/exact/docs/a.txt", "/home/test/exact/docs/sub/b.txt");
            MagicFolder rename = new MagicFolder(SqlConnectionString);
            rename.AddUri("/home/test/exact/papers/", "papers", "/home/test/exact/docs/");

            // With true, only files directly inside docs move: a.txt moves to papers while
            // sub/b.txt keeps its old path.
            Assert.True(rename.RenameUriToDatabase(true, Worker(), e));
            Assert.Equal(1, Count("FileTable WHERE Path=@p0", "/home/test/exact/papers/a.txt"));
            Assert.Equal(1, Count("FileTable WHERE Path=@p0", "/home/test/exact/docs/sub/b.txt"));
        }

        [Fact]
        public void WipeRemovesTheItemEvenWhenAnotherFolderLinksIt()
        {
            string path = "/home/test/job11/report.txt";
            // Two folders link the same file, so the item has two Network links.
            FolderWith("job11 one", path);
            FolderWith("job11 two", path);
            long item = GlobalIDOfFile(path);
            MagicFolder wipe = new MagicFolder(SqlConnectionString);
            // The wipe folder has no topics and no ID; only the path selects the item.
            wipe.AddUri(path);

            // Wiping removes every Network link to the item, its GlobalID row and its FileTable
            // row, even though another folder still links it.
            Assert.True(wipe.WipeUriFromDatabase());
            Assert.Equal(0, Count("Network WHERE ToGlobalID=@p0", item));
            Assert.Equal(0, Count("GlobalID WHERE GlobalID=@p0", item));
            Assert.Equal(0, Count("FileTable WHERE Path=@p0", path));
        }

        [Fact]
        public void DeleteRemovesThisFoldersLinkAndKeepsTheRowsWhileAnotherFolderLinksTheItem()
        {
            string path = "/home/test/job12/report.txt";
            long one = Convert.ToInt64(FolderWith("job12 one", path).ID);
            long two = Convert.ToInt64(FolderWith("job12 two", path).ID);
            long item = GlobalIDOfFile(path);
            // Saving the job12 one topic again finds folder one, so the removal acts on its link;
            // missing.txt was never stored, and the call still returns true.
            MagicFolder remove = SavedFolder("job12 one");
            remove.AddUri("/home/test/job12/missing.txt");
            remove.AddUri(path);

            Assert.True(remove.DeleteUriFromDatabase_NOTWORKING_YET());
            // Only folder one's link goes; folder two's link, the GlobalID row and the FileTable
            // row all stay.
            Assert.Equal(0, Count("Network WHERE FromGlobalID=@p0 AND ToGlobalID=@p1", one, item));
            Assert.Equal(1, Count("Network WHERE FromGlobalID=@p0 AND ToGlobalID=@p1", two, item));
            Assert.Equal(1, Count("GlobalID WHERE GlobalID=@p0", item));
            Assert.Equal(1, Count("FileTable WHERE Path=@p0", path));

            remove = SavedFolder("job12 two");
            remove.AddUri(path);
            // Once the last link is removed, the item's GlobalID and FileTable rows go as well.
            Assert.True(remove.DeleteUriFromDatabase_NOTWORKING_YET());
            Assert.Equal(0, Count("GlobalID WHERE GlobalID=@p0", item));
            Assert.Equal(0, Count("FileTable WHERE Path=@p0", path));
        }
    }
}
