// Stand-in for the biometric SDK device detection (xyzmo.Sdk.Biometric.Signature.Devices.Detector):
// knows the Wacom STU pads by USB vendor/product id in the HID path.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using xyzmo.Sdk.Biometric.Signature.Types.Connection;
using xyzmo.Sdk.Utilities.Native;

namespace xyzmo.Sdk.Biometric.Signature.Devices.Detector
{
    public class WellKnownDevice
    {
        public WellKnownDevice(string uniqueDeviceTypeIdentifier)
        {
            UniqueDeviceTypeIdentifier = uniqueDeviceTypeIdentifier;
        }

        public string UniqueDeviceTypeIdentifier { get; }
    }

    public static class WellKnownDevices
    {
        private static readonly Dictionary<string, string> wacom = new Dictionary<string, string>
        {
            { "00a3", "Wacom_STU530" },
            { "00a8", "Wacom_STU540" }
        };

        public static WellKnownDevice FindMatchingDevice(string hidPath)
        {
            var m = Regex.Match(hidPath ?? "", @"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})", RegexOptions.IgnoreCase);
            if (m.Success && m.Groups[1].Value.ToLowerInvariant() == "056a" && wacom.TryGetValue(m.Groups[2].Value.ToLowerInvariant(), out var id))
                return new WellKnownDevice(id);
            return null;
        }
    }

    public class DetectedDevice
    {
        public DetectedDevice(HidConnectionSettings connectionSettings, WellKnownDevice wellKnownDevice)
        {
            ConnectionSettings = connectionSettings;
            WellKnownDevice = wellKnownDevice;
        }

        public HidConnectionSettings ConnectionSettings { get; }
        public WellKnownDevice WellKnownDevice { get; }
    }

    public static class DeviceDetector
    {
        public static IEnumerable<DetectedDevice> DetectWellKnownHidDevices()
        {
            return SetupApi.FindDevicePathsForConnectedDevices(p => WellKnownDevices.FindMatchingDevice(p) != null)
                .Select(s => new DetectedDevice(s, WellKnownDevices.FindMatchingDevice(s.HidPath)))
                .ToList();
        }
    }
}
