/*
 * Carries only a success flag.
 */
using Data.Abstractions;
using Newtonsoft.Json;

namespace Data.DTOs
{
    public class ConsoleAppDataSuccesResponse : IConsoleAppMessageData
    {
        /// <summary>
        /// The parameterless constructor is the one used for deserialization.
        /// </summary>
        public ConsoleAppDataSuccesResponse() { }

        public ConsoleAppDataSuccesResponse(bool success)
        {
            Success = success;
        }

        /// <summary>
        /// The "success" name applies when the serializer handles this class directly.
        /// ConsoleAppMessageDataConverter.WriteJson uses the CLR property names instead.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }
    }
}
