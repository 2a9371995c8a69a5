/*
 * Merges items from several RSS feeds into one feed file and serves that file over HTTP. Main
 * reads settings, starts a timer that runs UpdateFeed at once and then every refreshDelay seconds,
 * and then answers each HTTP request with the current merged file. UpdateFeed downloads each
 * configured feed, keeps up to sourceFeedLimit items from each, and overwrites the output file.
 * The shared _lock keeps a rewrite and a read of that file from overlapping. Requests that come
 * before the first write, or whose read fails, get a 404.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using System.Diagnostics;

namespace rssWeave
{
    public class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static string FILENAME = "rssWeave.xml";
        static string SETTINGS_FILENAME = "rssWeaveSettings.xml";
        /// <summary>
        /// Held by UpdateFeed while it rewrites the output file and by Main while it copies that
        /// file to a response, so a response never reads a half-written file.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Rss, Channel and Item are used both to read source feeds and to write the merged one, so
        /// elements of a source item that Item does not declare are not kept.
        /// </summary>
        [XmlRoot("rss")]
        public class Rss {
            [XmlAttribute()]
            public string version = "2.0";
            public Channel channel = new Channel();
        }

        [XmlRoot("channel")]
        public class Channel {
            public string title;
            public string link;
            public string description;

            /// <summary>
            /// Writes each item as a direct &lt;item&gt; child of &lt;channel&gt;, with no wrapper
            /// element, as RSS expects.
            /// </summary>
            [XmlElement(ElementName = "item")]
            public List<Item> items = new List<Item>();
        } 

        public class Item {
            public string title;
            public string link;
            public string guid;
            public string description;
            public string pubDate;
        }

        public class Torrent {
            public string filename;
            public string magnetURI;
        }

        [Serializable()]
        [XmlRoot("rssWeave")]
        public class RssWeaveSettings
        {
            public string url;
            
            [XmlArrayItem("feeds")]
            [XmlArrayItem("feed", typeof(string))]    
            public List<string> feeds = new List<string>();
            
            public long refreshDelay;
            public long sourceFeedLimit;
        }



        /// <summary>
        /// Timer callback whose state is the settings object passed to the Timer. The file is
        /// written only after every feed has loaded, so any failing feed aborts the whole pass and
        /// leaves the previous file as it was.
        /// </summary>
        static void UpdateFeed(Object state)
        {
            RssWeaveSettings settings = (RssWeaveSettings)state;

            try
            {
                log.Info("Updating RSS feed");
                
                Stopwatch watch = Stopwatch.StartNew();
                
                Rss merged = new Rss();
                merged.channel.title = "rssWeave Feed";
                merged.channel.description = "Merged feed from rssWeave";
                merged.channel.link = settings.url;

                XmlSerializer serializer = new XmlSerializer(typeof(Rss));

                // Feeds are fetched one after another, and their items are appended in that order
                // with no sorting or removal of duplicates.
                foreach (string url in settings.feeds) {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    Rss rss;
                    // DTDs are ignored and no resolver is set, so external entities in a source
                    // feed are not fetched.
                    using (WebResponse response = request.GetResponse())
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                    {
                        rss = (Rss)serializer.Deserialize(reader);
                    }

                    int itemCount = 0;
                    
                    // With sourceFeedLimit 10, a source of 25 items gives 10 and a source of 3
                    // gives 3. A limit of 0 or less takes nothing from any feed.
                    for(; itemCount<rss.channel.items.Count; itemCount++) {
                        if(itemCount >= settings.sourceFeedLimit) {
                            break;
                        }

                        merged.channel.items.Add(rss.channel.items[itemCount]);
                    }

                    if (itemCount == 0) {
                        log.WarnFormat("WARNING: No results found for {0}", url);
                    }
                }
                
                lock(_lock) {
                    // FileMode.Create truncates an existing file, which is why the write stays
                    // inside the lock.
                    using (FileStream stream = new FileStream(Path.Combine(Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName, FILENAME), FileMode.Create)) {
                        serializer.Serialize(stream, merged);
                    }
                }

                watch.Stop();

                log.InfoFormat("RSS feed updated ({0} feeds added in {1})", merged.channel.items.Count, watch.Elapsed.ToString());
            }
            catch (Exception ex)
            {
                log.ErrorFormat("ERROR: {0}\n", ex);
            }
        }

        static void Main(string[] args)
        {
            try
            {
                // Settings are read once, so edits take effect only after a restart.
                // System.Threading.Timer can start a new callback while a slow one is still
                // running, and only the file write is serialized.
                RssWeaveSettings settings = ReadSettings();
                
                
                // update the feed every refreshDelay seconds
                Timer rssUpdateTimer = new Timer(UpdateFeed, settings, 0, settings.refreshDelay * 1000);

                using (HttpListener listener = new HttpListener())
                {
                    listener.Prefixes.Add(settings.url);
                    listener.Start();

                    try
                    {
                        log.InfoFormat("Listening on {0}", settings.url);
                        
                        while (true)
                        {
                            // Blocks until a request arrives. Requests are served one at a time on
                            // this thread, whatever their path.
                            HttpListenerContext context = listener.GetContext();
                            HttpListenerResponse response = context.Response;
                            
                            log.Info("Serving HTTP request for RSS feed");
                            
                            try
                            {
                                lock (_lock) {
                                    // FileMode.Open throws if no update has written the file yet.
                                    // The catch below turns that into a 404.
                                    using (FileStream stream = new FileStream(Path.Combine(Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName, FILENAME), FileMode.Open)) {
                                        response.ContentLength64 = stream.Length;
                                        stream.CopyTo(response.OutputStream);
                                        response.OutputStream.Close();
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                response.StatusCode = 404;
                                response.Close();
                            }
                        }
                    }
                    finally
                    {
                        listener.Stop();
                        // Keeps the timer referenced so it is not collected and stopped. The loop
                        // has no exit, so this runs only when an exception escapes.
                        GC.KeepAlive(rssUpdateTimer);
                    }
                }
            }
            catch (Exception ex)
            {
                log.FatalFormat("FATAL: {0}\n", ex);
                throw;
            }
        }

        /// <summary>
        /// Loads the settings file from the entry assembly's folder, not the working directory. A
        /// missing or malformed file throws, which Main logs as fatal and rethrows.
        /// </summary>
        static RssWeaveSettings ReadSettings() {
            using(StreamReader reader = new StreamReader(Path.Combine(Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName, SETTINGS_FILENAME)))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(RssWeaveSettings));
                return (RssWeaveSettings)serializer.Deserialize(reader);   
            }
        }
    }
}
