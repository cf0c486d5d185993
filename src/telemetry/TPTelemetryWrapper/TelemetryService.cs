/*
 * Process-wide front end for telemetry. Init builds a backend through TelemetryBackendFactory and
 * reads the application name and the last-posted file name from the configuration; AddEvent and
 * DirectSendEvent accept events only after Init succeeds. AddEvent drops Status events that
 * LastStatus judges to repeat the previous status, while DirectSendEvent sends without that check.
 * MoveEventPath moves the backend's event folder and carries the existing XML files along through
 * MergeEvent. Stop clears the backend's IsPostRunning flag, which WaitToStop polls.
 */
using log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using TelemetryWrapper.CoreData;
using TelemetryWrapper.TelemetryBackend;
using utilities;

namespace TelemetryWrapper
{
    public class TelemetryService
    {
        private static TelemetryService _instance = null;
        /// <summary>
        /// Backend chosen in Init; it stays null until Init runs and is kept even when a later
        /// configuration check fails.
        /// </summary>
        private ITelemetryBackend _telemetryClient = null;
        /// <summary>
        /// Guards both the creation of the singleton and the already-initialized check in Init.
        /// </summary>
        private static object _mutex = new object();
        /// <summary>
        /// Set from the backend's Init result only after both configuration values are found;
        /// AddEvent and DirectSendEvent refuse events while it is false.
        /// </summary>
        private bool _isInitialzed = false;
        /// <summary>
        /// Created in Init from the last-posted file name; AddEvent uses it, keyed by event name,
        /// to detect repeated Status events.
        /// </summary>
        private LastStatus lastStatusCompare;
        private AppEnum _currentApp;
        private string _lastPostedFileName = string.Empty;

        public AppEnum CurrentApp
        {
            get => _currentApp;
            set => _currentApp = value;
        }

