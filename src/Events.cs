using System;
using System.Threading;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
namespace IXVALIN
{
	public class Events
	{
		// vars
		private Database db;
		public event EventHandler Error;

		// error
		private void OnError(string msg)
		{
			// The message string is passed as the sender, so handlers read the text from sender,
			// not from the EventArgs.
			if (Error != null)
				Error(msg, EventArgs.Empty);
		}

		/// <summary>
		/// Current memories
		/// </summary>
		public DataTable _Memories
		{
			get
			{
				return Memories.GetMemories(db);
			}
		}

		/// <summary>
		/// Database
		/// </summary>
		public Database DB
		{
			get
			{
				return db;
			}
		}

		/// <summary>
		/// Initialize a the log
		/// </summary>
		/// <param name="StartEventNotifier">Start a radio event notifier?</param>
		public Events(bool StartEventNotifier)
		{
			// load the database
			db = new Database();
			db.Error += new EventHandler(db_Error);
			// The notifier starts only when the database opened, because it queries the events
			// table at once.
			if (!db.Load("Database.db"))
				throw new InvalidOperationException("Unable to open database.");
			else if (StartEventNotifier)
				StartEventThread();
		}

		/// <summary>
		/// Initialize a the log
		/// </summary>
		/// <param name="_db">Database to use for events</param>
		/// <param name="StartEventNotifier">Start a radio event notifier?</param>
		public Events(Database _db, bool StartEventNotifier)
		{
			db = _db;
			if (StartEventNotifier)
				StartEventThread();
		}

		public event EventHandler EventChanged;
		private void OnEventChanged(Event _event)
		{
			// The sender passed to subscribers is the Event itself, not this Events object.
			if (EventChanged != null)
				EventChanged(_event, EventArgs.Empty);
		}

		/// <summary>
		/// Start the event notifier
		/// </summary>
		protected void StartEventThread()
		{
			bool isRunning = true;
			DateTime _today = DateTime.Now;

			// notify the user of changes in the log
			bool OKToFireEvent = true;
			DateTime LastFired = DateTime.Now;

			// happeners
			Event[] events = GetEventsArrayByDay(DateTime.Now);

			// start the notifier
			Thread notify = new Thread(() =>
			{
				while (isRunning)
				{
					// update events every minute
					if (_today.Minute != DateTime.Now.Minute)
					{
						_today = DateTime.Now;
						events = GetEventsArrayByDay(DateTime.Now);
					}

					// loop through and check
					foreach (Event e in events)
					{
						// verify
						if (e != null)
						{
							// is it to happenen now?
							if (e.Hour == DateTime.Now.Hour && e.Minute == DateTime.Now.Minute && DateTime.Now.Second < 5)
							{
								// tell anyone paying attention
								if (OKToFireEvent)
								{
									LastFired = DateTime.Now;
									OKToFireEvent = false;
									OnEventChanged(e);
								}
							}
						}
					}

					// wait for 10 seconds
					if (!OKToFireEvent)
					{
						// The pause must outlast the five second window; with ten seconds the same
						// minute cannot fire twice.
						if (TimeSpan.FromSeconds(10) < DateTime.Now - LastFired)
						{
							OKToFireEvent = true;
						}
					}

					// check every 1 second
					Thread.Sleep(TimeSpan.FromSeconds(1));
				}
			});

			// start it as a background thread and keep going
			notify.IsBackground = true;
			notify.Start();
		}

		/// <summary>
		/// Errors pasted from DB
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void db_Error(object sender, EventArgs e)
		{
			// The database raises Error with its message as the sender, so ToString gives that
			// text.
			OnError("Database()->" + sender.ToString());
		}

