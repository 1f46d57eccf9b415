/*
 * Exercises the pad signing path end to end. PadServerFixture starts a signing server over a
 * temporary directory holding one document and seven worksteps, each shaped to reach one branch,
 * and PadTests drives WacomPadHandler against it. The pad appears only while the TELDABEX_PAD
 * environment variable is set, and the biometric licence is granted per test; Dispose clears both
 * so no state carries into the next test. Sign runs the handler on a worker task and waits for the
 * signing screen. The test then feeds pen strokes and touches to the pad and reads the outcome
 * from the task, the workstep status or the server's output files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using TeldaBex.SignatureHandlers.WacomPad;
using TeldaBex.SSP;
using xyzmo.Sdk;
using xyzmo.Sdk.Biometric.Signature.Devices.WacomSignPadDevice;
using xyzmo.Sdk.Licensing;
using static xyzmo.Sdk.Licensing.Components.LicensedComponent;
using xyzmo.WorkstepController.Types;
using Xunit;

namespace TeldaBex.Tests
{
    // The signing server stand-in with a workstep per pad case.
    public class PadServerFixture : IDisposable
    {
        /// <summary>
        /// Dir holds the document and receives the server's out folder; Url is the SOAP endpoint
        /// and ESigUrl the esig base, both built on the root the server reports.
        /// </summary>
        public string Dir, Url, ESigUrl;
        readonly Process server;

        public PadServerFixture()
        {
            // A fresh GUID-named directory per fixture keeps repeated runs from sharing files;
            // Dispose deletes it recursively.
            Dir = Path.Combine(Path.GetTempPath(), "teldabex-pad-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "doc.txt"), "Document to sign on the pad");
            // Each workstep targets one case: bio carries a code, keep allows only an image, done
            // is already finished, applied already holds one signature, two has two fields, x509
            // allows only a digital signature, and plain has no allowed-types list.
            var worksteps = new[]
            {
                W("bio", code: "1234"), W("keep", "SignatureImage"), W("done", finished: true), W("applied", applied: 1),
                W("two", fields: 2), W("x509", "Digital_X509"), W("plain", null)
            };
            // StartServer hands back the process through out, and Dispose later kills that
            // process.
            var root = SigningServerFixture.StartServer(Dir, new { Worksteps = worksteps }, out server);
            Url = root + "ssp/WorkstepController.Process.asmx";
            ESigUrl = root + "esig/";
        }

        /// <summary>
        /// fields sets how many signature fields and matching Sign tasks exist, named f0, f1 and so
        /// on. allowed becomes both the field's SigType and its single AllowedSigs entry with type
        /// id "t". A null allowed gives a Digital_X509 field with no AllowedSigs, which is how
        /// plain differs from x509.
        /// </summary>
        static object W(string id, string allowed = "Signature", int fields = 1, string code = null, bool finished = false, int applied = 0) => new
        {
            Id = id, Document = "doc.txt", Code = code, WorkstepStatus = new { Finished = finished, AppliedSignatures = applied },
            SignatureTemplate = new
            {
                Sigs = Enumerable.Range(0, fields).Select(i => new
                {
                    Id = "f" + i, PageNumber = 1, SigType = allowed ?? "Digital_X509", Position = new { Width = 100, Height = 40 },
                    AllowedSigs = allowed == null ? null : new[] { new { SigType = allowed, AllowedSigTypeId = "t" } }
                })
            },
            WorkstepPolicy = new { WorkstepTasks = new { Tasks = Enumerable.Range(0, fields).Select(i => new { Type = "Sign", Id = "f" + i }) } }
        };

        /// <summary>
        /// A transaction is fetched first because GetWorkstepInfo takes it as an argument; only the
        /// status part of the answer is returned.
        /// </summary>
        public WorkstepStatus Status(string id)
        {
            var soap = new XyzmoService(new Uri(Url));
            return soap.GetWorkstepInfo(id, soap.GetTransactionInfo("test")).WorkstepStatus;
        }

        public void Dispose()
        {
            // The server is killed before the directory is removed, so the recursive delete runs
            // with nothing serving from it.
            server.Kill();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Sharing the Program collection keeps these tests from running alongside the other hub tests,
    /// which matters because the pad variable and the licence are process-wide.
    /// </summary>
    [Collection("Program")]
    public class PadTests : IClassFixture<PadServerFixture>, IDisposable
    {
        readonly ProgramFixture program;
        readonly PadServerFixture server;

        public PadTests(ProgramFixture program, PadServerFixture server)
        {
            this.program = program;
            this.server = server;
        }

        /// <summary>
        /// Read fresh on every use; it can be null until the pad has been opened, which NextScreen
        /// allows for.
        /// </summary>
        static WacomSignPadDeviceImplementation Pad => WacomSignPadDeviceImplementation.Current;

        /// <summary>
        /// Setting the variable makes the pad visible to detection and signing, and null removes
        /// it, which the unplug case does mid-signature.
        /// </summary>
        static void Plug(bool on) => Environment.SetEnvironmentVariable("TELDABEX_PAD", on ? @"\\?\hid#vid_056a&pid_00a8#7&1a2b&0&0000" : null);

        /// <summary>
        /// Runs after every test so each one starts with no pad and no licence.
        /// </summary>
        public void Dispose()
        {
            Plug(false);
            SdkLicense.SetLicense(BiometricSignature, null);
        }

        // The red value at the Accept button: 255 on the idle screen, 224 on the signing one.
        static int Button()
        {
            // LastScreen is an image file path; the bitmap is disposed right after reading one
            // pixel so the file is not held open.
            using (var b = new Bitmap(Pad.LastScreen))
                return b.GetPixel(400, 440).R;
        }

        static void NextScreen(string before, string kind)
        {
            // Polls every 50 ms for up to 200 rounds, about ten seconds, until a pad exists and
            // shows a screen other than before whose name ends with kind. Passing the earlier
            // screen keeps a stale screen from matching. On timeout the assertion reports the last
            // screen shown.
            for (var i = 0; i < 200 && (Pad == null || Pad.LastScreen == before || !Pad.LastScreen.EndsWith(kind)); i++)
                Thread.Sleep(50);
            Assert.EndsWith(kind, Pad.LastScreen);
        }

        // WacomPadHandler.Sign behind the licence; its end as "code: message".
        Task<string> Sign(string workstep, bool capture = true)
        {
            // The pad and licence must be in place before the handler starts on its worker task.
            Plug(true);
            SdkLicense.SetLicense(BiometricSignature, new License(BiometricSignature, false));
            // Taken before starting so NextScreen waits for this handler's signing screen, not one
            // left from an earlier test; null when no pad object exists yet.
            var before = Pad?.LastScreen;
            // The blocking handler runs on a worker so the test thread can drive the pad
            // meanwhile. Any other exception surfaces when Result is read.
            var task = Task<string>.Factory.StartNew(() =>
            {
                try
                {
                    new WacomPadHandler(workstep, server.Url, server.ESigUrl).Sign();
                    return "OK";
                }
                catch (TeldaBexException e)
                {
                    return e.Code + ": " + e.Message;
                }
            });
            // Refusal cases pass capture false because the handler stops before any signing screen
            // appears, so waiting would only time out.
            if (capture)
                NextScreen(before, "signing.png");
            return task;
        }

        [Fact]
        public void PadIsFoundOnlyWhenConfiguredAndShowsIdle()
        {
            // Item1 is the connection and Item2 the hub proxy; detection runs before and after
            // plugging to show it follows the variable on each call.
            var c = program.Connect();
            using (c.Item1)
            {
                Assert.False(c.Item2.Invoke<DetectionResult>("DetectDevices").Result.PadFound);
                Plug(true);
                Assert.True(c.Item2.Invoke<DetectionResult>("DetectDevices").Result.PadFound);
            }
            var before = Pad.LastScreen;
            Assert.True(WacomDriver.Connect(true));
            NextScreen(before, "information.png");
            Assert.Equal(255, Button());
        }

        [Fact]
        public void SignWithPadIsRefusedByLicenceServer()
        {
            // TrySetResult keeps only the first SigningResult callback.
            var done = new TaskCompletionSource<Tuple<int, string>>();
            var c = program.Connect(h => h.On<int, string>("SigningResult", (code, msg) => done.TrySetResult(Tuple.Create(code, msg))));
            using (c.Item1)
            {
                // SignWithPad answers OK at once and reports the outcome later through
                // SigningResult, so the test waits up to 30 seconds. No licence is set here, so
                // the outcome is the licence server's refusal with code 1, and keep gets no
                // applied signature.
                Assert.Equal("OK", c.Item2.Invoke<string>("SignWithPad", "keep", server.Url, server.ESigUrl).Result);
                Assert.True(done.Task.Wait(30000));
            }
            Assert.Equal(1, done.Task.Result.Item1);
            Assert.StartsWith("ERROR: The licence server", done.Task.Result.Item2);
            Assert.Equal(0, server.Status("keep").AppliedSignatures);
        }

        [Fact]
        public void RetryThenAcceptSignsWithImageAndBoundBiometricDataAndFinishes()
        {
            var sign = Sign("bio");
            // Sign returns once the signing screen is up, so the Accept pixel reads 224.
            Assert.Equal(224, Button());
            // The first stroke, starting at x 111 with pressure 600, is thrown away by the touch
            // at 550, 440, which brings up a fresh signing screen.
            Pad.Pen(600, new Point(111, 100), new Point(150, 160));
            var before = Pad.LastScreen;
            Pad.Touch(550, 440);
            NextScreen(before, "signing.png");
            Pad.Pen(600, new Point(222, 200), new Point(160, 120), new Point(240, 260), new Point(300, 180));
            // The second stroke is accepted by touching 400, 440, the same pixel Button reads.
            Pad.Touch(400, 440);
            Assert.Equal("OK", sign.Result);
            Assert.True(server.Status("bio").Finished);
            // The biometric XML must bind to the Base64 SHA-256 of doc.txt and hold the second
            // stroke's points with pressure 600, with nothing from the discarded stroke at x 111.
            var xml = File.ReadAllText(Path.Combine(server.Dir, "out", "bio-f0.bio.xml"));
            var hash = SHA256.Create().ComputeHash(File.ReadAllBytes(Path.Combine(server.Dir, "doc.txt")));
            Assert.Contains(Convert.ToBase64String(hash) + "</HashBinding>", xml);
            Assert.Contains("<Point x=\"222\" y=\"200\" p=\"600\"", xml);
            Assert.DoesNotContain("x=\"111\"", xml);
            // At least one pixel down the image's middle column must have alpha above 200, showing
            // the ink reached the image.
            using (var image = new Bitmap(Path.Combine(server.Dir, "out", "bio-f0.png")))
                Assert.Contains(Enumerable.Range(0, image.Height), y => image.GetPixel(image.Width / 2, y).A > 200);
        }

        [Theory]
        [InlineData("pad", "36: Not signed!")]
        [InlineData("hub", "36: Not signed!")]
        [InlineData("unplug", "37: Pad signing error!")]
        public void CancelOrLostPadEndsUnsigned(string how, string result)
        {
            // Each case starts a stroke on keep, then ends the session another way: touching 700,
            // 440, calling CancelPad from a second connection, or removing the pad.
            var sign = Sign("keep");
            Pad.Pen(600, new Point(100, 100), new Point(150, 160));
            if (how == "pad")
                Pad.Touch(700, 440);
            else if (how == "unplug")
                Plug(false);
            else
            {
                var c = program.Connect();
                c.Item2.Invoke("CancelPad").Wait();
                c.Item1.Dispose();
            }
            Assert.Equal(result, sign.Result);
            // After a cancel the pad is back on the idle screen with the Accept pixel at 255;
            // after unplugging, that check must be false.
            Assert.Equal(how != "unplug", Pad.LastScreen.EndsWith("information.png") && Button() == 255);
        }

        [Theory]
        [InlineData("done", BrarerixErrorCodes.WRK_ALREADY_SIGNED, true)]
        [InlineData("applied", BrarerixErrorCodes.WRK_ALREADY_SIGNED, true)]
        [InlineData("two", BrarerixErrorCodes.WRK_MULTIPLE_SIGNATURES, false)]
        [InlineData("x509", BrarerixErrorCodes.WRK_PAD_SIGTYPE, false)]
        [InlineData("plain", BrarerixErrorCodes.WRK_PAD_SIGTYPE, false)]
        public void SignRefusesUnfitWorkstep(string workstep, int code, bool finished)
        {
            // Only the code prefix is compared. done and applied must end finished, so applied is
            // finished by the refusal itself. two, x509 and plain are refused before any screen
            // appears and stay unfinished.
            Assert.StartsWith(code + ": ", Sign(workstep, false).Result);
            Assert.Equal(finished, server.Status(workstep).Finished);
        }

        [Theory]
        [InlineData(Sig.SigTypes.Signature, true)]
        [InlineData(Sig.SigTypes.SignatureImage, false)]
        [InlineData(null, true)]
        public void GetSignatureConfigCentresImageAndSendsXmlOnlyForBiometric(Sig.SigTypes? allowed, bool xml)
        {
            // Worked case: a 500 by 150 image fits a 100 by 40 field at width 100 and height 30,
            // and centring moves Y from 20 to 25. Page 2 comes back as 1.
            var sig = new Sig { PageNumber = 2, SigType = Sig.SigTypes.Signature, Position = new RectangleF(10, 20, 100, 40) };
            if (allowed != null)
                sig.AllowedSigs = new List<AllowedSig> { new AllowedSig { SigType = allowed.Value, AllowedSigTypeId = "t" } };
            // GetSignatureConfig is private, so it is reached through reflection on an instance
            // with no server URLs.
            var method = typeof(WacomPadHandler).GetMethod("GetSignatureConfig", BindingFlags.NonPublic | BindingFlags.Instance);
            var s = (Signature)method.Invoke(new WacomPadHandler("w", null, null), new object[] { sig, "<x/>", new Bitmap(500, 150) });
            Assert.Equal(new RectangleF(10, 25, 100, 30), s.Position);
            Assert.Equal(1, s.PositionPage);
            // The XML passes through only for a Signature entry or no list at all, and a sigTypeId
            // of "t" appears only when an AllowedSigs list was given.
            Assert.Equal(xml ? "<x/>" : null, s.EncryptedSignatureDataContainer);
            Assert.Equal(allowed == null ? 0 : 1, s.AdditionalInformation.Count(x => x.Key == "sigTypeId" && x.Value == "t"));
        }
    }
}
