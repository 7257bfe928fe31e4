/*
 * Pairs a chosen bot command with its arguments as one string.
 */
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Messaging;

public sealed record ParsedCommand(CommandChoice Choice, string Arguments);
