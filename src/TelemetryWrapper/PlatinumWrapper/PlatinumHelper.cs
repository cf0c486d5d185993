/*
 * Queues telemetry events, saves each one as an XML file in a configured folder, and posts them
 * through a QueueMessageClient from a background thread. Init reads the configuration and creates
 * and starts the client. It then reloads any XML files left from earlier runs into the queue,
 * launches the post thread and subscribes to system-change notifications. AddEvent writes the file
 * before it enqueues, so an event survives a restart until the thread posts it and deletes its
 * file. The thread posts in rounds separated by a five-minute wait. It stops once its post cap is
 * passed or IsInPostWork is cleared, and Dispose then writes whatever is still queued back to
 * disk.
 */
using log;
using Torritix.Pla.P1.MessageClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using TelemetryWrapper.CoreData;
using utilities;

namespace TelemetryWrapper.PlatinumWrapper
{
    /// <summary>
    /// Process-wide singleton reached only through Instance, because the constructor is private.
    /// </summary>
    internal class PlatinumHelper : IDisposable
    {
        /// <summary>
        /// Blocks a second Init; it is read and set under _mutex.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Serialises singleton creation, the body of Init, and each PostLogEvent call made by the
        /// post thread.
        /// </summary>
        private static readonly object _mutex = new object();
        private static readonly object _queueMutext = new object();
        private static readonly object _lastPostedMutext = new object();
        private static PlatinumHelper _instance;

        public static PlatinumHelper Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check keeps two threads that both saw null from building two
                // instances.
                if (_instance == null)
                {
                    lock (_mutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new PlatinumHelper();
                            _isInitialized = false;
                        }
                    }
                }

