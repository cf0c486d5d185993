using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using TelemetryWrapper.CoreData;
using TelemetryWrapper.TelemetryBackend;
using Xunit;

namespace TelemetryWrapper.Tests
{
    /// <summary>
    /// the service's uses in the order a caller meets them; the first posting round runs while they add events, Stop ends the shared service and the post limit gets a service of its own
    /// </summary>
    [TestCaseOrderer("TelemetryWrapper.Tests.ByNameOrderer", "TelemetryWrapper.Tests")]
    public class TelemetryServiceTests : IClassFixture<TelemetryFixture>
    {
        private readonly TelemetryFixture _fixture;
        /// <summary>
        /// A new test class object is made for each test, but Instance is the same service each
        /// time.
        /// </summary>
        private readonly TelemetryService _telemetry = TelemetryService.Instance;

        public TelemetryServiceTests(TelemetryFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Lies inside the event folder, so the fixture's Dispose removes it too.
        /// </summary>
        private string MovedFolder => Path.Combine(_fixture.EventFolder, "moved");

        [Fact]
        public void T01_InitRefusesIncompleteConfigAndAcceptsFullOne()
        {
            Assert.False(_fixture.InitWithEmptyKey);
            Assert.False(_fixture.InitWithNone);
            Assert.True(_fixture.Initialized);
            Assert.Equal(AppEnum.PostOnce, _telemetry.CurrentApp);
        }

        [Fact]
        public void T02_AddEventWritesItsFieldsAsXml()
        {
            var launch = new LaunchEvent { User = "alice", MultiTriad = @"k1\v1\k2\v2", Hidden = "x" };
            launch.EventValue = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("source", "test") };

            Assert.True(_telemetry.AddEvent(launch));
            // The test expects the EventValue pairs first, then the attributed properties: User as
            // user, MultiTriad split at each backslash into key and value pairs, and Hidden left
            // out.
            var fields = XDocument.Load(Path.Combine(_fixture.EventFolder, launch.EventId + "Launch.xml")).Descendants("Field")
                .Select(f => f.Element("Name").Value + "=" + f.Element("Value").Value);
            Assert.Equal(new[] { "source=test", "user=alice", "k1=v1", "k2=v2" }, fields);
            // An event with no TelemetryEvent attribute is expected to be refused.
            Assert.False(_telemetry.AddEvent(new EmptyEvent()));
            Assert.False(_fixture.AddedBeforeInit);
        }

        [Fact]
        public void T03_RepeatedStatusIsDroppedAndRemembered()
        {
            Assert.True(_telemetry.AddEvent(new PowerStatus { State = "on" }));
            // Has the same type and State as the last status, so it is expected to be dropped.
            Assert.False(_telemetry.AddEvent(new PowerStatus { State = "on" }));
            Assert.True(_telemetry.AddEvent(new PowerStatus { State = "off" }));
            Assert.False(_telemetry.AddEvent(new EmptyStatus()));

            // A fresh LastStatus reading the file stands for a restart: it must know off as the
            // last State written.
            var restarted = new LastStatus(_fixture.LastStatusFile);
            Assert.True(restarted.IsSameAsLastStatus("PowerStatus", new List<KeyPair> { new KeyPair { Key = "State", Value = "off" } }));
        }

        [Fact]
        public void T04_DirectSendEventReachesTheService()
        {
            Assert.True(_telemetry.DirectSendEvent(new LaunchEvent { User = "direct" }));
            Assert.True(_fixture.Service.Received("EventName=Launch CreateUTCTime="));
            Assert.True(_fixture.Service.Received("user=direct"));
        }

        [Fact]
        public void T05_OtpEventIsPostedAsPing()
        {
            // An OTPBased event is expected to go out as a ping and not to be posted with its own
            // fields.
            var otp = new LaunchEvent { User = "otp", SoftwareEventType = BaseEvent.SoftwareEventTypeEnum.OTPBased };
            Assert.True(_telemetry.AddEvent(otp));
            Assert.True(_fixture.Service.Received("Ping="));
            // Seconds 0 checks at once, since the ping has already arrived by this point.
            Assert.False(_fixture.Service.Received("user=otp", 0));
        }

        [Fact]
        public void T06_UpdateProxyRoutesPostsThroughIt()
        {
            _telemetry.UpdateProxy(new ProxyTo(_fixture.Proxy.Port));
            Assert.True(_telemetry.DirectSendEvent(new LaunchEvent { User = "proxied" }));
            Assert.True(_fixture.Proxy.Received("user=proxied"));
            Assert.False(_fixture.Service.Received("user=proxied", 0));
        }

