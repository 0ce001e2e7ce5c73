/*
 * Stores QueueProgress records per key in a shared Enterprise Library cache, serialized to
 * strings, each expiring ten minutes after its last write. SetValue replaces any existing entry,
 * which restarts the expiration. GetValue returns null for missing or expired keys. UpdateStatus
 * and UpdateNumberOfRequests read, modify and write through these two. GetInitializedQueueProgress
 * only builds a starting record and does not store it.
 */
using DSLCommon;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using System;
using System.Collections.Generic;

namespace CFDStamp.Utilities
{
    public class ProgressProvider
    {
        /// <summary>
        /// Resolved from the configured cache manager named CacheManager on first use of the class.
        /// It also serves as the lock object for reads and replacements.
        /// </summary>
        public static ICacheManager cache = CacheFactory.GetCacheManager("CacheManager");

        public static void SetValue(string key, QueueProgress value)
        {
            try
            {
                if (GetValue(key) == null)
                {
                    // Absolute, not sliding: reads do not extend the ten minutes.
                    var absoluteTimeExpirationForCacheItem = new AbsoluteTime(new TimeSpan(0, 10, 0));
                    string values = Serializer.SerializeObject<QueueProgress>(value);
                    cache.Add(key, values, CacheItemPriority.Normal, null, absoluteTimeExpirationForCacheItem);
                }
                else
                {
                    var absoluteTimeExpirationForCacheItem = new AbsoluteTime(new TimeSpan(0, 10, 0));
                    string values = Serializer.SerializeObject<QueueProgress>(value);
                    // Remove and Add run under the same lock GetValue takes, so a locked reader
                    // never sees the key missing between the two calls.
                    lock (cache)
                    {
                        cache.Remove(key);
                        cache.Add(key, values, CacheItemPriority.Normal, null, absoluteTimeExpirationForCacheItem);
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        public static QueueProgress GetValue(string key)
        {
            QueueProgress value = null;
            try
            {
                string data;
                lock (cache)
                {
                    data = (string)cache.GetData(key);
                }
                // A missing or empty entry yields null without attempting deserialization.
                if (!string.IsNullOrEmpty(data))
                {
                    value = Serializer.DeserializeObject<QueueProgress>(data);
                }
            }
            catch (Exception)
            {

                throw;
            }
            return value;
        }

        public static QueueProgress GetInitializedQueueProgress(string key)
        {
            return new QueueProgress
            {
                NumberOfRequests = 1,
                Percentage = 0,
                Status = StatusQueue.Working,
                Message = "",
                GuidQueue = key
            };
        }

        public static void UpdateStatus(string key, StatusQueue status, string message, int percentage)
        {
            var progressValue = GetValue(key);
            if (progressValue != null)
            {
                progressValue.Status = status;
                progressValue.Message = message;
                // A changed percentage resets the request count. For example, a record at 40% with
                // 7 requests updated to 60% becomes 60% with 0 requests, while a repeat of 40%
                // keeps 7.
                if (progressValue.Percentage != percentage)
                {
                    progressValue.NumberOfRequests = 0;
                }
                progressValue.Percentage = percentage;
                SetValue(key, progressValue);
            }
            else
            {
                // There is no entry yet, or it expired, so a new record starts with one request.
                progressValue = new QueueProgress();
                progressValue.NumberOfRequests = 1;
                progressValue.Percentage = percentage;
                progressValue.Status = status;
                progressValue.Message = message;
                progressValue.GuidQueue = key;
                SetValue(key, progressValue);
            }
        }

        public static void UpdateNumberOfRequests(string key, int numberOfRequests)
        {
            // Does nothing when the key is absent.
            var progressValue = GetValue(key);
            if (progressValue != null)
            {
                progressValue.NumberOfRequests = numberOfRequests;
                SetValue(key, progressValue);
            }
        }
    }
}
