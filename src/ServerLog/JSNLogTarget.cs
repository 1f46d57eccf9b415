/*
 * An NLog target that sends log events to a JSNLog-style HTTP endpoint in batches. Write renders
 * each event, wraps it as an AppEvent inside a JSNLogEvent and adds it to a bounded queue. A timer
 * takes batches off the queue and posts them to the static Url. InitializeTarget creates the
 * client, queue and timer, and CloseTarget disposes them.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace TeldaBex.ServerLog
{
    /// <summary>
    /// Registers the target under the name "JSNLog" for NLog configuration.
    /// </summary>
    [Target("JSNLog")]
    public class JSNLogTarget : TargetWithLayout
    {
        /// <summary>
        /// Shared by every instance and set from outside. While it is blank, ticks send nothing and
        /// the queue keeps filling, dropping the oldest events once full.
        /// </summary>
        public static string Url = "";
        /// <summary>
        /// Used as the workstep id of an event unless the log call passes one as its first
        /// parameter.
        /// </summary>
        public static string WorkstepId = "";
        HttpClient Client;
        BoundedQueue<JSNLogEvent> EventQueue;
        System.Timers.Timer SendTimer;

        /// <summary>
        /// Maps NLog levels to the numeric JSNLog levels sent in the "l" field.
        /// </summary>
        static IDictionary<LogLevel, int> LevelFromLogLevel = new Dictionary<LogLevel, int>() {
            { LogLevel.Trace, 1000},
            { LogLevel.Debug, 2000},
            { LogLevel.Info, 3000},
            { LogLevel.Warn, 4000},
            { LogLevel.Error, 5000},
            { LogLevel.Fatal, 6000},
        };

        void SetupSendTimer() {


            // The interval comes from settings, in milliseconds.
            SendTimer = new System.Timers.Timer(Properties.Settings.Default.ServerLogIntervalMs);
            SendTimer.Elapsed += (object source, System.Timers.ElapsedEventArgs e) =>
            {
                // AutoReset ticks keep firing while an earlier send is still running; TryEnter
                // makes an overlapping tick skip its turn instead of waiting.
                if(System.Threading.Monitor.TryEnter(SendTimer))
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(Url))
                        {
                            SendEvents();
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(SendTimer);
                    }
                }
            };
            SendTimer.AutoReset = true;
            SendTimer.Enabled = true;
        }

        void SendEvents()
        {
            // At most one batch is sent per tick. An empty queue still posts a request with an
            // empty "lg" list. NLog calls Write under SyncRoot, so the queue is taken under it too.
            IEnumerable<JSNLogEvent> events;
            lock (SyncRoot)
            {
                events = EventQueue.Dequeue(Properties.Settings.Default.ServerLogBatchSize);
            }
            var json = new JSNLogRequest(events).ToJson();
            // Blocks until the post completes. Dequeued events are not put back, so a batch whose
            // post fails is not sent again.
            _ = Client.PostAsync(Url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            Client = new HttpClient();
            EventQueue = new BoundedQueue<JSNLogEvent>(Properties.Settings.Default.ServerLogQueueSize);
            SetupSendTimer();
        }

        protected override void CloseTarget()
        {
            if(Client != null)
            {
                Client.Dispose();
            }
            if(SendTimer != null)
            {
                // Stopped before disposal so no further ticks start.
                SendTimer.Stop();
                SendTimer.Dispose();
            }
            base.CloseTarget();
        }

        protected override void Write(LogEventInfo logEvent)
        {
            var message = new AppEvent(this.RenderLogEvent(Layout, logEvent));
            if (logEvent.Exception != null)
            {
                var e = logEvent.Exception;
                message.Exception = $"{e.GetType().FullName}: {e.Message} - {e.StackTrace}";
            }
            message.WorkstepId = WorkstepId;
            // The first log parameter overrides the static WorkstepId; a null parameter gives an
            // empty id. Example: logger.Info("step {0}", "ws1") tags the event with "ws1".
            if (logEvent.Parameters != null && logEvent.Parameters.Length > 0) {
                message.WorkstepId = (logEvent.Parameters[0] ?? "").ToString();
            }

            EventQueue.Enqueue(new JSNLogEvent(message, LevelFromLogLevel[logEvent.Level]));
        }
    }

    /*
    {
			"r": "f5f133a0-5fa4-42ff-8a13-f1bc7a81176a",
			"lg": [
				{
					"l": 3000,
					"m": "My log message goes here.",
					"n": "console",
					"t": 1234584055892,
					"u": 1
				},
				{
					"l": 4000,
					"m": "Some other log message.",
					"n": "window",
					"t": 1234584055892,
					"u": 2
				}
			]
		}
    */
}
