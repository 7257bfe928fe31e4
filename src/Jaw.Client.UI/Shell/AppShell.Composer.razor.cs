/*
 * Builds the composer bar under a chat with a hand-written RenderTreeBuilder fragment. It reads
 * and writes AppShell fields that its event handlers share: _draft, _editing, _menuBot,
 * _recording, _clip, _uploading, _viewSeconds, _toolsOpen and _error. The output runs top to
 * bottom as an edit banner, then one suggestion area (mentions win over slash commands), then
 * either the read-only reason or the form, then the disappearing-message note and any error. The
 * form itself has three states: recording, reviewing a finished clip, or typing. DirectLines turns
 * a direct chat's stored messages into MessageLine rows, and DirectDisappearRoom picks the room
 * key those rows' timers live under.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Identity;
using Jaw.Core.Objects;

namespace Jaw.Client.UI.Shell;

public partial class AppShell : IDisposable
{
    // The editor under a chat: type, OK (or cancel an edit). Some chats can't be written in
    // (`readOnly`), so they say why instead. `commands` are the slash commands offered as
    // suggestions; `attach` handles the chosen file; `voice` takes a recorded clip; `people` are
    // who can be mentioned; `disappearIn` is the room whose disappearing-message times apply.
    RenderFragment Composer(string placeholder, Func<Task> send, string? readOnly = null,
        IReadOnlyList<CommandChoice>? commands = null,
        Func<InputFileChangeEventArgs, Task>? attach = null, Func<byte[], Task>? voice = null,
        IReadOnlyList<MentionCandidate>? people = null, SealedObjectId? disappearIn = null) => builder =>
    {
        // Every builder call takes a fixed literal sequence number tied to its place in the
        // source, which the renderer uses to diff one render against the next. A new element needs
        // its own unused number. Loops reuse the same numbers on every iteration, as Blazor
        // expects.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "composer");
        // The banner appears whenever _editing is set. Cancel goes to CancelEdit, and saving goes
        // through the form's submit button, whose label turns to "Save" below.
        if (_editing != null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "editing");
            builder.AddContent(4, "Editing your message ");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "ghost");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(9, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Mentions are worked out only when the chat is writable and a people list was given.
        // Otherwise an empty array is cast to the list type so both branches agree. A non-empty
        // result takes the menu slot, because the command menu is the else branch.
        var mentions = readOnly == null && people != null
            ? MentionDraft.Suggest(_draft, people, Me)
            : (IReadOnlyList<MentionCandidate>)Array.Empty<MentionCandidate>();
        if (mentions.Count > 0)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "command-menu");
            builder.AddMarkupContent(12, "<p class=\"command-menu-title\"><small class=\"muted\">Mention someone</small></p>");
            builder.OpenElement(13, "ul");
            builder.AddAttribute(14, "class", "command-suggestions");
            builder.AddAttribute(15, "role", "listbox");
            builder.AddAttribute(16, "aria-label", "People to mention");
            foreach (var p in mentions)
            {
                builder.OpenElement(17, "li");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                // A foreach variable is fresh on each iteration, so each lambda captures its own
                // person p. Clicking replaces the whole draft with _mentions.Pick's result.
                // Because the callback's receiver is this, the shell re-renders and the menu is
                // recomputed from the new draft.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _draft = _mentions.Pick(_draft, p)));
                builder.OpenComponent<Avatar>(21);
                builder.AddComponentParameter(22, "User", p.User);
                builder.AddComponentParameter(23, "Name", p.Name);
                builder.AddComponentParameter(24, "Size", 24);
                builder.CloseComponent();
                builder.AddContent(25, " ");
                builder.OpenElement(26, "strong");
                builder.AddContent(27, p.Name);
                builder.CloseElement();
                builder.AddContent(28, " ");
                builder.OpenElement(29, "small");
                builder.AddAttribute(30, "class", "muted");
                builder.AddContent(31, p.Fingerprint);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (commands is { Count: > 0 } && readOnly == null)
        {
            // A chat can share commands from more than one bot; here's which ones match, and
            // (once two or more do) the menu opens at a chooser, its commands tucked away
            // until someone picks the bot.
            IReadOnlyList<BotCommands> bots = SlashCommands.BotsFor(_draft, commands);
            // Picks the bot whose commands to list. With exactly one matching bot it is that bot.
            // Otherwise it is _menuBot, but only if that bot still matches the draft, so a stale
            // choice is ignored. Example: bots [A, B] with _menuBot = B gives B; bots [A, B] with
            // _menuBot = C gives null; no bots gives null.
            var hidden = bots.Count == 1 ? bots[0].Bot
                : bots.Any(o => o.Bot == _menuBot) ? _menuBot : null;
            // With no bot settled, matches stays empty, and the code falls to either the chooser
            // or the typed-command hint.
            IReadOnlyList<CommandChoice> matches = hidden != null
                ? SlashCommands.Suggest(_draft, commands, hidden) : [];
            // The chooser appears only when two or more bots match and none has been picked yet.
            if (bots.Count > 1 && hidden == null)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "command-menu");
                builder.AddMarkupContent(34, "<p class=\"command-menu-title\"><small class=\"muted\">Choose a bot</small></p>");
                builder.OpenElement(35, "ul");
                builder.AddAttribute(36, "class", "command-suggestions");
                builder.AddAttribute(37, "role", "listbox");
                builder.AddAttribute(38, "aria-label", "Bots with commands");
                foreach (var bot in bots)
                {
                    builder.OpenElement(39, "li");
                    builder.OpenElement(40, "button");
                    builder.AddAttribute(41, "type", "button");
                    // Picking a bot stores it in _menuBot. On the next render the lines above
                    // resolve to that bot and list its commands.
                    builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _menuBot = bot.Bot));
                    builder.OpenElement(43, "strong");
                    builder.AddContent(44, bot.BotName);
                    builder.CloseElement();
                    builder.AddContent(45, " ");
                    builder.OpenElement(46, "small");
                    builder.AddAttribute(47, "class", "muted");
                    builder.AddContent(48, bot.Matching);
                    builder.AddContent(49, " ");
                    // Shows the bot's matching count with the right noun: Matching 1 renders "1
                    // command", and 3 renders "3 commands".
                    builder.AddContent(50, bot.Matching == 1 ? "command" : "commands");
                    builder.CloseElement();
                    builder.AddMarkupContent(51, "<span class=\"command-menu-more\" aria-hidden=\"true\">›</span>");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (matches.Count > 0)
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "command-menu");
                // The back header appears only when several bots matched. With a single bot there
                // is no chooser to return to.
                if (bots.Count > 1)
                {
                    builder.OpenElement(54, "p");
                    builder.AddAttribute(55, "class", "command-menu-title");
                    builder.OpenElement(56, "button");
                    builder.AddAttribute(57, "type", "button");
                    builder.AddAttribute(58, "class", "ghost command-menu-back");
                    // Clearing _menuBot makes the next render fall back to the bot chooser.
                    builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _menuBot = null));
                    builder.AddContent(60, "‹ All bots");
                    builder.CloseElement();
                    builder.AddContent(61, " ");
                    builder.OpenElement(62, "strong");
                    // The heading takes the bot name from the first suggestion in the list.
                    builder.AddContent(63, matches[0].BotName);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(64, "ul");
                builder.AddAttribute(65, "class", "command-suggestions");
                builder.AddAttribute(66, "role", "listbox");
                builder.AddAttribute(67, "aria-label", "Bot commands");
                foreach (var match in matches)
                {
                    builder.OpenElement(68, "li");
                    builder.OpenElement(69, "button");
                    builder.AddAttribute(70, "type", "button");
                    // Each row captures its own match. PickCommand decides what the draft becomes.
                    builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickCommand(match)));
                    builder.OpenElement(72, "code");
                    builder.AddContent(73, match.Usage);
                    builder.CloseElement();
                    builder.AddContent(74, " ");
                    builder.OpenElement(75, "small");
                    builder.AddAttribute(76, "class", "muted");
                    builder.AddContent(77, match.Command.Description);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (SlashCommands.Parse(_draft, commands, _commandBot, out _) is { } typed)
            {
                // This hint is reached only when no list is shown. It appears when the draft
                // already parses as a full command against _commandBot. The parse's out value is
                // discarded, and only the usage, description and bot name of the parsed choice are
                // displayed.
                builder.OpenElement(78, "p");
                builder.AddAttribute(79, "class", "command-hint");
                builder.OpenElement(80, "small");
                builder.OpenElement(81, "code");
                builder.AddContent(82, typed.Choice.Usage);
                builder.CloseElement();
                builder.AddMarkupContent(83, " · ");
                builder.AddContent(84, typed.Choice.Command.Description);
                builder.AddMarkupContent(85, " · ");
                builder.AddContent(86, typed.Choice.BotName);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // A read-only chat shows its reason instead of the form, but only while nothing is being
        // edited. With _editing set, the form still renders so the edit can be saved or cancelled.
        if (readOnly != null && _editing == null)
        {
            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "muted read-only");
            builder.AddContent(89, readOnly);
            builder.CloseElement();
        }
        else
        {
            // While _uploading has a value, that value is shown as text above the form. The same
            // flag disables the attach and record controls further down.
            if (_uploading is { } progress)
            {
                builder.OpenElement(90, "p");
                builder.AddAttribute(91, "class", "muted upload-progress");
                builder.OpenElement(92, "small");
                builder.AddContent(93, progress);
                builder.CloseElement();
                builder.CloseElement();
            }
            // A voice clip can be recorded once the node takes files and nothing is being edited.
            var canVoice = voice != null && _canRecord && _editing == null
                && Connection.Supports("files");
            // Submitting the form, by pressing Enter in the text box or with the submit button,
            // runs the send delegate. Every other button here is type=button, so none of them
            // triggers send.
            builder.OpenElement(94, "form");
            builder.AddAttribute(95, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, send));
            // The form's class reflects its state: "recording" while recording, "recording
            // reviewing" once a clip is ready, and no class attribute when typing.
            builder.AddAttribute(96, "class", _recording ? "recording" : _clip != null ? "recording reviewing" : null);
            // Only one of three bodies renders here. Recording takes priority over a ready clip,
            // which takes priority over the normal text box and tools.
            if (_recording)
            {
                // Recording in progress: a time counter + live meter replace the text box.
                builder.OpenElement(97, "span");
                builder.AddAttribute(98, "class", "recording-time");
                builder.AddAttribute(99, "role", "status");
                builder.AddMarkupContent(100, "<span class=\"recording-dot\" aria-hidden=\"true\"></span>");
                builder.AddMarkupContent(101, "<span class=\"sr-only\">Recording</span>");
                // Shows the running length against the VoiceClips.MaxLength ceiling, both
                // formatted by VoiceClips.Clock.
                builder.AddContent(102, VoiceClips.Clock(_recordLength));
                builder.OpenElement(103, "small");
                builder.AddAttribute(104, "class", "muted recording-limit");
                builder.AddContent(105, "/ ");
                builder.AddContent(106, VoiceClips.Clock(VoiceClips.MaxLength));
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_clip != null)
            {
                // A finished clip: listened to and sent (or discarded) from the bar below.
                if (_clipUrl == null)
                {
                    // Without a preview URL, the finished clip is shown only as text with its
                    // length.
                    builder.OpenElement(107, "span");
                    builder.AddAttribute(108, "class", "recording-time");
                    builder.AddContent(109, "Voice clip ");
                    builder.AddContent(110, VoiceClips.Clock(_clipLength));
                    builder.CloseElement();
                }
                else
                {
                    // With a URL, a native audio player previews the clip. preload=metadata
                    // fetches only enough to show the duration until play is pressed.
                    builder.OpenElement(111, "audio");
                    builder.AddAttribute(112, "class", "clip-preview");
                    builder.AddAttribute(113, "controls");
                    builder.AddAttribute(114, "preload", "metadata");
                    builder.AddAttribute(115, "src", _clipUrl);
                    builder.AddAttribute(116, "aria-label", "Your voice clip");
                    builder.CloseElement();
                }
            }
            else
            {
                // This button opens and closes the tool strip below by flipping _toolsOpen. The
                // strip's "open" class and the arrow's rotation both follow that flag.
                builder.OpenElement(117, "button");
                builder.AddAttribute(118, "type", "button");
                builder.AddAttribute(119, "class", "ghost composer-icon composer-more");
                builder.AddAttribute(120, "aria-expanded", _toolsOpen);
                builder.AddAttribute(121, "title", _toolsOpen ? "Hide the tools" : "Attach, emoji, timer, voice");
                builder.AddAttribute(122, "aria-label", "Show or hide the message tools");
                builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _toolsOpen = !_toolsOpen));
                builder.OpenElement(124, "svg");
                builder.AddAttribute(125, "width", "18");
                builder.AddAttribute(126, "height", "18");
                builder.AddAttribute(127, "viewBox", "0 0 24 24");
                builder.AddAttribute(128, "fill", "currentColor");
                builder.AddAttribute(129, "aria-hidden", "true");
                builder.AddAttribute(130, "style", _toolsOpen ? "transform: rotate(180deg)" : null);
                builder.AddMarkupContent(131, "<path d=\"M7.4 15.4 12 10.8l4.6 4.6L18 14l-6-6-6 6z\"></path>");
                builder.CloseElement();
                builder.CloseElement();

                // A manual two-way binding. The value is formatted from _draft, and oninput writes
                // it back on every keystroke, so the mention and command menus update while
                // typing. SetUpdatesAttributeName tells the renderer that this event changes
                // "value".
                builder.OpenElement(132, "input");
                builder.AddAttribute(133, "placeholder", placeholder);
                // The browser stops input at 4000 characters. Nothing in this fragment checks the
                // length again.
                builder.AddAttribute(134, "maxlength", "4000");
                builder.AddAttribute(135, "autocomplete", "off");
                builder.AddAttribute(136, "value", BindConverter.FormatValue(_draft));
                builder.AddAttribute(137, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _draft = value, _draft));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                builder.OpenElement(138, "span");
                builder.AddAttribute(139, "class", "composer-tools " + (_toolsOpen ? "open" : null));
                // Attaching needs a handler, no edit in progress, and a node that reports "files"
                // support. The label wraps InputFile so a click anywhere on the icon opens the
                // picker.
                if (attach != null && _editing == null && Connection.Supports("files"))
                {
                    // A paperclip: clicking it opens the device's file picker (an <input
                    // type=file> inside the label, hidden, so the label is the button).
                    builder.OpenElement(140, "label");
                    builder.AddAttribute(141, "class", "attach-button");
                    builder.AddAttribute(142, "title", "Attach a file or image");
                    builder.AddAttribute(143, "aria-label", "Attach a file or image");
                    builder.AddMarkupContent(144, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"currentColor\" aria-hidden=\"true\"><path d=\"M16.5 6.5v10.25a4.5 4.5 0 0 1-9 0V5.75a3 3 0 0 1 6 0v10a1.5 1.5 0 0 1-3 0V6.5H9v9.25a3 3 0 0 0 6 0v-10a4.5 4.5 0 0 0-9 0v11a6 6 0 0 0 12 0V6.5z\"></path></svg>");
                    builder.OpenComponent<InputFile>(145);
                    builder.AddComponentParameter(146, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, attach));
                    // The picker is disabled while an upload is in flight, so a second file can't
                    // be chosen mid-upload.
                    builder.AddComponentParameter(147, "disabled", _uploading != null);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                // The emoji picker renders whenever the typing state is shown, and AddEmoji
                // receives each picked string.
                builder.OpenComponent<EmojiPicker>(148);
                builder.AddComponentParameter(149, "OnPick", EventCallback.Factory.Create<string>(this, AddEmoji));
                builder.CloseComponent();
                // The timer choice appears only outside an edit, when disappearing messages are
                // set up and Available returns true for this room. `dis` is just _disappearing
                // narrowed to non-null.
                if (disappearIn != null && _editing == null && _disappearing is { } dis && dis.Available(disappearIn))
                {
                    builder.OpenElement(150, "select");
                    builder.AddAttribute(151, "class", "disappear-choice");
                    builder.AddAttribute(152, "title", "Disappearing: deleted once it has been seen for this long");
                    builder.AddAttribute(153, "aria-label", "Disappearing message");
                    builder.AddAttribute(154, "value", BindConverter.FormatValue(_viewSeconds));
                    // Bound on change rather than input. The binder parses the chosen option's
                    // value into _viewSeconds, so choosing "⏱ 1 h" stores 3600.
                    builder.AddAttribute(155, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _viewSeconds = value, _viewSeconds));
                    builder.SetUpdatesAttributeName("value");
                    // Option values are seconds: 0 turns it off, and 10, 60, 3600 and 86400 are
                    // ten seconds, a minute, an hour and a day.
                    builder.OpenElement(156, "option");
                    builder.AddAttribute(157, "value", "0");
                    builder.AddContent(158, "⏱ Off");
                    builder.CloseElement();
                    builder.OpenElement(159, "option");
                    builder.AddAttribute(160, "value", "10");
                    builder.AddContent(161, "⏱ 10 s");
                    builder.CloseElement();
                    builder.OpenElement(162, "option");
                    builder.AddAttribute(163, "value", "60");
                    builder.AddContent(164, "⏱ 1 min");
                    builder.CloseElement();
                    builder.OpenElement(165, "option");
                    builder.AddAttribute(166, "value", "3600");
                    builder.AddContent(167, "⏱ 1 h");
                    builder.CloseElement();
                    builder.OpenElement(168, "option");
                    builder.AddAttribute(169, "value", "86400");
                    builder.AddContent(170, "⏱ 1 day");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (disappearIn != null && _editing == null && _disappearing != null)
                {
                    // When the feature is set up but Available is false for this room, a disabled
                    // one-option select stands in its place, and its title explains why.
                    builder.OpenElement(171, "select");
                    builder.AddAttribute(172, "class", "disappear-choice");
                    builder.AddAttribute(173, "disabled");
                    builder.AddAttribute(174, "title", "Disappearing messages aren't available here: your node doesn't support them yet, or this conversation hasn't started");
                    builder.AddAttribute(175, "aria-label", "Disappearing message (not available)");
                    builder.OpenElement(176, "option");
                    builder.AddContent(177, "⏱ Off");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // canVoice already requires a voice handler, record support, no edit, and "files"
                // support on the node.
                if (canVoice)
                {
                    builder.OpenElement(178, "button");
                    builder.AddAttribute(179, "type", "button");
                    builder.AddAttribute(180, "class", "ghost record-button");
                    builder.AddAttribute(181, "title", "Record a voice clip");
                    builder.AddAttribute(182, "aria-label", "Record a voice clip");
                    // Recording can't start during an upload or while _clipBusy is set.
                    builder.AddAttribute(183, "disabled", _uploading != null || _clipBusy);
                    // The voice! assertion holds because canVoice is true only when voice is
                    // non-null.
                    builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRecordingAsync(voice!)));
                    builder.AddMarkupContent(185, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"currentColor\" aria-hidden=\"true\"><path d=\"M12 14a3 3 0 0 0 3-3V5a3 3 0 0 0-6 0v6a3 3 0 0 0 3 3zm5-3a5 5 0 0 1-10 0H5a7 7 0 0 0 6 6.92V21h2v-3.08A7 7 0 0 0 19 11h-2z\"></path></svg>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // The meter renders in every state and is only hidden when not recording. Its element
            // reference is therefore captured into _meter before a recording starts.
            builder.OpenElement(186, "span");
            builder.AddAttribute(187, "class", "level-meter recording-meter");
            builder.AddAttribute(188, "hidden", !_recording);
            builder.AddAttribute(189, "aria-hidden", "true");
            builder.AddElementReferenceCapture(190, value => _meter = value);
            builder.AddMarkupContent(191, "<span></span>");
            builder.CloseElement();
            // With a recording or a finished clip, the text submit is replaced by discard and send
            // controls that act on the clip. DiscardClipAsync handles both cases.
            if (_recording || _clip != null)
            {
                // While recording or with a clip ready: discard it.
                builder.OpenElement(192, "button");
                builder.AddAttribute(193, "type", "button");
                builder.AddAttribute(194, "class", "ghost composer-icon");
                builder.AddAttribute(195, "title", "Discard");
                builder.AddAttribute(196, "aria-label", "Discard the voice clip");
                builder.AddAttribute(197, "disabled", _clipBusy);
                builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardClipAsync));
                builder.AddMarkupContent(199, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"currentColor\" aria-hidden=\"true\"><path d=\"M9 3h6l1 2h4v2H4V5h4l1-2zm-3 6h12l-1 12H7L6 9zm4 2v8h2v-8h-2zm4 0v8h-2v-8h2z\"></path></svg>");
                builder.CloseElement();
                // While recording, Stop leads to the review state, and Send goes straight to
                // FinishRecordingAsync without a preview.
                if (_recording)
                {
                    builder.OpenElement(200, "button");
                    builder.AddAttribute(201, "type", "button");
                    builder.AddAttribute(202, "class", "ghost composer-icon stop-button");
                    builder.AddAttribute(203, "title", "Stop recording (listen before sending)");
                    builder.AddAttribute(204, "aria-label", "Stop recording");
                    builder.AddAttribute(205, "disabled", _clipBusy);
                    builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopRecordingAsync));
                    builder.AddMarkupContent(207, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"currentColor\" aria-hidden=\"true\"><rect x=\"6\" y=\"6\" width=\"12\" height=\"12\" rx=\"2\"></rect></svg>");
                    builder.CloseElement();
                    builder.OpenElement(208, "button");
                    builder.AddAttribute(209, "type", "button");
                    builder.AddAttribute(210, "disabled", _clipBusy);
                    builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FinishRecordingAsync));
                    // During busy work the label turns to an ellipsis, and the same _clipBusy flag
                    // disables every clip button.
                    builder.AddContent(212, _clipBusy ? "…" : "Send");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(213, "button");
                    builder.AddAttribute(214, "type", "button");
                    builder.AddAttribute(215, "disabled", _clipBusy);
                    // In review, Send hands the finished clip to SendClipAsync.
                    builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendClipAsync));
                    builder.AddContent(217, _clipBusy ? "…" : "Send");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(218, "button");
                builder.AddAttribute(219, "type", "submit");
                // Submit is disabled while a send is in progress or the draft is empty or only
                // whitespace. An empty draft "" or "   " therefore can't be sent.
                builder.AddAttribute(220, "disabled", _sending || string.IsNullOrWhiteSpace(_draft));
                builder.AddContent(221, _sending ? "…" : _editing == null ? "Send" : "Save");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // The explanation shows once a timer above zero is chosen, has not been acknowledged, and
        // applies to this room. It sits outside the form, so it follows those conditions alone.
        if (disappearIn != null && _viewSeconds > 0 && _disappearing is { NoteSeen: false } gentle && gentle.Available(disappearIn))
        {
            builder.OpenElement(222, "p");
            builder.AddAttribute(223, "class", "muted disappear-note");
            builder.AddMarkupContent(224, "<small>Disappearing messages are deleted from people's Jaw app once they've been seen for the time\r\n                    you pick, and from the nodes once collected (or after 30 days). Someone using a different app could still keep a copy.</small>\r\n                    ");
            builder.OpenElement(225, "button");
            builder.AddAttribute(226, "type", "button");
            builder.AddAttribute(227, "class", "ghost");
            // "Got it" calls AcknowledgeNoteAsync on the same instance matched into `gentle`,
            // which is _disappearing.
            builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, gentle.AcknowledgeNoteAsync));
            builder.AddContent(229, "Got it");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Any _error is announced with role=alert beneath everything else.
        if (_error != null)
        {
            builder.OpenElement(230, "p");
            builder.AddAttribute(231, "role", "alert");
            builder.AddAttribute(232, "class", "error handle-check");
            builder.AddContent(233, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    // A direct chat's history as message lines, yours and theirs, with the chat's
    // disappearing-message times added once its 1:1 room is known.
    List<MessageLine> DirectLines(UserId partner)
    {
        // A partner with no stored conversation yields an empty list. Each message is attributed
        // to you (Me, MyName) when outgoing and to the partner (partner, OpenName) otherwise, and
        // keeps its text, time, id, edit flag, files and links.
        var lines = (Messenger.Get(partner)?.Messages ?? [])
            .Select(m => new MessageLine(m.Outgoing ? Me : partner, m.Outgoing ? MyName : OpenName!, m.Text, m.SentAt,
                m.Outgoing, m.Id, m.Edited, 0, null, m.Files, m.Links))
            .ToList();
        // The 1:1 room is looked up separately, because the disappearing times are keyed by room
        // rather than by partner.
        RoomEntry? direct = Rooms.DirectRoomWith(partner);
        // Without a 1:1 room the plain lines are returned as they are. Otherwise WithDisappearing
        // is given the room id, "main" and a function that returns 0 for every line.
        return direct == null ? lines : WithDisappearing(lines, direct.Id, "main", _ => 0);
    }

    // The chat's 1:1 (room URI), which its disappearing-message times are kept under; the
    // sentinel while no 1:1 exists yet, and null when disappearing messages aren't set up.
    SealedObjectId? DirectDisappearRoom(UserId partner) => _disappearing == null
        ? null
        : Rooms.DirectRoomWith(partner)?.Id ?? NoDirectRoomYet;
}