		/// <summary>
		/// Get events by day
		/// </summary>
		/// <param name="day"></param>
		/// <returns></returns>
		public Event[] GetEventsArrayByDay(DateTime day)
		{
			// load up the records
			string[] cols = new string[] { "id", "mem_id", "_date", "_hour", "_minute", "_lasts", "name", "info", "_type", "_day_of_week", "_day" };
			SortedDictionary<int, string[]> rows = 
				db.Select
				(
					CommaSeparatedValues.FromStringArray(cols), 
					"_events", 
					"_date='" + day.ToString("MM/dd/yyyy") + "' OR _type='1' OR (_type='2' AND _day_of_week='" + day.DayOfWeek.ToString() + "') OR (_type='3' AND _day='" + day.Day.ToString() + "')", 
					"_hour ASC, _minute ASC",
					null,
					null
				);

			Event[] received = new Event[rows.Count];
			foreach (KeyValuePair<int, string[]> _row in rows)
			{
				// from internal to external
				int n = 0;
				Event _lg = new Event();
				// Values arrive in the order of cols, so the case numbers below must follow that
				// array.
				foreach(string _val in _row.Value)
				{
					// An empty column leaves the property at its default instead of being
					// converted.
					if (_val.Length > 0)
					{
						// append the value based on column
						switch (n)
						{
							case 0://id 
								_lg.ID = Convert.ToInt32(_val);
								break;
							case 1://mem_id 
								_lg.MemID = Convert.ToInt32(_val);
								break;
							case 2://_date 
								_lg.Date = DateTime.Parse(_val, CultureInfo.InvariantCulture).ToString("MM/dd/yyyy");
								break;
							case 3://_hour 
								_lg.Hour = Convert.ToInt32(_val);
								break;
							case 4://_minute
								_lg.Minute = Convert.ToInt32(_val);
								break;
							case 5://_lasts
								_lg.Lasts = Convert.ToInt32(_val);
								break;
							case 6://name                         
								_lg.Name = _val;
								break;
							case 7://info
								_lg.Info = _val;
								break;
							case 8://_type    
								_lg.Type = (EventType)Convert.ToInt32(_val);
								break;
							case 9://_day_of_week
								_lg.DayOfWeek = _val;
								break;
							case 10://_day
								_lg.DayOfMonth = Convert.ToInt32(_val);
								break;
						}
					}

					// increment
					n++;
				}

				// append the memories
				_lg.Memory = Memory.FromDB(db, _lg.MemID);

				// This indexes by the row key, so it relies on Select numbering rows from 0 up to
				// Count - 1.
				received[_row.Key] = _lg;
			}

			return received;
		}

		/// <summary>
		/// Get a datatable of events by day
		/// </summary>
		/// <param name="day"></param>
		/// <returns></returns>
		public DataTable GetEventsTable(DateTime day)
		{
			// This filter must stay the same as the one in GetEventsArrayByDay so the table and
			// the notifier agree on which events fall on a day.
			string where = "_date='" + day.ToString("MM/dd/yyyy") + "' OR _type='1' OR (_type='2' AND _day_of_week='" + day.DayOfWeek.ToString() + "') OR (_type='3' AND _day='" + day.Day.ToString() + "')";
			string[] cols = new string[] { "id", "mem_id", "name", "info", "_date", "_day_of_week", "_day", "_hour", "_minute", "_lasts", "_type" };
			SortedDictionary<int, string[]> res = db.Select(CommaSeparatedValues.FromStringArray(cols), "_events", where, "_hour ASC, _minute ASC", null, null);
			// The DataTable columns take their types from the _events schema, in the order of
			// cols.
			return ParseResults(res, CreateTable(db, cols));
		}

		/// <summary>
		/// Get today's events
		/// </summary>
		/// <returns></returns>
		public DataTable GetTodaysEvents()
		{
			return GetEventsTable(DateTime.Now);
		}

		/// <summary>
		/// Get events array
		/// </summary>
		/// <returns></returns>
		public Event[] GetEventsArray()
		{
			// count records
			int count = db.Count("_events", "id!='-1'");

			// get results
			Event[] received = new Event[count];
			// With "*" the case numbers below follow the physical column order of _events, so they
			// must change if that table's columns are reordered.
			SortedDictionary<int, string[]> rows = db.Select("*", "_events", "id!='-1'", "_date ASC,_hour ASC,_minute ASC", count.ToString(), null);

			// walk through
			foreach (KeyValuePair<int, string[]> _row in rows)
			{
				// from internal to external
				int n = 0;
				Event _lg = new Event();
				foreach (string _val in _row.Value)
				{
					// append the value based on column
					switch (n)
					{
						case 0://id 
							_lg.ID = Convert.ToInt32(_val);
							break;
						case 1://mem_id 
							_lg.MemID = Convert.ToInt32(_val);
							break;
						case 2://_date 
							if (_val.Length > 0) _lg.Date = DateTime.Parse(_val, CultureInfo.InvariantCulture).ToString("MM/dd/yyyy");
							break;
						case 3://_hour 
							_lg.Hour = Convert.ToInt32(_val);
							break;
						case 4://_minute
							_lg.Minute = Convert.ToInt32(_val);
							break;
						case 5://_lasts
							_lg.Lasts = Convert.ToInt32(_val);
							break;
						case 6://name                         
							_lg.Name = _val;
							break;
						case 7://info
							_lg.Info = _val;
							break;
						case 8://_type    
							_lg.Type = (EventType)Convert.ToInt32(_val);
							break;
						case 9://_day_of_week
							_lg.DayOfWeek = _val;
							break;
						case 10://_day
							_lg.DayOfMonth = Convert.ToInt32(_val);
							break;
					}

					// increment
					n++;
				}

				// append the memories
				_lg.Memory = Memory.FromDB(db, _lg.MemID);

				received[_row.Key] = _lg;
			}

			return received;
		}

