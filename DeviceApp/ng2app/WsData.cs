/*
 * Plain data classes whose public property names become JSON field names through Newtonsoft.Json.
 * JsonSerializerCompat passes calls straight to JsonConvert with default settings.
 */
namespace ng2app
{
    /// <summary>
    /// Property names are the JSON field names of the replies sent to the front end, so renaming
    /// them changes the wire format.
    /// </summary>
    class GetMatcherIdData
    {
        public string matcherId { get; set; }
        public string hostname { get; set; }
        public string hostip { get; set; }
        public string wsno { get; set; }
        public string brno { get; set; }
    }

    class GetMachineInfoData
    {
        public string matcherId { get; set; }
        public string wsno { get; set; }
        public string brno { get; set; }
        public string ip { get; set; }
        public string hostName { get; set; }
    }

    class GetMachineKeyData
    {
        public string mk { get; set; }
    }

    class SetMkData
    {
        public string returnCode { get; set; }
        public string description { get; set; }
        public string mk { get; set; }
    }

    /// <summary>
    /// Same shape as SetMkErrorData, so both serialize to identical JSON fields.
    /// </summary>
    class PreCheckSetMkResult
    {
        public string returnCode { get; set; }
        public string description { get; set; }
    }

    class SetMkErrorData
    {
        public string returnCode { get; set; }
        public string description { get; set; }
    }

    class GetMELSALIOAgentReturn
    {
        public string returnCode { get; set; }
    }

    class UnknownCommandErrorData
    {
        public string returnCode { get; set; }
    }

    /// <summary>
    /// Holds no state, so any instance behaves the same. Deserialize throws a Newtonsoft reader
    /// exception on malformed JSON and returns the default of T for the literal null.
    /// </summary>
    class JsonSerializerCompat
    {
        public string Serialize(object obj)
      => Newtonsoft.Json.JsonConvert.SerializeObject(obj);

        public T Deserialize<T>(string json)
            => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }

}
