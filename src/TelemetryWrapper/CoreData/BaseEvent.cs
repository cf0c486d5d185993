/*
 * Base of reflection-driven events. The constructor reads the class-level TelemetryEventAttribute
 * to fix the name and the Action/Status type. GetFieldCollection reads property-level attributes
 * to turn a subclass's values into name/value strings. GetLastDataFieldCollection gives the same
 * pairs as serializable KeyPair objects, the shape LastStatus compares and stores. Each instance
 * gets a new GUID and its UTC creation time when it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TelemetryWrapper.CoreData
{
    /// <summary>
    /// base of all Telemetry events; its public properties marked with TelemetryEventAttribute are the event's fields
    /// </summary>
    public abstract class BaseEvent
    {
        public enum SoftwareEventTypeEnum
        {
            MetricBased,
            OTPBased
        }

        public string EventId { get; } = Guid.NewGuid().ToString();
        public string EventName { get; }
        public EventTypeEnum EventType { get; }
        public string CreationTimeUTC { get; } = DateTime.UtcNow.ToString(TelemetryConstants.DATA_FORMAT);
        public List<KeyValuePair<string, string>> EventValue { get; set; }
        public SoftwareEventTypeEnum SoftwareEventType { get; set; } = SoftwareEventTypeEnum.MetricBased;

        protected BaseEvent()
        {
            // GetType() is the runtime subclass, so AppLaunchEvent yields "AppLaunch"; with no
            // attribute or an empty Name, the class name is used.
            var eventAttribute = (TelemetryEventAttribute)Attribute.GetCustomAttribute(GetType(), typeof(TelemetryEventAttribute));
            EventName = string.IsNullOrEmpty(eventAttribute?.Name) ? GetType().Name : eventAttribute.Name;
            EventType = eventAttribute != null && eventAttribute.IsStatusEvent ? EventTypeEnum.Status : EventTypeEnum.Action;
        }

        public List<KeyValuePair<string, string>> GetFieldCollection()
        {
            var fields = new List<KeyValuePair<string, string>>();
            // Public inherited properties such as EventId are included only if marked with
            // IsEventData. Example: UserName "alice" becomes ("User", "alice"), and a null value
            // becomes an empty string through Convert.ToString.
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                var fieldAttribute = (TelemetryEventAttribute)Attribute.GetCustomAttribute(property, typeof(TelemetryEventAttribute));
                if (fieldAttribute != null && fieldAttribute.IsEventData)
                {
                    string name = string.IsNullOrEmpty(fieldAttribute.Name) ? property.Name : fieldAttribute.Name;
                    fields.Add(new KeyValuePair<string, string>(name, Convert.ToString(property.GetValue(this))));
                }
            }
            return fields;
        }

        public List<KeyPair> GetLastDataFieldCollection()
        {
            return GetFieldCollection().Select(p => new KeyPair { Key = p.Key, Value = p.Value }).ToList();
        }
    }
}
