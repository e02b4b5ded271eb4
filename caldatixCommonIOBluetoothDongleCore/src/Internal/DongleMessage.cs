/*
 * Models one JSON line from the dongle as a flat set of nullable fields, so any field a given
 * message lacks stays null. An optional nested event payload arrives in evt. Deserialize turns a
 * line into an instance, or into null when the JSON is malformed.
 */
using System.Text.Json;

namespace caldatix.Common.IO.Bluetooth.Dongle.Core.Internal
{
    internal class DongleMessage
    {
        /// <summary>
        /// Filled only when the JSON itself has an Original key; Deserialize never sets it from the
        /// input line.
        /// </summary>
        public string Original { get; set; } = "";

        public int? C { get; set; }

        public string? cmd { get; set; }

        public int? A { get; set; }

        public int? err { get; set; }

        public string? errMsg { get; set; }

        public int? E { get; set; }

        public Event? evt { get; set; }

        public int? SF { get; set; }

        public int? rssi { get; set; }

        public string? addr { get; set; }

        public string? data { get; set; }

        public int? type { get; set; }

        public string? fwVer { get; set; }

        public int? SE { get; set; }

        public string? E268 { get; set; }

        public string? E768 { get; set; }

        public string? E769 { get; set; }

        public string? E258 { get; set; }

        public string? E775 { get; set; }

        public string? E776 { get; set; }

        /// <summary>
        /// Property names must match JSON keys exactly, because the default serializer options are
        /// case-sensitive. The JSON literal null also yields null here.
        /// </summary>
        public static DongleMessage? Deserialize(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<DongleMessage>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        internal class Event
        {
            public string? handle { get; set; }

            public string? uuid { get; set; }

            public string? type { get; set; }

            public string? hex { get; set; }

            public string? propFormat { get; set; }

            public int? writeStatus { get; set; }

            public string? state { get; set; }
        }
    }
}
