// Stand-in for the Advantage Database Server .NET provider (Advantage.Data.Provider), which no
// package serves: the members that the program calls, handing the SQL to SQLite through
// Mono.Data.Sqlite. "Data Source=<path>" names the SQLite database file; the Advantage forms that
// SQLite lacks (CURRENT_TIMESTAMP(), TOP n [START AT m], CONTAINS) are rewritten or registered here.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Advantage.Data.Provider
{
    public class AdsConnection : IDisposable
    {
        static AdsConnection()
        {
            SqliteFunction.RegisterFunction(typeof(ContainsFunction));
        }

        public AdsConnection(string connectionString)
        {
            Match source = Regex.Match(connectionString ?? "", @"Data Source=([^;]*)", RegexOptions.IgnoreCase);
            Sqlite = new SqliteConnection("Data Source=" + source.Groups[1].Value.Trim());
        }

        internal SqliteConnection Sqlite { get; private set; }

        public ConnectionState State
        {
            get { return Sqlite.State; }
        }

        public void Open()
        {
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }

        public AdsCommand CreateCommand()
        {
            return new AdsCommand(null, this);
        }

        /// <summary>SQLite keeps no pool of connections, so there is nothing to flush.</summary>
        public static void FlushConnectionPool()
        {
        }

        /// <summary>CONTAINS(column, '*text*'): the column holds the text, ignoring case.</summary>
        [SqliteFunction(Name = "CONTAINS", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class ContainsFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                object value = args[0] is byte[] ? Encoding.GetEncoding(1252).GetString((byte[])args[0]) : args[0];
                if (value == null || value is DBNull)
                {
                    return false;
                }
                string text = Convert.ToString(args[1]).Trim('*');
                return value.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }

    public class AdsParameter
    {
        public AdsParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// This constructor keeps only the name and the value and ignores the type, size,
        /// direction, nullability, precision, scale and source settings, which the real provider's
        /// parameter stores.
        /// </summary>
        public AdsParameter(string parameterName, DbType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
            : this(parameterName, value)
        {
        }

        public string ParameterName { get; private set; }
        public object Value { get; private set; }
    }

    public class AdsParameterCollection : List<AdsParameter>
    {
        public void Add(string parameterName, object value)
        {
            Add(new AdsParameter(parameterName, value));
        }
    }

    public class AdsCommand : IDisposable
    {
        public AdsCommand()
        {
            Parameters = new AdsParameterCollection();
            CommandType = CommandType.Text;
        }

        public AdsCommand(string commandText) : this()
        {
            CommandText = commandText;
        }

        public AdsCommand(string commandText, AdsConnection connection) : this(commandText)
        {
            Connection = connection;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public AdsConnection Connection { get; set; }
        public AdsParameterCollection Parameters { get; private set; }

        public AdsDataReader ExecuteReader()
        {
            return new AdsDataReader(Prepare(Sql()).ExecuteReader());
        }

        public AdsExtendedReader ExecuteExtendedReader()
        {
            return new AdsExtendedReader(this);
        }

        /// <summary>An integer comes back as Int32, as the callers cast it; other values as their column's type.</summary>
        public object ExecuteScalar()
        {
            using (SqliteDataReader reader = Prepare(Sql()).ExecuteReader())
            {
                if (!reader.Read() || reader.IsDBNull(0))
                {
                    return null;
                }
                object value = reader.GetValue(0);
                return value is long ? (object)Convert.ToInt32(value) : value;
            }
        }

        public int ExecuteNonQuery()
        {
            return Prepare(Sql()).ExecuteNonQuery();
        }

        /// <summary>
        /// Disposing does nothing in this stub, unlike a real provider command, which releases what
        /// it holds.
        /// </summary>
        public void Dispose()
        {
        }

        internal SqliteCommand Prepare(string sql)
        {
            var command = new SqliteCommand(sql, Connection.Sqlite);
            foreach (AdsParameter parameter in Parameters)
            {
                command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value));
            }
            return command;
        }

        internal string Sql()
        {
            string sql = Regex.Replace(CommandText, @"CURRENT_TIMESTAMP\(\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"\bTOP\s+(\d+)(?:\s+START\s+AT\s+(\d+))?\s", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                sql = sql.Remove(top.Index, top.Length) + " LIMIT " + top.Groups[1].Value;
                if (top.Groups[2].Success)
                {
                    sql += " OFFSET " + (int.Parse(top.Groups[2].Value) - 1);
                }
            }
            return sql;
        }
    }

    public class AdsDataReader
    {
        internal AdsDataReader(SqliteDataReader reader)
        {
            Reader = reader;
        }

        internal SqliteDataReader Reader { get; set; }

        public virtual bool Read()
        {
            return Reader.Read();
        }

        public bool HasRows
        {
            get { return Reader.HasRows; }
        }

        public bool IsClosed
        {
            get { return Reader == null || Reader.IsClosed; }
        }

        public void Close()
        {
            if (Reader != null)
            {
                Reader.Close();
            }
        }

        /// <summary>-1 for a column that the result lacks; names are compared ignoring case.</summary>
        public int GetOrdinal(string name)
        {
            for (int i = 0; i < Reader.FieldCount; i++)
            {
                if (string.Equals(Reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public bool IsDBNull(int i) { return Reader.IsDBNull(i); }
        public string GetString(int i) { return Convert.ToString(Reader.GetValue(i)); }
        public bool GetBoolean(int i) { return Convert.ToBoolean(Reader.GetValue(i)); }
        public int GetInt32(int i) { return Convert.ToInt32(Reader.GetValue(i)); }
        public double GetDouble(int i) { return Convert.ToDouble(Reader.GetValue(i)); }
        public DateTime GetDateTime(int i) { return Reader.GetDateTime(i); }
        public object GetValue(int i) { return Reader.GetValue(i); }
        public Type GetFieldType(int i) { return Reader.GetFieldType(i); }

        /// <summary>The whole value as bytes; a text value as its Windows-1252 bytes.</summary>
        public byte[] GetBytes(int i)
        {
            object value = Reader.GetValue(i);
            return value as byte[] ?? Encoding.GetEncoding(1252).GetBytes(Convert.ToString(value));
        }
    }

    /// <summary>
    /// For a TableDirect command, walks the rows of the table that the command names that match
    /// Filter, in ActiveIndex order, and writes values into the current row.
    /// </summary>
    public class AdsExtendedReader : AdsDataReader
    {
        private const string RowId = "ADS_ROWID";
        private readonly AdsCommand command;

        internal AdsExtendedReader(AdsCommand command) : base(null)
        {
            this.command = command;
            if (command.CommandType != CommandType.TableDirect)
            {
                Reader = command.Prepare(command.Sql()).ExecuteReader();
            }
        }

        public string Filter { get; set; }
        public string ActiveIndex { get; set; }

        public override bool Read()
        {
            if (Reader == null)
            {
                string sql = "SELECT *, rowid AS " + RowId + " FROM " + command.CommandText;
                if (!string.IsNullOrEmpty(Filter))
                {
                    sql += " WHERE " + Filter;
                }
                if (!string.IsNullOrEmpty(ActiveIndex))
                {
                    sql += " ORDER BY " + ActiveIndex;
                }
                Reader = command.Prepare(sql).ExecuteReader();
            }
            return base.Read();
        }

        public void SetString(int i, string value) { Set(i, value); }
        public void SetDateTime(int i, DateTime value) { Set(i, value); }

        private void Set(int i, object value)
        {
            var update = new AdsCommand("UPDATE " + command.CommandText + " SET [" + Reader.GetName(i) + "] = :VALUE WHERE rowid = :ROWID", command.Connection);
            update.Parameters.Add("VALUE", value);
            update.Parameters.Add("ROWID", GetValue(GetOrdinal(RowId)));
            update.ExecuteNonQuery();
        }
    }
}
