/*
 * Keeps a named grouping of paths in SQL Server: a folder is a GlobalID row of type 4 whose
 * Network links to type 3 topic rows define it, and files, folders and web pages live in
 * FileTable, FolderTable and WebPage, each reached through its own GlobalID row and linked from
 * the folder through Network. A caller sets the static connection string through the constructor,
 * adds topics with addTopic and calls Save, which finds the folder that has exactly those topics
 * or creates it, and leaves its id in id_. Paths queued with AddUri are then written, removed or
 * renamed by the Uri methods, which link from id_ and give each entry its own transaction. The
 * search methods read the path tables directly; every method that reaches the database opens and
 * closes its own connection and mostly reports errors through a log or a flash message, returning
 * null or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;

using System.Windows.Forms;
using System.IO;

using Ralvavan;
using Ralvavan.SQL;
using RALVAVAN.Message;

namespace MagicFolderCreator
{
    /// <summary>
    /// One instance holds one folder's topics, its id once saved, and a queue of paths. The
    /// connection string is static, so all instances share whichever string was set last.
    /// </summary>
    public class MagicFolder
    {
        public const string DBType = "4";
        public const string FileType = "6";
        public const string WebType = "7";
        public const string FolderType = "20";
        /// <summary>
        /// Shared by every instance. Each database method except getAccountList checks it first and
        /// returns early, with nothing, false or null, while it is null or empty.
        /// </summary>
        public static string connectionString = "";
        /// <summary>
        /// Created on the first addTopic call and null until then. Save walks it without checking,
        /// so at least one addTopic call must come first; a null dictionary throws inside Save's
        /// try and ends with id_ set to null.
        /// </summary>
        TopicDictionary topics_; //SQL Server type topic where type = 3 in the global id table
        /// <summary>
        /// Written only by Save, from the folder id found or inserted, and set to null when Save
        /// fails. The Uri methods turn it into FromGlobalID with Convert.ToInt32, which gives 0 for
        /// a null string, so Save should run first on the same instance.
        /// </summary>
        string id_;
        /// <summary>
        /// Filled by the AddUri overloads and never emptied in this class, so each Uri method call
        /// works through every entry added so far, including ones handled by an earlier call.
        /// </summary>
        ArrayList uris_; //SQL server type URI, where type is 6 in the global id table

        #region Properties
        /// <summary>
        /// Readonly, return the global id of the Magic Folder (type 4)
        /// if Null write data first.
        /// </summary>
        public string ID
        {
            get
            {
                return id_;
            }
        }
        #endregion


        /// <summary>
        /// Initialize Magic Folder Object.
        /// </summary>
        /// <param name="connectionString_">Set sql connection string.</param>
        public MagicFolder(string connectionString_)
        {
            // Writes the static field, so this changes the connection used by every instance,
            // including ones already built or built with the parameterless constructor.
            connectionString = connectionString_;
        }
        /// <summary>
        /// Leaves the shared connection string as it is; an instance made this way can reach the
        /// database only after some other call has set it.
        /// </summary>
        public MagicFolder()
        {
        }

        /// <summary>
        /// Add a topic name to represent the Magic folder.
        /// </summary>
        /// <param name="strTopic">Global ID's value in SQL database will equal topic's name.
        /// No Duplicate topic names.</param>
        public void addTopic(string strTopic)
        {
            // The dictionary is built lazily here, which is the only place topics_ is assigned.
            if (topics_ == null)
            {
                topics_ = new TopicDictionary();
            }
            // Each topic is keyed by its Value, so what TopicDictionary does with a repeated key
            // decides how duplicate names behave. Save later calls Save on each stored Topic and
            // reads its ID.
            Topic t = new Topic(strTopic);

            topics_.Add(t.Value, t);
        }


        /// <summary>
        /// Save The Magic Folder
        /// </summary>
        public void Save()
        {
            object obj = null;
            // Without a connection string Save returns at once; nothing is written and id_ keeps
            // whatever value it had.
            if (connectionString == "" || connectionString == null)
            {
                return;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return;
                }
                try
                {
                    int intC;
                    // Up to ten passes: a closed connection is opened, and the next pass sees it
                    // Open and breaks, so a successful open is followed by one 200 ms sleep. Open
                    // throws when it fails instead of returning, so that exception leaves the loop
                    // and goes to the outer catch rather than being tried again.
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                    //SAVE TOPICS//
                    // "SELECT 1" is only a placeholder text. Topic.Save replaces it through the
                    // shared cmd.
                    SqlCommand cmd = new SqlCommand("SELECT 1", conn);
                    // One transaction covers the topic saves, the lookup and any insert of the
                    // folder and its links. When an exception skips Commit, the Close in the
                    // finally block rolls the pending transaction back, so none of those writes
                    // stay.
                    SqlTransaction trans = conn.BeginTransaction();
                    // A command on a connection with an open transaction must carry that
                    // transaction, so it is attached before any topic uses the shared cmd.
                    cmd.Transaction = trans;
                    // Each topic writes itself through the shared command and transaction; the
                    // lookup that follows needs every topic to exist in GlobalID so that its id
                    // can appear in the IN list.
                    foreach (string s in topics_.Keys)
                    {
                        Topic t = topics_[s];
                        //Add to Global ID table
                        t.Save(cmd);
                    }
                    //We now have the names of a bunch of topic(one new and existing), and a array list of each new topic
                    //We now want to select all the topics that match each topic that have the same number as the variable topics_.Count
                    {
                        // Looks for an existing node whose links to type 3 rows are exactly the
                        // given topics. With topics {A, B}: a node linked to A and B passes both
                        // counts of 2; one linked to A, B and C has 2 inner matches but 3 type 3
                        // links in total, so it is dropped; one linked only to A fails the inner
                        // count of 1.
                        System.Text.StringBuilder strB = new System.Text.StringBuilder();
                        strB.Append("	SELECT	FromGlobalID");
                        strB.Append("	FROM	dbo.Network INNER JOIN dbo.GlobalID ON Network.ToGlobalID=GlobalID.GlobalID");
                        strB.Append("	WHERE FromGlobalID IN");
                        strB.Append("	(");
                        strB.Append("		SELECT	FromGlobalID");
                        strB.Append("		FROM	dbo.Network INNER JOIN dbo.GlobalID ON Network.ToGlobalID=GlobalID.GlobalID");
                        // The text of topics_.ToString() is pasted after IN, so it must produce a
                        // parenthesized list that SQL accepts. The Type=3 filter restricts the
                        // count to topic rows.
                        strB.Append(string.Format("		WHERE	ToGlobalID IN {0} AND GlobalID.Type={1}", topics_.ToString(), "3"));
                        // The inner HAVING keeps nodes linked to as many of the listed topics as
                        // there are topics, that is, to all of them.
                        strB.Append(string.Format("		GROUP BY FromGlobalID having count(FromGlobalID)={0}", topics_.Count));
                        strB.Append("	)");
                        strB.Append(string.Format("	AND GlobalID.TYPE={0}", "3"));
                        // The outer HAVING counts all of the node's type 3 links, not just the
                        // listed ones, so a node with an extra topic fails; a folder's self link
                        // points at a type 4 row and is not counted.
                        strB.Append(string.Format("	GROUP BY FromGlobalID having count(FromGlobalID) ={0}", topics_.Count));

                        cmd.CommandText = strB.ToString();
                        // ExecuteScalar returns the first column of the first row, or null when no
                        // row matches; if several nodes match, whichever comes first is used.
                        obj = cmd.ExecuteScalar();
                        {
                            // A match reuses that folder: no new row or link is written, and the
                            // Commit that follows completes only the topic saves.
                            if (obj != null)
                            {
                                //The query above found a Magic Folder(type =3 in SQL....see GlobalID table)
                                //that matches the Topics in topics_, this is the ID of that folder.
                                id_ = obj.ToString();
                            }
                            else
                            {
                                //First add the magic folder
                                cmd.CommandText = "INSERT INTO GlobalID(Type, LastAccess) VALUES(@pType, GETDATE()) SELECT SCOPE_IDENTITY()";
                                // The INSERT and SELECT SCOPE_IDENTITY() run as one batch, so the
                                // scalar result is the GlobalID just created for the folder, with
                                // DBType as its type.
                                SqlParameter para = cmd.Parameters.Add("@pType", SqlDbType.TinyInt);
                                para.Direction = ParameterDirection.Input;
                                para.Value = DBType;
                                obj=cmd.ExecuteScalar();
                                if (obj != null)
                                {
                                    // From here id_ holds the new folder's id, even if a later
                                    // link insert fails, until the outer catch clears it.
                                    id_ = obj.ToString();

                                    //Set the relationship of Magic Folder to each topic
                                    cmd.CommandText = "	IF NOT EXISTS(SELECT 1 FROM Network WHERE FromGlobalID=@pFromglobalID AND ToGlobalID=@pToGlobalID)"
                                                        + "	BEGIN"
                                                        + "		INSERT INTO Network(FromGlobalID, ToGlobalID) VALUES (@pFromGlobalID, @pToglobalID)"
                                                        + "	END";
                                    // The two link parameters are added alongside @pType, which
                                    // stays in the collection and is sent again even though this
                                    // text does not use it.
                                    para = cmd.Parameters.Add("@pFromGlobalID", SqlDbType.BigInt);
                                    para.Direction = ParameterDirection.Input;
                                    para = cmd.Parameters.Add("@pToGlobalID", SqlDbType.BigInt);
                                    para.Direction = ParameterDirection.Input;

                                    foreach (string s in topics_.Keys)
                                    {
                                        // The ids are sent as BigInt but pass through Int32, so a
                                        // GlobalID above 2,147,483,647 throws an
                                        // OverflowException, which the outer catch handles by
                                        // setting id_ to null.
                                        cmd.Parameters["@pFromGlobalID"].Value = Convert.ToInt32(id_);
                                        cmd.Parameters["@pToGlobalID"].Value = Convert.ToInt32(topics_[s].ID);
                                        // The IF NOT EXISTS guard means a pair that is already
                                        // linked is not inserted a second time.
                                        cmd.ExecuteNonQuery();
                                    }
                                    //Set relationship of Magic Folder to its self
                                    cmd.Parameters["@pFromGlobalID"].Value = Convert.ToInt32(id_);
                                    cmd.Parameters["@pToGlobalID"].Value = Convert.ToInt32(id_);
                                    cmd.ExecuteNonQuery();
                                    //
                                    cmd.Parameters.Clear();
                                }
                            }

                            // A failed Commit is handled here and not rethrown, so the outer catch
                            // does not run and id_ keeps the value found or inserted above.
                            try
                            {
                                trans.Commit();
                            }
                            catch
                            {
                                try
                                {
                                    try
                                    {
                                        // The rollback itself can fail, for example when the
                                        // transaction has already ended; only a SqlException from
                                        // it is caught and logged.
                                        trans.Rollback();
                                    }
                                    catch (System.Data.SqlClient.SqlException ex)
                                    {
                                        if (DBConnection.dbLog != null)
                                        {
                                            DBConnection.dbLog.Write("MagicFolder.Save()\t: RollBack operation failed");
                                            DBConnection.dbLog.Write("MagicFolder.Save()\t:" + ex.Message);
                                        }
                                    }
                                }
                                finally
                                {
                                    // On a failed commit the connection is closed and the command
                                    // disposed here; the outer finally then sees the connection
                                    // already closed.
                                    if (conn != null)
                                    {
                                        if (conn.State != ConnectionState.Closed)
                                        {
                                            conn.Close();
                                        }
                                    }
                                    if (cmd != null)
                                    {
                                        cmd.Dispose();
                                    }
                                }
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception earlier in the method, from opening, a topic save, a query, an
                    // Int32 overflow or a null topics_, clears id_ so that no folder id is
                    // reported.
                    id_ = null;
                    if (DBConnection.dbLog != null)
                    {
                        DBConnection.dbLog.Write("MagicFolder.Save()\t:" + ex.Message);
                    }
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                    // id_ is null here after a caught exception, or when the insert returned no
                    // identity; since id_ is null, the logged message shows no id.
                    if (id_ == null)
                    {
                        if (DBConnection.dbLog != null)
                        {
                            DBConnection.dbLog.Write("Magic Folder " + id_ + "failed to create.");
                        }
                    }
                }
            }//eof using      
        }//eof function



        /// <summary>
        /// Save All Uris to database, connections are also made to Magic Folder.
        /// </summary>
        /// <returns>Returns true if save was successful. False if failure.</returns>
        public bool SaveUriToDatabase()
        {
            // False when any item failed, even if a later item succeeds.
            bool bRet = false;
            // bRet becomes true only after a commit, so an empty uris_ list, or one in which every
            // Path is null, also returns false.
            bool bFailed = false;
            // With no AddUri call, uris_ was never created and nothing is attempted.
            if (uris_ == null)
            {
                return false;
            }
            //First Save the file uri, folder uri and webpage uri
            #region [SQL String] Save Path to Table
            #region fileSQL
            System.Text.StringBuilder fileSQL = new System.Text.StringBuilder();
            // Find or insert: returns the stored LocalID for the path, or inserts a row and
            // returns SCOPE_IDENTITY(), so ExecuteScalar receives a single value either way. TOP 1
            // picks one row if the same path is stored more than once.
            fileSQL.Append("	IF EXISTS(SELECT 1 FROM FileTable WHERE Path=@pPath)");
            fileSQL.Append("	BEGIN	");
            fileSQL.Append("		Select Top 1 LocalID FROM FileTable	WHERE Path=@pPath");
            fileSQL.Append("	END");
            fileSQL.Append("	ELSE");
            fileSQL.Append("	BEGIN");
            fileSQL.Append("		INSERT INTO FileTable(Path, Description, LastAccess) VALUES (@pPath, @pdescription, GETDATE()) select SCOPE_IDENTITY()");
            fileSQL.Append("	END");
            #endregion
            #region folderSQL
            // The same find-or-insert against FolderTable, for entries of FolderType.
            System.Text.StringBuilder folderSQL = new System.Text.StringBuilder();
            folderSQL.Append("	IF EXISTS(SELECT 1 FROM FolderTable WHERE Path=@pPath)");
            folderSQL.Append("	BEGIN	");
            folderSQL.Append("		Select Top 1 LocalID FROM FolderTable WHERE Path=@pPath");
            folderSQL.Append("	END");
            folderSQL.Append("	ELSE");
            folderSQL.Append("	BEGIN");
            folderSQL.Append("		INSERT INTO FolderTable(Path, Description, LastAccess) VALUES (@pPath, @pdescription, GETDATE()) select SCOPE_IDENTITY()");
            folderSQL.Append("	END");
            #endregion
            #region webSQL
            // The same find-or-insert against WebPage, where the path goes into URL and the title
            // into TITLE.
            System.Text.StringBuilder webSQL = new System.Text.StringBuilder();
            webSQL.Append("	IF EXISTS(SELECT 1 FROM WebPage WHERE URL=@pPath)");
            webSQL.Append("	BEGIN	");
            webSQL.Append("		Select Top 1 LocalID FROM WebPage	WHERE URL=@pPath");
            webSQL.Append("	END");
            webSQL.Append("	ELSE");
            webSQL.Append("	BEGIN");
            webSQL.Append("		INSERT INTO WebPage(URL, TITLE, LastAccess) VALUES (@pPath, @pdescription, GETDATE()) select SCOPE_IDENTITY()");
            webSQL.Append("	END");
            #endregion
            #region globalSQL
            //Save a path to GlobalID
            System.Text.StringBuilder globalSQL = new System.Text.StringBuilder();
            // Finds or inserts the GlobalID row for a path. Matching on LocalID and Type together
            // keeps rows of different tables apart when their LocalIDs are equal.
            globalSQL.Append("	IF EXISTS(SELECT 1 FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType)");
            globalSQL.Append("	BEGIN	");
            globalSQL.Append("		Select Top 1 GlobalID FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType");
            globalSQL.Append("	END");
            globalSQL.Append("	ELSE");
            globalSQL.Append("	BEGIN");
            globalSQL.Append("		INSERT INTO GlobalID(LocalID, Type, LastAccess) VALUES (@pLocalID, @pType, GETDATE()) select SCOPE_IDENTITY()");
            globalSQL.Append("	END");
            #endregion
            #region pathToMagicFolderNetworkSQL
            //Make a Network connection between Magic Folder Global ID and the Path Global ID
            System.Text.StringBuilder pathToMagicFolderNetworkSQL = new System.Text.StringBuilder();
            // Adds the folder-to-path link only if it is not already there, so saving the same
            // entry twice leaves one link.
            pathToMagicFolderNetworkSQL.Append("	IF NOT EXISTS(SELECT 1 FROM Network WHERE FromGlobalID=@pFromGlobalID AND  ToGlobalID=@pToglobalID)");
            pathToMagicFolderNetworkSQL.Append("	BEGIN");
            pathToMagicFolderNetworkSQL.Append("		INSERT INTO Network(FromGlobalID, ToGlobalID) VALUES (@pFromGlobalID, @pToglobalID)");
            pathToMagicFolderNetworkSQL.Append("	END");
            #endregion
            #region magicFolderLastAccessSQL
            //Update the LastAccess Time of the Magic Folder
            System.Text.StringBuilder magicFolderLastAccessSQL = new System.Text.StringBuilder();
            // Touches the folder's LastAccess time; if no GlobalID row has that id, nothing
            // changes.
            magicFolderLastAccessSQL.Append("	IF EXISTS(SELECT 1 FROM GlobalID WHERE GlobalID=@pFromGlobalID)");
            magicFolderLastAccessSQL.Append("    BEGIN");
            magicFolderLastAccessSQL.Append("        UPDATE GlobalID");
            magicFolderLastAccessSQL.Append("            SET LastAccess=GETDATE()");
            magicFolderLastAccessSQL.Append("        WHERE GlobalID=@pFromGlobalID");
            magicFolderLastAccessSQL.Append("    END");
            #endregion
            #endregion

            // The SQL text above is built before this check, so a missing connection string
            // returns false without touching the database.
            if (connectionString == "" || connectionString == null)
            {
                return false;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return false;
                }
                try
                {
                    int intC;
                    // The same open loop as in Save, but with a 1000 ms sleep, so a successful
                    // open waits one second before the first statement.
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    SqlCommand cmd = conn.CreateCommand();
                    // One command and one set of parameters serve every statement for every entry.
                    // Each parameter in the collection is sent with each execution, so all of them
                    // are given values before each call even when the statement does not use them.
                    cmd.Connection = conn;
                    //Insert Parameter
                    SqlParameter para = cmd.Parameters.Add("@pPath", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pDescription", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pType", SqlDbType.TinyInt);
                    para.Direction = ParameterDirection.Input;
                    //Path to GlobalID Parameter
                    para = cmd.Parameters.Add("@pLocalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.Input;
                    //Network Parameter
                    para = cmd.Parameters.Add("@pFromGlobalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pToGlobalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.InputOutput;



                    // Entries are cast to MagicFolderUri, which is all the AddUri overloads put
                    // into uris_.
                    foreach (MagicFolderUri mfUri in uris_)
                    {
                        // An entry with a null Path is passed over with no transaction, and counts
                        // as neither success nor failure.
                        if (mfUri.Path != null)
                        {
                            #region SQL
                            // Each entry has its own transaction, so a failing entry is rolled
                            // back alone and entries committed before it stay.
                            SqlTransaction trans = conn.BeginTransaction();
                            cmd.Transaction = trans;
                            try
                            {
                                //QUERY: Save the URI, USE Transaction. That way if the insert fails it does rollback!
                                switch (mfUri.Type)
                                {
                                    // Type is compared as a string with the codes above; a value
                                    // that matches no case leaves CommandText as the previous
                                    // statement set it.
                                    case FileType:
                                        cmd.CommandText = fileSQL.ToString();
                                        break;
                                    case FolderType:
                                        cmd.CommandText = folderSQL.ToString();
                                        break;
                                    case WebType:
                                        cmd.CommandText = webSQL.ToString();
                                        break;
                                }
                                cmd.Parameters["@pPath"].Value = mfUri.Path;
                                cmd.Parameters["@pDescription"].Value = mfUri.Title;
                                // Convert.ToInt32 parses the string code, so a folder's "20" is
                                // sent as 20.
                                cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                                cmd.Parameters["@pLocalID"].Value = 0;
                                cmd.Parameters["@pFromGlobalID"].Value = 0;
                                cmd.Parameters["@pToGlobalID"].Value = 0;
                                int localPathKey;
                                // The find-or-insert always returns one value; going through
                                // ToString and Convert.ToInt32 turns it into an int, and a value
                                // beyond Int32 throws into the catch below, failing this entry.
                                object obj = cmd.ExecuteScalar();
                                if (obj != null)
                                {
                                    localPathKey = Convert.ToInt32(obj.ToString());
                                }
                                else
                                {
                                    localPathKey = 0;
                                }
                                //QUERY: Get Global id of the Local Path Key above
                                cmd.CommandText = globalSQL.ToString();
                                // The GlobalID step uses the LocalID just found together with the
                                // same type code, so it finds or creates the GlobalID row
                                // belonging to this path.
                                cmd.Parameters["@pLocalID"].Value = localPathKey;
                                cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                                cmd.Parameters["@pPath"].Value = mfUri.Path;
                                cmd.Parameters["@pDescription"].Value = mfUri.Title;
                                cmd.Parameters["@pFromGlobalID"].Value = 0;
                                cmd.Parameters["@pToGlobalID"].Value = 0;
                                int globalPathKey;
                                obj = cmd.ExecuteScalar();
                                if (obj != null)
                                {
                                    globalPathKey = Convert.ToInt32(obj.ToString());
                                }
                                else
                                {
                                    globalPathKey = 0;
                                }
                                //QUERY: Connect the Path Global Id To Topic(type 4) Global Id.
                                cmd.CommandText = pathToMagicFolderNetworkSQL.ToString();
                                // The folder id comes from Save through id_; a null id_ converts
                                // to 0.
                                cmd.Parameters["@pFromGlobalID"].Value = Convert.ToInt32(id_);
                                cmd.Parameters["@pToGlobalID"].Value = globalPathKey;
                                // The path fields are blanked because the link statement does not
                                // need them but they are still sent.
                                cmd.Parameters["@pPath"].Value = "";
                                cmd.Parameters["@pDescription"].Value = "";
                                cmd.Parameters["@pType"].Value = 0;
                                cmd.Parameters["@pLocalID"].Value = 0;
                                cmd.ExecuteNonQuery();
                                //QUERY: Update the LastAccess field of the Magic Folder
                                cmd.CommandText = magicFolderLastAccessSQL.ToString();
                                // LastAccess is updated once for each saved entry, inside the same
                                // transaction as the link.
                                cmd.Parameters["@pFromGlobalID"].Value = Convert.ToInt32(id_);
                                cmd.ExecuteNonQuery();

                                //If no errors commit transaction
                                trans.Commit();
                                bRet = true;
                            }
                            catch (Exception ex)
                            {
                                // Any exception in this entry's steps marks the whole call as
                                // failed and rolls back only this entry's writes.
                                bRet = false;
                                bFailed = true;
                                if (DBConnection.dbLog != null)
                                {
                                    DBConnection.dbLog.Write("MagicFolder.SaveUriToDatabase():\t" + ex.Message);
                                    DBConnection.dbLog.Write("Failed To Save " + mfUri.Path);
                                }
                                // A failed rollback is logged, and the loop continues with the
                                // next entry.
                                try
                                {
                                    //UH OOH: rollback theTransaction
                                    trans.Rollback();
                                }
                                catch (System.Data.SqlClient.SqlException exRB)
                                {
                                    bRet = false;
                                    if (DBConnection.dbLog != null)
                                    {
                                        DBConnection.dbLog.Write("MagicFolder.SaveUriToDatabase():\t" + exRB.Message);
                                        DBConnection.dbLog.Write("Failed To roll back database changes.");
                                    }
                                }
                            }
                            finally
                            {
                                cmd.Dispose();
                            }
                            #endregion
                        }
                    }
                }
                catch (Exception ex)
                {
                    bRet = false;
                    // An error outside the per-entry handling, such as a failure to open the
                    // connection, shows a flash message instead of writing to the log, and the
                    // method returns false.
                    iMindMessages.showFlashMessage(ex.Message + "Failed to load files to Magic Folder.", 2000, 70);
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            // Example: three entries where the second fails leave bRet true from the third but
            // bFailed true, so false is returned; true needs at least one commit and no failure.
            if (bRet && !bFailed)
            {
                return true;
            }
            return false;
        }//eof function



        /// <summary>
        /// Remove a uri from the Magic Folder.
        /// </summary>
        /// <returns></returns>
        public bool WipeUriFromDatabase()
        {
            // As in SaveUriToDatabase, this result is false when any item failed.
            bool bRet = false;
            // bFailed keeps any failure on record for the final result, even after later entries
            // commit.
            bool bFailed = false;
            if (uris_ == null)
            {
                return false;
            }
            //First Save the file uri, folder uri and webpage uri
            #region [SQL String] Get Path
            #region fileSQL
            System.Text.StringBuilder fileSQL = new System.Text.StringBuilder();
            // This lookup never inserts: a missing path returns 0 through the ELSE branch, so the
            // query always returns a row.
            fileSQL.Append("	IF EXISTS(SELECT 1 FROM FileTable WHERE Path=@pPath)");
            fileSQL.Append("	BEGIN	");
            fileSQL.Append("		Select Top 1 LocalID FROM FileTable	WHERE Path=@pPath");
            fileSQL.Append("	END");
            fileSQL.Append("	ELSE");
            fileSQL.Append("	BEGIN");
            fileSQL.Append("		Select 0");
            fileSQL.Append("	END");
            #endregion
            #region folderSQL
            System.Text.StringBuilder folderSQL = new System.Text.StringBuilder();
            folderSQL.Append("	IF EXISTS(SELECT 1 FROM FolderTable WHERE Path=@pPath)");
            folderSQL.Append("	BEGIN	");
            folderSQL.Append("		Select Top 1 LocalID FROM FolderTable	WHERE Path=@pPath");
            folderSQL.Append("	END");
            folderSQL.Append("	ELSE");
            folderSQL.Append("	BEGIN");
            folderSQL.Append("		Select 0");
            folderSQL.Append("	END");
            #endregion
            #region webSQL
            System.Text.StringBuilder webSQL = new System.Text.StringBuilder();
            // The web lookup follows the same pattern, testing for the row with a TOP 1 select
            // instead of SELECT 1.
            webSQL.Append("	IF EXISTS(Select Top 1 LocalID FROM WebPage	WHERE URL=@pPath)");
            webSQL.Append("	BEGIN	");
            webSQL.Append("		Select Top 1 LocalID FROM WebPage	WHERE URL=@pPath");
            webSQL.Append("	END");
            webSQL.Append("	ELSE");
            webSQL.Append("	BEGIN");
            webSQL.Append("		Select 0");
            webSQL.Append("	END");
            #endregion
            #region globalSQL
            //Save a path to GlobalID
            System.Text.StringBuilder globalSQL = new System.Text.StringBuilder();
            // The lookup by LocalID and Type also returns 0 when nothing matches, rather than no
            // row.
            globalSQL.Append("	IF EXISTS(Select Top 1 GlobalID FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType)");
            globalSQL.Append("	BEGIN	");
            globalSQL.Append("		Select Top 1 GlobalID FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType");
            globalSQL.Append("	END");
            globalSQL.Append("	ELSE");
            globalSQL.Append("	BEGIN");
            globalSQL.Append("		Select 0");
            globalSQL.Append("	END");
            #endregion
            #region pathNetworkSQL
            //Make a Network connection between Magic Folder Global ID and the Path Global ID
            System.Text.StringBuilder pathNetworkSQL = new System.Text.StringBuilder();
            // Removes every link that points at the path's GlobalID, from any folder and not only
            // from this one.
            pathNetworkSQL.Append("	DELETE FROM Network WHERE ToGlobalID=@pToGlobalID");
            #endregion
            #region pathGlobalIDSQL
            System.Text.StringBuilder globalIDSQL = new System.Text.StringBuilder();
            // The GlobalID row is removed by the same LocalID and Type pair that found it.
            globalIDSQL.Append("	DELETE FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType");
            #endregion
            #region pathFileTableSQL
            System.Text.StringBuilder fileTableSQL = new System.Text.StringBuilder();
            // Finally the path's own row is removed by its Path value, with one statement for each
            // table.
            fileTableSQL.Append("	DELETE FROM FileTable	WHERE Path=@pPath");
            #endregion
            #region pathFolderTableSQL
            System.Text.StringBuilder folderTableSQL = new System.Text.StringBuilder();
            folderTableSQL.Append("	DELETE FROM FolderTable	WHERE Path=@pPath");
            #endregion
            #region pathWebTableSQL
            System.Text.StringBuilder webTableSQL = new System.Text.StringBuilder();
            webTableSQL.Append("	DELETE FROM WebPage	WHERE URL=@pPath");
            #endregion

            #endregion

            // As in SaveUriToDatabase, the SQL text is ready before this check and an empty
            // connection string returns false.
            if (connectionString == "" || connectionString == null)
            {
                return false;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return false;
                }
                try
                {
                    int intC;
                    // The same open loop with a 200 ms sleep; an exception from Open goes to the
                    // outer catch.
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.Connection = conn;
                    //Insert Parameter
                    SqlParameter para = cmd.Parameters.Add("@pPath", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pDescription", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pType", SqlDbType.TinyInt);
                    para.Direction = ParameterDirection.Input;
                    //Path to GlobalID Parameter
                    para = cmd.Parameters.Add("@pLocalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.Input;
                    //Network Parameter
                    para = cmd.Parameters.Add("@pFromGlobalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pToGlobalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.InputOutput;



                    // There is no null Path check here; each entry is looked up by whatever Path
                    // holds.
                    foreach (MagicFolderUri mfUri in uris_)
                    {
                        // Each entry runs in its own transaction, so the link, GlobalID and table
                        // deletes for one path commit or roll back together.
                        SqlTransaction trans = conn.BeginTransaction();
                        cmd.Transaction = trans;
                        try
                        {
                            #region SQL
                            //QUERY: Save the URI, USE Transaction. That way if the insert fails it does rollback!
                            switch (mfUri.Type)
                            {
                                case FileType:
                                    cmd.CommandText = fileSQL.ToString();
                                    break;
                                case FolderType:
                                    cmd.CommandText = folderSQL.ToString();
                                    break;
                                case WebType:
                                    cmd.CommandText = webSQL.ToString();
                                    break;
                            }
                            cmd.Parameters["@pPath"].Value = mfUri.Path;
                            cmd.Parameters["@pDescription"].Value = mfUri.Title;
                            cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                            cmd.Parameters["@pLocalID"].Value = 0;
                            cmd.Parameters["@pFromGlobalID"].Value = 0;
                            cmd.Parameters["@pToGlobalID"].Value = 0;
                            string strResult=null;
                            // Since each lookup ends in Select 0, a path that is not stored comes
                            // back as 0, not null, and the steps below then run with LocalID 0.
                            object obj = cmd.ExecuteScalar();
                            if (obj != null)
                            {
                                strResult = obj.ToString();
                            }
                            // This continue runs only when ExecuteScalar returns null, which is
                            // when the lookup yields no value at all.
                            if (strResult==null)
                            {
                                continue;
                            }
                            int localPathKey = Convert.ToInt32(strResult);
                            //QUERY: Get Global id of the Local id above
                            cmd.CommandText = globalSQL.ToString();
                            cmd.Parameters["@pLocalID"].Value = localPathKey;
                            cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                            cmd.Parameters["@pPath"].Value = mfUri.Path;
                            cmd.Parameters["@pDescription"].Value = mfUri.Title;
                            cmd.Parameters["@pFromGlobalID"].Value = 0;
                            cmd.Parameters["@pToGlobalID"].Value = 0;
                            strResult = null;
                            obj = cmd.ExecuteScalar();
                            if (obj != null)
                            {
                                strResult = obj.ToString();
                            }
                            if (strResult == null)
                            {
                                continue;
                            }
                            int globalPathKey = Convert.ToInt32(strResult);
                            //QUERY: Connect the Path Global Id To Topic(type 4) Global Id.
                            cmd.CommandText = pathNetworkSQL.ToString();
                            // @pFromGlobalID is set to 0, but the delete filters on ToGlobalID
                            // alone, so the folder id plays no part here.
                            cmd.Parameters["@pFromGlobalID"].Value = 0;
                            cmd.Parameters["@pToGlobalID"].Value = globalPathKey;
                            cmd.Parameters["@pPath"].Value = "";
                            cmd.Parameters["@pDescription"].Value = "";
                            cmd.Parameters["@pType"].Value = 0;
                            cmd.Parameters["@pLocalID"].Value = 0;
                            cmd.ExecuteNonQuery();

                            //Clear Data in GlobalID
                            cmd.CommandText = globalIDSQL.ToString();
                            // The order is links first, then the GlobalID row, then the path row,
                            // so no Network row is left pointing at a removed GlobalID.
                            cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                            cmd.Parameters["@pLocalID"].Value = localPathKey;
                            cmd.ExecuteNonQuery();

                            //Clear Data in Uri Table
                            switch (mfUri.Type)
                            {
                                // A second switch chooses the delete for the table that the lookup
                                // used, keyed on the same type code.
                                case FileType:
                                    cmd.CommandText = fileTableSQL.ToString();
                                    break;
                                case FolderType:
                                    cmd.CommandText = folderTableSQL.ToString();
                                    break;
                                case WebType:
                                    cmd.CommandText = webTableSQL.ToString();
                                    break;
                            }
                            cmd.Parameters["@pPath"].Value = mfUri.Path;
                            cmd.ExecuteNonQuery();





                            //If no errors commit transaction
                            trans.Commit();
                            bRet = true;
                        }
                        catch (Exception ex)
                        {
                            // A failure in any of the three deletes rolls back all of them for
                            // this entry.
                            bRet = false;
                            bFailed = true;
                            if (DBConnection.dbLog != null)
                            {
                                DBConnection.dbLog.Write("MagicFolder.SaveUriToDatabase():\t" + ex.Message);
                                DBConnection.dbLog.Write("Failed To Save " + mfUri.Path);
                            }
                            try
                            {
                                //UH OOH: rollback theTransaction
                                trans.Rollback();
                            }
                            catch (System.Data.SqlClient.SqlException exRB)
                            {
                                bRet = false;
                                if (DBConnection.dbLog != null)
                                {
                                    DBConnection.dbLog.Write("MagicFolder.SaveUriToDatabase():\t" + exRB.Message);
                                    DBConnection.dbLog.Write("Failed To roll back database changes.");
                                }
                            }
                        }
                        finally
                        {
                            cmd.Dispose();
                        }
                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    bRet = false;
                    iMindMessages.showFlashMessage(ex.Message + "Failed to load files to Magic Folder.", 2000, 70);
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            if (bRet && !bFailed)
            {
                return true;
            }
            return false;
        }//eof function

        /// <summary>
        /// Works through the queued entries, removing only this folder's link to each path; the
        /// path's GlobalID and table rows are deleted only when no link to that path remains.
        /// Entries that are not found are rolled back and skipped, and the result follows the same
        /// rule as WipeUriFromDatabase.
        /// </summary>
        public bool DeleteUriFromDatabase_NOTWORKING_YET()
        {
            bool bRet = false;
            bool bFailed = false;
            if (uris_ == null)
            {
                return false;
            }
            //First Save the file uri, folder uri and webpage uri
            #region [SQL String] Get LocalID
            #region fileSQL
            System.Text.StringBuilder fileSQL = new System.Text.StringBuilder();
            // These lookups have no ELSE branch, so a path that is not stored gives no row, and
            // ExecuteScalar returns null.
            fileSQL.Append("		Select Top 1 LocalID FROM FileTable	WHERE Path=@pPath");
            #endregion
            #region folderSQL
            System.Text.StringBuilder folderSQL = new System.Text.StringBuilder();
            folderSQL.Append("		Select Top 1 LocalID FROM FolderTable WHERE Path=@pPath");
            #endregion
            #region webSQL
            System.Text.StringBuilder webSQL = new System.Text.StringBuilder();
            //This command returns zero rows if the path doesnt exist.
            webSQL.Append("		Select Top 1 LocalID FROM WebPage	WHERE URL=@pPath");
            #endregion
            #region globalSQL
            //Get the wrods KEY based on their local id and type
            System.Text.StringBuilder globalSQL = new System.Text.StringBuilder();
            //Select Globalid from global table based its local key and type
            globalSQL.Append("		Select Top 1 GlobalID FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType");
            #endregion
            #region pathNetworkSQL
            //Make a Network connection between Magic Folder Global ID and the Path Global ID
            System.Text.StringBuilder pathNetworkSQL = new System.Text.StringBuilder();
            // Only the single link from this folder to the path is deleted; links from other
            // folders stay.
            pathNetworkSQL.Append("	DELETE FROM Network WHERE FromGlobalID=@pFromGlobalID AND ToGlobalID=@pToGlobalID");
            #endregion
            #region pathGlobalIDSQL
            System.Text.StringBuilder globalIDSQL = new System.Text.StringBuilder();
            // The GlobalID row goes only when no link to the path is left. @pToglobalID here still
            // holds the path's GlobalID from the link delete, because only @pType and @pLocalID
            // are reassigned before this statement runs.
            globalIDSQL.Append(" IF NOT EXISTS(SELECT 1 FROM Network WHERE ToGlobalID=@pToglobalID)");
            globalIDSQL.Append(" BEGIN");
            globalIDSQL.Append("	DELETE FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType");
            globalIDSQL.Append(" END");
            #endregion
            #region pathFileTableSQL
            System.Text.StringBuilder fileTableSQL = new System.Text.StringBuilder();
            // The table row is removed under the same condition, so a path that another folder
            // still links to keeps both its GlobalID and its row.
            fileTableSQL.Append(" IF NOT EXISTS(SELECT 1 FROM Network WHERE ToGlobalID=@pToglobalID)");
            fileTableSQL.Append(" BEGIN");
            fileTableSQL.Append("	DELETE FROM FileTable	WHERE Path=@pPath");
            fileTableSQL.Append(" END");
            #endregion
            #region pathFolderTableSQL
            System.Text.StringBuilder folderTableSQL = new System.Text.StringBuilder();
            folderTableSQL.Append(" IF NOT EXISTS(SELECT 1 FROM Network WHERE ToGlobalID=@pToglobalID)");
            folderTableSQL.Append(" BEGIN");
            folderTableSQL.Append("	DELETE FROM FolderTable	WHERE Path=@pPath");
            folderTableSQL.Append(" END");
            #endregion
            #region pathWebTableSQL
            System.Text.StringBuilder webTableSQL = new System.Text.StringBuilder();
            webTableSQL.Append(" IF NOT EXISTS(SELECT 1 FROM Network WHERE ToGlobalID=@pToglobalID)");
            webTableSQL.Append(" BEGIN");
            webTableSQL.Append("	DELETE FROM WebPage	WHERE URL=@pPath");
            webTableSQL.Append(" END");
            #endregion

            #endregion

            if (connectionString == "" || connectionString == null)
            {
                return false;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return false;
                }
                try
                {
                    int intC;
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        // The same open loop as the other methods, with an exception from Open
                        // going to the outer catch.
                        System.Threading.Thread.Sleep(200);
                    }
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.Connection = conn;
                    //Insert Parameter
                    SqlParameter para = cmd.Parameters.Add("@pPath", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pDescription", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pType", SqlDbType.TinyInt);
                    para.Direction = ParameterDirection.Input;
                    //Path to GlobalID Parameter
                    para = cmd.Parameters.Add("@pLocalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.Input;
                    //Network Parameter
                    para = cmd.Parameters.Add("@pFromGlobalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pToGlobalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.InputOutput;



                    foreach (MagicFolderUri mfUri in uris_)
                    {
                        #region SQL
                        // Each entry has its own transaction, rolled back either on a missing row
                        // or on an exception.
                        SqlTransaction trans = conn.BeginTransaction();
                        cmd.Transaction = trans;
                        try
                        {
                            //QUERY: Save the URI, USE Transaction. That way if the insert fails it does rollback!
                            switch (mfUri.Type)
                            {
                                case FileType:
                                    cmd.CommandText = fileSQL.ToString();
                                    break;
                                case FolderType:
                                    cmd.CommandText = folderSQL.ToString();
                                    break;
                                case WebType:
                                    cmd.CommandText = webSQL.ToString();
                                    break;
                            }
                            cmd.Parameters["@pPath"].Value = mfUri.Path;
                            cmd.Parameters["@pDescription"].Value = mfUri.Title;
                            cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                            cmd.Parameters["@pLocalID"].Value = 0;
                            cmd.Parameters["@pFromGlobalID"].Value = 0;
                            cmd.Parameters["@pToGlobalID"].Value = 0;
                            string strResult=null;
                            object obj = cmd.ExecuteScalar();
                            if (obj != null)
                            {
                                strResult = obj.ToString();
                            }
                            // A path that is not stored is rolled back and skipped, so nothing
                            // changes for it.
                            if (strResult==null)
                            {
                                trans.Rollback();
                                continue;
                            }
                            int localPathKey = Convert.ToInt32(strResult);
                            //QUERY: Get Global id of the Local id above
                            cmd.CommandText = globalSQL.ToString();
                            cmd.Parameters["@pLocalID"].Value = localPathKey;
                            cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                            cmd.Parameters["@pPath"].Value = mfUri.Path;
                            cmd.Parameters["@pDescription"].Value = mfUri.Title;
                            cmd.Parameters["@pFromGlobalID"].Value = 0;
                            cmd.Parameters["@pToGlobalID"].Value = 0;
                            strResult = null;
                            obj = cmd.ExecuteScalar();
                            if (obj != null)
                            {
                                strResult = obj.ToString();
                            }
                            // A path without a GlobalID row is rolled back and skipped the same
                            // way.
                            if (strResult == null)
                            {
                                trans.Rollback();
                                continue;
                            }
                            int globalPathKey = Convert.ToInt32(strResult);
                            //QUERY: Connect the Path Global Id To Topic(type 4) Global Id.
                            cmd.CommandText = pathNetworkSQL.ToString();
                            // ID returns id_, so this relies on Save having set the folder id; a
                            // null id converts to 0.
                            cmd.Parameters["@pFromGlobalID"].Value = Convert.ToInt32(ID);
                            cmd.Parameters["@pToGlobalID"].Value = globalPathKey;
                            cmd.Parameters["@pPath"].Value = "";
                            cmd.Parameters["@pDescription"].Value = "";
                            cmd.Parameters["@pType"].Value = 0;
                            cmd.Parameters["@pLocalID"].Value = 0;
                            cmd.ExecuteNonQuery();

                            //Clear Data in GlobalID
                            cmd.CommandText = globalIDSQL.ToString();
                            // @pToGlobalID is left as it is on purpose: the IF NOT EXISTS test in
                            // this statement reads it.
                            cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                            cmd.Parameters["@pLocalID"].Value = localPathKey;
                            cmd.ExecuteNonQuery();

                            //Clear Data in Uri Table
                            switch (mfUri.Type)
                            {
                                case FileType:
                                    cmd.CommandText = fileTableSQL.ToString();
                                    break;
                                case FolderType:
                                    cmd.CommandText = folderTableSQL.ToString();
                                    break;
                                case WebType:
                                    cmd.CommandText = webTableSQL.ToString();
                                    break;
                            }
                            // @pToGlobalID still holds globalPathKey for the IF NOT EXISTS test,
                            // and only @pPath is changed for the delete.
                            cmd.Parameters["@pPath"].Value = mfUri.Path;
                            cmd.ExecuteNonQuery();





                            //If no errors commit transaction
                            trans.Commit();
                            // bRet is set only after a commit; skipped entries leave it as the
                            // previous entry left it.
                            bRet = true;
                        }
                        catch (Exception ex)
                        {
                            bRet = false;
                            bFailed = true;
                            if (DBConnection.dbLog != null)
                            {
                                DBConnection.dbLog.Write("MagicFolder.SaveUriToDatabase():\t" + ex.Message);
                                DBConnection.dbLog.Write("Failed To Save " + mfUri.Path);
                            }
                            try
                            {
                                //UH OOH: rollback theTransaction
                                trans.Rollback();
                            }
                            catch (System.Data.SqlClient.SqlException exRB)
                            {
                                bRet = false;
                                if (DBConnection.dbLog != null)
                                {
                                    DBConnection.dbLog.Write("MagicFolder.SaveUriToDatabase():\t" + exRB.Message);
                                    DBConnection.dbLog.Write("Failed To roll back database changes.");
                                }
                            }
                        }
                        finally
                        {
                            cmd.Dispose();
                        }
                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    bRet = false;
                    iMindMessages.showFlashMessage(ex.Message + "Failed to load files to Magic Folder.", 2000, 70);
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            if (bRet && !bFailed)
            {
                return true;
            }
            return false;
        }//eof function

        /// <summary>
        /// Renames the queued entries from OldPath to Path. A folder takes its stored subfolders
        /// and its files with it, and a path renamed onto one that already exists is merged, with
        /// its links moved to the existing row. With exactMatch, only files directly inside a
        /// folder move; otherwise files at any depth below it move too. worker and e may be null;
        /// when both are given, progress is reported and cancellation is honoured. Returns true
        /// only when at least one entry committed and none failed.
        /// </summary>
        public bool RenameUriToDatabase(bool exactMatch, BackgroundWorker worker, DoWorkEventArgs e)
        {
            bool bRet = false;
            bool bFailed = false;
            if (uris_ == null)
            {
                return false;
            }
            //First get the file uri, folder uri and webpage uri
            #region [SQL String] Get Path
            #region fileSQL
            System.Text.StringBuilder fileSQL = new System.Text.StringBuilder();
            // The lookups return 0 for a missing path, so the key can be tested with localPathKey
            // > 0.
            fileSQL.Append("	IF EXISTS(SELECT 1 FROM FileTable WHERE Path=@pPath)");
            fileSQL.Append("	BEGIN	");
            fileSQL.Append("		Select Top 1 LocalID FROM FileTable	WHERE Path=@pPath");
            fileSQL.Append("	END");
            fileSQL.Append("	ELSE");
            fileSQL.Append("	BEGIN");
            fileSQL.Append("		Select 0");
            fileSQL.Append("	END");
            #endregion
            #region folderSQL
            System.Text.StringBuilder folderSQL = new System.Text.StringBuilder();
            folderSQL.Append("	IF EXISTS(SELECT 1 FROM FolderTable WHERE Path=@pPath)");
            folderSQL.Append("	BEGIN	");
            folderSQL.Append("		Select Top 1 LocalID FROM FolderTable WHERE Path=@pPath");
            folderSQL.Append("	END");
            folderSQL.Append("	ELSE");
            folderSQL.Append("	BEGIN");
            folderSQL.Append("		Select 0");
            folderSQL.Append("	END");
            #endregion
            #region webSQL
            System.Text.StringBuilder webSQL = new System.Text.StringBuilder();
            webSQL.Append("	IF EXISTS(SELECT 1 FROM WebPage WHERE URL=@pPath)");
            webSQL.Append("	BEGIN	");
            webSQL.Append("		Select Top 1 LocalID FROM WebPage WHERE URL=@pPath");
            webSQL.Append("	END");
            webSQL.Append("	ELSE");
            webSQL.Append("	BEGIN");
            webSQL.Append("		Select 0");
            webSQL.Append("	END");
            #endregion
            #region globalSQL
            //Save a path to GlobalID
            System.Text.StringBuilder globalSQL = new System.Text.StringBuilder();
            // The GlobalID lookup also falls back to 0 when no row matches the LocalID and Type.
            globalSQL.Append("	IF EXISTS(Select 1 FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType)");
            globalSQL.Append(" BEGIN");
            globalSQL.Append("		Select Top 1 GlobalID FROM GlobalID WHERE LocalID=@pLocalID AND Type=@pType");
            globalSQL.Append(" END");
            globalSQL.Append(" ELSE");
            globalSQL.Append(" BEGIN");
            globalSQL.Append("		Select 0");
            globalSQL.Append(" END");
            #endregion
            #region pathChangeSQL
            System.Text.StringBuilder pathChangeSQL = new System.Text.StringBuilder();
            // File rename: nothing happens unless the old path is stored. If the new path is free,
            // the old row is updated in place, keeping its LocalID, GlobalID and links. If the new
            // path already exists, the merge branch below runs.
            pathChangeSQL.Append("	IF EXISTS(SELECT Top 1 LocalID FROM FileTable WHERE Path=@pOldPath)");
            pathChangeSQL.Append("		BEGIN");
            pathChangeSQL.Append("			IF NOT EXISTS(SELECT Top 1 LocalID FROM FileTable WHERE Path=@pPath)");
            pathChangeSQL.Append("				BEGIN");
            pathChangeSQL.Append("					UPDATE FileTable");
            pathChangeSQL.Append("					SET Path = @pPath, Description = @pDescription");
            pathChangeSQL.Append("					WHERE Path=@pOldPath");
            pathChangeSQL.Append("				END");
            pathChangeSQL.Append("				ELSE");
            pathChangeSQL.Append("				BEGIN");
            // Merge: links to the old path's GlobalID are pointed at @pToGlobalID, skipping
            // sources already linked to it. Example: F1 links to old and new, F2 only to old; F2's
            // link moves to new, F1's old link is left and deleted next, so each folder ends with
            // one link to new.
            pathChangeSQL.Append("					UPDATE Network");
            pathChangeSQL.Append("					SET ToGlobalID=@pToGlobalID");
            pathChangeSQL.Append("					WHERE ToGlobalID IN ");
            pathChangeSQL.Append("					(SELECT ALL GlobalID FROM GlobalID WHERE Type=@pType AND LocalID IN");
            pathChangeSQL.Append("					(Select ALL LocalID FROM FileTable WHERE Path=@pOldPath))");
            pathChangeSQL.Append("					AND FromGlobalID NOT IN");
            pathChangeSQL.Append("					(SELECT ALL FromGlobalID FROM Network WHERE");
            pathChangeSQL.Append("					ToGlobalID=@pToGlobalID AND FromGlobalID IN");
            pathChangeSQL.Append("					(SELECT ALL FromGlobalID FROM Network WHERE ToGlobalID=@pToGlobalID))");
            // After the links are moved, the leftovers to the old GlobalID, the old GlobalID row
            // and the old FileTable row are deleted in that order; the GlobalID delete finds its
            // rows through FileTable, so it must run before the FileTable row is gone.
            pathChangeSQL.Append("					DELETE FROM Network WHERE ToGlobalID IN");
            pathChangeSQL.Append("					(SELECT ALL GlobalID FROM GlobalID WHERE Type=@pType AND LocalID IN");
            pathChangeSQL.Append("					(Select ALL LocalID FROM FileTable WHERE Path=@pOldPath))");
            pathChangeSQL.Append("					DELETE FROM GlobalID WHERE Type=@pType AND LocalID IN");
            pathChangeSQL.Append("					(Select ALL LocalID FROM FileTable WHERE Path=@pOldPath)");
            pathChangeSQL.Append("					DELETE FROM FileTable WHERE Path=@pOldPath");
            pathChangeSQL.Append("				END");
            pathChangeSQL.Append("		END");
            #endregion
            #region folderChangeSQL
            System.Text.StringBuilder folderChangeSQL = new System.Text.StringBuilder();
            // The same rename-or-merge for FolderTable, run once for each folder pair found.
            folderChangeSQL.Append("	IF EXISTS(SELECT Top 1 LocalID FROM FolderTable WHERE Path=@pOldPath)");
            folderChangeSQL.Append("		BEGIN");
            folderChangeSQL.Append("			IF NOT EXISTS(SELECT Top 1 LocalID FROM FolderTable WHERE Path=@pPath)");
            folderChangeSQL.Append("				BEGIN");
            folderChangeSQL.Append("					UPDATE FolderTable");
            folderChangeSQL.Append("					SET Path = @pPath, Description = @pDescription");
            folderChangeSQL.Append("					WHERE Path=@pOldPath");
            folderChangeSQL.Append("				END");
            folderChangeSQL.Append("				ELSE");
            folderChangeSQL.Append("				BEGIN");
            folderChangeSQL.Append("					UPDATE Network");
            folderChangeSQL.Append("					SET ToGlobalID=@pToGlobalID");
            folderChangeSQL.Append("					WHERE ToGlobalID IN ");
            folderChangeSQL.Append("					(SELECT ALL GlobalID FROM GlobalID WHERE Type=@pType AND LocalID IN");
            folderChangeSQL.Append("					(Select ALL LocalID FROM FolderTable WHERE Path=@pOldPath))");
            folderChangeSQL.Append("					AND FromGlobalID NOT IN");
            folderChangeSQL.Append("					(SELECT ALL FromGlobalID FROM Network WHERE");
            folderChangeSQL.Append("					ToGlobalID=@pToGlobalID AND FromGlobalID IN");
            folderChangeSQL.Append("					(SELECT ALL FromGlobalID FROM Network WHERE ToGlobalID=@pToGlobalID))");
            folderChangeSQL.Append("					DELETE FROM Network WHERE ToGlobalID IN");
            folderChangeSQL.Append("					(SELECT ALL GlobalID FROM GlobalID WHERE Type=@pType AND LocalID IN");
            folderChangeSQL.Append("					(Select ALL LocalID FROM FolderTable WHERE Path=@pOldPath))");
            folderChangeSQL.Append("					DELETE FROM GlobalID WHERE Type=@pType AND LocalID IN");
            folderChangeSQL.Append("					(Select ALL LocalID FROM FolderTable WHERE Path=@pOldPath)");
            folderChangeSQL.Append("					DELETE FROM FolderTable WHERE Path=@pOldPath");
            folderChangeSQL.Append("				END");
            folderChangeSQL.Append("		END");
            #endregion
            #region pathToSubfolderFilesSQL
            System.Text.StringBuilder pathToFilesSQL = new System.Text.StringBuilder();
            pathToFilesSQL.Append("	IF EXISTS(SELECT TOP 1 LocalID FROM FileTable WHERE Path LIKE @pOldPath)");
            pathToFilesSQL.Append("		BEGIN");
            pathToFilesSQL.Append("			SELECT ALL LocalID FROM FileTable WHERE Path LIKE @pOldPath");
            pathToFilesSQL.Append("		END");
            pathToFilesSQL.Append("	ELSE");
            pathToFilesSQL.Append("		BEGIN");
            pathToFilesSQL.Append("			SELECT 0 LocalID");
            pathToFilesSQL.Append("		END");
            #endregion

            #endregion
            int localPathKey = 0;
            int globalPathKey = 0;
            if (connectionString == "" || connectionString == null)
            {
                return false;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return false;
                }
                try
                {
                    int intC1;
                    for (intC1 = 0; intC1 < 10; intC1++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.Connection = conn;
                    //Insert Parameter
                    SqlParameter para = cmd.Parameters.Add("@pPath", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pOldPath", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pDescription", SqlDbType.NVarChar, 1000);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pType", SqlDbType.TinyInt);
                    para.Direction = ParameterDirection.Input;
                    //Path to GlobalID Parameter
                    para = cmd.Parameters.Add("@pLocalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.Input;
                    //Network Parameter
                    para = cmd.Parameters.Add("@pFromGlobalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pToGlobalID", SqlDbType.BigInt);
                    para.Direction = ParameterDirection.InputOutput;
                    // @pLikePath and @pNewPath are given no size, so SqlClient sizes them from
                    // each value that is sent.
                    para = cmd.Parameters.Add("@pLikePath", SqlDbType.NVarChar);
                    para.Direction = ParameterDirection.Input;
                    para = cmd.Parameters.Add("@pNewPath", SqlDbType.NVarChar);
                    para.Direction = ParameterDirection.Input;



                    // Counts the entries started, for progress: with 4 entries, the first reports
                    // 25 and the last reports 100.
                    int intUriCount = 0;
                    foreach (MagicFolderUri mfUri in uris_)
                    {
                        intUriCount++;
                        // worker and e are optional here. Cancellation is checked before each
                        // entry starts, so an entry that has begun runs to its commit or rollback.
                        if (worker != null && e != null)
                        {
                            if (worker.CancellationPending == true)
                            {
                                e.Cancel = true;
                                // Entries committed before the break stay; the return value then
                                // reflects only those entries.
                                break;
                            }
                            worker.ReportProgress(intUriCount * 100 / uris_.Count);
                        }
                        SqlTransaction trans = conn.BeginTransaction();
                        cmd.Transaction = trans;
                        // lstOldPath and lstNewPath run in parallel: index i of each makes one
                        // old/new pair, and the loop below walks them together.
                        List<string> lstOldPath = new List<string>();
                        List<string> lstNewPath = new List<string>();
                        try
                        {
                            ////Save the URI, USE Transaction. That way if the insert fails it does rollback!
                            cmd.Parameters["@pPath"].Value = "";
                            // Every parameter is blanked so that each has a value for the first
                            // statement, whichever statement that is.
                            cmd.Parameters["@pOldPath"].Value = "";
                            cmd.Parameters["@pDescription"].Value = "";
                            cmd.Parameters["@pType"].Value = 0;
                            cmd.Parameters["@pLocalID"].Value = 0;
                            cmd.Parameters["@pFromGlobalID"].Value = 0;
                            cmd.Parameters["@pToGlobalID"].Value = 0;
                            cmd.Parameters["@pLikePath"].Value = "";
                            cmd.Parameters["@pNewPath"].Value = "";

                            // "Old" names hold the stored path, "New" names its replacement.
                            string strOldPath = mfUri.OldPath;
                            string strNewPath = mfUri.Path;

                            if (mfUri.Type == FolderType)
                            {
                                // The stored value is taken with the directory separator that
                                // stored folders end in, so the prefix match below takes the folder
                                // and what is under it, and no sibling: "C:\A" finds "C:\A\" and
                                // "C:\A\x\", not "C:\AB\".
                                if (!strOldPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                {
                                    strOldPath += System.IO.Path.DirectorySeparatorChar;
                                }
                                // Returns every stored folder path that begins with the old
                                // folder, meaning the folder itself and every folder below it; if
                                // none is stored, one row with an empty Path comes back instead.
                                string strCommand = "IF EXISTS(SELECT TOP 1 Path FROM FolderTable WHERE Path LIKE @pLikePath)";
                                strCommand = strCommand + " SELECT ALL Path From FolderTable WHERE Path LIKE @pLikePath";
                                strCommand = strCommand + " ELSE SELECT '' Path";
                                // With strOldPath "C:\A\", the pattern is "C:\A\%".
                                cmd.Parameters["@pLikePath"].Value = strOldPath + "%";
                                cmd.CommandText = strCommand;
                                using (SqlDataReader dr = cmd.ExecuteReader())
                                {
                                    try
                                    {
                                        while (dr.Read())
                                        {
                                            // The folder's own pair is added on every row read, so
                                            // with several matching rows it appears several times;
                                            // the empty row returned when nothing matches adds
                                            // only this pair.
                                            lstNewPath.Add(strNewPath);
                                            lstOldPath.Add(strOldPath);
                                            string strPath = dr["Path"].ToString();
                                            if (strPath != null && strPath != "")
                                            {
                                                lstOldPath.Add(strPath);
                                                if (strPath.Length > strOldPath.Length)
                                                {
                                                    // Mapped by swapping the prefix: with old "C:\A\",
                                                    // new "D:\B\" and row "C:\A\x\", the result is
                                                    // "D:\B\" + "x\" = "D:\B\x\". The new path is used
                                                    // as given, so it should end in the separator for
                                                    // the joined path to keep one.
                                                    lstNewPath.Add(strNewPath + strPath.Substring(strOldPath.Length));
                                                }
                                                else
                                                {
                                                    // This branch runs when the row is no longer than
                                                    // the prefix, meaning it is the folder itself, which
                                                    // takes the replacement.
                                                    lstNewPath.Add(strNewPath);
                                                }
                                            }
                                        }
                                    }
                                    catch (System.Exception)
                                    {
                                        // The rows read so far are kept.
                                    }
                                }
                            }
                            else if (mfUri.Type == FileType)
                            {
                                // A file is a single pair, the stored path and its replacement.
                                cmd.CommandText = fileSQL.ToString();
                                lstOldPath.Add(strOldPath);
                                lstNewPath.Add(strNewPath);
                            }
                            else if (mfUri.Type == WebType)
                            {
                                // A web entry is also a single pair, but no change statement is
                                // chosen for it further on.
                                cmd.CommandText = webSQL.ToString();
                                lstOldPath.Add(strOldPath);
                                lstNewPath.Add(strNewPath);
                            }
                            for (int intC2 = 0; intC2 < lstOldPath.Count; intC2++)
                            {
                                string strC2Title;
                                // Only the first pair can take mfUri.Title; when the title is
                                // blank, or for later pairs, the title is the last element of the
                                // new path. For a path ending in the separator, such as "D:\B\x\",
                                // GetFileName returns an empty string, which then becomes the
                                // title.
                                if (intC2 == 0 && System.IO.Path.IsPathRooted(lstNewPath[intC2]))
                                {
                                    if (mfUri.Title != null && mfUri.Title != "")
                                    {
                                        strC2Title = mfUri.Title;
                                    }
                                    else
                                    {
                                        strC2Title = System.IO.Path.GetFileName(lstNewPath[intC2]);
                                    }
                                }
                                else if (intC2 == 0 && System.IO.Path.IsPathRooted(lstNewPath[intC2]))
                                {
                                    if (mfUri.Title != null && mfUri.Title != "")
                                    {
                                        strC2Title = mfUri.Title;
                                    }
                                    else
                                    {
                                        strC2Title = lstNewPath[intC2];
                                    }
                                }
                                else if (System.IO.Path.IsPathRooted(lstNewPath[intC2]))
                                {
                                    strC2Title = System.IO.Path.GetFileName(lstNewPath[intC2]);
                                }
                                else
                                {
                                    // A path that is not rooted, such as a URL, keeps its whole
                                    // text as the title, at index 0 as well, because the first
                                    // branch requires a rooted path.
                                    strC2Title = lstNewPath[intC2];
                                }

                                // A pair is skipped only when both sides are empty.
                                if (!string.IsNullOrEmpty(lstOldPath[intC2]) || !string.IsNullOrEmpty(lstNewPath[intC2]))
                                {
                                    // The lookup uses the new path, so localPathKey shows whether
                                    // a row already holds the name being moved to; 0 means none
                                    // does.
                                    cmd.Parameters["@pPath"].Value = lstNewPath[intC2];
                                    cmd.Parameters["@pOldPath"].Value = lstOldPath[intC2];
                                    cmd.Parameters["@pDescription"].Value = strC2Title;
                                    cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                                    cmd.Parameters["@pLocalID"].Value = 0;
                                    cmd.Parameters["@pFromGlobalID"].Value = 0;
                                    cmd.Parameters["@pToGlobalID"].Value = 0;
                                    switch (mfUri.Type)
                                    {
                                        case FolderType:
                                            cmd.CommandText = folderSQL.ToString();
                                            break;
                                        case FileType:
                                            cmd.CommandText = fileSQL.ToString();
                                            break;
                                        case WebType:
                                            cmd.CommandText = webSQL.ToString();
                                            break;
                                    }
                                    object obj = cmd.ExecuteScalar();
                                    if (obj != null)
                                    {
                                        localPathKey = Convert.ToInt32(obj.ToString());
                                    }
                                    else
                                    {
                                        localPathKey = 0;
                                    }
                                    #region getGlobalPathID
                                    cmd.CommandText = globalSQL.ToString();
                                    // Only a row at the new path has its GlobalID looked up; that
                                    // id becomes @pToGlobalID for the merge branch of the change
                                    // SQL.
                                    if (localPathKey > 0)
                                    {

                                        cmd.Parameters["@pLocalID"].Value = localPathKey;
                                        cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                                        cmd.Parameters["@pPath"].Value = lstNewPath[intC2];
                                        cmd.Parameters["@pDescription"].Value = strC2Title;
                                        cmd.Parameters["@pFromGlobalID"].Value = 0;
                                        cmd.Parameters["@pToGlobalID"].Value = 0;
                                        obj = cmd.ExecuteScalar();
                                        if (obj != null)
                                        {
                                            globalPathKey = Convert.ToInt32(obj.ToString());
                                        }
                                        else
                                        {
                                            globalPathKey = 0;
                                        }
                                        //QUERY: Update the GlobalId to reflect the rename. Then delete the Uri
                                        if (globalPathKey > 0)
                                        {
                                            cmd.Parameters["@pToGlobalID"].Value = globalPathKey;
                                        }
                                    }
                                    else
                                    {
                                        // With no row at the new path, globalPathKey is 0; the
                                        // change SQL then takes its rename branch, which does not
                                        // read @pToGlobalID.
                                        globalPathKey = 0;
                                    }
                                    #endregion
                                    switch (mfUri.Type)
                                    {
                                        case FileType:
                                            cmd.CommandText = pathChangeSQL.ToString();
                                            break;
                                        case FolderType:
                                            cmd.CommandText = folderChangeSQL.ToString();
                                            break;
                                        case WebType:
                                            //only supported for folders and files
                                            cmd.CommandText = null;
                                            break;
                                    }
                                    // A web entry set CommandText to null above, so for web
                                    // entries only the lookups run and nothing is renamed.
                                    if (!String.IsNullOrEmpty(cmd.CommandText))
                                    {
                                        //QUERY: Update the path
                                        cmd.Parameters["@pLocalID"].Value = localPathKey;
                                        cmd.Parameters["@pOldPath"].Value = lstOldPath[intC2];
                                        cmd.Parameters["@pType"].Value = Convert.ToInt32(mfUri.Type);
                                        cmd.Parameters["@pPath"].Value = lstNewPath[intC2];
                                        cmd.Parameters["@pDescription"].Value = strC2Title;
                                        cmd.Parameters["@pFromGlobalID"].Value = 0;
                                        cmd.Parameters["@pToGlobalID"].Value = globalPathKey;
                                        cmd.ExecuteNonQuery();
                                    }
                                    //QUERY: Update the path, IF folder has changed and files exist with the new folder in their path 
                                    if (mfUri.Type == FolderType)
                                    {
                                        //Update path to the files
                                        string strOldFPath;
                                        string strNewFPath;
                                        strOldFPath = lstOldPath[intC2];
                                        strNewFPath = lstNewPath[intC2];
                                        // For each folder pair, the files stored under the old
                                        // folder path are moved as well, using the pair's paths as
                                        // the folder prefixes.
                                        ArrayList arFilePaths = new ArrayList();
                                        // Selects every FileTable row whose path starts with the
                                        // old folder path, at any depth; if there are none, one
                                        // row with LocalID 0 comes back.
                                        string strCommand = "IF EXISTS(SELECT TOP 1 LocalID FROM FileTable WHERE Path LIKE @pLikePath)";
                                        strCommand += " BEGIN";
                                        strCommand = strCommand + " SELECT ALL LocalID From FileTable WHERE Path LIKE @pLikePath";
                                        cmd.Parameters["@pLikePath"].Value = strOldFPath + "%";
                                        strCommand += " END";
                                        strCommand += " ELSE";
                                        strCommand += " BEGIN";
                                        strCommand += " SELECT 0 LocalID";
                                        strCommand += " END";
                                        cmd.CommandText = strCommand;
                                        using (SqlDataReader dr = cmd.ExecuteReader())
                                        {
                                            try
                                            {
                                                while (dr.Read())
                                                {
                                                    arFilePaths.Add(Convert.ToInt32(dr["LocalID"].ToString()));
                                                }
                                            }
                                            catch (System.Exception)
                                            {
                                                // The rows read so far are kept.
                                            }
                                        }
                                        int intUriCounter = 0;
                                        // The ids are all read before any update, because the
                                        // reader must be closed before the same connection can run
                                        // the per-file statements.
                                        foreach (int intC in arFilePaths)
                                        {
                                            intUriCounter++;
                                            // Inside a folder, progress restarts as the share of
                                            // its files, so 2 of 8 reports 25. Cancelling stops
                                            // only this file loop; the pair loop goes on and the
                                            // entry still commits, and the next entry then sees
                                            // the cancellation.
                                            if (worker != null && e != null)
                                            {
                                                if (worker.CancellationPending == true)
                                                {
                                                    e.Cancel = true;
                                                    break;
                                                }
                                                worker.ReportProgress(intUriCounter * 100 / arFilePaths.Count);
                                            }
                                            try
                                            {
                                                // intC is an int read from the database, so it goes
                                                // into the text as digits.
                                                cmd.CommandText = "SELECT Top 1 Path FROM FileTable WHERE LocalID=" + intC;
                                                string strOldPath2 = "";
                                                obj = cmd.ExecuteScalar();
                                                // For the LocalID 0 row nothing is found, and the
                                                // old path stays empty.
                                                if (obj != null)
                                                {
                                                    strOldPath2 = obj.ToString();
                                                }
                                                string strNewPath2 = "";
                                                if (exactMatch)
                                                {
                                                    // Only files directly inside the folder are moved,
                                                    // and the comparison ignores case. The stored folder
                                                    // path must end in the directory separator to match. For
                                                    // example, on Windows "C:\A\f.txt" has directory "C:\A", and
                                                    // "C:\A" + "\" equals "C:\A\".
                                                    if (IsDirectlyInside(strOldPath2, strOldFPath))
                                                    {
                                                        // The new path is the new folder plus the file name:
                                                        // "D:\B\" + "f.txt" gives "D:\B\f.txt".
                                                        strNewPath2 = strNewFPath + System.IO.Path.GetFileName(strOldPath2);
                                                    }
                                                    else
                                                    {
                                                        continue;
                                                    }
                                                }
                                                else
                                                {
                                                    // Case is ignored on both sides. For a row found by
                                                    // the prefix search, i is 0, since the folder sits
                                                    // at the start of the path.
                                                    int i = strOldPath2.ToLower().IndexOf(strOldFPath.ToLower());
                                                    // This test holds only when the folder is not found
                                                    // (i = -1) and is at least two characters longer
                                                    // than the file path; the path is then kept as it
                                                    // is.
                                                    if (i + strOldFPath.Length > strOldPath2.Length)
                                                    {
                                                        strNewPath2 = strOldPath2;
                                                    }
                                                    else if (i > -1)
                                                    {
                                                        // Swaps the folder prefix and keeps the rest: folder
                                                        // "C:\A\", file "C:\A\x\f.txt" and new "D:\B\" give
                                                        // "D:\B\x\f.txt", so files in subfolders move too.
                                                        strNewPath2 = strNewFPath + strOldPath2.Substring(i + strOldFPath.Length);
                                                    }
                                                    else
                                                    {
                                                        continue;
                                                    }
                                                }
                                                //Check to see if file in the new directory exist if so, delete its references.
                                                cmd.Parameters["@pNewPath"].Value = strNewPath2;
                                                // Checks whether a file is already stored at the
                                                // target path; if so, the moving file is merged into
                                                // it instead of being stored a second time.
                                                cmd.CommandText="SELECT top 1 LocalID FROM FileTable WHERE Path=@pNewPath";
                                                obj = cmd.ExecuteScalar();
                                                string strLocalID = "";
                                                if (obj != null)
                                                {
                                                    strLocalID = obj.ToString();
                                                }
                                                
                                                if (strLocalID != null && strLocalID != "")
                                                {
                                                    // Looks up the GlobalID of the file already at the
                                                    // target path, matching on FileType and its LocalID.
                                                    cmd.CommandText = "SELECT Top 1 GlobalID FROM GlobalID WHERE Type=" + FileType + " AND LocalID=" + strLocalID;
                                                    string strGId = "";
                                                    obj = cmd.ExecuteScalar();
                                                    if (obj != null)
                                                    {
                                                        strGId = obj.ToString();
                                                    }
                                                    // The target row has no GlobalID and therefore no
                                                    // links, so it is deleted and the moving file takes
                                                    // its path, keeping its own LocalID, GlobalID and
                                                    // links.
                                                    if (strGId == null || strGId == "")
                                                    {
                                                        //No Uri in the db, delete
                                                        cmd.CommandText = "DELETE FROM FileTable WHERE LocalID=" + strLocalID;
                                                        cmd.ExecuteNonQuery();
                                                        strCommand = "UPDATE FileTable ";
                                                        strCommand = strCommand + "SET Path=@pNewPath WHERE LocalID=" + intC;
                                                        cmd.CommandText = strCommand;
                                                        cmd.ExecuteNonQuery();
                                                    }
                                                    else
                                                    {
                                                        //find that old global id, recopy its network to new global id and del old
                                                        //we know the global id so we just use it?
                                                        cmd.CommandText = "SELECT Top 1 GlobalID FROM GlobalID WHERE Type=" + FileType + " AND LocalID=" + intC;
                                                        string strFindOld = "";
                                                        obj = cmd.ExecuteScalar();
                                                        if (obj != null)
                                                        {
                                                            strFindOld = obj.ToString();
                                                        }
                                                        if (strFindOld != null && strFindOld != "")
                                                        {
                                                            // The moving file's links are pointed at the
                                                            // target's GlobalID, except from sources already
                                                            // linked to the target; the remaining links, the
                                                            // moving file's GlobalID and its FileTable row are
                                                            // then deleted, so the target row survives carrying
                                                            // the merged links.
                                                            cmd.CommandText = "UPDATE Network "
                                                                            + " SET ToGlobalID=" + strGId
                                                                            + " WHERE ToGlobalID=" + strFindOld
                                                                            + " AND FromGlobalID NOT IN ("
                                                                            + "    SELECT FromGlobalID FROM Network WHERE"
                                                                            + "        FromGlobalID IN ("
                                                                            + " SELECT FromGlobalID FROM Network WHERE ToGlobalID=" + strFindOld + ")"
                                                                            + "       AND ToGlobalID=" + strGId
                                                                            + "); DELETE FROM Network WHERE ToglobalID=" + strFindOld
                                                                            + "; DELETE FROM GlobalID WHERE GlobalID=" + strFindOld
                                                                            + "; DELETE FROM FileTable WHERE LocalID=" + intC;
                                                            cmd.ExecuteNonQuery();
                                                        }
                                                        else
                                                        {
                                                            //No Global ID? no network then delete the file from db!
                                                            cmd.CommandText = "DELETE FROM FileTable WHERE LocalID=" + intC;
                                                            // The moving file has no GlobalID and so no links;
                                                            // its row is dropped and the target row is kept.
                                                            cmd.ExecuteNonQuery();
                                                            continue;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // No file is stored at the target path, so this
                                                    // file's row is renamed in place.
                                                    strCommand = "UPDATE FileTable ";
                                                    strCommand = strCommand + "SET Path=@pNewPath WHERE LocalID=" + intC;
                                                    cmd.CommandText = strCommand;
                                                    cmd.ExecuteNonQuery();
                                                }
                                            }
                                            catch (SqlException)
                                            {
                                                // A database error fails the item, and its
                                                // transaction is rolled back.
                                                throw;
                                            }
                                            catch
                                            {
                                                // Any other error passes over this file, such as
                                                // the empty path of the 0 row given when no file
                                                // is under the folder.
                                            }
                                        }
                                    }
                                }
                            }

                            //If no errors commit transaction
                            trans.Commit();
                            // The whole entry, including every folder pair and every file moved
                            // under it, commits as a single unit.
                            bRet = true;
                        }
                        catch (Exception ex)
                        {
                            // Any exception here, including a SqlException rethrown from the file
                            // loop, rolls back everything done for this entry.
                            bRet = false;
                            bFailed = true;
                            if (DBConnection.dbLog != null)
                            {
                                DBConnection.dbLog.Write("MagicFolder.SaveUriToDatabase():\t" + ex.Message);
                                DBConnection.dbLog.Write("Failed To Save " + mfUri.Path);
                            }
                            try
                            {
                                //UH OOH: rollback theTransaction
                                trans.Rollback();
                            }
                            catch (System.Data.SqlClient.SqlException exRB)
                            {
                                bRet = false;
                                if (DBConnection.dbLog != null)
                                {
                                    DBConnection.dbLog.Write("MagicFolder.SaveUriToDatabase():\t" + exRB.Message);
                                    DBConnection.dbLog.Write("Failed To roll back database changes.");
                                }
                            }
                        }
                        finally
                        {
                            cmd.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    bRet = false;
                    iMindMessages.showFlashMessage(ex.Message + "Failed to load files to Magic Folder.", 2000, 70);
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            if (bRet && !bFailed)
            {
                return true;
            }
            return false;
        }//eof function

        /// <summary>
        /// Get a list of files within a folder based on folder path 's'
        /// </summary>
        /// <param name="?"></param>
        /// <returns></returns>
        public ArrayList SearchFilesWithinAFolder(string s)
        {
            // Reads every file stored under s at any depth, then keeps only those directly inside
            // it; s must end in the separator, as "C:\A\" does, for IsDirectlyInside to match.
            ArrayList alStuff = SearchFoldersAndSubFoldersInDatabase(s);
            if (alStuff == null)
            {
                // A null from the search, whether from an empty s, a missing connection string or
                // an error, is passed straight on to the caller.
                return null;
            }
            ArrayList alFiles = new ArrayList();
            foreach (MagicFileType magicFile in alStuff)
            {
                // Files in subfolders are left out.
                if (IsDirectlyInside(magicFile.Path, s))
                {
                    alFiles.Add(magicFile);
                }
            }
            return alFiles;
        }//eof function

        /// <summary>
        /// True when the directory of path, ignoring case, is folder; folder must end in the
        /// directory separator.
        /// </summary>
        private static bool IsDirectlyInside(string path, string folder)
        {
            // Example: "C:\A\f.txt" has directory "C:\A", and "c:\a" + "\" matches "C:\A\"
            // lowercased. A root such as "C:\" has no directory name, and the ToLower call on that
            // null result throws.
            return System.IO.Path.GetDirectoryName(path).ToLower() + System.IO.Path.DirectorySeparatorChar == folder.ToLower();
        }//eof function

        /// <summary>
        /// Get A default list of 10 files, based on the database
        /// </summary>
        /// <returns></returns>
        public ArrayList SearchFilesInDatabase(string s, BackgroundWorker worker, DoWorkEventArgs e)
        {
            // A blank query sets bRet to false; the connection is still opened, no statement runs,
            // and null is returned.
            bool bRet = true;
            ArrayList alStuff = new ArrayList();
            string[] strs = null;
            if (s == null || s == "")
            {
                bRet = false;
            }
            else
            {
                bRet = true;
                // Splits on single spaces: "foo  bar" gives "foo", "" and "bar", and the empty
                // term is skipped further on.
                strs = s.Split(new char[] { ' ' });
                // strs[0] is empty when s starts with a space: " foo" gives "" and "foo", so such
                // a query returns null even though it has a term. Otherwise the first term is
                // non-empty, and the WHERE clause gets at least one condition.
                if (strs == null || strs[0] == "" || strs[0] == null)
                {
                    bRet = false;
                }
            }
            if (connectionString == "" || connectionString == null)
            {
                return null;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return null;
                }
                try
                {
                    int intC;
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.Connection = conn;
                    if (bRet)
                    {
                        // At most 500 rows are returned, the most recently accessed first.
                        string strCommand = "SELECT TOP 500 Path, Description, LastAccess FROM FileTable WHERE ";
                        int intTerm = 0;
                        foreach (string str in strs)
                        {
                            if (str != null && str != "")
                            {
                                // Parameter names are numbered only for the non-empty terms, so
                                // "foo  bar" builds "Path LIKE @pTerm0 AND Path LIKE @pTerm1";
                                // every term must appear in the path.
                                string strParam = "@pTerm" + intTerm++;
                                // The % on each side turns the term into a contains match; the
                                // term travels as a parameter value, not as SQL text.
                                cmd.Parameters.AddWithValue(strParam, "%" + str + "%");
                                if (intTerm == 1)
                                {
                                    strCommand = strCommand + "Path LIKE " + strParam;
                                }
                                else
                                {
                                    strCommand = strCommand + " AND Path LIKE " + strParam;
                                }
                            }
                        }
                        strCommand += " ORDER BY lastaccess DESC";
                        cmd.CommandText = strCommand;
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            MagicFileType magicFile = new MagicFileType();
                            int intPercentage = 0;
                            while (dr.Read())
                            {
                                // Progress cycles through 10, 20 and so on to 100, then 0, then 10
                                // again, because the count resets after reaching 11.
                                intPercentage++;
                                if (intPercentage > 10)
                                {
                                    intPercentage = 0;
                                }
                                // worker and e must be non-null here. Any exception from them,
                                // or from the read, fails the search.
                                if (worker.CancellationPending == true)
                                {
                                    e.Cancel = true;
                                    break;
                                }
                                worker.ReportProgress(intPercentage * 10);
                                magicFile.Path = dr["Path"].ToString();
                                magicFile.Time = dr["LastAccess"].ToString();
                                magicFile.Description = dr["Description"].ToString();
                                magicFile.Type = "file";
                                alStuff.Add(magicFile);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, from opening, the query or a null worker, returns null and
                    // shows a flash message.
                    bRet = false;
                    iMindMessages.showFlashMessage(ex.Message + "Failed to load files to Magic Folder.", 2000, 70);
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            // A cancelled search still returns the rows added before the break.
            if (bRet)
            {
                return alStuff;
            }
            return null;
        }//eof function

        /// <summary>
        /// Searches WebPage for pages whose URL, or else whose title, contains every search term,
        /// at most 500 rows, most recently accessed first; the return rules match
        /// SearchFilesInDatabase.
        /// </summary>
        public ArrayList SearchWebInDatabase(string s, BackgroundWorker worker, DoWorkEventArgs e)
        {
            bool bRet = true;
            ArrayList alStuff = new ArrayList();
            string[] strs = null;
            if (s == null || s == "")
            {
                bRet = false;
            }
            else
            {
                bRet = true;
                strs = s.Split(new char[] { ' ' });
                if (strs == null || strs[0] == "" || strs[0] == null)
                {
                    bRet = false;
                }
            }
            if (connectionString == "" || connectionString == null)
            {
                return null;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return null;
                }
                try
                {
                    int intC;
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.Connection = conn;
                    if (bRet)
                    {
                        // The terms are matched against the URL and the title separately, and a
                        // page matching either way is returned.
                        string strCommand = "SELECT TOP 500 URL, Title, LastAccess FROM WebPage WHERE ";
                        int intTerm = 0;
                        foreach (string str in strs)
                        {
                            if (str != null && str != "")
                            {
                                string strParam = "@pTerm" + intTerm++;
                                cmd.Parameters.AddWithValue(strParam, "%" + str + "%");
                                if (intTerm == 1)
                                {
                                    strCommand = strCommand + "(URL LIKE " + strParam;
                                }
                                else
                                {
                                    strCommand = strCommand + " AND URL LIKE " + strParam;
                                }
                            }
                        }
                        // Closes the URL group, which the first-term check guarantees holds at
                        // least one condition.
                        strCommand += ")";
                        // The second pass numbers the terms the same way, so it reuses the
                        // parameters added above: "foo bar" gives "(URL LIKE @pTerm0 AND URL LIKE
                        // @pTerm1) OR (Title LIKE @pTerm0 AND Title LIKE @pTerm1)".
                        intTerm = 0;
                        foreach (string str in strs)
                        {
                            if (str != null && str != "")
                            {
                                // No AddWithValue here, since each name was already added with its
                                // value in the first pass.
                                string strParam = "@pTerm" + intTerm++;
                                if (intTerm == 1)
                                {
                                    strCommand = strCommand + " OR (Title LIKE " + strParam;
                                }
                                else
                                {
                                    strCommand = strCommand + " AND Title LIKE " + strParam;
                                }
                            }
                        }
                        strCommand += ")";
                        strCommand += " ORDER BY lastaccess DESC";
                        cmd.CommandText = strCommand;
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            MagicFileType magicFile = new MagicFileType();
                            int intPercentage = 0;
                            while (dr.Read())
                            {
                                intPercentage++;
                                if (intPercentage > 10)
                                {
                                    intPercentage = 0;
                                }
                                // As in the file search, worker and e must be given; a null worker
                                // throws here and the search returns null.
                                if (worker.CancellationPending == true)
                                {
                                    e.Cancel = true;
                                    break;
                                }
                                worker.ReportProgress(intPercentage * 10);
                                magicFile.Path = dr["URL"].ToString();
                                magicFile.Time = dr["LastAccess"].ToString();
                                magicFile.Description = dr["Title"].ToString();
                                // Web results carry the URL as Path and the title as Description.
                                magicFile.Type = "web";
                                alStuff.Add(magicFile);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    bRet = false;
                    iMindMessages.showFlashMessage(ex.Message + "Failed to load files to Magic Folder.", 2000, 70);
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            if (bRet)
            {
                return alStuff;
            }
            return null;
        }//eof function


        /// <summary>
        /// Get A default list of 10 files, based on the database
        /// </summary>
        /// <returns></returns>
        public ArrayList SearchFoldersInDatabase(string s, BackgroundWorker worker, DoWorkEventArgs e)
        {
            // Same rules as SearchFilesInDatabase: a blank query, or one starting with a space,
            // ends in null.
            bool bRet = true;
            ArrayList alStuff = new ArrayList();
            string[] strs = null;
            if (s == null || s == "")
            {
                bRet = false;
            }
            else
            {
                bRet = true;
                strs = s.Split(new char[] { ' ' });
                if (strs == null || strs[0] == "" || strs[0] == null)
                {
                    bRet = false;
                }
            }
            if (connectionString == "" || connectionString == null)
            {
                return null;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return null;
                }
                try
                {
                    int intC;
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.Connection = conn;
                    if (bRet)
                    {
                        // Runs the same contains search over FolderTable paths, returning up to
                        // 500 folders, the most recently accessed first.
                        string strCommand = "SELECT TOP 500 Path, Description, LastAccess FROM FolderTable WHERE ";
                        int intTerm = 0;
                        foreach (string str in strs)
                        {
                            if (str != null && str != "")
                            {
                                string strParam = "@pTerm" + intTerm++;
                                cmd.Parameters.AddWithValue(strParam, "%" + str + "%");
                                if (intTerm == 1)
                                {
                                    strCommand = strCommand + "Path LIKE " + strParam;
                                }
                                else
                                {
                                    strCommand = strCommand + " AND Path LIKE " + strParam;
                                }
                            }
                        }
                        strCommand += " ORDER BY lastaccess DESC";
                        cmd.CommandText = strCommand;
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            MagicFileType magicFile = new MagicFileType();

                            int intPercentage = 0;
                            while (dr.Read())
                            {
                                intPercentage++;
                                if (intPercentage > 10)
                                {
                                    intPercentage = 0;
                                }
                                // A null worker or e throws here, and the search then returns
                                // null.
                                if (worker.CancellationPending == true)
                                {
                                    e.Cancel = true;
                                    break;
                                }
                                worker.ReportProgress(intPercentage * 10);
                                magicFile.Path = dr["Path"].ToString();
                                magicFile.Time = dr["LastAccess"].ToString();
                                magicFile.Description = dr["Description"].ToString();
                                // Each row is tagged as a folder for the caller.
                                magicFile.Type = "folder";
                                alStuff.Add(magicFile);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    bRet = false;
                    iMindMessages.showFlashMessage(ex.Message + "Failed to load files to Magic Folder.", 2000, 70);
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            if (bRet)
            {
                return alStuff;
            }
            return null;
        }//eof function

        /// <summary>
        /// Returns all subfolders and their files at the end of the path. Must end in 5 char.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public ArrayList SearchFoldersAndSubFoldersInDatabase(string s)
        {
            // An empty s still opens the connection and then returns null without querying.
            bool bRet = true;
            ArrayList alStuff = new ArrayList();
            if (s == null || s == "")
            {
                bRet = false;
            }
            else
            {
                bRet = true;
            }
            if (connectionString == "" || connectionString == null)
            {
                return null;
            }
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn == null)
                {
                    return null;
                }
                try
                {
                    int intC;
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.Connection = conn;
                    if (bRet)
                    {
                        // Reads FileTable, not FolderTable: it returns every stored file whose
                        // path starts with s, at any depth, with no row limit, sorted by path in
                        // descending order.
                        string strCommand = "SELECT Path, Description FROM FileTable WHERE ";
                        strCommand = strCommand + "Path LIKE @pFolderPath";
                        // With s = "C:\A\" the pattern is "C:\A\%"; without the trailing
                        // separator, "C:\A" would also match "C:\AB\f.txt".
                        cmd.Parameters.AddWithValue("@pFolderPath", s + "%");
                        strCommand += " ORDER BY Path DESC";
                        cmd.CommandText = strCommand;
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            try
                            {
                                // A read error partway through keeps the rows read so far, and the
                                // list is still returned.
                                MagicFileType magicFile = new MagicFileType();
                                while (dr.Read())
                                {
                                    magicFile.Path = dr["Path"].ToString();
                                    magicFile.Description = dr["Description"].ToString();
                                    magicFile.Type = "file";
                                    alStuff.Add(magicFile);
                                }
                            }
                            catch (System.Exception)
                            {
                                // The rows read so far are kept.
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    bRet = false;
                    iMindMessages.showFlashMessage(ex.Message + "Failed to load files to Magic Folder.", 2000, 70);
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            if (bRet)
            {
                return alStuff;
            }
            return null;
        }//eof function

        /// <summary>
        /// Add a uri to the bundle, after the add function call a save
        /// </summary>
        /// <param name="path"></param>
        public void AddUri(string path)
        {
            // Only queues the entry; nothing reaches the database until SaveUriToDatabase,
            // WipeUriFromDatabase or RenameUriToDatabase runs.
            if (uris_ == null)
            {
                uris_ = new ArrayList();
            }
            uris_.Add(new MagicFolderUri(path));
        }//eof function

        /// <summary>
        /// Add a uri to the bundle, after the add function call a save
        /// </summary>
        /// <param name="path"></param>
        public void AddUri(string path, string title)
        {
            if (uris_ == null)
            {
                uris_ = new ArrayList();
            }
            // Queues an entry with a title, which the save step writes as the path's Description
            // or Title.
            uris_.Add(new MagicFolderUri(path, title));
        }//eof function
        /// <summary>
        /// Add a uri to the bundle, after the add function call a save
        /// </summary>
        /// <param name="path">New path</param>
        /// <param name="title">New Title</param>
        /// <param name="oldpath">Old path</param>
        public void AddUri(string path, string title, string oldpath)
        {
            if (uris_ == null)
            {
                uris_ = new ArrayList();
            }
            // Queues an entry that also carries the path it had before, for RenameUriToDatabase to
            // rename from.
            uris_.Add(new MagicFolderUri(path, title, oldpath));
        }//eof function

        /// <summary>
        /// Get all account info stored with the instance of Avrias (multi account)
        /// </summary>
        /// <returns></returns>
        public static ArrayList getAccountList(Ralvavan.SQL.sqlTypes stype)
        {
            // Static, and gets its own connection string from stype rather than from the shared
            // field, so it works before any instance exists.
            string strCom = null;
            try
            {
                strCom = Ralvavan.SQL.ConnectionString.getSring(stype); 
            }
            catch
            {
                // If no connection string can be produced, null is returned without any message.
                return null;
            }
            if (strCom == null || strCom == "")
            {
                // An empty string only shows a message and the method goes on; opening a
                // connection with no connection string then throws, the catch below reports it,
                // and null is returned.
                MessageBox.Show("Failed to connect to database engine type: 'VistaDB'. Please try a different database engine type.");
            }
            ArrayList alAccounts = new ArrayList();
            string strRet;
            bool bRet = true;
            //Get New Topics
            using (SqlConnection conn = new SqlConnection(strCom))
            {
                if (conn == null)
                {
                    return null;
                }
                SqlCommand cmd = conn.CreateCommand();
                // Every user except UserID 0.
                string strQuery = "SELECT UserID, Email, FirstName, LastName FROM UserTable WHERE NOT (UserID=0)";
                try
                {
                    int intC;
                    for (intC = 0; intC < 10; intC++)
                    {
                        if (conn.State == System.Data.ConnectionState.Closed)
                        {
                            conn.Open();
                        }
                        else if (conn.State == ConnectionState.Open || conn.State == ConnectionState.Connecting)
                        {
                            break;
                        }
                        // The same open loop as elsewhere, here with a 500 ms sleep.
                        System.Threading.Thread.Sleep(500);
                    }
                    cmd.CommandText = strQuery;
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        try
                        {
                            while (dr.Read())
                            {
                                // Each account becomes one display string of the form "<Email>
                                // (ID5: <FirstName> <LastName>)", with two spaces after the email.
                                strRet = dr["Email"].ToString()
                                    + "  (ID" + dr["UserID"].ToString() + ": "
                                    + dr["FirstName"].ToString() + " " + dr["LastName"].ToString()
                                    + ")";

                                alAccounts.Add(strRet);
                            }
                        }
                        catch (Exception)
                        {
                            // A read error after some rows discards them all: bRet false makes the
                            // method return null.
                            bRet = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    bRet = false;
                    MessageBox.Show(ex.Message + "Error: #VindoewsImport-080311");
                }
                finally
                {
                    if (conn != null)
                    {
                        if (conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                        // The command is disposed together with closing the connection; conn is
                        // never null here, so this always runs.
                        cmd.Dispose();
                    }
                }
            }
            if (bRet)
            {
                return alAccounts;
            }
            return null;
        }//eof function

    }//eof class
}//eof namespace
