/*
 * Times a log event between StartTimedAnalyticsEvent and End. End records the elapsed
 * milliseconds, moves EventCreated to the end time and queues the event on the session. Once End
 * or Cancel has run, later calls do nothing, so the event is queued at most once. Serialization
 * adds the duration as text under d.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Microsoft.ApplicationInsights.Telemetry.Droid
{
    public class TimedAnalyticsEvent : InstrumentationEvent
    {
        private const string DURATION_TAG = "d";
        public DateTime StartTime { get; private set; }
        /// <summary>
        /// Stays 0 until End runs, and is truncated to whole milliseconds.
        /// </summary>
        public int Duration { get; private set; }
        private readonly ClientAnalyticsSession mSession;
        private bool mIsFinished;

        public TimedAnalyticsEvent(string eventName, IDictionary<string, object> properties,
            IDictionary<string, object> metrics, ClientAnalyticsSession session)
            : base(EventType.LogEvent, eventName, properties, metrics)
        {
            this.mIsFinished = false;
            this.mSession = session;
        }

        public void StartTimedAnalyticsEvent()
        {
            if(!this.mIsFinished)
            {
                this.EventCreated = DateTime.UtcNow;
                this.StartTime = this.EventCreated;
            }
        }

        public void End()
        {
            if(!this.mIsFinished)
            {
                this.Duration = (int) ((DateTime.UtcNow - this.StartTime).TotalMilliseconds);
                this.EventCreated = DateTime.UtcNow;
                this.mSession.LogEvent(this);
                this.mIsFinished = true;
            }
        }

        public void Cancel()
        {
            this.mIsFinished = true;
        }

        internal override JObject SerializeToJSon(SessionData sessionData)
        {
            JObject obj = base.SerializeToJSon(sessionData);
            obj.Add(DURATION_TAG, Duration.ToString());
            return obj;
        }
    }
}
