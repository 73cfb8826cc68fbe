/*
 * Tests how RalvavanTypes and ConnectionString.getSring read the server list that
 * StandIns.WriteServers writes, one engine name per row. Each test rewrites the list and restores
 * a single SQLServer row in finally, so other tests sharing the fixture see the default list.
 * LoadWatchingForms runs the load while a WinForms timer records the windows it raises and closes
 * its message boxes, so tests can count message boxes and flash messages.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Ralvavan.SQL;
using Ralvavan.WebServices;
using Xunit;

namespace MagicFolderCreator.Tests
{
    [Collection("StandIns")]
    public class RalvavanTypesTests
    {
        /// <summary>
        /// The shared fixture, kept for WriteServers and ServersFile.
        /// </summary>
        readonly StandIns standIns;

        public RalvavanTypesTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void LoadsOneEntryARowOfTheServerList()
        {
            standIns.WriteServers("Oracle", "SQLServer");
            try
            {
                RalvavanTypes types = new RalvavanTypes();

                // There is one info entry per row, in the order written, so Oracle comes first.
                Assert.Equal(2, types.info.Length);
                Assert.Equal("Oracle", types.info[0].engine);
                Assert.Equal("Data Source=Oracle", types.info[0].connection);
                Assert.Equal("SQLServer", types.info[1].engine);
                // The SQLServer entry carries prefix dbo, the shared test connection string and
                // site local.
                Assert.Equal("dbo", types.info[1].prefix);
                Assert.Equal(StandIns.SqlConnectionString, types.info[1].connection);
                Assert.Equal("local", types.info[1].site);
            }
            finally
            {
                standIns.WriteServers("SQLServer");
            }
        }

        [Fact]
        public void GivesTheConnectionStringOfTheEngineAndEmptyWhenTheListLacksIt()
        {
            standIns.WriteServers("Oracle", "SQLServer");
            try
            {
                Assert.Equal(StandIns.SqlConnectionString, ConnectionString.getSring(sqlTypes.SQLServer));
                standIns.WriteServers("Oracle");
                // Once the list is rewritten without SQLServer, the lookup gives an empty string
                // rather than throwing.
                Assert.Equal("", ConnectionString.getSring(sqlTypes.SQLServer));
            }
            finally
            {
                standIns.WriteServers("SQLServer");
            }
        }

        [Fact]
        public void AListWithNoRowsLeavesInfoEmptyAndFlashesTheWarning()
        {
            standIns.WriteServers();
            try
            {
                List<Form> messageBoxes = new List<Form>();
                List<Form> flashes = new List<Form>();

                // An empty list leaves info empty, shows no message box and shows one flash
                // warning.
                Assert.Empty(LoadWatchingForms(messageBoxes, flashes).info);
                Assert.Empty(messageBoxes);
                Assert.Single(flashes);
            }
            finally
            {
                standIns.WriteServers("SQLServer");
            }
        }

        [Fact]
        public void AnErrorTableShowsTheMessageBoxOnEachOfThreeTries()
        {
            // The stand-in answers an "Error" table when it can't read the servers file.
            File.WriteAllText(standIns.ServersFile, "not a server list");
            try
            {
                List<Form> messageBoxes = new List<Form>();
                List<Form> flashes = new List<Form>();

                // With an unreadable file, info stays empty, the message box appears three times,
                // once per try, and one flash follows.
                Assert.Empty(LoadWatchingForms(messageBoxes, flashes).info);
                Assert.Equal(3, messageBoxes.Count);
                Assert.Single(flashes);
            }
            finally
            {
                standIns.WriteServers("SQLServer");
            }
        }

        /// <summary>
        /// Loads the server list while a timer notes the windows shown: message boxes, which it
        /// closes, and borderless flash messages, which close by themselves.
        /// </summary>
        static RalvavanTypes LoadWatchingForms(List<Form> messageBoxes, List<Form> flashes)
        {
            // A System.Windows.Forms.Timer raises Tick on this thread only while a message loop
            // runs, such as the loop of a modal window the constructor shows. That lets the
            // handler close a message box so the load can continue.
            using (Timer timer = new Timer())
            {
                // Checks the open windows every 200 ms.
                timer.Interval = 200;
                timer.Tick += delegate
                {
                    // Takes a snapshot of OpenForms first, because closing a form while
                    // enumerating the collection would change it.
                    foreach (Form form in ToArray(Application.OpenForms))
                    {
                        // Borderless forms count as flashes, recorded once and left to close by
                        // themselves; any other form is recorded once as a message box and closed.
                        if (form.FormBorderStyle == FormBorderStyle.None)
                        {
                            if (!flashes.Contains(form))
                            {
                                flashes.Add(form);
                            }
                        }
                        else if (!messageBoxes.Contains(form))
                        {
                            messageBoxes.Add(form);
                            form.Close();
                        }
                    }
                };
                timer.Start();
                // The using statement disposes the timer after the constructor returns.
                return new RalvavanTypes();
            }
        }

        /// <summary>
        /// Copies the collection by index into an array snapshot.
        /// </summary>
        static Form[] ToArray(FormCollection forms)
        {
            Form[] array = new Form[forms.Count];
            for (int i = 0; i < forms.Count; i++)
            {
                array[i] = forms[i];
            }
            return array;
        }
    }
}
