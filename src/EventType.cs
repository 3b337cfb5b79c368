/*
 * Lists the recurrence kinds of an event, with None set to minus one.
 */
using System;

namespace IXVALIN {
    public enum EventType {
        None = -1,
        Single = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3
    }
}
