/*
 * Wraps each console-app message in a type, a method and an optional payload.
 */
using Newtonsoft.Json;
using Data.Enums;

using Data.Abstractions;

namespace Data.DTOs
{
    public class ConsoleAppMessageInfo
    {
        [JsonProperty("type")]
        public ConsoleAppMessageType Type { get; set; }

        [JsonProperty("method")]
        public ConsoleAppMethod Method { get; set; }

        /// <summary>
        /// The payload is written and read through ConsoleAppMessageDataConverter, so the "data"
        /// object carries a "type" field that holds its class name.
        /// </summary>
        [JsonProperty("data")]
        [JsonConverter(typeof(ConsoleAppMessageDataConverter))]
        public IConsoleAppMessageData Data { get; set; }

        /// <summary>
        /// This constructor is the one Json.NET uses, and the properties are then filled through
        /// their setters.
        /// </summary>
        [JsonConstructor]
        public ConsoleAppMessageInfo() { }

        public ConsoleAppMessageInfo(ConsoleAppMessageType type, ConsoleAppMethod method,
            IConsoleAppMessageData data = null)
        {
            this.Type = type;
            this.Method = method;
            this.Data = data;
        }
    }
}
