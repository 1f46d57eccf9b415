/*
 * Runs the driver executable under Mono as a separate process and checks it only through its daily
 * log file and its SignalR hub. Start records where the log currently ends, so that Log and Wait
 * read only lines written since that start. It then blocks until card monitoring is running and
 * the hub URL has been logged. Connect subscribes to SigningResult and Exit, whose handlers
 * complete the shared result and exit task sources. The card stub inserts a virtual card while it
 * runs and removes it when killed, and AssertRestarted checks that a second driver came up on the
 * same URL. Dispose and Stop kill the card, the driver and any relaunched instance so the next
 * test starts clean.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace TeldaBex.Tests
{
    /// <summary>
    /// Card reader jobs: TeldaBex.exe runs as its own process beside pcscd with vpcd's virtual readers;
    /// stubs/bin/card is the card put into "Virtual PCD 00 00" and taken out again.
    /// </summary>
    [Collection("Process")]
    public class CardTests : IClassFixture<SigningServerFixture>, IDisposable
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        readonly string log = Path.Combine(Dir, "logs", $"TeldaBex-{DateTime.Now:yyyy-MM-dd}.log");
        readonly SigningServerFixture server;
        /// <summary>
        /// TrySetResult in the hub handlers means only the first SigningResult code and the first
        /// Exit count; later ones are ignored.
        /// </summary>
        readonly TaskCompletionSource<int> result = new TaskCompletionSource<int>();
        readonly TaskCompletionSource<bool> exit = new TaskCompletionSource<bool>();
        /// <summary>
        /// Byte offset of the log's end at the last Start; earlier tests on the same day and the
        /// previous run in a test stay invisible to Log.
        /// </summary>
        long start;
        string hubUrl;
        Process driver, card;
        HubConnection connection;

        public CardTests(SigningServerFixture server)
        {
            this.server = server;
            // The logs folder must exist before Log opens the file with OpenOrCreate, which can
            // happen before the driver has written anything.
            Directory.CreateDirectory(Path.GetDirectoryName(log));
        }

        string Log()
        {
            // FileShare.ReadWrite lets the test read while the driver still holds the file open
            // for writing.
            using (var s = new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                s.Position = start;
                return new StreamReader(s).ReadToEnd();
            }
        }

        /// <summary>Waits for the n-th log line with text and returns the rest of that line.</summary>
        string Wait(string text, int n = 1)
        {
            // Polls up to 150 times at 200 ms, about 30 seconds, then fails with the awaited text
            // as the message.
            for (var i = 0; i < 150; i++)
            {
                // The escaped text followed by the rest of its line. For example, with n = 2 and
                // "Server started at ", group 1 of the second match is the URL logged by the
                // relaunched driver.
                var found = Regex.Matches(Log(), Regex.Escape(text) + "(.*)");
                if (found.Count >= n)
                {
                    return found[n - 1].Groups[1].Value.Trim();
                }
                System.Threading.Thread.Sleep(200);
            }
            throw new TimeoutException(text);
        }

        void Start(string pcscSocket = null)
        {
            start = File.Exists(log) ? new FileInfo(log).Length : 0;
            var info = new ProcessStartInfo("mono", "TeldaBex.exe") { UseShellExecute = false, WorkingDirectory = Dir };
            if (pcscSocket != null)
            {
                // Pointing the pcsclite client socket at a path where no daemon listens makes the
                // driver find the smart card service unavailable.
                info.EnvironmentVariables["PCSCLITE_CSOCK_NAME"] = pcscSocket;
            }
            driver = Process.Start(info);
            // A card must not be inserted before monitoring runs, so Start returns only after both
            // lines have appeared.
            Wait("StartCardMonitoring - END");
            hubUrl = Wait("Server started at ");
        }

        IHubProxy Connect()
        {
            connection = new HubConnection(hubUrl);
            var hub = connection.CreateHubProxy("DriverHub");
            hub.On<int, string>("SigningResult", (code, message) => result.TrySetResult(code));
            hub.On("Exit", () => exit.TrySetResult(true));
            Assert.True(connection.Start().Wait(15000));
            return hub;
        }

        void InsertAndRemoveCard()
        {
            // Relative path from the test output directory up to the stubs build folder.
            card = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "../../../../stubs/bin/card")) { UseShellExecute = false });
            Wait("INFO TeldaBex.Program Card inserted: Virtual PCD 00 00");
            // Killing the stub takes the card out of the reader; each log line is awaited so the
            // driver has handled both events before the test goes on.
            card.Kill();
            Wait("INFO TeldaBex.Program Card removed: Virtual PCD 00 00");
        }

        void AssertRestarted()
        {
            Assert.True(exit.Task.Wait(10000));
            Assert.True(driver.WaitForExit(10000));
            // The second "Server started at " line must carry the same URL, and exactly one
            // relaunched process must be running.
            Assert.Equal(hubUrl, Wait("Server started at ", 2));
            Assert.Single(Restarted());
            // A fresh connection proves the new instance serves the hub; it is closed again on
            // dispose.
            using (var again = new HubConnection(hubUrl))
            {
                again.CreateHubProxy("DriverHub");
                Assert.True(again.Start().Wait(15000));
            }
        }

        string[] Restarted()
        {
            // pgrep -f matches whole command lines. The pattern needs the executable's full path
            // followed by a "teldaBex:" argument, which the plain "mono TeldaBex.exe" start does
            // not have.
            var pgrep = Process.Start(new ProcessStartInfo("pgrep", $"-f \"{Path.Combine(Dir, "TeldaBex.exe")} teldaBex:\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // One pid per output line; no match gives an empty array.
            return pgrep.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        void Stop()
        {
            // Either process may be null or already gone, so errors from Kill are swallowed and
            // cleanup goes on.
            foreach (var p in new[] { card, driver })
            {
                try
                {
                    p?.Kill();
                    p?.WaitForExit(5000);
                }
                catch (Exception)
                {
                }
            }
            // Repeats for up to 50 rounds of 100 ms, because a relaunched instance may still be
            // starting when the first kill is sent.
            for (var i = 0; i < 50 && Restarted().Length > 0; i++)
            {
                Array.ForEach(Restarted(), pid => Process.Start("kill", pid).WaitForExit());
                System.Threading.Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            connection?.Stop(TimeSpan.FromSeconds(1));
            Stop();
        }

        [Fact]
        public void StartListsReadersOrLogsMissingService()
        {
            Start();
            Assert.Contains("\tVirtual PCD 00 00", Log());
            Assert.Contains("\tVirtual PCD 00 01", Log());
            // The second Start moves the read offset, so the following checks see only the run
            // whose socket has no daemon.
            Stop();
            Start("/tmp/no-pcscd.comm");
            Assert.Contains("INFO TeldaBex.Program Service not available.", Log());
            Assert.DoesNotContain("Virtual PCD", Log());
        }

        [Fact]
        public void CardEventsAreLoggedAndChangeNothingWithoutCertSigning()
        {
            Start();
            Connect();
            InsertAndRemoveCard();
            // Without a certificate signing, a card removal must neither send Exit nor end the
            // driver, and " start!" logged once shows there was no relaunch.
            Assert.False(exit.Task.Wait(2000));
            Assert.False(driver.HasExited);
            Assert.Single(Regex.Matches(Log(), " start!"));
        }

        [Fact]
        public void CardRemovedAfterCertSigningSendsExitAndRestarts()
        {
            Start();
            var hub = Connect();
            // The hub answers OK at once; the outcome comes later as SigningResult, where code 0
            // means success.
            Assert.Equal("OK", hub.Invoke<string>("SignWithCertAuth", "ok", server.Good, server.Url, server.ESigUrl).Result);
            Assert.True(result.Task.Wait(60000));
            Assert.Equal(0, result.Task.Result);
            InsertAndRemoveCard();
            AssertRestarted();
        }

        [Fact]
        public void CardRemovedWhileCertSigningRestartsAfterIt()
        {
            // A listener that accepts but never answers stands in for the e-signature endpoint and
            // keeps the signing in progress.
            var esig = new TcpListener(IPAddress.Loopback, 0);
            esig.Start();
            Start();
            var hub = Connect();
            var url = $"http://localhost:{((IPEndPoint)esig.LocalEndpoint).Port}/";
            Assert.Equal("OK", hub.Invoke<string>("SignWithCertAuth", "ok", server.Good, server.Url, url).Result);
            var check = esig.AcceptTcpClientAsync();
            // Once the driver has connected, signing is under way; while that connection is held
            // open, the card is removed and the driver must stay up.
            Assert.True(check.Wait(20000));
            using (check.Result)
            {
                InsertAndRemoveCard();
                Assert.False(exit.Task.Wait(2000));
                Assert.False(driver.HasExited);
            }
            // Closing the client and then the listener ends the pending request, so a
            // SigningResult arrives and the restart held back by the card removal must follow.
            esig.Stop();
            Assert.True(result.Task.Wait(30000));
            AssertRestarted();
        }
    }
}
