/*
 * Holds one telemetry event, either a page or a log event, with optional property and metric
 * dictionaries, and turns it into the flat JSON record that ClientAnalyticsSession writes into a
 * session file. SerializeToJSon merges per-session fields from SessionData with per-event fields.
 * The type-specific payload from SerializeData is embedded in the data field as a compact JSON
 * string. GetEventData maps the EventType to the record's type text, and EventCreated is set at
 * construction and reset by TimedAnalyticsEvent.
 */
using System;
using System.Collections.Generic;
using Android.Util;
using Android.Content.Res;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Java.Util;
using System.Globalization;
using Android.Hardware;

namespace Microsoft.ApplicationInsights.Telemetry.Droid
{
    public class InstrumentationEvent
    {
        private readonly EventType mType;
        private readonly string mEventName;
        /// <summary>
        /// Holds the caller's dictionary reference as passed, and AddProperty adds to it. It is
        /// null until properties are given or added.
        /// </summary>
        private IDictionary<string, object> mProperties;
        private IDictionary<string, object> mMetrics;
        private const string ANALYTICS_CLIENT_VERSION = "0.0.0.1";
        private const string CLIENT_ID = "Client/Android";
        private const string APPLICATION_VERSION_TAG = "av";
        private const string BROWSER_TAG = "br";
        private const string USER_ID_TAG = "cuid";
        private const string ACCOUNT_ID_TAG = "aid";
        private const string DATA_TAG = "data";
        private const string DEVICE_MODEL_TAG = "dm";
        private const string DATE_TIME_TAG = "edt";
        private const string EVENT_TYPE_TAG = "jsa";
        private const string CLIENT_VERSION_TAG = "jsv";
        private const string LANGUAGE_TAG = "lng";
        private const string NETWORK_TYPE_TAG = "msn";
        private const string OS_TAG = "os";
        private const string PUBLISHER_ID_TAG = "pid";
        private const string RANDOM_NUMBER_TAG = "rnd";
        private const string SCREEN_TAG = "scr";
        private const string SOURCE_TYPE_TAG = "st";
        private const string TIME_ZONE_TAG = "tz";
        private const string ANONYMOUS_ID_TAG = "uid";
        private const string PAGE_TAG = "tp";
        private const string VIEW_NUMBER_TAG = "vN";
        private const string VIEW_PATH_TAG = "vP";
        private const string VIEW_PAGE_TAG = "vh";
        private const string EVENT_NAME_TAG = "eN";
        private const string EVENT_PATH_TAG = "eP";
        private const string EVENT_VALUE_TAG = "eV";
        private const string EVENT_TAG = "evt";
        private const string COHORT_BEACON_TAG = "ica";
        private const string PROPERTY_NAME_TAG = "pN";
        private const string PROPERTY_VALUE_TAG = "pV";
        private const string PROPERTIES_TAG = "prp";
        private const string METRICS_TAG = "met";

        /// <summary>
        /// Written as edt, and used as the session's last-activity time when the event is logged.
        /// </summary>
        internal DateTime EventCreated { get; set; }

        public InstrumentationEvent(EventType type, string eventName, IDictionary<string, object> properties, IDictionary<string, object> metrics)
        {
            this.mType = type;
            this.mEventName = eventName;
            this.EventCreated = DateTime.UtcNow;
            this.mProperties = properties;
            this.mMetrics = metrics;
        } 

        /// <summary>
        /// Turns each pair into an object with pN and pV, in the dictionary's enumeration order.
        /// </summary>
        private static JArray SerializeKeyValuePair(IDictionary<string, object> valuePairs)
        {
            JArray arr = new JArray();
            foreach(var pair in valuePairs)
            {
                JObject obj= new JObject{
                    new JProperty(PROPERTY_NAME_TAG, pair.Key),
                    new JProperty(PROPERTY_VALUE_TAG, pair.Value),
                };
                arr.Add(obj);
            }
            return arr;
        }

        /// <summary>
        /// The value is stored as its ToString() text, so a null value throws; adding a name
        /// already present throws when the dictionary is a Dictionary.
        /// </summary>
        public void AddProperty(string name, object value)
        {
            if (this.mProperties == null)
            {
                this.mProperties = new Dictionary<string, object>();
            }
            this.mProperties.Add(name, value.ToString());
        }

        /// <summary>
        /// Metrics added here are stored as text, so they serialize as JSON strings rather than
        /// numbers.
        /// </summary>
        public void AddMetric(string name, object value)
        {
            if (this.mMetrics == null)
            {
                this.mMetrics = new Dictionary<string, object>();
            }
            this.mMetrics.Add(name, value.ToString());
        }

        /// <summary>
        /// Throws for a name that is missing, or when no properties were ever set.
        /// </summary>
        public string GetProperty(string name)
        {
            return this.mProperties[name].ToString();
        }

