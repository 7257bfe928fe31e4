using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Microsoft.AspNetCore.Components;
using Jaw.Client.UI;
using Jaw.Client.UI.NodeApps;
using Jaw.Client.UI.Pages;
using Jaw.Client.UI.Calls;
using Jaw.Client.UI.Timelines;
using Jaw.Client.UI.Updates;
using Microsoft.AspNetCore.Components.Forms;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The logged-in client: a rail of spaces (Home first), the selected space's
/// panel, the conversation, and, on Home, your identity and this node.
///
/// Home opens close to how people expect a chat app: your recent people sit
/// above your recent rooms, each most-recent first. Pinning (in settings) moves
/// anyone to the top; it never hides the rest. On a narrow screen the panel
/// slides in over the conversation rather than cramping it.
/// </summary>
public partial class AppShell : ComponentBase, IDisposable
{
}
