namespace TelemetryWrapper.TelemetryBackend
{
	/// <summary>
	/// support agent of different type
	/// </summary>
	public enum AgentEnum
	{ 
		DAWS,
        PLATINUM,
        /// <summary>
        /// Init with NONE returns false, as the tests assert.
        /// </summary>
        NONE
	}
}