        public static TelemetryService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_mutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new TelemetryService();
                        }
                    }
                }
                return _instance;
            }
        }

        public bool Init(AgentEnum agentEnum, IDictionary<string, string> configData)
        {
            bool res = false;
            try
            {
                // Only this check runs under the lock. A failed earlier Init leaves the flag
                // false, so a later call builds a fresh backend.
                lock (_mutex)
                {
                    if (_isInitialzed)
                    {
                        return true;
                    }
                }
                // With AgentEnum.NONE the factory returns null, so the backend Init call below
                // throws, the catch logs it, and Init returns false.
                _telemetryClient = TelemetryBackendFactory.Instance.CreateDataEngine(agentEnum);

                res = _telemetryClient.Init(configData);
                string appEnumName = string.Empty;
                // TryGetValue sets the out value to null when the key is missing, and
                // IsNullOrWhiteSpace treats that as unset. Returning here leaves _isInitialzed
                // false even if the backend Init succeeded.
                configData.TryGetValue(TelemetryConstants.APP_ENUM_NAME, out appEnumName);
                if (string.IsNullOrWhiteSpace(appEnumName))
                {
                    LogWrapper.Logger.Warn($"TelemetryService.Init: {TelemetryConstants.APP_ENUM_NAME} is not set value and will stop initialize!");
                    return false;
                }
                // The parse result is only logged; when parsing fails, Enum.TryParse leaves
                // CurrentApp at the enum's default value.
                bool tryParse = Enum.TryParse(appEnumName, out _currentApp);
                LogWrapper.Logger.Debug($"TelemetryService.Init: Try parse APPEEnum, appEnumName={appEnumName} and res={tryParse}");

                string lastpostedFilename = string.Empty;
                configData.TryGetValue(TelemetryConstants.CONFIG_LAST_POSTED_FILE_NAME, out lastpostedFilename);
                if (string.IsNullOrWhiteSpace(lastpostedFilename))
                {
                    LogWrapper.Logger.Warn($"TelemetryService.Init: {TelemetryConstants.CONFIG_LAST_POSTED_FILE_NAME} is not set value and will stop initialize!");
                    return false;
                }
                lastStatusCompare = new LastStatus(lastpostedFilename);
                // Reached only when both keys are present, so the service becomes ready exactly
                // when the backend Init returned true.
                _isInitialzed = res;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Init error: " + ex);
            }
            LogWrapper.Logger.Info($"TelemetryService.Init: Try parse APPEEnum, agentEnum={agentEnum.ToString()} and res={res}");
            return res;
        }

        public bool AddEvent(BaseEvent baseEvent)
        {
            bool res = false;
            try
            {
                if (!_isInitialzed)
                {
                    LogWrapper.Logger.Warn("TelemetryService.AddEvent: No initialed and stopped addevent!");
                    return false;
                }

                if (baseEvent == null)
                {
                    LogWrapper.Logger.Warn("TelemetryService.AddEvent: event data is null and stopped addevent!");
                    return false;
                }

                // A Status event needs at least one last-value field, and one judged the same as
                // the last recorded status is dropped so an unchanged state is not reported again.
                if (baseEvent.EventType == EventTypeEnum.Status)
                {
                    List<KeyPair> lastList = baseEvent.GetLastDataFieldCollection();
                    if (lastList == null || lastList.Count == 0)
                    {
                        LogWrapper.Logger.Fatal("TelemetryService.AddEvent: Status event last value keypaire is null and not add it.");
                        return false;
                    }
                    if (lastStatusCompare.IsSameAsLastStatus(baseEvent.EventName, lastList))
                    {
                        LogWrapper.Logger.Warn("TelemetryService.AddEvent:" + baseEvent.EventId + " " + baseEvent.EventName + " event status duplicated and drop it.");
                        return false;
                    }
                }
                // Non-Status events and changed Status events are handed to the backend, and its
                // return value becomes the result.
                res = _telemetryClient.AddEvent(baseEvent);
            }
            catch (Exception ex)
            {
                res = false;
                LogWrapper.Logger.Error("TelemetryService.AddEvent error: " + ex);
            }
            return res;
        }

        /// <summary>
        /// For relay and third party only
        /// </summary>
        public bool DirectSendEvent(BaseEvent baseEvent)
        {
            bool res = false;
            try
            {
                if (!_isInitialzed)
                {
                    LogWrapper.Logger.Warn("TelemetryService.SendEvent: No initialed and stopped addevent!");
                    return false;
                }

                if (baseEvent == null)
                {
                    LogWrapper.Logger.Warn("TelemetryService.SendEvent: event data is null and stopped addevent!");
                    return false;
                }
                // Unlike AddEvent, this skips the duplicate-status check and calls the backend's
                // SendEvent directly; an exception is logged and gives false.
                if (_telemetryClient != null)
                {
                    LogWrapper.Logger.Info("DirectSendEvent enter");
                    res = _telemetryClient.SendEvent(baseEvent);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("TelemetryService.SendEvent error: " + ex);
            }
            return res;
        }

        public bool MoveEventPath(string path)
        {
            bool res = false;

            if (string.IsNullOrEmpty(path))
            {
                return res;
            }

            string oldPath = _telemetryClient.EventPath;

            // A case-insensitive match with the current path counts as success without touching
            // the backend or any files.
            if (path.Equals(oldPath, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // The backend switches its path first, and files are merged from the old folder
                // only if that succeeds, so a failed switch leaves the files where they were.
                res = _telemetryClient.MoveEventPath(path);
                if (res)
                {
                    MergeEvent(oldPath, path);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PlatinumHellper EventPathMove error:" + ex);
            }

            return res;
        }

        /// <summary>
        /// 把第一个目录中的xml文件移到第二个目录中
        /// </summary>
        /// <param name="sourceDir">第一个目录</param>
        /// <param name="dstDir"> 第二个目录</param>
        public static void MergeEvent(string sourceDir, string dstDir)
        {
            // string.Compare here is case-sensitive, unlike the check in MoveEventPath; equal
            // paths mean there is nothing to move.
            if (string.Compare(sourceDir, dstDir) == 0)
            {
                return;
            }
            try
            {
                // A missing source folder ends the merge with a warning, and no files are moved.
                if (!Directory.Exists(sourceDir))
                {
                    LogWrapper.Logger.Warn("The sourceDirectoryName or destDirectoryName can't be empty or writespace.");
                    return;
                }
                if (!Directory.Exists(dstDir))
                {
                    Directory.CreateDirectory(dstDir);
                }

                // Only .xml files directly inside the source folder are moved; subfolders and
                // other files stay behind. Each file keeps its name in the destination.
                string[] filePaths = Directory.GetFiles(sourceDir, "*.xml");
                foreach (var srcFilePath in filePaths)
                {
                    string dstFilePath = Path.Combine(dstDir, Path.GetFileName(srcFilePath));
                    FileUtils.MoveFile(srcFilePath, dstFilePath);
                }
            }
            catch (Exception e)
            {
                // An exception stops the loop, and files that were already moved stay in the
                // destination.
                LogWrapper.Logger.Fatal("MergeEvent Exception:" + e);
            }
        }

        /// <summary>
        /// 等待停止
        /// </summary>
        public void WaitToStop(bool saveFromUtility = false)
        {
            if (_instance != null && _telemetryClient != null)//因为主线程延时到退出时上报线程结束相反,所以看PARAM中的实例以防主线程没进去之前后台线程却被stop
            {
                LogWrapper.Logger.Debug($"TelemetryService waittostop");
                // Polls every 100 ms and returns only once the backend reports IsPostRunning as
                // false, blocking the calling thread until then.
                while (_instance._telemetryClient.IsPostRunning)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public int GetSendTime()
        {
            int sendCount = 0;
            if (_instance != null && _telemetryClient != null)//因为主线程延时到退出时上报线程结束相反,所以看PARAM中的实例以防主线程没进去之前后台线程却被stop
            {
                // Returns the backend's GetSendTimes count, or 0 when Init has not created a
                // backend.
                sendCount = _instance._telemetryClient.GetSendTimes();
            }

            return sendCount;
        }

        public void Stop()
        {
            if (_instance != null && _telemetryClient != null)//因为主线程延时到退出时上报线程结束相反,所以看PARAM中的实例以防主线程没进去之前后台线程却被stop
            {
                // Clears the same backend flag that WaitToStop polls.
                _instance._telemetryClient.IsPostRunning = false;
            }
        }

        public void UpdateProxy(IWebProxy proxy)
        {
            // Does nothing before Init has created a backend.
            _instance?._telemetryClient?.SetProxy(proxy);
        }
    }
}
