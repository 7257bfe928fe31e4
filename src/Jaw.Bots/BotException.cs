namespace Jaw.Bots;

// Something a bot tried that the code it's using refused, or couldn't do.
public sealed class BotException : Exception
{
    /// <summary>
    /// Each failure listed here surfaces as this type, carrying the text the refusing side gave.
    /// </summary>
    public BotException() { }
    public BotException(string message) : base(message) { }
    public BotException(string message, Exception innerException) : base(message, innerException) { }
}
