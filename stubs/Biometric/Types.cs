// Stand-in for the biometric SDK types (xyzmo.Sdk.Biometric.Signature.*): connection settings, device
// information, events, clickable areas, hash binding, the captured signature and its XML.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;
using xyzmo.Sdk.Biometric.Signature.Events;
using xyzmo.Sdk.Biometric.Signature.Types.Binding;
using xyzmo.Sdk.CryptoUtilities.Digests;

namespace xyzmo.Sdk.Biometric.Signature.Types.Connection
{
    public class HidConnectionSettings
    {
        public HidConnectionSettings(string hidPath)
        {
            HidPath = hidPath;
        }

        public string HidPath { get; }
    }
}

namespace xyzmo.Sdk.Biometric.Signature.Types.Device
{
    public class DeviceInformation
    {
        public string Model { get; set; }
        public string HidPath { get; set; }
        public Size ScreenSize { get; set; }
    }
}

namespace xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice.Exceptions
{
    public class WacomSTUxException : Exception
    {
        public WacomSTUxException(string message) : base(message) { }
    }
}

namespace xyzmo.Sdk.Biometric.Signature.Events
{
    public delegate void ConnectionEventHandler(object sender);
    public delegate void DeviceCommunicationErrorEventHandler(object sender, Exception exception);
    public delegate void AreaClickedEventHandler(object sender, Types.ClickableArea area);
}

namespace xyzmo.Sdk.Biometric.Signature.Types
{
    public class ClickableArea
    {
        public string Name { get; set; }
        public bool NeedsSignatureData { get; set; }
        public Rectangle Area { get; set; }
        public event AreaClickedEventHandler AreaClicked;

        internal void Click(object device)
        {
            AreaClicked?.Invoke(device, this);
        }
    }
}

namespace xyzmo.Sdk.Biometric.Signature.Types.Binding
{
    public interface IBinding
    {
        XmlElement ToXml(XmlDocument doc);
    }

    public class HashBinding : IBinding
    {
        private HashBinding() { }

        public byte[] Hash { get; private set; }
        public Digest.DigestAlgorithms Algorithm { get; private set; }
        public long Offset { get; private set; }
        public long Length { get; private set; }

        public static HashBinding FromHash(byte[] hash, Digest.DigestAlgorithms algorithm, long offset, long length)
        {
            if (hash == null || hash.Length != Digest.Length(algorithm))
                throw new ArgumentException("The hash does not fit " + algorithm);
            if (offset < 0 || length <= 0)
                throw new ArgumentException("Bad hashed range");
            return new HashBinding { Hash = hash, Algorithm = algorithm, Offset = offset, Length = length };
        }

        public XmlElement ToXml(XmlDocument doc)
        {
            var e = doc.CreateElement("HashBinding");
            e.SetAttribute("algorithm", Algorithm.ToString());
            e.SetAttribute("offset", Offset.ToString(CultureInfo.InvariantCulture));
            e.SetAttribute("length", Length.ToString(CultureInfo.InvariantCulture));
            e.InnerText = Convert.ToBase64String(Hash);
            return e;
        }
    }
}

namespace xyzmo.Sdk.Biometric.Signature.Types.Template
{
    internal struct PenPoint
    {
        public int X, Y, Pressure;
        public long Time;
    }

    public class CapturedSignature
    {
        internal CapturedSignature(string device, Size screen, int maxPressure, List<List<PenPoint>> strokes, IBinding binding)
        {
            Device = device;
            Screen = screen;
            MaxPressure = maxPressure;
            Strokes = strokes;
            Binding = binding;
            Captured = DateTime.UtcNow;
        }

        internal string Device { get; }
        internal Size Screen { get; }
        internal int MaxPressure { get; }
        internal List<List<PenPoint>> Strokes { get; }
        internal IBinding Binding { get; }
        internal DateTime Captured { get; }

        internal Rectangle Bounds
        {
            get
            {
                int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
                foreach (var s in Strokes)
                    foreach (var p in s)
                    {
                        x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                        x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                    }
                return Rectangle.FromLTRB(x0, y0, Math.Max(x1, x0 + 1), Math.Max(y1, y0 + 1));
            }
        }

        public XmlDocument ToXmlDocument()
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("BiometricSignature");
            doc.AppendChild(root);
            root.SetAttribute("device", Device);
            root.SetAttribute("screenWidth", Screen.Width.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("screenHeight", Screen.Height.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("maxPressure", MaxPressure.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("captured", Captured.ToString("o", CultureInfo.InvariantCulture));
            if (Binding != null)
                root.AppendChild(Binding.ToXml(doc));
            foreach (var s in Strokes)
            {
                var se = doc.CreateElement("Stroke");
                foreach (var p in s)
                {
                    var pe = doc.CreateElement("Point");
                    pe.SetAttribute("x", p.X.ToString(CultureInfo.InvariantCulture));
                    pe.SetAttribute("y", p.Y.ToString(CultureInfo.InvariantCulture));
                    pe.SetAttribute("p", p.Pressure.ToString(CultureInfo.InvariantCulture));
                    pe.SetAttribute("t", p.Time.ToString(CultureInfo.InvariantCulture));
                    se.AppendChild(pe);
                }
                root.AppendChild(se);
            }
            return doc;
        }
    }
}

namespace xyzmo.Sdk.Biometric.Signature.Rendering.CubicSpline
{
    public enum PressureMode
    {
        None,
        AutomaticSpeedsPressure
    }

    public enum RenderQuality
    {
        Low,
        High
    }
}
