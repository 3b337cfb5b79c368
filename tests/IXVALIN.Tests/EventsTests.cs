/*
 * Each test gets its own temporary folder holding a copy of the schema next to Test.db. The
 * constructor loads the database from that schema, and Dispose closes it and deletes the folder,
 * so no test sees another's rows. The tests store memories and events through the model classes
 * and read them back: as objects, as DataTables, by day, and under a day-first culture. One test
 * lets a due event tune a dummy Radio, and another checks how database errors are raised and what
 * GetColumnType returns.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace IXVALIN.Tests
{
    /// <summary>
    /// Memories and scheduled events, each test against a fresh database in a temporary folder
    /// (created by Database.Load from the shipped schema Database.db.sql).
    /// </summary>
    public class EventsTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form makes the folder name unique, so runs never share a database.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ixvalin-db-" + Guid.NewGuid().ToString("N"));
        private readonly Database db = new Database();

        public EventsTests()
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "Test.db");
            // The schema is placed next to the database file with ".sql" added to its name; Load
            // is given the .db path.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database.db.sql"), file + ".sql");
            Assert.True(db.Load(file));
        }

        public void Dispose()
        {
            // The database is closed first, so its file is not held open when the folder is
            // deleted.
            db.Close();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Stores a memory and returns its id, taken as the largest id in _mems, i.e. the row just
        /// added.
        /// </summary>
        private int StoreMemory(double frequency, string mode)
        {
            Assert.True(new Memory { Name = "M" + frequency, Frequency = frequency, Mode = mode }.ToDB(db));
            return Convert.ToInt32(db.Select("max(id)", "_mems", null, null, null, null)[0][0]);
        }

        [Fact]
        public void MemoriesRoundTrip()
        {
            Memories memories = new Memories(db);
            Assert.True(memories.UpdateMemory(new Memory { Name = "FT8", Info = "40 m", Frequency = 7074000, Mode = "USB", Filter = "3k", CTCSS = "", DCS = "", Repeater = "Simplex", RepeaterOffset = 0 }));

            DataTable list = memories.GetMemories();
            Assert.Single(list.Rows);
            Assert.Equal("FT8", list.Rows[0]["name"]);
            // GetMemories gives the frequency as the text "7074000", while GetMemory gives the
            // double 7074000.0.
            Assert.Equal("7074000", list.Rows[0]["frequency"]);
            int id = (int)list.Rows[0]["id"];

            Memory got = memories.GetMemory(id);
            Assert.Equal(new object[] { id, "FT8", "40 m", 7074000.0, "USB", "3k", "Simplex", 0 },
                new object[] { got.ID, got.Name, got.Info, got.Frequency, got.Mode, got.Filter, got.Repeater, got.RepeaterOffset });

            got.Frequency = 7047500;
            got.Mode = "CW";
            // The memory already has an ID, so this updates the stored row; the single-row check
            // below proves no second row was added.
            Assert.True(memories.UpdateMemory(got));
            Assert.Single(memories.GetMemories().Rows);
            Assert.Equal(7047500.0, memories.GetMemory(id).Frequency);
            Assert.Equal("CW", memories.GetMemory(id).Mode);

            Assert.Equal(1, memories.DB.Delete("_mems", "id='" + id + "'"));
            Assert.Empty(memories.GetMemories().Rows);

            StoreMemory(14074000, "USB");
            StoreMemory(145500000, "FM");
            Assert.Equal(2, memories.GetMemories().Rows.Count);
            // Clear returns true when it removed rows and false when the table was already empty,
            // as the next call shows.
            Assert.True(memories.Clear());
            Assert.Empty(memories.GetMemories().Rows);
            Assert.False(memories.Clear());
        }

        [Fact]
        public void EventsAreListedByDayForEachRepeatType()
        {
            Events events = new Events(db, false);
            int mem = StoreMemory(7074000, "USB");
            // On Thursday 14 March the events listed are the single event dated that day, the
            // daily one, the Thursday weekly one and the monthly one for the 14th; the 15th-day,
            // Friday and 15th-month events are left out.
            DateTime day = new DateTime(2024, 3, 14); // a Thursday
            Event[] stored =
            {
                new Event { Name = "once", MemID = mem, Type = EventType.Single, Date = "03/14/2024", Hour = 8, Minute = 0 },
                new Event { Name = "once other day", MemID = mem, Type = EventType.Single, Date = "03/15/2024", Hour = 8, Minute = 5 },
                new Event { Name = "daily", MemID = mem, Type = EventType.Daily, Hour = 9, Minute = 30 },
                new Event { Name = "weekly", MemID = mem, Type = EventType.Weekly, DayOfWeek = "Thursday", Hour = 10, Minute = 0 },
                new Event { Name = "weekly friday", MemID = mem, Type = EventType.Weekly, DayOfWeek = "Friday", Hour = 10, Minute = 5 },
                new Event { Name = "monthly", MemID = mem, Type = EventType.Monthly, DayOfMonth = 14, Hour = 11, Minute = 0 },
                new Event { Name = "monthly 15th", MemID = mem, Type = EventType.Monthly, DayOfMonth = 15, Hour = 11, Minute = 5 },
            };
            foreach (Event e in stored)
                Assert.True(events.UpdateEvent(e));
            // an event is stored only with a memory to tune to
            Assert.False(events.UpdateEvent(new Event { Name = "no memory", Type = EventType.Daily, Hour = 12, Minute = 0 }));

            string[] expected = { "once", "daily", "weekly", "monthly" };
            Event[] onDay = events.GetEventsArrayByDay(day);
            Assert.Equal(expected, onDay.Select(e => e.Name));
            Assert.Equal(new[] { EventType.Single, EventType.Daily, EventType.Weekly, EventType.Monthly }, onDay.Select(e => e.Type).ToArray());
            Assert.All(onDay, e => Assert.Equal(7074000.0, e.Memory.Frequency));
            Assert.Equal(9, onDay[1].Hour);
            Assert.Equal(30, onDay[1].Minute);

            DataTable table = events.GetEventsTable(day);
            Assert.Equal(expected, table.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            // The _hour column comes back as int, so row 2, the weekly event, compares equal to
            // the int 10.
            Assert.Equal(typeof(int), table.Columns["_hour"].DataType);
            Assert.Equal(10, table.Rows[2]["_hour"]);
            Assert.Equal("Thursday", table.Rows[2]["_day_of_week"]);

            // recurring events are stored with an empty date
            Event[] all = events.GetEventsArray();
            // All 7 stored events are listed, whatever their day.
            Assert.Equal(stored.Length, all.Length);
            Event daily = all.Single(e => e.Name == "daily");
            Assert.Equal("", daily.Date);
            Assert.Equal("daily", Event.FromDB(db, daily.ID).Name);
            Assert.Equal("03/15/2024", events.GetEvent(all.Single(e => e.Name == "once other day").ID).Date);

            Assert.True(events.DeleteEvent(daily.ID));
            // Deleting an id that no longer exists returns false.
            Assert.False(events.DeleteEvent(daily.ID));
            Assert.Equal(new[] { "once", "weekly", "monthly" }, events.GetEventsArrayByDay(day).Select(e => e.Name));
            Assert.True(events.Clear());
            Assert.Empty(events.GetEventsArray());
            Assert.Empty(events.GetEventsTable(day).Rows);
            Assert.False(events.Clear());
        }

        [Fact]
        public void EventDatesAreReadMonthFirstUnderADayFirstCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under en-GB, "03/14/2024" has no month 14 when read day-first, so the check below
            // passes only if the date is read month first.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                int mem = StoreMemory(7074000, "USB");
                Assert.True(new Event { Name = "once", MemID = mem, Type = EventType.Single, Date = "03/14/2024", Hour = 8, Minute = 0 }.ToDB(db));
                Event once = new Events(db, false).GetEventsArrayByDay(new DateTime(2024, 3, 14)).Single();
                Assert.Equal(new DateTime(2024, 3, 14, 8, 0, 0), once.DateTime);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void DueEventTunesTheRadioToItsMemory()
        {
            int mem = StoreMemory(14074000, "FM");
            DateTime now = DateTime.Now;
            Events events = new Events(db, false);
            // A daily event at the current hour and minute makes it due now.
            Assert.True(new Event { Name = "net", MemID = mem, Type = EventType.Daily, Hour = now.Hour, Minute = now.Minute }.ToDB(db));

            Radio radio = new Radio(RadioConfig.NewDummy);
            radio.Connect();
            try
            {
                // Waits until the dummy radio is connected and reports a frequency before the
                // event is applied.
                Assert.True(HrdClient.WaitFor(() => radio.IsConnected && radio.GetFrequency() != "", 10000));
                Event due = events.GetEventsArrayByDay(now).Single();
                Assert.True(due.Hour == now.Hour && due.Minute == now.Minute);
                Events.TuneRadioToEvent(radio, due);
                Assert.True(HrdClient.WaitFor(() => radio.GetFrequency() == "14074000" && radio.GetDropdown("Mode") == "FM", 10000));
                // The memory holds no filter, so the radio keeps the "6k" filter it already had.
                Assert.Equal("6k", radio.GetDropdown("Filter")); // not stored in the memory: kept
            }
            finally { radio.Close(); }
        }

        [Fact]
        public void DatabaseErrorsAreRaisedWithTheMessageAsSender()
        {
            string message = null;
            // The error message arrives as the sender, so the handler casts the sender to string.
            db.Error += (s, e) => message = (string)s;
            // A failed query returns -1, and the message raised names the missing table.
            Assert.Equal(-1, db.Query("DELETE FROM _no_such_table;"));
            Assert.Contains("_no_such_table", message);
            Assert.Equal("REAL", db.GetColumnType("_mems", "frequency"));
            // An unknown column gives an empty type name instead of an error.
            Assert.Equal("", db.GetColumnType("_mems", "no_such_column"));
        }
    }
}