		/// <summary>
		/// Get an event
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public Event GetEvent(int id)
		{
			// new item
			Event _lg = new Event();

			// select the one
			SortedDictionary<int, string[]> rows = db.Select("*", "_events", "id='" + id.ToString() + "'", null, null, null);
			// When no row has this id, the loop does not run and an empty Event comes back with
			// Memory not loaded.
			foreach(KeyValuePair<int, string[]> row in rows)
			{
				int n = 0;
				foreach (string _val in row.Value)
				{
					// append the value based on column
					switch (n)
					{
						case 0://id 
							_lg.ID = Convert.ToInt32(_val);
							break;
						case 1://mem_id 
							_lg.MemID = Convert.ToInt32(_val);
							break;
						case 2://_date 
							if (_val.Length > 0) _lg.Date = DateTime.Parse(_val, CultureInfo.InvariantCulture).ToString("MM/dd/yyyy");
							break;
						case 3://_hour 
							_lg.Hour = Convert.ToInt32(_val);
							break;
						case 4://_minute
							_lg.Minute = Convert.ToInt32(_val);
							break;
						case 5://_lasts
							_lg.Lasts = Convert.ToInt32(_val);
							break;
						case 6://name                         
							_lg.Name = _val;
							break;
						case 7://info
							_lg.Info = _val;
							break;
						case 8://_type    
							_lg.Type = (EventType)Convert.ToInt32(_val);
							break;
						case 9://_day_of_week
							_lg.DayOfWeek = _val;
							break;
						case 10://_day
							_lg.DayOfMonth = Convert.ToInt32(_val);
							break;
					}

					// increment
					n++;
				}

				// append the memories
				_lg.Memory = Memory.FromDB(db, _lg.MemID);
			}

			return _lg;
		}

		/// <summary>
		/// Get an event
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public static Event GetEvent(Database db, int id)
		{
			// new item
			Event _lg = new Event();

			// select the one
			SortedDictionary<int, string[]> rows = db.Select("*", "_events", "id='" + id.ToString() + "'", null, null, null);
			foreach (KeyValuePair<int, string[]> row in rows)
			{
				int n = 0;
				foreach (string _val in row.Value)
				{
					// append the value based on column
					switch (n)
					{
						case 0://id 
							_lg.ID = Convert.ToInt32(_val);
							break;
						case 1://mem_id 
							_lg.MemID = Convert.ToInt32(_val);
							break;
						case 2://_date 
							if (_val.Length > 0) _lg.Date = DateTime.Parse(_val, CultureInfo.InvariantCulture).ToString("MM/dd/yyyy");
							break;
						case 3://_hour 
							_lg.Hour = Convert.ToInt32(_val);
							break;
						case 4://_minute
							_lg.Minute = Convert.ToInt32(_val);
							break;
						case 5://_lasts
							_lg.Lasts = Convert.ToInt32(_val);
							break;
						case 6://name                         
							_lg.Name = _val;
							break;
						case 7://info
							_lg.Info = _val;
							break;
						case 8://_type    
							_lg.Type = (EventType)Convert.ToInt32(_val);
							break;
						case 9://_day_of_week
							_lg.DayOfWeek = _val;
							break;
						case 10://_day
							_lg.DayOfMonth = Convert.ToInt32(_val);
							break;
					}

					// increment
					n++;
				}

				// append the memories
				_lg.Memory = Memory.FromDB(db, _lg.MemID);
			}

			return _lg;
		}

		/// <summary>
		/// Update an event
		/// </summary>
		/// <param name="db"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static bool UpdateEvent(Database db, Event data)
		{
			if (Database.IsOpen(db))
			{
				// Events without a memory id above zero are refused and false is returned, because
				// tuning needs a stored memory.
				if (data.MemID > 0)
				{
					// update the item
					string[] cols = new string[]
					{
						"name",
						"info",
						"mem_id",
						"_date",
						"_hour",
						"_minute",
						"_lasts",
						"_type",
						"_day_of_week",
						"_day"
					};

					string[] vals = new string[]
					{
						data.Name,
						data.Info,
						data.MemID.ToString(),
						data.Date,
						data.Hour.ToString(),
						data.Minute.ToString(),
						data.Lasts.ToString(),
						((int)data.Type).ToString(),
						data.DayOfWeek,
						data.DayOfMonth.ToString()
					};

					// The row is matched by ID, so an ID with no row inserts a new event instead
					// of updating one.
					db.UpdateOrInsert("_events", cols, vals, "id='" + data.ID.ToString() + "'");
					return true;
				}
			}

			// if here
			return false;
		}

