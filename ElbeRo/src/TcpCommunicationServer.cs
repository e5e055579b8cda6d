/*
 * Runs the server's long-lived worker threads. One thread accepts TCP clients and hands the live
 * ones to a pooled client service; the others poll the database for alarm detection, licence
 * expiry, heartbeats, pending e-mails and pending SMS messages. StartElbeRo stores the settings
 * in fields and then starts every thread, and StopElbeRo clears the shared static flags that all
 * the loops test. The licence thread sets LicensedOK, which the heartbeat threads read before each
 * call. The SMS thread owns a single SerialPort and passes it to Checkmodem and SendSMS for every
 * message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Data;

using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Data.SqlClient;
using System.Diagnostics;

using System.IO.Ports;



namespace ElbeRo
{
	/// <summary>
	/// Summary description for TcpCommunicationServer.
	/// </summary>
	public class TcpCommunicationServer
	{
		/// <summary>
		/// Reused for each background thread StartElbeRo starts, so after startup it refers only
		/// to the last one, the SMS thread; heartbeat threads are tracked in HeartBeatTasks
		/// instead.
		/// </summary>
		private static Thread thread;
		/// <summary>
		/// Created by the listening thread, not by StartElbeRo, so it stays null until that
		/// thread has run that far; StopElbeRo stops it to unblock AcceptTcpClient.
		/// </summary>
		private TcpListener listener;
		private int portNum;
		private string certName;
		private string sqlConnectString;
		private System.Diagnostics.EventLog eventLog;
		private bool useSSL;
		private int noOfThreads;
		private int versionType;
		private string localComputerIp;

		private int noOfHeartBeatThreads;
		/// <summary>
		/// Milliseconds between heartbeat calls on one thread; StartElbeRo raises values below
		/// 1000 to 1000.
		/// </summary>
		private int heartBeatCallInterval;

		/// <summary>
		/// Milliseconds between alarm-detection calls; the e-mail and SMS loops sleep half of it.
		/// Values below 1000 are replaced by 30000, not by 1000.
		/// </summary>
		private int pointAlarmCheckCallInterval;

		public string SMSCOMPort;
		public int SMSBaudRate;

		/// <summary>
		/// Compared with the exact string "False" in SMSProcess; only that value runs the serial
		/// modem set-up.
		/// </summary>
		public string isUSB;

		/// <summary>
		/// Static flags shared by every instance and thread: RunServer keeps the accept loops
		/// going, ContinueHeartBeatThreads keeps all database loops going, and LicensedOK gates the
		/// heartbeat calls.
		/// </summary>
		static bool RunServer=false;

		static bool ContinueHeartBeatThreads=false;
		/// <summary>
		/// Starts true, so heartbeats run until the licence thread has read an expiry that has
		/// already passed.
		/// </summary>
		static bool LicensedOK=true;

		public TcpCommunicationServer()
		{
		}

        /// <summary>
        /// One entry per heartbeat thread, sized from noOfHeartBeatThreads at startup; StopElbeRo
        /// aborts each by index.
        /// </summary>
        static Thread[] HeartBeatTasks;

        /// <summary>
        /// Entry point to start server
        /// </summary>
        public void StartElbeRo(int portNum, string certName, string sqlConnectString,System.Diagnostics.EventLog eventLog, int noOfThreads, int versionType, string localComputerIp, int noOfHeartBeatThreads, int heartBeatCallInterval, int pointAlarmCheckCallInterval, string SMSCOMPort, int SMSBaudRate, string isUSB)
        {
            this.portNum = portNum;
            this.certName = certName;
            this.sqlConnectString = sqlConnectString;
            this.eventLog = eventLog;
            // An empty certificate name turns SSL off; any other value turns it on and is passed
            // to every ClientHandler.
            if (certName == "")
                this.useSSL = false;
            else
                this.useSSL = true;
            this.noOfThreads = noOfThreads;
            this.versionType = versionType;
            this.localComputerIp = localComputerIp;

            this.noOfHeartBeatThreads = noOfHeartBeatThreads;
            this.heartBeatCallInterval = heartBeatCallInterval;

            this.pointAlarmCheckCallInterval = pointAlarmCheckCallInterval;

            this.SMSCOMPort = SMSCOMPort;
            this.SMSBaudRate = SMSBaudRate;

            this.isUSB = isUSB;


            try
            {
                // The chained assignments clamp both the field and the parameter, so the logged
                // interval is the clamped one. Example: 200 ms becomes 1000 ms for heartbeats,
                // while an alarm interval of 200 ms becomes 30000 ms.
                if (heartBeatCallInterval<1000)
                    this.heartBeatCallInterval = heartBeatCallInterval = 1000;

                if (pointAlarmCheckCallInterval < 1000)
                    this.pointAlarmCheckCallInterval = pointAlarmCheckCallInterval = 30000;
                // The listener thread is created before RunServer is set but started only
                // afterwards, so its loop sees true on the first test.
                thread = new Thread(this.StartListening);
                RunServer=true;

                bool bSqlUsed=true;
                if (sqlConnectString=="")
                    bSqlUsed=false;


                EvLog.Log("Port: " + portNum +", Cert: "+certName+", SSL: "+useSSL.ToString()+", DbUsed: "+bSqlUsed.ToString()+", Version: "+versionType+", HeartBeats: "+noOfHeartBeatThreads+" Interval: "+heartBeatCallInterval, EventLogEntryType.Information, this.eventLog);
                Console.WriteLine("Port: " + portNum +", Cert: "+certName+", SSL: "+useSSL.ToString()+", DbUsed: "+bSqlUsed.ToString()+", Version: "+versionType+", HeartBeats: "+noOfHeartBeatThreads+" Interval: "+heartBeatCallInterval);

                thread.Start();

                //launch heart beat process
                ContinueHeartBeatThreads=true;
                // Both flags are set before any database thread starts, so a second StartElbeRo
                // after StopElbeRo begins licensed with all loops enabled.
                LicensedOK=true;
                thread = new Thread(CheckLicenseProcess);
                thread.Start();

                thread = new Thread(PointAlarmProcess);
                thread.Start();

                thread = new Thread(EmailProcess);
                thread.Start();

                thread = new Thread(SMSProcess);
                thread.Start();



                // Each heartbeat thread is followed by a one-second pause, so their calls are
                // staggered; with 4 threads this method returns about 4 seconds after the other
                // threads were started.
                HeartBeatTasks = new Thread[noOfHeartBeatThreads];
                Console.WriteLine("No of heartbeat threads=" + noOfHeartBeatThreads);
                for (int ThreadCount = 0; ThreadCount < noOfHeartBeatThreads; ThreadCount++)
                {
                    HeartBeatTasks[ThreadCount] = new Thread(HeartBeatProcess);
                    HeartBeatTasks[ThreadCount].Start();

                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                // A failure here stops the remaining threads from being started but leaves the
                // running ones alone; it is logged with code 115.
                Console.WriteLine(e.Message);
                EvLog.Log("115:" + e.Message, System.Diagnostics.EventLogEntryType.Error, this.eventLog);
            }
        }

        public void StopElbeRo()
        {
            // Clearing the flags first lets every polling loop exit at its next test; a loop that
            // is sleeping finishes its sleep first.
            RunServer = false;
            ContinueHeartBeatThreads=false;
            try
            {
                Console.WriteLine(thread.ThreadState.ToString());
                // Stopping the listener makes the blocked AcceptTcpClient throw in StartListening,
                // whose loops then see RunServer false, exit and stop the client service.
                if (listener != null) // null when no listener could be made for LocalComputerIp
                    listener.Stop();
                Thread.Sleep(200);

                // thread holds the last thread started, the SMS thread, so this ends it even while
                // it is still retrying modem set-up, which does not test the stop flag.
                thread.Abort();
                Thread.Sleep(100);
                Console.WriteLine(thread.ThreadState.ToString());

                // Aborting ends heartbeat threads that could otherwise stay blocked in a call for
                // up to the 3600 s command timeout.
                for (int ThreadCount = 0; ThreadCount < noOfHeartBeatThreads; ThreadCount++)
                {
                    HeartBeatTasks[ThreadCount].Abort();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                EvLog.Log("105:" + e.Message, System.Diagnostics.EventLogEntryType.Error, this.eventLog);
            }
        }
		
		/// <summary>
		/// Runs on its own thread. It starts the client service on a shared pool, binds the
		/// listener, then accepts clients until RunServer is cleared, wrapping each in a
		/// ClientHandler and enqueuing it when Alive. The outer loop rebuilds the accept loop after
		/// any exception.
		/// </summary>
		private void StartListening()
		{
			bool bListnerStarted=false;

            ClientConnectionPool pool = new ClientConnectionPool();
            ClientService svc;
			svc = new ClientService(pool);
            svc.NoOfThreadsToStart = noOfThreads;
			svc.Start();

            // An empty address binds all local interfaces; otherwise IPAddress.TryParse must accept
            // the string, and for a string it cannot parse the error is logged, the client service
            // is stopped and no accept loop starts.
            if (localComputerIp == "")
            {
                // Assign local IP Address for server
                listener = new TcpListener(IPAddress.Any, portNum);
            }
            else
            {
                IPAddress ipAd;
                if (!IPAddress.TryParse(localComputerIp, out ipAd))
                {
                    Console.WriteLine("Listner can't start: no IP address " + localComputerIp);
                    EvLog.Log("Listner can't start: no IP address " + localComputerIp, System.Diagnostics.EventLogEntryType.Error, eventLog);
                    svc.Stop();
                    return;
                }
                listener = new TcpListener(ipAd, portNum);

            }

			while (RunServer)
			{
                try
				{    
					// The flag tells the catch whether Start itself failed; only that case waits
					// 10 seconds, so a busy port is retried every 10 s.
					bListnerStarted=false;
					listener.Start();
					bListnerStarted=true;
					// Counted per successful Start, so the numbering restarts from 1 after an
					// accept error.
					int connectionCount=0;

					Console.WriteLine("Waiting for a connection...");
					EvLog.Log("Waiting for a connection...", EventLogEntryType.Information, eventLog);

					while (RunServer)
					{
						TcpClient tc = listener.AcceptTcpClient();
                        if (tc != null)
						{

							connectionCount++;

							Console.WriteLine ( "Client#{0} connected!", connectionCount );
							// Limits event-log entries as the count grows: client 1, every 10th up
							// to 90, every 100th up to 900, then every 1000th; the count is also
							// used as the event id.
							if (connectionCount==1 || (connectionCount<100 && connectionCount%10==0) || (connectionCount<1000 && connectionCount%100==0) || (connectionCount%1000==0))
								EvLog.Log("Client#"+connectionCount+" connected! ", EventLogEntryType.Information, eventLog, connectionCount);

							// Each accepted socket gets its own handler built from the server's
							// settings, and whether it is usable is read from Alive.
							ClientHandler _ch = new ClientHandler(tc, this.certName, this.sqlConnectString, this.eventLog, this.useSSL, this.versionType);

							if (_ch.Alive == true)
							{

								///*************************************************************************///
								///                     Begin Enqueue           
								///*************************************************************************///


								pool.Enqueue(_ch);
								///*************************************************************************///
								///                     End Enqueue           
								///*************************************************************************///
							}
							else
							{
								// Handlers that are not Alive are closed here and never reach the
								// pool.
								_ch.Close();
								EvLog.Log("Client discarded", System.Diagnostics.EventLogEntryType.Warning, this.eventLog);
							}

						}
						else
						{
							EvLog.Log("Listner handle is null", System.Diagnostics.EventLogEntryType.Error, eventLog);
						}
					}					
				}
				catch(Exception e)
				{
					Console.WriteLine(e.Message);
					// Start failures wait 10 s. Errors after a successful Start, including the one
					// raised by listener.Stop, are logged with code 175, and the outer loop tries
					// Start again if RunServer is still set.
					if (!bListnerStarted)
                    {
                        EvLog.Log("Listner can't start: " + e.Message, System.Diagnostics.EventLogEntryType.Error, eventLog);
                        Thread.Sleep(10000);
                    }
					else
					{
						EvLog.Log("175: "+e.Message, System.Diagnostics.EventLogEntryType.Error, eventLog);
					}
				}
			}
            // Reached only after RunServer is cleared, so the client service lives as long as the
            // listener thread.
            svc.Stop();
		}

		/// <summary>
		/// Opens a fresh connection on each pass, runs EnviropointPointAlarmDetect_SP once, closes
		/// the connection in finally and sleeps pointAlarmCheckCallInterval. Errors go only to the
		/// console, and the next pass tries again.
		/// </summary>
		private void PointAlarmProcess()
		{
            

			while (ContinueHeartBeatThreads)
			{
				SqlConnection conn = null;

				try
				{
					Console.WriteLine("EnviropointPointAlarmDetect_SP called");


					// With no connection string the pass does nothing but still sleeps, so the
					// thread keeps testing the stop flag.
					if (this.sqlConnectString!=null && this.sqlConnectString!="")
					{
						conn = new SqlConnection(this.sqlConnectString);
						conn.Open();

						
						

						SqlCommand command;
						
						command = new SqlCommand("EnviropointPointAlarmDetect_SP",conn);
						command.CommandType=CommandType.StoredProcedure;
						command.ExecuteNonQuery();
						command.Dispose();


					}

				}
				catch(Exception e)
				{
					Console.WriteLine(e.Message);
				}
				finally
				{
                    if (conn != null)
						conn.Close();
				}

				Thread.Sleep(this.pointAlarmCheckCallInterval);
			}

            Console.WriteLine("EnviropointPointAlarmDetect_SP ended");
        }

        //This Proc is used to check Lic expiry and set the global flag LicensedOK
        private void CheckLicenseProcess()
        {
            Int64 ltime;
            Int64 lExpiry;
            // Starts above 5 so that the first pass reads the expiry. After a read it is reset to
            // 0 and incremented once per 10 s sleep, so the database is read on every sixth pass,
            // about once a minute; the passes in between reuse lExpiry.
            int iExpiryChecked = 6;

            // Stays 0 until a read succeeds.
            lExpiry = 0;

            while (ContinueHeartBeatThreads)
            {
                SqlConnection conn = null;

                try
                {
                    if ((sqlConnectString != null) && (sqlConnectString != ""))
                    {
                        if (iExpiryChecked > 5)
                        {

                            conn = new SqlConnection(this.sqlConnectString);
                            conn.Open();

                            SqlCommand command;
                            command = new SqlCommand("GetSystemTag_SP", conn);
                            command.CommandType = CommandType.StoredProcedure;
                            SqlDataReader dr = command.ExecuteReader();
                            dr.Read();
                            // With no row returned, dr[0] throws before the comparison, and the
                            // catch leaves LicensedOK as it was.
                            lExpiry = Convert.ToInt64(dr[0]);
                            dr.Close();

                            // Because only a successful read resets the counter, a failed read
                            // keeps it above 5 and the next pass retries the read after 10 s.
                            iExpiryChecked = 0; //Reset the check time if we get straight back into the calc loop.

                            System.Console.WriteLine("LICENSE: Executed GetSystemTag_SP OK  {0}", lExpiry);

                            command.Dispose();

                        }

                        // Ticks count 100-nanosecond units, so dividing by 10000000 gives whole
                        // seconds of local time; after the constant offset is subtracted, the
                        // result is compared with lExpiry. Example: a difference of 259200 prints
                        // 3 days.
                        ltime = ((System.DateTime.Now.Ticks / 10000000) - 63082278000);

                        if (lExpiry > ltime)
                        {
                            LicensedOK = true;

                            System.Console.WriteLine("LICENSE: Checked OK, {0} days ({1}s) until expiry", (lExpiry - ltime) / 86400, lExpiry - ltime);
                        }
                        else
                        {
                            // The warning is written only on the change from licensed to expired.
                            // Later expired passes only print to the console, and a renewal sets
                            // LicensedOK back to true without any event-log entry.
                            if (LicensedOK == true)
                            {
                                // Licence now expired but was OK on last event log so log event
                                EvLog.Log("EnviroPoint License Expired - Please contact GARLENO to relicense", System.Diagnostics.EventLogEntryType.Warning, this.eventLog);
                                LicensedOK = false;
                            }

                            System.Console.WriteLine("LICENSE: EXPIRED at {0} seconds", lExpiry);
                        }
                    }


                }
                catch (Exception e)
                {
                    Console.WriteLine("LICENSE: Error Contacting Database " + e.Message);
                    Console.WriteLine("LICENSE: Status unchaged {0}", LicensedOK);


                }
                finally
                {
                    if (conn != null)
                        conn.Close();
                }

                Thread.Sleep(10000);
                iExpiryChecked = iExpiryChecked + 1;
            }
            
            Console.WriteLine("LICENSE: Thread STOPPED");

        }

        /// <summary>
        /// Each heartbeat thread keeps one connection open and calls HeartBeat_SP on it every
        /// heartBeatCallInterval ms while LicensedOK is true. While unlicensed it keeps sleeping on
        /// the open connection without calling. If Open fails, the thread waits 5 s and starts over
        /// with a new connection.
        /// </summary>
        private void HeartBeatProcess()
        {
            Console.WriteLine("HEARTBEAT: " + Thread.CurrentThread.ManagedThreadId + " STARTED");
            while (ContinueHeartBeatThreads)
            {
                try
                {
                    if (this.sqlConnectString != null && this.sqlConnectString != "")
                    {
                        SqlConnection conn = new SqlConnection(this.sqlConnectString);
                        conn.Open();

                        // The inner loop ends when the connection is no longer Open or the stop
                        // flag is cleared, and the outer loop then opens a new connection.
                        while ((ContinueHeartBeatThreads) && (conn.State == ConnectionState.Open))
                        {
                            if (LicensedOK == true)
                            {
                                try
                                {
                                    SqlCommand command;
                                    command = new SqlCommand("HeartBeat_SP", conn);
                                    command.CommandType = CommandType.StoredProcedure;
                                    // 3600 s lets one call run up to an hour before the client
                                    // gives up, blocking this thread for that time.
                                    command.CommandTimeout = 3600;
                                    command.ExecuteNonQuery();
                                    command.Dispose();
                                    Console.WriteLine("HEARTBEAT: " + Thread.CurrentThread.ManagedThreadId);
                                }
                                catch (Exception e)
                                {
                                    // A failed call is logged, and the same connection is kept for
                                    // the next attempt.
                                    Console.WriteLine("HEARTBEAT: Error " + e.Message);
                                    EvLog.Log("HeartBeat Error:" + e.Message, System.Diagnostics.EventLogEntryType.Error, this.eventLog);
                                }
                            }
                            Thread.Sleep(this.heartBeatCallInterval);
                        }


                        if (conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
                catch
                {
                    Thread.Sleep(5000);
                }
            }

            Console.WriteLine("HEARTBEAT: Thread " + Thread.CurrentThread.ManagedThreadId + " STOPPED");
        }
        


		/// <summary>
		/// Polls GetPendingEmails_SP on one long-lived connection every
		/// pointAlarmCheckCallInterval/2 ms, which is 15 s with the 30000 default. It builds a
		/// message per row, sends it through SendEmail_SP and records it with FlagEmailLogAlarm_SP.
		/// A connection failure waits 50 s before a new connection is tried.
		/// </summary>
		private void EmailProcess()
		{
			while (ContinueHeartBeatThreads)
			{
				string emailAddress, body, subject;
				int entryID;
				bool bSentOK;


				try
				{

					if (this.sqlConnectString!=null && this.sqlConnectString!="")
					{
						SqlConnection conn = new SqlConnection(this.sqlConnectString);
						conn.Open();

						// The adapter and dataset are reused for every poll on this connection;
						// Clear before each Fill stops rows of the previous poll from being sent
						// again.
						SqlDataAdapter adapter = new SqlDataAdapter();
						DataSet dataset = new DataSet();

						while ((ContinueHeartBeatThreads) && (conn.State==ConnectionState.Open))
						{

                            
                            System.Console.WriteLine("EMAIL [{0}] Process Called", DateTime.Now.ToShortTimeString());
                            
                            try
							{


								SqlCommand command;
								command = new SqlCommand("GetPendingEmails_SP",conn);
								command.CommandType=CommandType.StoredProcedure;

								adapter.SelectCommand = command;
								dataset.Clear();
								adapter.Fill(dataset);
								command.Dispose();


								for (int i=0;i<dataset.Tables[0].Rows.Count;i++)
								{
									// Row columns are read by position: 0 is the entry id passed
									// back when flagging and 6 is the address. The bool in 7
									// selects the detailed body built from columns 4, 5, 8, 10 and
									// 9.
									entryID=(int)dataset.Tables[0].Rows[i].ItemArray[0];
									emailAddress =Convert.ToString(dataset.Tables[0].Rows[i].ItemArray[6]);

                                    body = "";
                                    subject = "EnviroPoint Alarm";
                                    // A failed cast in the detailed part, such as on a DBNull, is
                                    // swallowed: the body keeps the lines added before it, and the
                                    // subject stays the plain one. Example: a null in column 10
                                    // leaves only the Point, Alarm and Value lines.
                                    try
                                    {
                                        if ((bool)dataset.Tables[0].Rows[i].ItemArray[7])
                                        {

                                            body = body + "Point: " + (string)dataset.Tables[0].Rows[i].ItemArray[4] + "\r\n";
                                            body = body + "Alarm: " + (string)dataset.Tables[0].Rows[i].ItemArray[5] + "\r\n";
                                            body = body + "Value: " + (string)dataset.Tables[0].Rows[i].ItemArray[8] + "\r\n";
                                            body = body + "OnTime: " + (string)dataset.Tables[0].Rows[i].ItemArray[10] + "\r\n";
                                            body = body + "Point: " + (string)dataset.Tables[0].Rows[i].ItemArray[4] + "\r\n";
                                            body = body + "Description: " + (string)dataset.Tables[0].Rows[i].ItemArray[9] + "\r\n";
                                            body = body + "\r\n";

                                            subject = "EnviroPoint Alarm : " + (string)dataset.Tables[0].Rows[i].ItemArray[4] + "";
                                        }
                                        else
                                            subject = "EnviroPoint Alarm";


                                    }
                                    catch { }
                                    body = body + "This is an automated Email generated by the EnviroPoint system.\r\n";
                                    body = body + "Please do not respond to this Email. Contact your system administrator for further details.\r\n";
                                    body = body + "This Email has been logged to the EnviroPoint system log.\r\n";



									// If SendEmail_SP throws, the entry is flagged with bSentOK
									// false and the batch goes on with the next row.
									command = new SqlCommand("SendEmail_SP",conn);
									command.CommandType=CommandType.StoredProcedure;
                                    command.Parameters.Add(new SqlParameter("@To", emailAddress));
                                    command.Parameters.Add(new SqlParameter("@Subject", subject));
                                    command.Parameters.Add(new SqlParameter("@body1", body));
                                    try
                                    {
                                        command.ExecuteNonQuery();
                                        bSentOK=true;
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Console.WriteLine("EMAIL: Error with sending E-Mail"+ex.Message);
                                        bSentOK=false;
                                    }
									command.Dispose();

									command = new SqlCommand("FlagEmailLogAlarm_SP",conn);
									command.CommandType=CommandType.StoredProcedure;
									command.Parameters.Add(new SqlParameter ("@EntryID", entryID));
									command.Parameters.Add(new SqlParameter ("@EmailAddress", emailAddress));
									command.Parameters.Add(new SqlParameter ("@EmailBodyText", body));
									command.Parameters.Add(new SqlParameter ("@SentOK", bSentOK));
									command.ExecuteNonQuery();
									command.Dispose();
						
									Console.WriteLine("EMAIL: Send " + (bSentOK ? "OK" : "failed") + " - "+emailAddress + "\r\n");

								}


							}
							catch(Exception ex)
							{
                                System.Console.WriteLine("EMAIL: Error with sending E-Mail"+ex.Message);
							}

							// Half the alarm interval separates polls; the sleep also follows
							// errors, so a failing procedure is retried at the same rate.
							Thread.Sleep(this.pointAlarmCheckCallInterval/2);
						}

						if (conn != null)
							conn.Close();

                        adapter.Dispose();
                        dataset.Dispose();
					}
				}
				catch
				{


					// Reached when the connection cannot be created or opened; the 50 s wait
					// limits how often a new one is tried.
					Thread.Sleep(50000);
				}
			}

            Console.WriteLine("EMAIL: Thread STOPPED");

		}




        /// <summary>
        /// First configures the serial modem, retrying every 30 s until every command is answered.
        /// It then polls GetPendingSMS_SP with a new connection on each pass and builds a short
        /// text per row. Each text goes through Checkmodem and SendSMS on the same port, and
        /// FlagSMSLogAlarm_SP records the outcome.
        /// </summary>
        private void SMSProcess()
        {
            int entryID;
            string number, messageText;
            bool bSentOK;

            SerialPort _serialPort = new SerialPort();
            bool bstart = true;

            string rx = "";
            // cr is built from its code and ends each modem command in this method.
            string cr = new string((char)13, 1);

            string COMPort;

            // This loop tests only bstart, not the stop flag, so while the modem keeps failing the
            // thread never reaches the send loop and only Abort ends it.
            while (bstart)
            {
                try
                { 
                // Only the exact string "False" selects the serial set-up. Any other value,
                // including "false", skips it and leaves the port closed until Checkmodem opens
                // it.
                if (this.isUSB == "False")
                {
                    COMPort = this.SMSCOMPort;

                    _serialPort.DataBits = 8;
                    _serialPort.StopBits = StopBits.One;
                    _serialPort.BaudRate = this.SMSBaudRate;
                    _serialPort.Handshake = Handshake.None;
                    _serialPort.Parity = Parity.None;
                    _serialPort.DtrEnable = false;
                    _serialPort.RtsEnable = true;
                    _serialPort.ReadTimeout = 1000;
                    _serialPort.WriteTimeout = 1000;
                    // Closing first lets a retry after an error reopen the port with these
                    // settings.
                    if (_serialPort.IsOpen) _serialPort.Close();
                    _serialPort.PortName = COMPort;
                    _serialPort.Open();

                    rx = "";
                    // WriteLine adds the port's NewLine after cr, and ReadLine stops at NewLine,
                    // so a reply ending in cr plus NewLine reads as OK followed by cr, which each
                    // wait loop compares against. A missing reply times out after 1 s and restarts
                    // the whole set-up.
                    _serialPort.WriteLine("AT" + cr);

                    Console.WriteLine("RS-232 Modem Initialisation Commenced");

                    while (rx != ("OK" + cr))
                    {
                        rx = _serialPort.ReadLine();
                        Console.WriteLine("SMS MODEM: " + rx);
                    }

                    rx = "";
                    _serialPort.WriteLine("AT+CIMI" + cr);

                    while (rx != ("OK" + cr))
                    {
                        rx = _serialPort.ReadLine();
                        Console.WriteLine("SMS MODEM: " + rx);
                    }

                    rx = "";
                    // Text mode is selected here and again in SendSMS before every message.
                    _serialPort.WriteLine("AT+CMGF=1" + cr);

                    while (rx != ("OK" + cr))
                    {
                        rx = _serialPort.ReadLine();
                        Console.WriteLine("SMS MODEM: " + rx);
                    }

                    rx = "";
                    _serialPort.WriteLine("AT+CSMP=17,167,0,0" + cr);
                    while (rx != ("OK" + cr))
                    {
                        rx = _serialPort.ReadLine();
                        Console.WriteLine("SMS MODEM: " + rx);
                    }


                    rx = "";
                    _serialPort.WriteLine("AT+CSCA?" + cr);
                    while (rx != ("OK" + cr))
                    {

                        rx = _serialPort.ReadLine();
                        Console.WriteLine("SMS MODEM: " + rx);
                    }

                    rx = "";
                    _serialPort.WriteLine("AT+CSAS" + cr);

                    while (rx != ("OK" + cr))
                    {
                        rx = _serialPort.ReadLine();
                        Console.WriteLine("SMS MODEM: " + rx);
                    }
                    // Set only after the last command is answered, so a failure at any step
                    // repeats all of them.
                    bstart = false;
                }
                else
                {
                    //USB version
                    bstart = false;
                }
                }
                catch (Exception e)
                {
                    Console.WriteLine("SMS MODEM: RS-232 Modem Initialisation Error!");
                    Console.WriteLine(e.Message);
                    bstart = true;
                    Thread.Sleep(30000);
                }
            }

            while (ContinueHeartBeatThreads)
            {
                SqlConnection conn = null;
                // Read on every pass so that Checkmodem opens the port under the configured name.
                COMPort = this.SMSCOMPort;
                try
                {
                    if (this.sqlConnectString != null && this.sqlConnectString != "")
                    {
                        conn = new SqlConnection(this.sqlConnectString);
                        conn.Open();

                          SqlCommand command;
                            SqlDataAdapter adapter;
                            DataSet dataset;
                            command = new SqlCommand("GetPendingSMS_SP", conn);
                            command.CommandType = CommandType.StoredProcedure;
                                
                            adapter = new SqlDataAdapter();
                            adapter.SelectCommand = command;
                            dataset = new DataSet();
                            adapter.Fill(dataset);
                            command.Dispose();



                        // Each row is sent and then flagged before the next row is read; an
                        // exception on any row skips the remaining rows until the next pass.
                        for (int i = 0; i < dataset.Tables[0].Rows.Count; i++)
                        {
                            entryID = (int)dataset.Tables[0].Rows[i].ItemArray[0];
                            number = Convert.ToString(dataset.Tables[0].Rows[i].ItemArray[6]);
                            Console.WriteLine("SMS [{0}] Sending: {1}", DateTime.Now.ToShortTimeString(), entryID);

                            // Column 7 chooses the detailed text, and column 2 adds the alarm-off
                            // marker. Example: both true with point P1 and alarm High give
                            // "EnviroPoint Alarm - ALARM OFF  - Point: P1 Alarm: High".
                            messageText = "EnviroPoint Alarm";
                            if ((bool)dataset.Tables[0].Rows[i].ItemArray[7])
                            {
                                if ((bool)dataset.Tables[0].Rows[i].ItemArray[2])
                                    messageText = messageText + " - ALARM OFF ";
                                messageText = messageText + " - Point: " + (string)dataset.Tables[0].Rows[i].ItemArray[4];
                                messageText = messageText + " Alarm: " + (string)dataset.Tables[0].Rows[i].ItemArray[5];

                            }
                            else
                            {
                                if ((bool)dataset.Tables[0].Rows[i].ItemArray[2])
                                    messageText = messageText + " - ALARM OFF";
                                else
                                    messageText = messageText + " - Please contact your system administrator for details";

                            }


                            // Checkmodem returns true either when the modem answers or when it had
                            // to open the port. SendSMS returns false on success, hence the
                            // negation.
                            if (Checkmodem(COMPort, _serialPort))
                            {
                                if (!SendSMS(number, messageText, _serialPort))
                                {
                                    Console.WriteLine("SMS [{0}] Sent OK: {1}", DateTime.Now.ToShortTimeString(), entryID);
                                    bSentOK = true;
                                }
                                else
                                {
                                    Console.WriteLine("SMS [{0}] Message Send Failure", DateTime.Now.ToShortTimeString());
                                    bSentOK = false;
                                }
                            }
                            else
                            {
                                Console.WriteLine("SMS [{0}] Modem Not Responding, SMS send failed", DateTime.Now.ToShortTimeString());
                                bSentOK = false;
                            }



                            // The flag call runs whether or not the send worked, with SentOK
                            // carrying the outcome.
                            command = new SqlCommand("FlagSMSLogAlarm_SP", conn);
                            command.CommandType = CommandType.StoredProcedure;
                            command.Parameters.Add(new SqlParameter("@EntryID", entryID));
                            command.Parameters.Add(new SqlParameter("@Number", number));
                            command.Parameters.Add(new SqlParameter("@Text", messageText));
                            command.Parameters.Add(new SqlParameter("@SentOK", bSentOK));
                            command.ExecuteNonQuery();
                            command.Dispose();



                        }

                        if (dataset.Tables[0].Rows.Count == 0)
                        {
                            Console.WriteLine("SMS [{0}] No Messages To Send", DateTime.Now.ToShortTimeString());
                        }



                        adapter.Dispose();
                        dataset.Dispose();
                    }


                }
                catch (Exception ex)
                {
                    Console.WriteLine("SMS [{0}] Error Accessing Database", DateTime.Now.ToShortTimeString());
                    Console.WriteLine(ex.Message); 
                }
                finally
                {
                    if (conn != null)
                        conn.Close();
         
                }
            // Half the alarm interval separates passes, whether or not the pass failed.
            Thread.Sleep(this.pointAlarmCheckCallInterval/2);
            }

            Console.WriteLine("SMS [{0}] Thread STOPPED", DateTime.Now.ToShortTimeString());
        }


        /// <summary>
        /// Probes the modem with ATI and a 500 ms read timeout, reading until a line equal to OK
        /// plus cr arrives. Any failure, including a closed port, falls back to setting the port
        /// name and opening the port. A successful open counts as success without a second probe,
        /// and the 500 ms timeout stays set on the port.
        /// </summary>
        public bool Checkmodem(string str_COMport, SerialPort _serialPort)
        {
            string rx = "";
            string cr = new string((char)13, 1);
            bool bcommsuccess;

            try
            {
                _serialPort.ReadTimeout = 500;
                _serialPort.WriteLine("ATI" + cr);
                while (rx != ("OK" + cr))
                {
                    rx = _serialPort.ReadLine();
                    Console.WriteLine("SMS MODEM: " + rx);
                }
                bcommsuccess = true;


            }
            catch
            {
                try
                {
                    Console.WriteLine("SMS MODEM: ATI failed, opening" + str_COMport);
                    // Setting PortName on a port that is already open throws, so when ATI fails on
                    // an open port the method returns false.
                    _serialPort.PortName = str_COMport;
                    _serialPort.WriteTimeout = 1000;
                    _serialPort.Open();
                    Console.WriteLine("SMS MODEM: COM port open OK");
                    bcommsuccess = true;
                }
                catch
                {
                    Console.WriteLine("SMS MODEM: COM port FAILED to open");
                    bcommsuccess = false;
                }
            }
            return bcommsuccess;
        }




        /// <summary>
        /// Sends one text-mode message through AT+CMGS. It returns false when the exchange
        /// completes and true when any step throws. Timeouts are set per step: 500 ms for the mode
        /// reply, 5 s per character while waiting for the prompt, and 2 s per line for the final
        /// reply.
        /// </summary>
        public bool SendSMS(string str_smsnumber, string str_text, SerialPort _serialPort)
        {
            int smstatus = 0;

            string rx = "";
            string ctrlz = new string((char)26, 1);
            string quote = new string((char)34, 1);
            string cr = new string((char)13, 1);


            bool bcomfailed;

            try
            {
                _serialPort.WriteLine("AT+CMGF=1" + cr);
                _serialPort.ReadTimeout = 500;
                rx = "";
                while (rx != ("OK" + cr))
                {
                    rx = _serialPort.ReadLine();
                }
                // Leftover input is dropped so that the character search below cannot match
                // characters from earlier replies.
                _serialPort.DiscardInBuffer();
                _serialPort.WriteLine("AT+CMGS=" + quote + str_smsnumber + quote + cr);
                _serialPort.ReadTimeout = 5000;
                // Characters are read one by one until code 62 arrives; a 5 s gap throws, and the
                // message counts as failed.
                while (smstatus != 62)
                {
                    smstatus=_serialPort.ReadChar();
                }
                // ctrlz ends the message body.
                _serialPort.WriteLine(str_text + ctrlz);

                _serialPort.ReadTimeout = 2000;
                rx = "";

                // A missing final OK, such as an error reply, reports the send as failed.
                try
                {
                    while (rx != ("OK" + cr))
                    {
                        rx = _serialPort.ReadLine();
                        Console.WriteLine("SMS MODEM: " + rx);
                    }
                }
                catch
                {
                    return true;
                }

                bcomfailed = false;


            }
            catch
            {

                bcomfailed = true;

            }
            return bcomfailed;
        }

	}
}
