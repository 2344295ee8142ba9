using System;
using System.Net;
using System.Text;
using DeviceId;
using log4net;
using SystemTrayApp;
using SystemTrayApp.src;
using WebSocketSharp;

namespace ng2app
{
    /// <summary>
    /// Runs one front-end command and answers it on the same connection. MsRead and the two pickers
    /// return at once; UtcPrinter replies for them when the device or the dialog is done.
    /// </summary>
    class EmbededWsMessageHandler : IEmbededWsMessageHandler
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(EmbededWsMessageHandler));
        private static readonly JsonSerializerCompat serializer = UtcPrinter.serializer;

        public void process(StaWebsocketController wsb, MessageEventArgs evt)
        {
            logger.Debug("WS-RECV: " + evt.Data);
            // The envelope's message is itself a JSON string, so the command comes from a second
            // deserialization; request is kept for the reply envelope.
            WsMessage request = serializer.Deserialize<WsMessage>(evt.Data);
            WsCommandMessage command = serializer.Deserialize<WsCommandMessage>(request.message);
            UtcPrinter utc = UtcPrinter.Instance();
            var config = Config.getConfig();
            // tip goes to the device or key call and is also echoed in the reply envelope.
            string tip = command.tip;
            object data;

            switch (command.action)
            {
                case "Print":
                    data = print(utc, command);
                    break;
                case "WindowsPrint":
                    data = utc.printWindowsWithProgressBar(tip, getText(command.format, command.data));
                    break;
                case "MsRead":
                    utc.ms_read(tip, command.data, wsb, request);
                    return;
                case "MsWrite":
                    data = utc.writeMsrWithProgressBar(tip, command.data, "handler");
                    break;
                case "MsCancel":
                    data = utc.ms_cancel();
                    break;
                case "Eject":
                    data = utc.eject();
                    break;
                case "WebStamp":
                    data = utc.webstamp(command.data);
                    break;
                case "DetectPrinter":
                    // Sent as the bare text true or false, because strings skip serialization
                    // below.
                    data = utc.detectPrinter() ? "true" : "false";
                    break;
                case "DetectMsu":
                    data = utc.detectMsu() ? "true" : "false";
                    break;
                case "SelectDirectory":
                    utc.selectDirectoryDialog(tip, wsb, request);
                    return;
                case "SelectFile":
                    utc.selectFileDialog(tip, command.data, wsb, request);
                    return;
                case "GetMatcherId":
                    data = new GetMatcherIdData { matcherId = config["MachineGUID"], hostname = Dns.GetHostName(), hostip = DeviceIdAesMK.GetIP(), wsno = config["wsno"], brno = config["brno"] };
                    break;
                case "GetMachineInfo":
                    data = new GetMachineInfoData { matcherId = config["MachineGUID"], hostName = Dns.GetHostName(), ip = DeviceIdAesMK.GetIP(), wsno = config["wsno"], brno = config["brno"] };
                    break;
                case "PreCheckSetMk":
                    // A failed pre-check becomes a -1 reply carrying the exception message, so the
                    // front end still gets an answer.
                    try
                    {
                        data = new PreCheckSetMkResult { returnCode = "0", description = DeviceIdAesMK.PreCheckSetMk(tip) };
                    }
                    catch (Exception e)
                    {
                        data = new PreCheckSetMkResult { returnCode = "-1", description = e.Message };
                    }
                    break;
                case "SetMk":
                    data = setMk(tip, command.data);
                    break;
                case "GetMachineKey":
                    data = new GetMachineKeyData { mk = DeviceIdAesMK.GetMKToNg7(tip) };
                    break;
                case "GetMELSALIOAgent":
                    data = new GetMELSALIOAgentReturn { returnCode = "0" };
                    break;
                // An unknown action still gets a reply: {"returnCode":"-1"}.
                default:
                    logger.Info("Unknown action: " + command.action);
                    data = new UnknownCommandErrorData { returnCode = "-1" };
                    break;
            }

            // Strings, the devices' "code,text" results, go out as they are. Objects become JSON;
            // for example, PreCheckSetMkResult gives {"returnCode":"0","description":...}.
            string text = data as string ?? serializer.Serialize(data);
            wsb.Send(this, UtcPrinter.ResponseText(request, tip, text));
        }

        /// <summary>
        /// Prints the single part, or each of forms in turn until one does not answer "0,...";
        /// the last result is the reply.
        /// </summary>
        private static string print(UtcPrinter utc, WsCommandMessage command)
        {
            // With no forms, or an empty list, a single part is printed from data.
            if (command.forms == null || command.forms.Count == 0)
            {
                return utc.printWithProgressBar(command.tip, getText(command.format, command.data), false);
            }
            string result = "";
            foreach (string form in command.forms)
            {
                WsMultiForm part = serializer.Deserialize<WsMultiForm>(form);
                // Each part keeps its own tip but shares the command's format.
                result = utc.printWithProgressBar(part.tip, getText(command.format, part.data), false);
                if (!result.StartsWith("0,"))
                {
                    break;
                }
            }
            return result;
        }

        private static string getText(string format, string data)
        {
            // Only the exact, case-sensitive "BASE64" is decoded as UTF-8; any other format, null
            // included, passes data through. Bad Base64 throws FormatException out of process.
            return "BASE64".Equals(format) ? Encoding.UTF8.GetString(Convert.FromBase64String(data)) : data;
        }

        /// <summary>
        /// data is "workstationId:secret"; only "SET-MK完成" counts as success.
        /// </summary>
        private static object setMk(string tip, string mkey)
        {
            try
            {
                string result = DeviceIdAesMK.SetAES256MK(tip, mkey);
                if (result.Equals("SET-MK完成"))
                {
                    // mk is read back after storing, so it matches what GetMachineKey gives for
                    // this tip.
                    return new SetMkData { returnCode = "0", description = result, mk = DeviceIdAesMK.GetMKToNg7(tip) };
                }
                // Any other text, such as a complaint about the format of data, comes back as the
                // description of a -1.
                return new SetMkErrorData { returnCode = "-1", description = result };
            }
            catch (Exception e)
            {
                logger.Error("SetMk", e);
                return new SetMkErrorData { returnCode = "-1", description = e.Message };
            }
        }
    }
}
