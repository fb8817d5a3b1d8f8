// Stand-in for IBM's Informix .NET provider (IBM.Data.Informix), which no registry here serves.
// Only the members the tool calls, over SQLite (Mono.Data.Sqlite): each Informix database of the
// target server is one file <name>.db in the folder INFORMIX_STANDIN_DIR names (default ./informix),
// all attached under their names, so that "db:table" reads as "db.table". "?" parameters bind in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace IBM.Data.Informix
{
    /**************************************************************************************************/
    public class IfxConnection : IDisposable
    {
        internal SqliteConnection SqliteConnection;

        public string Database { get; }

        public IfxConnection(string pConnectionString)
        {
            // Only the Database value is taken; the Host part is ignored in this stub, so every
            // server address reads the same local files, unlike the Informix provider, which
            // connects to that host.
            Database = Regex.Match(pConnectionString, @"Database=([^;]+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public void Open()
        {
            string strFolder = Environment.GetEnvironmentVariable("INFORMIX_STANDIN_DIR") ?? "informix";
            if (!File.Exists(Path.Combine(strFolder, Database + ".db")))
                throw new InvalidOperationException($"Informix stand-in: database {Database} not found in {Path.GetFullPath(strFolder)}");

            SqliteConnection = new SqliteConnection("Data Source=:memory:");
            SqliteConnection.Open();
            foreach (string strFile in Directory.GetFiles(strFolder, "*.db"))
            {
                using (SqliteCommand cmd = new SqliteCommand($"ATTACH DATABASE @file AS \"{Path.GetFileNameWithoutExtension(strFile)}\"", SqliteConnection))
                {
                    cmd.Parameters.Add(new SqliteParameter("@file", strFile));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public IfxTransaction BeginTransaction()
        {
            return new IfxTransaction(SqliteConnection.BeginTransaction());
        }

        public void Dispose()
        {
            SqliteConnection?.Dispose();
        }
    }

    /**************************************************************************************************/
    public class IfxTransaction
    {
        internal readonly SqliteTransaction SqliteTransaction;

        internal IfxTransaction(SqliteTransaction pTransaction)
        {
            SqliteTransaction = pTransaction;
        }

        public void Commit() => SqliteTransaction.Commit();

        public void Rollback() => SqliteTransaction.Rollback();
    }

    /**************************************************************************************************/
    public class IfxCommand
    {
        public IfxConnection Connection;
        public IfxTransaction Transaction;
        /// <summary>
        /// Never read in this stub, so commands run without a time limit, unlike the Informix
        /// provider, where it bounds how long a command may run.
        /// </summary>
        public int CommandTimeout;
        public string CommandText;
        public List<object> Parameters { get; } = new List<object>();

        private SqliteCommand BuildCommand()
        {
            SqliteCommand cmd = new SqliteCommand(Regex.Replace(CommandText, @"(\w+):(\w+)", "$1.$2"),
                Connection.SqliteConnection, Transaction?.SqliteTransaction);
            foreach (object value in Parameters)
                cmd.Parameters.Add(new SqliteParameter { Value = value });
            return cmd;
        }

        public IfxDataReader ExecuteReader() => new IfxDataReader(BuildCommand().ExecuteReader());

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = BuildCommand())
                return cmd.ExecuteNonQuery();
        }
    }

    /**************************************************************************************************/
    public class IfxDataReader
    {
        private readonly SqliteDataReader _reader;

        internal IfxDataReader(SqliteDataReader pReader)
        {
            _reader = pReader;
        }

        public bool HasRows => _reader.HasRows;
        public bool Read() => _reader.Read();
        public void Close() => _reader.Close();
        public object this[string pName] => _reader[pName];
        public object this[int pIndex] => _reader[pIndex];
    }
}
