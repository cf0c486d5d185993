/*
 * Exposes the PlatinumHelper singleton through ITelemetryBackend. It forwards every call to
 * PlatinumHelper.Instance, so every backend instance in the process shares one queue, one client
 * and one post thread.
 */
using log;
using System;
using System.Collections.Generic;
using TelemetryWrapper.CoreData;
using TelemetryWrapper.PlatinumWrapper;

namespace TelemetryWrapper.TelemetryBackend
{
	public class PlatinumTelemetryBackend : ITelemetryBackend
	{
		public string EventPath
		{
			get
			{
				return PlatinumHelper.Instance.EventFolder;
			}
		}

		public bool Init(IDictionary<string, string> configData)
		{
			return PlatinumHelper.Instance.Init(configData);
		}

		/// <summary>
		/// Appends the event's field collection to its EventValue, which changes the BaseEvent
		/// passed in; adding the same object twice appends the fields twice. The merged list is
		/// queued and saved to disk.
		/// </summary>
		public bool AddEvent(BaseEvent eventData)
		{
			bool result = false;
			if (eventData == null)
			{
				return result;
			}
			
			List<KeyValuePair<string, string>> list = eventData.GetFieldCollection();
			if (eventData.EventValue != null)
			{
				eventData.EventValue.AddRange(list);
			}
			else
			{
				eventData.EventValue = list;
			}

			result = PlatinumHelper.Instance.AddEvent(eventData.EventName, eventData.EventId, eventData.CreationTimeUTC, eventData.EventValue, eventData.SoftwareEventType);
			
			return result;
		}

		/// <summary>
		/// Merges fields the same way as AddEvent, but posts at once through SendEvent with no
		/// queue or file.
		/// </summary>
		public bool SendEvent(BaseEvent eventData)
		{
			bool result = false;
			if (eventData == null)
			{
				return result;
			}

			List<KeyValuePair<string, string>> list = eventData.GetFieldCollection();
			if (eventData.EventValue != null)
			{
				eventData.EventValue.AddRange(list);
			}
			else
			{
				eventData.EventValue = list;
			}

			result = PlatinumHelper.Instance.SendEvent(eventData.EventName, eventData.CreationTimeUTC, eventData.EventValue);

			return result;
		}

		public bool MoveEventPath(string path)
		{
			bool result = false;
			if (string.IsNullOrEmpty(path)) return result;
			try
			{
				result = PlatinumHelper.Instance.MoveEventPath(path);
			}
			catch (Exception ex)
			{
				LogWrapper.Logger.Error("PlatinumHellper EventPathMove error:" + ex);
			}

			return result;
		}

		/// <summary>
		/// Setting false stops the post thread after its current post; setting true after the
		/// thread has ended does not restart it.
		/// </summary>
		public bool IsPostRunning
		{
			get
			{
				return PlatinumHelper.Instance.IsInPostWork;
			}
			set
			{
				PlatinumHelper.Instance.IsInPostWork = value;
			}
		}

		/// <summary>
		/// Number of rounds the post thread has completed.
		/// </summary>
		public int GetSendTimes()
		{
			return PlatinumHelper.Instance.SendEventTimes;
		}

		public void SetProxy(System.Net.IWebProxy webProxy)
		{
			PlatinumHelper.Instance.SetProxy(webProxy);
		}
	}
}
