/*
 * Serves one gateway connection. The constructor wraps the accepted socket in a plain or TLS
 * stream and, for TLS, runs the server handshake; the result sets the Alive flag. Each Process
 * call does one read of up to the receive buffer size, waiting at most 500 ms, appends the ASCII
 * text to a buffer and hands it to ProcessDataReceived. That method picks fields out of the
 * request by fixed offsets, stores them through stored procedures when a connection string is set,
 * and writes back a measurement period, the current time and any pending gateway command.
 * Failures, invalid requests or a closed peer clear Alive, and Close releases the stream and the
 * socket.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace ElbeRo
{
   class ClientHandler
   {
      private TcpClient ClientSocket;
      private SslStream sslStream;
      private NetworkStream networkStream;
      /// <summary>
      /// Read by Alive. It is set in the constructor and cleared by every path that closes or gives
      /// up on the connection.
      /// </summary>
      private bool ContinueProcess;
      /// <summary>
      /// Receive buffer, sized once to the socket's ReceiveBufferSize, so one Process call reads at
      /// most this much.
      /// </summary>
      private byte[] bytes;
      private String data;
      /// <summary>
      /// Collects decoded text until ProcessDataReceived takes and empties it.
      /// </summary>
      private StringBuilder sb = new StringBuilder();
      /// <summary>
      /// A null or empty value means no database work at all: nothing is stored and the reply uses
      /// fixed defaults.
      /// </summary>
      private String sqlConnectString;
      private int valueCounter;
      private EventLog eventLog;
      /// <summary>
      /// Chooses between sslStream and networkStream. Only the chosen stream is created, so every
      /// stream access branches on this flag.
      /// </summary>
      private bool useSSL;
      private int versionType;

      public ClientHandler(TcpClient ClientSocket, string certName, string sqlConnectString, EventLog _eventLog, bool useSSL, int versionType)
      {
         // Each blocking read gives up after 500 ms, and Process treats that as no more data for
         // now rather than as a broken link.
         ClientSocket.ReceiveTimeout = 500;
         this.ClientSocket = ClientSocket;
         this.sqlConnectString = sqlConnectString;
         this.eventLog = _eventLog;
         this.versionType = versionType;
         this.useSSL = useSSL;
         if (useSSL)
         {
            sslStream = new System.Net.Security.SslStream(ClientSocket.GetStream());
         }
         else
         {
            networkStream = ClientSocket.GetStream();
         }
         // The buffer is sized before the handshake, so it exists even when the constructor ends
         // with Alive false.
         bytes = new byte[ClientSocket.ReceiveBufferSize];
         valueCounter = 0;

         try
         {
            if (useSSL)
            {
               // A missing certificate skips the handshake, so IsAuthenticated stays false below
               // and the connection is marked as not alive.
               X509Certificate ServerCertificate = GetCertificate(certName);
               if (ServerCertificate == null)
               {
                  EvLog.Log("No certificate found: " + certName, EventLogEntryType.Error, eventLog);
                  Console.WriteLine("No certificate found: " + certName);
               }
               else
               {
                  // Runs the TLS handshake synchronously inside the constructor; a failure throws
                  // and is handled by the catch below.
                  sslStream.AuthenticateAsServer(ServerCertificate);
               }
               if (sslStream.IsAuthenticated)
               {
                  ContinueProcess = true;
                  Console.WriteLine(" Authenticated");
               }
               else
               {
                  ContinueProcess = false;
                  Console.WriteLine(" Not SSL");
               }
            }
            else
            {
               ContinueProcess = true;
               Console.WriteLine(" No SSL used");
            }
         }
         catch (Exception e)
         {
            Console.WriteLine(e.Message);
            EvLog.Log("351: " + e.Message, EventLogEntryType.Error, eventLog);
            EvLog.Log("Try to remove and reinstall the certificate", EventLogEntryType.Warning, eventLog);
            // Any failure during setup, including a handshake error, leaves Alive false.
            ContinueProcess = false;
         }
      }

      /// <summary>
      /// Performs one read and then processes whatever is buffered, even when nothing new arrived,
      /// so data, peer close and timeout all give buffered text a chance to be handled before the
      /// flag changes.
      /// </summary>
      public void Process()
      {
         try
         {
            int readBytesCount;
            if (useSSL)
            {
               readBytesCount = sslStream.Read(bytes, 0, bytes.Length);
            }
            else
            {
               readBytesCount = networkStream.Read(bytes, 0, bytes.Length);
            }
            if (readBytesCount > 0) //data has been read
            {
               // Bytes are decoded as ASCII, so the request is handled as plain text fields.
               sb.Append(Encoding.ASCII.GetString(bytes, 0, readBytesCount));
               ProcessDataReceived();
            }
            else //no data read, process anyway
            {
               ProcessDataReceived();
               ContinueProcess = false; // a read of 0 bytes means the client has closed the connection
            }
         }
         catch (System.IO.IOException e)
         {
            // Text gathered before the timeout or error is still processed before deciding whether
            // to keep the connection.
            ProcessDataReceived();
            // Only the read timeout (TimedOut, or WouldBlock under Mono) keeps the connection; a reset ends it
            SocketException se = e.InnerException as SocketException;
            if (se == null || (se.SocketErrorCode != SocketError.TimedOut && se.SocketErrorCode != SocketError.WouldBlock))
               ContinueProcess = false;
         }
         catch (System.AggregateException) // Mono's SslStream wraps the read timeout, and can't be read after it
         {
            ProcessDataReceived();
            ContinueProcess = false;
         }
         catch (System.Net.Sockets.SocketException e)
         {
            // A socket error tears the connection down here directly, unlike the IOException path,
            // which only clears the flag.
            if (useSSL)
            {
               sslStream.Close();
            }
            else
            {
               networkStream.Close();
            }
            ClientSocket.Close();
            ContinueProcess = false;
            Console.WriteLine("Connection is broken! " + e.Message);
            EvLog.Log("389:" + e.Message, EventLogEntryType.Error, eventLog);
         }
      }

      /// <summary>
      /// Does nothing while the buffer is empty. Otherwise the whole buffer is treated as one
      /// request. A request containing GWMAC= is parsed by opcode, stored and answered. In plain
      /// mode, a request containing INIT gets a fixed answer. Anything else closes the connection.
      /// </summary>
      private void ProcessDataReceived()
      {
         if (sb.Length > 0)
         {
            bool CloseConnection = false;
            int MeasPeriod = 60000;
            int c, x;
            int CommandID = 0;
            string GwCmd = "";
            int opcode;
            String MacAddress = "";
            String UnitId = "";
            String RawData = "";
            String OpCodeStr = "";
            String Message = "";
            String GwError = "";
            String AbsentString = "";
            Double Seconds;
            String sqlTime = "";
            SqlConnection sqlCon;
            SqlDataReader sqlReader;
            if (sqlConnectString == null || sqlConnectString == "")
            {
               //do not access SQL
               sqlCon = null;
            }
            else
            {
               // A new connection object is made for each batch; it is opened only for GWMAC
               // requests and closed in the finally block.
               sqlCon = new SqlConnection(sqlConnectString);
            }
            valueCounter++;

            data = sb.ToString();
            // Clearing the buffer here means each batch is parsed once, and later reads start a
            // new request.
            sb.Length = 0;


            c = data.IndexOf("GWMAC=", 0);
            // Index 0 is not accepted, so the marker must follow some other text.
            if (c > 0)
            {
               try
               {
                  // The MAC is the next 12 characters after the 6-character marker.
                  MacAddress = data.Substring(c + 6, 12);

                  if (sqlCon != null)
                     sqlCon.Open();

                  c = data.IndexOf("OP=", 0);
                  // The opcode is exactly two decimal digits after OP=. A non-numeric value throws
                  // and ends in the catch that closes the connection.
                  opcode = int.Parse(data.Substring(c + 3, 2));
                  OpCodeStr = data.Substring(c + 3, 2);
                  Console.Write(opcode.ToString() + ":");
                  if (opcode == 10) //Unit Measurement transfer
                  {
                     c = data.IndexOf("PODEUI=", 0);
                     UnitId = data.Substring(c + 7, 16);
                     // x keeps the position of DATATS=, which also marks where the PODDATA field
                     // ends.
                     x = c = data.IndexOf("DATATS=", 0);
                     // Ten digits of Unix seconds are added to the epoch and formatted as
                     // yyyy-MM-dd HH:mm:ss for SQL.
                     Seconds = Double.Parse(data.Substring(c + 7, 10));
                     DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                     epoch = epoch.AddSeconds(Seconds);

                     sqlTime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", epoch);

                     c = data.IndexOf("PODDATA=", 0);
                     // Takes everything from after PODDATA= up to the character just before
                     // DATATS=. The length x-c-9 drops the 8-character marker and one separator.
                     RawData = data.Substring(c + 8, x - c - 9);

                     c = data.IndexOf("PODLQI=", 0);
                     // Appends the 4-character link quality value as another comma-separated
                     // field.
                     RawData = RawData + "," + data.Substring(c + 7, 4);

                     c = data.IndexOf("PODBATT=", 0);
                     // The battery field is a single character padded with three zeros, so 7
                     // becomes 0007.
                     RawData = RawData + ",000" + data.Substring(c + 8, 1);

                     // Convert values from hex to decimal
                     String[] rawParts = RawData.Split(',');

                     RawData = "";
                     
                     // Each comma-separated part is parsed as hex and written back in decimal, so
                     // 00FF,001A becomes 255,26. An empty or non-hex part throws and closes the
                     // connection.
                     foreach (String part in rawParts)
                     {
                        if (RawData.Length > 0)
                        {
                           RawData = RawData + ",";
                        }

                        RawData = RawData + int.Parse(part, System.Globalization.NumberStyles.HexNumber).ToString();
                     }
                     Console.WriteLine("{0};{1};{2}", UnitId, sqlTime, RawData);

                     if (sqlCon != null)
                     {
                        //Store the unit values in database
                        SqlCommand sqlCmd = new SqlCommand("SaveRawUnitValues", sqlCon);
                        sqlCmd.CommandType = CommandType.StoredProcedure;

                        sqlCmd.Parameters.Add(new SqlParameter("@UnitID", UnitId));
                        sqlCmd.Parameters.Add(new SqlParameter("@Time", sqlTime));
                        sqlCmd.Parameters.Add(new SqlParameter("@RawData", RawData));
                        sqlCmd.Parameters.Add(new SqlParameter("@ValueCount", valueCounter));
                        String UnitInformation = "GWMac=" + MacAddress;
                        sqlCmd.Parameters.Add(new SqlParameter("@UnitInformation", UnitInformation));
                        sqlCmd.Parameters.Add(new SqlParameter("@VersionType", versionType));

                        sqlCmd.ExecuteNonQuery();
                        sqlCmd.Dispose();
                     }
                  }
                  else if (opcode == 20) //Unit intro
                  {
                     c = data.IndexOf("PODEUI=", 0);
                     UnitId = data.Substring(c + 7, 16);
                     x = data.IndexOf(" HTTP", 0);
                     // The message runs from the PODEUI= marker up to the space before HTTP, so
                     // the stored text keeps the field names.
                     Message = data.Substring(c, x - c);
                     if (sqlCon != null)
                     {
                        //Store the unit values in database
                        SqlCommand sqlCmd = new SqlCommand("RecordGWEvent_SP ", sqlCon);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        sqlCmd.Parameters.Add(new SqlParameter("@GWMac", MacAddress));
                        sqlCmd.Parameters.Add(new SqlParameter("@OPCode", OpCodeStr));
                        sqlCmd.Parameters.Add(new SqlParameter("@MessageText", Message));
                        sqlCmd.ExecuteNonQuery();
                        sqlCmd.Dispose();
                     }
                     Console.WriteLine("Pod Introduced: {0}", UnitId);
                  }
                  else if (opcode == 40) //Gateway intro
                  {
                     c = data.IndexOf("GWHW=", 0);
                     x = data.IndexOf(" HTTP", 0);
                     // As for the unit intro, the stored text runs from the GWHW= marker up to the
                     // space before HTTP.
                     Message = data.Substring(c, x - c);
                     c = data.IndexOf("GWRESET=", 0);
                     // The two-character reset code is only printed, not stored.
                     string reason = data.Substring(c + 8, 2);
                     if (sqlCon != null)
                     {
                        //Store the unit values in database
                        SqlCommand sqlCmd = new SqlCommand("RecordGWEvent_SP ", sqlCon);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        sqlCmd.Parameters.Add(new SqlParameter("@GWMac", MacAddress));
                        sqlCmd.Parameters.Add(new SqlParameter("@OPCode", OpCodeStr));
                        sqlCmd.Parameters.Add(new SqlParameter("@MessageText", Message));
                        sqlCmd.ExecuteNonQuery();
                        sqlCmd.Dispose();
                     }
                     Console.WriteLine("Reset Code: {0}", reason);
                  }
                  else if (opcode == 50) //Gateway error
                  {
                     c = data.IndexOf("GWERRSTR=", 0);
                     x = data.IndexOf(" HTTP", 0);
                     GwError = data.Substring(c + 9, x - c - 9);
                     // Only %20 escapes are decoded; other percent sequences stay as sent.
                     GwError = GwError.Replace("%20", " ");
                     if (sqlCon != null)
                     {
                        //Store the gateway error in database
                        SqlCommand sqlCmd = new SqlCommand("AddGatewayErrorMessage_SP", sqlCon);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        sqlCmd.Parameters.Add(new SqlParameter("@GWMac", MacAddress));
                        sqlCmd.Parameters.Add(new SqlParameter("@Error", GwError));
                        sqlCmd.ExecuteNonQuery();
                        sqlCmd.Dispose();
                     }
                     Console.WriteLine("ERROR {0}", GwError);
                  }
                  else if (opcode == 30) //Gateway status
                  {
                     Console.WriteLine("GWMAC: " + MacAddress);
                     c = data.IndexOf("PODABSENTLIST=", 0);
                     AbsentString = "";
                     // The absent list is optional and, when present, runs up to the next space.
                     // Without it an empty text is recorded, which still logs that the gateway was
                     // in touch.
                     if (c > 0)
                     {
                        c = c + 14;
                        x = data.IndexOf(" ", c);
                        AbsentString = data.Substring(c, x - c);
                        Console.WriteLine("-{0}-", AbsentString);
                     }
                     if (sqlCon != null)
                     {
                        //Record that the gateway has been in touch
                        SqlCommand sqlCmd = new SqlCommand("RecordGWEvent_SP ", sqlCon);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        sqlCmd.Parameters.Add(new SqlParameter("@GWMac", MacAddress));
                        sqlCmd.Parameters.Add(new SqlParameter("@OPCode", OpCodeStr));
                        sqlCmd.Parameters.Add(new SqlParameter("@MessageText", AbsentString));
                        sqlCmd.ExecuteNonQuery();
                        sqlCmd.Dispose();
                     }
                  }
                  else
                  {
                     // Unknown opcodes are only echoed, and the gateway still gets the normal
                     // reply below.
                     Console.WriteLine(data);
                  }

                  //depending on the unit-type, return the Unit period and possibly the check-time
                  //The default return values for measurement period and GW command if the database connection cannot be used.

                  if (sqlCon != null)
                  {
                     // Asks the database for this gateway's measurement period, pending command
                     // text and command id. The columns of the first row are read by position, so
                     // the procedure's column order and types must match these casts.
                     SqlCommand sqlCmd = new SqlCommand("GetIxtenoGateWayResponse_SP", sqlCon);
                     sqlCmd.CommandType = CommandType.StoredProcedure;
                     sqlCmd.Parameters.Add(new SqlParameter("@GateWayMacAddress", MacAddress));
                     sqlCmd.Parameters.Add(new SqlParameter("@VersionType", versionType));

                     sqlReader = sqlCmd.ExecuteReader();
                     sqlReader.Read();
                     CommandID = 5000;
                     MeasPeriod = (int)sqlReader[0];
                     GwCmd = (string)sqlReader[1];
                     CommandID = (int)sqlReader[2];
                     sqlReader.Close();
                     sqlCmd.Dispose();
                  }
                  else
                  {
                     MeasPeriod = 30000; // Don't have valid database connection, so return defaut value, 30 s
                  }

                  if (useSSL)
                  {
                     // TLS clients get an HTTP response with an XML body built by
                     // GenerateResponse.
                     data = GenerateResponse(data, MeasPeriod, GwCmd);
                  }
                  else
                  {
                     TimeSpan tse = (System.DateTime.UtcNow - new DateTime(1970, 1, 1));
                     GwCmd = GwCmd == "" ? "" : ("\n" + GwCmd);
                     // Plain clients get newline-separated key=value lines ending in a NUL. A
                     // period of 30000 and no command gives MEASUREMENT_PERIOD_MS=30000, a
                     // newline, then TIME= and the Unix seconds; a command adds one more line.
                     data = "MEASUREMENT_PERIOD_MS=" + MeasPeriod + "\nTIME=" + ((int)tse.TotalSeconds) + GwCmd + '\0';
                  }
                  byte[] msg = System.Text.Encoding.ASCII.GetBytes(data);
                  if (useSSL)
                  {
                     sslStream.Write(msg, 0, msg.Length);
                  }
                  else
                  {
                     networkStream.Write(msg, 0, msg.Length);
                  }
                  // The command is marked as sent only after the write has returned, using the id
                  // read earlier. With no command, nothing is recorded.
                  if (sqlCon != null && GwCmd != "")
                  {
                     //Send reply to get an acknowledge from the gateway.
                     SqlCommand sqlCmd;
                     sqlCmd = new SqlCommand("IxtenoGateWayCommandSent_SP", sqlCon);
                     sqlCmd.CommandType = CommandType.StoredProcedure;
                     sqlCmd.Parameters.Add(new SqlParameter("@CommandId", CommandID));
                     sqlCmd.ExecuteNonQuery();
                     sqlCmd.Dispose();
                  }
               }
               catch (Exception e)
               {
                  // Any parse, SQL or write failure closes the stream and the socket and clears
                  // Alive.
                  Console.WriteLine(e.Message);
                  EvLog.Log("521: " + e.Message, EventLogEntryType.Error, eventLog);
                  if (useSSL)
                  {
                     sslStream.Close();
                  }
                  else
                  {
                     networkStream.Close();
                  }
                  ClientSocket.Close();
                  ContinueProcess = false;
                  Console.WriteLine("Connection closed due to SQL problems.");
               }
               finally
               {
                  // Runs on the failure path too, so the per-batch SQL connection is closed either
                  // way.
                  if (sqlCon != null)
                     sqlCon.Close();
               }
            } //if valid request from Briraren gateway
            else
            {
               c = data.IndexOf("INIT", 0);
               // The INIT request is answered only without TLS, with a fixed 30 s period and the
               // current Unix time, and without touching the database.
               if (!useSSL && c > 0)
               {
                  Console.WriteLine(data);
                  TimeSpan tse = (System.DateTime.UtcNow - new DateTime(1970, 1, 1));
                  string response = "MEASUREMENT_PERIOD_MS=30000\nTIME=" + ((int)tse.TotalSeconds) + '\0';
                  byte[] msg = System.Text.Encoding.ASCII.GetBytes(response);
                  networkStream.Write(msg, 0, msg.Length);
               }
               else //invalid request
               {
                  CloseConnection = true;
               }
            }

            // Set only by the invalid-request branch; the failure path above has already closed
            // everything itself.
            if (CloseConnection) //if invalid request
            {
               if (useSSL)
               {
                  sslStream.Close();
               }
               else
               {
                  networkStream.Close();
               }
               ClientSocket.Close();
               ContinueProcess = false;
               Console.WriteLine("Connection closed");
            } //invalid request
         }
      }

      /// <summary>
      /// Closes whichever stream was created and then the socket. It does not change Alive.
      /// </summary>
      public void Close()
      {
         if (useSSL)
         {
            sslStream.Close();
         }
         else
         {
            networkStream.Close();
         }
         ClientSocket.Close();
      }

      public bool Alive
      {
         get
         {
            return ContinueProcess;
         }
      }

      /// <summary>
      /// Searches the local machine's personal store by subject name and returns a certificate only
      /// when exactly one matches. None or several give null, which makes the constructor skip the
      /// handshake.
      /// </summary>
      private static X509Certificate GetCertificate(string CertName)
      {
         // Open the store.
         X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
         store.Open(OpenFlags.ReadOnly);


         // Put the collection in findResult.
         X509CertificateCollection findResult =
             store.Certificates.Find(
             X509FindType.FindBySubjectName, CertName, false);

         if (findResult.Count == 1)
         {
            return findResult[0];
         }
         return null;
      }

      /// <summary>
      /// Builds an HTTP 200 response whose body is a small XML document with the gateway MAC, the
      /// current UTC time, the measurement period and any command line.
      /// </summary>
      private static string GenerateResponse(string data, int MeasPeriod, string GwCmd)
      {
         //Handle request from the Briraren's gateway
         string reply = "";
         string HTTPHeader = "";
         string Command = "";
         string MacAddress = "";
         if (MeasPeriod == 0)
         {
            // A period of 0 from the database becomes 40000 ms here.
            MeasPeriod = 40000;
         }

         if (GwCmd != "")
         {
            Command = GwCmd + "\n";
         }


         try
         {
            int c = data.IndexOf("GWMAC=", 0);
            c = c + 6;
            MacAddress = data.Substring(c, 12);

            DateTime timeNow = DateTime.UtcNow;
            string AmPm = "PM";
            if (timeNow.Hour < 12) { AmPm = "AM"; }
            // hh is the 12-hour clock, so the AM/PM suffix, taken from the 24-hour Hour, tells the
            // half of the day. The result looks like MM/dd/yy hh:mm:ss PM.
            string time = timeNow.ToString("MM") + '/' + timeNow.ToString("dd") +
                          '/' + timeNow.ToString("yy hh:mm:ss");
            reply =
            "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" +
            "<hostrsp>\n" +
            "<GW_MAC>" + MacAddress + "</GW_MAC>\n" +
            "<TIME>" + time + " " + AmPm + "</TIME>\n" +
            "<MEASUREMENT_PERIOD_MS> " + MeasPeriod + " </MEASUREMENT_PERIOD_MS>\n" +
            Command +
            "</hostrsp>\n" +
            "\r\n\r\n";

            // Content-Length counts the reply's characters, including its trailing blank lines;
            // because the text is sent as ASCII, that equals the bytes written.
            HTTPHeader =
            "HTTP/1.1 200 OK\r\n" +
            "Date: " + DateTime.UtcNow.ToString("r") + "\r\n" +
            "Server: GARLENO.net/1.0.0 (Win32) PHP/0.0.0\r\n" +
            "X-Powered-By: PHP/0.0.0\r\n" +
            "Content-Length: " + reply.Length + "\r\n" +
            "Content-Type: text/html\r\n\r\n";
         }
         catch (Exception e)
         {
            Console.WriteLine(e.Message);
         }
         // If the MAC can't be cut out, both parts stay empty and an empty string is returned, so
         // nothing is sent.
         return HTTPHeader + reply;
      }
   }
}
