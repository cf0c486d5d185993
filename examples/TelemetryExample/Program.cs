/*
 * Console example that builds the service's settings from the command line and passes them to the
 * TelemetryService singleton. It queues a launch event and the same battery status twice, then
 * sends a second launch event directly, printing each call's result. It then blocks until
 * GetSendTime reports at least one, calls Stop and WaitToStop in that order, and counts the .xml
 * files left in the event folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TelemetryWrapper;
using TelemetryWrapper.CoreData;
using TelemetryWrapper.TelemetryBackend;

namespace TelemetryExample
{
    /// <summary>
    /// GetFieldCollection reports UserName under "User" and Version under its own name, provided
    /// their attributes have IsEventData set.
    /// </summary>
    [TelemetryEvent(Name = "AppLaunch")]
    public class AppLaunchEvent : BaseEvent
    {
        [TelemetryEvent(Name = "User")]
        public string UserName { get; set; }

        [TelemetryEvent]
        public string Version { get; set; }
    }

    /// <summary>
    /// IsStatusEvent makes the BaseEvent constructor set EventType to Status rather than Action.
    /// </summary>
    [TelemetryEvent(Name = "Battery", IsStatusEvent = true)]
    public class BatteryStatusEvent : BaseEvent
    {
        [TelemetryEvent]
        public string Level { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The service URL and API key are required; the event folder falls back to a
            // TelemetryExample folder under the temp path.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: TelemetryExample.exe SERVICE_URL APIKEY [EVENT_FOLDER]");
                return;
            }
            string eventFolder = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "TelemetryExample");
            var config = new Dictionary<string, string>
            {
                { TelemetryConstants.CONFIG_API_KEY_NAME, args[1] },
                { TelemetryConstants.CONFIG_SECRET_KEY_NAME, "example-secret" },
                { TelemetryConstants.CONFIG_WEB_SVC_END_POINT, args[0] },
                { TelemetryConstants.CONFIG_OUT_FOLDER_PATH, eventFolder },
                { TelemetryConstants.CONFIG_LAST_POSTED_FILE_NAME, Path.Combine(eventFolder, "LastStatus.dat") },
                { TelemetryConstants.APP_ENUM_NAME, AppEnum.PostOnce.ToString() },
                { TelemetryConstants.CONFIG_MAX_EVENT_COUNT_NAME, "100" },
                { TelemetryConstants.CONFIG_MAX_POST_EVENT_COUNT_NAME, "100" }
            };
            TelemetryService telemetry = TelemetryService.Instance;

            Console.WriteLine("Init: " + telemetry.Init(AgentEnum.PLATINUM, config) + ", event folder " + eventFolder);
            Console.WriteLine("AddEvent: " + telemetry.AddEvent(new AppLaunchEvent { UserName = "alice", Version = "1.0" }));
            Console.WriteLine("AddEvent status: " + telemetry.AddEvent(new BatteryStatusEvent { Level = "80" }));
            // The event name and Level match the previous line, so its field list equals the one
            // just added.
            Console.WriteLine("AddEvent same status: " + telemetry.AddEvent(new BatteryStatusEvent { Level = "80" }));
            Console.WriteLine("DirectSendEvent: " + telemetry.DirectSendEvent(new AppLaunchEvent { UserName = "bob", Version = "1.0" }));

            // Polls every 100 ms with no timeout, so the program can wait indefinitely.
            while (telemetry.GetSendTime() < 1)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("Posting rounds: " + telemetry.GetSendTime());
            telemetry.Stop();
            telemetry.WaitToStop();
            // Directory.GetFiles throws if the event folder does not exist at this point.
            Console.WriteLine("Stopped; events left in the folder: " + Directory.GetFiles(eventFolder, "*.xml").Length);
        }
    }
}
