/*
 * Plain key/value pair that XmlSerializer writes and reads for LastStatus files.
 */
using System;

namespace TelemetryWrapper.CoreData
{
    [Serializable]
    public class KeyPair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
