using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using TeldaBex;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("TeldaBex.Tests.ProgramLast", "TeldaBex.Tests")]

namespace TeldaBex.Tests
{
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// The in-process program keeps ports 8008 and 8009 until the runner ends, so tests that
    /// start TeldaBex as a process run before the "Program" collection.
    /// </summary>
    public class ProgramLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(x => x.DisplayName == "Program");
        }
    }

    /// <summary>
    /// Runs the real Program.Main in this process, as the tray program runs, and opens SignalR
    /// clients on its hub as the signing page does.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public string HubUrl => "http://localhost:8008/" + Program.DriverId;

        public ProgramFixture()
        {
            // xunit under Mono gives the test domain a base directory without the trailing
            // separator that CustomApplicationContext puts the icon name right after.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!baseDir.EndsWith("/") && !File.Exists(baseDir + "icon.ico"))
            {
                File.Copy(Path.Combine(baseDir, "icon.ico"), baseDir + "icon.ico");
            }
            // Mono's settings provider reads the entry program's config, which a test domain lacks,
            // so the tests' App.config values are put in by hand.
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/TeldaBex.Properties.Settings");
            foreach (SettingElement setting in section.Settings)
            {
                var type = Properties.Settings.Default.Properties[setting.Name].PropertyType;
                Properties.Settings.Default[setting.Name] = Convert.ChangeType(setting.Value.ValueXml.InnerText, type);
            }
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var thread = new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    Connect().Item1.Dispose();
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException("The hub did not start at " + HubUrl);
        }

        /// <summary>
        /// A started connection and its DriverHub proxy; register callbacks with
        /// <c>hub.On(...)</c> before calling hub methods. Dispose the connection at the end.
        /// </summary>
        public Tuple<HubConnection, IHubProxy> Connect(Action<IHubProxy> register = null)
        {
            if (Program.DriverId == null)
            {
                throw new InvalidOperationException("Program has no id yet");
            }
            var connection = new HubConnection(HubUrl);
            var hub = connection.CreateHubProxy("DriverHub");
            register?.Invoke(hub);
            if (!connection.Start().Wait(15000))
            {
                throw new TimeoutException("Hub connection");
            }
            return Tuple.Create(connection, hub);
        }

        public void Dispose()
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("SIGNificant Kiosk SDK"))
            {
                process.Kill();
            }
        }
    }
}
