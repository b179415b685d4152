/*
 * Tests the time-update service by serving a fixed HTTP Date header from a local HttpListener and
 * checking what the service writes to a per-test clock file and event log. The constructor points
 * PATH, CLOCK_FILE and MONO_EVENTLOG_TYPE at the stubs folder and a fresh temp folder, so a
 * service run by mono-service writes there too. One test runs the built exe as a process and ends
 * it with SIGTERM. The others create the service by reflection and call its private handlers and
 * fields directly.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Auto_Update_Time_Online_WinService.Tests
{
    // Le service sous test, sa source de temps locale (HttpListener) et le stand-in stubs/cmd.exe.
    public class srvUpdateTimeTests
    {
        static readonly string Url = ConfigurationManager.AppSettings["TimeServerUrl"];
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory + "/";
        static readonly string Stubs = Path.GetFullPath(Bin + "../../../../stubs");
        /// <summary>
        /// The served header's instant, turned into local time and formatted with the test thread's
        /// culture: short date, then 24-hour time.
        /// </summary>
        static readonly string Expected = string.Format("{0:d} {0:HH:mm:ss}", new DateTime(2022, 3, 1, 8, 30, 0, DateTimeKind.Utc).ToLocalTime());
        static readonly Type Service = Assembly.Load("Auto_Update_Time_Online_WinService").GetType("Auto_Update_Time_Online_WinService.srvUpdateTime");
        const BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder; the trailing slash
        /// lets paths be joined by concatenation.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName + "/";

        // Chaque test a son horloge et son journal ; le service lancé par mono-service en hérite.
        public srvUpdateTimeTests()
        {
            // Prepended, so commands the service runs are found in the stubs folder first; this
            // changes the whole process.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("CLOCK_FILE", this._dir + "clock");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + this._dir);
        }

        static HttpListener Serve()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Every request gets the fixed Date header and an empty body; disposing the listener
            // makes GetContext throw, which ends the loop.
            Task.Run(() => { while (true) { HttpListenerContext c = listener.GetContext(); c.Response.Headers["Date"] = "Tue, 01 Mar 2022 08:30:00 GMT"; c.Response.Close(); } });
            return listener;
        }

        /// <summary>
        /// Invoke wraps an exception from the target in a TargetInvocationException.
        /// </summary>
        static object Call(object service, string name, params object[] args) => Service.GetMethod(name, Member).Invoke(service, args);

        /// <summary>
        /// The private timer is read so it can be the tick's sender and have its state checked.
        /// </summary>
        static System.Timers.Timer Timer(object service) => (System.Timers.Timer)Service.GetField("_timeTick", Member).GetValue(service);

        /// <summary>
        /// Empty until the first line is written.
        /// </summary>
        string[] Clock() => File.Exists(this._dir + "clock") ? File.ReadAllLines(this._dir + "clock") : new string[0];

        [Fact]
        public void Start_SetsClockFromTimeServer_AndStopsOnSigterm()
        {
            // The exe and its config are copied so mono-service runs it from the test folder with
            // the same TimeServerUrl setting.
            File.Copy(Bin + "Auto_Update_Time_Online_WinService.exe", this._dir + "srv.exe");
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, this._dir + "srv.exe.config");
            // --no-daemon keeps the service in this process; the lock file stays in the test
            // folder.
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + this._dir + "lock " + this._dir + "srv.exe") { UseShellExecute = false };
            using (Serve())
            using (Process p = Process.Start(info))
            {
                // Polls for up to 300 × 100 ms = 30 s.
                for (int i = 0; i < 300 && this.Clock().Length == 0; i++) Thread.Sleep(100);
                Process.Start("kill", "-TERM " + p.Id).WaitForExit();
                Assert.True(p.WaitForExit(20000));
                // Exactly one line: the start-up check ran once and no tick ran before the stop.
                Assert.Equal(new[] { Expected }, this.Clock());
            }
        }

        [Fact]
        public void Tick_SetsClockAgain_LogsFailureAsError_GoesOn_AndSkipsWhileBusy()
        {
            EventLog log = new EventLog("Auto_Update_Time_Online_WinServiceLog");
            Func<string[]> errors = () => log.Entries.Cast<EventLogEntry>().Where(x => x.EntryType == EventLogEntryType.Error).Select(x => x.Message).ToArray();
            // The text is taken from a real failed request with no listener running, not written
            // out here.
            string failure = Assert.Throws<WebException>(() => WebRequest.Create(Url).GetResponse()).Message;

            // Créé sans source de temps : le service est créé et journalise l'erreur.
            object service = Activator.CreateInstance(Service);
            // Sender is the service's own timer, as when the timer fires.
            object[] elapsed = { Timer(service), EventArgs.Empty };
            Assert.Equal(new[] { failure }, errors());
            using (Serve())
                Call(service, "TimeTick_Tick", elapsed);
            Assert.Equal(new[] { Expected }, this.Clock());
            // The listener is disposed, so this tick fails and logs a second error.
            Call(service, "TimeTick_Tick", elapsed);
            Assert.Equal(new[] { failure, failure }, errors());
            using (Serve())
            {
                // The next tick succeeds, so one failure does not stop the service.
                Call(service, "TimeTick_Tick", elapsed);
                Assert.Equal(new[] { Expected, Expected }, this.Clock());
                // Sur une machine au format jour/mois, DATE reçoit le jour d'abord.
                Task.Run(() => { CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR"); Call(service, "TimeTick_Tick", elapsed); }).Wait();
                // Day first, whatever the machine's culture.
                Assert.StartsWith("01/03/2022 ", this.Clock().Last());
                // Un tick pendant une vérification en cours est sauté.
                Service.GetField("isBusing", Member).SetValue(service, true);
                // Still three lines: the busy tick wrote nothing.
                Call(service, "TimeTick_Tick", elapsed);
                Assert.Equal(3, this.Clock().Length);
            }
        }

        [Fact]
        public void OnStart_ArmsFiveMinuteTimer_OnStopDisablesIt()
        {
            object service = Activator.CreateInstance(Service);
            Call(service, "OnStart", new object[] { null });
            // 300000 ms is five minutes.
            Assert.True(Timer(service).Enabled && Timer(service).Interval == 300000);
            Call(service, "OnStop");
            Assert.False(Timer(service).Enabled);
        }
    }
}
