/*
 * Runs as a Windows service that hosts a TcpCommunicationServer and logs lifecycle events to the
 * "IxtenoLog" event log under the "GARLENO" source. The constructor sets up the event log and
 * creates the server. OnStart reads every setting from HKLM\SOFTWARE\GARLENO\ElbeRo, writes a
 * default back wherever a value is missing or out of range, and passes the results to StartElbeRo.
 * OnStop calls StopElbeRo, while the pause, continue and entry-written handlers do nothing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using ElbeRo;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace IxtenoService
{
    public class GARLENOIxtenoService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Created in the constructor, started in OnStart and stopped in OnStop, so one instance
        /// serves the whole service lifetime.
        /// </summary>
        TcpCommunicationServer ElbeRo;


        private System.Diagnostics.EventLog eventLog1;

        /// <summary>
        /// Disposes the container only on an explicit Dispose call, not on finalization, and then
        /// lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The BeginInit/EndInit pair defers the event log's initialization until both Log and
        /// Source are assigned.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // eventLog1
            // 
            this.eventLog1.Log = "IxtenoLog";
            this.eventLog1.Source = "GARLENO";
            this.eventLog1.EntryWritten += new System.Diagnostics.EntryWrittenEventHandler(this.eventLog1_EntryWritten);
            // 
            // GARLENOIxtenoService
            // 
            this.ServiceName = "GARLENOIxtenoService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();

        }

        public GARLENOIxtenoService()
        {
            InitializeComponent();

            // The source must be registered to its log before eventLog1 can write entries, and
            // registering it requires administrative rights.
            if (!System.Diagnostics.EventLog.SourceExists("GARLENO"))
            {
                System.Diagnostics.EventLog.CreateEventSource("GARLENO", "IxtenoLog");
            }

            // Assigns Source and Log again after the source may have just been created, so the
            // component refers to the registered pair.
            eventLog1.Source = "GARLENO";
            eventLog1.Log = "IxtenoLog";

            ElbeRo = new TcpCommunicationServer();

            EvLog.Log("Ixteno service initialized", System.Diagnostics.EventLogEntryType.Warning, eventLog1);
        }

        protected override void OnStart(string[] args)
        {
            RegistryKey rk = Registry.LocalMachine;

            // The keys are created first because Registry.GetValue returns null when the key
            // itself is missing, and the int casts below would then throw. Once the key exists, a
            // missing value yields the supplied default instead.
            if (rk.OpenSubKey("SOFTWARE\\GARLENO", true) == null)
                rk.CreateSubKey("SOFTWARE\\GARLENO");

            if (rk.OpenSubKey("SOFTWARE\\GARLENO\\ElbeRo", true) == null)
                rk.CreateSubKey("SOFTWARE\\GARLENO\\ElbeRo");


            // The default -1 lies outside 1..3, so a missing value is stored as 1. A value of a
            // non-DWORD registry type makes the cast throw and stops startup.
            int VersionType = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "VersionType", -1);

            if (VersionType < 1 || VersionType > 3)
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "VersionType", 1);
                VersionType = 1;
            }
            int NoOfThreads = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "NoOfThreads", -1);

            // The thread count must be 1..100. For example, 0 or 150 is replaced by 5 and the 5 is
            // persisted.
            if (NoOfThreads <= 0 || NoOfThreads > 100)
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "NoOfThreads", 5);
                NoOfThreads = 5;
            }

            String CertName = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "CertName", "");

	         // An empty CertName is persisted as the marker text "No SSL used" so the setting
	         // shows in the registry. The next check maps that marker back to an empty string for
	         // the server.
	         if(CertName == "")
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "CertName", "No SSL used",RegistryValueKind.String);
                CertName = "No SSL used";
            }
	         if(CertName == "No SSL used") //no SSL
                CertName = "";


            String SqlDataSource = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SqlDataSource", "");

            if (SqlDataSource == "")
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SqlDataSource", @".\SQLEnviroPoint",RegistryValueKind.String);
                SqlDataSource = @".\SQLEnviroPoint";
            }

            String SqlInitialCatalog = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SqlInitialCatalog", "");

            if (SqlInitialCatalog == "")
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SqlInitialCatalog", "EnviroPoint",RegistryValueKind.String);
                SqlInitialCatalog = "EnviroPoint";
            }

            String connectionString = "";

	    // The value "NoDb" leaves connectionString empty. Otherwise the user and password come
	    // from SqlUserId and SqlPassword, and their defaults are used without being written back.
	    if (SqlDataSource != "NoDb")
	    {
            connectionString = "Data Source=" + SqlDataSource + ";Initial Catalog=" + SqlInitialCatalog + 
                                    ";User ID=" + (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SqlUserId", "EnviroPoint_Server") +
                                    ";Password=" + (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SqlPassword", "<password>") + ";";
	    }

            int TcpIpPort = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "TcpIpPort", -1);

            // Only zero or negative ports, including the missing-value default -1, are replaced
            // with 41234.
            if (TcpIpPort <= 0)
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "TcpIpPort", 41234);
                TcpIpPort = 41234;
            }

            //Local_Computer_IP
            String Local_Computer_IP = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "LocalComputerIp", "");

            // Writing the empty string back creates the registry entry so it can be edited later,
            // and the server still receives an empty string.
            if (Local_Computer_IP  == "")
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "LocalComputerIp", "",RegistryValueKind.String);
                Local_Computer_IP  = "";
            }

            int HeartBeatThreads = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "NoOfHeartBeatThreads", -1);

            if (HeartBeatThreads <= 0)
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "NoOfHeartBeatThreads", 1);
                HeartBeatThreads = 1;
            }

            int HeartBeatInterval = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "HeartBeatCallInterval", 0);

            // Values below 1000, including the missing-value default 0, become 5000. The alarm
            // check interval below follows the same rule with 30000.
            if (HeartBeatInterval < 1000)
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "HeartBeatCallInterval", 5000);
                HeartBeatInterval = 5000;
            }

            int PointAlarmCheckCallInterval = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "PointAlarmCheckCallInterval", 0);

            if (PointAlarmCheckCallInterval < 1000)
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "PointAlarmCheckCallInterval", 30000);
                PointAlarmCheckCallInterval = 30000;
            }

            //SMSCOMPort
            String SMSCOMPort = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SMSCOMPort", "");

            // As with LocalComputerIp, an empty value is stored so the entry exists, and the
            // server receives an empty string.
            if (SMSCOMPort == "")
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SMSCOMPort", "", RegistryValueKind.String);
                SMSCOMPort = "";
            }

            //SMSBaudRate
            int SMSBaudRate = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SMSBaudRate", -1);

            if (SMSBaudRate <= 0)
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "SMSBaudRate", 115200);
                SMSBaudRate = 115200;
            }

            //isUsb
            String isUSB = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "isUSB", "False");

            // isUSB stays a string. Any value other than "True" is passed on as read, and a
            // missing value arrives as "False".
            if (isUSB == "True")
            {
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\GARLENO\\ElbeRo", "isUSB", "True");
                isUSB = "True";
            }

            // All settings are resolved before the server starts, and the same eventLog1 instance
            // is handed to it.
            ElbeRo.StartElbeRo(TcpIpPort, CertName, connectionString, eventLog1, NoOfThreads, VersionType, Local_Computer_IP,
                                                HeartBeatThreads, HeartBeatInterval, PointAlarmCheckCallInterval, SMSCOMPort, SMSBaudRate, isUSB);

            EvLog.Log("Ixteno service started", System.Diagnostics.EventLogEntryType.Warning, eventLog1);
        }   	     


        protected override void OnStop()
        {
            // The server is stopped before the stop message is logged, so the message follows
            // StopElbeRo's return.
            ElbeRo.StopElbeRo();
            EvLog.Log("Ixteno service stopped", System.Diagnostics.EventLogEntryType.Warning, eventLog1);
        }
       
       /// <summary>
       /// CanPauseAndContinue is not set here, so it keeps its default of false and this handler
       /// and OnPause are not invoked.
       /// </summary>
       protected override void OnContinue()
        {
        }

        protected override void OnPause()
        {
        }

      /// <summary>
      /// Subscribed in InitializeComponent but empty. EntryWritten is also raised only when
      /// EnableRaisingEvents is true, which is not set here.
      /// </summary>
      private void eventLog1_EntryWritten(object sender, EntryWrittenEventArgs e)
        {

        }

    }
}
