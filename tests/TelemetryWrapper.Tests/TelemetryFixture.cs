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

    [TelemetryEvent(IsStatusEvent = true)]
    public class PowerStatus : BaseEvent
    {
        [TelemetryEvent]
        public string State { get; set; }
    }

    [TelemetryEvent(IsStatusEvent = true)]
    public class EmptyStatus : BaseEvent
    {
    }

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
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new Thread(() => PlatinumServer.Program.Serve(Port, apiKey, _lines.Enqueue)) { IsBackground = true }.Start();
            Received("listening");
        }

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
        public readonly string EventFolder = Path.Combine(Path.GetTempPath(), "TelemetryTests" + Guid.NewGuid().ToString("N"));
        public string LastStatusFile => Path.Combine(EventFolder, "LastStatus.dat");
        public readonly StandInServer Service = new StandInServer(ApiKey);
        public readonly StandInServer Proxy = new StandInServer(ApiKey);
        public readonly StandInServer Refusing = new StandInServer("other-key");
        public readonly bool AddedBeforeInit, InitWithEmptyKey, InitWithNone, Initialized;

        public TelemetryFixture()
        {
            Directory.CreateDirectory(EventFolder);
            foreach (string id in new[] { "stored1", "stored2" })
            {
                File.WriteAllText(Path.Combine(EventFolder, id + "Stored.xml"), "<Event><EventID>" + id + "</EventID><EventName>Stored</EventName>"
                    + "<Fields><Field><Name>origin</Name><Value>" + id + "</Value></Field></Fields></Event>");
            }
            TelemetryService telemetry = TelemetryService.Instance;
            AddedBeforeInit = telemetry.AddEvent(new LaunchEvent { User = "early" });
            InitWithEmptyKey = telemetry.Init(AgentEnum.PLATINUM, Config(TelemetryConstants.CONFIG_API_KEY_NAME, ""));
            InitWithNone = telemetry.Init(AgentEnum.NONE, Config());
            Initialized = telemetry.Init(AgentEnum.PLATINUM, Config());
        }

        private Dictionary<string, string> Config(string key = null, string value = null)
        {
            var config = new Dictionary<string, string>
            {
                { TelemetryConstants.CONFIG_API_KEY_NAME, ApiKey },
                { TelemetryConstants.CONFIG_SECRET_KEY_NAME, "secret" },
                { TelemetryConstants.CONFIG_WEB_SVC_END_POINT, "http://127.0.0.1:" + Service.Port + "/" },
                { TelemetryConstants.CONFIG_OUT_FOLDER_PATH, EventFolder },
                { TelemetryConstants.CONFIG_LAST_POSTED_FILE_NAME, LastStatusFile },
                { TelemetryConstants.APP_ENUM_NAME, "PostOnce" },
                { TelemetryConstants.CONFIG_MAX_EVENT_COUNT_NAME, "100" },
                { TelemetryConstants.CONFIG_MAX_POST_EVENT_COUNT_NAME, "50" }
            };
            if (key != null)
            {
                config[key] = value;
            }
            return config;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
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
            return testCases.OrderBy(t => t.TestMethod.Method.Name);
        }
    }
}
