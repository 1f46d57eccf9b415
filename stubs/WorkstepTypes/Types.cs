// Stand-in for the workstep controller data types (xyzmo.WorkstepController.Types): the requests and
// answers of the workstep SOAP service with an XML round trip (one element per property), shared by
// the driver and the signing server stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace xyzmo.WorkstepController.Types.Enums
{
    public enum HashAlgorithms { SHA256 }

    // Both names are used for the same corner: positions are measured from the page's upper left.
    public enum ReferenceCorners { LeftUpper, UpperLeft = LeftUpper }
}

namespace xyzmo.WorkstepController.Types
{
    using xyzmo.WorkstepController.Types.Enums;

    public class TransactionInformation
    {
        public string ClientId { get; set; }
        public string ProductName { get; set; }
        public string ProductReleaseDate { get; set; }
        public string ProductVersion { get; set; }
        public bool ReturnWorkstepInfo { get; set; }
        public string UserId { get; set; }
        public string TransactionId { get; set; }
        public string IpAddress { get; set; }

        public string ToXml() => XmlMap.Write(nameof(TransactionInformation), this).ToString();
        public static TransactionInformation FromXElement(XElement e) => XmlMap.Fill(new TransactionInformation(), e);
    }

    /// <summary>A pad signature with its image, placed on a field.</summary>
    public class Signature
    {
        public List<KeyValuePair<string, string>> AdditionalInformation { get; set; } = new List<KeyValuePair<string, string>>();
        public string EncryptedSignatureDataContainer { get; set; }
        public string SignatureImage { get; set; }
        public int PositionPage { get; set; }
        public RectangleF Position { get; set; }
        public ReferenceCorners PositionReferenceCorner { get; set; }
        public string SigFieldId { get; set; }
        public DateTime LocalTimeInUtc { get; set; }

        public string ToXml() => XmlMap.Write(GetType().Name, this).ToString();
        public static Signature FromXElement(XElement e) => XmlMap.Fill(new Signature(), e);
    }

    /// <summary>A certificate signature to be prepared: the server answers the hash to sign.</summary>
    public class SignaturePreparation : Signature
    {
        public string SigningCert { get; set; }
        public HashAlgorithms SignatureHashAlgorithm { get; set; }
        public int DocRefNumber { get; set; }

        public static new SignaturePreparation FromXElement(XElement e) => XmlMap.Fill(new SignaturePreparation(), e);
    }

    public class SignaturePreparationResult
    {
        public byte[] DocumentHash { get; set; }

        public XElement ToXElement() => XmlMap.Write(nameof(SignaturePreparationResult), this);
        public static SignaturePreparationResult FromXElement(XElement e) => XmlMap.Fill(new SignaturePreparationResult(), e);
    }

    public class FinalizeSignatureConfiguration
    {
        public byte[] DocumentSignature { get; set; }

        public string ToXml() => XmlMap.Write(nameof(FinalizeSignatureConfiguration), this).ToString();
        public static FinalizeSignatureConfiguration FromXElement(XElement e) => XmlMap.Fill(new FinalizeSignatureConfiguration(), e);
    }

    public class WorkstepControllerResult
    {
        public enum BaseResult { OK, Failed }

        public BaseResult Result { get; set; }
        public XElement OkInfoChildNode { get; set; }
        public ErrorInfo ErrorInformation { get; set; }

        public string ToXml() => XmlMap.Write(nameof(WorkstepControllerResult), this).ToString();
        public static WorkstepControllerResult FromXElement(XElement e) => XmlMap.Fill(new WorkstepControllerResult(), e);
    }

    public class ErrorInfo
    {
        public string ErrorMessage { get; set; }
    }

    public class ClientWorkstepInformation
    {
        public ClientWorkstepInformation() { }
        public ClientWorkstepInformation(XElement e) { XmlMap.Fill(this, e); }

        public WorkstepStatus WorkstepStatus { get; set; } = new WorkstepStatus();
        public bool AuthenticationNecessary { get; set; }
        public SignatureTemplate SignatureTemplate { get; set; } = new SignatureTemplate();
        public WorkstepPolicy WorkstepPolicy { get; set; } = new WorkstepPolicy();

