namespace TelemetryWrapper.CoreData
{
    /// <summary>
    ///  this enum determines what kind of information this event represents
    ///  Action means the action the user of the apps executed or will execute
    ///  Status indecates the status of hardware device managed by the apps
    /// </summary>
    public enum EventTypeEnum
    {
        /// <summary>
        /// Action is 0, the default of an unset EventTypeEnum field.
        /// </summary>
        Action,
        Status

    }
}
