/*
 * Starts the driver process: it picks a persistent driver id, ensures one instance per session by
 * replacing older ones, records id and version in environment variables, creates the shared Kiosk
 * and wires its events to DriverHub, then starts background initialisation and runs the Windows
 * Forms message loop. Card reader monitoring starts in the background and, like the
 * single-instance lock, is torn down when the loop ends. Any exception escaping startup is logged,
 * not rethrown.
 */
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using PCSC;
using PCSC.Exceptions;
using PCSC.Monitoring;
using RestSharp.Serialization.Json;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using xyzmo.Sdk.Kiosk;

namespace TeldaBex
{
    static class Program
    {
        /// <summary>
        /// Persisted to an environment variable once the instance lock is held, so later starts can
        /// reuse it.
        /// </summary>
        public static string DriverId { get; set; }
        public static string CurrentUser { get; set; }

        [STAThread]
        static void Main(string[] args)
        {
            var Log = LogManager.GetCurrentClassLogger();

            Log.Info("TeldaBex version " + DriverUtil.Version() + " start!");
            try
            {
                // A "restart" argument only adds a 100 ms pause before the instance checks.
                var restart = Array.IndexOf(args, "restart") >= 0;

                CurrentUser = WindowsIdentity.GetCurrent().Name;
                var oldId = DriverUtil.GetEnvVar("brarerix.TeldaBex.Id");
                var oldVersion = DriverUtil.GetEnvVar("brarerix.TeldaBex.Version");

                // The stored id is reused only while DriverId is empty; otherwise, including when
                // DriverId is already set, a new GUID replaces it.
                if (String.IsNullOrWhiteSpace(DriverId) && !String.IsNullOrWhiteSpace(oldId))
                {
                    DriverId = oldId;
                    Log.Info("Using stored id: " + oldId);
                }
                else
                {
                    DriverId = Guid.NewGuid().ToString();
                    Log.Info("Using new id: " + DriverId);
                }
                Log.Info(String.Format("id: {0} oldId: {1} oldVersion: {2} restart: {3}", DriverId, oldId, oldVersion, restart));

                if (restart)
                {
                    System.Threading.Thread.Sleep(100);
                }

                var version = DriverUtil.Version();

                var random = new Random();

                // If the mutex is held, up to five rounds try to kill older instances; KillOlder
                // returning false means a same or newer version runs, so this process exits.
                // Between rounds it waits 50 to 149 ms at random before trying the mutex again.
                if (!SingleInstance.Start())
                {
                    var retryCount = 5;
                    while (retryCount > 0)
                    {
                        if (!SingleInstance.KillOlder())
                        {
                            Log.Info("Newer or same version detected, exiting.");
                            return;
                        }
                        System.Threading.Thread.Sleep(50 + random.Next(100));
                        if (SingleInstance.Start())
                        {
                            break;
                        }
                        retryCount--;
                    }
                    // Zero is reached only when no round acquired the lock, because a successful
                    // Start leaves the loop through break first.
                    if (retryCount == 0)
                    {
                        throw new TeldaBexException(22, "Unable to aquire lock!");
                    }
                }

                // Written only after the lock is held, so a process that exits above leaves the
                // stored values untouched.
                DriverUtil.SetEnvVar("brarerix.TeldaBex.Id", DriverId);
                DriverUtil.SetEnvVar("brarerix.TeldaBex.Version", version);

                // The finally block releases the card monitor and the mutex once the message loop
                // ends or anything here throws.
                try
                {
                    Kiosk.Current = new Kiosk();
                    Kiosk.Current.Event += DriverHub.KioskEvent;
                    Kiosk.Current.Error += (object sender, Exception ex) =>
                    {
                        DriverHub.KioskEvent("SdkError", ex.ToString(), null);
                    };
                    Kiosk.Current.KioskCode += DriverHub.KioskCode;
                    Kiosk.Current.EndKiosk += DriverHub.EndKiosk;
                    // Each session unlock restarts the kiosk through KioskUtil.
                    SystemEvents.SessionSwitch += (object sender, SessionSwitchEventArgs e) =>
                    {
                        if (e.Reason == SessionSwitchReason.SessionUnlock)
                        {
                            KioskUtil.RestartKiosk(false);
                        }
                    };
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The four startup tasks run alongside the message loop; each catches and logs
                    // its own exceptions so one failure stops neither the others nor the UI.
                    Task.Run(() =>
                    {
                        Log.Info("StartAdvertisement - BEGIN");
                        try
                        {
                            if (Kiosk.IsAvailable())
                            {
                                Kiosk.Current.StartAdvertisement();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                        Log.Info("StartAdvertisement - END");
                    });

                    Task.Run(() =>
                    {
                        Log.Info("WacomPadConnect - BEGIN");
                        try
                        {
                            WacomDriver.Connect(true);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                        Log.Info("WacomPadConnect - END");
                    });

                    Task.Run(() =>
                    {
                        Log.Info("StartCardMonitoring - BEGIN");
                        try
                        {
                            StartCardMonitoring();
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                        Log.Info("StartCardMonitoring - END");
                    });
                    Task.Run(() =>
                    {
                        Log.Info("ListingDisplays - BEGIN");
                        try
                        {
                            KioskUtil.LogDisplays(KioskUtil.AllDisplays());
                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                        Log.Info("ListingDisplays - END");
                    });

                    // Blocks until the application context ends the message loop.
                    Application.Run(new CustomApplicationContext(Program.DriverId));

                }
                finally
                {
                    StopCardMonitoring();
                    SingleInstance.Stop();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Lists readers once at startup and starts monitoring only when at least one exists, so
        /// readers attached later are not watched and monitor stays null. A missing smart card
        /// service is logged at info level, other failures as warnings.
        /// </summary>
        private static void StartCardMonitoring()
        {
            var Log = LogManager.GetCurrentClassLogger();

            string[] readerNames = null;
            try
            {
                using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                {
                    Log.Info("Currently connected readers: ");
                    readerNames = context.GetReaders();
                    foreach (string readerName in readerNames)
                    {
                        Log.Info("\t" + readerName);
                    }
                }
            }
            catch (NoServiceException e)
            {
                Log.Info(e.Message);
            }
            catch (Exception e)
            {
                Log.Warn(e.Message);
            }
            if (readerNames != null && readerNames.Length > 0)
            {
                monitor = MonitorFactory.Instance.Create(SCardScope.System);
                monitor.CardInserted += (Object sender, CardStatusEventArgs e) =>
                {
                    Log.Info("Card inserted: " + e.ReaderName);
                };
                monitor.CardRemoved += (Object sender, CardStatusEventArgs e) =>
                {
                    Log.Info("Card removed: " + e.ReaderName);
                    // Removing a card raises DriverHub.ExitEvent.
                    DriverHub.ExitEvent();
                };
                monitor.MonitorException += (Object sender, PCSCException e) =>
                {
                    Log.Info("Monitor exception: " + e.Message);
                };
                monitor.Start(readerNames);
            }
        }

        private static ISCardMonitor monitor;
        /// <summary>
        /// Does nothing when no monitor was created; cancels a monitor only while it runs, then
        /// disposes it.
        /// </summary>
        private static void StopCardMonitoring()
        {
            if (monitor != null)
            {
                if (monitor.Monitoring)
                {
                    monitor.Cancel();
                }
                monitor.Dispose();
            }
        }
    }
}
