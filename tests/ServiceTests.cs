/*
 * Tests start HWMonitorService with BOARD_FILE naming a per-test file of board values and Mono's
 * event log sent to a per-test folder, then read back log entries and board values. Entries,
 * Logged and WaitForLog read the HWMAlarm log files. Board reads one value from the board file,
 * which the service writes as well as reads.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the service through its own Start and Stop, each test on a fresh copy of the shipped
    /// settings, a board file of its own and an event log folder of its own.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Set appends its key argument to this path, so "" names the main settings key and a value
        /// like @"\15" names a numbered item under it.
        /// </summary>
        private const string SettingsKey = @"SOFTWARE\HWMon Tool";
        private readonly string board;
        private readonly string log;

        public ServiceTests()
        {
            string dir = Sandbox.NewFolder();
            this.board = Path.Combine(dir, "board.txt");
            this.log = Path.Combine(dir, "log");
            // These variables are process-wide; the assembly runs tests one at a time, so each
            // test's values hold until the next constructor replaces them.
            Environment.SetEnvironmentVariable("BOARD_FILE", this.board);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + this.log);
            // Mono caches a key once for each spelling of its name, and the service opens this one
            // both with and without a trailing backslash: both are dropped.
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey + @"\", false);
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            // Copying the shipped settings after dropping the key gives each test the same
            // starting values; files that already exist are overwritten.
            Sandbox.Copy(Path.Combine(Sandbox.Repo, "HWMonitorService", "settings"), Sandbox.Registry);
        }

        /// <summary>
        /// OnPowerEvent is protected, so this subclass exposes it to let a test send suspend and
        /// resume directly.
        /// </summary>
        private class PoweredService : HWMonitorService.HWMonitorService
        {
            public void Power(PowerBroadcastStatus status)
            {
                this.OnPowerEvent(status);
            }
        }

        private static void Set(string key, string name, object value)
        {
            // CreateSubKey opens the key or creates it, so Set also works for items that the
            // shipped settings lack.
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(SettingsKey + key))
            {
                settings.SetValue(name, value);
            }
        }

        private string[] Entries()
        {
            string dir = Path.Combine(this.log, "HWMAlarm");
            if (!Directory.Exists(dir))
            {
                return new string[0];
            }

            // Files are named by number and sorted as integers, so 10.log comes after 9.log, where
            // text order would put it first.
            return Directory.GetFiles(dir, "*.log")
                .OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)))
                .Select(File.ReadAllText).ToArray();
        }

        private string[] Logged(string text)
        {
            return this.Entries().Where(entry => entry.Contains(text)).ToArray();
        }

        private void WaitForLog(string text)
        {
            // WaitFor gives up without failing after 150 tries 100 ms apart, about 15 seconds; the
            // assertion then fails with every entry as its message.
            Sandbox.WaitFor(() => this.Logged(text).Length > 0);
            Assert.True(this.Logged(text).Length > 0, string.Join("\n", this.Entries()));
        }

        private string Board(string name)
        {
            // Matching on the name plus "=" keeps LVDS_Level1 from also matching a line such as
            // LVDS_Level10=...; a name with no line gives null.
            return File.ReadAllLines(this.board).Where(line => line.StartsWith(name + "=")).Select(line => line.Substring(name.Length + 1)).FirstOrDefault();
        }

        [Fact]
        public void MonitorsAlarmedItemsEachIntervalAndStops()
        {
            // No watchdog; CPU temperature and 12 V out of range, the system temperature in range.
            File.WriteAllText(this.board, "WDT_GetTimerStatus=-1\nHWM_GetCPUTemperature=95\nHWM_GetSYSTemperature=40\nHWM_GetCPUFAN1Speed=2500\nHWM_GetP12VVoltage=13000\n");
            Set("", "Interval", "0.05");
            var service = new HWMonitorService.HWMonitorService();
            service.Start(null);
            this.WaitForLog("start. Monitor period");

            Assert.Single(this.Logged("Warning! \"CPU_Temperature\" is out of range: 0 ~ 85. Value: \"95 C\""));
            // The board's 13000 for 12 V is reported as "13 V" against the range 11.4 ~ 12.6.
            Assert.Single(this.Logged("Warning! \"P12V\" is out of range: 11.4 ~ 12.6. Value: \"13 V\""));
            Assert.Empty(this.Logged("System_Temperature"));

            // The rewrite drops the CPU temperature line, brings 12 V back to 12000 and raises the
            // system temperature to 99, above its 0 ~ 70 range.
            File.WriteAllText(this.board, "WDT_GetTimerStatus=-1\nHWM_GetSYSTemperature=99\nHWM_GetCPUFAN1Speed=2500\nHWM_GetP12VVoltage=12000\n");
            this.WaitForLog("\"System_Temperature\" is out of range: 0 ~ 70. Value: \"99 C\"");
            service.Stop();

            Assert.Contains("Hardware Monitor Alarm Service stoped.", this.Entries().Last());
        }

        [Fact]
        public void StartRestoresStoredBacklightLevels()
        {
            File.WriteAllText(this.board, "LVDS_GetnLVDS=2\n");
            var service = new HWMonitorService.HWMonitorService();
            service.Start(null);
            service.Stop();

            Assert.Equal("8", this.Board("LVDS_Level1"));
            Assert.Null(this.Board("LVDS_Level2"));
        }

        [Fact]
        public void StartWithoutBoardLogsBoardNotSupported()
        {
            var service = new HWMonitorService.HWMonitorService();
            service.Start(null);
            service.Stop();

            string entry = Assert.Single(this.Logged("Board not supported."));
            Assert.Contains("EntryType: " + (int)System.Diagnostics.EventLogEntryType.Error, entry);
        }

        [Fact]
        public void StartsWatchdogAndReloadsIt()
        {
            // A reset flag of 1 makes the start log a watchdog reset and clear the flag, as
            // asserted below.
            File.WriteAllText(this.board, "WDT_GetTimerStatus=0\nWDT_GetResetFlag=1\nHWM_GetCPUTemperature=50\nHWM_GetSYSTemperature=40\nHWM_GetCPUFAN1Speed=2500\nHWM_GetP12VVoltage=12000\n");
            Set("", "WDTInitialMode", 1);
            Set("", "WDTInitialTimer", 5);
            Set("", "WDTAutoResetInterval", 1000);
            var service = new HWMonitorService.HWMonitorService();
            service.Start(null);
            this.WaitForLog("auto-reset service start");
            // Stop waits for at least six reloads, which at a 1000 ms reset period takes about six
            // seconds.
            Sandbox.WaitFor(() => int.Parse(this.Board("WDT_Reloads")) >= 6);
            service.Stop();

            Assert.Single(this.Logged("System was reseted by watchdog timer"));
            Assert.Equal("0", this.Board("WDT_GetResetFlag"));
            Assert.Single(this.Logged("Watchdog Timer started. Initial Timer: 5 minutes."));
            Assert.Single(this.Logged("auto-reset service start. Reset period: 1 seconds."));
            Assert.Equal("1", this.Board("WDT_GetTimerStatus"));
            Assert.Equal("1", this.Board("WDT_Mode"));
            Assert.Equal("5", this.Board("WDT_Time"));
            Assert.True(int.Parse(this.Board("WDT_Reloads")) >= 6);
            Assert.Contains("auto-reset service stoped.", this.Entries().Last());
        }

        [Fact]
        public void StopsItselfWithNothingToDo()
        {
            File.WriteAllText(this.board, "WDT_GetTimerStatus=0\n");
            // Alarms are turned off on these four items; with both watchdog options also off, the
            // service finds nothing to monitor.
            foreach (string item in new[] { @"\0", @"\1", @"\2", @"\9" })
            {
                Set(item, "Alarm", "False");
            }

            Set("", "WDTAutoStart", 0);
            Set("", "WDTAutoReset", 0);
            new HWMonitorService.HWMonitorService().Start(null);
            this.WaitForLog("stoped because no data needs to be monitored.");

            Assert.Null(this.Board("WDT_Reloads"));
        }

        [Fact]
        public void NoWatchdogAndAMissingSettingStopForErrorSettings()
        {
            // Loading ends at the first missing value, before the alarmed items count; a board
            // without a watchdog skips the watchdog settings.
            File.WriteAllText(this.board, "WDT_GetTimerStatus=-1\n");
            Registry.LocalMachine.CreateSubKey(SettingsKey + @"\15").DeleteValue("Alarm");
            new HWMonitorService.HWMonitorService().Start(null);
            this.WaitForLog("stoped due to error settings.");

            Assert.Contains("EntryType: " + (int)System.Diagnostics.EventLogEntryType.Error, this.Entries().Last());
            // Only one entry names InitMonitorData, and nothing about the watchdog is logged or
            // reloaded.
            Assert.Single(this.Logged("InitMonitorData"));
            Assert.Empty(this.Logged("no data needs to be monitored"));
            Assert.Null(this.Board("WDT_Reloads"));
            Assert.Empty(this.Logged("Watchdog"));
        }

        [Fact]
        public void PowerEventsStopAndRestartWatchdog()
        {
            File.WriteAllText(this.board, "WDT_GetTimerStatus=0\nLVDS_GetnLVDS=1\nHWM_GetCPUTemperature=50\nHWM_GetSYSTemperature=40\nHWM_GetCPUFAN1Speed=2500\nHWM_GetP12VVoltage=12000\n");
            var service = new PoweredService();
            service.Start(null);
            this.WaitForLog("Watchdog Timer started.");

            // The timer status must be 0 on the board as soon as Suspend returns, because it is
            // checked at once without waiting.
            service.Power(PowerBroadcastStatus.Suspend);
            Assert.Equal("0", this.Board("WDT_GetTimerStatus"));
            Assert.Single(this.Logged("Watchdog Timer stoped on system suspend."));

            // The level is changed between suspend and resume, so seeing "3" on the board
            // afterwards shows that resume rereads the settings.
            Set(@"\LVDS\1", "Level", 3);
            service.Power(PowerBroadcastStatus.ResumeSuspend);
            service.Stop();

            Assert.Equal("1", this.Board("WDT_GetTimerStatus"));
            Assert.Single(this.Logged("Watchdog Timer started on system resume. Initial Timer: 60 seconds."));
            Assert.Equal("3", this.Board("LVDS_Level1"));
        }
    }
}