        [Fact]
        public void T07_RefusedPostsAreReportedAndKept()
        {
            // The proxy now leads to the server with the other key, so every post is answered with
            // 401.
            _telemetry.UpdateProxy(new ProxyTo(_fixture.Refusing.Port));
            var refused = new LaunchEvent { User = "refused" };
            Assert.True(_telemetry.AddEvent(refused));
            // A 401 makes the client's post fail, so DirectSendEvent is expected to return false.
            Assert.False(_telemetry.DirectSendEvent(new LaunchEvent { User = "refusedDirect" }));
            Assert.True(_fixture.Refusing.Received("refused, wrong api key: EventName=Launch"));
            // The trailing space keeps this from matching user=refusedDirect: the client appends
            // ApplicationVersion after the event's fields, so another field follows user in the
            // reported line.
            Assert.True(_fixture.Refusing.Received("user=refused "));
            // Waits for the posting round to finish before checking that the refused event's file
            // is still there.
            Assert.True(TelemetryFixture.WaitFor(() => _telemetry.GetSendTime() == 1, 15));
            Assert.True(File.Exists(Path.Combine(_fixture.EventFolder, refused.EventId + "Launch.xml")));
        }

        [Fact]
        public void T08_StoredEventsArePostedAtStartAndDeleted()
        {
            // The two events stored before Init are expected to have reached the service.
            Assert.True(_fixture.Service.Received("origin=stored1"));
            Assert.True(_fixture.Service.Received("origin=stored2"));
            Assert.True(TelemetryFixture.WaitFor(() => _telemetry.GetSendTime() == 1, 15));
            // The pattern matches the file names StoreEvents wrote, such as stored1Stored.xml.
            Assert.Empty(Directory.GetFiles(_fixture.EventFolder, "stored*"));
        }

        [Fact]
        public void T09_MoveEventPathMovesTheKeptEventAndLaterOnes()
        {
            Assert.True(_telemetry.MoveEventPath(MovedFolder));
            // GetFiles without a search option looks only at the top folder, so files now in the
            // moved subfolder do not count here. The one file expected there is the event refused
            // in T07.
            Assert.Empty(Directory.GetFiles(_fixture.EventFolder, "*.xml"));
            Assert.Single(Directory.GetFiles(MovedFolder, "*.xml"));

            var later = new LaunchEvent { User = "later" };
            // Events added after the move are expected in the new folder.
            Assert.True(_telemetry.AddEvent(later));
            Assert.True(File.Exists(Path.Combine(MovedFolder, later.EventId + "Launch.xml")));
        }

        [Fact]
        public async Task T10_StopEndsPosting()
        {
            _telemetry.Stop();
            // WaitToStop runs on its own task so that a hang fails the test after 5 seconds
            // instead of blocking it: WhenAny returns whichever task finishes first.
            Task waitToStop = Task.Run(() => _telemetry.WaitToStop());
            Assert.Same(waitToStop, await Task.WhenAny(waitToStop, Task.Delay(5000)));
        }

        [Fact]
        public void T11_PostingEndsOnceThePostLimitIsPassed()
        {
            string folder = Path.Combine(_fixture.EventFolder, "limited");
            TelemetryFixture.StoreEvents(folder, "limited1", "limited2", "limited3");
            // Static fields belong to one application domain, so Instance in the new domain is a
            // fresh service that can be Inited with its own config.
            AppDomain domain = AppDomain.CreateDomain("PostLimit", null, AppDomain.CurrentDomain.SetupInformation);
            // DoCallBack takes a method without arguments, so the port and folder travel as domain
            // data.
            domain.SetData("port", _fixture.Service.Port);
            domain.SetData("folder", folder);
            domain.DoCallBack(PostStoredEventsWithPostLimitOne);
            AppDomain.Unload(domain);
            // Matches any of limited1, limited2 or limited3.
            Assert.True(_fixture.Service.Received("origin=limited"));
            // With three stored events and a post limit of 1, the test expects at least one to be
            // posted and deleted and at least one to be kept.
            Assert.InRange(Directory.GetFiles(folder, "limited*").Length, 1, 2);
        }

        /// <summary>
        /// Inits a service of its own in a new application domain on the stored events of its folder and waits for the posting round
        /// </summary>
        private static void PostStoredEventsWithPostLimitOne()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            TelemetryService telemetry = TelemetryService.Instance;
            telemetry.Init(AgentEnum.PLATINUM, TelemetryFixture.Config((int)domain.GetData("port"), (string)domain.GetData("folder"),
                TelemetryConstants.CONFIG_MAX_POST_EVENT_COUNT_NAME, "1"));
            // Returns after the posting round or after 15 seconds, and the callback returning lets
            // the domain be unloaded.
            TelemetryFixture.WaitFor(() => telemetry.GetSendTime() == 1, 15);
        }
    }
}
