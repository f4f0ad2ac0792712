/*
 * Pairs an SQLiteLogHandler.EVENTID with a free-text description in one object, with both values
 * stored as passed.
 */
using System;

namespace Liberty
{
    public class InsertEventParameters
    {
        internal SQLiteLogHandler.EVENTID eventID;
        internal String eventDescription;

        public InsertEventParameters(SQLiteLogHandler.EVENTID _eventID, String _eventDescription)
        {
            eventID = _eventID;
            eventDescription = _eventDescription;
        }

    }
}
