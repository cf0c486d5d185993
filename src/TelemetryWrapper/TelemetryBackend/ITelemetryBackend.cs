using System.Net;
using TelemetryWrapper.CoreData;
namespace TelemetryWrapper.TelemetryBackend
{
    /// <summary>
    /// Contract for a telemetry sender: AddEvent queues an event for background sending, SendEvent
    /// sends without queueing, and Init takes its configuration as string key/value pairs.
    /// </summary>
    public interface ITelemetryBackend
    {
        /// <summary>
        /// sent to init the backend
        /// </summary>
        /// <param name="configData"></param>
        /// <returns></returns>
        bool Init(System.Collections.Generic.IDictionary<string, string> configData);
        /// <summary>
        /// add a event to send in background
        /// </summary>
        /// <param name="baseEvent"></param>
        /// <returns></returns>
        bool AddEvent(BaseEvent baseEvent);
        /// <summary>
        /// send a event directly and won't be append to background queue
        /// </summary>
        /// <param name="eventData"></param>
        /// <returns></returns>
        bool SendEvent(BaseEvent eventData);

        /// <summary>
        /// move the file that for background process to restore the event to different backup folder
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool MoveEventPath(string path);
        /// <summary>
        /// the folder that has the events that used to send in background
        /// </summary>
        string EventPath { get; }

        /// <summary>
        /// whether the background process has start up
        /// </summary>
        bool IsPostRunning { get; set; }

        /// <summary>
        /// get send times
        /// </summary>
        /// <returns></returns>
        int GetSendTimes();
        /// <summary>
        /// The proxy is passed as a System.Net IWebProxy object, separately from the string
        /// settings given to Init.
        /// </summary>
        void SetProxy(IWebProxy webProxy);
    }
}
