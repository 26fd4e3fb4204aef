/*
 * Exercises the service end to end against the databases and mail directory that TestBase resets
 * before each test. Most tests seed rows through Srv or the Instance helper, drive one timer pass
 * with Tick or call checkSrvMaintenanceAndProcess through Failover, and then check the fields of
 * the object Global.getInstance returns, the PSD2_SrvLogs rows counted by LogCount,
 * PSD2_API_Requests and the files in MailDir. A few start outside processes instead: mono-service
 * hosting mideVel.exe, kill, and installutil. Some tests change shared settings such as isTrace or
 * LogConString and put the old values back themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace mideVel.Tests
{
    public class ServiceTests : TestBase
    {
        /// <summary>
        /// The folder of the assembly that declares Global. It holds mideVel.exe, serves as the
        /// working directory for child processes, and is the root of the fallback log file path.
        /// </summary>
        static readonly string BinDir = Path.GetDirectoryName(typeof(Global).Assembly.Location);

        /// <summary>
        /// Runs a command to completion and returns its stdout followed by its stderr. A non-zero
        /// exit code fails the test, with the combined output as the assertion message.
        /// </summary>
        static string Run(string file, string arguments)
        {
            Process p = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = BinDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // WaitForExit must come before ExitCode is read, because the exit code is only
            // available once the process has ended.
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, output);
            return output;
        }

        /// <summary>
        /// Adds a production row to PSD2_SrvDetails whose heartbeat lies minutesAgo in the past, in
        /// the yyyyMMddHHmmssfff text form. For example, 10 minutes is past the 5-minute limit that
        /// Failover sets, while 1 minute is within it.
        /// </summary>
        void Instance(string name, string status, int priority, int minutesAgo)
        {
            Srv("insert into PSD2_SrvDetails (srv_name, srv_status, srv_dateProcessed, priority, isProduction) values (@p0, @p1, @p2, @p3, 1)",
                name, status, DateTime.Now.AddMinutes(-minutesAgo).ToString("yyyyMMddHHmmssfff"), priority);
        }

        /// <summary>
        /// Sets both settings that these tests vary and runs the maintenance check. Its true result
        /// is expected exactly in the cases where the tests also expect the two statuses to have
        /// swapped.
        /// </summary>
        bool Failover(bool autoSwitch)
        {
            G.srv_autoSwitch = autoSwitch;
            G.srv_minutesToNotifyMaintenance = 5;
            return G.checkSrvMaintenanceAndProcess();
        }

        string Status(string name)
        {
            return (string)SrvValue("select srv_status from PSD2_SrvDetails where srv_name = @p0", name);
        }

        // Job 1: the host calls Main, ServiceBase.Run starts the service; SIGTERM runs OnStop.
        [Fact]
        public void HostStartsAndStopsTheService()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), "mideVel-test.lock");
            // Any lock file left from an earlier run is removed first, so an old file is not
            // reused.
            File.Delete(lockFile);
            Process host = Process.Start(new ProcessStartInfo("mono-service", "--debug -l:" + lockFile + " " + Path.Combine(BinDir, "mideVel.exe")) { UseShellExecute = false });
            // Polls up to 100 times at 200 ms, about 20 seconds, for the START row. It stops early
            // once the row appears and goes on either way, so the assertions below fail if the row
            // never came.
            for (int i = 0; i < 100 && LogCount("START", "START", "initialTimerDelay = 10000") == 0; i++)
            {
                Thread.Sleep(200);
            }
            // SIGTERM should make mono-service stop the service and the host exit within 30
            // seconds. The test expects exactly one START row and one STOP row, with the STOP row
            // reporting Ticks = 0.
            Run("kill", "-TERM " + host.Id);
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(1, LogCount("START", "START", "initialTimerDelay = 10000"));
            Assert.Equal(1, LogCount("STOP", "STOP", "Ticks = 0"));
        }

        // Job 2: the newest PSD2_SrvConfig row sets the loaded values and the next delay.
        [Fact]
        public void TickLoadsTheNewestConfiguration()
        {
            // Distinct values (7000, 9, 0, 20, 2) let each loaded field be matched to this row.
            // The test expects this newest row to win over the configuration in the sample data.
            Srv("insert into PSD2_SrvConfig (srv_MsTimeDelay, srv_minutesToNotifyMaintenance, srv_autoSwitch, MaxTranCount, TimeTranInterval) values (7000, 9, 0, 20, 2)");
            Tick();
            Assert.Equal(7000, G.srv_MsTimeDelay);
            Assert.Equal(9, G.srv_minutesToNotifyMaintenance);
            Assert.False(G.srv_autoSwitch);
            Assert.Equal(20, G.MaxTranCount);
            Assert.Equal(2, G.TimeTranInterval);
            // The % in LogCount patterns are SQL LIKE wildcards. The test expects the next tick to
            // be number 2, delayed by the configured 7000 ms.
            Assert.Equal(1, LogCount("PROCESS", "OUT", "%NEXT TICK = 2 IN 7000 ms"));
        }

        [Fact]
        public void ZeroDelayOrNoConfigurationFallsBackToTheDefaultDelay()
        {
            // Runs two passes, first with a zero delay and then with no configuration row at all.
            // Each pass is expected to log the same error and fall back to 10000 ms, and neither
            // may make a bank API request.
            Srv("update PSD2_SrvConfig set srv_MsTimeDelay = 0");
            Tick();
            Srv("truncate table PSD2_SrvConfig");
            Tick();
            Assert.Equal(2, LogCount("PROCESS", "ERROR", "Couldnt get SO configuration%IN 10000 ms"));
            Assert.Equal(0, LogsValue("select count(*) from PSD2_API_Requests"));
        }

        // Job 3: every tick stamps this instance; only an ON instance processes accounts.
        [Fact]
        public void TickStampsTheHeartbeatAndOnlyAnOnInstanceSyncs()
        {
            // Every instance gets an old heartbeat and OFF status, so a recent stamp on PSD2srv_1
            // can only have come from this tick.
            Srv("update PSD2_SrvDetails set srv_dateProcessed = '20200101000000000', srv_status = 'OFF'");
            Tick();
            DateTime stamp = DateTime.ParseExact((string)SrvValue("select srv_dateProcessed from PSD2_SrvDetails where srv_name = 'PSD2srv_1'"), "yyyyMMddHHmmssfff", null);
            // A stamp less than one minute old is accepted as written by this tick.
            Assert.True(DateTime.Now - stamp < TimeSpan.FromMinutes(1));
            Assert.Equal(1, LogCount("PROCESS", "OUT", "isProcesSON = False%"));
            Assert.Equal(0, LogsValue("select count(*) from PSD2_API_Requests"));
        }

        [Fact]
        public void PriorityOneTakesOverAStaleOnInstance()
        {
            // PSD2srv_1 is fresh and OFF with priority 1, while PSD2srv_2 is ON but 10 minutes
            // stale. The check is expected to swap their statuses.
            Srv("truncate table PSD2_SrvDetails");
            Instance("PSD2srv_1", "OFF", 1, 0);
            Instance("PSD2srv_2", "ON", 2, 10);
            Assert.True(Failover(true));
            Assert.Equal("ON", Status("PSD2srv_1"));
            Assert.Equal("OFF", Status("PSD2srv_2"));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(10, true)]
        public void PriorityTwoTakesOverOnlyWhenPriorityOneIsStale(int priorityOneMinutesAgo, bool takesOver)
        {
            // PSD2srv_1 has priority 2 and may only take over the stale ON instance once
            // PSD2srv_0, which holds priority 1, is stale too. With PSD2srv_0 at 1 minute old
            // nothing changes; at 10 minutes old PSD2srv_1 takes over.
            Srv("truncate table PSD2_SrvDetails");
            Instance("PSD2srv_0", "OFF", 1, priorityOneMinutesAgo);
            Instance("PSD2srv_1", "OFF", 2, 0);
            Instance("PSD2srv_3", "ON", 3, 10);
            Assert.Equal(takesOver, Failover(true));
            Assert.Equal(takesOver ? "ON" : "OFF", Status("PSD2srv_1"));
            Assert.Equal(takesOver ? "OFF" : "ON", Status("PSD2srv_3"));
        }

        [Fact]
        public void PriorityZeroIsRefused()
        {
            // Priority 0 on PSD2srv_1 is expected to be rejected with one error row, leaving the
            // stale ON instance as it was.
            Srv("truncate table PSD2_SrvDetails");
            Instance("PSD2srv_1", "OFF", 0, 0);
            Instance("PSD2srv_2", "ON", 1, 10);
            Assert.False(Failover(true));
            Assert.Equal(1, LogCount("checkSrvMaintenanceAndProcess", "ERROR", "Invalid Priority 0%"));
            Assert.Equal("ON", Status("PSD2srv_2"));
        }

        [Fact]
        public void WithAutoSwitchOffAStaleInstanceIsOnlyReported()
        {
            // Same stale setup as the priority-1 takeover, but with autoSwitch off the check is
            // expected to log the stale instance and change no status.
            Srv("truncate table PSD2_SrvDetails");
            Instance("PSD2srv_1", "OFF", 1, 0);
            Instance("PSD2srv_2", "ON", 2, 10);
            Assert.False(Failover(false));
            Assert.Equal(1, LogCount("checkSrvMaintenanceAndProcess", "ERROR", "AutoSwitch Mode OFF : Service PSD2srv_2 not running since%"));
            Assert.Equal("OFF", Status("PSD2srv_1"));
            Assert.Equal("ON", Status("PSD2srv_2"));
        }

        // Job 4: the instance's isProduction picks the Utilities rows; a failed lookup is mailed.
        [Fact]
        public void ProductionFlagPicksTheUtilities()
        {
            // This instance and every existing Utilities row become non-production, and
            // production-only rows with different URLs are added. The assertions expect the
            // non-production /astro URL to be picked, no errors, ten 200 responses and no mail.
            Srv("update PSD2_SrvDetails set isProduction = 0 where srv_name = 'PSD2srv_1'");
            Srv("update Utilities set isProduction = 0");
            Srv("insert into Utilities (utilityKey, utilityValue, isProduction) values ('PSD2_ASTRO_BankApiURL', 'http://127.0.0.1:1/test', 1), ('PSD2_BOC_BankApiURL', 'http://127.0.0.1:1/test', 1), ('PSD2_Hellenic_GetAccounts', '/none', 1)");
            Tick();
            Assert.False(G.isProduction);
            Assert.EndsWith("/astro", G.PSD2_ASTRO_BankApiURL);
            Assert.Equal(0, LogsValue("select count(*) from PSD2_SrvLogs where eventType = 'ERROR'"));
            Assert.Equal(10, LogsValue("select count(*) from PSD2_API_Requests where httpStatus = '200'"));
            Assert.Empty(Directory.GetFiles(MailDir));
        }

        [Fact]
        public void FailedProductionLookupIsLoggedAndMailed()
        {
            // A null isProduction is expected to make the lookup fail, with one error row and the
            // same text in a mail. Single also demands exactly one mail file.
            Srv("update PSD2_SrvDetails set isProduction = null");
            Tick();
            Assert.Equal(1, LogCount("PROCESS", "ERROR", "Couldn't check if service is on production from DB"));
            Assert.Contains("Couldn't check if service is on production from DB", File.ReadAllText(Directory.GetFiles(MailDir).Single()));
        }

        // Job 10: every step is logged to PSD2_SrvLogs; without the log database, to the text file.
        [Fact]
        public void LogWritesRowsAndFallsBackToTheTextFile()
        {
            G.Log("TEST", "ROW", "to the log database", DateTime.Now);
            Assert.Equal(1, LogCount("TEST", "ROW", "to the log database"));
            string logConString = G.LogConString;
            try
            {
                // Port 1 with a 1-second connect timeout leaves the log database unreachable. The
                // Guid makes this entry unique in a file that earlier runs may also have written.
                G.LogConString = "Data Source=127.0.0.1,1;Initial Catalog=PSD2Logs;User ID=mideVel;Password=mideVel;Connect Timeout=1";
                G.Log("TEST", "FILE", "no log database " + Guid.NewGuid(), DateTime.Now);
            }
            finally
            {
                G.LogConString = logConString;
            }
            // The fallback file is BinDir/PSD2_SrvLogs/yyyy/MM/dd/dd.txt for today, and its last
            // line should be the entry just written.
            string file = Path.Combine(BinDir, "PSD2_SrvLogs", DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), DateTime.Now.ToString("dd"), DateTime.Now.ToString("dd") + ".txt");
            string last = File.ReadAllLines(file).Last();
            Assert.StartsWith("eventName : TEST, eventType : FILE, description : \"no log database ", last);
            // With the text file unwritable too, Log gives up on it and returns.
            File.Move(file, file + ".keep");
            // A directory at the file's path makes the file unwritable. The real file is moved
            // aside and restored in finally.
            Directory.CreateDirectory(file);
            try
            {
                G.LogConString = "Data Source=127.0.0.1,1;Initial Catalog=PSD2Logs;User ID=mideVel;Password=mideVel;Connect Timeout=1";
                // Log runs on a task so the test can bound it: the call must return within 30
                // seconds.
                Assert.True(System.Threading.Tasks.Task.Run(() => G.Log("TEST", "FILE", "nowhere to log", DateTime.Now)).Wait(30000));
            }
            finally
            {
                G.LogConString = logConString;
                Directory.Delete(file);
                File.Move(file + ".keep", file);
            }
        }

        // Job 11: a failed lookup mails AlertMails through the SMTP server, with STARTTLS and AUTH.
        [Fact]
        public void FailedUtilitiesLookupIsMailed()
        {
            // An empty Utilities table is expected to make the lookup fail and produce exactly one
            // alert mail. The test checks its recipient header, subject and message, plus a
            // SendMail END row returning True.
            Srv("truncate table Utilities");
            Tick();
            string mail = File.ReadAllText(Directory.GetFiles(MailDir).Single());
            Assert.Contains("X-Envelope-To: " + G.AlertMails, mail);
            Assert.Contains("Subject: mideVel Warnings", mail);
            Assert.Contains("Couldn't get utilities from DB", mail);
            Assert.Equal(1, LogCount("SendMail", "END", "Returned  : True"));
        }

        [Fact]
        public void SendMailWithoutMailParametersReturnsFalse()
        {
            // Without MAIL_Parameters rows, SendMail is expected to return false and write no mail
            // file.
            Srv("truncate table MAIL_Parameters");
            Assert.False(G.SendMail(G.AlertMails, "subject", "body"));
            Assert.Empty(Directory.GetFiles(MailDir));
        }

        // Job 12: with isTrace on, the settings are dumped and the connection steps logged.
        [Fact]
        public void TraceDumpsSettingsAndConnectionSteps()
        {
            // Tracing is on for this one tick only; TestBase also turns it off for each test. The
            // test expects one row dumping the settings and one open and one close of the
            // connection in getPSD2srvConfig.
            G.isTrace = true;
            Tick();
            G.isTrace = false;
            Assert.Equal(1, LogCount("PROCESS", "Class member variables", "%PSD2_ASTRO_client_id:astro-client-id%"));
            Assert.True(LogCount("getPSD2srvConfig", "DBConnection", "Opened") == 1 && LogCount("getPSD2srvConfig", "DBConnection", "Closed") == 1);
        }

        // Job 13: Mono's installutil runs ProjectInstaller through install and uninstall.
        [Fact]
        public void InstallerInstallsAndUninstalls()
        {
            // Uses Mono's 4.5-profile installutil. Run already fails on a non-zero exit, and the
            // output is also checked for exception text; the uninstall undoes the install.
            Assert.DoesNotContain("Exception", Run("mono", "/usr/lib/mono/4.5/installutil.exe mideVel.exe"));
            Assert.DoesNotContain("Exception", Run("mono", "/usr/lib/mono/4.5/installutil.exe /u mideVel.exe"));
        }

        // Job 14: a cipher text made by openssl enc -aes-256-cbc with the key string from Global.cs.
        [Fact]
        public void AesDecryptsWhatOpensslEncrypted()
        {
            string cipher = "8ab8cf2c1f0e3d4b5a69788796a5b4c3707e5039bc251d2ae6341b8ab4acac50";
            // The hex text is upper-cased before decryption, and the test expects 100200300 back
            // with the given key string.
            Assert.Equal("100200300", new AESEncDecryption().AesDecryptString(cipher.ToUpper(), "ACCOUNT_NO_KEY_PLACEHOLDER"));
        }
    }
}
