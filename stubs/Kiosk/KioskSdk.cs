// Stand-in for the kiosk SDK client (xyzmo.Sdk.Kiosk): talks to the kiosk program over the named
// pipe "KioskSdk" (on Mono the Unix socket /tmp/CoreFxPipe_KioskSdk) with a line protocol: one line per
// command, fields split by tabs ("\\", "\t", "\n" escaped); the kiosk answers each command with an
// "R" line and sends events as "E<tab>name[<tab>p1[<tab>p2]]". Only the members TeldaBex uses.
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

namespace xyzmo.Sdk.Kiosk
{
    public static class NamedPipe
    {
        public class NamedPipeMissingException : IOException
        {
            public NamedPipeMissingException(string message, Exception inner) : base(message, inner) { }
        }

        public class NamedPipeBusyException : IOException
        {
            public NamedPipeBusyException(string message) : base(message) { }
        }
    }

    public static class KioskProtocol
    {
        public enum Event
        {
            PdfAccept,
            PdfReject,
            SignatureFieldSigned,
            SignatureBiometricVerification,
            SignatureNoSignatureBoxBiometricVerification,
            SignatureSigningFailed,
            SdkError,
            FormScreenReturnCode
        }
    }

    public enum OpenWorkstepMode
    {
        Normal
    }

    public class KioskPage
    {
        public KioskPage(int page, int count)
        {
            Page = page;
            Count = count;
        }

        public int Page { get; }
        public int Count { get; }
    }

    public class KioskTimeoutDescriptor
    {
        public int NoUserinteractionTimeoutInMs { get; set; }
        public int SigFinishTimeoutInMs { get; set; }
        public int SigCancelTimeoutInMs { get; set; }
    }

    public class KioskUrl
    {
    }

    public class KioskServiceReference
    {
        public string Url { get; set; }
        public KioskUrl Proxy { get; set; }
    }

    public class KioskTimestampServiceReference
    {
        public KioskUrl Proxy { get; set; }
    }

    public class KioskMetaData
    {
        public Size DisplaySize { get; set; }
    }

    public class KioskSdk
    {
        public const string PipeName = "KioskSdk";

        public delegate void KioskErrorHandler(object sender, Exception ex);
        public delegate void KioskReconnectHandler(object sender);
        public delegate void KioskEventHandler(object sender, KioskProtocol.Event kioskEvent, string parameter1, string parameter2);

        public event KioskErrorHandler Error;
        public event KioskEventHandler Event;
        public event KioskReconnectHandler Reconnect;

        private readonly object sendLock = new object();
        private readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        private NamedPipeClientStream pipe;
        private StreamWriter writer;
        private BlockingCollection<string[]> replies;
        private volatile bool connected;
        private bool wasConnected;

        public bool Connected => connected;

        public KioskSdk()
        {
            new Thread(() =>
            {
                foreach (var action in events.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Error?.Invoke(this, e);
                    }
                }
            }) { IsBackground = true, Name = "KioskSdk events" }.Start();
        }

        public void Connect()
        {
            lock (sendLock)
            {
                Close();
                var stream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
                string hello;
                try
                {
                    stream.Connect(1000);
                    hello = ReadLine(stream);
                }
                catch (Exception e) when (e is TimeoutException || e is IOException)
                {
                    stream.Dispose();
                    throw new NamedPipe.NamedPipeMissingException("Kiosk pipe '" + PipeName + "' not found", e);
                }
                if (hello != "READY")
                {
                    stream.Dispose();
                    throw new NamedPipe.NamedPipeBusyException("Kiosk pipe '" + PipeName + "' is in use");
                }
                pipe = stream;
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var queue = replies = new BlockingCollection<string[]>();
                connected = true;
                new Thread(() => Receive(stream, queue)) { IsBackground = true, Name = "KioskSdk reader" }.Start();
                if (wasConnected)
                {
                    events.Add(() => Reconnect?.Invoke(this));
                }
                wasConnected = true;
            }
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return bytes.Length > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
                }
                bytes.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private void Receive(Stream stream, BlockingCollection<string[]> queue)
        {
            try
            {
                string line;
                while ((line = ReadLine(stream)) != null)
                {
                    var fields = line.Split('\t').Select(Unescape).ToArray();
                    if (fields[0] == "R")
                    {
                        queue.Add(fields);
                    }
                    else if (fields[0] == "E")
                    {
                        var kioskEvent = (KioskProtocol.Event)Enum.Parse(typeof(KioskProtocol.Event), fields[1]);
                        var p1 = fields.Length > 2 ? fields[2] : null;
                        var p2 = fields.Length > 3 ? fields[3] : null;
                        events.Add(() => Event?.Invoke(this, kioskEvent, p1, p2));
                    }
                }
            }
            catch (Exception e)
            {
                if (pipe == stream)
                {
                    events.Add(() => Error?.Invoke(this, e));
                }
            }
            finally
            {
                if (pipe == stream)
                {
                    connected = false;
                }
                queue.CompleteAdding();
            }
        }

        private static string Escape(string s)
        {
            return s?.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n") ?? "";
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    var c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        private string[] Call(string command, params object[] args)
        {
            lock (sendLock)
            {
                if (!connected)
                {
                    throw new IOException("Not connected to the kiosk");
                }
                writer.WriteLine(string.Join("\t", new[] { command }.Concat(args.Select(a => Escape(Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture))))));
                if (!replies.TryTake(out var reply, 10000))
                {
                    throw new IOException("The kiosk did not answer '" + command + "'");
                }
                return reply;
            }
        }

        public KioskMetaData GetMetaData()
        {
            var reply = Call("GetMetaData");
            if (reply.Length < 3)
            {
                return null;
            }
            return new KioskMetaData { DisplaySize = new Size(int.Parse(reply[1]), int.Parse(reply[2])) };
        }

        public void ShowDefaultAdvertisementScreen()
        {
            Call("ShowDefaultAdvertisementScreen");
        }

        public void SetShowAssistant(bool show)
        {
            Call("SetShowAssistant", show);
        }

        public void CustomFormScreenShow(string screenXml)
        {
            Call("CustomFormScreenShow", screenXml);
        }

        public void WorkstepOpen(string workstepId, OpenWorkstepMode mode, KioskPage page, int pageWidth, double zoom,
            KioskTimeoutDescriptor timeout, bool readOnly, KioskServiceReference service,
            KioskTimestampServiceReference timestampService, bool tabletMode)
        {
            Call("WorkstepOpen", workstepId, mode, page.Page + "/" + page.Count, pageWidth, zoom,
                timeout.NoUserinteractionTimeoutInMs + "/" + timeout.SigFinishTimeoutInMs + "/" + timeout.SigCancelTimeoutInMs,
                readOnly, service.Url, timestampService == null ? "none" : "set", tabletMode);
        }

        public void DocumentFinish()
        {
            Call("DocumentFinish");
        }

        public void DocumentRelease()
        {
            Call("DocumentRelease");
        }

        public void Disconnect()
        {
            lock (sendLock)
            {
                Call("Disconnect");
                Close();
            }
        }

        private void Close()
        {
            connected = false;
            var old = pipe;
            pipe = null;
            old?.Dispose();
        }
    }
}
