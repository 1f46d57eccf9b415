// Stand-in for the signing server: the workstep SOAP 1.1 service (/WorkstepController.Process.asmx),
// the eSig REST calls (signing/worksteps/{id}/code, checkCertificate, filterCertificate) and a JSNLog
// receiver (POST .../jsnlog), on localhost. Worksteps come from a JSON data file; their state lives
// while the program runs; signatures, images and finished documents are written to an output folder.
// Run: mono SigningServer.exe <port> [<data file>] [<output folder>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using xyzmo.WorkstepController.Types;

namespace SigningServer
{
    class Data
    {
        public List<string> Revoked { get; set; } = new List<string>();
        public List<Workstep> Worksteps { get; set; } = new List<Workstep>();
    }

    class Workstep
    {
        public string Id { get; set; }
        public string Document { get; set; }
        public string Code { get; set; }
        public bool LockedByOtherUser { get; set; }
        public bool CrlChecked { get; set; } = true;
        public List<string> ShowCertificates { get; set; }
        public WorkstepStatus WorkstepStatus { get; set; } = new WorkstepStatus();
        public SignatureTemplate SignatureTemplate { get; set; } = new SignatureTemplate();
        public WorkstepPolicy WorkstepPolicy { get; set; } = new WorkstepPolicy();

        [JsonIgnore] public byte[] Content;
        [JsonIgnore] public bool Authenticated;
        [JsonIgnore] public (SignaturePreparation prep, byte[] hash, string transactionId)? Pending;
    }

    class Refused : Exception
    {
        public Refused(string message) : base(message) { }
    }

    static class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Ns = "http://tempuri.org/";
        static Data data;
        static string outDir;

