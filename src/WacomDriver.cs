/*
 * Drives one Wacom signature pad for the whole process through static state. Connect detects a pad
 * once, creates the SDK device and hooks its events, and SetLicense licenses the biometric
 * component for the SDK. NoTimeoutsWithClickableAreasAndBackgroundImage shows a background with
 * Accept, Retry and Cancel buttons and blocks, polling flags that the button and event handlers
 * set, until the session ends. Afterwards AnySignatures, GetSignatureXml and GetSignatureImage
 * read the stored capture, and ClearSignatures discards it. Most members use the device directly
 * and so need a successful Connect first.
 */
using System;
using System.Linq;
using System.IO;

using xyzmo.Sdk.Biometric.Signature.Types;
using xyzmo.Sdk.Biometric.Signature.Types.Connection;
using xyzmo.Sdk.Biometric.Signature.Events;
using xyzmo.Sdk.Biometric.Signature.Types.Device;
using xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice.Exceptions;
using System.Drawing;
using xyzmo.Sdk.Biometric.Signature.Rendering.CubicSpline;
using xyzmo.Sdk.Biometric.Signature.Types.Binding;

namespace TeldaBex
{
    static class WacomDriver
    {
        /// <summary>
        /// The single device instance, null until Connect finds and creates one; Connected is just
        /// a null check on it.
        /// </summary>
        private static xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice.WacomSignPadDeviceImplementation wacomSignPad;

        /// <summary>
        /// Set true by the connection-open event and false by connection close or a communication
        /// error, so it reflects whether the SDK currently holds an open connection.
        /// </summary>
        private static bool inOperation = false;
        /// <summary>
        /// Serializes Connect so concurrent callers cannot create two device instances; licenceLock
        /// does the same for SetLicense.
        /// </summary>
        private static readonly object lockObject = new object();
        private static readonly object licenceLock = new object();

        /// <summary>
        /// Holds the idle.png and signWithButtons.png images shown on the pad.
        /// </summary>
        private static string ResourceDir => Path.Combine(DriverUtil.BaseDir, "Resources");
        public static bool Connected => wacomSignPad != null;

        public static bool Connect(bool showWelcome = true)
        {
            lock (lockObject)
            {
                // The device is created only once; later calls reuse it and skip detection.
                if (wacomSignPad == null)
                {
                    var device = DetectDevice();
                    if (device != null)
                    {
                        // The identifier is expected as "Wacom_" plus a device type name, so
                        // stripping the prefix leaves text for Enum.TryParse; an unknown name
                        // leaves the device null and Connect returns false.
                        if (Enum.TryParse(device.WellKnownDevice.UniqueDeviceTypeIdentifier.Replace("Wacom_", ""), out xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice.WacomSignPadDeviceType type))
                        {
                            wacomSignPad = new xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice.WacomSignPadDeviceImplementation(type)
                            {
                                ConnectionSettings = device.ConnectionSettings
                            };
                            // Handlers are attached only when a new instance is created, so
                            // repeated Connect calls do not register them twice.
                            AttachToFailureEvents();
                            AttachToOtherEvents();
                        }
                        else
                            wacomSignPad = null;
                    }
                    else
                        wacomSignPad = null;
                }
                // The idle screen is shown on every call with showWelcome, even when the pad was
                // already connected.
                if (wacomSignPad != null && showWelcome)
                    ShowWelcome();

                return Connected;
            }
        }

        private static xyzmo.Sdk.Biometric.Signature.Devices.Detector.DetectedDevice DetectDevice()
        {
            // The setting defaults to "Brarerix"; any other value selects the SDK's own HID
            // detection.
            if (Properties.Settings.Default.DeviceDetection == "Brarerix")
                return DetectDeviceBrarerix();
            else
                return DetectDeviceNamirial();
        }

