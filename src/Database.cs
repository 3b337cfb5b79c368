using System;
using System.IO;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Data.SQLite;

namespace IXVALIN
{
    /// <summary>
    /// SQLite database class
    /// </summary>
    public class Database : IDisposable
    {
        #region Variables
        /// <summary>
        /// Replaced by the path given to Load.
        /// </summary>
        private string _file = "Database.db";
        private SQLiteConnection db = null;
        bool _disposed = false;
        #endregion
        #region Events
        /// <summary>
        /// Raised when a query fails; the message is passed as the sender
        /// </summary>
        public event EventHandler Error;
        /// <summary>
        /// The message string itself is the sender, so handlers must cast sender to string.
        /// </summary>
        private void OnError(string msg)
        {
            if (Error != null)
                Error(msg, EventArgs.Empty);
        }
        #endregion
        #region Construction and Destruction
        /// <summary>
        /// Releases unmanaged and managed resources
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (db != null) db.Dispose();
                    db = null;
                    _file = null;
                }
                _disposed = true;
            }
        }
        /// <summary>
        /// Disposes the resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Public utility methods
        /// <summary>
        /// Returns the standard format for SQL DateTimes
        /// </summary>
        public static string DateTimeFormat
        {
            get
            {
                // The separators are quoted literals, so the output is always year-month-day and
                // 24-hour time, whatever the culture's separators.
                return "yyyy'-'MM'-'dd HH':'mm':'ss";
            }
        }
        /// <summary>
        /// The current date and time fomatted as per SQL standards
        /// </summary>
        public static string DateTimeNow
        {
            get
            {
                // Local time, not UTC.
                return DateTime.Now.ToString(DateTimeFormat);
            }
        }
        /// <summary>
        /// Select all fields syntax string
        /// </summary>
        public static string SelectAll
        {
            get 
            {
                return "*";
            }
        }
        /// <summary>
        /// Returns true if a database object is not null and open
        /// </summary>
        /// <param name="db">Database object</param>
        /// <returns></returns>
        public static bool IsOpen(Database db)
        {
            if (db != null)
                if (db.IsOpen())
                    return true;
            return false;
        }
        /// <summary>
        /// Returns true if this database object is open
        /// </summary>
        /// <returns></returns>
        public bool IsOpen()
        {
            if (db != null)
            {
                return db.State == ConnectionState.Open;
            }
            return false;
        }
        /// <summary>
        /// Converts database data type names to System.Types.
        /// </summary>
        /// <param name="type">Data type to conver</param>
        /// <returns></returns>
        public static Type StrToType(string type)
        {
            // Matching is a case-insensitive substring test. "INTEGER" and "BIGINTEGER" give int,
            // "INT" and "REAL" give string, and "DOUBLE PRECISION" gives double.
            if (type.ToLower().Contains("integer"))
            {
                return typeof(int);
            }
            else if (type.ToLower().Contains("double"))
            {
                return typeof(double);
            }
            return typeof(string);
        }
        #endregion

        /// <summary>
        /// Converts any database characters which are ambiguous
        /// </summary>
        /// <param name="data">Data to convert</param>
        /// <returns></returns>
        public string Escape(string data)
        {
            // "%" is replaced first so the "%" introduced by the later replacements is not escaped
            // again. For example, "50%'" becomes "50%25%27", not "50%2525%27".
            data = data.Replace("%", "%25");
            data = data.Replace("'", "%27");
            data = data.Replace("\"", "%22");
            data = data.Replace(";", "%3B");
            return data;
        }
        /// <summary>
        /// Reverses any escaped data values
        /// </summary>
        /// <param name="data">Data to convert</param>
        /// <returns></returns>
        public string UnEscape(string data)
        {
            // Decodes every %XX sequence, not only the four that Escape produces. Text written
            // through Escape comes back unchanged because its own "%" was escaped first.
            data = System.Uri.UnescapeDataString(data);
            return data;
        }
        /// <summary>
        /// Creates an empty database file if one doesnt exist
        /// </summary>
        private bool InitDatabase()
        {
            try
            {
                // CreateFile makes an empty file, so Load below finds it and opens it. The schema
                // script is read from the database path plus ".sql", for example
                // "Database.db.sql".
                SQLiteConnection.CreateFile(_file);
                if (Load(_file))
                {
                    Query(File.ReadAllText((_file + ".sql").ToString()));
                    return true;
                }
            }
            catch (Exception)
            {
                // If reading the script throws, the result is false, but the created file remains
                // and the connection opened by Load stays open.
                return false;
            }
            return false;
        }

        #region Database!
        /// <summary>
        /// Load a database file
        /// </summary>
        /// <param name="file">Path to database file</param>
        /// <returns></returns>
        public bool Load(string file)
        {
            // Load works only while no connection is held. A second call returns false without
            // changing _file; call Close first.
            if (db == null)
            {
                _file = file;
                if (File.Exists(file))
                {
                    string strConn = "Data Source=" + _file + ";";
                    try
                    {
                        db = new SQLiteConnection(strConn);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    try
                    {
                        db.Open();
                        return db.State == ConnectionState.Open;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                else // Create a new file
                {
                    return InitDatabase();
                }
            }
            return false;
        }
        /// <summary>
        /// Close the current database
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            if (IsOpen())
                db.Dispose();
            // Nulled even when the connection was not open, so Load can run again afterwards.
            db = null;
            return true;
        }
        /// <summary>
        /// Count the entries in a database query
        /// </summary>
        /// <param name="from">Table to call from</param>
        /// <param name="where">Criteria string</param>
        /// <returns></returns>
        public int Count(string from, string where)
        {
            try
            {
                // This is the first column of the first row. Any failure reads as 0, including a
                // closed database or a missing table, where QueryWithResults returns null or an
                // empty result.
                return Convert.ToInt32(Select("count(*)", from, where, null, null, null)[0][0]);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Perform a select database query
        /// </summary>
        /// <param name="fields">Fields to select 'id,data'</param>
        /// <param name="from">Table to call from</param>
        /// <param name="where">Criteria string</param>
        /// <param name="orderby">Result sorting order</param>
        /// <param name="limit">Limit the amount of results</param>
        /// <param name="offset">Starting position within result data</param>
        /// <returns></returns>
        public SortedDictionary<int, string[]> Select(string fields, string from, string where, string orderby, string limit, string offset)
        {
            StringBuilder query = new StringBuilder();
            if (fields != null)
            {
                query.Append("SELECT " + fields + " ");
            }
            else
            {
                query.Append("SELECT * ");
            }

            if (from != null)
            {
                query.Append("FROM " + from + " ");
            }
            else
            {
                // A null table gives null, not an empty dictionary.
                return null;
            }

            if (where != null)
            {
                // "*" becomes "%" anywhere in the clause once "like" appears in any case. For
                // example, "name LIKE 'KP*'" becomes "name LIKE 'KP%'".
                if (where.ToLower().Contains("like"))
                {
                    query.Append("WHERE " + where.Replace("*", "%") + " ");
                }
                else
                {
                    query.Append("WHERE " + where + " ");
                }
            }

            if (orderby != null)
            {
                query.Append("ORDER BY " + orderby + " ");
            }

            if (limit != null)
            {
                query.Append("LIMIT " + limit + " ");
            }

            if (offset != null)
            {
                query.Append("OFFSET " + offset);
            }
            query.Append(";");

            return QueryWithResults(query.ToString());
        }
        /// <summary>
        /// Performs an insert into database
        /// </summary>
        /// <param name="into">Table to insert into</param>
        /// <param name="names">Column names</param>
        /// <param name="values">Data to insert</param>
        /// <returns></returns>
        public int Insert(string into, string[] names, string[] values)
        {
            StringBuilder query = new StringBuilder();
            if (into != null)
            {
                query.Append("INSERT INTO " + into + " ");
            }
            else
            {
                return -1;
            }

            // Column names are inserted as given, while each value is escaped and quoted. Null or
            // mismatched arrays return -1 without running a query.
            if (names != null && values != null)
            {
                if (names.Length == values.Length)
                {
                    bool first = true;
                    query.Append("(");
                    foreach (string item in names)
                    {
                        if (!first)
                        {
                            query.Append("," + item);
                        }
                        else
                        {
                            query.Append(item);
                            first = false;
                        }
                    }

                    query.Append(") VALUES (");
                    first = true;
                    foreach (string item in values)
                    {
                        if (!first)
                        {
                            query.Append(",'" + Escape(item) + "'");
                        }
                        else
                        {
                            query.Append("'" + Escape(item) + "'");
                            first = false;
                        }
                    }
                    query.Append(")");
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
            query.Append(";");
            return Query(query.ToString());
        }
        /// <summary>
        /// Update a database entry
        /// </summary>
        /// <param name="table">Table to update</param>
        /// <param name="names">Column names</param>
        /// <param name="values">Data</param>
        /// <param name="where">Criteria string</param>
        /// <returns></returns>
        public int Update(string table, string[] names, string[] values, string where)
        {
            StringBuilder query = new StringBuilder();
            if (table != null)
            {
                query.Append("UPDATE " + table + " ");
            }
            else
            {
                return -1;
            }

            if (names != null && values != null)
            {
                if (names.Length == values.Length)
                {
                    bool first = true;
                    query.Append("SET ");
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (first)
                        {
                            first = false;
                            query.Append(names[i] + "='" + Escape(values[i]) + "'");
                        }
                        else
                        {
                            query.Append(", " + names[i] + "='" + Escape(values[i]) + "'");
                        }
                    }
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }

            // A where clause is required; a null one returns -1, so no UPDATE runs without a
            // WHERE.
            if (where != null)
            {
                query.Append(" WHERE " + where);
            }
            else
            {
                return -1;
            }
            query.Append(";");
            return Query(query.ToString());
        }
        /// <summary>
        /// Checks if an entry already exists, and if so updates it and if not inserts it
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="names">Column names</param>
        /// <param name="values">Data</param>
        /// <param name="where">Criteria</param>
        /// <returns>-1 if updated, -2 if update or insert fails, else number of rows inserted</returns>
        public int UpdateOrInsert(string table, string[] names, string[] values, string where)
        {
            // -1 here means success through an update, not an error. An update that affects 0 rows
            // gives -2. Count returns 0 on failure, so a failed count leads to an insert attempt.
            if (Count(table, where) > 0)
            {
                if (Update(table, names, values, where) > 0)
                {
                    return -1;
                }
                else
                    return -2;
            }
            else
            {
                int ret = Insert(table, names, values);
                if (ret > -1)
                {
                    return ret;
                }
                else
                    return -2;
            }
        }
        /// <summary>
        /// Delete an item from database
        /// </summary>
        /// <param name="from">Table name</param>
        /// <param name="where">Criteria</param>
        /// <returns></returns>
        public int Delete(string from, string where)
        {
            StringBuilder query = new StringBuilder();
            if (from != null)
            {
                query.Append("DELETE FROM " + from + " ");
            }
            else
            {
                return -1;
            }

            // As with Update, a null criterion returns -1 and no DELETE runs without a WHERE.
            if (where != null)
            {
                query.Append("WHERE " + where);
            }
            else
            {
                return -1;
            }
            query.Append(";");
            return Query(query.ToString());
        }
        /// <summary>
        /// Execute a query with no results
        /// </summary>
        /// <param name="data">Query to run</param>
        /// <returns></returns>
        public int Query(string data)
        {
            // -1 when the database is closed or the statement fails; otherwise the affected-row
            // count from ExecuteNonQuery.
            int ret = -1;
            if (IsOpen())
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.Connection = db;
                    cmd.CommandText = data;
                    try
                    {
                        ret = cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        OnError(ex.Message);
                        ret = -1;
                    }
                }
            }
            else
            {
                ret = -1;
            }
            return ret;
        }
        /// <summary>
        /// Execute a query with results
        /// </summary>
        /// <param name="str">Query to run</param>
        /// <returns>Sorted list of resulting row array</returns>
        public SortedDictionary<int, string[]> QueryWithResults(string str)
        {
            // Null when closed, but an empty or partial dictionary when the query fails. Failures
            // are reported only through Error.
            if (!IsOpen()) return null;
            
            SortedDictionary<int, string[]> rows = new SortedDictionary<int, string[]>();
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = db;
                cmd.CommandText = str;
                try
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // Keys run 0..n-1 in read order, so the SortedDictionary keeps the query's
                        // row order.
                        int i = 0;
                        while (reader.Read())
                        {
                            string[] row = new string[reader.FieldCount];
                            for (int j = 0; j < reader.FieldCount; j++)
                            {
                                // Every value becomes an unescaped string, and a database NULL
                                // becomes an empty string.
                                row[j] = UnEscape(reader.GetValue(j).ToString());
                            }
                            rows.Add(i, row);
                            i++;
                        }
                    }
                }
                catch (Exception ex) { OnError(ex.Message); }
            }
            return rows;
        }
        /// <summary>
        /// Returns the declared type of a table's column, or an empty string if there is no such column
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="column">Column name</param>
        /// <returns></returns>
        public string GetColumnType(string table, string column)
        {
            if (!IsOpen()) return "";
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                cmd.Connection = db;
                cmd.CommandText = "SELECT type FROM pragma_table_info(@table) WHERE name=@column;";
                cmd.Parameters.AddWithValue("@table", table);
                cmd.Parameters.AddWithValue("@column", column);
                try
                {
                    object type = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches, so an unknown table or column
                    // yields an empty string.
                    return type == null ? "" : type.ToString();
                }
                catch (Exception ex)
                {
                    OnError(ex.Message);
                    return "";
                }
            }
        }
        #endregion
    }
}
