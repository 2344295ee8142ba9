/*
 * Lets machines on a LAN find one another and serves remote printer and msu requests over TLS.
 * Discovery uses UDP: udpBroadcastServiceClient broadcasts a fixed query on the configured port to
 * the /24 broadcast address of each local IPv4 address. Each machine running udpBroadcastService
 * answers with its deviceName, and an answer reaching the asker's own service thread is stored as
 * a workstation entry, after which the registered form is refreshed. The printer and msu listeners
 * accept one TLS client at a time, check certificates both ways, exchange frames with a two-byte
 * big-endian length, and pass commands to a device wrapper opened for each session. Static abort
 * flags stop the listener loops; they are polled between one-second waits and between frames.
 */
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using WorkstationInfo = ng2app.WorkstationInfo;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleRio
{
  public static class RemoteServer
  {
    private static readonly ILog logger = LogManager.GetLogger(typeof(RemoteServer));
    /// <summary>
    /// Byte queue that mockSocketClient fills with each reply it receives; bytes are taken out in
    /// order with Pop.
    /// </summary>
    public static readonly FastFifo fifo = new FastFifo();

    /// <summary>
    /// Thread of the most recently started printer listener; each startPrinterService call replaces
    /// it.
    /// </summary>
    private static Thread tcpThread = null;
    /// <summary>
    /// Polled by the printer listener loop; startPrinterService clears it before starting a thread
    /// and stopPrinterService sets it.
    /// </summary>
    private static bool bForceAbort = false;
    /// <summary>
    /// Polled by the msu listener loop at the top, after each idle select and before each frame
    /// read; set by stopMsuService.
    /// </summary>
    private static bool bForceMsuAbort = false;
    private static bool bForceUdpAbort = false;

    /// <summary>
    /// Form refreshed after each workstation reply; it is set on the caller's thread and read on
    /// the UDP service thread, so the refresh is marshalled with Invoke.
    /// </summary>
    public static Form workstationListForm = null;    

    public static void startBroadcastService()
    {
      string moc = Config.getConfig()["printerName"];

      // Background threads, so that they do not keep the process alive once the program ends.
      Thread udpThread = new Thread(new ThreadStart(udpBroadcastService)) { IsBackground = true };
      udpThread.Start();
    }

    /// <summary>
    /// Sends one datagram for each local IPv4 address through a single broadcast-enabled socket,
    /// which is disposed once all have gone out.
    /// </summary>
    private static void udpBroadcastMessage(byte[] message, int port)
    {
      using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
      {

        sock.EnableBroadcast = true;
        // SendTo a broadcast address fails unless the socket has the broadcast option set.
        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
        
        udpBroadcastAll(sock, message, port);
      }
    }
    /// <summary>
    /// Treats every local IPv4 address as part of a /24 network and sends message to that network's
    /// broadcast address at port, once per address.
    /// </summary>
    private static void udpBroadcastAll(Socket sock, byte[] message, int port)
    {
      foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
      {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
          byte[] ipBytes = ip.GetAddressBytes();
          byte[] subnetMask = { 0xff, 0xff, 0xff, 0 };

          if (ipBytes.Length != subnetMask.Length)
          {
            throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
          }

          byte[] broadcastIpAddress = new byte[ipBytes.Length];
          for (int i = 0; i < broadcastIpAddress.Length; i++)
          {
            broadcastIpAddress[i] = (byte)(ipBytes[i] | (subnetMask[i] ^ 255));
          }
          IPEndPoint remoteEndpoint = new IPEndPoint(new IPAddress(broadcastIpAddress), port);
          sock.SendTo(message, remoteEndpoint);
          logger.Debug("找查遠端 " + remoteEndpoint.ToString());
        }
      }
    }

    /// <summary>
    /// Remembers the form to refresh and broadcasts the discovery query on printerTcpPort, the port
    /// the service threads bind; answers are handled by this machine's own udpBroadcastService
    /// thread, not here. A non-numeric port makes Int32.Parse throw.
    /// </summary>
    public static void udpBroadcastServiceClient(Form userWorkstationListForm)
    {
      string tcpPort = Config.getConfig()["printerTcpPort"];
      workstationListForm = userWorkstationListForm;
      udpBroadcastMessage(Encoding.UTF8.GetBytes("FindMelsalioDeviceApp"), Int32.Parse(tcpPort));
    }

    /// <summary>
    /// Returns the /24 broadcast address of the first IPv4 address the host name resolves to,
    /// computed as in udpBroadcastAll; throws when the host has none.
    /// </summary>
    public static IPAddress GetBroadcastAddress()
    {
      foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
      {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
          byte[] ipBytes = ip.GetAddressBytes();
          byte[] subnetMask = { 0xff, 0xff, 0xff, 0 };

          if (ipBytes.Length != subnetMask.Length)
          {
            throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
          }
          byte[] broadcastIpAddress = new byte[ipBytes.Length];
          for (int i = 0; i < broadcastIpAddress.Length; i++)
          {
            broadcastIpAddress[i] = (byte)(ipBytes[i] | (subnetMask[i] ^ 255));
          }
          return new IPAddress(broadcastIpAddress);
        }
      }
      throw new Exception("No network adapters with an IPv4 address in the system!");
    }

    /// <summary>
    /// Compares the text form of each local IPv4 address, so ipAddress must be in the dotted form
    /// IPAddress.ToString produces.
    /// </summary>
    public static bool isLocalIPAddress(string ipAddress)
    {  // Checks to see if the message being received on this socket is this application
      foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
      {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
          if (ip.ToString().Equals(ipAddress)) return true;
        }
      }
      return false;

    }
    /// <summary>
    /// Runs forever on the background thread from startBroadcastService, binding UDP on all
    /// interfaces at printerTcpPort and handling datagrams one at a time. An empty port setting
    /// ends the thread at once.
    /// </summary>
    public static void udpBroadcastService()
    {
      string tcpPort = Config.getConfig()["printerTcpPort"];
      if ("".Equals(tcpPort))
      {
        return;
      }

      IPEndPoint localEndpoint = new IPEndPoint(IPAddress.Any, Int32.Parse(tcpPort));
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      socket.Bind(localEndpoint);

      EndPoint receiveEndpoint = localEndpoint;
      // Datagrams longer than 128 bytes do not fit; ReceiveFrom throws for them, and the catch
      // below skips them.
      byte[] bytes = new byte[128];
      int count;
      string receivedText = "";
      String remoteAddr = "";
      while (true)
      {
        try
        {
          // receiveEndpoint is replaced with the sender's address on each call.
          count = socket.ReceiveFrom(bytes, ref receiveEndpoint);
        }
        catch (SocketException e)
        {
          // A datagram larger than the buffer; the service goes on with the next one.
          logger.Debug("Broadcast UDP receive " + e.Message);
          continue;
        }
        receivedText = Encoding.UTF8.GetString(bytes, 0, count);
        remoteAddr = ((IPEndPoint)receiveEndpoint).Address.ToString();
        String received = String.Format("Broadcast UDP received: {0} from: {1}", receivedText, remoteAddr);
        logger.Debug(received);
        // This host's own broadcasts arrive here too, because the sender and this listener share
        // the port; they are dropped.
        if (!isLocalIPAddress(remoteAddr))
        {
          if (receivedText.Equals("FindMelsalioDeviceApp"))
          {
            // The answer goes to printerTcpPort on the asker, where its own udpBroadcastService is
            // listening.
            IPEndPoint remote = new IPEndPoint(IPAddress.Parse(remoteAddr), Int32.Parse(tcpPort));
            using Socket serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            byte[] sendbuf = Encoding.UTF8.GetBytes(Config.getConfig()["deviceName"]);
            // With an empty deviceName nothing is sent, so the asker never lists this machine.
            if (sendbuf.Length!=0) serverSocket.SendTo(sendbuf, remote);
          } else
          {
            logger.Debug("接收遠端 " + receivedText);
            // Any other text is taken as an answer to this host's query: the remote's device name
            // becomes the workstation number, paired with the sender address.
            String workstationNo = receivedText;
            List<WorkstationInfo> wsinfos = Config.GetWsinfos();
            WorkstationInfo workstation = new WorkstationInfo();
            workstation.wsno = workstationNo;
            workstation.ip = remoteAddr;
            // Contains and IndexOf match by WorkstationInfo's Equals; a matching entry is
            // overwritten with the new object, and anything else is appended.
            if (wsinfos.Contains(workstation))
            {
              wsinfos[wsinfos.IndexOf(workstation)] = workstation;
            } else
            {
              wsinfos.Add(workstation);
            }

            // The whole list is written back after every answer.
            Config.SetWsinfos(wsinfos);
            if (workstationListForm!=null)
            {
              try
              {
                // Invoke runs the refresh on the form's UI thread and blocks this receive loop
                // until it returns; failures such as a disposed form are caught and logged.
                workstationListForm.Invoke((MethodInvoker)delegate
                {
                  // Found by name through reflection, so the form needs a public parameterless
                  // instance method refreshWorkstation; without one GetMethod returns null and the
                  // call throws, which the catch logs.
                  workstationListForm.GetType().GetMethod("refreshWorkstation").Invoke(workstationListForm, new object[] { });
                });

              }
              catch (Exception ex)
              {
                logger.Debug(ex.Message);
              }
            }
          }
        }
      }
    }

      public static void startMsuService()
    {
      String deviceName = Config.getConfig()["msuName"];
      if (deviceName.Equals("IBM4777"))
      {

      }
      bForceAbort = false;
    }

    public static void stopMsuService()
    {
        bForceMsuAbort = true;
    }

    /// <summary>
    /// Starts the TLS printer listener on a background thread; bForceAbort is cleared before Start
    /// so that a flag left by an earlier stop does not end the new thread.
    /// </summary>
    public static void startPrinterService()
    {
      String deviceName = Config.getConfig()["printerName"];

      tcpThread = new Thread(new ThreadStart(StartSecureListeningIBM9068)) { IsBackground = true };
      bForceAbort = false;
      tcpThread.Start();
    }

    /// <summary>
    /// Takes effect within about a second while the listener is idle, or before the next frame of a
    /// session; a read already blocked in a session is not interrupted.
    /// </summary>
    public static void stopPrinterService()
    {
      bForceAbort = true;
    }

    /// <summary>
    /// Plain TCP listener on the first address the host name resolves to, port 11000; for each
    /// connection it reads once, answers according to the first byte and closes.
    /// </summary>
    public static void StartListening()
    {
      // Data buffer for incoming data.
      byte[] bytes = new Byte[1024];

      // host running the application.
      IPAddress[] ipArray = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
      // The order of AddressList decides which address is used; it may be IPv6, and the socket
      // family follows it.
      IPAddress ipAddress = ipArray[0];
      IPEndPoint localEndPoint = new IPEndPoint(ipAddress, 11000);

      // Create a TCP/IP socket.
      Socket listener = new Socket(ipAddress.AddressFamily,
          SocketType.Stream, ProtocolType.Tcp);

      // Bind the socket to the local endpoint and
      // listen for incoming connections.
      try
      {
        listener.Bind(localEndPoint);
        listener.Listen(10);

        // Start listening for connections.
        while (true)
        {
          logger.Info("Waiting for a connection...");
          // Program is suspended while waiting for an incoming connection.
          Socket handler = listener.Accept();
          handler.Receive(bytes);

          // A first byte of 5 gets a fixed nine-byte reply, 6 gets no reply, and any other value
          // gets the single byte 6.
          if (bytes[0] == 5)
          {
            byte[] mock = { (byte)2, (byte)5, (byte)' ', (byte)'@', (byte)'@', (byte)'I', (byte)'@', (byte)3, (byte)'1' };
            handler.Send(mock);
          }
          else if (bytes[0] != 6)
          {
            byte[] mock = { (byte)6 };
            handler.Send(mock);
          }

					handler.Shutdown(SocketShutdown.Both);
          handler.Close();
        }

      }
      catch (Exception e)
      {
        logger.Info("遠端印表IP Bind Error");
      }
    }

    /// <summary>
    /// Connects to the first host address at printerTcpPort, sends the first length bytes of buff
    /// and pushes the single reply read (up to 1024 bytes) onto fifo. Failures are only logged, so
    /// a caller notices them only when fifo stays empty.
    /// </summary>
    public static void mockSocketClient(Byte[] buff, int length)
    {
      byte[] bytes = new Byte[1024];

      try
      {

        // Establish the remote endpoint for the socket.
        IPAddress[] ipArray = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
        IPAddress ipAddress = ipArray[0];
        String tcpPort = Config.getConfig()["printerTcpPort"];
        IPEndPoint localEndPoint = new IPEndPoint(ipAddress, Int32.Parse(tcpPort));

        // Create a TCP/IP  socket.
        using Socket sender = new Socket(ipAddress.AddressFamily,
            SocketType.Stream, ProtocolType.Tcp);

        // Connect the socket to the remote endpoint. Catch any errors.
        try
        {
          sender.Connect(localEndPoint);

          // Send the data through the socket.
          byte[] buffer = new byte[length];
          // BlockCopy throws ArgumentException when length exceeds buff.Length; the general catch
          // logs it.
          Buffer.BlockCopy(buff, 0, buffer, 0, length);
          sender.Send(buffer);

          // Receive the response from the remote device.
          int bytesRec = sender.Receive(bytes);
          byte[] reply = new byte[bytesRec];
          Buffer.BlockCopy(bytes, 0, reply, 0, bytesRec);

          fifo.Push(reply);

          // Release the socket.
          sender.Shutdown(SocketShutdown.Both);
          sender.Close();
        }
        catch (ArgumentNullException ane)
        {
          logger.Debug("ArgumentNullException : " + ane.ToString());
        }
        catch (SocketException se)
        {
          logger.Debug("SocketException : " + se.ToString());
        }
        catch (Exception e)
        {
          logger.Debug("Unexpected exception : " + e.ToString());
        }

      }
      catch (Exception e)
      {
        logger.Debug(e.ToString());
      }
    }

    /// <summary>
    /// Returns a socket connected to the first host address at printerTcpPort, which the caller
    /// owns and must close, or null after logging when resolving, parsing or connecting fails.
    /// </summary>
    private static Socket socketClientConect()
    {
      try
      {

        // Establish the remote endpoint for the socket.
        IPAddress[] ipArray = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
        IPAddress ipAddress = ipArray[0];
        String tcpPort = Config.getConfig()["printerTcpPort"];
        IPEndPoint localEndPoint = new IPEndPoint(ipAddress, Int32.Parse(tcpPort));

        // Create a TCP/IP  socket.
        Socket sender = new Socket(ipAddress.AddressFamily,
            SocketType.Stream, ProtocolType.Tcp);

        // Connect the socket to the remote endpoint. Catch any errors.
        try
        {
          sender.Connect(localEndPoint);

          logger.Debug("Socket connected to " +
              sender.RemoteEndPoint.ToString());

          return sender;
        }
        catch (ArgumentNullException ane)
        {
          logger.Debug("ArgumentNullException : " + ane.ToString());
        }
        catch (SocketException se)
        {
          logger.Debug("SocketException : " + se.ToString());
        }
        catch (Exception e)
        {
          logger.Debug("Unexpected exception : " + e.ToString());
        }
        sender.Close();

      }
      catch (Exception e)
      {
        logger.Debug(e.ToString());
      }
      return null;
    }


    /// <summary>
    /// Printer listener thread body: waits three seconds, binds printerTcpIP:printerTcpPort and
    /// serves one TLS client at a time until bForceAbort is set. An empty printerTcpIP ends the
    /// thread without listening.
    /// </summary>
    private static void StartSecureListeningIBM9068()
    {
      System.Threading.Thread.Sleep(3000);

      X509Certificate2 serverCertificate = new X509Certificate2(Application.StartupPath + "/torlerio.pfx", "<certificate-password>");

      byte[] bytes = new Byte[8192];
      
      System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
      String tcpAddr = Config.getConfig()["printerTcpIP"];
      if ("".Equals(tcpAddr)) // 沒有 TCP SOCKET 設定
      {
        return;
      }

      IPAddress tcpIp = IPAddress.Parse(tcpAddr);
      String tcpPort = Config.getConfig()["printerTcpPort"];
      IPEndPoint localEndPoint = new IPEndPoint(tcpIp, Int32.Parse(tcpPort));
      String printerComPort = Config.getConfig()["printerComPort"];
      // Replies use the same framing as requests: a two-byte length of 1, then 6 for ACK or 5 for
      // NAK.
      byte[] ackbuffer = { 0, 1, 6 };    // ACK
      byte[] nakbuffer = { 0, 1, 5 };    // NAK
      String printerPageWaitMilliSecsString;
      Config.getConfig().TryGetValue("printerPageWaitMilliSecs", out printerPageWaitMilliSecsString);
      // Minimum time in milliseconds from the end of one session to the next accept;
      // printerPageWaitMilliSecs overrides the 20000 default and must parse as Int32.
      int printerWaitMilliSecs = 20000;
      if (printerPageWaitMilliSecsString!=null)
      {
        printerWaitMilliSecs = Int32.Parse(printerPageWaitMilliSecsString);
      }
      // Create a TCP/IP socket.
      Socket listener = new Socket(tcpIp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      sw.Start();
      // True while no wait is owed, so the first client is accepted without delay; each
      // authenticated session sets it to false.
      bool NONBLOCKING_FLAG = true;
      ArrayList checkonerecv = new ArrayList();
      int runningNo = 0;
      // Bind the socket to the local endpoint and
      // listen for incoming connections.
      try
      {
        listener.Bind(localEndPoint);
        // Backlog of 1: one further connection can queue while a session runs.
        listener.Listen(1);

        // Start listening for connections.
        while (true)
        {
          if (bForceAbort) break;
          sw.Stop();
          long elapse = sw.ElapsedMilliseconds;
          // Example: with a wait of 20000 and a stopwatch reading 5000 since the last session
          // ended, the thread sleeps 15000 ms. If no connection is pending after that (the 1 ms
          // Select empties the list), later passes skip the wait.
          if ((elapse<printerWaitMilliSecs)&&(!NONBLOCKING_FLAG))
          {
            logger.Debug("IBM9068 Wait for Printer   " + ((Int32)(printerWaitMilliSecs- elapse)).ToString());
            System.Threading.Thread.Sleep((Int32)(printerWaitMilliSecs - elapse));
            Socket.Select(checkonerecv, null, null, 1000);
            if (checkonerecv.Count==0)
            {
              NONBLOCKING_FLAG = true;
            }
          }
          //Program is suspended while waiting for an incoming connection.
          checkonerecv.Add(listener);
          // The Select timeout is in microseconds, so this waits up to one second; when no
          // connection is pending the listener is removed from the list, which marks the pass as
          // idle.
          Socket.Select(checkonerecv, null, null, 1000000);
          if (checkonerecv.Count==0) {
            if (bForceAbort)
              break;
            // Logs about once a minute while idle: one line every 60 one-second timeouts.
            if ((++runningNo % 60) == 0) logger.Debug("IBM9068 Listen");
            continue;
          }
          Socket handler = listener.Accept();
          // The NetworkStream owns handler, so disposing the stream also closes the socket;
          // ValidateServerCertificate judges the client's certificate.
          SslStream sslStream = new SslStream(new NetworkStream(handler, true), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);

          try
          {
            // The client must present a certificate; only TLS 1.2 is allowed and revocation is not
            // checked.
            sslStream.AuthenticateAsServer(serverCertificate, clientCertificateRequired: true, enabledSslProtocols: SslProtocols.Tls12, checkCertificateRevocation: false);
          }
          catch (Exception sslError) when (sslError is AuthenticationException || sslError is System.IO.IOException)
          {
            // 鉴权失败或連線中斷，程序从监听开始重新进行
            handler.Close();

            logger.Debug("Close IBM9068 Socket " + sslError.Message);
            continue;
          }

          // A wait is owed only after an authenticated session; a failed handshake leaves the flag
          // and the stopwatch as they were.
          NONBLOCKING_FLAG = false;
          sw.Restart();

          // printer interface
          IBM9068Dll ibmprinter = IBM9068Dll.Instance();
          // rc 0 means the printer on printerComPort opened; any other value disconnects the
          // client without a reply.
          int rc = ibmprinter.OpenPrinter("LOCAL", printerComPort);
          if (rc != 0)
          {
            logger.Debug("IBM9068 Remote Open Port Fail " + printerComPort);
            handler.Shutdown(SocketShutdown.Both);
            handler.Close();
            logger.Debug("Close IBM9068 Socket");
          } else
          {
            try
            {
              while (true)
              {
                if (bForceAbort) break;
                int bytesRec = secureSocketRead(sslStream, bytes, bytes.Length);
                // 0 means the client closed before sending a header or sent an empty frame, and
                // the session ends.
                if (bytesRec == 0) break;
                string msg = Encoding.UTF8.GetString(bytes, 0, bytesRec);
                // Commands are matched by their leading text; frames that match neither get no
                // reply.
                if (msg.StartsWith("INIT"))
                {
                  sslStream.Write(ackbuffer);
                }
                else if (msg.StartsWith("PRNT"))
                {
                  // Everything after the four-character PRNT tag goes to ParseContext, whose
                  // result decides between ACK and NAK.
                  String context = msg.Substring(4);

                  if (ibmprinter.ParseContext(context))
                  {
                    sslStream.Write(ackbuffer);
                  }
                  else
                  {
                    sslStream.Write(nakbuffer);
                  }
                }
              }
              handler.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
              // The workstation dropped the connection, or sent a frame that fails: only its
              // session ends.
              logger.Debug("IBM9068 Socket " + e.Message);
            }
            finally
            {
              // The printer and the socket are released however the session ends.
              ibmprinter.ClosePrinter();
              handler.Close();
            }
            // The printer wait is measured from the end of this session.
            sw.Restart();
            logger.Debug("Shutdown IBM9068 Service");
          }
        }

      }
      catch (Exception e)
      {
        // Reached on a bad address, a port already in use, or any error outside a session; the
        // thread ends, and only a new startPrinterService call listens again.
        logger.Info("存摺印錄機遠端 IP 不正確設定.");
        logger.Debug(e.ToString());
      }
      finally
      {
        listener.Close();
      }
      logger.Debug("Shutdown IBM9068 Thread Service");
    }

    /// <summary>
    /// Both ends of a remote link present the certificate of torlerio.pfx, which every workstation
    /// holds: a certificate that does not chain to a trusted root is accepted only when it is that
    /// one.
    /// </summary>
    public static bool ValidateServerCertificate( object sender, X509Certificate certificate, X509Chain chain,   SslPolicyErrors sslPolicyErrors)
    {
      // The subject must match exactly; a chain error is then tolerated only when the
      // certificate's SHA-1 thumbprint equals that of the local pfx.
      if (certificate == null) return false;
      if (certificate.Subject != "CN=MelsalioSslSocketCertificate")
      {
        logger.Debug("unautenticated Celint " + certificate.Subject);
        return false;
      }
      // The pfx is loaded from disk on every validation; a missing or unreadable file throws
      // inside the handshake.
      if (sslPolicyErrors != SslPolicyErrors.None
          && certificate.GetCertHashString() != new X509Certificate2(Application.StartupPath + "/torlerio.pfx", "<certificate-password>").GetCertHashString())
      {
        logger.Debug("unautenticated Celint " + sslPolicyErrors);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Reads one frame (two-byte length, then the body), however TCP splits it; a body longer
    /// than maxLength is cut to maxLength.
    /// </summary>
    static int secureSocketRead(SslStream secureSocket, byte[] bytes, Int32 maxLength)
    {
      byte[] bMsgLen = new byte[2];
      int bytesRec = 0, n;
      while (bytesRec < bMsgLen.Length && (n = secureSocket.Read(bMsgLen, bytesRec, bMsgLen.Length - bytesRec)) > 0) bytesRec += n;
      // Big-endian length: header bytes 0x01 0x2C give 256 + 44 = 300, and the largest body is
      // 65535 bytes.
      int msgLen = (bMsgLen[0] * 256) + bMsgLen[1];

      // If the stream ends before the header, both header bytes stay 0 and the method returns 0.
      byte[] chars = new byte[msgLen];
      bytesRec = 0;
      while (bytesRec < msgLen && (n = secureSocket.Read(chars, bytesRec, msgLen - bytesRec)) > 0) bytesRec += n;
      // The whole body is consumed even when it is longer than maxLength, so the next read starts
      // at a header; only the first maxLength bytes are kept.
      bytesRec = Math.Min(bytesRec, maxLength);
      Buffer.BlockCopy(chars, 0, bytes, 0, bytesRec);
      return bytesRec;
    }

    /// <summary>
    /// Sends one framed result and waits for its acknowledgement; false when that failed.
    /// </summary>
    static bool secureSocketSend(SslStream secureSocket, byte[] buff, int length)
    {
      byte[] bytes = new Byte[32];

      try
      {

        // Prefixes the two-byte big-endian length: a length of 300 gives bytes 1 and 44, matching
        // what secureSocketRead expects.
        byte[] newmessage = new byte[length + 2];
        Buffer.BlockCopy(buff, 0, newmessage, 2, length);
        int byte1 = length / 256;
        int byte2 = length % 256;
        newmessage[0] = (byte)byte1;
        newmessage[1] = (byte)byte2;
        secureSocket.Write(newmessage);


        // Receive the response from the remote device.
        secureSocket.Read(bytes, 0, bytes.Length);
        // The reply of up to 32 bytes is read once and not inspected; only an exception makes the
        // result false.
        return true;
      }
      catch (ArgumentNullException ane)
      {
        logger.Info("ArgumentNullException : " + ane.ToString());
      }
      catch (SocketException se)
      {
        logger.Debug("SocketException : " + se.ToString());
      }
      catch (Exception e)
      {
        logger.Debug("Unexpected exception : " + e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Msu listener thread body: binds msuTcpIP:msuTcpPort and serves one TLS client at a time
    /// until bForceMsuAbort is set, passing INIT, READ, WRITE, CANCEL and CLOSE frames to a
    /// PromagMrwDll opened for each session.
    /// </summary>
    private static void StartSecureListeningPromagMrw()
    {
      X509Certificate2 serverCertificate = new X509Certificate2(Application.StartupPath + "/torlerio.pfx", "<certificate-password>");

      byte[] bytes = new Byte[4096];

      String tcpMrwIpAddr = Config.getConfig()["msuTcpIP"];
      IPAddress tcpMrwIp = IPAddress.Parse(tcpMrwIpAddr); /* promag usb interface - socket interface */
      String mrwTcpPort = Config.getConfig()["msuTcpPort"];
      IPEndPoint mrwEndPoint = new IPEndPoint(tcpMrwIp, Int32.Parse(mrwTcpPort));
      String mrwComPort = Config.getConfig()["msuComPort"]; /* virtual port connect to msu writer */

      // ACK here is the two bytes 1 and 6.
      byte[] ackbuffer = { 1, 6 };    // ACK
      String printerPageWaitMilliSecsString;
      Config.getConfig().TryGetValue("printerPageWaitMilliSecs", out printerPageWaitMilliSecsString);
      int printerWaitMilliSecs = 20000;
      if (printerPageWaitMilliSecsString != null)
      {
        printerWaitMilliSecs = Int32.Parse(printerPageWaitMilliSecsString);
      }
      // Create a TCP/IP socket.
      Socket listener = new Socket(tcpMrwIp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      ArrayList checkonerecv = new ArrayList();
      int runningNo = 0;
      // Bind the socket to the local endpoint and
      // listen for incoming connections.
      try
      {
        logger.Debug("PromagMrw LISTEN " + tcpMrwIpAddr + ":" + mrwTcpPort );
        listener.Bind(mrwEndPoint);
        listener.Listen(1);

        // Start listening for connections.
        while (true)
        {
          if (bForceMsuAbort) break;
          checkonerecv.Add(listener);
          // A one-second Select as in the printer listener; idle passes log once every 30
          // timeouts.
          Socket.Select(checkonerecv, null, null, 1000000);
          if (checkonerecv.Count == 0)
          {
            if (bForceMsuAbort)
              break;
            if ((++runningNo % 30) == 0) logger.Debug("PromagMrw Select  ");
            continue;
          }
          Socket handler = listener.Accept();
          SslStream sslStream = new SslStream(new NetworkStream(handler, true), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);

          try
          {
            // Only AuthenticationException is handled per connection; an IOException during the
            // handshake reaches the outer catch and ends the thread.
            sslStream.AuthenticateAsServer(serverCertificate, clientCertificateRequired: true, enabledSslProtocols: SslProtocols.Tls12, checkCertificateRevocation: false);
          }
          catch (AuthenticationException sslError)
          {
            // 鉴权失败程序从监听开始重新进行
            handler.Shutdown(SocketShutdown.Both);
            handler.Close();

            logger.Debug("Close PromagMrw Socket " + sslError.Message);
            continue;
          }


          // A new device wrapper for each session; rc 0 from OpenMsu means mrwComPort opened.
          PromagMrwDll promagMsu = new PromagMrwDll();
          int rc = promagMsu.OpenMsu("LOCAL", mrwComPort);
          if (rc != 0)
          {
            logger.Debug("PromagMrw Remote Open Port Fail " + mrwComPort);
            handler.Shutdown(SocketShutdown.Both);
            handler.Close();
            logger.Debug("Close PromagMrw Socket");
          }
          else
          {
            while (true)
            {
              if (bForceMsuAbort) break;
              int bytesRec = secureSocketRead(sslStream, bytes, bytes.Length);
              if (bytesRec == 0) break;
              DumpDebug("MRW Recv",bytes,bytesRec);
              // Commands are ASCII prefixes; frames matching none of them are ignored without a
              // reply.
              string msg = Encoding.ASCII.GetString(bytes, 0, bytesRec);
              if (msg.StartsWith("INIT"))
              {
                sslStream.Write(ackbuffer);
                DumpDebug("MRW Send", ackbuffer, ackbuffer.Length);
              }
              else if (msg.StartsWith("READ"))
              {
                string selectedString = promagMsu.MS_Read();
                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core, so the bytes sent for non-ASCII text depend on the runtime.
                byte[] selectedBuff = System.Text.Encoding.Default.GetBytes(selectedString);
                // A result that did not reach the workstation ends its session.
                if (!secureSocketSend(sslStream, selectedBuff, selectedBuff.Length)) break;
                DumpDebug("MRW Send", selectedBuff, selectedBuff.Length);
              }  else if (msg.StartsWith("WRITE"))
              {
                // Text after the five-character WRITE tag is written; the framed reply is "0" on
                // success and "-1" on failure.
                string receivedcontext = msg.Substring(5);
                bool mrwresult = promagMsu.MS_Write(receivedcontext);
                string resultString = "0";
                if (!mrwresult) resultString = "-1";
                byte[] resultBuff = System.Text.Encoding.Default.GetBytes(resultString);
                if (!secureSocketSend(sslStream, resultBuff, resultBuff.Length)) break;
                DumpDebug("MRW Send", resultBuff, resultBuff.Length);
              }  else if (msg.StartsWith("CANCEL"))
              {
                // CANCEL and CLOSE both acknowledge and end the session; CANCEL first cancels the
                // pending device request.
                promagMsu.CancelRequest();
                sslStream.Write(ackbuffer);
                break;
              } else if (msg.StartsWith("CLOSE"))
              {
                sslStream.Write(ackbuffer);
                break;
              }
            }

            // Reached when the command loop ends without an exception; a read or write failure in
            // the loop goes to the outer catch instead.
            handler.Shutdown(SocketShutdown.Both);
            handler.Close();
            promagMsu.CloseMsu();
            logger.Debug("Shutdown PromagMrw Service");
          }
        }
        listener.Close();
      }
      catch (Exception e)
      {
        logger.Debug(e.ToString());
      }
      logger.Debug("Shutdown PromagMrw Thread Service");
    }

    /// <summary>
    /// Logs the first len bytes as hex pairs; the ACK buffer, for example, logs as "MRW
    /// Send:2:01-06".
    /// </summary>
    static void DumpDebug(String msgtype,byte[] buff,int len)
    {
      byte[] trunc = new byte[len];
      Buffer.BlockCopy(buff, 0, trunc, 0, len);
      String dump = BitConverter.ToString(trunc);
      logger.Debug(msgtype + ":" + len + ":" + dump);
    }

  }

  /// <summary>
  /// Byte queue in which every member locks the list, so a Push on one thread and a Pop on another
  /// do not interleave.
  /// </summary>
  public class FastFifo
  {
    List<byte> mi_FifoData = new List<byte>();
    private int Count
    {
      get
      {
        lock (mi_FifoData)            // 目的：可以安全進入
          return (mi_FifoData.Count);       // 返回DATA LENGTH值
      }
    }

    private void Clear()
    {
      lock (mi_FifoData)
        mi_FifoData.Clear();
    }

    /// <summary>
    /// Appends the bytes in order; a null array makes AddRange throw.
    /// </summary>
    public void Push(byte[] u8_Data)
    {
      lock (mi_FifoData)
      {
        mi_FifoData.AddRange(u8_Data);         // 目的：可以安全進入
      }
    }

    /// <summary>
    /// All or nothing: returns and removes the oldest s32_Count bytes, or returns null and leaves
    /// the data untouched when fewer are queued; Pop(0) returns an empty array.
    /// </summary>
    public byte[] Pop(int s32_Count)
    {

      lock (mi_FifoData)            // 目的：可以安全進入
      {
        if (mi_FifoData.Count < s32_Count)
        {
          return null;
        }

        byte[] retVal = new byte[s32_Count];

        mi_FifoData.CopyTo(0, retVal, 0, s32_Count);
        mi_FifoData.RemoveRange(0, s32_Count);
        return retVal;                       // 返回成功值
      }

    }

    public FastFifo()
    {
    }

  }
}
