// Stand-in for the host program's database helper (InvPlusDBProvider). The host's database is
// SQLite, reached through Microsoft.Data.Sqlite.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace InvPlusDBProvider
{
    public class DBHelperInvPlus
    {
        public virtual string ConnectionString { get; set; }

        /// <summary>
        /// SQL function that replaces NULL with a default value.
        /// </summary>
        public string NullString => "ifnull";

        /// <summary>
        /// Opening text of a call that reduces a date column to its calendar day; the caller adds
        /// the column and the closing ")". The result compares with 'yyyy-MM-dd HH:mm:ss' literals.
        /// </summary>
        public string ConvertDateString => "strftime('%Y-%m-%d 00:00:00', ";

        public DbConnection GetNewConnection()
        {
            return new SqliteConnection(ConnectionString);
        }
    }
}
