// Stand-in for the Wacom STU pad and its SDK driver (xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice):
// the pad is plugged in while TELDABEX_PAD holds its HID path; every screen it is given is written as a PNG
// into TELDABEX_PAD_SCREENS (default <temp>/teldabex-pad); pen input comes from Pen/Touch, as the pad reports it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice.Exceptions;
using xyzmo.Sdk.Biometric.Signature.Events;
using xyzmo.Sdk.Biometric.Signature.Rendering.CubicSpline;
using xyzmo.Sdk.Biometric.Signature.Types;
using xyzmo.Sdk.Biometric.Signature.Types.Binding;
using xyzmo.Sdk.Biometric.Signature.Types.Connection;
using xyzmo.Sdk.Biometric.Signature.Types.Device;
using xyzmo.Sdk.Biometric.Signature.Types.Template;
using xyzmo.Sdk.Licensing.Components;
using xyzmo.Sdk.Utilities.Enumerations;
using xyzmo.Sdk.Utilities.Native;

namespace xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice
{
    public enum WacomSignPadDeviceType
    {
        STU530,
        STU540
    }

    public class WacomSignPadDeviceImplementation
    {
        public const int MaxPressure = 1023;
        private const int SampleMs = 5;
        private static int screenSeq;

        private readonly object sync = new object();
        private readonly WacomSignPadDeviceType type;
        private readonly Size screen = new Size(800, 480);
        private readonly List<CapturedSignature> captured = new List<CapturedSignature>();
        private List<List<PenPoint>> strokes = new List<List<PenPoint>>();
        private readonly Stopwatch clock = new Stopwatch();
        private long lastTime;
        private bool open, signing;
        private ClickableArea[] areas;
        private IBinding binding;
        private SizeF imageScale;
        private Thread reader;

        public WacomSignPadDeviceImplementation(WacomSignPadDeviceType type)
        {
            this.type = type;
            Current = this;
        }

        public static WacomSignPadDeviceImplementation Current { get; private set; }
        public HidConnectionSettings ConnectionSettings { get; set; }
        public ClockwiseRotation AbsoluteClockwiseRotation { get; set; }
        public string LastScreen { get; private set; }

        public event DeviceCommunicationErrorEventHandler DeviceCommunicationError;
        public event ConnectionEventHandler BeforeConnectionClose;
        public event ConnectionEventHandler AfterConnectionClose;
        public event ConnectionEventHandler BeforeConnectionOpen;
        public event ConnectionEventHandler AfterConnectionOpen;

        private bool Plugged => ConnectionSettings != null
            && string.Equals(Environment.GetEnvironmentVariable(SetupApi.PadVariable), ConnectionSettings.HidPath, StringComparison.OrdinalIgnoreCase);

        private bool Open()
        {
            if (open)
                return false;
            BeforeConnectionOpen?.Invoke(this);
            if (!Plugged)
                throw new WacomSTUxException("Could not aquire a handle for path " + ConnectionSettings?.HidPath);
            open = true;
            AfterConnectionOpen?.Invoke(this);
            return true;
        }

        private void Close()
        {
            if (!open)
                return;
            BeforeConnectionClose?.Invoke(this);
            open = false;
            signing = false;
            AfterConnectionClose?.Invoke(this);
        }

        public DeviceInformation PerformGetDeviceInformation()
        {
            lock (sync)
            {
                bool opened = Open();
                var info = new DeviceInformation { Model = type.ToString(), HidPath = ConnectionSettings.HidPath, ScreenSize = screen };
                if (opened)
                    Close();
                return info;
            }
        }

        public void PerformShowInformation(Image image)
        {
            lock (sync)
            {
                Open();
                WriteScreen(image, "information");
                strokes.Clear();
                Close();
            }
        }

        public void PerformStartSigning(Image image, ClickableArea[] clickableAreas, IBinding binding)
        {
            if (!SdkLicense.IsLicensed(LicensedComponent.BiometricSignature))
                throw new InvalidOperationException("Biometric signature capture is not licensed");
            lock (sync)
            {
                Open();
                WriteScreen(image, "signing");
                areas = clickableAreas ?? new ClickableArea[0];
                this.binding = binding;
                imageScale = new SizeF((float)screen.Width / image.Width, (float)screen.Height / image.Height);
                strokes = new List<List<PenPoint>>();
                clock.Restart();
                lastTime = -SampleMs;
                signing = true;
                if (reader == null || !reader.IsAlive)
                {
                    reader = new Thread(ReadReports) { IsBackground = true };
                    reader.Start();
                }
            }
        }

        // The pad's report loop: it notices when the pad is unplugged during a capture.
        private void ReadReports()
        {
            while (true)
            {
                Thread.Sleep(50);
                lock (sync)
                {
                    if (!open)
                        return;
                    if (Plugged)
                        continue;
                    open = false;
                    signing = false;
                    strokes.Clear();
                }
                DeviceCommunicationError?.Invoke(this, new WacomSTUxException("Lost the device at path " + ConnectionSettings.HidPath));
                return;
            }
        }

