namespace TelemetryWrapper.CoreData
{
    /// <summary>
    /// all the events which are marked with TelemetryEventAttribute will be sent to Telemetry server by TelemetryWrapper automatically
    /// </summary>
    public class TelemetryEventAttribute : System.Attribute
    {
        /// <summary>
        /// set as true if this is a status event instead of event
        /// </summary>
        public bool IsStatusEvent = false;

        /// <summary>
        /// the name of Telemetry Event
        /// </summary>
        public string Name = string.Empty;

        /// <summary>
        /// whether this event will be sent to Telemetry server
        /// </summary>
        public bool IsEventData = true;
    }
}
