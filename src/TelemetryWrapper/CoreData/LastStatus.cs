/*
 * Remembers the last field list per event name and keeps the whole list in one XML file through
 * ManifestUtil. The constructor loads that file if it exists. IsSameAsLastStatus says whether the
 * given fields match the stored ones; if not, it replaces the entry and rewrites the file, all
 * under one lock. Load and save failures are logged, not thrown.
 */
using log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using utilities;

namespace TelemetryWrapper.CoreData
{
    /// <summary>
    /// keeps the last status of each status event in a file, so that a repeated status is dropped, also after a restart
    /// </summary>
    public class LastStatus
    {
        [Serializable]
        public class EventStatus
        {
            public string EventName { get; set; }
            public List<KeyPair> Fields { get; set; }
        }

        private readonly object _mutex = new object();
        private readonly string _fileName;
        private List<EventStatus> _statusList = new List<EventStatus>();

        public LastStatus(string fileName)
        {
            _fileName = fileName;
            try
            {
                if (File.Exists(fileName))
                {
                    // If the file is missing or fails to load, the list stays empty, so each
                    // event's first status counts as new.
                    _statusList = ManifestUtil.DeserializeForXmlData<List<EventStatus>>(XDocument.Load(fileName).Root, null);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn("LastStatus: load " + fileName + " fail,errormsg=" + ex.Message);
            }
        }

        public bool IsSameAsLastStatus(string eventName, List<KeyPair> fields)
        {
            lock (_mutex)
            {
                EventStatus last = _statusList.Find(s => s.EventName == eventName);
                // Both lists must have the same pairs in the same order. Stored [(Level,80)]
                // against given [(Level,80)] returns true and writes nothing.
                if (last != null && last.Fields.Select(p => (p.Key, p.Value)).SequenceEqual(fields.Select(p => (p.Key, p.Value))))
                {
                    return true;
                }

                // When no entry exists, last is null and Remove returns false, so a first-time
                // event is simply added.
                _statusList.Remove(last);
                _statusList.Add(new EventStatus { EventName = eventName, Fields = fields });
                try
                {
                    // If serialization yields an empty string, XElement.Parse throws and only a
                    // warning is logged, while the in-memory list keeps the new status.
                    XElement.Parse(ManifestUtil.SerializeToXmlData(_statusList, null)).Save(_fileName);
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Warn("LastStatus: save " + _fileName + " fail,errormsg=" + ex.Message);
                }
                return false;
            }
        }
    }
}
