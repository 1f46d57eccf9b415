using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace TeldaBex.Tests
{
    /// <summary>
    /// The kiosk jobs through the hub. The connection restarts the kiosk program; the test then puts
    /// in its place one whose output it reads, and types on it through its input FIFO.
    /// </summary>
    [Collection("Program")]
    public class KioskTests : IDisposable
    {
        const string Exe = "kiosk/SIGNificant Kiosk SDK.exe";
        readonly ProgramFixture fixture;
        readonly HubConnection connection;
        readonly IHubProxy hub;
        /// <summary>
        /// shown holds the kiosk's stdout lines and page the hub callbacks; Next consumes both.
        /// </summary>
        readonly BlockingCollection<string> shown = new BlockingCollection<string>();
        readonly BlockingCollection<string> page = new BlockingCollection<string>();

        public KioskTests(ProgramFixture fixture)
        {
            this.fixture = fixture;
            var c = fixture.Connect(h =>
            {
                h.On<bool>("EndKiosk", a => page.Add("EndKiosk " + a));
                // Only the event name and its first argument are recorded; the third argument is
                // ignored.
                h.On<string, string, string>("KioskEvent", (n, a, b) => page.Add("KioskEvent " + n + " " + a));
                h.On<string>("KioskCode", a => page.Add("KioskCode " + a));
            });
            connection = c.Item1;
            hub = c.Item2;
        }

        public void Dispose() => connection.Dispose();

        static Process[] Running() => Process.GetProcessesByName("SIGNificant Kiosk SDK");

        static void Kill()
        {
            foreach (var p in Running())
            {
                p.Kill();
                p.WaitForExit();
            }
        }

        Process StartKiosk(string display = null)
        {
            Thread.Sleep(1000); // the connection's own kiosk restart and advertisement end first
            // Removes the kiosk the connection itself started, so the only one left is the one
            // whose output this test reads.
            Kill();
            var info = new ProcessStartInfo(Exe) { UseShellExecute = false, RedirectStandardOutput = true };
            // Null keeps the inherited DISPLAY, while an empty string starts the kiosk with an
            // empty DISPLAY.
            info.EnvironmentVariables["DISPLAY"] = display ?? Environment.GetEnvironmentVariable("DISPLAY");
            var p = Process.Start(info);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) shown.Add(e.Data.Trim()); };
            p.BeginOutputReadLine();
            Expect("Listening");
            return p;
        }

        static string Next(BlockingCollection<string> lines, string start, List<string> skipped = null)
        {
            // Each take waits up to 10 seconds. Lines passed over are gone from the queue unless a
            // skipped list collects them.
            while (lines.TryTake(out var line, 10000))
            {
                if (line.StartsWith(start))
                {
                    return line;
                }
                skipped?.Add(line);
            }
            throw new Exception("Not seen: " + start);
        }

        string Expect(string start) => Next(shown, start);

        string Call(string method, params object[] args) => hub.Invoke<string>(method, args).Result;

        static void Type(params string[] lines) => File.WriteAllText("kiosk/input", string.Join("\n", lines) + "\n");

        /// <summary>
        /// Base64 of the SHA-256 of the code's UTF-8 bytes, the form the hub must send instead of
        /// the digits.
        /// </summary>
        static string Hash(string code) => Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(code)));

        [Fact]
        public void ScreensReconnectAndNoKiosk()
        {
            var reconnected = new ManualResetEventSlim();
            // Subscribed only around starting the kiosk and turning the view on, so the event
            // shows the driver reconnected to the new kiosk.
            xyzmo.Sdk.Kiosk.KioskSdk.KioskReconnectHandler onReconnect = sender => reconnected.Set();
            Kiosk.Current.Reconnect += onReconnect;
            StartKiosk();
            Assert.Equal("OK", Call("KioskViewOn"));
            Kiosk.Current.Reconnect -= onReconnect;
            Assert.True(reconnected.Wait(5000));
            Expect("SetShowAssistant True");
            Assert.Equal("OK", Call("KioskViewOff"));
            Expect("SetShowAssistant False");
            Assert.Equal("OK", Call("StartAdvertisement"));
            Expect("ShowDefaultAdvertisementScreen");
            Kill();
            // With no kiosk running, the call returns a connection failure message instead of OK.
            Assert.StartsWith("Povezava s SDK ni uspela", Call("StartAdvertisement"));
        }

        [Fact]
        public void StartSigningAcceptAndReject()
        {
            StartKiosk();
            Assert.Equal("OK", Call("StartSigning", "ws1", "http://localhost:1/ws"));
            // The driver passes the workstep id and URL through to the kiosk along with fixed
            // display values that must match exactly.
            Assert.StartsWith("WorkstepOpen ws1 Normal 1/1 602 1.5 30000/0/15000 False http://localhost:1/ws", Expect("WorkstepOpen"));
            Type("PdfAccept");
            Next(page, "EndKiosk True");
            Next(page, "KioskEvent PdfAccept");
            Expect("ShowDefaultAdvertisementScreen");
            Expect("DocumentRelease");
            Assert.Equal("OK", Call("StartSigning", "ws2", "http://localhost:1/ws"));
            Expect("WorkstepOpen ws2");
            Type("PdfReject");
            Next(page, "EndKiosk False");
        }

        [Fact]
        public void AutoFinishEndsOnSignedField()
        {
            StartKiosk();
            // The third argument turns on auto-finish: a signed field then brings DocumentFinish
            // and EndKiosk True. For ws2 without it, the field event must arrive with no EndKiosk
            // True before it.
            Assert.Equal("OK", Call("StartSigning", "ws1", "http://localhost:1/ws", true));
            Expect("WorkstepOpen ws1");
            Type("SignatureFieldSigned Sig1");
            Expect("DocumentFinish");
            Next(page, "EndKiosk True");
            Assert.Equal("OK", Call("StartSigning", "ws2", "http://localhost:1/ws"));
            Expect("WorkstepOpen ws2");
            Type("SignatureFieldSigned Sig2");
            var skipped = new List<string>();
            Next(page, "KioskEvent SignatureFieldSigned Sig2", skipped);
            Assert.DoesNotContain("EndKiosk True", skipped);
        }

        [Fact]
        public void StartSigningRefused()
        {
            Assert.Equal("Prazen id podpisnega koraka!", Call("StartSigning", " ", "http://localhost:1/ws"));
            using (fixture.Connect().Item1)
            {
                // A second open connection makes this connection's StartSigning answer IN_USE.
                Assert.Equal("IN_USE", Call("StartSigning", "ws1", "http://localhost:1/ws"));
            }
        }

        [Fact]
        public void CodeInputSendsHashOfTypedCode()
        {
            StartKiosk();
            Assert.Equal("OK", Call("StartCodeInput", false, 3));
            Expect("CustomFormScreenShow");
            var screen = new StringBuilder();
            // Collects every line up to and including "</form>"; the empty prefix matches any
            // line.
            for (var line = ""; line != "</form>"; screen.AppendLine(line = Next(shown, "")))
            {
            }
            // The form must have no placeholder left and an empty text element at the given
            // position.
            Assert.DoesNotContain("###", screen.ToString());
            Assert.Contains("<text x=\"270\" y=\"24\" width=\"259\" height=\"72\" fontSize=\"43\"></text>", screen.ToString());
            // Digits are echoed as typed. OK sends the hash of "12" and then clears the field.
            Type("FormScreenReturnCode 1", "FormScreenReturnCode 2", "FormScreenReturnCode OK");
            Assert.EndsWith(">1</text>", Expect("<text"));
            Assert.EndsWith(">12</text>", Expect("<text"));
            Next(page, "KioskCode " + Hash("12"));
            Assert.EndsWith("></text>", Expect("<text"));
        }

        [Fact]
        public void CodeInputKeypadRules()
        {
            StartKiosk();
            // With the first argument true, digits show as stars and at most 2 are kept. Typed 1
            // and 2 give "*" and "**", and 3 is ignored. C drops one to "*", and 4 gives "**"
            // again. OK sends "14" and clears, then 5 gives "*" and OK sends "5" and clears.
            Assert.Equal("OK", Call("StartCodeInput", true, 2));
            Type("FormScreenReturnCode 1", "FormScreenReturnCode 2", "FormScreenReturnCode 3", "FormScreenReturnCode C",
                "FormScreenReturnCode 4", "FormScreenReturnCode OK", "FormScreenReturnCode 5", "FormScreenReturnCode OK");
            foreach (var txt in new[] { "", "*", "**", "**", "*", "**", "", "*", "" })
            {
                Assert.EndsWith(">" + txt + "</text>", Expect("<text"));
            }
            Next(page, "KioskCode " + Hash("14"));
            Next(page, "KioskCode " + Hash("5"));
        }

        [Fact]
        public void DetectDevicesFindsRunningKioskWithDevice()
        {
            StartKiosk();
            // KioskFound must be true only while a kiosk runs with a display; with no kiosk, or a
            // kiosk started with an empty DISPLAY, it is false.
            Assert.True(hub.Invoke<DetectionResult>("DetectDevices").Result.KioskFound);
            Kill();
            Assert.False(hub.Invoke<DetectionResult>("DetectDevices").Result.KioskFound);
            StartKiosk("");
            Assert.False(hub.Invoke<DetectionResult>("DetectDevices").Result.KioskFound);
        }

        [Fact]
        public void DisconnectShowsAdvertisementAndConnectRestartsKiosk()
        {
            var old = StartKiosk().Id;
            // Disconnecting makes the driver show the advertisement. A new connection restarts the
            // kiosk under a new process id, and RestartKiosk(true) keeps that process.
            connection.Stop();
            Expect("ShowDefaultAdvertisementScreen");
            using (fixture.Connect().Item1)
            {
                var started = Assert.Single(Running()).Id;
                Assert.NotEqual(old, started);
                KioskUtil.RestartKiosk(true);
                Assert.Equal(started, Assert.Single(Running()).Id);
            }
        }

        [Fact]
        public void RestartRefusedWithoutSignScreenIndex()
        {
            // The configured path is replaced by a directory whose global config has no
            // sign-screen setting, and restored in finally.
            var path = Properties.Settings.Default.KioskPath;
            var dir = Path.Combine(Path.GetTempPath(), "teldabex-kiosk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "SIGNificant Kiosk SDK.exe"), "");
            File.WriteAllText(Path.Combine(dir, "config", "_global.xml"), "<Settings><Other>1</Other></Settings>");
            // As build.sh does for the kiosk stand-in: Mono keeps the backslash of "config\_global.xml".
            Process.Start("ln", $"-s config/_global.xml \"{dir}/config\\_global.xml\"").WaitForExit();
            try
            {
                Properties.Settings.Default["KioskPath"] = Path.Combine(dir, "SIGNificant Kiosk SDK.exe");
                // Restart must be refused with code 28 and must not start a kiosk.
                Assert.Equal(28, Assert.Throws<TeldaBexException>(() => KioskUtil.RestartKiosk(false)).Code);
            }
            finally
            {
                Properties.Settings.Default["KioskPath"] = path;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RestartRefusedWithOneScreen()
        {
            var display = Environment.GetEnvironmentVariable("DISPLAY");
            // A single 640 by 480 Xvfb screen on display 19; polls up to 5 seconds until exactly
            // one display is reported.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":19 -screen 0 640x480x24") { UseShellExecute = false, RedirectStandardError = true });
            try
            {
                Environment.SetEnvironmentVariable("DISPLAY", ":19");
                for (var i = 0; i < 50 && KioskUtil.AllDisplays().Count != 1; i++)
                {
                    Thread.Sleep(100);
                }
                // With only one screen, restart is refused with code 28 and no kiosk process is
                // left running.
                Assert.Equal(28, Assert.Throws<TeldaBexException>(() => KioskUtil.RestartKiosk(false)).Code);
                Assert.Empty(Running());
            }
            finally
            {
                Environment.SetEnvironmentVariable("DISPLAY", display);
                xvfb.Kill();
            }
        }
    }
}