        public string GetMetric(string name)
        {
            return this.mMetrics[name].ToString();
        }

        /// <summary>
        /// Virtual so that TimedAnalyticsEvent can append its duration to the same object.
        /// </summary>
        internal virtual JObject SerializeToJSon(SessionData sessionInfo)
        {
            JObject obj = new JObject();
            obj.Add(APPLICATION_VERSION_TAG, sessionInfo.ApplicationVersion);
            obj.Add(BROWSER_TAG, "Unknown");
            JObject dataObject = new JObject();
            this.SerializeData(dataObject);
            // Compact text, with no newlines or indenting; spaces inside names and values are kept.
            obj.Add(DATA_TAG, dataObject.ToString(Formatting.None));
            obj.Add(DEVICE_MODEL_TAG, sessionInfo.DeviceModel);
            obj.Add(DATE_TIME_TAG, this.EventCreated.ToString(ClientAnalyticsSession.DateFormat));
            // Ica is an int and is written as its decimal text.
            obj.Add(COHORT_BEACON_TAG, sessionInfo.Ica.ToString());
            obj.Add(EVENT_TYPE_TAG, this.GetEventData());
            obj.Add(CLIENT_VERSION_TAG, InstrumentationEvent.ANALYTICS_CLIENT_VERSION);
            obj.Add(LANGUAGE_TAG, System.Globalization.CultureInfo.CurrentCulture.Name);
            obj.Add(NETWORK_TYPE_TAG, sessionInfo.NetworkType);
            obj.Add(OS_TAG, sessionInfo.OSVersion);
            // The id is taken from the shared session at serialization time, not from sessionInfo.
            obj.Add(PUBLISHER_ID_TAG, ClientAnalyticsSession.Default.GetApplicationInsightsId());
            obj.Add(RANDOM_NUMBER_TAG, "");
            obj.Add(SCREEN_TAG, sessionInfo.ScreenResolution);
            obj.Add(SOURCE_TYPE_TAG, InstrumentationEvent.CLIENT_ID);
            obj.Add(PAGE_TAG, this.mEventName);
            // The offset at the event's time, daylight saving included. The parts are not
            // zero-padded and only the hours carry the sign, e.g. +5:30 gives "5:30", +1:00 gives
            // "1:0" and -3:30 gives "-3:30".
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(this.EventCreated);
            obj.Add(TIME_ZONE_TAG, offset.Hours + ":" + Math.Abs(offset.Minutes));
            // DeviceId is the GUID saved in preferences, upper-cased and wrapped in braces.
            obj.Add(ANONYMOUS_ID_TAG, "{" + sessionInfo.DeviceId.ToUpper() + "}");
            return obj;
        }

        /// <summary>
        /// Page events give vh:[{vN:0,vP:name}]. Log events split the name on '/': "Checkout" gives
        /// eN "Checkout" with empty eP and eV, and "Cart/Checkout" gives eP "Cart" and eN
        /// "Checkout" with no eV. For "A/B/C" only the first two parts are used. Properties and
        /// metrics are added only for log events.
        /// </summary>
        protected void SerializeData(JObject dataObject)
        {
            JArray topEvent = new JArray();
            JObject obj = new JObject();
            switch(this.mType)
            {
                case EventType.PageEventType:
                    obj.Add(VIEW_NUMBER_TAG, 0);
                    obj.Add(VIEW_PATH_TAG, this.mEventName);
                    topEvent.Add(obj);
                    dataObject.Add(VIEW_PAGE_TAG, topEvent);
                    break;
                case EventType.LogEvent:
                    var splitEvent = this.mEventName.Split('/');
                    if(splitEvent.Length == 1)
                    {
                        obj.Add(EVENT_NAME_TAG, splitEvent[0]);
                        obj.Add(EVENT_PATH_TAG, "");
                        obj.Add(EVENT_VALUE_TAG, "");
                    }
                    else 
                    {
                        obj.Add(EVENT_NAME_TAG, splitEvent[1]);
                        obj.Add(EVENT_PATH_TAG, splitEvent[0]);
                    }
                    topEvent.Add(obj);
                    dataObject.Add(EVENT_TAG, topEvent);
                    if(this.mProperties != null)
                    {
                        dataObject.Add(PROPERTIES_TAG, SerializeKeyValuePair(this.mProperties));
                    }
                    if(this.mMetrics != null)
                    {
                        dataObject.Add(METRICS_TAG, SerializeKeyValuePair(this.mMetrics));
                    }

                    break;
            }
        }

        protected string GetEventData()
        {
            switch (mType)
            {
                case EventType.PageEventType:
                    return "page";
                case EventType.LogEvent:
                    return "event";
                default:
                    // Any value outside the two enum members throws here, and the exception passes
                    // up through the serialization of the whole batch.
                    throw new NotSupportedException();
            }
        }
    }

    public enum EventType
    {
        PageEventType,
        LogEvent
    }
}
