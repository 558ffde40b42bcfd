/*
 * HashList and SignedHash are JSON shapes with fixed status fields. Json.NET stores every other
 * top-level property in the child dictionary when reading and writes those entries back out as
 * top-level properties.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DranoTec.Helper
{
    public class HashList
    {
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
        public string UserID { get; set; }
        public string EncryptedPin { get; set; }

        [JsonExtensionData]

        public Dictionary<string, JToken> child { get; set; }
        public HashList()
        {

            // The dictionary starts empty, so entries can be added or read before any
            // deserialization.
            child = new Dictionary<string, JToken>();
        }
    }

    public class SignedHash
    {
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
        public string UserID { get; set; }

        [JsonExtensionData]

        public Dictionary<string, JToken> child { get; set; }
        public SignedHash()
        {

            child = new Dictionary<string, JToken>();
        }
    }
}
