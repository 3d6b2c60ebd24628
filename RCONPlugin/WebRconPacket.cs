/*
 * Packet sent and received as UTF-8 JSON, with Body carried under the key Message and Name
 * defaulting to WebRcon.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace RCONPlugin
{

    public class WebRconPacket : IRconPacket
    {
        private static int LastIdentifier = 1;

        public string Name { get; set; } = "WebRcon";

        /// <summary>
        /// Each new packet takes the static counter and bumps it: 1, then 2.
        /// </summary>
        public int Identifier { get; set; } = LastIdentifier++;

        [JsonProperty("Message")]
        public string Body { get; set; }

        public string Type { get; set; }


        public byte[] GetBytes()
        {
            string json = JsonConvert.SerializeObject(this);
            return Encoding.UTF8.GetBytes(json);
        }

        public override string ToString()
        {
            return this.Body;
        }
    }
}
