/*
 * Holds a parser event as a type plus an optional argument, both fixed at construction and read
 * through properties. The four shared static events have a null argument, so listeners can reuse
 * one instance instead of allocating a new event each time.
 */
using System;

namespace Liberty
{
    public class ParserEvent
    {
        public readonly static ParserEvent Paused = new ParserEvent(ParserEventType.Paused, null);
        public readonly static ParserEvent Resumed = new ParserEvent(ParserEventType.Resumed, null);
        public readonly static ParserEvent Cancelled = new ParserEvent(ParserEventType.Cancelled, null);
        public readonly static ParserEvent Endjob = new ParserEvent(ParserEventType.Endjob, null);

        private ParserEventType type;
        private Object arg;

        public ParserEventType Type
        {
            get
            {
                return this.type;
            }
        }

        public Object Arg
        {
            get
            {
                return this.arg;
            }
        }

        /// <summary>
        /// Arg may be null, as it is for all four shared events above.
        /// </summary>
        public ParserEvent(ParserEventType type, Object arg)
        {
            this.type = type;
            this.arg = arg;
        }
    }
}
