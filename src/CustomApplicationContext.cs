/*
 * Runs the program as a tray application. It builds a notify icon with Log and Exit menu items,
 * then starts two local HTTP servers. A Nancy broker host takes the first free channel path under
 * port 8009 and starts before the constructor returns. An OWIN web app on port 8008, optionally
 * under a driver-id path, starts on a background task. Dispose releases the icon's container and
 * both hosts. Leaving the message loop, whether from Exit or because the OWIN app could not start,
 * may first start the kiosk advertisement and then hides the icon.
 */
using Microsoft.Owin.Hosting;
using NLog;
using NLog.Targets;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Nancy.Hosting.Self;
using System.Dynamic;

namespace TeldaBex
{
    public class CustomApplicationContext : ApplicationContext
    {
        private const string ServerURI = "http://localhost:8008";
        private const string BrokerServerURI = "http://localhost:8009";
        /// <summary>
        /// Number of broker channel paths tried, so channels 0 through 31.
        /// </summary>
        private const int brokerScanRange = 32;

        private static readonly string IconFileName = "icon.ico";
        private static readonly string DefaultTooltip = "TeldaBex";

        private IContainer components;
        private NotifyIcon notifyIcon;
        /// <summary>
        /// May be null, in which case neither the tooltip nor the OWIN address gets a suffix.
        /// </summary>
        private readonly string driverId;

        private readonly Logger Log = LogManager.GetCurrentClassLogger();

        private IDisposable SignalR { get; set; }
        private NancyHost BrokerHost { get; set; }

        public CustomApplicationContext(string driverId)
        {
            this.driverId = driverId;
            InitializeContext();
        }

        private void InitializeContext()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;
            // E.g. driverId "7" gives the tooltip "TeldaBex - 7", and null gives plain "TeldaBex".
            string subDriverTooltip = driverId != null ? " - " + driverId : "";
            string notifyIconToolTip = DefaultTooltip + subDriverTooltip;

            components = new Container();
            notifyIcon = new NotifyIcon(components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = new Icon(path + IconFileName),
                Text = notifyIconToolTip,
                Visible = true
            };

            var logItem = new ToolStripMenuItem("&Log");
            logItem.Click += new EventHandler(logItem_Click);
            notifyIcon.ContextMenuStrip.Items.Add(logItem);

            var exitItem = new ToolStripMenuItem("&Exit");
            exitItem.Click += new EventHandler(exitItem_Click);
            notifyIcon.ContextMenuStrip.Items.Add(exitItem);

            // The broker host is found synchronously. The OWIN app starts on a thread-pool thread,
            // so the constructor does not wait for it.
            StartBrokerServer();
            Task.Run(() =>
            {
                StartServer();
            });
        }

        private void StartServer()
        {
            string uri;
            if (driverId != null)
            {
                uri = ServerURI + "/" + driverId;
            }
            else
            {
                uri = ServerURI;
            }
            
            // A TargetInvocationException from WebApp.Start is treated as the address being taken,
            // and the whole application then leaves its message loop.
            try
            {
                SignalR = WebApp.Start(uri);
            }
            catch (TargetInvocationException)
            {
                Log.Warn("Server failed to start. A server is already running on " + uri);
                this.ExitThread();
                return;
            }

            Log.Info("Server started at " + uri);
        }

        private void StartBrokerServer()
        {
            var config = new HostConfiguration
            {
                RewriteLocalhost = false
            };

            Uri uri = null;
            for (int i = 0; i < brokerScanRange; i++)
            {
                uri = new Uri(string.Format("{0}/{1}/", BrokerServerURI, i));
                try
                {
                    Log.Info(string.Format("Trying channel {0} on {1} ...", i, uri.AbsoluteUri));
                    BrokerHost = new NancyHost(config, uri);

                    BrokerHost.Start();
                    Log.Info(string.Format("Found channel {0} on {1} .", i, uri.AbsoluteUri));
                }
                catch (HttpListenerException)
                {
                    Log.Info(string.Format("Channel {0} on {1} is not free.", i, uri.AbsoluteUri));
                    BrokerHost?.Dispose();
                    BrokerHost = null;
                    continue;
                }
                // Reached only after a successful Start, so BrokerHost stays set to the working
                // host.
                break;
            }

            // If all 32 channels fail, BrokerHost is null here, so only an error is logged and the
            // tray application keeps running.
            if (BrokerHost != null && uri != null)
            {
                Log.Info("Broker server started at " + uri.AbsoluteUri);
            } else
            {
                Log.Error("Broker server failed to start!");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                SignalR?.Dispose();
                BrokerHost?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void exitItem_Click(object sender, EventArgs e)
        {
            this.ExitThread();
        }

        /// <summary>
        /// Finds the NLog target named "logfile" and renders its file-name layout at the current
        /// time, so a date-based name resolves to the current file. Process.Start then opens that
        /// file with the shell's associated program, and nothing happens if the file does not exist
        /// yet.
        /// </summary>
        private void logItem_Click(object sender, EventArgs e)
        {
            FileTarget target = (FileTarget)LogManager.Configuration.FindTargetByName("logfile");
            var logEventInfo = new LogEventInfo { TimeStamp = DateTime.Now };
            string fileName = target.FileName.Render(logEventInfo);
            if (File.Exists(fileName))
            {
                Process.Start(fileName);
            }
        }

        /// <summary>
        /// Called when the message loop ends through ExitThread. The icon is hidden so it does not
        /// stay in the tray after exit.
        /// </summary>
        protected override void ExitThreadCore()
        {
            if (Kiosk.IsAvailable())
            {
                Kiosk.Current.StartAdvertisement();
            }

            this.notifyIcon.Visible = false;

            base.ExitThreadCore();
        }
        

    }
}
