using System.Collections.Generic;
using System.Linq;

namespace ng2app
{
    /// <summary>
    /// Field names are the JSON keys seen by the server. Replies (UtcPrinter.ResponseText) copy the
    /// request's guid; Ng2Agent's own messages leave it null.
    /// </summary>
    public class WsMessage
    {
        public string type;//SVR-TO-APP, APP-TO-SVR, APP-TO-AG1, APP-TO-AG2
        public string from;//STS0010000, UTC6006
        public string to;
        public string matcherId;
        public string format;//JSON, TEXT
        public string message;
		public string guid;
    }

    public class WsMultiForm
    {
        public string tip;//TIP0101
        public string data;//Base64 encoded
    }

    /// <summary>
    /// The request carries either a single part in tip and data, or a list in forms.
    /// </summary>
    public class WsCommandMessage
    {
        public string action;//Print
        public string format;//TEXT, BASE64
        public string deviceip;
        public string tip;//TIP0101 for single part
        public string data;//Base64 encoded for single part
        /// <summary>
        /// Despite the WsMultiForm note, these are strings, so each entry must be parsed again to
        /// read it.
        /// </summary>
        public List<string> forms;//conatin multiple WsMultiForm
    }

    /// <summary>
    /// All counts and indexes are strings, so callers must parse them before doing arithmetic.
    /// </summary>
    public class WsFileContent
    {
        public string returnCode;
        public string returnMessage;
        public string fileName;
        public string partId;
        public string totalParts;
        public string recordIndex;
        public string recordLength;
        public string totalRecords;
        public string updateLineLastByteValue;
        public string base64Content;
    }

    /// <summary>
    /// Same fields as WsMessage but without guid.
    /// </summary>
    public class WsHandshakeMessage
    {
        public string type;//SVR-TO-APP, APP-TO-SVR, APP-TO-AG1, APP-TO-AG2
        public string from;//STS0010000, UTC6006
        public string to;
        public string matcherId;
        public string format;//JSON, TEXT
        public string message;
    }

    /// <summary>
    /// Serialized as the activation POST body. reuseMatcherId is a bool, so it is always sent.
    /// </summary>
    public class ActivateMessage
    {
        public string action;
        public string brno;
        public string wsno;
        public string machineGuid;
        public bool reuseMatcherId;
        public string matcherId;
        public string name;
        public string version;
    }

    /// <summary>
    /// Only status and description are read after activation. A missing status deserializes to null
    /// and is not treated as an error.
    /// </summary>
    public class ActivateMessageResponse
    {
        public string matcherId;
        public string clientId;
        public string authToken;
        public string status;
        public string description;
    }
}
