using Jaw.Core.Identity;

namespace Jaw.Bots;

// A call somebody's trying to start. Answering or refusing it is the bot's choice.
public sealed class IncomingCall
{
    private readonly JawBot _bot;

    internal IncomingCall(JawBot bot, UserId caller, string callerName)
    {
        _bot = bot;
        Caller = caller;
        CallerName = callerName;
    }

    public UserId Caller { get; }
    public string CallerName { get; }

    // Whether the call was answered or turned down.
    internal bool Handled { get; set; }

    public Task<BotCall> AnswerAsync()
    {
        // Set before the call goes out, so the request counts as handled even if answering fails.
        Handled = true;
        return _bot.AnswerAsync(Caller);
    }

    public Task DeclineAsync()
    {
        Handled = true;
        return _bot.DeclineAsync(Caller);
    }
}
