/*
 * Checks the running program from outside. ProgramTests use the shared fixture that serves the
 * driver hub over SignalR, and call the broker's HTTP ping on localhost port 8009 under a channel
 * number. They cover the driver id and version, CORS on ping and hub negotiation, a second tray
 * context taking channel 1, tray menu handlers called by reflection, which connection owns the
 * driver, broadcasting, and the licence id. ProcessTests launches its own TeldaBex.exe under mono
 * and checks that Shutdown ends it only after its delay.
 */
using System;
using Microsoft.AspNet.SignalR.Client;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Targets;
using Xunit;

namespace TeldaBex.Tests
{
    [Collection("Program")]
    public class ProgramTests
    {
        private readonly ProgramFixture fixture;
        /// <summary>
        /// One HttpClient serves every test, since the requests carry no per-test state.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public ProgramTests(ProgramFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartKeepsTheIdAndServesTheHub()
        {
            // The driver id comes from the brarerix.TeldaBex.Id environment value, and the version
            // served over the hub must be four dotted numbers.
            Assert.Equal(DriverUtil.GetEnvVar("brarerix.TeldaBex.Id"), Program.DriverId);
            var client = fixture.Connect();
            using (client.Item1)
            {
                Assert.Equal(DriverUtil.Version(), client.Item2.Invoke<string>("Version").Result);
                Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", DriverUtil.Version());
            }
        }

        [Fact]
        public void BrokerPingAnswersWithCorsAndPreflight()
        {
            // Channel 0 in the path belongs to the first application context; the ping must allow
            // any origin and report an active session with this driver's id and user.
            var response = Http.GetAsync("http://localhost:8009/0/ping").Result;
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            var json = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            Assert.True((bool)json["activeSession"]);
            Assert.Equal(Program.DriverId, (string)json["sessionId"]);
            Assert.Equal(Program.CurrentUser, (string)json["currentUser"]);

            // An OPTIONS preflight to the same path must list OPTIONS among the allowed methods.
            var preflight = Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://localhost:8009/0/ping")).Result;
            Assert.Contains("OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public void HubAnswersOnlyAllowedOriginsAndNoJsonp()
        {
            // This is the SignalR negotiate handshake for the hub named driverhub, URL-encoded in
            // connectionData.
            var negotiate = fixture.HubUrl + "/signalr/negotiate?clientProtocol=1.5&connectionData=%5B%7B%22name%22%3A%22driverhub%22%7D%5D";
            string AllowedOrigin(string origin)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, negotiate);
                request.Headers.Add("Origin", origin);
                var response = Http.SendAsync(request).Result;
                // Returns null when no Access-Control-Allow-Origin header comes back, which is how
                // a refused origin shows.
                return response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
            }
            // Port 8100 is accepted and 8101 is not; a callback parameter asks for JSONP, and that
            // request must fail.
            Assert.Equal("http://localhost:8100", AllowedOrigin("http://localhost:8100"));
            Assert.Null(AllowedOrigin("http://localhost:8101"));
            Assert.False(Http.GetAsync(negotiate + "&callback=page").Result.IsSuccessStatusCode);
        }

        [Fact]
        public void SecondContextTakesNextBrokerChannelAndTrayMenuWorks()
        {
            // A second context must claim broker channel 1 yet report the same session id; finally
            // disposes it whatever fails.
            var context = new CustomApplicationContext("tray-test");
            try
            {
                var json = JObject.Parse(Http.GetStringAsync("http://localhost:8009/1/ping").Result);
                Assert.Equal(Program.DriverId, (string)json["sessionId"]);

                // Log: today's file of the "logfile" target goes to Process.Start, which Mono
                // refuses for a file that is not a program.
                var target = (FileTarget)LogManager.Configuration.FindTargetByName("logfile");
                // The rendered name must carry today's date and the file must exist before the
                // handler is called.
                var fileName = target.FileName.Render(new LogEventInfo { TimeStamp = DateTime.Now });
                Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd"), fileName);
                Assert.True(File.Exists(fileName));
                // Reflection wraps the handler's exception in TargetInvocationException; the inner
                // Win32Exception from Process.Start shows the handler tried to open the file.
                var error = Assert.Throws<TargetInvocationException>(() => Invoke(context, "logItem_Click"));
                Assert.IsType<Win32Exception>(error.InnerException);
                Assert.Contains("Process.Start", error.InnerException.StackTrace);

                // The exit handler hides the tray icon, and the icon text keeps the name given to
                // the constructor.
                Invoke(context, "exitItem_Click");
                var icon = (NotifyIcon)typeof(CustomApplicationContext).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                Assert.False(icon.Visible);
                Assert.Equal("TeldaBex - tray-test", icon.Text);
            }
            finally
            {
                context.Dispose();
            }
        }

