using System;
using System.Globalization;

namespace IXVALIN {
    public class Event {
        /// <summary>
        /// -1 means the event is not stored yet.
        /// </summary>
        public int ID = -1;                   // the Event id in the DB.
        public EventType Type = EventType.None;
        public string Name = "";             // The name of the event. Mandatory.
        public string Info = "";             // Info associated with the event. Optional.
        private int _dayofmonth = 0;          // If the event is to occur on the same day of the month (e.g. the 4th).
        private string _dayofweek = "";       // If the event is to occur on the same day of the week.
        public string Date = "";             // Date in mm/dd/yyyy format.
        public int Hour = -1;                 // Hour event will start (24 hour clock).
        public int Minute = -1;               // Minute event will start.
        public int Lasts = 0;                 // Minutes the event will last. Use 1440 for full day.
        public int Skip = 0;                  // Number of days/weeks/months to skip between events.
        public int DoSkip = 0;                // Used by the driver to implement the skip logic.
        public int MemID = -1;                // The ID of a memory associatd with the event.
        public Memory Memory = null;          // If it is a Memory event, a Memory instance provided by SwitchTo.

        /// <summary>
        /// When Date is empty the event falls on today's date. If Hour or Minute is unset, or
        /// parsing fails, the current time is returned.
        /// </summary>
        public DateTime DateTime {
            get {
                try {
                    if( Date.Length > 0 && Hour > -1 && Minute > -1 ) {
                        // Parsing uses the invariant culture, so the mm/dd/yyyy Date is read the same
                        // way on every setting. For example, 03/04/2024 is always 4 March.
                        return DateTime.Parse(Date + " " + Hour.ToString() + ":" + Minute.ToString() + ":00", CultureInfo.InvariantCulture );
                    }
                    else if( Hour > -1 && Minute > -1 ) {
                        return DateTime.Parse(DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " " + Hour.ToString() + ":" + Minute.ToString() + ":00", CultureInfo.InvariantCulture );
                    }
                    return DateTime.Now;
                } catch(Exception) {
                    return DateTime.Now;
                }
            }
            // Setting the value stores only the hour, minute and date. Seconds are dropped.
            set {
                Hour = value.Hour;
                Minute = value.Minute;
                Date = value.ToString("MM/dd/yyyy");
            }
        }
        public int DayOfMonth {
            get {
                // Zero or less means no day was set explicitly, so the day of the computed
                // DateTime is used.
                if( _dayofmonth > 0 ) return _dayofmonth;
                return DateTime.Day;
            }
            set {
                _dayofmonth = value;
            }
        }

        public string DayOfWeek {
            get {
                // An empty value falls back to the weekday name of DateTime, for example "Monday".
                if( _dayofweek.Length == 0 ) return DateTime.DayOfWeek.ToString();
                return _dayofweek;
            }
            set {
                _dayofweek = value;
            }
        }

        // Write this instance's fields to the DB instance.
        public bool ToDB( Database db ) {
            return Events.UpdateEvent( db, this );
        }

        // Create a new instance of this class from a db instance.
        public static Event FromDB( Database db, int id ) {
            return Events.GetEvent( db, id );
        }
    }
}
