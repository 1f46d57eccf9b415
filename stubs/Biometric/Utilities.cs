// Stand-in for the SDK utilities (xyzmo.Sdk.Utilities, xyzmo.Sdk.CryptoUtilities.Digests): HID device
// enumeration sees only the stand-in pad, whose HID path is configured in TELDABEX_PAD.
using System;
using System.Collections.Generic;
using xyzmo.Sdk.Biometric.Signature.Types.Connection;

namespace xyzmo.Sdk.Utilities.Native
{
    public static class SetupApi
    {
        public const string PadVariable = "TELDABEX_PAD";

        public static IEnumerable<HidConnectionSettings> FindDevicePathsForConnectedDevices(Func<string, bool> filter)
        {
            var path = Environment.GetEnvironmentVariable(PadVariable);
            if (!string.IsNullOrEmpty(path) && filter(path))
                yield return new HidConnectionSettings(path);
        }
    }
}

namespace xyzmo.Sdk.Utilities.Enumerations
{
    public enum ClockwiseRotation
    {
        _0DegreesClockwiseRotation,
        _180DegreesClockwiseRotation
    }
}

namespace xyzmo.Sdk.CryptoUtilities.Digests
{
    public static class Digest
    {
        public enum DigestAlgorithms
        {
            Sha1,
            Sha256,
            Sha512
        }

        public static int Length(DigestAlgorithms algorithm)
        {
            return algorithm == DigestAlgorithms.Sha1 ? 20 : algorithm == DigestAlgorithms.Sha256 ? 32 : 64;
        }
    }
}
