/*
 * Collects app telemetry events in memory for one shared session object, writes each batch to a
 * numbered file under the app cache, and later posts stored sessions to an HTTP endpoint.
 * Initialize creates the SessionData that supplies the session id and, when Enabled is true,
 * starts a separate task that uploads every stored session directory except the current one.
 * LogEvent and LogPage append to mEvents under mLock and update mLastEvent. OnStop hands the list
 * to DumpToFile, which writes it as the next sequence file of the session, while OnStart begins a
 * new session after a long gap. Uploads send a session's files in ascending order, deleting each
 * one that succeeds, and end with an empty close packet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using System.Net.Http;
using System.Threading.Tasks;
using Java.IO;
using Java.Util;
using Android.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Environment = Android.OS.Environment;
using System.Net.Http.Headers;

namespace Microsoft.ApplicationInsights.Telemetry.Droid
{
    public class ClientAnalyticsSession
    {
        private static string TAG = typeof (ClientAnalyticsSession).Name;

        // The session end/begin resolution of 5 minutes
		public const int MAX_DELAY_BETWEEN_EVENTS = 300000; // 5 *60 * 1000
        /// <summary>
        /// Replaced by Initialize at the start of each session. DumpToFile and SendDataToServer
        /// read it under mLock, and its SessionId names the session's directory on disk.
        /// </summary>
        public SessionData SessionInfo { get; set; }
        /// <summary>
        /// Read again on every request, so setting the INSTRUMENTATION_SERVER environment variable
        /// redirects uploads; otherwise a fixed default endpoint is used.
        /// </summary>
        private static string INSTRUMENTATION_SERVER { get { return System.Environment.GetEnvironmentVariable("INSTRUMENTATION_SERVER") ?? "https://dc.services.visualstudio.com/stats"; } }
        private const string TRANSACTIONS_TAG = "transactions";
        private const string INSTRUMENTATION_LOCAL_DIR = "instrumentation";
        private const string SESSION_START_EVENT_PATTERN = "SESSION_START_EVENT";
        private const string SESSION_START_EVENT_ID = "App Lifecycle/Session Start";
        /// <summary>
        /// A 12-hour clock with an AM/PM designator, used for the packet timeStamp and for each
        /// event's edt field. No culture is passed, so the separators and the AM/PM text come from
        /// the current culture.
        /// </summary>
        public const string DateFormat = "MM/dd/yyyy hh:mm:ss tt";
        private const string MORE_DATA_TAG = "moreData";
        private const string SEQUENCE_ID_TAG = "sequenceId";
        private const string TIME_STAMP_TAG = "timeStamp";
        private const string SESSION_ID_TAG = "sid";
        /// <summary>
        /// Makes Initialize set the id and SessionInfo only once per session; UnInitialize clears
        /// it so OnStart can begin a fresh session.
        /// </summary>
        private bool mIsInitialized = false;
        private string mApplicationInsightsId;
        /// <summary>
        /// Time of the latest activity (initialize, logged event or stop) that OnStart compares
        /// against MAX_DELAY_BETWEEN_EVENTS; MinValue makes the next gap check pass.
        /// </summary>
        private DateTime mLastEvent = DateTime.MinValue;
        private bool mEnabled;
        private const string URL_ENCODED_CONTENT_TYPE = "application/x-www-form-urlencoded";
        /// <summary>
        /// The single instance exposed by Default; the private constructor keeps outside code from
        /// creating others.
        /// </summary>
        static readonly ClientAnalyticsSession mInstance = new ClientAnalyticsSession();
        private readonly object mLock = new object();
        /// <summary>
        /// Serializes picking the next sequence number and creating its file, so two concurrent
        /// dumps for one session cannot choose the same number.
        /// </summary>
        private readonly object mStorageLock = new object();
        /// <summary>
        /// Events not yet written. DumpToFile swaps in a new list under mLock, so logging can go on
        /// while the old list is written.
        /// </summary>
        private LinkedList<InstrumentationEvent> mEvents = new LinkedList<InstrumentationEvent>();

        private ClientAnalyticsSession()
        {
        }

        public static ClientAnalyticsSession Default
        {
            get { return mInstance; }
        }

        public bool Enabled
        {
            get { return mEnabled; }
            set { mEnabled = value; }
        }
        /// <summary>
        /// Builds the envelope shared by data and close packets: moreData is true for data files
        /// and false for the close packet, and the session id is upper-cased. Example: a session
        /// with files 1 and 2 sends them as sequences 1 and 2, then a close packet with sequence 3.
        /// </summary>
        private static JObject GetPacketWrapper(bool hasMoreData, int sequenceId, string sessionId) {
            return new JObject
                      {
                         new JProperty(MORE_DATA_TAG, hasMoreData),
                         new JProperty(SEQUENCE_ID_TAG, sequenceId),
                         new JProperty(TIME_STAMP_TAG, DateTime.UtcNow.ToString(DateFormat)),
                         new JProperty(SESSION_ID_TAG, sessionId.ToUpper()),
                      };
        }

        /// <summary>
        /// Only the first call stores the id and builds SessionInfo, which sets a new session id,
        /// and counts as activity for the gap check in OnStart. Later calls keep both unless
        /// UnInitialize ran first. Enabled must already be true for the upload task to start.
        /// </summary>
        public void Initialize(Context context, string applicationInsightsId)
        {
            lock(mLock) { 
                if(!mIsInitialized)
                {
                    this.mApplicationInsightsId = applicationInsightsId;
                    mIsInitialized = true;
                    this.SessionInfo = new SessionData(context);
                    this.mLastEvent = DateTime.UtcNow;
                }
            }
            // This runs on every call, not just the first, so each call made with Enabled set
            // starts another upload pass; that pass skips the directory of the current
            // SessionInfo.
            if(mEnabled)
            {
                Task.Factory.StartNew(()=> { this.SendDataToServer(context); });
            }
        }

        public void OnStart(Context context)
        {
            lock(mLock)
            {
                if(mIsInitialized && mEnabled)
                {
                    // A gap longer than MAX_DELAY_BETWEEN_EVENTS since the session began, the
                    // last event or stop starts a new session. Clearing the flag lets Initialize
                    // build a new SessionData. mLock is re-entrant, so Initialize may lock it again
                    // on this thread.
                    if((DateTime.UtcNow - mLastEvent).TotalMilliseconds > MAX_DELAY_BETWEEN_EVENTS)
                    {
                        this.UnInitialize();
                        this.Initialize(context, this.mApplicationInsightsId);
                    }
                }
            }
        }

        public void OnStop(Context context)
        {
            bool isInitialized;
            lock(mLock)
            {
                isInitialized = mIsInitialized;
                // Updated even when the session is not initialized or is disabled, so a later
                // OnStart measures its gap from this stop.
                mLastEvent = DateTime.UtcNow;
            }

            // The flag is copied under mLock so that the file write below happens outside the
            // lock.
            if(isInitialized && mEnabled)
            {
                DumpToFile(context);
            }
        }

        /// <summary>
        /// Forces a new session when initialized. OnStop flushes pending events under the old
        /// session id. Setting mLastEvent to MinValue makes the gap in OnStart far larger than the
        /// limit, so OnStart uninitializes and then initializes with a fresh SessionData. mLock is
        /// re-entered by both calls on this thread.
        /// </summary>
        public void StartNewSession(Context context)
        {
            if (this.mEnabled)
            {
                lock (mLock)
                {
                    if (this.mEnabled)
                    {
                        this.OnStop(context);
                        this.mLastEvent = DateTime.MinValue;
                        this.OnStart(context);
                    }
                }
            }
        }

        /// <summary>
        /// Enabled is checked before the lock and again inside it, so an event logged while
        /// disabled is dropped. Initialization is not checked, so events are accepted before
        /// Initialize while Enabled is true.
        /// </summary>
        public void LogEvent(InstrumentationEvent instEvent)
        {
            if (this.mEnabled)
            {
                lock (mLock)
                {
                    if (this.mEnabled)
                    {
                        mEvents.AddLast(instEvent);
                        // For a TimedAnalyticsEvent this is its end time, which End set.
                        this.mLastEvent = instEvent.EventCreated;
                    }
                }
            }
        }

        public void LogEvent(string name, IDictionary<string, object> properties, IDictionary<string, object> metrics)
        {
            LogEvent(new InstrumentationEvent(EventType.LogEvent, name, properties, metrics));
        }

        public void LogEvent(string name, IDictionary<string, object> properties)
        {
            LogEvent(new InstrumentationEvent(EventType.LogEvent, name, properties, null));
        }

        public void LogEvent(string name, string propertyName, string propertyValue)
        {
            // The single pair is put in a new dictionary, and the value stays a string.
            this.LogEvent(name, new Dictionary<string, object> { { propertyName, propertyValue } }, null);
        }

        public void LogEvent(string name)
        {
            // The cast selects the dictionary overload. Without it, a null second argument would
            // match both this overload and the string one, and the call would be ambiguous.
            this.LogEvent(name, (IDictionary<string, object>)null, null);
        }

        /// <summary>
        /// Uses the same locking and activity update as LogEvent, but creates a page event whose
        /// name becomes the view path in the serialized data.
        /// </summary>
        public void LogPage(string name)
        {
            if (this.mEnabled)
            {
                lock (mLock)
                {
                    if (this.mEnabled)
                    {
                        InstrumentationEvent ev = new InstrumentationEvent(EventType.PageEventType, name, null, null);
                        mEvents.AddLast(ev);
                        this.mLastEvent = ev.EventCreated;
                    }
                }
            }
        }

        public TimedAnalyticsEvent StartTimedEvent(string name)
        {
            return this.StartTimedEvent(name, null, null);
        }

        /// <summary>
        /// Returns an event whose timing has already started. It is queued only when End is called
        /// on it, and Cancel drops it.
        /// </summary>
        public TimedAnalyticsEvent StartTimedEvent(string name, IDictionary<string, object> properties, IDictionary<string, object> metrics)
        {
            TimedAnalyticsEvent ev = new TimedAnalyticsEvent(name, properties, metrics, this);
            ev.StartTimedAnalyticsEvent();
            return ev;
        }

        /// <summary>
        /// Called by InstrumentationEvent.SerializeToJSon once for each event it serializes.
        /// </summary>
        internal string GetApplicationInsightsId()
        {
            lock(mLock)
            {
                return mApplicationInsightsId;
            }
        }

        /// <summary>
        /// Writes all pending events as one numbered file under cache/instrumentation/&lt;session
        /// id&gt;, and returns at once when there is nothing to write.
        /// </summary>
        private void DumpToFile(Context context)
        {
            LinkedList<InstrumentationEvent> events;
            SessionData sessionInfo;
            lock(mLock)
            {
                // Swapping the list under mLock gives the old list to this method alone; events
                // logged meanwhile go to the new list and into the next dump.
                events = mEvents;
                sessionInfo = this.SessionInfo;
                this.mEvents = new LinkedList<InstrumentationEvent>();
            }
            if(events.Count == 0)
            {
                return;
            }

            File cacheDir = context.CacheDir;
            // When CacheDir is null, nothing is written and the events taken above are not kept.
            if(cacheDir != null)
            {
                var instrumentationDir = new File(cacheDir.AbsolutePath, ClientAnalyticsSession.INSTRUMENTATION_LOCAL_DIR);
			    // The result is ignored; Mkdir returns false when the directory already exists.
			    instrumentationDir.Mkdir();
                var sessionDir = new File(instrumentationDir, sessionInfo.SessionId);
                int sequenceId = 1;
                FileOutputStream outStream = null;
                try
                {
                    lock (mStorageLock)
                    {
                        // Mkdir returns false when the directory already exists. The next number
                        // is then one more than the largest of the existing names, which must all
                        // parse as int and may come in any order, e.g. files "2","1" give 3.
                        if (!sessionDir.Mkdir())
                        {
                            var fileNames = sessionDir.List();
                            if (fileNames != null)
                            {
                                foreach (var file in fileNames)
                                {
                                    int fileId = Int32.Parse(file);
                                    if (sequenceId <= fileId)
                                    {
                                        sequenceId = fileId + 1;
                                    }
                                }
                            }
                        }

                        var sessionFile = new File(sessionDir, sequenceId.ToString());
                        // Opened inside mStorageLock, so the file already exists when another dump
                        // lists the directory. Passing false overwrites the file rather than
                        // appending to it.
                        outStream = new FileOutputStream(sessionFile.AbsolutePath, false);
                    }
                    // Sequence 1 marks the first file of a session, so a placeholder page event
                    // goes in front of the batch; the Replace below swaps its name for the
                    // session-start id.
                    if (sequenceId == 1)
                    {
                        var sessionStart = new InstrumentationEvent(EventType.PageEventType, SESSION_START_EVENT_PATTERN, null, null);
                        events.AddFirst(sessionStart);
                    }
                    var wrapper = GetPacketWrapper(true, sequenceId, sessionInfo.SessionId);
                    var eventJArray = new JArray();
                    foreach(var ev in events)
                    {
                        eventJArray.Add(ev.SerializeToJSon(sessionInfo));
                    }
                    wrapper.Add(TRANSACTIONS_TAG, eventJArray);
                    
                    // The Replace acts on the whole JSON text, so the placeholder text is replaced
                    // wherever it appears. The sessionData= prefix makes the body a form field,
                    // matching the form-urlencoded type used on upload.
                    var sessionData = "sessionData=" + JsonConvert.SerializeObject(wrapper).Replace(SESSION_START_EVENT_PATTERN, SESSION_START_EVENT_ID);
                    var bytes = Encoding.UTF8.GetBytes(sessionData);
                    outStream.Write(bytes);

                } finally {
                   
                   if(outStream != null)
                   {
                       try {
                            outStream.Close();

                       } catch {

                       }
                   }
                }
            }
        }

        /// <summary>
        /// Uploads every session directory except the one whose name equals the current session id,
        /// which may still receive files. Before Initialize, currentSession is null and no name
        /// matches it, so all directories are uploaded.
        /// </summary>
        private void SendDataToServer(Context context)
        {
            string currentSession;
            lock(mLock)
            {
                currentSession = SessionInfo != null ? SessionInfo.SessionId : null;
            }
            var cacheDir = context.CacheDir;
            if(cacheDir != null)
            {
                var instrumentationDir = new File(cacheDir.AbsolutePath, ClientAnalyticsSession.INSTRUMENTATION_LOCAL_DIR);
                instrumentationDir.Mkdir();
                var items = instrumentationDir.List();
                if(items != null)
                {
                    foreach(var item in items)
                    {
                        if(!item.Equals(currentSession))
                        {
                            UploadSession(instrumentationDir, item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posts the file's bytes unchanged as the body and blocks until the response arrives. Any
        /// exception, including a network failure, returns false, so the caller stops and keeps the
        /// file.
        /// </summary>
        private bool SendFile(File file)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ClientAnalyticsSession.INSTRUMENTATION_SERVER);
            FileInputStream inStream = null;
            try {
                inStream = new FileInputStream(file.AbsolutePath);
                var bytes = new byte[file.Length()];
                        inStream.Read(bytes);
                request.Content = new ByteArrayContent(bytes);

                request.Content.Headers.ContentType = new MediaTypeHeaderValue(ClientAnalyticsSession.URL_ENCODED_CONTENT_TYPE);
                var handler = new HttpClientHandler();
                // A new client and handler are made for each request, and the using declaration
                // disposes the client when the method returns.
                using var client = new HttpClient(handler);
                var response = client.SendAsync(request);
                response.Wait();
                return response.Result.IsSuccessStatusCode;
            }
            catch
            {
               return false;
            }
            finally
            {
                if(inStream != null)
                {
                    try {
                        inStream.Close();
                    } catch {

                    }
                }
            }
        }

        /// <summary>
        /// Sends files by numeric order rather than listing order. Each file that succeeds is
        /// deleted; the first failure stops the loop and leaves that file and the later ones for
        /// another pass. Only when all are sent does it post the close packet and delete the
        /// directory. Example: files "10","2","1" are sent as 1, 2, 10 and closed with 11; an empty
        /// directory is closed with 1.
        /// </summary>
        private void UploadSession(File instrumentationDir, String sessionId)
        {
            var sessionDir = new File(instrumentationDir, sessionId);
            var fileNames = sessionDir.List();
            var sequenceNumbers = new int[fileNames.Length];
            int j = 0;
            foreach(var file in fileNames)
            {
                sequenceNumbers[j] = Int32.Parse(file);
                j++;
            }
            Array.Sort(sequenceNumbers);
            int lastSent = 0;
            bool allSent = true;
            foreach(var num in sequenceNumbers)
            {
                var nextFile = new File(sessionDir, num.ToString());
                if(SendFile(nextFile))
                {
                    nextFile.Delete();
                    lastSent = num;
                } else {
                    allSent = false;
                    break;
                }
            }
            if(allSent)
            {
                SendSessionClose(sessionId, lastSent+1);
                // This runs whether or not the close post succeeded. The directory is empty by now
                // because every file was deleted.
                sessionDir.Delete();
            }
        }

        /// <summary>
        /// Marks the end of the session with a packet whose moreData is false and whose
        /// transactions array is empty.
        /// </summary>
        private bool SendSessionClose(String sessionId, int sequenceNumber)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ClientAnalyticsSession.INSTRUMENTATION_SERVER);
            try {
                var wrapper = GetPacketWrapper(false, sequenceNumber, sessionId);
                wrapper.Add(ClientAnalyticsSession.TRANSACTIONS_TAG, new JArray());
            
                // Turns any escaped \/ sequence in the JSON text into a plain slash.
                var sessionData = "sessionData=" + JsonConvert.SerializeObject(wrapper).Replace("\\/", "/");

                // StringContent sets a text/plain type with a UTF-8 charset; the next line
                // replaces it with the form type, which carries no charset.
                request.Content = new StringContent(sessionData);

                request.Content.Headers.ContentType = new MediaTypeHeaderValue(ClientAnalyticsSession.URL_ENCODED_CONTENT_TYPE);
                var handler = new HttpClientHandler();
                using var client = new HttpClient(handler);
                var response = client.SendAsync(request);
                response.Wait();
                return response.Result.IsSuccessStatusCode;
            }
            catch
            {
               return false;
            }
        }

        /// <summary>
        /// Clears only the flag. SessionInfo and the pending events stay, so events not yet dumped
        /// are written under the next session's id.
        /// </summary>
        private void UnInitialize()
        {
            lock(mLock)
            {
                mIsInitialized = false;
            }
        }
    }
}