                return _instance;
            }
        }

        public const string CONFIG_API_KEY_NAME = "apikey";
        public const string CONFIG_SECRET_KEY_NAME = "secretKey";
        public const string CONFIG_WEB_SVC_END_POINT = "webSvcEndPoint";
        public const string CONFIG_OUT_FOLDER_PATH = "outFolderPath";
        public const string CONFIG_LAST_POSTED_FILE_NAME = "lastPostedFileName";
        public const string CONFIG_PROXY = "proxy";
        public const string CONFIG_TIME_OUT_INTERVAL = "timeOutInterval";
        public const string CONFIG_MAX_EVENT_COUNT_NAME = "maxEventCount";
        /// <summary>
        /// These defaults apply only when the configured value is missing or is not an integer.
        /// </summary>
        private const int CONFIG_MAX_EVENT_COUNT_VALUE = 5000;
        public const string CONFIG_MAX_POST_EVENT_COUNT_NAME = "maxPostEventCount";
        private const int CONFIG_MAX_POST_EVENT_COUNT_VALUE = 50;

        /// <summary>
        /// Holds events waiting to be posted. Init's reload and AddEvent fill it, the post thread
        /// and Dump drain it, and failed posts are put back.
        /// </summary>
        private EventQueue<EventModel> _eventQueue = new EventQueue<EventModel>();
        private EventQueue<EventModel> _lastPostedQueue = new EventQueue<EventModel>();

        private int MaxEventCount { get; set; }
        private int MaxPostEventCount { get; set; }

        /// <summary>
        /// 5 * 60 * 1000 = 300000 ms, so the post thread waits five minutes between rounds.
        /// </summary>
        private int _waitTicks = 5 * 60 * 1000;
        private string _eventFolder = string.Empty;

        private QueueMessageClient _platinumClient = null;

        /// <summary>
        /// The post thread checks this on every pass; clearing it makes the thread finish its
        /// current post and then exit for good.
        /// </summary>
        public bool IsInPostWork=false;
        public String EventFolder
        {
            get
            {
                return _eventFolder;
            }
        }

        /// <summary>
        /// Counts rounds of the post thread's outer loop, including rounds that posted nothing;
        /// reset by Init and LaunchPostDataThread.
        /// </summary>
        public int SendEventTimes = 0;
        /// <summary>
        /// Successful posts since the thread started; nothing here resets it, so MaxPostEventCount
        /// caps posting per process lifetime.
        /// </summary>
        private int PostedEventCount { get; set; }

        private PlatinumHelper()
        {
        }

        /// <summary>
        /// Returns false for a null dictionary, a repeated call, a missing required value, a client
        /// setup failure or any exception; only on success does it reload stored events and start
        /// posting.
        /// </summary>
        public bool Init(IDictionary<string, string> configData)
        {
            bool res = true;
            SendEventTimes = 0;
            try
            {
                if (configData == null)
                {
                    LogWrapper.Logger.Warn("PlatinumHelper.Init(): config data is null and stopped telemetry Init.");
                    return false;
                }

                lock (_mutex)
                {
                    if (_isInitialized)
                    {
                        LogWrapper.Logger.Warn("PlatinumHelper.Init(): Duplicate initialize and stopped telemetry Init.");
                        return false;
                    }

                    string apiKey = string.Empty;
                    // TryGetValue sets the out value to null when the key is absent, which the
                    // IsNullOrWhiteSpace checks below catch.
                    configData.TryGetValue(CONFIG_API_KEY_NAME, out apiKey);
                    string webSvcEndPoint = string.Empty;
                    configData.TryGetValue(CONFIG_WEB_SVC_END_POINT, out webSvcEndPoint);
                    string secretKey = string.Empty;
                    configData.TryGetValue(CONFIG_SECRET_KEY_NAME, out secretKey);
                    string dataOutPath = string.Empty;
                    configData.TryGetValue(CONFIG_OUT_FOLDER_PATH, out dataOutPath);
                    string lastPostFileName = string.Empty;
                    configData.TryGetValue(CONFIG_LAST_POSTED_FILE_NAME, out lastPostFileName);
                    LogWrapper.Logger.Warn("PlatinumHelper.Init(): dataOutPath=" + dataOutPath + " lastPostFileName=" + lastPostFileName);
                    if (string.IsNullOrWhiteSpace(apiKey)
                        || string.IsNullOrWhiteSpace(webSvcEndPoint)
                        || string.IsNullOrWhiteSpace(secretKey)
                        || string.IsNullOrWhiteSpace(dataOutPath)
                        || string.IsNullOrWhiteSpace(lastPostFileName))
                    {
                        LogWrapper.Logger.Warn("PlatinumHelper.Init(): key config value is empty and stopped init.");
                        return false;
                    }

                    string maxEventCountStr = "0";
                    configData.TryGetValue(CONFIG_MAX_EVENT_COUNT_NAME, out maxEventCountStr);
                    int maxEventCount = 0;
                    // A missing key leaves null, which fails to parse and falls back to 5000. An
                    // explicit "0" parses and is kept, and LoadEventData treats 0 as no limit.
                    if (!int.TryParse(maxEventCountStr, out maxEventCount))
                    {
                        maxEventCount = CONFIG_MAX_EVENT_COUNT_VALUE;
                    }
                    MaxEventCount = maxEventCount;
                    string maxPostEvtCount = "0";
                    configData.TryGetValue(CONFIG_MAX_POST_EVENT_COUNT_NAME, out maxPostEvtCount);
                    int maxPostEventCount = 0;
                    // Same fallback to 50. An explicit "0" is kept, and the post loop's
                    // MaxPostEventCount > 0 test then stops any event from being posted.
                    if (!int.TryParse(maxPostEvtCount, out maxPostEventCount))
                    {
                        maxPostEventCount = CONFIG_MAX_POST_EVENT_COUNT_VALUE;
                    }
                    MaxPostEventCount = maxPostEventCount;

                    string maxPostTimeout = "0";
                    configData.TryGetValue(CONFIG_TIME_OUT_INTERVAL, out maxPostTimeout);
                    int timeoutseconds = 0;
                    int.TryParse(maxPostTimeout, out timeoutseconds);
                    // A missing, non-numeric or zero value all end up here and become 600.
                    if (timeoutseconds == 0)
                    {
                        timeoutseconds = 600;
                    }
                    LogWrapper.Logger.Warn(string.Format("PlatinumHelper.Init(): maxEventCount={0} maxPostEventCount={1}", maxEventCount, maxPostEventCount));
                    // This is set before the client is created, so any later Init call returns
                    // false at the duplicate check, whatever InitPlatinumClient returns.
                    _isInitialized = true;

                    var messageClientConfig = new MessageClientConfiguration
                    {
                        ApiKey = apiKey,
                        WebSvcEndPoint = webSvcEndPoint,
                        SecretKey = secretKey,
                        PlatinumFolderPath = dataOutPath,
                        ApplicationVersion = typeof(PlatinumHelper).Assembly.GetName().Version.ToString(),
                        Timeout = timeoutseconds
                    };

                    // GetEventFileName builds every event file path under this folder.
                    _eventFolder = messageClientConfig.PlatinumFolderPath;
                    res = InitPlatinumClient(messageClientConfig);
                }

                if (res)
                {
                    // Stored events are queued before the thread starts, so they are in the queue
                    // ahead of anything added after Init.
                    var storedData = LoadEventData(_eventFolder);
                    _eventQueue.BatchEnqueue(storedData);
                    LaunchPostDataThread();
                    // Lets a system change stop posting through OnSysChangedEvent.
                    OSUtilities.RegisterSystemChangedEvent(OnSysChangedEvent);
                    LogWrapper.Logger.Info(string.Format("PlatinumHelper.Init(): Initialzed result={0}, Event loaded count={1}, last posted event count={2}", res, storedData.Count, this._lastPostedQueue.QueueCount));
                }
                else
                {
                    LogWrapper.Logger.Error("PlatinumHelper.Init(): Initialzed failed");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PlatinumHelper.Init() fail,errormsg=" + ex.ToString());
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Only an ArgumentException becomes false here; any other exception goes up to Init's
        /// catch, which also returns false.
        /// </summary>
        private bool InitPlatinumClient(MessageClientConfiguration msgConfig)
        {
            try
            {
                // DummyHelper is passed as a callback that hands back its message unchanged.
                _platinumClient = QueueMessageClient.GetInstance(msgConfig, DummyHelper);
                _platinumClient.ScheduleStart();
            }
            catch (ArgumentException argEx)
            {
                LogWrapper.Logger.Error(argEx.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing until Init has created the client.
        /// </summary>
        public void SetProxy(IWebProxy webProxy)
        {
            if (_platinumClient != null)
            {
                var proxy = new ProxySettings
                {
                    Proxy = webProxy
                };
                _platinumClient.UserProxy = proxy;
            }
        }

        private string DummyHelper(string message)
        {
            return message;
        }

        /// <summary>
        /// Rejects an empty name or an empty value list. The return value is the result of Enqueue,
        /// not of writing the file.
        /// </summary>
        public bool AddEvent(string eventName, string eventId, string createUTCTime, List<KeyValuePair<string, string>> eventValue, BaseEvent.SoftwareEventTypeEnum softWareEventType = BaseEvent.SoftwareEventTypeEnum.MetricBased)
        {
            bool result = false;

            if (String.IsNullOrEmpty(eventName))
            {
                LogWrapper.Logger.Warn("PlatinumHelper.AddEvent(): Event eventName is empty and not add");
                return false;
            }
            if (eventValue == null || eventValue.Count == 0)
            {
                LogWrapper.Logger.Warn("PlatinumHelper.AddEvent(): Event value is empty and not add");
                return false;
            }

            EventModel currentData = new EventModel() { EventName = eventName, EventID = eventId, CreateUTCTime =  createUTCTime,EventValue = eventValue,SoftwareEventType = softWareEventType};

            // The file name is EventID followed by EventName. For example, id "42" and name
            // "Start" give "42Start.xml" in the event folder, so a later event with the same id
            // and name overwrites the earlier file.
            string dumpFileName = GetEventFileName(currentData);

            currentData.ReleaseMultiTriad(currentData.EventValue);
            currentData.EventValueInternal = currentData.ConvertToInternalKVList();
            // The file is written before the event is queued. The post thread deletes it only
            // after a successful post, and LoadEventData reads it back on the next Init.
            result = DumpSingleEvent(currentData, dumpFileName);
            // Gives the current Windows identity full control of the event file.
            AccountUtils.AddFullControlToUser(dumpFileName, WindowsIdentity.GetCurrent());
            LogWrapper.Logger.Debug(String.Format("PlatinumHelper.Dump() CurrentDataEvent: {0} {1} {2} dump {3}", currentData.ApplicationName, currentData.EventName, currentData.EventType, result));
            result = this._eventQueue.Enqueue(currentData);

            return result;
        }

        /// <summary>
        /// Posts at once, with no queue and no file, and nothing retries it on failure. An
        /// exception, such as calling before Init while the client is still null, is logged and
        /// gives false.
        /// </summary>
        public bool SendEvent(string evtName, string createUTCTime, List<KeyValuePair<string, string>> eventValue)
        {
            bool result = false;

            try
            {
                result = this._platinumClient.PostLogEvent(evtName, createUTCTime, eventValue);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("SendEvent error: " + ex);
            }

            LogWrapper.Logger.Info(string.Format("SendEvent {0} result: {1}",evtName,result));

            return result;
        }

        /// <summary>
        /// Reads top-level *.xml files from the folder back into event models. A missing or blank
        /// folder gives an empty list.
        /// </summary>
        private List<EventModel> LoadEventData(string dataFolder)
        {
            List<EventModel> eventLoaded = new List<EventModel>();
            int iFileCount = 0;
            try
            {
                if (!String.IsNullOrWhiteSpace(dataFolder) && Directory.Exists(dataFolder))
                {
                    DirectoryInfo di = new DirectoryInfo(dataFolder);
                    var fileNameList = di.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
                    iFileCount = fileNameList.Count();
                    foreach (var fileName in fileNameList)
                    {
                        // With the cap at 5000 and 6000 files, loading stops after 5000 events
                        // (only successful loads count), and the rest stay on disk.
                        if (MaxEventCount>0 && eventLoaded.Count >= MaxEventCount)
                        {
                            LogWrapper.Logger.Warn(string.Format("PlatinumHelper.LoadEventData(): loaded event count over flow max count event model count={0} and total fileCount={1} ", eventLoaded.Count, iFileCount));
                            break;
                        }
                        try
                        {
                            XDocument xmlData = XDocument.Load(fileName.FullName);
                            EventModel eventModel = ManifestUtil.DeserializeForXmlData<EventModel>(xmlData.Root, null);
                            // Clears the parsed document once it has been deserialised, since only
                            // eventModel is needed from here on.
                            if (xmlData != null)
                            {
                                xmlData.RemoveNodes();
                                xmlData = null;
                            }
                            if (eventModel != null)
                            {
                                // Rebuilds EventValue from the deserialised model, because the
                                // post thread sends EventValue.
                                eventModel.EventValue = eventModel.ConvertToKVList();
                                eventLoaded.Add(eventModel);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWrapper.Logger.Warn("PlatinumHelper.LoadEventData(): load filename =" + fileName.FullName + " happen issue=" + ex.Message);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PlatinumHelper.LoadEventData() fail,errormsg=" + ex.ToString()+",stackTrace="+ex.StackTrace);
            }
            LogWrapper.Logger.Info(string.Format("PlatinumHelper.LoadEventData(): fileCount={0} event model count={1}", iFileCount, eventLoaded.Count));

            return eventLoaded;
        }

        /// <summary>
        /// Drains the queue and rewrites each remaining event to its file, so events not yet posted
        /// are reloaded by the next Init; Dispose calls it after posting is stopped.
        /// </summary>
        private void Dump()
        {
            try
            {
                EventModel curData = null;
                bool result = false;

                // Any exception ends the whole drain, and events still queued are not written.
                while (_eventQueue.QueueCount > 0)
                {
                    if (_eventQueue.TryDequeue(out curData))
                    {
                        var dumpFileName = GetEventFileName(curData);
                        result = DumpSingleEvent(curData, dumpFileName);

                        LogWrapper.Logger.Debug(String.Format("PlatinumHelper.Dump() CurrentDataEvent: {0} {1} {2} dump {3}", curData.ApplicationName, curData.EventName, curData.EventType, result));
                    }
                }

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PlatinumHelper.Dump() fail,errormsg=" + ex.ToString());
            }
        }

        private string GetEventFileName(EventModel currentData)
        {
            return System.IO.Path.Combine(_eventFolder, currentData.EventID + currentData.EventName + ".xml");
        }
        /// <summary>
        /// Serialises one event and saves it to dumpFileName. It returns false for a null event or
        /// empty serializer output, and true after saving.
        /// </summary>
        private bool DumpSingleEvent(EventModel eventData, string dumpFileName)
        {
            bool bResult = true;
            if (eventData == null)
            {
                return false;
            }
            string xmlString = ManifestUtil.SerializeToXmlData<EventModel>(eventData, null);
            if (!String.IsNullOrEmpty(xmlString))
            {
                var xmlDoc = XDocument.Parse(xmlString);
                XElement eventDataRoot = xmlDoc?.Root;
                XDocument eventDataDoc = new XDocument();
                eventDataDoc.Add(eventDataRoot);
                // Descendants are visited parents first, so each element with no namespace drops
                // its xmlns attribute and takes its parent's namespace, already set by then; the
                // whole tree ends up in the root's namespace.
                foreach (XElement el in eventDataDoc.Root.Descendants())
                {
                    if (el.Name.NamespaceName == "")
                    {
                        el.Attributes("xmlns").Remove();
                        el.Name = el.Parent.Name.Namespace + el.Name.LocalName;
                    }
                }
                // Creates the target folder if needed, for example on a first run.
                var newFileFolder = Path.GetDirectoryName(dumpFileName);
                if (!Directory.Exists(newFileFolder))
                {
                    Directory.CreateDirectory(newFileFolder);
                }
                eventDataDoc?.Save(dumpFileName);
                eventDataDoc?.RemoveNodes();
                eventDataDoc = null;
                bResult = true;
            }
            else
            {
                bResult = false;
                LogWrapper.Logger.Info(dumpFileName + " dump fail!");
            }

            return bResult;
        }

        /// <summary>
        /// Starts the single background thread that posts queued events in rounds.
        /// </summary>
        private void LaunchPostDataThread()
        {
            SendEventTimes = 0;
            IsInPostWork = true;
            Thread postDataThread = new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        // Posts while there are events, the cap is positive, the count is not over
                        // it, posting is enabled and a connection exists. With a cap of 50, counts
                        // 0 through 50 pass, so up to 51 events are posted before it stops.
                        while (_eventQueue.QueueCount > 0 && MaxPostEventCount > 0 && PostedEventCount <= MaxPostEventCount && IsInPostWork && SystemInfo.hasConnection())
                        {
                            EventModel dumped = new EventModel();
                            if (_eventQueue.TryDequeue(out dumped) && dumped != null)
                            {
                                string evtFilePath = GetEventFileName(dumped);
                                bool result = false;

                                // One-time-ping events send OneTimePing instead of the event and
                                // count as a success.
                                if (dumped.SoftwareEventType == BaseEvent.SoftwareEventTypeEnum.OTPBased)
                                {
                                    this._platinumClient.OneTimePing();
                                    LogWrapper.Logger.Info("Platinum Post " + evtFilePath + " OTP event!");
                                    result = true;
                                }
                                else
                                {
                                    // Takes the same lock as Init, so a post cannot run while Init
                                    // is configuring.
                                    lock (_mutex)
                                    {
                                        result = _platinumClient.PostLogEvent(dumped.EventName, dumped.CreateUTCTime, dumped.EventValue);
                                    }
                                }

                                if (result)
                                {
                                    PostedEventCount++;
                                    // The file is deleted only after a successful post, so an
                                    // unsent event stays on disk.
                                    if (File.Exists(evtFilePath))
                                    {
                                        File.Delete(evtFilePath);
                                        LogWrapper.Logger.Debug("PlatinumHelpr PostEvent Thread:" + evtFilePath + " sent successful and be deleted!");
                                    }

                                    // Waits one second between successful posts.
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    LogWrapper.Logger.Debug("PlatinumHelpr PostEvent Thread:" + evtFilePath + " failed");
                                    // A failed event goes back into the queue and the round ends;
                                    // it is tried again after the five-minute wait.
                                    _eventQueue.Enqueue(dumped);
                                    break;
                                }

                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        LogWrapper.Logger.Error("PlatinumHelper.StartPostData() fail,errormsg=" + ex.ToString() + ",stackTrace=" + ex.StackTrace);
                    }

                    // Incremented once per round, whether or not anything was posted.
                    SendEventTimes++;

                    // Once the cap is passed or posting is disabled, the thread ends for good.
                    // Init refuses a second call, so nothing in this class starts it again.
                    if (PostedEventCount > MaxPostEventCount || !IsInPostWork)
                    {
                        IsInPostWork = false;
                        break;
                    }
                    Thread.Sleep(_waitTicks);

                }

            });

            // As a background thread it does not keep the process alive at exit.
            postDataThread.IsBackground = true;
            postDataThread.Start();
        }
        /// <summary>
        /// Switches the event folder only when the target directory exists, and moves no existing
        /// files. It returns true for any non-empty path that throws nothing, even when the folder
        /// was left unchanged.
        /// </summary>
        public bool MoveEventPath(string evetPath)
        {
            LogWrapper.Logger.Info("PlatinumHellper change event path into " + evetPath);

            bool bResult = false;
            if (string.IsNullOrEmpty(evetPath)) return bResult;
            try
            {
                if (System.IO.Directory.Exists(evetPath))
                {
                    this._eventFolder = evetPath;
                }
                bResult = true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PlatinumHellper EventPathMove error:" + ex);
            }
            return bResult;
        }

        #region "Dispose"
        /// <summary>
        /// If the post thread may still be running, it is told to stop and the queue is written to
        /// disk. The client is stopped only if Init got past its setup.
        /// </summary>
        public void Dispose()
        {
            if (IsInPostWork)
            {
                IsInPostWork = false;
                Dump();
            }
            if (_isInitialized)
            {
                _platinumClient?.ScheduleStop();
                LogWrapper.Logger.Info("PlatinumHelper Stop platinum client");
            }

        }
        #endregion
        /// <summary>
        /// A system change stops posting after the current post and unsubscribes, so the handler
        /// runs at most once per registration.
        /// </summary>
        protected void OnSysChangedEvent(SystemChangedEventArgs e)
        {
            LogWrapper.Logger.Debug("PlatinumHeelper OnSysChangedEvent");
            IsInPostWork = false;
            OSUtilities.UnRegisterSystemChangedEvent(OnSysChangedEvent);
        }
    }
}
