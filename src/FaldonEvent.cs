/*
 * Base event class: it records the native event type and builds readable text from
 * DetailedDescription, and its typed accessors downcast to the matching subclass.
 */
using FaldonClientAPI.Events;

namespace FaldonClientAPI
{
    public class FaldonEvent
    {
        internal unsafe FaldonEvent(NativeMethods.fc_event* fe)
        {
            EventType = NativeMethods.fc_event_type(fe);
        }

        public override string ToString()
        {
            string desc = DetailedDescription;
            // An empty description drops the colon, e.g. "Disconnect event"; the unused argument
            // is ignored.
            return string.Format((desc != "") ? "{0} event: {1}" : "{0} event",
                EventType, desc);
        }

        internal virtual string DetailedDescription { get { return ""; } }

        public FaldonEventType EventType { get; private set; }
        /// <summary>
        /// Each accessor returns null when the event is not that subclass.
        /// </summary>
        public FaldonConnectEvent Connect { get { return this as FaldonConnectEvent; } }
        public FaldonChatEvent Chat { get { return this as FaldonChatEvent; } }
        public FaldonPlayerEvent Player { get { return this as FaldonPlayerEvent; } }
    }
}
