/*
 * Extends the success reply with three flags that state which components need an update.
 */
using Data.Abstractions;
using Newtonsoft.Json;

namespace Data.DTOs
{
    public class ConsoleAppDataCheckUpdateResponse : ConsoleAppDataSuccesResponse, IConsoleAppMessageData
    {
        public bool IsNeedUpdateMainPlugin { get; set; }
        public bool IsNeedUpdateUpdater { get; set; }
        public bool IsNeedUpdateInstance { get; set; }
    }
}