        public XElement ToXElement() => XmlMap.Write(nameof(ClientWorkstepInformation), this);
    }

    public class WorkstepStatus
    {
        public bool Finished { get; set; }
        public int AppliedSignatures { get; set; }
    }

    public class SignatureTemplate
    {
        public List<Sig> Sigs { get; set; } = new List<Sig>();
    }

    /// <summary>A signature field; PageNumber counts from 1.</summary>
    public class Sig
    {
        public enum SigTypes { Digital_X509, Signature, SignatureImage }

        public string Id { get; set; }
        public RectangleF Position { get; set; }
        public int? PageNumber { get; set; }
        public SigTypes SigType { get; set; }
        public List<AllowedSig> AllowedSigs { get; set; }
        public int DocRefNumber { get; set; }
    }

    public class AllowedSig
    {
        public Sig.SigTypes SigType { get; set; }
        public string AllowedSigTypeId { get; set; }
    }

    public class WorkstepPolicy
    {
        public WorkstepTasks WorkstepTasks { get; set; } = new WorkstepTasks();
    }

    public class WorkstepTasks
    {
        public List<Task> Tasks { get; set; } = new List<Task>();
    }

    public class Task
    {
        public enum TaskTypes { Sign }

        public TaskTypes Type { get; set; }
        public string BatchId { get; set; }
        public string Id { get; set; }
        public bool Completed { get; set; }
    }

    /// <summary>
    /// Writes public properties as child elements (null ones left out) and reads them back; an
    /// element that is missing leaves the property at its default.
    /// </summary>
    static class XmlMap
    {
        public static XElement Write(string name, object o)
        {
            return new XElement(name, o.GetType().GetProperties().Select(p => (p.Name, v: p.GetValue(o)))
                .Where(x => x.v != null).Select(x => Value(x.Name, x.v)));
        }

        static XElement Value(string name, object v)
        {
            switch (v)
            {
                case string _:
                case bool _:
                case int _:
                case DateTime _:
                case Enum _:
                    return new XElement(name, v is Enum ? v.ToString() : v);
                case byte[] b:
                    return new XElement(name, Convert.ToBase64String(b));
                case RectangleF r:
                    return new XElement(name, new XAttribute("X", r.X), new XAttribute("Y", r.Y),
                        new XAttribute("Width", r.Width), new XAttribute("Height", r.Height));
                case XElement x:
                    return new XElement(name, x);
                case KeyValuePair<string, string> kv:
                    return new XElement(name, new XAttribute("Key", kv.Key), kv.Value);
                case IEnumerable list:
                    var itemName = v.GetType().GetGenericArguments()[0].Name.Split('`')[0];
                    return new XElement(name, list.Cast<object>().Select(i => Value(itemName, i)));
                default:
                    return Write(name, v);
            }
        }

        public static T Fill<T>(T o, XElement e)
        {
            foreach (var p in o.GetType().GetProperties())
            {
                var c = e.Element(p.Name);
                if (c != null)
                {
                    p.SetValue(o, Parse(p.PropertyType, c));
                }
            }
            return o;
        }

        static object Parse(Type t, XElement c)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(string))
                return c.Value;
            if (t == typeof(byte[]))
                return Convert.FromBase64String(c.Value);
            if (t == typeof(DateTime))
                return (DateTime)c;
            if (t.IsEnum)
                return Enum.Parse(t, c.Value);
            if (t.IsPrimitive)
                return Convert.ChangeType(c.Value, t, CultureInfo.InvariantCulture);
            if (t == typeof(RectangleF))
                return new RectangleF((float)c.Attribute("X"), (float)c.Attribute("Y"), (float)c.Attribute("Width"), (float)c.Attribute("Height"));
            if (t == typeof(XElement))
                return c.Elements().FirstOrDefault();
            if (t == typeof(KeyValuePair<string, string>))
                return new KeyValuePair<string, string>((string)c.Attribute("Key"), c.Value);
            if (typeof(IList).IsAssignableFrom(t))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var i in c.Elements())
                {
                    list.Add(Parse(t.GetGenericArguments()[0], i));
                }
                return list;
            }
            return Fill(Activator.CreateInstance(t), c);
        }
    }
}
