using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TelemetryWrapper.CoreData;
using TelemetryWrapper.TelemetryBackend;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace TelemetryWrapper.Tests
{
    /// <summary>
    /// T02 expects Launch in the file name and User written as the field user, MultiTriad holding
    /// k1\v1\k2\v2 to come out as the fields k1=v1 and k2=v2, and Hidden, marked as no event data,
    /// to be left out.
    /// </summary>
    [TelemetryEvent(Name = "Launch")]
    public class LaunchEvent : BaseEvent
    {
        [TelemetryEvent(Name = "user")]
        public string User { get; set; }

        [TelemetryEvent]
        public string MultiTriad { get; set; }

        [TelemetryEvent(IsEventData = false)]
        public string Hidden { get; set; }
    }

    /// <summary>
    /// A status event: T03 expects a second PowerStatus with the same State to be dropped.
    /// </summary>
    [TelemetryEvent(IsStatusEvent = true)]
    public class PowerStatus : BaseEvent
    {
        [TelemetryEvent]
        public string State { get; set; }
    }

    /// <summary>
    /// Has no fields, and T03 expects AddEvent to refuse it.
    /// </summary>
    [TelemetryEvent(IsStatusEvent = true)]
    public class EmptyStatus : BaseEvent
    {
    }

    /// <summary>
    /// Carries no TelemetryEvent attribute, and T02 expects AddEvent to refuse it.
    /// </summary>
    public class EmptyEvent : BaseEvent
    {
    }

    /// <summary>
    /// a Platinum stand-in server in this process, keeping the lines it reports
    /// </summary>
    public class StandInServer
    {
        public readonly int Port;
        private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();

        public StandInServer(string apiKey)
        {
            // Port 0 lets the system pick a free port, and the probe is stopped at once so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A background thread does not keep the test process alive, and the server's report
            // lines go straight into the queue.
            new Thread(() => PlatinumServer.Program.Serve(Port, apiKey, _lines.Enqueue)) { IsBackground = true }.Start();
            // Blocks until the server has reported its listening line, up to 15 seconds, so no
            // test posts before it has started.
            Received("listening");
        }

        /// <summary>
        /// Lines from every earlier post stay in the queue, so the text must be unique to the case,
        /// as each test's user value is. With seconds 0 the condition is only checked at once,
        /// which the tests use to assert that something was not received.
        /// </summary>
        public bool Received(string text, int seconds = 15)
        {
            return TelemetryFixture.WaitFor(() => _lines.Any(l => l.Contains(text)), seconds);
        }
    }

    /// <summary>
    /// a proxy on this machine: WebProxy never proxies loopback addresses
    /// </summary>
    public class ProxyTo : IWebProxy
    {
        private readonly Uri _address;

        public ProxyTo(int port)
        {
            _address = new Uri("http://127.0.0.1:" + port + "/");
        }

        public ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination)
        {
            return _address;
        }

        public bool IsBypassed(Uri host)
        {
            return false;
        }
    }

    /// <summary>
    /// the service Inits once a process: the fixture leaves stored events, starts the servers and Inits
    /// </summary>
    public class TelemetryFixture : IDisposable
    {
        public const string ApiKey = "test-key";
        /// <summary>
        /// A new folder for each fixture, so files from an earlier run cannot mix in; Dispose
        /// deletes it along with its subfolders.
        /// </summary>
        public readonly string EventFolder = Path.Combine(Path.GetTempPath(), "TelemetryTests" + Guid.NewGuid().ToString("N"));
        public const string LastStatusFileName = "LastStatus.dat";
        public string LastStatusFile => Path.Combine(EventFolder, LastStatusFileName);
        public readonly StandInServer Service = new StandInServer(ApiKey);
        public readonly StandInServer Proxy = new StandInServer(ApiKey);
        /// <summary>
        /// Holds a different key, so posts carrying ApiKey get 401 and are reported as refused.
        /// </summary>
        public readonly StandInServer Refusing = new StandInServer("other-key");
        public readonly bool AddedBeforeInit, InitWithEmptyKey, InitWithNone, Initialized;

        public TelemetryFixture()
        {
            // Stored before Init so they are in the folder when the service starts; T08 expects
            // them to be posted and deleted.
            StoreEvents(EventFolder, "stored1", "stored2");
            TelemetryService telemetry = TelemetryService.Instance;
            // Called before any Init, and T02 expects it to return false.
            AddedBeforeInit = telemetry.AddEvent(new LaunchEvent { User = "early" });
            // Each Init result is kept for T01: an empty api key and AgentEnum.NONE are both
            // expected to fail before the full config succeeds.
            InitWithEmptyKey = telemetry.Init(AgentEnum.PLATINUM, Config(Service.Port, EventFolder, TelemetryConstants.CONFIG_API_KEY_NAME, ""));
            InitWithNone = telemetry.Init(AgentEnum.NONE, Config(Service.Port, EventFolder));
            Initialized = telemetry.Init(AgentEnum.PLATINUM, Config(Service.Port, EventFolder));
        }

        /// <summary>
        /// leaves events in the folder as a former run would; each event's field "origin" holds its id
        /// </summary>
        public static void StoreEvents(string folder, params string[] ids)
        {
            Directory.CreateDirectory(folder);
            foreach (string id in ids)
            {
                // The file name is the id, then the event name, then .xml, the same pattern the
                // tests use for added events. For the id stored1 this writes stored1Stored.xml
                // with the field origin=stored1.
                File.WriteAllText(Path.Combine(folder, id + "Stored.xml"), "<Event><EventID>" + id + "</EventID><EventName>Stored</EventName>"
                    + "<Fields><Field><Name>origin</Name><Value>" + id + "</Value></Field></Fields></Event>");
            }
        }

        /// <summary>
        /// a full config without the event count limits, so their defaults hold
        /// </summary>
        public static Dictionary<string, string> Config(int port, string eventFolder, string key = null, string value = null)
        {
            // The last-status file lies in the event folder at LastStatusFile, where T03 reads it
            // back, and PostOnce is the app T01 expects as CurrentApp.
            var config = new Dictionary<string, string>
            {
                { TelemetryConstants.CONFIG_API_KEY_NAME, ApiKey },
                { TelemetryConstants.CONFIG_SECRET_KEY_NAME, "secret" },
                { TelemetryConstants.CONFIG_WEB_SVC_END_POINT, "http://127.0.0.1:" + port + "/" },
                { TelemetryConstants.CONFIG_OUT_FOLDER_PATH, eventFolder },
                { TelemetryConstants.CONFIG_LAST_POSTED_FILE_NAME, Path.Combine(eventFolder, LastStatusFileName) },
                { TelemetryConstants.APP_ENUM_NAME, "PostOnce" }
            };
            // Replaces or adds one entry, as the fixture does with an empty api key and T11 does
            // with a post limit of 1.
            if (key != null)
            {
                config[key] = value;
            }
            return config;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 50 ms until the condition holds or the deadline passes, then checks once
            // more, so a condition that turns true right at the deadline still counts.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        public void Dispose()
        {
            Directory.Delete(EventFolder, true);
        }
    }

    /// <summary>
    /// runs the tests of a class in the order of their names
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // T01 to T11 carry two-digit numbers, so name order is number order.
            return testCases.OrderBy(t => t.TestMethod.Method.Name);
        }
    }
}