        public void PerformCancel()
        {
            lock (sync)
            {
                strokes.Clear();
                Close();
            }
        }

        public void FinishSigning()
        {
            lock (sync)
            {
                if (!signing)
                    throw new InvalidOperationException("The pad is not capturing a signature");
                if (strokes.Count > 0)
                    captured.Add(new CapturedSignature("Wacom_" + type, screen, MaxPressure, strokes, binding));
                strokes = new List<List<PenPoint>>();
            }
        }

        public void ClearCapturedSignatures()
        {
            lock (sync)
                captured.Clear();
        }

        public int GetCapturedSignaturesCount()
        {
            lock (sync)
                return captured.Count;
        }

        public CapturedSignature GetSignature(int index)
        {
            lock (sync)
                return captured[index];
        }

        // Pen input as the pad reports it: one stroke from pen down to pen up, in the pad's screen pixels.
        // A stroke that starts on a clickable area clicks it; one that needs signature data only with ink.
        public void Pen(int pressure, params Point[] points)
        {
            ClickableArea clicked = null;
            lock (sync)
            {
                if (!signing || points.Length == 0)
                    return;
                var pts = points.Select(p => AbsoluteClockwiseRotation == ClockwiseRotation._180DegreesClockwiseRotation
                    ? new Point(screen.Width - 1 - p.X, screen.Height - 1 - p.Y) : p).ToList();
                var first = new PointF(pts[0].X / imageScale.Width, pts[0].Y / imageScale.Height);
                clicked = areas.FirstOrDefault(a => a.Area.Contains(Point.Truncate(first)));
                if (clicked == null)
                {
                    long t = Math.Max(clock.ElapsedMilliseconds, lastTime + SampleMs);
                    strokes.Add(pts.Select((p, i) => new PenPoint { X = p.X, Y = p.Y, Pressure = Math.Min(pressure, MaxPressure), Time = t + i * SampleMs }).ToList());
                    lastTime = t + (pts.Count - 1) * SampleMs;
                }
                else if (clicked.NeedsSignatureData && strokes.Count == 0)
                    clicked = null;
            }
            clicked?.Click(this);
        }

        public void Touch(int x, int y)
        {
            Pen(MaxPressure, new Point(x, y));
        }

        private void WriteScreen(Image image, string kind)
        {
            var dir = Environment.GetEnvironmentVariable("TELDABEX_PAD_SCREENS");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetTempPath(), "teldabex-pad");
            Directory.CreateDirectory(dir);
            using (var bmp = new Bitmap(screen.Width, screen.Height))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.DrawImage(image, 0, 0, screen.Width, screen.Height);
                }
                if (AbsoluteClockwiseRotation == ClockwiseRotation._180DegreesClockwiseRotation)
                    bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                var file = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref screenSeq):D4}-{kind}.png");
                bmp.Save(file, ImageFormat.Png);
                LastScreen = file;
            }
        }

        public Rectangle GetMaximumRectangleInAreaWithCorrectAspectRatio(int index, Size area)
        {
            Rectangle b;
            lock (sync)
                b = captured[index].Bounds;
            float aspect = (float)b.Width / b.Height;
            var size = (float)area.Width / area.Height > aspect
                ? new Size((int)(area.Height * aspect), area.Height)
                : new Size(area.Width, (int)(area.Width / aspect));
            size = new Size(Math.Max(size.Width, 1), Math.Max(size.Height, 1));
            return new Rectangle((area.Width - size.Width) / 2, (area.Height - size.Height) / 2, size.Width, size.Height);
        }

        public Bitmap RenderCapturedSignatureOnly(int index, Size size, int penWidth, PressureMode pressureMode, RenderQuality quality, Color ink, Color background)
        {
            CapturedSignature sig;
            lock (sync)
                sig = captured[index];
            var b = sig.Bounds;
            float margin = penWidth * 1.5f;
            float scale = Math.Min(Math.Max(size.Width - 2 * margin, 1) / b.Width, Math.Max(size.Height - 2 * margin, 1) / b.Height);
            float ox = (size.Width - b.Width * scale) / 2 - b.X * scale;
            float oy = (size.Height - b.Height * scale) / 2 - b.Y * scale;
            var bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(background);
                g.SmoothingMode = quality == RenderQuality.High ? SmoothingMode.AntiAlias : SmoothingMode.None;
                foreach (var s in sig.Strokes)
                {
                    float w = pressureMode == PressureMode.AutomaticSpeedsPressure
                        ? penWidth * (0.5f + (float)s.Average(p => p.Pressure) / sig.MaxPressure) : penWidth;
                    var pts = s.Select(p => new PointF(ox + p.X * scale, oy + p.Y * scale)).ToArray();
                    using (var pen = new Pen(ink, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    using (var brush = new SolidBrush(ink))
                    {
                        if (pts.Length == 1)
                            g.FillEllipse(brush, pts[0].X - w / 2, pts[0].Y - w / 2, w, w);
                        else
                            g.DrawCurve(pen, pts, 0.5f);
                    }
                }
            }
            return bmp;
        }
    }
}
