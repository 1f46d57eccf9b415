/*
 * Exposes the desktop driver's operations to browser clients as a SignalR hub, and pushes kiosk
 * events back to every connected client. Per-call hub instances share static state guarded by
 * signLock. currentId names the one connection that owns the driver, and InSigning, CertSig and
 * ExitPending coordinate a single background signing job with a deferred exit and restart. A
 * signing call returns "OK" at once. The real outcome reaches the calling connection later through
 * a SigningResult callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.AspNet.SignalR;
using TeldaBex.Properties;

using DigitalSignatureHandler = TeldaBex.SignatureHandlers.DigitalSignature.DigitalSignatureHandler;
using WacomPadHandler = TeldaBex.SignatureHandlers.WacomPad.WacomPadHandler;
using CertificateResult = TeldaBex.SignatureHandlers.DigitalSignature.CertificateResult;

namespace TeldaBex
{
    public class DriverHub : Hub
    {

        readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        readonly Kiosk Kiosk = Kiosk.Current;

        /// <summary>
        /// Guards currentId, InSigning and ExitPending, which are shared by all hub instances and
        /// background tasks; the signing tasks take it again in their finally blocks.
        /// </summary>
        static object signLock = new object();

        /// <summary>
        /// Connection id of the client that currently owns the driver; null means the next caller
        /// to InUse claims it.
        /// </summary>
        static string currentId = null;
        static string inUseError = "IN_USE";

        /// <summary>
        /// Set when an exit arrives during a certificate signing, so the exit is deferred until
        /// that signing finishes.
        /// </summary>
        static bool ExitPending = false;
        /// <summary>
        /// Set by the first certificate signing; until then ExitEvent does nothing.
        /// </summary>
        static bool CertSig = false;

        static bool inSigning;

        public static bool InSigning
        {
            get => inSigning;
            // Clearing the flag while an exit is pending restarts the driver right here, so the
            // deferred exit runs as soon as the signing task's finally block resets it.
            set
            {
                if (value == false && ExitPending)
                {
                    ExitDriver();
                }
                inSigning = value;
            }
        }

        /// <summary>
        /// Tells clients to exit, starts a new instance of this executable with a restart argument
        /// (carrying the driver id when one is set), then ends this one.
        /// </summary>
        private static void ExitDriver()
        {
            SendExit();
            var main = Application.ExecutablePath;
            if (Program.DriverId != null)
            {
                _ = System.Diagnostics.Process.Start(main, $"teldaBex:{Program.DriverId} restart");
            }
            else
            {
                _ = System.Diagnostics.Process.Start(main, "restart");
            }
            Application.Exit();
        }

        /// <summary>
        /// Exits at once when no signing is running; during a certificate signing it only marks the
        /// exit as pending, and the InSigning setter finishes it later.
        /// </summary>
        public static void ExitEvent()
        {
            lock (signLock)
            {
                if (CertSig)
                {
                    if (InSigning)
                    {
                        ExitPending = true;
                    }
                    else
                    {
                        ExitDriver();
                    }
                }
            }
        }

        /// <summary>
        /// Static so code outside the hub can broadcast; it reaches clients through the global hub
        /// context rather than an instance's Clients.
        /// </summary>
        public static void KioskEvent(string name, string parameter1, string parameter2)
        {
            var context = GlobalHost.ConnectionManager.GetHubContext<DriverHub>();
            context.Clients.All.KioskEvent(name, parameter1, parameter2);
        }

        public static void SendExit()
        {
            var context = GlobalHost.ConnectionManager.GetHubContext<DriverHub>();
            context.Clients.All.Exit();
        }

        /// <summary>
        /// Sends only a Base64 SHA-256 digest of the value, never the value itself; the 32-byte
        /// hash always encodes to a 44-character string.
        /// </summary>
        public static void KioskCode(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(bytes);
            var code = Convert.ToBase64String(hash);
            var context = GlobalHost.ConnectionManager.GetHubContext<DriverHub>();
            context.Clients.All.KioskCode(code);
        }

        public static void EndKiosk(bool accept)
        {
            var context = GlobalHost.ConnectionManager.GetHubContext<DriverHub>();
            context.Clients.All.EndKiosk(accept);
        }

        public static void ClearCurrent()
        {
        }

        public void Send(string name, string message)
        {
            Clients.All.addMessage(name, message);
        }


        /// <summary>
        /// Claims ownership for the caller when nobody owns the driver and returns false, so the
        /// first caller wins; every other connection then gets true until Flush or a disconnect of
        /// the owner clears currentId.
        /// </summary>
        public bool InUse()
        {
            lock (signLock)
            {
                if (currentId is null)
                {
                    currentId = Context.ConnectionId;
                }
                return currentId != Context.ConnectionId;
            }
        }

        public string StartSigning(string workstepId, string url)
        {
            return StartSigning(workstepId, url, false);
        }

        /// <summary>
        /// The environment variable is written before any check, so it changes even when the call
        /// is rejected. Both checks run, and a blank id replaces the IN_USE error because it is
        /// assigned second.
        /// </summary>
        public string StartSigning(string workstepId, string url, bool autoFinish)
        {
            Log.Info($"CALL StartSigning: {workstepId}, {url}, {autoFinish}", workstepId);
            DriverUtil.SetEnvVar("brarerix.TeldaBex.AutoFinish", $"{autoFinish}");
            string error = null;
            if (InUse())
            {
                error = inUseError;
            }
            if (string.IsNullOrWhiteSpace(workstepId))
            {
                error = "Prazen id podpisnega koraka!";
            }
            if (error != null)
            {
                Log.Error(error, workstepId);
                return error;
            }
            var result = Kiosk.StartSigning(workstepId, url);
            Log.Info(result, workstepId);
            return result;
        }

        /// <summary>
        /// Start, code-input and view calls all share one pattern: reject non-owners with IN_USE,
        /// otherwise forward to the kiosk and return its result.
        /// </summary>
        public string StartAdvertisement()
        {
            Log.Info("CALL StartAdvertisement");
            if (InUse())
            {
                Log.Error(inUseError);
                return inUseError;
            }
            var result = Kiosk.StartAdvertisement();
            Log.Info(result);
            return result;
        }

        public string StartCodeInput(bool masked, int maxLength)
        {
            Log.Info($"CALL StartCodeInput: {masked}, {maxLength}");
            if (InUse())
            {
                Log.Error(inUseError);
                return inUseError;
            }
            var result = Kiosk.StartCodeInput(masked, maxLength);
            Log.Info(result);
            return result;
        }

        public string KioskViewOn()
        {
            Log.Info("CALL KioskViewOn");
            if (InUse())
            {
                Log.Error(inUseError);
                return inUseError;
            }
            var result = Kiosk.KioskViewOn();
            Log.Info(result);
            return result;
        }

        public string KioskViewOff()
        {
            Log.Info("CALL KioskViewOff");
            if (InUse())
            {
                Log.Error(inUseError);
                return inUseError;
            }
            var result = Kiosk.KioskViewOff();
            Log.Info(result);
            return result;
        }

        public string LicenceId()
        {
            Log.Info("CALL LicenceId");
            return DriverUtil.LicenceId();
        }

        public string LicenceId(bool envelope)
        {
            Log.Info($"CALL LicenceId: {envelope}");
            return DriverUtil.LicenceId(envelope);
        }

        /// <summary>
        /// Any failure is logged and reported as an empty list, so callers cannot tell an error
        /// from having no certificates.
        /// </summary>
        public List<CertificateInfo> GetCertificates()
        {
            Log.Info("CALL GetCertificates");
            try
            {
                return DriverUtil.SigningCertificates();
            }
            catch (Exception e)
            {
                Log.Error(e);
                return new List<CertificateInfo>();
            }
        }

        public List<CertificateInfo> GetCertificates(string eSigUrl, string workstepId)
        {
            Log.Info("CALL GetCertificates", workstepId);
            try
            {
                return DriverUtil.SigningCertificates(eSigUrl, workstepId);
            }
            catch (Exception e)
            {
                Log.Error(e, workstepId);
                return new List<CertificateInfo>();
            }
        }

        public string GetCertImage(string thumbprint)
        {
            return GetCertImage(thumbprint, null);
        }

        /// <summary>
        /// Builds a handler with only the thumbprint and language, enough to render the signature
        /// image; null means rendering failed.
        /// </summary>
        public string GetCertImage(string thumbprint, string language)
        {
            Log.Info("CALL GetCertImage: " + thumbprint);
            try
            {
                var handler = new DigitalSignatureHandler(null, thumbprint, null, null, language);
                return handler.GetSignatureImage();
            }
            catch (Exception e)
            {
                Log.Error(e);
                return null;
            }
        }

        public string SignWithCertAuth(string workstepId, string thumbprint, string url, string eSigUrl)
        {
            return SignWithCertAuth(workstepId, thumbprint, url, eSigUrl, null);
        }

        /// <summary>
        /// The ownership check runs before signLock is taken, so InUse can lock on its own. The
        /// reservation under the lock stops a second signing from starting or one starting after an
        /// exit was requested.
        /// </summary>
        public string SignWithCertAuth(string workstepId, string thumbprint, string url, string eSigUrl, string language)
        {
            Log.Info("CALL SignWithCert: " + workstepId + ", " + thumbprint + ", " + url, workstepId);
            if (InUse())
            {
                Log.Error(inUseError, workstepId);
                return inUseError;
            }
            lock (signLock)
            {
                if (InSigning)
                {
                    Log.Error("Signing in progress!", workstepId);
                    return "ERROR: Signing in progress!";
                }
                if (ExitPending)
                {
                    Log.Error("Exit in progress!", workstepId);
                    return "ERROR: Exit in progress!";
                }
                InSigning = true;
                CertSig = true;
            }

            // Captured now because the result goes back to this caller from a background task that
            // outlives the hub call.
            var connId = Context.ConnectionId;
            Log.Info("connectionId: " + connId, workstepId);

            _ = Task.Run(() =>
            {
                try
                {
                    var handler = new DigitalSignatureHandler(workstepId, thumbprint, url, eSigUrl, language);
                    // With the setting on, signing goes ahead only when the revocation list was
                    // actually checked and the certificate is not revoked; each failure throws its
                    // own code.
                    if (Settings.Default.CheckCrl)
                    {
                        CertificateResult result = handler.CheckCertificate();
                        if (result.CrlChecked)
                        {
                            if (result.Revoked)
                            {
                                throw new TeldaBexException(
                                    20,
                                    Localization.Translations.Get("certificateRevoked", language));
                            }
                        }
                        else
                        {
                            throw new TeldaBexException(
                                3,
                                Localization.Translations.Get("crlNotChecked", language));
                        }
                    }
                    handler.Sign();
                    Clients.Client(connId).SigningResult(DriverReturnStatus.OK, "OK");
                }
                catch (TeldaBexException te)
                {
                    string msg = te.Message;
                    // Only ERROR_OTHER messages get the prefix: "Timeout" becomes "ERROR:
                    // Timeout", while "ERROR: x" is sent unchanged. Other codes pass their message
                    // as is.
                    if (te.Code == DriverReturnStatus.ERROR_OTHER && msg != null && !msg.StartsWith("ERROR"))
                    {
                        msg = "ERROR: " + msg;
                    }
                    Clients.Client(connId).SigningResult(te.Code, msg);
                    Log.Error(te, workstepId);
                }
                catch (Exception e)
                {
                    // Exceptions of other types are always reported as ERROR_OTHER, with the same
                    // prefix rule applied to their message.
                    Clients.Client(connId).SigningResult(DriverReturnStatus.ERROR_OTHER, (e.Message.StartsWith("ERROR") ? "" : "ERROR: ") + e.Message);
                    Log.Error(e, workstepId);
                }
                finally
                {
                    // Resetting under the lock may trigger a pending exit through the InSigning
                    // setter.
                    lock (signLock)
                    {
                        InSigning = false;
                    }
                }
            });
            // Means only that the job was accepted; the caller must wait for SigningResult.
            return "OK";
        }

        public string SignWithCert(string workstepId, string thumbprint, string url)
        {
            return SignWithCertAuth(workstepId, thumbprint, url, null, null);
        }

        public string SignWithPad(string workstepId, string url)
        {
            return SignWithPad(workstepId, url, null);
        }

        /// <summary>
        /// Works like the certificate path, but never sets CertSig and has no revocation check. A
        /// pad signing alone therefore leaves ExitEvent with nothing to do.
        /// </summary>
        public string SignWithPad(string workstepId, string url, string eSigUrl)
        {
            Log.Info("CALL SignWithPad: " + workstepId + ", " + url, workstepId);
            if (InUse())
            {
                Log.Error(inUseError, workstepId);
                return inUseError;
            }
            lock (signLock)
            {
                if (InSigning)
                {
                    Log.Error("Signing in progress!", workstepId);
                    return "ERROR: Signing in progress!";
                }
                if (ExitPending)
                {
                    Log.Error("Exit in progress!", workstepId);
                    return "ERROR: Exit in progress!";
                }
                InSigning = true;
            }
            // Captured for the same reason as in the certificate path: the background task reports
            // to this caller.
            var connId = Context.ConnectionId;
            Log.Info("connectionId: " + connId, workstepId);

            _ = Task.Run(() =>
            {
                try
                {
                    var handler = new WacomPadHandler(workstepId, url, eSigUrl);
                    handler.Sign();
                    Clients.Client(connId).SigningResult(DriverReturnStatus.OK, "OK");
                }
                catch (TeldaBexException te)
                {
                    string msg = te.Message;
                    if (te.Code == DriverReturnStatus.ERROR_OTHER && msg != null && !msg.StartsWith("ERROR"))
                    {
                        msg = "ERROR: " + msg;
                    }
                    Clients.Client(connId).SigningResult(te.Code, msg);
                    Log.Error(te, workstepId);
                }
                catch (Exception e)
                {
                    Clients.Client(connId).SigningResult(DriverReturnStatus.ERROR_OTHER, (e.Message.StartsWith("ERROR") ? "" : "ERROR: ") + e.Message);
                    Log.Error(e, workstepId);
                }
                finally
                {
                    lock (signLock)
                    {
                        InSigning = false;
                    }
                }
            });
            return "OK";
        }

        /// <summary>
        /// Cancels and returns the pad to its welcome screen only when the connect call succeeds;
        /// errors are logged and never reach the caller.
        /// </summary>
        public void CancelPad()
        {
            Log.Info("CALL CancelPad");
            try
            {
                if (WacomDriver.Connect(false))
                {
                    WacomDriver.PerformCancel();
                    WacomDriver.ShowWelcome();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Times each probe for the trace log. The pad counts as found only if the connect call and
        /// the connection check both succeed. The final InUse call also claims the driver when it
        /// has no owner.
        /// </summary>
        public DetectionResult DetectDevices()
        {
            Log.Trace("CALL DetectDevices");
            DateTime kioskStart = DateTime.Now;
            var kioskFound = Kiosk.IsAvailable();
            DateTime padStart = DateTime.Now;
            var padFound = WacomDriver.Connect(false);
            if (padFound)
            {
                padFound = WacomDriver.IsConnected();
            }
            DateTime end = DateTime.Now;
            Log.Trace($"\tKiosk detection: {(padStart - kioskStart).TotalMilliseconds} ms");
            Log.Trace($"\tPad detection: {(end - padStart).TotalMilliseconds} ms");
            return new DetectionResult() { KioskFound = kioskFound, PadFound = padFound, InUse = InUse() };
        }

        /// <summary>
        /// The setting is in seconds; for example, 5 waits 5000 ms and then ends the whole process
        /// with code 0, without a restart.
        /// </summary>
        public string Shutdown()
        {
            int delay = Settings.Default.ShutdownDelay;
            Log.Info($"CALL Shutdown: {delay}");
            _ = Task.Delay(delay * 1000).ContinueWith(t =>
            {
                Log.Info("Shutting down...");
                Environment.Exit(0);
            });
            return $"Shutdown in {delay} seconds.";
        }

        /// <summary>
        /// A new connection always takes ownership, replacing any earlier owner, after an optional
        /// kiosk restart whose errors are only logged.
        /// </summary>
        public override Task OnConnected()
        {
            Log.Info("OnConnected: " + Context.ConnectionId);
            if (Settings.Default.RestartKiosk)
            {
                Log.Info("Restarting kiosk...");
                try
                {
                    KioskUtil.RestartKiosk(Settings.Default.StartOnly);
                }
                catch (TeldaBexException e)
                {
                    Log.Error("Kiosk restart error: " + e.Message, e);
                }
                Log.Info("...done.");
            }
            currentId = Context.ConnectionId;
            backgroundStartAdvertisement();
            return base.OnConnected();
        }

        /// <summary>
        /// Runs on a pool thread so connection handling does not wait for the kiosk. Failures go to
        /// all clients as an SdkError event.
        /// </summary>
        private void backgroundStartAdvertisement()
        {
            _ = Task.Run(() =>
            {
                if (Kiosk.IsAvailable())
                {
                    try
                    {
                        Kiosk.StartAdvertisement();
                    }
                    catch (Exception e)
                    {
                        KioskEvent("SdkError", e.ToString(), null);
                        Log.Error(e);
                    }
                }
            });
        }

        public override Task OnReconnected()
        {
            Log.Info("OnReconnected: " + Context.ConnectionId);
            return base.OnReconnected();
        }

        /// <summary>
        /// Only the owner's disconnect frees the driver and brings back the advertisement; other
        /// connections are only logged.
        /// </summary>
        public override Task OnDisconnected(bool stopCalled)
        {
            Log.Info("OnDisconnected: " + Context.ConnectionId);
            if (currentId == Context.ConnectionId)
            {
                currentId = null;
                backgroundStartAdvertisement();
            }
            else
            {
                Log.Info("Old connection!");
            }
            // An old connection leaves the current session's log parameters alone.
            if (currentId == null)
            {
                ServerLog.JSNLogTarget.Url = "";
                ServerLog.JSNLogTarget.WorkstepId = "";
            }
            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Drops ownership without a disconnect, so the next InUse caller becomes the owner.
        /// </summary>
        public void Flush()
        {
            currentId = null;
        }

        public string Version()
        {
            return DriverUtil.Version();
        }

        /// <summary>
        /// Blank arguments leave the earlier values in place, so each log parameter can be updated
        /// on its own.
        /// </summary>
        public void SetParams(string serverUrl, string workstepId)
        {
            if (!String.IsNullOrWhiteSpace(serverUrl))
            {
                ServerLog.JSNLogTarget.Url = serverUrl;
            }
            if (!String.IsNullOrWhiteSpace(workstepId))
            {
                ServerLog.JSNLogTarget.WorkstepId = workstepId;
            }
        }

    }
}
