namespace TelemetryWrapper.CoreData
{
    /// <summary>
    /// represent the source of Telemetry events, which may belongs to one of agent app, helper app 
    /// </summary>
    public enum AppEnum
    {
        /// <summary>
        /// Implicit values run 0 to 5; inserting or reordering members renumbers them.
        /// </summary>
        SOSAPP,
        AgentService,
        PostOnce,
        Utility,
        OSRI,
        HelperApp
    }
}