        static void Main(string[] args)
        {
            var file = Path.GetFullPath(args.Length > 1 ? args[1] : "worksteps.json");
            outDir = args.Length > 2 ? args[2] : Path.Combine(Path.GetDirectoryName(file), "out");
            Directory.CreateDirectory(outDir);
            data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(file));
            foreach (var w in data.Worksteps)
            {
                w.Content = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(file), w.Document));
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"Signing server on port {args[0]}, {data.Worksteps.Count} worksteps, output in {outDir}");
            while (true)
            {
                Handle(listener.GetContext());
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var status = 200;
            var type = "application/json";
            string answer = "";
            try
            {
                var m = Regex.Match(path, @"signing/worksteps/([^/]+)/(code|checkCertificate|filterCertificate)$");
                if (path.EndsWith("/WorkstepController.Process.asmx"))
                {
                    type = "text/xml; charset=utf-8";
                    answer = SoapCall(XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First());
                }
                else if (path.EndsWith("/jsnlog"))
                {
                    File.AppendAllText(Path.Combine(outDir, "jsnlog.log"), body + "\n");
                }
                else if (m.Success && Find(Uri.UnescapeDataString(m.Groups[1].Value)) is Workstep w)
                {
                    (status, answer) = Rest(w, m.Groups[2].Value, body);
                }
                else
                {
                    status = 404;
                    answer = JsonConvert.SerializeObject(new { Description = "Not found: " + path });
                }
            }
            catch (Exception e)
            {
                status = 500;
                answer = JsonConvert.SerializeObject(new { Description = e.Message });
            }
            Console.WriteLine($"{ctx.Request.HttpMethod} {path} {status}");
            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static Workstep Find(string id) => data.Worksteps.FirstOrDefault(x => x.Id == id);

        static (int, string) Rest(Workstep w, string call, string body)
        {
            if (call == "code")
            {
                return w.LockedByOtherUser ? (400, $"Workstep {w.Id} is locked by another user") : (200, JsonConvert.SerializeObject(w.Code ?? ""));
            }
            var cert = new X509Certificate2(Convert.FromBase64String((string)JObject.Parse(body)["Base64Cert"]));
            if (call == "filterCertificate")
            {
                var show = w.ShowCertificates == null || w.ShowCertificates.Any(x =>
                    string.Equals(x, cert.Thumbprint, StringComparison.OrdinalIgnoreCase) || cert.Subject.Contains(x));
                return (200, JsonConvert.SerializeObject(new { Show = show }));
            }
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(cert);
            return (200, JsonConvert.SerializeObject(new
            {
                Revoked = w.CrlChecked && data.Revoked.Any(x => string.Equals(x, cert.Thumbprint, StringComparison.OrdinalIgnoreCase)),
                w.CrlChecked,
                Qualified = cert.Extensions["1.3.6.1.5.5.7.1.3"] != null,
                ValidDate = cert.NotBefore <= DateTime.Now && DateTime.Now <= cert.NotAfter,
                UntrustedRoot = chain.ChainStatus.Any(x => x.Status == X509ChainStatusFlags.UntrustedRoot)
            }));
        }

        /// <summary>
        /// One SOAP operation; every answer is a WorkstepControllerResult, a refusal a failed one
        /// with its message.
        /// </summary>
        static string SoapCall(XElement op)
        {
            string Arg(string name) => (string)op.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            WorkstepControllerResult result;
            try
            {
                var w = Find(Arg("workstepId")) ?? throw new Refused("Workstep not found");
                var tr = TransactionInformation.FromXElement(XElement.Parse(Arg("transactionInformation")));
                var info = Operation(op.Name.LocalName, w, tr, Arg);
                result = new WorkstepControllerResult { Result = WorkstepControllerResult.BaseResult.OK, OkInfoChildNode = info };
            }
            catch (Refused e)
            {
                result = new WorkstepControllerResult { Result = WorkstepControllerResult.BaseResult.Failed, ErrorInformation = new ErrorInfo { ErrorMessage = e.Message } };
            }
            var name = op.Name.LocalName;
            return new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Ns + (name + "Response"), new XElement(Ns + (name + "Result"), result.ToXml())))).ToString();
        }

        static XElement Operation(string name, Workstep w, TransactionInformation tr, Func<string, string> arg)
        {
            switch (name)
            {
                case "GetWorkstepInformation_v2":
                    return Info(w);
                case "AuthenticateForWorkstep_v1":
                    if (arg("authenticationProvider") != "Pin" || string.IsNullOrEmpty(w.Code) || arg("authenticationCode") != w.Code)
                        throw new Refused("Authentication failed");
                    w.Authenticated = true;
                    return Info(w);
                case "PrepareSignWorkstepDocument_v2":
                {
                    var prep = SignaturePreparation.FromXElement(XElement.Parse(arg("signaturePreparation")));
                    OpenField(w, prep.SigFieldId, Sig.SigTypes.Digital_X509);
                    if (prep.SignatureHashAlgorithm != xyzmo.WorkstepController.Types.Enums.HashAlgorithms.SHA256)
                        throw new Refused("Unsupported hash algorithm");
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(w.Content.Concat(Encoding.UTF8.GetBytes(prep.ToXml())).ToArray());
                        w.Pending = (prep, hash, tr.TransactionId);
                        return new SignaturePreparationResult { DocumentHash = hash }.ToXElement();
                    }
                }
                case "FinalizeSignWorkstepDocument_v2":
                {
                    var p = w.Pending ?? throw new Refused("No prepared signature");
                    if (p.transactionId != tr.TransactionId)
                        throw new Refused("The signature was prepared in another transaction");
                    OpenField(w, p.prep.SigFieldId, Sig.SigTypes.Digital_X509);
                    var signature = FinalizeSignatureConfiguration.FromXElement(XElement.Parse(arg("finalizeSignatureConfiguration"))).DocumentSignature;
                    using (var rsa = new X509Certificate2(Convert.FromBase64String(p.prep.SigningCert)).GetRSAPublicKey())
                    {
                        if (!rsa.VerifyHash(p.hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                            throw new Refused("The signature does not match the signing certificate");
                    }
                    w.Pending = null;
                    Apply(w, p.prep, signature, "sig");
                    return Info(w);
                }
                case "SignWorkstepDocument_v2":
                {
                    var sig = Signature.FromXElement(XElement.Parse(arg("signature")));
                    OpenField(w, sig.SigFieldId, sig.EncryptedSignatureDataContainer == null ? Sig.SigTypes.SignatureImage : Sig.SigTypes.Signature);
                    Apply(w, sig, Encoding.UTF8.GetBytes(sig.EncryptedSignatureDataContainer ?? ""), "bio.xml");
                    return Info(w);
                }
                case "FinishWorkstep_v2":
                    Open(w);
                    if (w.WorkstepStatus.AppliedSignatures == 0)
                        throw new Refused("No signature applied");
                    w.WorkstepStatus.Finished = true;
                    File.WriteAllBytes(Path.Combine(outDir, w.Id + ".signed"), w.Content);
                    return Info(w);
                case "RetrieveDocumentHashForDocumentBinding_v2":
                {
                    var algo = XElement.Parse(arg("hashAlgorithm")).Value;
                    using (var h = HashAlgorithm.Create(algo) ?? throw new Refused("Unknown hash algorithm " + algo))
                    {
                        return new XElement("DocumentHash", new XElement("hashAlgorithmIdentifier", algo),
                            new XElement("hash", Convert.ToBase64String(h.ComputeHash(w.Content))),
                            new XElement("offset", 0), new XElement("length", w.Content.Length));
                    }
                }
                default:
                    throw new Refused("Unknown operation " + name);
            }
        }

        static XElement Info(Workstep w)
        {
            return new ClientWorkstepInformation
            {
                WorkstepStatus = w.WorkstepStatus,
                AuthenticationNecessary = !string.IsNullOrEmpty(w.Code) && !w.Authenticated,
                SignatureTemplate = w.SignatureTemplate,
                WorkstepPolicy = w.WorkstepPolicy
            }.ToXElement();
        }

        static void Open(Workstep w)
        {
            if (w.WorkstepStatus.Finished)
                throw new Refused("Workstep already finished");
            if (w.LockedByOtherUser)
                throw new Refused("Workstep is locked by another user");
            if (!string.IsNullOrEmpty(w.Code) && !w.Authenticated)
                throw new Refused("Authentication necessary");
        }

        /// <summary>
        /// The field's sign task must be open and the field must allow the signature type.
        /// </summary>
        static void OpenField(Workstep w, string fieldId, Sig.SigTypes type)
        {
            Open(w);
            var sig = w.SignatureTemplate.Sigs.FirstOrDefault(x => x.Id == fieldId) ?? throw new Refused("No signature field " + fieldId);
            if (!w.WorkstepPolicy.WorkstepTasks.Tasks.Any(x => x.Type == Task.TaskTypes.Sign && x.Id == fieldId && !x.Completed))
                throw new Refused("No open sign task for field " + fieldId);
            if (!(sig.AllowedSigs?.Select(x => x.SigType) ?? new[] { sig.SigType }).Contains(type))
                throw new Refused($"Field {fieldId} does not allow {type}");
        }

        /// <summary>
        /// The signature goes into the document, the field's task is completed, and the
        /// signature data and image are kept in the output folder.
        /// </summary>
        static void Apply(Workstep w, Signature sig, byte[] signature, string extension)
        {
            // Applying a signature here only appends the signature's XML and its data to the
            // stored bytes. The .signed output is therefore these pieces joined end to end, not a
            // document with an embedded signature.
            w.Content = w.Content.Concat(Encoding.UTF8.GetBytes(sig.ToXml())).Concat(signature).ToArray();
            w.WorkstepPolicy.WorkstepTasks.Tasks.First(x => x.Type == Task.TaskTypes.Sign && x.Id == sig.SigFieldId).Completed = true;
            w.WorkstepStatus.AppliedSignatures++;
            var name = Path.Combine(outDir, w.Id + "-" + sig.SigFieldId);
            File.WriteAllBytes(name + "." + extension, signature);
            File.WriteAllBytes(name + ".png", Convert.FromBase64String(sig.SignatureImage ?? ""));
        }
    }
}