        /// <summary>
        /// Calls a private event handler by name with a null sender and empty EventArgs, as a menu
        /// click would.
        /// </summary>
        private static void Invoke(CustomApplicationContext context, string handler)
        {
            typeof(CustomApplicationContext).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(context, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void OnlyTheCurrentConnectionOwnsTheDriverUntilItLeavesOrFlushes()
        {
            var first = fixture.Connect();
            var second = fixture.Connect();
            try
            {
                // The last connection to arrive becomes the current one.
                Assert.True(first.Item2.Invoke<bool>("InUse").Result);
                // InUse reports whether another connection holds the driver: the first sees true
                // and the second false.
                Assert.False(second.Item2.Invoke<bool>("InUse").Result);
                Assert.True(first.Item2.Invoke<DetectionResult>("DetectDevices").Result.InUse);

                // Flush from the second connection swaps those answers.
                second.Item2.Invoke("Flush").Wait();
                Assert.False(first.Item2.Invoke<bool>("InUse").Result);
                Assert.True(second.Item2.Invoke<bool>("InUse").Result);

                // The 500 ms pause gives the server time to handle the first connection's stop
                // before the second asks again.
                first.Item1.Stop();
                Thread.Sleep(500);
                Assert.False(second.Item2.Invoke<bool>("InUse").Result);
            }
            finally
            {
                first.Item1.Dispose();
                second.Item1.Dispose();
            }
        }

        [Fact]
        public void SendBroadcastsToEveryPage()
        {
            // Counts one signal per page that receives the exact name and message, so the wait
            // passes only when both connections, sender included, get the broadcast within five
            // seconds.
            var received = new CountdownEvent(2);
            var first = fixture.Connect(hub => hub.On<string, string>("addMessage", (n, m) => { if (n == "ana" && m == "hi") received.Signal(); }));
            var second = fixture.Connect(hub => hub.On<string, string>("addMessage", (n, m) => { if (n == "ana" && m == "hi") received.Signal(); }));
            using (first.Item1)
            using (second.Item1)
            {
                first.Item2.Invoke("Send", "ana", "hi").Wait();
                Assert.True(received.Wait(5000));
            }
        }

        [Fact]
        public void LicenceIdIsThisMachinesGuidWithOrWithoutEnvelope()
        {
            var client = fixture.Connect();
            using (client.Item1)
            {
                var id = client.Item2.Invoke<string>("LicenceId").Result;
                // The plain answer must be a hyphenated GUID; true wraps it in braces and false
                // returns it unchanged.
                Assert.True(Guid.TryParseExact(id, "D", out _));
                Assert.Equal("{" + id + "}", client.Item2.Invoke<string>("LicenceId", true).Result);
                Assert.Equal(id, client.Item2.Invoke<string>("LicenceId", false).Result);
            }
        }
    }

    [Collection("Process")]
    public class ProcessTests
    {
        /// <summary>
        /// Tries up to 101 times, 200 ms apart, about 20 seconds, while the new process starts; the
        /// last failure is rethrown. Only AggregateException is caught, the form in which Task
        /// Result and Wait report errors.
        /// </summary>
        public static T Retry<T>(Func<T> attempt)
        {
            for (var i = 0; ; i++)
            {
                try
                {
                    return attempt();
                }
                catch (AggregateException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void ShutdownEndsTheProgramAfterTheDelay()
        {
            // Starts a separate program instance, so this class sits in the Process collection
            // apart from the Program fixture.
            var process = Process.Start(new ProcessStartInfo("mono", "TeldaBex.exe") { UseShellExecute = false });
            try
            {
                string id = null;
                var hub = Retry(() =>
                {
                    // The ping supplies the session id, which is also the path under the hub
                    // server on port 8008.
                    id = (string)JObject.Parse(new HttpClient().GetStringAsync("http://localhost:8009/0/ping").Result)["sessionId"];
                    var connection = new Microsoft.AspNet.SignalR.Client.HubConnection("http://localhost:8008/" + id);
                    var proxy = connection.CreateHubProxy("DriverHub");
                    connection.Start().Wait();
                    return proxy;
                });
                Assert.Equal(DriverUtil.GetEnvVar("brarerix.TeldaBex.Id"), id);
                // The delay is ten seconds: the process must still run after 8 seconds and be gone
                // within 10 more.
                Assert.Equal("Shutdown in 10 seconds.", hub.Invoke<string>("Shutdown").Result);
                Assert.False(process.WaitForExit(8000));
                Assert.True(process.WaitForExit(10000));
            }
            finally
            {
                // Kills the process only when a failed assertion left it running.
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }
    }
}
