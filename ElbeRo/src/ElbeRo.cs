/*
 * Reads the server settings from the local machine registry, writes a default back for each value
 * that is missing or out of range, and starts the TCP server with them. It then blocks the main
 * thread for one week before stopping the server and waiting for Enter.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;

namespace ElbeRo
{
   class ElbeRo
   {
      static void Main(string[] args)
      {
         TcpCommunicationServer tcs = new TcpCommunicationServer();
         EventLog eventLog = new EventLog();
         // Registers the event source and its log on first use; the configured EventLog is then
         // passed to the server.
         if (!EventLog.SourceExists("GARLENO"))
         {
            EventLog.CreateEventSource("GARLENO", "IxtenoLog");
         }
         eventLog.Source = "GARLENO";
         eventLog.Log = "IxtenoLog";


         Console.WriteLine("This application will terminate after 1 week\n\rPress Ctrl-C to stop it");
         RegistryKey rk = Registry.LocalMachine;
         // Both subkeys are created first because Registry.GetValue returns null, not the given
         // default, when the key itself is absent, and the int casts below would then fail.
         if (rk.OpenSubKey("SOFTWARE\\GARLENO", true) == null)
         {
            rk.CreateSubKey("SOFTWARE\\GARLENO");
         }
         if (rk.OpenSubKey("SOFTWARE\\GARLENO\\ElbeRo", true) == null)
         {
            rk.CreateSubKey("SOFTWARE\\GARLENO\\ElbeRo");
         }

         int versionType;

         // Values are cast directly, so numeric settings must be stored as DWORD; a value stored
         // as text throws here.
         versionType = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "VersionType", -1);

         // Only 1 to 3 are kept; anything else, including -1 for a missing value, is reset to 1.
         if (versionType < 1 || versionType > 3)
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "VersionType", 1);

            versionType = 1;
         }

         int NoOfThreads;
         NoOfThreads = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "NoOfThreads", -1);
         // Only 1 to 100 are kept; anything else is reset to 5.
         if (NoOfThreads <= 0 || NoOfThreads > 100)
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "NoOfThreads", 5);
            NoOfThreads = 5;
         }
         string certName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "CertName", "");
         // An empty name is stored as the marker text, so the setting shows in the registry.
         if (certName == "")
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "CertName", "No SSL used", RegistryValueKind.String);
            certName = "No SSL used";
         }
         // The marker is turned back into an empty name before being passed on.
         if (certName == "No SSL used") certName = "";
         string datasource = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SqlDataSource", "");
         if (datasource == "")
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SqlDataSource", ".\\SQLEnviroPoint", RegistryValueKind.String);
            datasource = ".\\SQLEnviroPoint";
         }
         string initialCatalog = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SqlInitialCatalog", "");
         if (initialCatalog == "")
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SqlInitialCatalog", "EnviroPoint", RegistryValueKind.String);
            initialCatalog = "EnviroPoint";
         }

         string SqlConnectString = "";
         // The data source value NoDb leaves the connection string empty, and the connection
         // handler then skips all database work.
         if (datasource != "NoDb")
         {
            // The user id and password fall back to built-in values when unset and, unlike the
            // other settings, are not written back.
            SqlConnectString =
                "Data Source=" + datasource + ";" +
                "Initial Catalog=" + initialCatalog + ";" +
                "User ID=" + (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SqlUserId", "EnviroPoint_Server") + ";" +
                "Password=" + (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SqlPassword", "<password>") + ";";
         }
 
         int TcpIpPort;
         TcpIpPort = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "TcpIpPort", -1);
         // Zero, negative or missing port values become 41234.
         if (TcpIpPort <= 0)
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "TcpIpPort", 41234);
            TcpIpPort = 41234;
         }

         string LocalComputerIp = "";
         LocalComputerIp = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "LocalComputerIp", "");
         if (LocalComputerIp == "")
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "LocalComputerIp", "", RegistryValueKind.String);
            LocalComputerIp = "";
         }

         int NoOfHeartBeatThreads;
         NoOfHeartBeatThreads = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "NoOfHeartBeatThreads", -1);
         if (NoOfHeartBeatThreads <= 0)
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "NoOfHeartBeatThreads", 1);
            NoOfHeartBeatThreads = 1;
         }

         int HeartBeatCallInterval;
         HeartBeatCallInterval = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "HeartBeatCallInterval", 0);
         // Intervals are in milliseconds with a minimum of 1000; smaller values, including the
         // missing default 0, become 5000 here.
         if (HeartBeatCallInterval < 1000)
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "HeartBeatCallInterval", 5000);
            HeartBeatCallInterval = 5000;
         }

         int PointAlarmCheckCallInterval;
         PointAlarmCheckCallInterval = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "PointAlarmCheckCallInterval", 0);
         // Values below 1000, including the missing default 0, become 30000.
         if (PointAlarmCheckCallInterval < 1000) // Minimum 1 second
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "PointAlarmCheckCallInterval", 30000);
            PointAlarmCheckCallInterval = 30000;
         }

         
         string SMS_COMPort;
         SMS_COMPort = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SMSCOMPort", "");
         if (SMS_COMPort == "")
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SMSCOMPort", "", RegistryValueKind.String);
            SMS_COMPort = "";
         }

         int SMS_BaudRate;
         SMS_BaudRate = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SMSBaudRate", -1);
         // Zero, negative or missing baud rates become 115200.
         if (SMS_BaudRate <= 0)
         {
            //Set default
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "SMSBaudRate", 115200);
            SMS_BaudRate = 115200;
         }

         string isUSB;
         isUSB = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "isUSB", "False");
         // Only the exact text True is recognised. Any other value, or the missing default False,
         // is passed on unchanged.
         if (isUSB == "True")
         {
             //Set default
             Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARLENO\ElbeRo", "isUSB", "True");
             isUSB = "True";
         }

         tcs.StartElbeRo(TcpIpPort,
                                 certName,
                                 SqlConnectString,
                                 eventLog,
                                 NoOfThreads,
                                 versionType,
                                 LocalComputerIp,
                                 NoOfHeartBeatThreads,
                                 HeartBeatCallInterval,
                                 PointAlarmCheckCallInterval,
                                 SMS_COMPort,
                                 SMS_BaudRate,
                                 isUSB);
         Thread.Sleep(604800000); // running for one week - 1000 * 60 * 60 * 24 * 7
         // Once the week has passed, the server is stopped before the console waits for Enter.
         tcs.StopElbeRo();

         Console.WriteLine("\nHit enter to continue...");
         Console.Read();
      }
   }
}