        /// <summary>
        /// Uses the SDK's HID detection and takes the first device whose identifier starts with
        /// "Wacom_", or null if there is none.
        /// </summary>
        private static xyzmo.Sdk.Biometric.Signature.Devices.Detector.DetectedDevice DetectDeviceNamirial()
        {
            return xyzmo.Sdk.Biometric.Signature.Devices.Detector.DeviceDetector.DetectWellKnownHidDevices()
                .FirstOrDefault(x => x.WellKnownDevice.UniqueDeviceTypeIdentifier.StartsWith("Wacom_"));
        }
        private static xyzmo.Sdk.Biometric.Signature.Devices.Detector.DetectedDevice DetectDeviceBrarerix()
        {
            // The filter accepts every device path. The first path matching a well-known Wacom
            // device is returned.
            foreach (HidConnectionSettings connectionSettings in xyzmo.Sdk.Utilities.Native.SetupApi.FindDevicePathsForConnectedDevices(s => true))
            {
                // A path is matched against the SDK's list of well-known devices; paths that match
                // nothing give null and are skipped.
                var wellKnownDevice = xyzmo.Sdk.Biometric.Signature.Devices.Detector.WellKnownDevices.FindMatchingDevice(connectionSettings.HidPath);
                if (wellKnownDevice != null && wellKnownDevice.UniqueDeviceTypeIdentifier.StartsWith("Wacom_"))
                    return new xyzmo.Sdk.Biometric.Signature.Devices.Detector.DetectedDevice(connectionSettings, wellKnownDevice);
            }
            return null;
        }

