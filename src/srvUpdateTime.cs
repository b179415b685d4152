/*
 * Runs as a Windows service that keeps the machine's clock in line with a web server's time. Timer
 * ticks, plus one call from the constructor, go through TimeTick_Tick, which skips a tick while a
 * check is still running. Action_Check then reads the server's HTTP Date header through
 * GetNistTime and compares it with the local clock. When they differ by a second or more, it
 * builds DATE and TIME commands that UpdateTime feeds to cmd.exe. Failures are logged as errors to
 * a dedicated event log, whose source the constructor registers before any check runs.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Timers;

namespace Auto_Update_Time_Online_WinService
{
    class srvUpdateTime : ServiceBase
    {
        private IContainer components;

        #region Champs

            private System.Diagnostics.EventLog _elService = new System.Diagnostics.EventLog();
            const string _IDService = "Auto_Update_Time_Online_WinService";
            private string _IDServiceLog = string.Format("{0}Log", _IDService);
            /// <summary>
            /// True while a check runs; the tick handler reads it to skip overlapping work.
            /// </summary>
            bool isBusing;
        #endregion

        #region Méthodes
            /// <summary>
            /// Each helper writes through _elService to the service's own log and differs only in
            /// entry type; Log uses the default Information type.
            /// </summary>
            private void Log(string msg)
            {
                this._elService.WriteEntry(msg);
            }
            private void LogError(string msg) //Pour une erreur
            {
                this._elService.WriteEntry(msg, EventLogEntryType.Error);
            }
            private void LogWarning(string msg) //Pour un avertissement
            {
                this._elService.WriteEntry(msg, EventLogEntryType.Warning);
            }
            private void LogAudit(string msg) //Pour une réussite
            {
                this._elService.WriteEntry(msg, EventLogEntryType.SuccessAudit);
            }

            /// <summary>
            /// 300000 ms is 5 minutes; the timer stays idle until OnStart enables it.
            /// </summary>
            private System.Timers.Timer _timeTick = new System.Timers.Timer(300000); // Toutes les 5 min
            

        #endregion

        #region Constructeur
            public srvUpdateTime() : base()
            {
                InitializeComponent();

                // The source is registered once per machine and bound to the custom log, so later
                // constructions skip this step.
                if (!System.Diagnostics.EventLog.SourceExists(_IDService))
                {
                    System.Diagnostics.EventLog.CreateEventSource(_IDService, _IDServiceLog);
                }
                // This overrides the "srvUpdateTime" name set by InitializeComponent, so the
                // service is known by _IDService.
                this.ServiceName = _IDService;
                this.CanShutdown = false;
                this.CanHandleSessionChangeEvent = true;
                this._elService.Source = _IDService;
                this._elService.Log = _IDServiceLog;
                // Runs a first check before the service starts, through the tick's handling, so a
                // failure here is logged as an error and the service still starts.
                this.TimeTick_Tick(this, EventArgs.Empty);

            }

        #endregion

        #region "Événements de service"

        protected override void OnStart(string[] args)
        {
            // The first tick fires one interval (5 minutes) after start, since the constructor has
            // already run a check.
            this._timeTick.Elapsed += new System.Timers.ElapsedEventHandler(this.TimeTick_Tick);
            this._timeTick.Enabled = true;
        }

        protected override void OnStop()
        {
            this._timeTick.Enabled = false;

        }

        #endregion

        #region "Méthodes d'événements"

        protected void TimeTick_Tick(object sender, EventArgs e)
        {
            if (this.isBusing)
            {
                return; // Stop si déjà en cours car processus long
            }
            this.isBusing = true;


            try
            {
                this.Action_Check();
                // The flag is cleared on both success and failure; otherwise every later tick
                // would return early.
                this.isBusing = false;
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                this.isBusing = false;
            }
        }

        #endregion

        #region Actions

        private void Action_Check()
        {
            // Chek
            DateTime nistTime = GetNistTime();
            // A positive value means the local clock is ahead. For example, local 12:00:30 against
            // a server time of 12:00:00 gives 0.5 minutes.
            TimeSpan elapsed_time = (DateTime.Now - nistTime);
            double min = elapsed_time.TotalMinutes;
            // The Date header is whole seconds, so a difference under one second (1/60 min) is
            // no drift and the clock is left alone.
            if(Math.Abs(min) >= 1.0 / 60)
            {
                // The cmd DATE and TIME commands take local time in the machine's short date form;
                // the parsed header time is converted to local by AssumeUniversal.
                String dtStrCommand = String.Format("DATE {0:d} & TIME {1:HH:mm:ss}", nistTime, nistTime);
                this.UpdateTime(dtStrCommand);
            }
        }

        #endregion

        #region Method

        private DateTime GetNistTime()
        {
            // The OR adds TLS 1.2 while keeping any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The URL comes from the TimeServerUrl app setting. The Date header is in RFC 1123
            // form, always in GMT, so it is parsed with the invariant culture.
            using (WebResponse response = WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["TimeServerUrl"]).GetResponse())
                return DateTime.ParseExact(response.Headers["date"], "ddd, dd MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.AssumeUniversal);
        }


        /// <summary>
        /// The command is written to cmd's standard input, and closing that input ends the shell
        /// once the line has run. WaitForExit makes the clock change finish before the check
        /// returns.
        /// </summary>
        private void UpdateTime(String str)
        {
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;

            p.Start();

            p.StandardInput.WriteLine(str);
            p.StandardInput.Flush();
            p.StandardInput.Close();
            p.WaitForExit();
            p.Dispose();
            
        }

        #endregion

        #region Propres au service

        /// <summary>
        /// Disposes the designer container before the base service cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((disposing && (components != null)))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "srvUpdateTime";
        }

        #endregion
    }
}
