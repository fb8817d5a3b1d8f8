// Stand-in for the Windows COM data libraries ADODB and System.Data.OleDb, which Mono does not have.
// Only the members the tool calls, over one SQLite file (Mono.Data.Sqlite) that both open.
// A Recordset reads its rows into memory; AddNew/Update write back with bound parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ADODB
{
    public enum CursorLocationEnum { adUseServer = 2, adUseClient = 3 }
    public enum CursorTypeEnum { adOpenForwardOnly = 0, adOpenKeyset = 1 }
    public enum LockTypeEnum { adLockReadOnly = 1, adLockPessimistic = 2 }
    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }
    public enum SearchDirectionEnum { adSearchBackward = -1, adSearchForward = 1 }

    /**************************************************************************************************/
    public class Connection
    {
        internal SqliteConnection SqliteConnection;

        public void Open(string pConnectionString)
        {
            SqliteConnection = new SqliteConnection(pConnectionString);
            SqliteConnection.Open();
        }

        /// <summary>
        /// Returns nothing here, whereas ADODB's Execute returns a Recordset.
        /// </summary>
        public void Execute(string pCommandText)
        {
            using (SqliteCommand cmd = new SqliteCommand(pCommandText, SqliteConnection))
                cmd.ExecuteNonQuery();
        }

        public void Close()
        {
            SqliteConnection.Close();
        }
    }

    /**************************************************************************************************/
    public class Field
    {
        private readonly Recordset _recordset;
        private readonly int _index;

        internal Field(Recordset pRecordset, int pIndex)
        {
            _recordset = pRecordset;
            _index = pIndex;
        }

        public dynamic Value
        {
            get { return _recordset.CurrentRow[_index]; }
            set
            {
                _recordset.CurrentRow[_index] = value ?? DBNull.Value;
                _recordset.Dirty.Add(_index);
            }
        }
    }

    /**************************************************************************************************/
    public class Fields
    {
        private readonly Recordset _recordset;

        internal Fields(Recordset pRecordset)
        {
            _recordset = pRecordset;
        }

        public Field this[string pName]
        {
            get { return new Field(_recordset, _recordset.ColumnIndex(pName)); }
        }
    }

    /**************************************************************************************************/
    public class Recordset
    {
        private const string RowIdColumn = "ADODB_RowId";
        private SqliteConnection _connection;
        private string _table;
        private List<object[]> _rows = new List<object[]>();
        private List<long?> _rowIds = new List<long?>();
        private int _position;
        internal List<string> Columns = new List<string>();
        internal HashSet<int> Dirty = new HashSet<int>();

        /// <summary>
        /// Stored but never read: every Recordset here reads all its rows into memory whatever the
        /// location.
        /// </summary>
        public CursorLocationEnum CursorLocation { get; set; }
        public int State { get; private set; }
        /// <summary>
        /// Always the row count here, whereas ADODB gives -1 for a forward-only cursor.
        /// </summary>
        public int RecordCount => _rows.Count;
        public bool EOF => _position >= _rows.Count;
        public Fields Fields => new Fields(this);
        internal object[] CurrentRow => _rows[_position];

        internal int ColumnIndex(string pName)
        {
            int index = Columns.FindIndex(c => string.Equals(c, pName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new ArgumentException("Item cannot be found in the collection: " + pName);
            return index;
        }

        /// <summary>Reads the rows of pSource. Unless read-only, each row keeps its rowid so that Update can write it back.</summary>
        public void Open(string pSource, Connection pConnection, CursorTypeEnum pCursorType, LockTypeEnum pLockType, int pOptions = -1)
        {
            _connection = pConnection.SqliteConnection;
            bool bUpdatable = pLockType != LockTypeEnum.adLockReadOnly;
            _table = Regex.Match(pSource, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string strSql = bUpdatable ? Regex.Replace(pSource, @"^\s*SELECT\s", "SELECT rowid AS " + RowIdColumn + ", ", RegexOptions.IgnoreCase) : pSource;
            int iFirst = bUpdatable ? 1 : 0;

            _rows.Clear();
            _rowIds.Clear();
            Columns.Clear();
            using (SqliteCommand cmd = new SqliteCommand(strSql, _connection))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                for (int i = iFirst; i < reader.FieldCount; i++)
                    Columns.Add(reader.GetName(i));
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    _rows.Add(values.Skip(iFirst).ToArray());
                    _rowIds.Add(bUpdatable ? (long?)Convert.ToInt64(values[0]) : null);
                }
            }
            _position = 0;
            State = (int)ObjectStateEnum.adStateOpen;
        }

        public void Close()
        {
            // Only marks the state as closed, so rows and position stay readable here, whereas
            // ADODB releases the data and errors on field access.
            State = (int)ObjectStateEnum.adStateClosed;
        }

        public void MoveFirst()
        {
            if (_rows.Count == 0)
                throw new COMException("Either BOF or EOF is True, or the current record has been deleted.");
            _position = 0;
        }

        public void MoveNext()
        {
            // No EOF check here, whereas ADODB raises an error when MoveNext is called with EOF
            // already true.
            _position++;
        }

        public void AddNew()
        {
            _rows.Add(Enumerable.Repeat((object)DBNull.Value, Columns.Count).ToArray());
            _rowIds.Add(null);
            _position = _rows.Count - 1;
            Dirty.Clear();
        }

        /// <summary>Inserts a new row, or writes the changed fields of an existing one.</summary>
        public void Update()
        {
            List<int> changed = Dirty.ToList();
            using (SqliteCommand cmd = new SqliteCommand(_connection))
            {
                for (int i = 0; i < changed.Count; i++)
                    cmd.Parameters.Add(new SqliteParameter("@p" + i, CurrentRow[changed[i]]));

                // A read-only recordset has no row ids, so Update here inserts a new row, whereas
                // ADODB refuses Update on a read-only recordset.
                if (_rowIds[_position] == null)
                {
                    cmd.CommandText = $"INSERT INTO {_table} ({string.Join(", ", changed.Select(c => Columns[c]))}) " +
                                      $"VALUES ({string.Join(", ", changed.Select((c, i) => "@p" + i))}); SELECT last_insert_rowid();";
                    _rowIds[_position] = Convert.ToInt64(cmd.ExecuteScalar());
                }
                else if (changed.Count > 0)
                {
                    cmd.CommandText = $"UPDATE {_table} SET {string.Join(", ", changed.Select((c, i) => Columns[c] + " = @p" + i))} WHERE rowid = @rowid";
                    cmd.Parameters.Add(new SqliteParameter("@rowid", _rowIds[_position]));
                    cmd.ExecuteNonQuery();
                }
            }
            Dirty.Clear();
        }

        /// <summary>Moves to the next row from the current one where "Column='value'" holds, or to EOF.</summary>
        public void Find(string pCriteria, int pSkipRecords, SearchDirectionEnum pSearchDirection, object pStart)
        {
            // Only the form Column='value' is understood here, with a case-insensitive equality
            // match, and pSearchDirection and pStart are ignored. ADODB also searches backward or
            // from a bookmark and accepts other operators.
            Match criteria = Regex.Match(pCriteria, @"^\s*(\w+)\s*=\s*'(.*)'\s*$");
            int index = ColumnIndex(criteria.Groups[1].Value);
            string strValue = criteria.Groups[2].Value.Replace("''", "'");
            for (_position += pSkipRecords; _position < _rows.Count; _position++)
                if (string.Equals(Convert.ToString(CurrentRow[index]), strValue, StringComparison.OrdinalIgnoreCase))
                    return;
        }
    }
}

namespace System.Data.OleDb
{
    /**************************************************************************************************/
    public class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection SqliteConnection;

        public OleDbConnection(string pConnectionString)
        {
            SqliteConnection = new SqliteConnection(pConnectionString);
        }

        public void Open()
        {
            SqliteConnection.Open();
        }

        public void Dispose()
        {
            SqliteConnection.Dispose();
        }
    }

    /**************************************************************************************************/
    public class OleDbCommand : IDisposable
    {
        private readonly SqliteCommand _command;

        public OleDbCommand(string pCommandText, OleDbConnection pConnection)
        {
            _command = new SqliteCommand(pCommandText, pConnection.SqliteConnection);
        }

        /// <summary>A count comes back as the Int32 that Jet returns, not SQLite's Int64.</summary>
        public object ExecuteScalar()
        {
            object result = _command.ExecuteScalar();
            return result is long lValue && lValue <= int.MaxValue && lValue >= int.MinValue ? (object)(int)lValue : result;
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
