// Stand-in for the stats endpoint that the library uploads sessions to. It listens on the prefix
// that it is given, answers 200 to each POST whose body is "sessionData=" followed by a JSON
// packet and prints that packet as one line, and answers 400 to any other body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Collector
{
    public class StatsCollector
    {
        private const string BODY_PREFIX = "sessionData=";
        private readonly HttpListener mListener = new HttpListener();
        private readonly List<JObject> mPackets = new List<JObject>();

        public StatsCollector(string prefix)
        {
            this.mListener.Prefixes.Add(prefix);
            this.mListener.Start();
        }

        /// <summary>
        /// dotnet run --project stubs/Collector -- http://127.0.0.1:5080/
        /// </summary>
        public static void Main(string[] args)
        {
            var collector = new StatsCollector(args[0]);
            Console.WriteLine("Listening on " + args[0]);
            collector.Run(Console.WriteLine);
        }

        /// <summary>
        /// The packets received so far, in the order that they arrived.
        /// </summary>
        public JObject[] Packets
        {
            get
            {
                lock (this.mPackets)
                {
                    return this.mPackets.ToArray();
                }
            }
        }

        /// <summary>
        /// Answers requests until Stop, handing each packet to print as one line.
        /// </summary>
        public void Run(Action<string> print)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.mListener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                // The packet is kept before the answer goes out, so a reader never misses one
                // that the sender has seen answered.
                string line = Read(body);
                context.Response.StatusCode = line != null ? 200 : 400;
                context.Response.Close();
                if (line != null)
                {
                    print(line);
                }
            }
        }

        public void Stop()
        {
            this.mListener.Close();
        }

        /// <summary>
        /// Keeps the packet and gives its line, or null when the body is not a packet.
        /// </summary>
        private string Read(string body)
        {
            if (!body.StartsWith(BODY_PREFIX))
            {
                return null;
            }
            JObject packet;
            try
            {
                packet = JObject.Parse(body.Substring(BODY_PREFIX.Length));
            }
            catch (JsonException)
            {
                return null;
            }
            var transactions = packet["transactions"] as JArray;
            if (transactions == null)
            {
                return null;
            }
            lock (this.mPackets)
            {
                this.mPackets.Add(packet);
            }
            var line = new StringBuilder("sid=" + packet["sid"] + " sequenceId=" + packet["sequenceId"] + " moreData=" + packet["moreData"] + ":");
            foreach (var transaction in transactions)
            {
                line.Append(" [" + transaction["tp"]);
                if (transaction["d"] != null)
                {
                    line.Append(" d=" + transaction["d"]);
                }
                line.Append("]");
            }
            return line.ToString();
        }
    }
}