        /// <summary>
        /// Returns false when no device exists. While a connection is open it answers true without
        /// touching the pad; otherwise a device-information request probes the pad and any
        /// exception counts as disconnected.
        /// </summary>
        public static bool IsConnected()
        {
            if (wacomSignPad != null)
            {
                if (inOperation)
                    return true;
                try
                {
                    wacomSignPad.PerformGetDeviceInformation();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing when no device has been created.
        /// </summary>
        public static void ClearSignatures()
        {
            wacomSignPad?.ClearCapturedSignatures();
        }

        /// <summary>
        /// Licensing is attempted only while the biometric component is unlicensed, under a lock so
        /// concurrent signers do not fetch it twice.
        /// </summary>
        public static void SetLicense(string url)
        {
            lock (licenceLock)
            {
                if (!xyzmo.Sdk.SdkLicense.IsLicensed(xyzmo.Sdk.Licensing.Components.LicensedComponent.BiometricSignature))
                {
                    // Turns the workstep service URL into the license service URL: an ending of
                    // :57003/WorkstepController.Process.asmx becomes
                    // :51001/License/LicenseService.asmx, the same for 47003 to 41001, and an
                    // /ssp/ path becomes /licence/; any other URL is passed on unchanged.
                    url = url.Replace(":57003/WorkstepController.Process.asmx", ":51001/License/LicenseService.asmx");
                    url = url.Replace(":47003/WorkstepController.Process.asmx", ":41001/License/LicenseService.asmx");
                    url = url.Replace("/ssp/WorkstepController.Process.asmx", "/licence/License/LicenseService.asmx");
                    try
                    {
                        var license = xyzmo.Sdk.SdkLicense.RetrieveFromLicenseServer(
                                        xyzmo.Sdk.Licensing.Components.LicensedComponent.BiometricSignature,
                                        url, null, null);

                        // A demo license is not installed, so the component stays unlicensed and
                        // the next call tries the server again.
                        if (!license.IsDemoLicense)
                        {
                            xyzmo.Sdk.SdkLicense.SetLicense(xyzmo.Sdk.Licensing.Components.LicensedComponent.BiometricSignature, license);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only an error whose message contains ERR0016 is swallowed; every other
                        // failure reaches the caller.
                        if (ex.Message != null && ex.Message.Contains("ERR0016"))
                        {
                            // Already has license                 
                        }
                        else
                            throw;
                    }
                }
            }

        }

        /// <summary>
        /// Turns the pad display by 180 degrees; needs a connected device.
        /// </summary>
        public static void SetRotation()
        {
            wacomSignPad.AbsoluteClockwiseRotation = xyzmo.Sdk.Utilities.Enumerations.ClockwiseRotation._180DegreesClockwiseRotation;
        }


        public static void AttachToFailureEvents()
        {
            // register the device communication error failure event handlers
            wacomSignPad.DeviceCommunicationError += delegate (object sender, Exception exception)
            {
                // when a device communication error occurs, we set flags that terminate our thread
                // when this happens. 
                abortThread = true;
                // Clearing the flag lets IsConnected probe the pad again instead of trusting the
                // broken connection.
                inOperation = false;
                Console.WriteLine("FAILURE!");
            };
        }

        /// <summary>
        /// The open and close handlers keep inOperation in step with the SDK connection; the
        /// before-handlers do nothing.
        /// </summary>
        public static void AttachToOtherEvents()
        {

            wacomSignPad.BeforeConnectionClose += delegate (object sender)
            {
            };

            wacomSignPad.AfterConnectionClose += delegate (object sender)
            {
                inOperation = false;
            };

            wacomSignPad.BeforeConnectionOpen += delegate (object sender)
            {
            };

            wacomSignPad.AfterConnectionOpen += delegate (object sender)
            {
                inOperation = true;
            };
        }

        /// <summary>
        /// Queries the pad directly and needs a connected device.
        /// </summary>
        public static DeviceInformation GetDeviceInformation()
        {
            return wacomSignPad.PerformGetDeviceInformation();
        }

        /// <summary>
        /// The bitmap is disposed once it has been sent to the pad.
        /// </summary>
        public static void ShowWelcome()
        {
            using (var image = new Bitmap(Path.Combine(ResourceDir, "idle.png")))
                wacomSignPad.PerformShowInformation(image);
        }

        /// <summary>
        /// Setting cancelled ends a waiting signing loop as well as cancelling on the device.
        /// </summary>
        public static void PerformCancel()
        {
            cancelled = true;
            wacomSignPad.PerformCancel();
        }

        /// <summary>
        /// Flags shared between the polling loop and the event handlers; each session resets all
        /// three before it starts.
        /// </summary>
        static bool abortThread = false;
        static bool cancelled = false;
        static bool accepted = false;

        /// <summary>
        /// Runs one signing session and blocks the caller until it ends. Accept and Cancel return
        /// normally, leaving the caller to check AnySignatures; a communication error throws
        /// WRK_PAD_OPERATION_ERROR.
        /// </summary>
        public static void NoTimeoutsWithClickableAreasAndBackgroundImage(IBinding binding = null)
        {
            try
            {
                abortThread = false;
                cancelled = false;
                accepted = false;

                // The stream stays open while the Bitmap built from it is in use, as GDI+
                // requires, and both are disposed after the loop.
                var stream = File.OpenRead(Path.Combine(ResourceDir, "signWithButtons.png"));
                Image signingBackgroundImage = new Bitmap(stream);

                // we need to define our clickable areas on the device in the same ratio and coordinates
                // as they are defined on our signing background image. then the clickable areas will be aligned
                var acceptArea = new ClickableArea()
                {
                    Name = "Accept",
                    NeedsSignatureData = true, // this button needs to capture a signature! 
                    Area = new Rectangle(
                        /* x-offset is 337 from left border */
                        337,
                        /* y-offset is 420 from top border */
                        420,
                        /* button width is 130. button height is 42. */
                        130, 42)
                };

                // attach to AreaClicked event to be notified about a user performing an action with our defined buttons
                acceptArea.AreaClicked += delegate (object sender, ClickableArea area)
                {
                    // as the "accept" button requires signature data, the captured signature
                    // will be finished and stored; we'll still be in signing mode however!
                    wacomSignPad.FinishSigning();
                    // The pad returns to the idle screen before accepted is set, so the waiting
                    // loop exits only after that screen is shown.
                    ShowWelcome();
                    accepted = true;
                };

                // The three 130 by 42 buttons share the row at y 420: Accept spans x 337 to 467,
                // Retry 492 to 622 and Cancel 644 to 774.
                var cancelArea = new ClickableArea()
                {
                    Name = "Cancel",
                    NeedsSignatureData = false,
                    Area = new Rectangle(
                        /* x-offset is 644 from left border */
                        644,
                        /* y-offset is 420 from top border */
                        420,
                        /* button width is 130. button height is 42. */
                        130, 42)
                };

                // attach to AreaClicked event to be notified about a user performing an action with our defined buttons
                cancelArea.AreaClicked += delegate (object sender, ClickableArea area)
                {
                    // as the cancel area does not require signature data we can simply cancel the signing operation
                    wacomSignPad.PerformCancel();
                    ShowWelcome();
                    cancelled = true;
                };

                // Retry starts signing again with the same background, buttons and binding without
                // changing any flag, so the waiting loop keeps running.
                var retryArea = new ClickableArea()
                {
                    Name = "Retry",
                    NeedsSignatureData = false,
                    Area = new Rectangle(
                        /* x-offset is 492 from left border */
                        492,
                        /* y-offset is 420 from top border */
                        420,
                        /* button width is 130. button height is 42. */
                        130, 42)
                };

                // attach to AreaClicked event to be notified about a user performing an action with our defined buttons
                retryArea.AreaClicked += delegate (object sender, ClickableArea area)
                {
                    // Passing the binding again keeps the new capture tied to the same document
                    // hash.
                    wacomSignPad.PerformStartSigning(
                        signingBackgroundImage,
                        new ClickableArea[] { acceptArea, retryArea, cancelArea },
                        binding);
                };

                // Starting the session with the binding ties the captured signature to the
                // document hash the caller supplied.
                wacomSignPad.PerformStartSigning(
                    signingBackgroundImage,
                    new ClickableArea[] { acceptArea, retryArea, cancelArea },
                    binding);

                // Polls every 50 ms; whichever flag a handler sets first ends the wait.
                while (!abortThread && !cancelled && !accepted)
                    System.Threading.Thread.Sleep(50);
                signingBackgroundImage.Dispose();
                stream.Dispose();

                // A communication error wins over acceptance or cancellation that may have
                // happened at the same time.
                if (abortThread)
                    throw new TeldaBexException(BrarerixErrorCodes.WRK_PAD_OPERATION_ERROR, "Pad signing error!");

            }
            catch (WacomSTUxException ex)
            {
                // A failure to open the device path becomes WRK_DEVICE_NOT_CONNECTED; other pad
                // exceptions are rethrown unchanged.
                if (ex.Message != null && ex.Message.StartsWith("Could not aquire a handle for path"))
                    throw new TeldaBexException(BrarerixErrorCodes.WRK_DEVICE_NOT_CONNECTED, "Device not connected!");
                else
                    throw;
            }
        }

        /// <summary>
        /// Serializes the stored capture at that index into an XML string.
        /// </summary>
        public static string GetSignatureXml(int index)
        {
            return wacomSignPad.GetSignature(index).ToXmlDocument().OuterXml;
        }

        /// <summary>
        /// Counts the captures stored on the device; needs a connected device.
        /// </summary>
        public static bool AnySignatures => wacomSignPad.GetCapturedSignaturesCount() > 0;

        public static Bitmap GetSignatureImage(int index, Size size)
        {

            // Finds the largest rectangle inside the requested size that matches the signature's
            // aspect ratio, so the rendering is not stretched.
            var renderedArea = wacomSignPad.GetMaximumRectangleInAreaWithCorrectAspectRatio(index, size);
            // Alpha 0 makes the background fully transparent, so only the blue strokes are visible
            // when the image is placed on the document.
            Color colorBackground = Color.FromArgb(0, Color.White);
            return wacomSignPad.RenderCapturedSignatureOnly(index, renderedArea.Size, 2, PressureMode.AutomaticSpeedsPressure, RenderQuality.High, Color.Blue, colorBackground);

        }
    }
}
