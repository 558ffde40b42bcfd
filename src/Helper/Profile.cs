/*
 * Holds an arbitrary JSON object. Because the class declares no other properties, Json.NET puts
 * every property into child.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DranoTec.Helper
{
    public class Profile
    {

        [JsonExtensionData]

        public Dictionary<string, JToken> child { get; set; }
        public Profile()
        {

            child = new Dictionary<string, JToken>();
        }
    }
}
