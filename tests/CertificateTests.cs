/*
 * Sets up signing certificates and a local signing server process, then checks certificate
 * listing, stamp images and certificate signing through the driver's hub, plus direct SOAP calls.
 * SigningServerFixture creates or reuses two certificates in the current user's store. It also
 * writes data.json, which holds the revoked thumbprint and one workstep per scenario, and starts
 * SigningServer.exe on a free port. Tests get a connection and hub proxy from the shared program
 * fixture. Sign registers a SigningResult handler before invoking, then waits for the asynchronous
 * result. The workstep id passed to the hub selects which scenario the server answers with, so
 * each refusal case maps to one workstep flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TeldaBex.SignatureHandlers.DigitalSignature;
using TeldaBex.SSP;
using Xunit;

namespace TeldaBex.Tests
{
    /// <summary>
    /// Two signing certificates made with openssl and imported into CurrentUser\My (the second on
    /// the server's revocation list), and the signing server stand-in with a workstep per path.
    /// </summary>
    public class SigningServerFixture : IDisposable
    {
        /// <summary>
        /// Thumbprints of the two certificates, the temporary working directory, and the server's
        /// SOAP, e-signature and log endpoints, all built from one root URL.
        /// </summary>
        public string Good, Revoked, Dir, Url, ESigUrl, LogUrl;
        readonly Process server;

        public SigningServerFixture()
        {
            // A fresh directory per fixture holds the key files, the document and the server's
            // output, and is deleted in Dispose.
            Dir = Path.Combine(Path.GetTempPath(), "teldabex-cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Good = Cert("TeldaBex Good Signer");
            Revoked = Cert("TeldaBex Revoked Signer");
            File.WriteAllText(Path.Combine(Dir, "doc.txt"), "Document to sign");
            // Most worksteps have one field in batch "b". "ok" has two fields in the same batch
            // plus a code, "batches" uses two different batch ids, and "nobatch" has fields with
            // no batch id.
            var one = new[] { "b" };
            var data = new
            {
                Revoked = new[] { Revoked },
                Worksteps = new[]
                {
                    Ws("ok", new[] { "b", "b" }, code: "1234"), Ws("revoked", one), Ws("nocrl", one, crl: false),
                    Ws("signed", one, finished: true), Ws("batches", new[] { "a", "b" }), Ws("nobatch", new string[] { null, null }),
                    Ws("padonly", one, allowed: "Signature"), Ws("locked", one, locked: true), Ws("show", one, show: "CN=TeldaBex Good")
                }
            };
            var root = StartServer(Dir, data, out server);
            Url = root + "ssp/WorkstepController.Process.asmx";
            ESigUrl = root + "esig/";
            LogUrl = root + "log/jsnlog";
        }

        /// <summary>
        /// Starts the signing server stand-in on a free port with the data in dir, and returns its
        /// root URL once it listens.
        /// </summary>
        public static string StartServer(string dir, object data, out Process server)
        {
            File.WriteAllText(Path.Combine(dir, "data.json"), JsonConvert.SerializeObject(data));
            // Binding to port 0 lets the system choose a free port; the listener is stopped so the
            // server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SigningServer.exe");
            // Server arguments are the port, the data file and an output directory where the
            // server writes files such as stamp images and the received log.
            server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{dir}/data.json\" \"{dir}/out\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading one line blocks until the server prints its first output, which is taken as
            // the sign that it listens.
            server.StandardOutput.ReadLine();
            // Drains the rest of stdout in the background so the server never blocks on a full
            // pipe.
            server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            return $"http://localhost:{port}/";
        }

        /// <summary>
        /// Each entry in batches becomes field "f" plus its index on page 1, 200 pixels right of
        /// the previous one, with a Sign task carrying that batch id. For example, {"a","b"} gives
        /// f0 at X 50 in batch a and f1 at X 250 in batch b. allowed sets the one allowed signature
        /// type for every field.
        /// </summary>
        static object Ws(string id, string[] batches, string allowed = "Digital_X509", string code = null, bool finished = false,
            bool locked = false, bool crl = true, string show = null) => new
        {
            Id = id,
            Document = "doc.txt",
            Code = code,
            LockedByOtherUser = locked,
            CrlChecked = crl,
            ShowCertificates = show == null ? null : new[] { show },
            WorkstepStatus = new { Finished = finished },
            SignatureTemplate = new
            {
                Sigs = batches.Select((b, i) => new
                {
                    Id = "f" + i,
                    PageNumber = 1,
                    Position = new { X = 50 + 200 * i, Y = 700, Width = 180, Height = 50 },
                    AllowedSigs = new[] { new { SigType = allowed, AllowedSigTypeId = "t" } }
                })
            },
            WorkstepPolicy = new { WorkstepTasks = new { Tasks = batches.Select((b, i) => new { Type = "Sign", Id = "f" + i, BatchId = b }) } }
        };

        /// <summary>
        /// A certificate with its private key in CurrentUser\My, made once and then reused (Mono
        /// keeps one key per subject, so a second import of the same subject would orphan the first).
        /// </summary>
        string Cert(string name)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // A match needs the exact subject and a private key; a certificate without its key is
            // not reused.
            var found = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(x => x.Subject == "CN=" + name && x.HasPrivateKey);
            store.Close();
            if (found != null)
            {
                return found.Thumbprint;
            }
            var f = Path.Combine(Dir, name.Replace(' ', '_'));
            // Self-signed RSA 2048 certificate valid 3650 days, with digital signature and
            // non-repudiation key usage; -nodes leaves the key file unencrypted.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj \"/CN={name}\" -addext keyUsage=digitalSignature,nonRepudiation -keyout {f}.key -out {f}.pem");
            // The PKCS#12 file uses password pw with SHA1 and 3DES; the same password is given to
            // certmgr and to X509Certificate2 below.
            Run("openssl", $"pkcs12 -export -in {f}.pem -inkey {f}.key -out {f}.pfx -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            Run("certmgr", $"-add -c -p pw My {f}.pfx");
            return new X509Certificate2(f + ".pfx", "pw").Thumbprint;
        }

        static void Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Stdout is read to the end before waiting so the child cannot block on a full pipe;
            // stderr is read only to build the failure message.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                throw new Exception(file + " " + args + ": " + p.StandardError.ReadToEnd());
            }
        }

        public void Dispose()
        {
            // Certificates are left in the store, so later fixtures find and reuse them.
            server.Kill();
            Directory.Delete(Dir, true);
        }
    }

    [Collection("Program")]
    public class CertificateTests : IClassFixture<SigningServerFixture>
    {
        readonly ProgramFixture program;
        readonly SigningServerFixture server;

        public CertificateTests(ProgramFixture program, SigningServerFixture server)
        {
            this.program = program;
            this.server = server;
        }

        /// <summary>
        /// Calls a signing method and waits for the page's SigningResult.
        /// </summary>
        Tuple<int, string> Sign(Func<IHubProxy, string> call)
        {
            // The handler is registered while connecting, before the call, so a fast result cannot
            // be missed; TrySetResult keeps only the first.
            var done = new TaskCompletionSource<Tuple<int, string>>();
            var c = program.Connect(h => h.On<int, string>("SigningResult", (code, msg) => done.TrySetResult(Tuple.Create(code, msg))));
            // Item1 is the connection, closed once the result is in; Item2 is the hub proxy.
            using (c.Item1)
            {
                Assert.Equal("OK", call(c.Item2));
                Assert.True(done.Task.Wait(60000));
                return done.Task.Result;
            }
        }

        static string Call(IHubProxy hub, string method, params object[] args) => hub.Invoke<string>(method, args).Result;

        [Fact]
        public void GetCertificatesListsStoreAndServerChoice()
        {
            var c = program.Connect();
            using (c.Item1)
            {
                // Without arguments, every store certificate is listed. With the e-signature URL
                // and the "show" workstep, whose ShowCertificates entry is CN=TeldaBex Good, the
                // good certificate must appear and the revoked one must not.
                var all = c.Item2.Invoke<List<CertificateInfo>>("GetCertificates").Result.Select(x => x.Thumbprint).ToList();
                Assert.Contains(server.Good, all);
                Assert.Contains(server.Revoked, all);
                var shown = c.Item2.Invoke<List<CertificateInfo>>("GetCertificates", server.ESigUrl, "show").Result.Select(x => x.Thumbprint).ToList();
                Assert.Contains(server.Good, shown);
                Assert.DoesNotContain(server.Revoked, shown);
            }
        }

        [Fact]
        public void GetCertImageDrawsStampInLanguage()
        {
            var c = program.Connect();
            using (c.Item1)
            {
                string Image(params object[] args) => c.Item2.Invoke<string>("GetCertImage", args).Result;
                int[] TopLine(string png)
                {
                    // Decodes the base64 PNG, requires 833 by 208 pixels, skips rows whose pixels
                    // all have alpha zero and returns the ARGB values of the next 15 rows, the top
                    // of the first text line.
                    using (var b = new Bitmap(new MemoryStream(Convert.FromBase64String(png))))
                    {
                        Assert.Equal(new Size(833, 208), b.Size);
                        var rows = Enumerable.Range(0, b.Height).Select(y => Enumerable.Range(0, b.Width).Select(x => b.GetPixel(x, y).ToArgb()).ToArray());
                        return rows.SkipWhile(r => r.All(p => p >> 24 == 0)).Take(15).SelectMany(r => r).ToArray();
                    }
                }
                var sl = TopLine(Image(server.Good));
                // No language must draw the same as "sl", "en" must draw differently, and an
                // unknown thumbprint such as "00" gives null.
                Assert.Equal(sl, TopLine(Image(server.Good, "sl")));
                Assert.NotEqual(sl, TopLine(Image(server.Good, "en")));
                Assert.Null(Image("00"));
            }
        }

        [Fact]
        public void LongStampLineIsMeasuredWholeAsItIsDrawn()
        {
            // Twelve OU parts joined with commas make one very long value.
            var subject = string.Join(", ", Enumerable.Range(1, 12).Select(i => "OU=TeldaBex Signing Unit " + i));
            var lines = new List<KeyValue> { new KeyValue("Podpisnik:", subject) };
            using (var image = DigitalSignatureHandler.GenerateImage(null, lines, 12, 200, 50, 300, false))
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            using (var font = new Font("Arial", 50, GraphicsUnit.Pixel))
            {
                // The stamp must be at least as wide as the whole value with its leading space at
                // 50-pixel Arial, so the line is not cut.
                var unwrapped = graphics.MeasureString(" " + subject, font, PointF.Empty, StringFormat.GenericTypographic).Width;
                Assert.True(image.Width >= (int)unwrapped, image.Width + " < " + unwrapped);
            }
        }

        [Fact]
        public void SignWithCertAuthSignsEveryFieldAndFinishes()
        {
            var result = Sign(hub =>
            {
                var ok = Call(hub, "SignWithCertAuth", "ok", server.Good, server.Url, server.ESigUrl);
                // A second call while the first signing runs is refused; the first call's OK is
                // what Sign checks.
                Assert.Equal("ERROR: Signing in progress!", Call(hub, "SignWithCertAuth", "ok", server.Good, server.Url, server.ESigUrl));
                return ok;
            });
            Assert.Equal(Tuple.Create(0, "OK"), result);
            // Checks through the SOAP client that the workstep finished with both fields applied,
            // needs no authentication, has all tasks completed, and that the stamp image for field
            // f1 was written.
            var soap = new XyzmoService(new Uri(server.Url));
            var info = soap.GetWorkstepInfo("ok", soap.GetTransactionInfo("test"));
            Assert.True(info.WorkstepStatus.Finished);
            Assert.Equal(2, info.WorkstepStatus.AppliedSignatures);
            Assert.False(info.AuthenticationNecessary);
            Assert.True(info.WorkstepPolicy.WorkstepTasks.Tasks.All(x => x.Completed));
            Assert.True(File.Exists(Path.Combine(server.Dir, "out", "ok-f1.png")));
        }

        [Theory]
        [InlineData("revoked", null, 20, "Potrdilo je preklicano!")]
        [InlineData("revoked", "EN", 20, "The certificate is revoked!")]
        [InlineData("revoked", "de", 20, "Potrdilo je preklicano!")]
        [InlineData("nocrl", null, 3, "Seznam preklicanih potrdil (CRL) ni bil preverjen!")]
        [InlineData("signed", null, BrarerixErrorCodes.WRK_ALREADY_SIGNED, "Document already signed!")]
        [InlineData("batches", null, DriverReturnStatus.ERROR_MULTIPLE_BATCHES, "Multiple batchIds not supported!")]
        [InlineData("nobatch", null, DriverReturnStatus.ERROR_BATCH_REQUIRED, "Multiple signatures allowed only for batch signing!")]
        [InlineData("padonly", null, DriverReturnStatus.ERROR_SIGNATURE_TYPE, "Not all signature in batch allow local certificate signature!")]
        [InlineData("locked", null, BrarerixErrorCodes.WRK_LOCKED_BY_OTHER_USER, "Workstep locked is locked by another user")]
        public void SignWithCertAuthRefuses(string workstep, string language, int code, string message)
        {
            // Only "revoked" uses the revoked certificate; the other cases use the good one, so
            // the refusal comes from the workstep. "EN" gives English, while "de" gives the same
            // text as no language.
            var cert = workstep == "revoked" ? server.Revoked : server.Good;
            Assert.Equal(Tuple.Create(code, message), Sign(hub => Call(hub, "SignWithCertAuth", workstep, cert, server.Url, server.ESigUrl, language)));
        }

        [Fact]
        public void SignWithCertWithoutESigFailsCrlCheck()
        {
            // SignWithCert takes no e-signature URL; the "nocrl" workstep then ends in ERROR_OTHER
            // with a message starting "ERROR: ".
            var result = Sign(hub => Call(hub, "SignWithCert", "nocrl", server.Good, server.Url));
            Assert.Equal(DriverReturnStatus.ERROR_OTHER, result.Item1);
            Assert.StartsWith("ERROR: ", result.Item2);
        }

        [Fact]
        public void SignWithCertAuthFromOtherConnectionIsInUse()
        {
            var first = program.Connect();
            // A second open connection makes the first connection's signing call answer IN_USE.
            var second = program.Connect();
            using (first.Item1)
            using (second.Item1)
            {
                Assert.Equal("IN_USE", Call(first.Item2, "SignWithCertAuth", "ok", server.Good, server.Url, server.ESigUrl));
            }
        }

        [Fact]
        public void ServiceErrorsCarryServerMessage()
        {
            var soap = new XyzmoService(new Uri(server.Url));
            // The server rejects PIN "0000". The exception carries ERROR_SWITCH_KO and the
            // server's own message, and an unknown workstep id carries "Workstep not found".
            var e = Assert.Throws<TeldaBexException>(() => soap.AuthenticateWorkstep("ok", "Pin", "0000", soap.GetTransactionInfo("test")));
            Assert.Equal((DriverReturnStatus.ERROR_SWITCH_KO, "Authentication failed"), (e.Code, e.Message));
            e = Assert.Throws<TeldaBexException>(() => soap.GetWorkstepInfo("none", soap.GetTransactionInfo("test")));
            Assert.Equal("Workstep not found", e.Message);
        }

        [Fact]
        public void SetParamsSendsLogEventsUntilDisconnect()
        {
            // The server appends each received batch to out/jsnlog.log as one JSON line; its "lg"
            // array holds entries whose "m" is itself a JSON string.
            var log = Path.Combine(server.Dir, "out", "jsnlog.log");
            var id = "log-" + Guid.NewGuid().ToString("N");
            var c = program.Connect();
            using (c.Item1)
            {
                // SetParams points the driver's log sending at the server with this id as
                // WorkstepId; the GetCertificates call then produces a log event to look for.
                c.Item2.Invoke("SetParams", server.LogUrl, id).Wait();
                c.Item2.Invoke<List<CertificateInfo>>("GetCertificates").Wait();
                var sent = false;
                // Polls up to 50 times at 200 ms for an event naming the call and carrying the id.
                for (var i = 0; i < 50 && !sent; i++)
                {
                    Thread.Sleep(200);
                    sent = File.Exists(log) && File.ReadAllLines(log).SelectMany(x => JObject.Parse(x)["lg"]).Select(x => JObject.Parse((string)x["m"]))
                        .Any(x => (string)x["Message"] == "CALL GetCertificates" && (string)x["WorkstepId"] == id);
                }
                Assert.True(sent);
            }
            // After disconnecting, pending sends get time to finish. A later connect and
            // disconnect must then leave the file length unchanged, showing that sending stopped
            // with the connection that set it.
            Thread.Sleep(1500);
            var length = new FileInfo(log).Length;
            program.Connect().Item1.Dispose();
            Thread.Sleep(1500);
            Assert.Equal(length, new FileInfo(log).Length);
        }
    }
}
