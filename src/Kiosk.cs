/*
 * Wraps a kiosk SDK connection that shows advertisement, signing and a custom numeric keypad
 * screen on a signature display, and turns the SDK's events into this class's own events. Every
 * public operation first runs ConnectSdk, which reconnects on demand and returns exactly "OK" only
 * when a device reports metadata; callers get that status string back. A shared lock serialises
 * SDK calls from the public methods and from the event handler. The keypad keeps typed digits in
 * the value field and redraws the prepared template on each key event until OK raises KioskCode.
 * One process-wide instance is held in Current and checked by IsAvailable.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using xyzmo.Sdk.Kiosk;
using static xyzmo.Sdk.Kiosk.KioskProtocol;

namespace TeldaBex
{
    public class Kiosk : IDisposable
    {
        /// <summary>
        /// Single shared instance consulted by IsAvailable; while it is null, IsAvailable reports
        /// false.
        /// </summary>
        public static Kiosk Current { get; set; }

        private readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor and used for the object's lifetime; Dispose disconnects
        /// it.
        /// </summary>
        private readonly KioskSdk Sdk;
        /// <summary>
        /// Keypad screen XML with every layout placeholder already filled by StartCodeInput,
        /// leaving only ###txt### to be replaced on each redraw.
        /// </summary>
        private string templateXml = "";
        private bool masked;
        private int maxLength;
        /// <summary>
        /// Digits typed so far on the keypad; cleared by StartCodeInput and after each OK.
        /// </summary>
        private string value = "";
        /// <summary>
        /// Guards every SDK call. The public methods take it and then call ConnectSdk, which takes
        /// it again; this works because a C# lock is reentrant on the same thread.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Passed to WorkstepOpen for every signing session.
        /// </summary>
        private readonly KioskTimeoutDescriptor Timeout = new KioskTimeoutDescriptor
        {
            NoUserinteractionTimeoutInMs = 30 * 1000, // 30 sekund
            SigFinishTimeoutInMs = 0,
            SigCancelTimeoutInMs = 15 * 1000, // 15 sekund
        };
        private readonly KioskTimestampServiceReference Timestamp = new KioskTimestampServiceReference()
        {
            Proxy = new KioskUrl()
        };

        /// <summary>
        /// Display width minus 198 pixels, or 0 when ConnectSdk does not return exactly "OK" or
        /// metadata is null; a 1280-pixel display gives 1082. Every read runs a connection check.
        /// </summary>
        private int PageWidth => (ConnectSdk() != "OK") ? 0 : Sdk.GetMetaData()?.DisplaySize.Width - 198 ?? 0;

        public delegate void CodeEventHandler(string value);
        public event CodeEventHandler KioskCode;
        public event KioskEventHandler Event;
        public delegate void KioskEventHandler(string kioskEvent, string parameter1, string parameter2);
        public delegate void EndKioskHandler(bool accept);
        public event EndKioskHandler EndKiosk;
        public event KioskSdk.KioskErrorHandler Error;
        public event KioskSdk.KioskReconnectHandler Reconnect;

        /// <summary>
        /// Forwards SDK errors and reconnects straight to this object's events and routes SDK
        /// events through sdk_Event; no connection is made here.
        /// </summary>
        public Kiosk()
        {
            Sdk = new KioskSdk();
            Sdk.Error += (sender, ex) => Error?.Invoke(sender, ex);
            Sdk.Event += sdk_Event;
            Sdk.Reconnect += sender => Reconnect?.Invoke(sender);
        }

        /// <summary>
        /// True when at least one process with the kiosk SDK's process name is running; no pipe is
        /// touched.
        /// </summary>
        private static bool IsKioskSdkRunning()
        {
            var processes = System.Diagnostics.Process.GetProcessesByName("SIGNificant Kiosk SDK");
            return processes.Length > 0;
        }

        private bool IsKioskDeviceAvailable()
        {
            return ConnectSdk() == "OK";
        }

        /// <summary>
        /// Checks cheapest first: the SDK process must run, Current must be set, and only then is a
        /// connection tried, so no connection is attempted while the SDK process is absent.
        /// </summary>
        public static bool IsAvailable()
        {
            return IsKioskSdkRunning() && Current != null && Current.IsKioskDeviceAvailable();
        }

        /// <summary>
        /// Last successful ConnectSdk status written to the log, so repeated successful checks log
        /// only when the status changes.
        /// </summary>
        private string LastConnectSdkLog = "";

        /// <summary>
        /// Runs on whatever thread the SDK raises events on; after the case-specific work it always
        /// forwards the event name and both parameters to Event.
        /// </summary>
        private void sdk_Event(object sender, KioskProtocol.Event kioskEvent, string parameter1, string parameter2)
        {
            switch (kioskEvent)
            {
                // Accept and reject both return the display to advertisement and release the
                // document before EndKiosk reports the outcome.
                case KioskProtocol.Event.PdfAccept:
                    sdkFinished();
                    Log.Info("PdfAccept");
                    EndKiosk(true);
                    break;
                case KioskProtocol.Event.PdfReject:
                    sdkFinished();
                    Log.Info("PdfReject");
                    EndKiosk(false);
                    break;
                case KioskProtocol.Event.SignatureFieldSigned:
                    Log.Info("Signature field signed: '" + parameter1 + "'");
                    // With auto-finish enabled in the environment variable, the first signed field
                    // finishes and releases the document and reports acceptance without waiting
                    // for an explicit accept.
                    if (DriverUtil.GetEnvVar("brarerix.TeldaBex.AutoFinish") == "True")
                    {
                        sdkFinishDocument();
                        sdkFinished();
                        EndKiosk(true);
                    }
                    break;
                case KioskProtocol.Event.SignatureBiometricVerification:
                    Log.Info("Biometric verification of UID'" + parameter1 + "' was successfull");
                    break;
                case KioskProtocol.Event.SignatureNoSignatureBoxBiometricVerification:
                    Log.Info("Biometric verification of UID '" + parameter1 + "' failed");
                    break;
                case KioskProtocol.Event.SignatureSigningFailed:
                    Log.Info("Signing of signature field failed");
                    break;

                case KioskProtocol.Event.SdkError:
                    Log.Error(parameter1 ?? "");
                    break;

                // parameter1 is the pressed key: "C" removes the last digit, "OK" hands the digits
                // to KioskCode and clears them, a single digit is appended only while fewer than
                // maxLength are held, and anything else changes nothing. The screen is redrawn in
                // every case; with maxLength 4 and "1234" held, a further "5" is ignored but the
                // screen still redraws.
                case KioskProtocol.Event.FormScreenReturnCode:
                    Log.Info("Form accept: '" + parameter1 + "'");
                    if (parameter1 == "C")
                    {
                        if (value.Length > 0) value = value.Substring(0, value.Length - 1);
                    }
                    else if (parameter1 == "OK")
                    {
                        KioskCode(value);
                        value = "";
                    }
                    else if (parameter1.Length == 1 && "0123456789".Contains(parameter1) && value.Length < maxLength)
                    {
                        value += parameter1;
                    }

                    // Masked input shows one asterisk per digit, so "123" appears as "***".
                    var txt = value;
                    if (masked)
                    {
                        txt = "".PadLeft(value.Length, '*');
                    }
                    var screenxml = templateXml.Replace("###txt###", txt);
                    sdkCustomFormScreen(screenxml);
                    break;
                default:
                    Log.Info(String.Format("Default: {0}", kioskEvent));
                    break;
            }
            Event(kioskEvent.ToString(), parameter1, parameter2);
        }

        private void sdkCustomFormScreen(string screenXml)
        {
            lock (lockObject)
            {
                Sdk.CustomFormScreenShow(screenXml);
            }
        }

        /// <summary>
        /// Returns the display to advertisement and then releases the document, under the lock so
        /// no other SDK call can interleave.
        /// </summary>
        private void sdkFinished()
        {
            lock (lockObject)
            {
                Sdk.ShowDefaultAdvertisementScreen();
                Sdk.DocumentRelease();
            }
        }

        private void sdkFinishDocument()
        {
            lock (lockObject)
            {
                Sdk.DocumentFinish();
            }
        }

        /// <summary>
        /// Connects only when not already connected, then treats missing metadata as connected
        /// without a signing device; that status still begins with "OK", but callers comparing
        /// against exactly "OK" treat it as unavailable. Missing or busy named pipe exceptions
        /// become status strings; any other exception propagates to the caller.
        /// </summary>
        private string ConnectSdk()
        {
            lock (lockObject)
            {
                var result = "OK";
                try
                {
                    if (!Sdk.Connected)
                    {
                        Sdk.Connect();
                    }
                    if (Sdk.GetMetaData() == null)
                    {
                        result = "OK, ali ni podpisne naprave!";
                    }
                }
                catch (NamedPipe.NamedPipeMissingException)
                {
                    result = "Povezava s SDK ni uspela - preverite, ali 'SIGNificant Kiosk SDK' dela!";
                }
                catch (NamedPipe.NamedPipeBusyException)
                {
                    result = "Povezava s SDK ni uspela - preverite, ali je druga aplikacija povezana z 'SIGNificant Kiosk SDK'.";
                }
                // Success statuses are logged once per change through LastConnectSdkLog, while
                // failure statuses are logged on every call.
                if (result.StartsWith("OK"))
                {
                    if (result != LastConnectSdkLog)
                    {
                        Log.Info("ConnectSdk: " + result);
                        LastConnectSdkLog = result;
                    }
                }
                else
                {
                    Log.Error("ConnectSdk: " + result);
                }
                return result;
            }
        }

        /// <summary>
        /// Turns the SDK assistant on only when fully connected; the status is returned either way
        /// and logged at error level unless it is exactly "OK".
        /// </summary>
        public string KioskViewOn()
        {
            lock (lockObject)
            {
                var result = ConnectSdk();
                if (result == "OK")
                {
                    Sdk.SetShowAssistant(true);
                }
                Log.Log(result == "OK" ? LogLevel.Info : LogLevel.Error, "KioskViewOn: " + result);
                return result;
            }
        }

        /// <summary>
        /// Mirror of KioskViewOn that turns the assistant off.
        /// </summary>
        public string KioskViewOff()
        {
            lock (lockObject)
            {
                var result = ConnectSdk();
                if (result == "OK")
                {
                    Sdk.SetShowAssistant(false);
                }
                Log.Log(result == "OK" ? LogLevel.Info : LogLevel.Error, "KioskViewOff: " + result);
                return result;
            }
        }

        public string StartAdvertisement()
        {
            lock (lockObject)
            {
                var result = ConnectSdk();
                if (result == "OK")
                {
                    Sdk.ShowDefaultAdvertisementScreen();
                }
                Log.Log(result == "OK" ? LogLevel.Info : LogLevel.Error, "StartAdvertisement: " + result);
                return result;
            }
        }

        /// <summary>
        /// Returns as soon as the connection check finishes. The workstep is opened on a separate
        /// thread, so the lock is not held while WorkstepOpen runs, and a failure there surfaces
        /// through Error rather than the return value; "OK" means only that the SDK was reachable.
        /// </summary>
        public string StartSigning(string workstepId, string url)
        {
            lock (lockObject)
            {
                var result = ConnectSdk();
                if (result == "OK")
                {
                    new Thread(() =>
                    {
                        try
                        {
                            // PageWidth is read inside the thread, so it runs its own connection
                            // check when the thread starts.
                            Sdk.WorkstepOpen(
                                workstepId,
                                OpenWorkstepMode.Normal,
                                new KioskPage(1, 1),
                                PageWidth,
                                1.5,
                                Timeout,
                                false,
                                new KioskServiceReference()
                                {
                                    Url = url,
                                    Proxy = new KioskUrl()
                                },
                                null,
                                false
                            );
                        }
                        catch (Exception e)
                        {
                            Error(this, e);
                        }
                    }).Start();
                }
                Log.Log(result == "OK" ? LogLevel.Info : LogLevel.Error, "StartSigning: " + result);
                return result;
            }
        }

        /// <summary>
        /// Stores the mask flag and length limit that the FormScreenReturnCode handler reads,
        /// clears the digits, builds the keypad layout for the current display from the resource
        /// template and shows it with an empty code field. GetMetaData was non-null when ConnectSdk
        /// returned exactly "OK".
        /// </summary>
        public string StartCodeInput(bool masked, int maxLength)
        {
            lock (lockObject)
            {
                var result = ConnectSdk();
                if (result == "OK")
                {
                    var display = Sdk.GetMetaData().DisplaySize;
                    this.masked = masked;
                    this.maxLength = maxLength;
                    var resources = Path.Combine(DriverUtil.BaseDir, "Resources");
                    value = "";

                    // Unscaled keypad size in pixels, fitted inside the display below.
                    var keyboardWidth = 570;
                    var keyboardHeight = 950;
                    var scale = 1.0;

                    // When the keypad does not fit, it is shrunk by the tighter of the two ratios,
                    // reduced by 0.05 and kept at least 0.2. For a 480x800 display both ratios are
                    // about 0.842, scale becomes about 0.792 and the keypad 451x752.
                    if (keyboardWidth > display.Width || keyboardHeight > display.Height)
                    {
                        scale = Math.Min((double)display.Width / keyboardWidth, (double)display.Height / keyboardHeight);
                        scale -= 0.05;
                        scale = Math.Max(0.2, scale);
                        keyboardWidth = (int)Math.Floor(keyboardWidth * scale);
                        keyboardHeight = (int)Math.Floor(keyboardHeight * scale);
                    }

                    // Buttons
                    var buttonSize = keyboardHeight / 6;
                    // Keypad height is six button heights and the gap a third of a button:
                    // unscaled 158-pixel buttons with 52-pixel gaps, or 125 and 41 in the 480x800
                    // example.
                    var buttonGap = buttonSize / 3;

                    // Button size less 64 scaled pixels: 94 unscaled, 74 in the 480x800 example.
                    var fontSize = (int)Math.Round(buttonSize - 64 * scale);

                    // The keypad block is centred; the code field takes the first button height at
                    // codeY, and the four button rows follow, each one button plus one gap below
                    // the previous.
                    var topRowY = (display.Height - keyboardHeight) / 2 + buttonSize;
                    var secondRowY = (display.Height - keyboardHeight) / 2 + 2 * buttonSize + buttonGap;
                    var thirdRowY = (display.Height - keyboardHeight) / 2 + 3 * buttonSize + 2 * buttonGap;
                    var fourthRowY = (display.Height - keyboardHeight) / 2 + 4 * buttonSize + 3 * buttonGap;

                    var firstColumnX = (display.Width - keyboardWidth) / 2;
                    var secondColumnX = (display.Width - keyboardWidth) / 2 + buttonSize + buttonGap;
                    var thirdColumnX = (display.Width - keyboardWidth) / 2 + 2 * buttonSize + 2 * buttonGap;

                    var codeX = (display.Width - keyboardWidth) / 2;
                    var codeY = (display.Height - keyboardHeight) / 2;

                    // Placeholders are filled once per call; ###txt### stays so the event handler
                    // can substitute the current digits on each redraw. Image paths point into the
                    // Resources folder under DriverUtil.BaseDir.
                    templateXml = File.ReadAllText(Path.Combine(resources, "keyboard-universal.xml"))
                        .Replace("###back-arrow###", Path.Combine(resources, "arrow-150.png"))
                        .Replace("###checkmark-ok###", Path.Combine(resources, "check-mark-150.png"))
                        .Replace("###font-size###", fontSize.ToString())
                        .Replace("###codeX###", codeX.ToString())
                        .Replace("###codeY###", codeY.ToString())
                        .Replace("###codeW###", keyboardWidth.ToString())
                        .Replace("###codeH###", buttonSize.ToString())
                        .Replace("###buttonsize###", buttonSize.ToString())
                        .Replace("###firstColumnX###", firstColumnX.ToString())
                        .Replace("###secondColumnX###", secondColumnX.ToString())
                        .Replace("###thirdColumnX###", thirdColumnX.ToString())
                        .Replace("###firstRowY###", topRowY.ToString())
                        .Replace("###secondRowY###", secondRowY.ToString())
                        .Replace("###thirdRowY###", thirdRowY.ToString())
                        .Replace("###fourthRowY###", fourthRowY.ToString());

                    Sdk.CustomFormScreenShow(
                        templateXml.Replace("###txt###", value)
                    );
                }
                Log.Log(result == "OK" ? LogLevel.Info : LogLevel.Error, "StartCodeInput: " + result);
                return result;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnects only on explicit disposal; the event subscriptions on Sdk remain.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Sdk.Connected) Sdk.Disconnect();
            }
        }
    }
}
