/*
 * Lazily created singleton that picks the telemetry backend for an agent: every value other than
 * AgentEnum.NONE gives a new PlatinumTelemetryBackend, and NONE gives null. Instance uses
 * double-checked locking so concurrent first calls share one factory.
 */
using TelemetryWrapper.TelemetryBackend;

namespace TelemetryWrapper
{
    internal class TelemetryBackendFactory
    {
        private static TelemetryBackendFactory _instance = null;
        private static object _mutex = new object();

        internal static TelemetryBackendFactory Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_mutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new TelemetryBackendFactory();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Each call returns a new backend object; TelemetryService keeps the one it gets during
        /// Init.
        /// </summary>
        internal ITelemetryBackend CreateDataEngine(AgentEnum agentEnum)
        {
            ITelemetryBackend res = null;
            if (agentEnum != AgentEnum.NONE)
            {
                res = new PlatinumTelemetryBackend();
            }
            return res;
        }
    }
}
