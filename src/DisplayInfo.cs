/*
 * Name, description string and hardware id of one monitor, as filled by KioskUtil.AllDisplays.
 */
namespace TeldaBex
{
    public class DisplayInfo
    {
        public string DeviceName { get; set; }
        public string DeviceString { get; set; }
        public string DeviceId { get; set; }
    }
}
