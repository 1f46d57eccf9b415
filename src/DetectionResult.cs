/*
 * Holds three detection flags: kiosk found, pad found, in use.
 */
namespace TeldaBex
{
    public class DetectionResult
    {
        public bool KioskFound { get; set; }
        public bool PadFound { get; set; }
        public bool InUse { get; set; }
    }
}
