/*
 * Runs a Windows service that reads its settings from the registry, checks hardware sensor
 * readings against stored limits, and writes warnings to a custom event log. Calls into the board
 * driver DLL do the sensor reads, watchdog control and LVDS backlight setting. OnStart sets up
 * three timers and restores backlight levels, then a one-shot 5-second delay handler arms the
 * watchdog and loads monitor settings. It then starts the periodic sensor check and the watchdog
 * reload timer as the settings require. Power events stop the watchdog on suspend and re-arm it
 * and the backlights on resume.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace HWMonitorService
{
    public class HWMonitorService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Per-item settings, each sized 16 in the constructor and indexed by the same number
        /// getMonitorValue switches on, which is also the registry subkey name.
        /// </summary>
        private bool[] val_alarm;
        private double[] val_min;
        private double[] val_max;
        private string[] val_name;
        private string[] val_unit;
        /// <summary>
        /// Set by InitMonitorData only when every setting loaded and at least one item has its
        /// alarm enabled; it decides whether serviceTimer runs.
        /// </summary>
        private bool needMonitor = false;
        /// <summary>
        /// Set when InitMonitorData hits a missing or unparsable value, so the stop message can say
        /// why the service stopped.
        /// </summary>
        private bool errorSettings = false;
        private System.Timers.Timer serviceTimer;
        private System.Timers.Timer WatchdogTimer;
        private System.Timers.Timer DelayTimer;
        /// <summary>
        /// Period of serviceTimer in milliseconds; the registry gives it in minutes and
        /// InitMonitorData converts it.
        /// </summary>
        private double MonitorInterval = 1000;
        private bool WDTAutoStart;
        private bool WDTAutoReset;
        private bool WDTInitialMode; //0:Second 1:Minute
        /// <summary>
        /// Reload period of WatchdogTimer in milliseconds, default 10000.
        /// </summary>
        private int WDTAutoResetInterval;
        /// <summary>
        /// Countdown loaded into the hardware watchdog, in seconds or minutes per WDTInitialMode,
        /// default 60.
        /// </summary>
        private Int16 WDTInitialTimer;
        /// <summary>
        /// Event source name; LogName is the custom log it is registered to in LogData.
        /// </summary>
        private string LogSource = "HWMonitor";
        private string LogName = "HWMAlarm";//事件記錄資訊檔顯示的標題列文字

        [DllImport("msiBoardDriver.dll")]
        extern static bool IsMsiDriverOpen();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetHWMStatus();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetCPUTemperature();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetSYSTemperature();

        /* 風扇偵測 */
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetCPUFAN1Speed();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetSYSFAN1Speed();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetSYSFAN2Speed();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetSYSFAN3Speed();

        /* 電壓偵測 */
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetVCOREVoltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetVCC3Voltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetVCC5Voltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetP12VVoltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetVCC_DDRVoltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetVCC3VVoltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetVSB3VVoltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetVSB5VVoltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetVBATVoltage();
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 HWM_GetDCINVoltage();

        /* Watchdog Timer 偵測 */
        [DllImport("msiBoardDriver.dll")]
        extern static bool WDT_SetTimer(bool Mode, Int16 Time);
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 WDT_GetTimerStatus();
        [DllImport("msiBoardDriver.dll")]
        extern static bool WDT_GetResetFlag();
        [DllImport("msiBoardDriver.dll")]
        extern static bool WDT_ClearResetFlag();
        [DllImport("msiBoardDriver.dll")]
        extern static bool WDT_EnableTimer();
        [DllImport("msiBoardDriver.dll")]
        extern static bool WDT_DisableTimer();

        /* LVDS 偵測 */
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 LVDS_GetnLVDS();
        [DllImport("msiBoardDriver.dll")]
        extern static bool LVDS_SetBacklightLevel(Int16 LVDSNumber, Int16 value);
        [DllImport("msiBoardDriver.dll")]
        extern static Int16 LVDS_Detect(Int16 LVDSNumber);

        /// <summary>
        /// CanHandlePowerEvent must be true or OnPowerEvent is never called.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.ServiceName = "Hardware Monitor Alarm Service";
        }

        public HWMonitorService()
        {
            InitializeComponent();
            val_alarm = new bool[16];
            val_min = new double[16];
            val_max = new double[16];
            val_name = new string[16];
            val_unit = new string[16];
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Loads the watchdog settings from the registry. OpenSubKey returns null when the key is
        /// absent, so the first access throws; the catch logs it and every watchdog field keeps its
        /// default of false or 0. The (int) casts need DWORD values, and a string value throws the
        /// same way.
        /// </summary>
        private void InitWatchdogData() //read Watchdog Timer Config from registry
        {
            try
            {
                string key = @"SOFTWARE\HWMon Tool\";
                RegistryKey hklm = Registry.LocalMachine;
                RegistryKey softlm = hklm.OpenSubKey(key);
                WDTAutoReset = ((int)softlm.GetValue("WDTAutoReset", 0) == 1) ? true : false;
                WDTAutoStart = ((int)softlm.GetValue("WDTAutoStart", 0) == 1) ? true : false;
                WDTAutoResetInterval = Convert.ToInt32(softlm.GetValue("WDTAutoResetInterval", 10000));
                WDTInitialTimer = Convert.ToInt16(softlm.GetValue("WDTInitialTimer", 60));
                WDTInitialMode = ((int)softlm.GetValue("WDTInitialMode", 0) == 1) ? true : false;
                softlm.Close();
            }
            catch(Exception ex)
            {
                LogData(ex.ToString(), EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Every subkey 0 to 15 must hold Min, Max, Name and Unit. The first missing value throws,
        /// the catch logs it and sets errorSettings, and later items, Interval and needMonitor are
        /// left unset.
        /// CreateSubKey makes absent keys, so a missing key reads as empty values.
        /// </summary>
        private void InitMonitorData() //read service config from registry
        {
            try
            {
                string alarmdata;

                for (int i = 0; i < val_max.Length; i++)
                {
                    string key = @"SOFTWARE\HWMon Tool\" + i;
                    RegistryKey hklm = Registry.LocalMachine;
                    RegistryKey softlm = hklm.CreateSubKey(key);

                    alarmdata = (String)softlm.GetValue("Min", "");
                    if (!alarmdata.Equals(""))
                        val_min[i] = Convert.ToDouble(alarmdata);
                    else
                        throw new Exception("Min Data not Exist");

                    alarmdata = (String)softlm.GetValue("Max", "");
                    if (!alarmdata.Equals(""))
                        val_max[i] = Convert.ToDouble(alarmdata);
                    else
                        throw new Exception("Max Data not Exist");

                    alarmdata = (String)softlm.GetValue("Name", "");
                    if (!alarmdata.Equals(""))
                        val_name[i] = alarmdata;
                    else
                        throw new Exception("Name Data not Exist");

                    alarmdata = (String)softlm.GetValue("Unit", "");
                    if (!alarmdata.Equals(""))
                        val_unit[i] = alarmdata;
                    else
                        throw new Exception("Unit Data not Exist");

                    // Alarm has no default, so if it is absent alarmdata is null and the call
                    // throws into the catch below. Only the exact string True turns an item's
                    // alarm on.
                    alarmdata = (String)softlm.GetValue("Alarm");
                    if (alarmdata.Equals("True"))
                        val_alarm[i] = true;
                    else
                        val_alarm[i] = false;

                    softlm.Close();
                }

                {
                    string key = @"SOFTWARE\HWMon Tool";
                    RegistryKey hklm = Registry.LocalMachine;
                    RegistryKey softlm = hklm.CreateSubKey(key);

                    // Interval is in minutes and is converted to milliseconds, e.g. "5" becomes 5
                    // * 1000 * 60 = 300000.
                    alarmdata = (String)softlm.GetValue("Interval", "");
                    if (!alarmdata.Equals(""))
                        MonitorInterval = Convert.ToDouble(alarmdata) * 1000 * 60;
                    else
                        throw new Exception("Interval Data not Exist");

                    softlm.Close();
                }

                // This runs only after all 16 items and Interval have loaded, so a bad setting
                // anywhere leaves needMonitor false.
                foreach (bool bret in val_alarm)
                {
                    if (bret == true)
                    {
                        needMonitor = true;
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                errorSettings = true;
                LogData(ex.ToString(), EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Hardware setup is put off to DelayTimer_Elapsed; only the backlight restore runs at
        /// once. DelayTimer repeats by default, so its handler stops it when it finishes.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            DelayTimer = new System.Timers.Timer();
            DelayTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.DelayTimer_Elapsed);

            serviceTimer = new System.Timers.Timer();
            serviceTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.serviceTimer_Elapsed);

            WatchdogTimer = new System.Timers.Timer();
            WatchdogTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.WatchdogTimer_Elapsed);

            DelayTimer.Interval = 5000;//delay for 5 secs
            DelayTimer.Start();

            LVDS_Reset();
        }

        /// <summary>
        /// Applies the stored backlight level to each LVDS panel. Panels are numbered from 1, and a
        /// stored level of 0 leaves that panel unchanged. If the driver is not open, the error is
        /// logged but the loop still runs.
        /// </summary>
        private void LVDS_Reset()
        {
            if (!IsMsiDriverOpen())
            {
                LogData(ServiceName + ": Board not supported.", EventLogEntryType.Error);
            }

            Int16 LVDSCounter = LVDS_GetnLVDS();

            if (LVDSCounter > 0)
            {
                for (int i = 0; i < LVDSCounter; i++)
                {
                    Int16 level = LVDS_GetRegistryValue((Int16)(i + 1));
                    if (level != 0)
                        LVDS_SetBacklightLevel((Int16)(i + 1), level);
                }
            }
        }

        /// <summary>
        /// CreateSubKey makes the key if it is missing, so an unconfigured panel reads the default
        /// Level 0. The value goes through ToString and Int16.Parse, so a string or DWORD value
        /// works, but a number outside Int16 range throws here.
        /// </summary>
        private Int16 LVDS_GetRegistryValue(Int16 LVDSNumber)
        {
            Int16 level = 0;
            string key = @"SOFTWARE\HWMon Tool\LVDS\" + LVDSNumber.ToString();
            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey softlm = hklm.CreateSubKey(key);
            level = Int16.Parse(softlm.GetValue("Level", 0).ToString());
            softlm.Close();

            return level;
        }

        /// <summary>
        /// Runs once after the 5-second delay. It does the watchdog setup, loads the monitor
        /// settings and starts the periodic timers, or stops the service when none are needed.
        /// </summary>
        private void DelayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!IsMsiDriverOpen())
            {
                LogData(ServiceName + ": Board not supported.", EventLogEntryType.Error);
            }

            // A status of -1 skips all watchdog setup and leaves the watchdog fields at their
            // defaults. Elsewhere a status of 1 is treated as a running timer.
            if (WDT_GetTimerStatus() != -1)
            {
                // Read before WDTAutoStart and WDTAutoReset are tested here and at the start check
                // below.
                InitWatchdogData();

                if (WDT_GetResetFlag())
                {
                    LogData("Watchdog Timer service: System was reseted by watchdog timer", EventLogEntryType.Warning);
                    WDT_ClearResetFlag();
                }

                if (WDTAutoStart)
                {
                    // A running timer is disabled first. The countdown is then written both before
                    // enabling and again after enabling succeeds.
                    if (WDT_GetTimerStatus() == 1)
                        WDT_DisableTimer();

                    WDT_SetTimer(WDTInitialMode, WDTInitialTimer);

                    if (WDT_EnableTimer())
                    {
                        WDT_SetTimer(WDTInitialMode, WDTInitialTimer);
                        LogData("Watchdog Timer service: Watchdog Timer started. Initial Timer: " + WDTInitialTimer.ToString() + (WDTInitialMode ? " minutes." : " seconds."), EventLogEntryType.Information);
                    }
                    else
                        LogData("Watchdog Timer service: Watchdog Timer start failed.", EventLogEntryType.Error);
                }
            }

            InitMonitorData();

            // WDTAutoStart alone keeps the service running even though no timer is started for it
            // here.
            if (needMonitor || WDTAutoReset || WDTAutoStart)
            {
                if (needMonitor)
                {
                    serviceTimer.Interval = MonitorInterval;
                    serviceTimer.Start();
                    // Called directly so the first check runs now instead of after a full
                    // interval; the log shows minutes, e.g. 300000 / 1000 / 60 = 5.
                    serviceTimer_Elapsed(null, null);
                    LogData(ServiceName + " start. Monitor period: " + MonitorInterval / 1000 / 60 + "minutes.", EventLogEntryType.Information);
                }

                // The reload timer starts only if the hardware watchdog is already running, e.g.
                // armed by WDTAutoStart above.
                if (WDTAutoReset && (WDT_GetTimerStatus() == 1))
                {
                    WatchdogTimer.Interval = WDTAutoResetInterval;
                    WatchdogTimer.Start();
                    WatchdogTimer_Elapsed(null, null);
                    // Logs the period in seconds, e.g. the default 10000 gives 10.
                    LogData("Watchdog Timer service: Watchdog Timer auto-reset service start. Reset period: " + WDTAutoResetInterval / 1000 + " seconds.", EventLogEntryType.Information);
                }
            }
            else
            {
                // This calls the class's own Stop, which runs OnStop; DelayTimer is still enabled
                // at this point and is stopped there.
                this.Stop();

                if (errorSettings)
                    LogData(ServiceName + " stoped due to error settings.", EventLogEntryType.Error);
                else
                    LogData(ServiceName + " stoped because no data needs to be monitored.", EventLogEntryType.Information);
            }

            DelayTimer.Stop();
        }

        /// <summary>
        /// Each timer is stopped only if running, and a stop message is logged only for
        /// serviceTimer and WatchdogTimer.
        /// </summary>
        protected override void OnStop()
        {
            if (DelayTimer.Enabled)
                DelayTimer.Stop();

            if (serviceTimer.Enabled)
            {
                serviceTimer.Stop();
                LogData(ServiceName + " stoped.", EventLogEntryType.Information);
            }

            if (WatchdogTimer.Enabled)
            {
                WatchdogTimer.Stop();
                LogData("Watchdog Timer service: Watchdog Timer auto-reset service stoped.", EventLogEntryType.Information);
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:              //before system standby/suspend
                    // Only the hardware watchdog is disabled; WatchdogTimer keeps its state and
                    // its handler reloads only when the status is 1.
                    if (WDT_GetTimerStatus() == 1)
                    {
                        WDT_DisableTimer();
                        LogData("Watchdog Timer service: Watchdog Timer stoped on system suspend.", EventLogEntryType.Information);
                    }
                    break;
                case PowerBroadcastStatus.ResumeAutomatic:      //when system automatically resume from S3
                case PowerBroadcastStatus.ResumeCritical:       //after system resume from S3 (by any wake-up event)
                case PowerBroadcastStatus.ResumeSuspend:        //after system resume from S3 (WiFI/LAN wake-up...)
                    // Re-arms with the same disable, write, enable, write order as in
                    // DelayTimer_Elapsed. With WDTAutoStart off, the watchdog stays disabled after
                    // resume.
                    if (WDTAutoStart)
                    {
                        if (WDT_GetTimerStatus() == 1)
                            WDT_DisableTimer();

                        WDT_SetTimer(WDTInitialMode, WDTInitialTimer);

                        if (WDT_EnableTimer())
                        {
                            WDT_SetTimer(WDTInitialMode, WDTInitialTimer);
                            LogData("Watchdog Timer service: Watchdog Timer started on system resume. Initial Timer: " + WDTInitialTimer.ToString() + (WDTInitialMode ? " minutes." : " seconds."), EventLogEntryType.Information);
                        }
                        else
                            LogData("Watchdog Timer service: Watchdog Timer start failed on system resume.", EventLogEntryType.Error);
                    }

                    // Backlight levels are reapplied on every resume, whatever the watchdog
                    // settings are.
                    LVDS_Reset();
                    break;
            }

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// On the first call it creates the event source and the custom log if needed, which
        /// requires administrative rights, and writes a creation entry. Every entry then goes
        /// through LogSource, so it lands in the log that source is registered to.
        /// </summary>
        private void LogData(string EventData, EventLogEntryType EventType)
        {
            //if event log doesn't exist
            if (!EventLog.Exists(LogName))
            {
                //if event source doesn't exist
                if (!EventLog.SourceExists(LogSource))
                {//create event source
                    EventLog.CreateEventSource(LogSource, LogName);
                }

                EventLog elog = new EventLog(LogName);
                elog.Source = LogSource;
                elog.WriteEntry(ServiceName + " service log file created.", EventLogEntryType.Information);
            }

            EventLog.WriteEntry(LogSource, EventData, EventType);
        }

        /// <summary>
        /// Each tick writes the countdown again so the hardware timer never expires while the
        /// service runs. With the defaults, a 60-second countdown is reloaded every 10 seconds.
        /// </summary>
        private void WatchdogTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (WDT_GetTimerStatus() == 1)
                WDT_SetTimer(WDTInitialMode, WDTInitialTimer);
        }

        /// <summary>
        /// Returns one reading for an item index from 0 to 15; any other index returns 0.
        /// Temperatures and fan speeds are returned raw. Voltage readings are divided by 1000, e.g.
        /// a raw 3300 becomes 3.3.
        /// </summary>
        private double getMonitorValue(int monitorItem)
        {
            double rvalue = 0;

            switch (monitorItem)
            {
                case 0: //CPU_Temperature
                    rvalue = HWM_GetCPUTemperature();
                    break;
                case 1: //System_Temperature
                    rvalue = HWM_GetSYSTemperature();
                    break;
                case 2: //CPU_FAN1
                    rvalue = HWM_GetCPUFAN1Speed();
                    break;
                case 3: //System_FAN1
                    rvalue = HWM_GetSYSFAN1Speed();
                    break;
                case 4: //System_FAN2
                    rvalue = HWM_GetSYSFAN2Speed();
                    break;
                case 5: //System_FAN3
                    rvalue = HWM_GetSYSFAN3Speed();
                    break;
                case 6: //CPU Core
                    rvalue = HWM_GetVCOREVoltage() / (double)1000;
                    break;
                case 7: //VCC3
                    rvalue = HWM_GetVCC3Voltage() / (double)1000;
                    break;
                case 8: //VCC5
                    rvalue = HWM_GetVCC5Voltage() / (double)1000;
                    break;
                case 9: //P12V
                    rvalue = HWM_GetP12VVoltage() / (double)1000;
                    break;
                case 10: //DDR
                    rvalue = HWM_GetVCC_DDRVoltage() / (double)1000;
                    break;
                case 11: //VCC3.3V
                    rvalue = HWM_GetVCC3VVoltage() / (double)1000;
                    break;
                case 12: //VSB3.3V
                    rvalue = HWM_GetVSB3VVoltage() / (double)1000;
                    break;
                case 13: //VSB5.0V
                    rvalue = HWM_GetVSB5VVoltage() / (double)1000;
                    break;
                case 14: //VBAT
                    rvalue = HWM_GetVBATVoltage() / (double)1000;
                    break;
                case 15: //on board 12V DCIN
                    rvalue = HWM_GetDCINVoltage() / (double)1000;
                    break;
            }

            return rvalue;
        }

        /// <summary>
        /// Checks every item whose alarm is on. The limits are exclusive, so a value equal to min
        /// or max counts as in range. A value out of range is read again after 50 ms, and only that
        /// second reading is logged, e.g. with limits 30 ~ 70, readings 75 then 72 log "Value: 72".
        /// </summary>
        private void serviceTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            for (int i = 0; i < val_max.Length; i++)
            {
                if (val_alarm[i] == true)
                {
                    double rvalue = getMonitorValue(i);

                    if ((rvalue > val_max[i]) || (rvalue < val_min[i]))
                    {
                        //Monitor the monitored item again to ensure the value is abonormal.
                        System.Threading.Thread.Sleep(50);
                        rvalue = getMonitorValue(i);

                        if ((rvalue > val_max[i]) || (rvalue < val_min[i]))
                        {
                            LogData("Warning! \"" + val_name[i]
                                   + "\" is out of range: " + val_min[i] + " ~ " + val_max[i]
                                   + ". Value: \"" + rvalue + " "
                                   + val_unit[i] + "\"", EventLogEntryType.Warning);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public entry used for console runs; OnStart ignores args, so null is fine.
        /// </summary>
        public void Start(string[] args)
        {
            this.OnStart(args);
        }

        /// <summary>
        /// This hides ServiceBase.Stop, so a call through a HWMonitorService reference runs OnStop
        /// directly and does not go through the service control manager.
        /// </summary>
        public void Stop()
        {
            this.OnStop();
        }
    }
}
