/*
 * Thin wrapper over a ConcurrentQueue that reports success as a bool and logs exceptions instead
 * of throwing them. Producers call Enqueue or BatchEnqueue, consumers poll TryDequeue, and Clear
 * discards pending items by putting a fresh queue in place of the old one.
 */
using log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TelemetryWrapper.PlatinumWrapper
{
    public class EventQueue<T> where T : class
    {
        private ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();

        public int QueueCount
        {
            get
            {
                return _queue.Count;
            }
        }

        public bool Enqueue(T eventValue)
        {
            bool res = false;
            try
            {
                _queue.Enqueue(eventValue);
                res = true;
            }
            catch (Exception e)
            {
                res = false;
                LogWrapper.Logger.Error("EventQueue.Enqueue() error info " + e.ToString());
            }
            return res;
        }

        /// <summary>
        /// Returns false with eventValue set to null when the queue is empty or the dequeue fails.
        /// The IsEmpty check is only a shortcut, because ConcurrentQueue.TryDequeue itself handles
        /// a queue that another thread has just emptied.
        /// </summary>
        public bool TryDequeue(out T eventValue)
        {
            bool res = false;
            T evt = default(T);
            try
            {
                if (!_queue.IsEmpty)
                {
                    res = _queue.TryDequeue(out evt);
                }
                else
                {
                    res = false;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error($"EventQueue.TryDequeue() fail,errormsg={e.Message},Stacktrace={e.StackTrace}");
                res = false;
            }
            eventValue = evt;
            return res;
        }

        /// <summary>
        /// A null or empty list does nothing; otherwise each item is enqueued in list order through
        /// Enqueue, so a failure is logged per item.
        /// </summary>
        public void BatchEnqueue(List<T> eventDataList)
        {
            if (eventDataList == null || eventDataList.Count == 0)
            {
                return;
            }
            int sucCount = 0;
            int failCount = 0;
            eventDataList.ForEach(p =>
            {
                if (this.Enqueue(p))
                {
                    sucCount++;
                }
                else
                {
                    failCount++;
                }
            });
        }

        /// <summary>
        /// Replaces the queue reference instead of draining it, so all pending items are dropped in
        /// one step and QueueCount reads 0 afterwards.
        /// </summary>
        public void Clear()
        {
            try
            {
                _queue = new ConcurrentQueue<T>();
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("EventQueu.Clear: fail errorinfo =" + ex.ToString());
            }
        }
    }
}
