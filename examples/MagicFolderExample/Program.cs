/*
 * Runs both parts against one database, in a fixed order. It sets the shared log, takes the SQL
 * Server connection string from the server list and lists the accounts. It then saves one Magic
 * Folder with two topics and three URIs and searches them. Fresh MagicFolder objects on the same
 * connection string then rename, wipe and remove entries, and each of these is followed by a
 * search through the first folder, so each listing is taken after the jobs before it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using MagicFolderCreator;
using Ralvavan.SQL;

namespace MagicFolderExample
{
    /// <summary>
    /// Runs the jobs of both parts in order against the server list and database that the
    /// configuration names. The first argument is the log file.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // DBConnection.dbLog is static and stays null until it is assigned, so it is set ahead
            // of every other call. Without an argument the log goes to MagicFolderExample.log in
            // the working directory.
            DBConnection.dbLog = new DBLog(args.Length > 0 ? args[0] : "MagicFolderExample.log");

            // getSring gives "" when the server list has no SQLServer entry, and the example goes
            // on with that value.
            string conn = ConnectionString.getSring(sqlTypes.SQLServer);
            Console.WriteLine("Connection string: " + conn);

            Console.WriteLine("Accounts:");
            foreach (string account in MagicFolder.getAccountList(sqlTypes.SQLServer))
            {
                Console.WriteLine("  " + account);
            }

            MagicFolder folder = new MagicFolder(conn);
            folder.addTopic("travel");
            folder.addTopic("rome");
            folder.Save();
            Console.WriteLine("Magic folder ID: " + folder.ID);

            // MagicFolderUri.Type sorts these three. The first is a file. The second is a folder
            // only where the directory separator is '/', since it ends in '/'. The URL is a web
            // page.
            folder.AddUri("/home/user/Photos/Rome/colosseum.jpg");
            folder.AddUri("/home/user/Photos/Rome/");
            folder.AddUri("http://www.example.com/rome", "Rome travel guide");
            Console.WriteLine("Saved file, folder and web page: " + folder.SaveUriToDatabase());

            // The worker is never started; it and e are only handed to the search and rename
            // calls.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            DoWorkEventArgs e = new DoWorkEventArgs(null);
            Print("Files with 'rome colosseum rome'", folder.SearchFilesInDatabase("rome colosseum rome", worker, e));
            Print("Web pages with 'rome guide rome'", folder.SearchWebInDatabase("rome guide rome", worker, e));
            Print("Folders with 'photos'", folder.SearchFoldersInDatabase("photos", worker, e));
            Print("Files under /home/user/Photos/", folder.SearchFoldersAndSubFoldersInDatabase("/home/user/Photos/"));
            Print("Files directly inside /home/user/Photos/", folder.SearchFilesWithinAFolder("/home/user/Photos/"));
            Print("Files directly inside /home/user/Photos/Rome/", folder.SearchFilesWithinAFolder("/home/user/Photos/Rome/"));

            // The third argument is the stored path that Path replaces, as MagicFolderUri.OldPath.
            // This object gets no topics and no Save before RenameUriToDatabase.
            MagicFolder rename = new MagicFolder(conn);
            rename.AddUri("/home/user/Photos/Roma/", "Roma", "/home/user/Photos/Rome/");
            rename.AddUri("http://www.example.com/roma", "Roma", "http://www.example.com/rome");
            Console.WriteLine("Renamed folder to /home/user/Photos/Roma/, passed over the web page: " + rename.RenameUriToDatabase(false, worker, e));
            Print("Files under /home/user/Photos/", folder.SearchFoldersAndSubFoldersInDatabase("/home/user/Photos/"));

            MagicFolder wipe = new MagicFolder(conn);
            wipe.AddUri("http://www.example.com/rome");
            Console.WriteLine("Wiped the web page: " + wipe.WipeUriFromDatabase());
            Print("Web pages with 'rome'", folder.SearchWebInDatabase("rome", worker, e));

            MagicFolder remove = new MagicFolder(conn);
            remove.addTopic("travel");
            remove.addTopic("rome");
            remove.Save();
            remove.AddUri("/home/user/Photos/Roma/missing.jpg");
            remove.AddUri("/home/user/Photos/Roma/colosseum.jpg");
            Console.WriteLine("Passed over a file not stored, removed the file from folder " + remove.ID + ": " + remove.DeleteUriFromDatabase_NOTWORKING_YET());
            Print("Files with 'colosseum'", folder.SearchFilesInDatabase("colosseum", worker, e));
        }

        /// <summary>
        /// A null list prints (null). The foreach casts each item to MagicFileType, so an item of
        /// any other type throws InvalidCastException.
        /// </summary>
        static void Print(string title, ArrayList found)
        {
            Console.WriteLine(title + ":");
            if (found == null)
            {
                Console.WriteLine("  (null)");
                return;
            }
            foreach (MagicFileType item in found)
            {
                Console.WriteLine("  " + item.Type + "\t" + item.Path + "\t" + item.Description);
            }
        }
    }
}
