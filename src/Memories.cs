/*
 * Stores radio memory channels in the "_mems" table of a Database and maps its rows to Memory
 * objects or to a DataTable. Memories either opens "Database.db" itself or wraps a given Database,
 * and its instance methods forward to static ones that take the database explicitly. Memory's ToDB
 * and FromDB call the same static methods. Reads map values by position in the order id, name,
 * info, frequency, mode, filter, ctcss, dcs, rpt, rptOffset.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace IXVALIN
{
    public class Memory
    {
        /// <summary>
        /// These defaults come back unchanged from GetMemory when no row has the requested id; ID
        /// -1 also falls outside the id!='-1' filter used when listing and clearing.
        /// </summary>
        public int ID = -1;
        public string Name = "Sample";
        public string Info = "Dummy Frequency";
        public double Frequency = 100000;
        public string Mode = "AM";
        public string Filter = "";
        public string CTCSS = "";
        public string DCS = "";
        public string Repeater = "Simplex";
        public int RepeaterOffset = 0;

        public bool ToDB(Database db)
        {
            return Memories.UpdateMemory(db, this);
        }

        public static Memory FromDB(Database db, int id)
        {
            return Memories.GetMemory(db, id);
        }
    }

    public class Memories
    {
        /// <summary>
        /// Receives the error text as the sender argument, with empty event args.
        /// </summary>
        public EventHandler Error = null;
        private Database db = null;

        private void OnError(string msg)
        {
            if (Error != null)
                Error.Invoke(msg, EventArgs.Empty);
        }

        public Database DB
        {
            get { return db; }
        }

        /// <summary>
        /// Opens "Database.db" and forwards its errors to Error; a failed load throws, so a
        /// constructed instance always holds a loaded database.
        /// </summary>
        public Memories()
		{
            db = new Database();
            db.Error += new EventHandler(db_Error);
            if (!db.Load("Database.db"))
                throw new InvalidOperationException("Unable to open database.");
        }

        private void db_Error(object sender, EventArgs e)
        {
            // Database errors are prefixed with "Database()->" and the sender's text.
            OnError("Database()->" + sender.ToString());
        }

        /// <summary>
        /// Wraps an existing database without subscribing to its errors.
        /// </summary>
        public Memories(Database _db)
        {
            db = _db;
        }

        public DataTable GetMemories()
        {
            return GetMemories(db);
        }

        public Memory GetMemory(int id)
        {
            return GetMemory(db, id);
        }

        public bool UpdateMemory(Memory data)
        {
            return UpdateMemory(db, data);
        }

        public static DataTable GetMemories(Database db)
        {
            // Lists every row whose id is not '-1'; rows come keyed by int in ascending order, and
            // ParseResults fills each cell by position.
            SortedDictionary<int, string[]> res = db.Select("*", "_mems", "id!='-1'", null, null, null);
            string[] cols = new string[] { "id", "name", "info", "frequency", "mode", "filter", "ctcss", "dcs", "rpt", "rptOffset" };
            DataTable ret = CreateTable(db, cols);
            return ParseResults(res, ret);
        }

        public static Memory GetMemory(Database db, int id)
        {
            int pos;
            Memory mem = new Memory();
            // Values are mapped by position. If no row matches, a new Memory with its defaults is
            // returned; if several match, the last row's values win.
            SortedDictionary<int, string[]> res = db.Select("*", "_mems", "id='" + id.ToString() + "'", null, null, null);
            foreach (KeyValuePair<int, string[]> row in res)
            {
                pos = 0;
                foreach (string data in row.Value)
                {
                    switch (pos)
                    {
                        case 0:
                            mem.ID = Convert.ToInt32(data);
                            break;
                        case 1:
                            mem.Name = data;
                            break;
                        case 2:
                            mem.Info = data;
                            break;
                        case 3:
                            mem.Frequency = Convert.ToDouble(data);
                            break;
                        case 4:
                            mem.Mode = data;
                            break;
                        case 5:
                            mem.Filter = data;
                            break;
                        case 6:
                            mem.CTCSS = data;
                            break;
                        case 7:
                            mem.DCS = data;
                            break;
                        case 8:
                            mem.Repeater = data;
                            break;
                        case 9:
                            mem.RepeaterOffset = Convert.ToInt32(data);
                            break;
                    }
                    pos++;
                }
            }
            return mem;
        }

        public static bool UpdateMemory(Database db, Memory data)
        {
            string[] cols = new string[] { "name", "info", "frequency", "mode", "filter", "ctcss", "dcs", "rpt", "rptOffset" };
            string[] vals = new string[] { data.Name, data.Info, data.Frequency.ToString(), data.Mode,
                data.Filter, data.CTCSS, data.DCS, data.Repeater, data.RepeaterOffset.ToString() };
            // The id only selects the row in the where clause; it is not among the written
            // columns.
            if (db.UpdateOrInsert("_mems", cols, vals, "id='" + data.ID.ToString() + "'") > -2)
                return true;
            return false;
        }

        public bool Clear()
        {
            return Clear(db);
        }

        public static bool Clear(Database db)
        {
            // Returns true only when at least one row was removed, so clearing an already empty
            // table gives false.
            if (db.Delete("_mems", "id!='-1'") > 0)
                return true;
            return false;
        }

        private static DataTable CreateTable(Database db, string[] cols)
        {
            DataTable dt = new DataTable();
            foreach (string c in cols)
            {
                // Each column's .NET type comes from the type the database declares for that
                // column of _mems.
                DataColumn dc = new DataColumn(c, IXVALIN.Database.StrToType(db.GetColumnType("_mems", c)));
                dt.Columns.Add(dc);
            }
            return dt;
        }

        private static DataTable ParseResults(SortedDictionary<int, string[]> res, DataTable ret)
        {
            int pos = 0;
            foreach (KeyValuePair<int, string[]> row in res)
            {
                pos = 0;
                DataRow dr = ret.NewRow();
                foreach (string data in row.Value)
                {
                    // Cells are converted according to the column type chosen in CreateTable.
                    if ( dr.Table.Columns[pos].DataType == typeof(int) )
                        dr[pos] = Convert.ToInt32(data);

                    if (dr.Table.Columns[pos].DataType == typeof(string))
                        dr[pos] = data;

                    pos++;
                }
                ret.Rows.Add(dr);
            }
            return ret;
        }
    }
}
