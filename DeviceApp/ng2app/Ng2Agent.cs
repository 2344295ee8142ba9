/*
 * Keeps an agent registered with a management service and connected to a server over a WebSocket.
 * reconnect loads MachineGUID, brno and wsno from Config and POSTs an Activate-Agent JSON message
 * to mgmUrl every 2 seconds until a call succeeds. processWebSocket then opens wsUrl plus the
 * matcher id and sends a Hello. The static matcherId, brno, wsno and socket fields are shared by
 * every method, and sendData needs processWebSocket to have created the socket first. Each socket
 * close schedules the whole reconnect sequence again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorleRio;
using WebSocketSharp;
using static System.Net.Mime.MediaTypeNames;

namespace ng2app
{
    class Ng2Agent
    {
        static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(Ng2Agent));
        /// <summary>
        /// Starts as the configured MachineGUID and is sent as both machineGuid and matcherId,
        /// appended to the socket URL and put into every message.
        /// </summary>
        private static string matcherId;
        private static string[] myArgs;
        private static WebSocket appToServletWebsocket;

        private static string brno;
        private static string wsno;

        public static void reconnect()
        {
            var config = Config.getConfig();
            matcherId = config["MachineGUID"];
            brno = config["brno"];
            wsno = config["wsno"];
            // Retries only when activateAgent returns null, which happens after a WebException;
            // any other exception leaves this method.
            var activateInfo = activateAgent(myArgs);
            while (activateInfo == null)
            {
                Thread.Sleep(2000);
                activateInfo = activateAgent(myArgs);
            }
            // activateAgent returns the same values it sent, so these assignments keep the
            // configured ids.
            matcherId = activateInfo.Item1;
            brno = activateInfo.Item2;
            wsno = activateInfo.Item3;
            processWebSocket(matcherId);
        }

        public static string getDeployedVersion()
        {
            string deployedVersion = "unknown";
            try
            {
                deployedVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (System.Deployment.Application.InvalidDeploymentException)
            {
                deployedVersion = "InvalidDeploymentException";
            }
            return deployedVersion;
        }

        private static Tuple<string, string, string> activateAgent(string[] args)
        {
            try
            {
                var activateMessage = generateActivateMessage(args, matcherId, brno, wsno, getDeployedVersion());
                logger.Debug("matcherId=" + matcherId);

                WebRequest webRequest = WebRequest.Create(Config.getConfig()["mgmUrl"]);
                webRequest.Method = "POST";
                byte[] byteData = UTF8Encoding.UTF8.GetBytes(activateMessage);
                // ContentLength must be set before GetRequestStream is called to send a body of
                // known size.
                webRequest.ContentLength = byteData.Length;
                webRequest.ContentType = "application/json";
                var postStream = webRequest.GetRequestStream();
                postStream.Write(byteData, 0, byteData.Length);
                postStream.Close();

                // GetResponse throws WebException on connection failures and non-success HTTP
                // statuses, which the catch turns into null so reconnect retries.
                using var response = webRequest.GetResponse();
                logger.Debug("Ng2Agent activateAgent RECV StatusCode:" + ((HttpWebResponse)response).StatusCode.ToString());
                using var res = response.GetResponseStream();
                using StreamReader sr = new StreamReader(res);
                string content = sr.ReadToEnd();
                logger.Debug("Ng2Agent activateAgent RECV:" + content);
                sr.Close();
                res.Close();
                response.Close();

                ActivateMessageResponse activateResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivateMessageResponse>(content);
                // Only a status of exactly "ERROR" stops the process; any other status, including
                // a missing one, counts as activated.
                if ("ERROR".Equals(activateResponse.status))
                {
                    MessageBox.Show("連線失敗:" + activateResponse.description, "啟用", MessageBoxButtons.OK);
                    // The process ends only after the user dismisses the modal box above.
                    Environment.Exit(-1);
                }
                // The tuple echoes the static fields that were sent; the reply's matcherId,
                // clientId and authToken are not kept.
                return Tuple.Create(matcherId, brno, wsno);
            }
            catch (WebException ex)
            {
                logger.Debug("activateAgent error:" + ex);
                return null;
            }
        }

        private static string generateActivateMessage(string[] args, string matcherId, string brno, string wsno, string version)
        {
            ActivateMessage activateMessage = new ActivateMessage();
            activateMessage.action = "Activate-Agent";
            activateMessage.machineGuid = matcherId;
            activateMessage.brno = brno;
            activateMessage.wsno = wsno;

            activateMessage.reuseMatcherId = true;
            activateMessage.matcherId = matcherId;
            activateMessage.name = "agent";
            activateMessage.version = version;
            var activateMessageString = Newtonsoft.Json.JsonConvert.SerializeObject(activateMessage);
            logger.Debug("activateMessage=" + activateMessageString);
            return activateMessageString;
        }

        /// <summary>
        /// This method process WebSocket.
        /// </summary>
        public static void processWebSocket(string matcherId)
        {
            // The matcher id is appended with no separator, so wsUrl itself must end the way the
            // server's path expects.
            string url = Config.getConfig()["wsUrl"] + matcherId;
            logger.Debug("url=" + url);
            appToServletWebsocket = new WebSocket(url);
            appToServletWebsocket.OnMessage += (sender, e) => {
                
                logger.Debug("WS-RECV: " + e.Data);

            };
            // Every close, including a failed Connect, runs a full reactivation and opens a new
            // socket after 10 seconds, on a thread of its own: a failed Connect raises this on the
            // connecting thread, and the reconnects would otherwise nest on its stack. The old
            // socket is not closed or detached.
            appToServletWebsocket.OnClose += (sender, e) => {
                logger.Info("Ng2Agent Websocket Closed, reconnecting ....:" + e);
                System.Threading.Tasks.Task.Run(() =>
                {
                    Thread.Sleep(10000);
                    reconnect();
                });
            };
            // Connect is synchronous. The Hello is addressed to brno followed by wsno, so "001"
            // and "23" give "00123".
            appToServletWebsocket.Connect();
            WsMessage wsMessage = new WsMessage();
            wsMessage.type = "SVR-TO-APP";
            wsMessage.from = "agent";
            wsMessage.to = brno + wsno;
            wsMessage.matcherId = matcherId;
            wsMessage.message = "Hello";
            wsMessage.format = "TEXT";
            appToServletWebsocket.Send(Newtonsoft.Json.JsonConvert.SerializeObject(wsMessage));
        }

        /// <summary>
        /// data must not be null. Messages are typed APP-TO-AG2, and the format is JSON only when
        /// data begins with '{', so "{\"a\":1}" is JSON while " {...}" with a leading space is
        /// TEXT.
        /// </summary>
        public static void sendData(string data)
        {
            logger.Debug("\nSending....");
            WsMessage wsMessage = new WsMessage();
            wsMessage.type = "APP-TO-AG2";
            wsMessage.from = "agent";
            wsMessage.to = brno + wsno;
            wsMessage.matcherId = matcherId;
            wsMessage.message = data;
            if (data.StartsWith("{"))
            {
                wsMessage.format = "JSON";
            }
            else
            {
                wsMessage.format = "TEXT";
            }
            var wsMessageString = Newtonsoft.Json.JsonConvert.SerializeObject(wsMessage);

            // appToServletWebsocket stays null until processWebSocket has run.
            appToServletWebsocket.Send(wsMessageString);
        }

    }
}
