/*
 * Passes Windows session-ending and suspend notifications to handlers registered on one static
 * event.
 */
using Microsoft.Win32;
using System;

namespace utilities
{
    public class SystemChangedEventArgs : EventArgs
    {
    }

    public static class OSUtilities
    {
        private static event Action<SystemChangedEventArgs> SystemChanged;

        /// <summary>
        /// The static constructor subscribes to SystemEvents once. Only the Suspend power mode is
        /// relayed; resume and other modes are ignored.
        /// </summary>
        static OSUtilities()
        {
            SystemEvents.SessionEnding += (sender, e) => SystemChanged?.Invoke(new SystemChangedEventArgs());
            SystemEvents.PowerModeChanged += (sender, e) =>
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    SystemChanged?.Invoke(new SystemChangedEventArgs());
                }
            };
        }

        /// <summary>
        /// Registering the same handler twice makes it run twice, and each unregister removes one
        /// copy.
        /// </summary>
        public static void RegisterSystemChangedEvent(Action<SystemChangedEventArgs> handler)
        {
            SystemChanged += handler;
        }

        public static void UnRegisterSystemChangedEvent(Action<SystemChangedEventArgs> handler)
        {
            SystemChanged -= handler;
        }
    }
}
