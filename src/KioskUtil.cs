/*
 * Manages the external "SIGNificant Kiosk SDK" process and checks its prerequisites. RestartKiosk
 * kills running instances, or leaves them alone when only a start is asked for and one runs. If
 * the configured KioskPath exists, it requires that wintab32.dll loads and that CheckDisplay
 * passes before starting the SDK again. CheckDisplay lists attached monitors through user32
 * EnumDisplayDevices and matches them against the SignScreenIndex in the SDK's config\_global.xml.
 * Failures surface as TeldaBexException, with a distinct code per step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace TeldaBex
{
    public static class KioskUtil
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Mirrors the native DISPLAY_DEVICE layout. The fixed string sizes match the native 32-
        /// and 128-character arrays, and cb must hold the marshalled size before each
        /// EnumDisplayDevices call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DISPLAY_DEVICE
        {
            [MarshalAs(UnmanagedType.U4)]
            public Int32 cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String DeviceString;
            [MarshalAs(UnmanagedType.U4)]
            public DisplayDeviceStateFlags StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String DeviceKey;
        };

        /// <summary>
        /// Bit values of the native display state flags. Only AttachedToDesktop is read here.
        /// </summary>
        [Flags()]
        public enum DisplayDeviceStateFlags : int
        {
            AttachedToDesktop = 0x1,
            MultiDriver = 0x2,
            PrimaryDevice = 0x4,
            MirroringDriver = 0x8,
            VGACompatible = 0x10,
            Removable = 0x20,
            ModesPruned = 0x8000000,
            Remote = 0x4000000,
            Disconnect = 0x2000000
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr LoadLibrary(string libname);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll")]
        static extern bool EnumDisplayDevices(
            string lpDevice,
            uint iDevNum,
            ref DISPLAY_DEVICE lpDisplayDevice,
            uint dwFlags);

        /// <summary>
        /// Walks adapters by index until EnumDisplayDevices returns false. For each adapter
        /// attached to the desktop, a second call with the adapter's name and index 0 overwrites
        /// the same struct with its first monitor, whose name, string and id are recorded. Each
        /// attached adapter therefore yields one entry, e.g. two attached adapters give two
        /// DisplayInfo. Any exception is wrapped with code 26.
        /// </summary>
        public static List<DisplayInfo> AllDisplays()
        {
            DISPLAY_DEVICE stAdapter = new DISPLAY_DEVICE();
            stAdapter.cb = Marshal.SizeOf(stAdapter);

            try
            {
                List<DisplayInfo> displays = new List<DisplayInfo>();
                for (uint idxAdapter = 0; EnumDisplayDevices(null, idxAdapter, ref stAdapter, 0); idxAdapter++)
                {
                    if (stAdapter.StateFlags.HasFlag(DisplayDeviceStateFlags.AttachedToDesktop))
                    {
                        stAdapter.cb = Marshal.SizeOf(stAdapter);
                        EnumDisplayDevices(stAdapter.DeviceName, 0, ref stAdapter, 0);

                        DisplayInfo info = new DisplayInfo
                        {
                            DeviceName = stAdapter.DeviceName,
                            DeviceString = stAdapter.DeviceString,
                            DeviceId = stAdapter.DeviceID
                        };
                        displays.Add(info);
                    }
                    // cb is restored for the next adapter call. Enumeration continues by index
                    // even though the struct now holds monitor data.
                    stAdapter.cb = Marshal.SizeOf(stAdapter);
                }
                return displays;
            } catch (Exception e)
            {
                throw new TeldaBexException(26, "Error getting displays!", e);
            }
        }

        /// <summary>
        /// With startOnly true and an instance already running, it only releases the process
        /// handles and returns. Otherwise it kills every instance (code 24 if they can't be listed,
        /// 23 if one can't be killed) and starts a new one. If KioskPath names no existing file,
        /// the call just kills and returns without error.
        /// </summary>
        public static void RestartKiosk(bool startOnly)
        {
            List<Process> processes = new List<Process>();

            try
            {
                processes.AddRange(Process.GetProcessesByName("SIGNificant Kiosk SDK"));
                if (startOnly && processes.Any())
                {
                    processes.ForEach(x => x.Dispose());
                    return;
                }
            }
            catch (Exception e)
            {
                throw new TeldaBexException(24, "Unable to get Kiosk SDK instances!", e);
            }

            foreach (var process in processes)
            {
                try
                {
                    process.Kill();
                } catch (Exception e)
                {
                    throw new TeldaBexException(23, string.Format("Unable to terminate process '{0}'", process.Id), e);
                } finally
                {
                    process.Dispose();
                }
            }

            string path = Properties.Settings.Default.KioskPath;
            if (File.Exists(path))
            {
                // These checks run after the kills, so a missing Wintab driver (27) or a display
                // mismatch (28) leaves no SDK instance running.
                if (!CheckWinTab())
                {
                    throw new TeldaBexException(27, "Wintab not found!");
                }
                if (!CheckDisplay())
                {
                    throw new TeldaBexException(28, "Display not found!");
                }

                try
                {
                    Process.Start(path);
                } catch (Exception e)
                {
                    throw new TeldaBexException(25, "Unable to start Kiosk SDK", e);
                }
            }
        }

        /// <summary>
        /// Strips the executable name from KioskPath to find the config folder, e.g.
        /// C:\Kiosk\SIGNificant Kiosk SDK.exe gives C:\Kiosk\config\_global.xml. It returns the
        /// text of the first SignScreenIndex element anywhere in that file, or null when the file
        /// or the element is absent.
        /// </summary>
        public static string GetSignScreenIndex()
        {
            string configPath = Path.Combine(Properties.Settings.Default.KioskPath?.Replace("SIGNificant Kiosk SDK.exe", ""), @"config\_global.xml");
            if (File.Exists(configPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(configPath);

                XmlNode node = xmlDoc.SelectSingleNode("//SignScreenIndex");
                return node?.InnerText;
            }
            return null;
        }

        /// <summary>
        /// Fails when exactly one display is found or no SignScreenIndex is configured; zero
        /// displays does not trip the count test. A value of the form
        /// #screenHwString:DISPLAY#&lt;id&gt; passes only if some monitor's DeviceId starts with
        /// MONITOR\&lt;id&gt;\, e.g. DISPLAY#ABC12 needs an id starting MONITOR\ABC12\. Any other
        /// non-null value passes.
        /// </summary>
        public static bool CheckDisplay()
        {
            var displays = AllDisplays();
            LogDisplays(displays);
            if (displays.Count == 1)
            {
                return false;
            }

            string signScreenIndex = GetSignScreenIndex();
            if (signScreenIndex == null)
            {
                return false;
            }

            if (signScreenIndex.StartsWith("#screenHwString:"))
            {
                string deviceId = signScreenIndex.Replace("#screenHwString:", "");
                if (deviceId.StartsWith("DISPLAY#"))
                {
                    deviceId = deviceId.Replace("DISPLAY#", "");
                    if (!displays.Any(x => x.DeviceId.StartsWith(@"MONITOR\" + deviceId + @"\")))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes a single log entry with one tab-indented "description -&gt; device id" line per
        /// display.
        /// </summary>
        public static void LogDisplays(List<DisplayInfo> displays)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Available displays:");
            foreach (var d in displays)
            {
                sb.Append("\t").Append(d.DeviceString).Append(" -> ").AppendLine(d.DeviceId);
            }
            Log.Info(sb.ToString());
        }
        
        /// <summary>
        /// Probes for the Wintab driver DLL through the normal DLL search. The handle is freed at
        /// once, so nothing stays loaded.
        /// </summary>
        public static bool CheckWinTab()
        {
            IntPtr moduleHandle = LoadLibrary("wintab32.dll");
            if (moduleHandle == IntPtr.Zero)
            {
                return false;
            }

            FreeLibrary(moduleHandle);
            return true;
        }
    }
}
