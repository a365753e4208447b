namespace Data.Abstractions
{
    /// <summary>
    /// Marks the payloads of the console updater's protocol (ConsoleAppMessageInfo.Data).
    /// </summary>
    public interface IConsoleAppMessageData
    {
    }
}