		/// <summary>
		/// Update an event
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool UpdateEvent(Event data)
		{
			return UpdateEvent(db, data);
		}

		/// <summary>
		/// Delete an event
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public bool DeleteEvent(int id)
		{
			// True only when at least one row was removed; an unknown id gives false.
			if (db.Delete("_events", "id='" + id.ToString() + "'") > 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Delete the event
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool DeleteEvent(Event data)
		{
			if (db.Delete("_events", "id='" + data.ID.ToString() + "'") > 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Clear the events
		/// </summary>
		/// <returns></returns>
		public bool Clear()
		{
			return Clear(db);
		}

		/// <summary>
		/// Clear the events
		/// </summary>
		/// <param name="db"></param>
		/// <returns></returns>
		public static bool Clear(Database db)
		{
			// The condition matches every row whose id is not -1. Clearing an already empty table
			// returns false.
			if (db.Delete("_events", "id!='-1'") > 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Build the table
		/// </summary>
		/// <returns></returns>
		private static DataTable CreateTable(Database db, string[] cols)
		{
			// return value
			DataTable dt = new DataTable();

			// loop through the columns
			foreach (string _col in cols)
			{
				// create the column
				DataColumn dc = new DataColumn(_col, Database.StrToType(db.GetColumnType("_events", _col)));

				// append the column to the table
				dt.Columns.Add(dc);
			}

			return dt;
		}

		/// <summary>
		/// Parse the results as a datatable
		/// </summary>
		/// <param name="res"></param>
		/// <param name="ret"></param>
		/// <returns></returns>
		private static DataTable ParseResults(SortedDictionary<int, string[]> res, DataTable ret)
		{
			// Values are placed by position, so the table must have been built from the same
			// column list as the select.
			int n = 0;
			foreach (KeyValuePair<int, string[]> _row in res)
			{
				// reset
				n = 0;
				DataRow dr = ret.NewRow();

				// loop through the results and insert
				foreach (string _val in _row.Value)
				{
					// verify
					if (dr.Table.Columns.Count > n)
					{
						// update the value
						if (dr.Table.Columns[n].DataType == typeof(int))
						{
							int _int = 0;
							// A value that is not a valid integer leaves the cell null rather than
							// failing the row.
							if (int.TryParse(_val, out _int))
								dr[n] = _int.ToString();
						}

						// update the value
						if (dr.Table.Columns[n].DataType == typeof(string))
							dr[n] = _val;
					}

					// increment
					n++;
				}

				// add it
				ret.Rows.Add(dr);
			}

			return ret;
		}

		/// <summary>
		/// Dial the radio to the event
		/// </summary>
		/// <param name="_event"></param>
		public static void TuneRadioToEvent(Radio _radio, Event _event)
		{
			// verify
			if (_radio != null)
			{
				// Nothing is sent to a disconnected radio, and no error is raised.
				if (_radio.IsConnected)
				{
					// tune the radio from memory
					if(_event.Memory.Frequency > -1)
						_radio.SetFrequency(_event.Memory.Frequency.ToString());
					// Empty text and the literal "NULL" both mean the setting was never stored, so
					// the radio's current value is kept.
					if(_event.Memory.Mode.Length > 0)
						if(_event.Memory.Mode != "NULL")
							_radio.SetDropdown("Mode", _event.Memory.Mode);
					if(_event.Memory.Filter.Length > 0)
						if(_event.Memory.Filter != "NULL")
							_radio.SetDropdown("Filter", _event.Memory.Filter);
					if (_event.Memory.CTCSS.Length > 0)
						if(_event.Memory.CTCSS != "NULL")
							_radio.SetDropdown("CTCSS", _event.Memory.CTCSS);
					if (_event.Memory.DCS.Length > 0)
						if(_event.Memory.DCS != "NULL")
							_radio.SetDropdown("DCS", _event.Memory.DCS);
					if (_event.Memory.Repeater.Length > 0)
						if(_event.Memory.Repeater != "NULL")
							_radio.SetDropdown("Repeater", _event.Memory.Repeater);
					if(_event.Memory.RepeaterOffset > -1)
						_radio.SetSlider("RPT-Offset", _event.Memory.RepeaterOffset.ToString());
				}
			}
		}

	}
}
