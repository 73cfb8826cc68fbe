using System;
using Ralvavan.WebServices;

namespace Ralvavan.SQL
{
    /// <summary>
    /// The database engine types that a server-list entry names in its Engine column.
    /// </summary>
    public enum sqlTypes
    {
        SQLServer
    }

    /// <summary>
    /// Connection strings of the database servers that the RALVAVAN server list names.
    /// </summary>
    public class ConnectionString
    {
        /// <summary>
        /// Return the connection of the first server-list entry whose engine is stype, "" when
        /// the list has none.
        /// </summary>
        public static string getSring(sqlTypes stype)
        {
            RalvavanTypes rt = new RalvavanTypes();
            foreach (RalvavanTypes.webList wl in rt.info)
            {
                if (wl.engine == stype.ToString())
                {
                    return wl.connection;
                }
            }
            return "";
        }
    }
}
