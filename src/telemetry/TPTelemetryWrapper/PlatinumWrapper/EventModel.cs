/*
 * Holds one telemetry event in a shape XmlSerializer can write and read: the scalar properties
 * become elements under an Event root, and the field list is serialized through EventValueInternal
 * as Fields/Field items because EventValue is marked XmlIgnore. ConvertToInternalKVList and
 * ConvertToKVList copy the fields between these two lists. ReleaseMultiTriad expands a packed
 * MultiTriad entry in a key/value list into separate pairs, changing the list in place.
 */
using log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TelemetryWrapper.CoreData;

namespace TelemetryWrapper.PlatinumWrapper
{
    [Serializable]
    [XmlRoot("Event")]
    public class EventModel
    {
        public string EventID
        {
            get;
            set;
        }
        public string CreateUTCTime
        {
            get;
            set;
        }
        public string ApplicationName
        {
            get;
            set;
        }
        public string EventName
        {
            get;
            set;
        }
        public string EventType
        {
            get;
            set;
        }
        /// <summary>
        /// Working copy of the fields; it is excluded from XML, so it must be copied into
        /// EventValueInternal through ConvertToInternalKVList to be persisted.
        /// </summary>
        [XmlIgnore]
        public List<KeyValuePair<string, string>> EventValue
        {
            get;
            set;
        }
        /// <summary>
        /// Serialized form of the fields, written as Fields/Field elements that each hold a Name
        /// and a Value.
        /// </summary>
        [XmlArray("Fields")]
        [XmlArrayItem("Field")]
        public List<KeyValuePairData<string, string>> EventValueInternal
        {
            get;
            set;
        }

        /// <summary>
        /// Builds a new list from EventValue and returns an empty list when EventValue is null, so
        /// the result can be assigned to EventValueInternal without a null check.
        /// </summary>
        public List<KeyValuePairData<string, string>> ConvertToInternalKVList()
        {
            List<KeyValuePairData<string, string>> kvList = new List<KeyValuePairData<string, string>>();
            this.EventValue?.ForEach(p => kvList.Add(new KeyValuePairData<string, string>(p.Key, p.Value)));
            return kvList;
        }

        /// <summary>
        /// Not serialized, so an event read back from XML gets MetricBased.
        /// </summary>
        [XmlIgnore]
        public BaseEvent.SoftwareEventTypeEnum SoftwareEventType
        {
            get;
            set;
        } = BaseEvent.SoftwareEventTypeEnum.MetricBased;

        /// <summary>
        /// 多条目转化，MultiTriad=Reserved\Reserved\Reserved\Reserved\Reserved\Reserved\Reserved\Reserved2\Reserved\Reserved2\Reserved\Reserved2
        /// 每行两个triad   MultiTriad=Reserved,Reserved\Reserved,Reserved\Reserved,Reserved
        /// </summary>
        public void ReleaseMultiTriad(List<KeyValuePair<string, string>> kvList)
        {
            // kvList.Count() is evaluated again on each pass because the loop body inserts and
            // removes entries.
            for (int i = 0; i < kvList.Count(); i++)
            {
                if (kvList[i].Key == "MultiTriad")
                {
                    LogWrapper.Logger.Debug("MultiTriad found, key={0},value={1}", kvList[i].Key, kvList[i].Value);

                    if (kvList[i].Value != "NA")
                    {
                        // The value is a backslash-separated sequence read four tokens at a time
                        // as key1, value1, key2, value2; empty tokens are dropped, so doubled
                        // backslashes do not shift positions.
                        var KVs = kvList[i].Value.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int j = 0; j < KVs.Count(); j = j + 4)
                        {
                            KeyValuePair<string, string> keyValue1 = new KeyValuePair<string, string>(KVs[j], KVs[1 + j]);

                            // The pairs go right after the MultiTriad entry, in order: j=0 inserts
                            // at i+1 and i+2, and j=4 inserts at i+3 and i+4. For example, the
                            // value a\1\b\2 gives (a,1) at i+1 and (b,2) at i+2.
                            kvList.Insert(i + 1 + j / 2, keyValue1);

                            KeyValuePair<string, string> keyValue2 = new KeyValuePair<string, string>(KVs[2 + j], KVs[3 + j]);
                            kvList.Insert(i + 2 + j / 2, keyValue2);
                        }
                    }
                    // Removes the MultiTriad entry whether or not it was expanded, so an NA value
                    // is simply dropped. The post-decrement makes the next pass look at index i
                    // again, which now holds the first inserted pair, so no entry is skipped.
                    kvList.RemoveAt(i--);
                }
            }
        }

        /// <summary>
        /// Reverse of ConvertToInternalKVList: maps Name/Value back to Key/Value and returns an
        /// empty list when EventValueInternal is null.
        /// </summary>
        public List<KeyValuePair<string, string>> ConvertToKVList()
        {
            List<KeyValuePair<string, string>> kvList = new List<KeyValuePair<string, string>>();
            this.EventValueInternal?.ForEach(p => kvList.Add(new KeyValuePair<string, string>(p.Name, p.Value)));
            return kvList;
        }
    }

    /// <summary>
    /// Mutable name/value pair with a parameterless constructor, which XmlSerializer needs to
    /// rebuild Field items.
    /// </summary>
    [Serializable]
    public class KeyValuePairData<TName, TValue>
    {
        public TName Name
        {
            get;
            set;
        }

        public TValue Value
        {
            get;
            set;
        }
        public KeyValuePairData()
        { }
        public KeyValuePairData(TName name, TValue value)
        {
            this.Name = name;
            this.Value = value;
        }
    }
}
