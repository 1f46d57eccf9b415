/*
 * Defines the payload shapes for the JSNLog endpoint and the queue that holds them. AppEvent
 * carries the application fields and is serialized to JSON. That JSON string becomes the "m" field
 * of a JSNLogEvent, and JSNLogRequest lists such events under "lg". BoundedQueue keeps only the
 * newest items up to its capacity and has no locking of its own.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace TeldaBex.ServerLog
{
    public class AppEvent {
        public string Message { get; set; } = "";
        public string Context { get; set; } = "Driver";
        public string Version { get; set; } = DriverVersion;
        public string Exception { get; set; } = "";
        public string Hardware { get; set; } = DriverHw;
        public string User { get; set; } = DriverUser;
        public string WorkstepId { get; set; } = "";

        /// <summary>
        /// Static field initializers run before any instance constructor, so these are set when the
        /// property initializers read them. They are computed once per process.
        /// </summary>
        static string DriverVersion = DriverUtil.Version();
        static string DriverHw = DriverUtil.UserId();
        static string DriverUser = DriverUtil.GetUserName();

        public AppEvent(string message)
        {
            Message = message;            
        }

        public string ToJson()
        {
            return JsonSerializer.Serialize<AppEvent>(this);
        }
    }


    public class BoundedQueue<T>
    {
        private readonly int Capacity;
        private readonly Queue<T> Queue;
        public BoundedQueue(int capacity)
        {
            this.Queue = new Queue<T>();
            this.Capacity = capacity;
        }

        public void Enqueue(T item)
        {
            // When full, the oldest item is dropped first. Example: with capacity 3 holding a, b,
            // c, enqueuing d leaves b, c, d.
            if (Queue.Count == Capacity) { Queue.Dequeue(); }
            Queue.Enqueue(item);
        }

        /// <summary>
        /// Throws on an empty queue, as Queue&lt;T&gt;.Dequeue does.
        /// </summary>
        public T Dequeue()
        {
            return Queue.Dequeue();
        }

        /// <summary>
        /// Returns up to size items, oldest first. There are fewer if the queue runs out, and none
        /// for a size of zero or below.
        /// </summary>
        public IEnumerable<T> Dequeue(int size)
        {
            var result = new List<T>();
            for (var i = 0; i < size && 0 < Queue.Count; i++)
            {
                result.Add(Dequeue());
            }
            return result;
        }

        public int Count { get => Queue.Count; }

        public T[] ToArray()
        {
            return Queue.ToArray();
        }

        public void Clear()
        {
            Queue.Clear();
        }

    }

    public class JSNLogEvent
    {

        /// <summary>
        /// No constructor sets the id, so it stays 0 unless assigned.
        /// </summary>
        [JsonPropertyName("u")]
        public long Id { get; set; }
        [JsonPropertyName("l")]
        public int Level { get; set; } = 3000;
        [JsonPropertyName("m")]
        public string Message { get; set; } = "";
        [JsonPropertyName("n")]
        public string LoggerName { get; set; } = "";
        /// <summary>
        /// Taken when the event is created, i.e. when it is queued, not when it is sent;
        /// ToUnixTimeMilliseconds gives milliseconds since the Unix epoch in UTC.
        /// </summary>
        [JsonPropertyName("t")]
        public long Timestamp { get; set; } = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();

        public JSNLogEvent(string message, int level = 3000)
        {
            // The text is wrapped in a new AppEvent, so "m" holds AppEvent JSON as a string, the
            // same shape as the other constructor produces.
            Message = new AppEvent(message).ToJson();
            Level = level;
        }

        public JSNLogEvent(AppEvent message, int level = 3000)
        {
            Message = message.ToJson();
            Level = level;
        }
    }

    public class JSNLogRequest
    {
        /// <summary>
        /// Neither constructor sets the id, so it is sent as an empty string unless assigned.
        /// </summary>
        [JsonPropertyName("r")]
        public string Id { get; set; } = "";
        [JsonPropertyName("lg")]
        public List<JSNLogEvent> Events { get; set; } = new List<JSNLogEvent>();

        public JSNLogRequest(string message, int level = 3000)
        {
            Events.Add(new JSNLogEvent(message, level));
        }

        public JSNLogRequest(IEnumerable<JSNLogEvent> events)
        {
            Events.AddRange(events);
        }

        public string ToJson()
        {
            return JsonSerializer.Serialize<JSNLogRequest>(this);
        }
    }
}
