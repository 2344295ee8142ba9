/*
 * Hosts a TLS WebSocket server whose address and port come from Config and whose certificate files
 * sit in the application startup folder. StaWebsocketServer's constructor must run first, because
 * it builds the server and sets its SSL certificate, protocol and client-certificate callback.
 * startServer then registers StaWebsocketController at the root path and starts listening. Each
 * incoming message is handed to a fresh EmbededWsMessageHandler, which can reply through the
 * controller's send methods.
 */
using log4net;
using System;
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Windows.Forms;
using ng2app;
using System.Reflection;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
using System.Security.Authentication;
using SystemTrayApp.src;

namespace SystemTrayApp
{
    class StaWebsocketController : WebSocketBehavior
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(StaWebsocketController));

        /// <summary>
        /// Any exception from the handler is logged and swallowed, so the connection stays open
        /// after a failed request.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                // A new handler is created for every message, so no handler state carries over
                // between messages.
                new EmbededWsMessageHandler().process(this, e);
            } catch (Exception err)
            {
                logger.Error("ERROR processing request", err);
            }
        }

        public void Send(IEmbededWsMessageHandler handler, string msg)
        {
            this.Send(msg);
        }
        public WebSocketSharp.WebSocket getContextWebSocket()
        {
            return this.Context.WebSocket;
        }
         
        public void asyncSend(string msg)
        {
            Send(msg);
        }
    }

    class StaWebsocketServer
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(StaWebsocketServer));
        WebSocketSharp.Server.WebSocketServer wssv;
        static readonly byte[] pfxPassword = System.Text.Encoding.ASCII.GetBytes("PFX_PASSWORD_PLACEHOLDER");

        public StaWebsocketServer()
        {
            string ip = Config.getConfig()["ip"];
            string port = Config.getConfig()["port"];
            string certpath = System.Windows.Forms.Application.StartupPath;
            string localpath = certpath;
            certpath = certpath + "/localhost.pfx";
            // The third argument marks the server as secure, so the certificate must be set before
            // startServer calls Start; a bad ip or port from Config throws here, outside the try
            // block.
            wssv = new WebSocketServer(IPAddress.Parse(ip), Int32.Parse(port), true);

            try
            {
                // UserKeySet places the private key in the current user's key store rather than
                // the machine store.
                X509Certificate2 x509Cert = new X509Certificate2(certpath, System.Text.Encoding.ASCII.GetString(pfxPassword), X509KeyStorageFlags.UserKeySet);
                wssv.SslConfiguration.ServerCertificate = x509Cert;
                string hash = X509Certificate.CreateFromCertFile(localpath + "/localhost.cer").GetCertHashString();
                // Only TLS 1.2 is offered, so clients limited to older protocols fail the
                // handshake.
                wssv.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                wssv.SslConfiguration.ClientCertificateValidationCallback =
                  delegate (
                     object sender,
                     System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                     System.Security.Cryptography.X509Certificates.X509Chain chain,
                     SslPolicyErrors sslPolicyErrors
                      )
                  {
                      if (hash.Contains(x509Cert.Thumbprint)){
                          logger.Info("Read Cert File sucess");
                          return true;
                      }
                      else {
                          logger.Info("Cert File hash does not match");
                          return false;
                      }
                  };


                
                logger.Info("Version="+Assembly.GetExecutingAssembly().GetName().Version.ToString());
               
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
               logger.Error("Cannot Read Cert File:"+ certpath, ex);
               Application.Exit();
            }

        }

        public void startServer()
        {
            try
            {
                // The root path "/" serves every client, and websocket-sharp creates a separate
                // controller instance for each session.
                wssv.AddWebSocketService<StaWebsocketController>("/");
                wssv.Start();
                logger.Info("DeviceApp Start");

                UtcPrinter utc = UtcPrinter.Instance();
                utc.testDeviceConnected(false);
            }
            catch (Exception ex)
            {
                logger.Error("ERROR DeviceApp Start", ex);
            }
            
        }

        public void stopServer()
        {
            wssv.Stop();
        }


    }

}
