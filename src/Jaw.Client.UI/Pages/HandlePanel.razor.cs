using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using static Jaw.Core.Protocol.HandleMessages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CultureInfo = System.Globalization.CultureInfo;

namespace Jaw.Client.UI.Pages;

/// <summary>Claim or change your single @handle.</summary>
/// <remarks>
/// <para>
/// The handle is the human name people find you by. A new one costs a few seconds of proof-of-work
/// (<see cref="HandleClaim" />), to stop bulk handle-grabbing; witnesses then back it until it locks in.
/// </para>
/// </remarks>
public class HandlePanel : ComponentBase, IDisposable
{
	private string _typed = "";
	private Result? _mine;
	private bool _loaded;
	private bool _changing;

	private string? _check;
	private bool _available;
	private bool _working;
	private string? _error;
	private CancellationTokenSource? _typing;

	[Inject] private NodeConnection Connection { get; set; } = null!;
	[Inject] private IdentityService Identity { get; set; } = null!;

	/// <summary>Fires when the signed-in user's handle appears or changes, so the page can show it.</summary>
	[Parameter] public EventCallback<string> HandleChanged { get; set; }

	/// <inheritdoc />
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Sequence numbers are fixed literals, one per source position, so Blazor's diff can match
		// elements across renders; they must not be computed or reused.
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "handle-panel");
		if (!_loaded)
		{
			builder.AddMarkupContent(2, "<div class=\"row\"><span class=\"spinner\"></span> <span class=\"muted\">Checking your @handle…</span></div>");
		}
		else if (_mine is { } mine && !_changing)
		{
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "row");
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "spacer");
			builder.OpenElement(7, "strong");
			builder.AddAttribute(8, "style", "font-size: 1.05rem");
			// Holder is non-null here because _mine is only set when Holder.Id matched the
			// signed-in user.
			builder.AddContent(9, "@" + mine.Holder!.Handle);
			builder.CloseElement();
			builder.AddMarkupContent(10, "<br>");
			builder.OpenElement(11, "small");
			builder.AddContent(12, Describe(mine));
			builder.CloseElement();
			builder.CloseElement();
			// Once the handle is final, the Change button is no longer offered.
			if (mine.State != HandleState.Locked)
			{
				builder.OpenElement(13, "button");
				builder.AddAttribute(14, "type", "button");
				builder.AddAttribute(15, "class", "secondary");
				builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _changing = true; }));
				builder.AddContent(17, "Change");
				builder.CloseElement();
			}
			builder.CloseElement();
			if (mine.State == HandleState.Locked)
				builder.AddMarkupContent(18, "<p class=\"muted\" style=\"font-size: 0.85rem; margin: 0.3rem 0 0\">It's yours for good: it can't be changed or given up. It's only freed if your account goes unused for a year.</p>");
			else if (mine.State == HandleState.Confirmed)
				builder.AddMarkupContent(19, "<p class=\"muted\" style=\"font-size: 0.85rem; margin: 0.3rem 0 0\">You can still change it until it locks in.</p>");
		}
		else if (Identity.Device?.HasIdentity == false)
		{
			builder.OpenElement(20, "p");
			builder.AddAttribute(21, "class", "muted");
			builder.AddAttribute(22, "style", "font-size: 0.88rem");
			builder.AddContent(23, _mine is null ? "Your account has no @handle yet." : "");
			builder.AddMarkupContent(24, " Your @handle is set on your main device (the one holding your master key).");
			builder.CloseElement();
			// _mine is non-null here only while changing, so Back leaves change mode.
			if (_mine is not null)
			{
				builder.OpenElement(25, "button");
				builder.AddAttribute(26, "type", "button");
				builder.AddAttribute(27, "class", "ghost");
				builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _changing = false; }));
				builder.AddContent(29, "Back");
				builder.CloseElement();
			}
		}
		else
		{
			builder.OpenElement(30, "p");
			builder.AddAttribute(31, "class", "muted");
			builder.AddAttribute(32, "style", "font-size: 0.88rem");
			builder.AddContent(33, _mine is null
				? "Pick a unique @handle so people can find you. It's separate from your display name."
				: "Pick a new @handle. Your old one is released.");
			builder.CloseElement();
			builder.AddMarkupContent(34, "\n");
			builder.OpenElement(35, "form");
			builder.AddAttribute(36, "class", "handle-input");
			builder.AddAttribute(37, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ClaimAsync));
			builder.AddMarkupContent(38, "<span class=\"at\">@</span>");
			builder.OpenElement(39, "input");
			builder.AddAttribute(40, "value", _typed);
			builder.AddAttribute(41, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTypedAsync));
			builder.AddAttribute(42, "maxlength", "33");
			builder.AddAttribute(43, "autocomplete", "off");
			builder.AddAttribute(44, "spellcheck", "false");
			builder.AddAttribute(45, "placeholder", "yourname");
			builder.AddAttribute(46, "aria-label", "Handle");
			builder.CloseElement();
			builder.AddMarkupContent(47, "\n");
			builder.OpenElement(48, "button");
			builder.AddAttribute(49, "type", "submit");
			// Claim stays disabled until a check for the current text says it is free; ClaimAsync
			// checks again anyway.
			builder.AddAttribute(50, "disabled", !_available || _working);
			if (_working)
				builder.AddMarkupContent(51, "<span class=\"spinner\"></span>");
			else
				builder.AddMarkupContent(52, "<span>Claim</span>");
			builder.CloseElement();
			builder.CloseElement();

			if (_check is not null)
			{
				builder.OpenElement(53, "p");
				builder.AddAttribute(54, "role", "status");
				builder.AddAttribute(55, "class", "handle-check " + (_available ? "free" : "taken"));
				builder.AddContent(56, _check);
				builder.CloseElement();
			}

			if (_working)
			{
				// Each extra bit of difficulty doubles the average work: difficulty 10 means about
				// 1,024 tries.
				long expected = 1L << _difficulty;
				builder.OpenElement(57, "div");
				builder.AddAttribute(58, "class", "pow");
				builder.OpenElement(59, "div");
				builder.AddAttribute(60, "class", "pow-bar");
				builder.OpenElement(61, "span");
				// The bar reaches 50% at the expected count and is capped at 95% (reached at 1.9
				// times expected), because a run can go past any estimate. With 1,024 expected and
				// 512 tries it shows 25%. Invariant culture keeps the CSS number culture-neutral.
				builder.AddAttribute(62, "style", "width: " + Math.Min(95d, 100d * _tries / (expected * 2)).ToString("F0", CultureInfo.InvariantCulture) + "%");
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(63, "\n");
				builder.OpenElement(64, "p");
				builder.AddAttribute(65, "class", "handle-check muted");
				builder.AddMarkupContent(66, "Proof-of-work (stops bulk grabbing of handles): ");
				builder.AddContent(67, _tries.ToString("N0"));
				builder.AddContent(68, " tries, ");
				builder.AddContent(69, _elapsed.TotalSeconds.ToString("F0"));
				builder.AddMarkupContent(70, " s. Usually about ");
				builder.AddContent(71, expected.ToString("N0"));
				builder.AddContent(72, " tries");
				builder.AddContent(73, EstimateText(expected));
				builder.AddMarkupContent(74, ". ");
				builder.OpenElement(75, "button");
				builder.AddAttribute(76, "type", "button");
				builder.AddAttribute(77, "class", "ghost");
				builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelClaim));
				builder.AddContent(79, "Cancel");
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
			}

			if (_mine is not null)
			{
				builder.OpenElement(80, "button");
				builder.AddAttribute(81, "type", "button");
				builder.AddAttribute(82, "class", "ghost");
				builder.AddAttribute(83, "style", "margin-top: 0.4rem");
				builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _changing = false; }));
				builder.AddContent(85, "Keep ");
				builder.AddContent(86, "@" + _mine.Holder!.Handle);
				builder.CloseElement();
			}
		}

		if (_error is not null)
		{
			builder.OpenElement(87, "p");
			builder.AddAttribute(88, "role", "alert");
			builder.AddAttribute(89, "class", "handle-check taken");
			builder.AddContent(90, _error);
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	/// <inheritdoc />
	protected override async Task OnInitializedAsync()
		=> await RefreshMineAsync();

	private async Task<string?> RefreshMineAsync()
	{
		UserId? us = Identity.UserId;
		if (us is null)
			return null;
		NodeReply reply = await Connection.QueryHandleAsync(us.ToString());

		Result? r = reply.Handle;
		if (r is not null)
		{
			// Ask for more than the node's own minimum, so our claim clears even its floor
			// (see MinimumHandleDifficulty).
			_difficulty = Math.Max(r.Difficulty, Connection.MinimumHandleDifficulty);
			// Only a handle held by this user in a live state counts as ours. A reply with no
			// handle leaves _mine and _difficulty as they were.
			_mine = r.Holder?.Id == us && r.State is not HandleState.Free ? r : null;
		}
		_loaded = true;

		await HandleChanged.InvokeAsync(_mine?.Holder?.Handle);
		// Null on success, otherwise the node's message; ClaimAsync shows it when no handle comes
		// back.
		return reply.Ok ? null : reply.Message;
	}

	private async Task OnTypedAsync(ChangeEventArgs e)
	{
		_typed = e.Value?.ToString() ?? "";
		// Any keystroke invalidates the last answer, so Claim is disabled until this text's check
		// returns.
		_available = false;
		_error = null;

		//Cancel the check in flight: the last keystroke is the one being checked, not the first
		if (_typing is not null)
		{
			await _typing.CancelAsync();
			_typing.Dispose();
		}
		// One source per keystroke: cancelling it tells the older delay and reply to stand down.
		_typing = new CancellationTokenSource();
		CancellationToken token = _typing.Token;

		if (!Core.Naming.Handle.TryNormalize(_typed, out _, out string? bad))
		{
			//An empty box isn't an error worth shouting about
			_check = _typed.Length == 0 ? null : bad;
			return;
		}

		_check = null;
		try
		{
			await Task.Delay(300, token); //A pause between keystrokes, not one network call per letter
		}
		catch (OperationCanceledException) { return; }

		// Read raw, so a taken handle still tells us who holds it.
		NodeReply reply = await Connection.QueryHandleAsync(_typed);
		if (token.IsCancellationRequested)
			return; //A newer keystroke is in charge - and may have cleared. Don't trust this reply, or a cleared box shows the last answer.
		Result? r = reply.Handle;
		if (r is null)
		{
			_check = reply.Message; //The node refused to look (e.g. too many checks from this address) - say that, not "available"
			return;
		}
		//Ask for more than the node's own minimum, so our claim clears even its floor
		//(see MinimumHandleDifficulty) - otherwise a valid-looking claim is refused.
		_difficulty = Math.Max(r.Difficulty, Connection.MinimumHandleDifficulty);

		// A handle this user already holds counts as available, so Claim stays enabled for it.
		bool broughtNearHome = r.Holder?.Id == Identity.UserId;
		_available = r.State is HandleState.Free || broughtNearHome;
		// Order matters: ownership is tested before Pending, so the user's own pending claim reads
		// as theirs. A holder whose handle differs from the one asked about means a near match
		// blocks it.
		_check = r.State switch
		{
			HandleState.Free => $"@{r.Handle} is available",
			_ when broughtNearHome => "That's already yours",
			HandleState.Pending => $"Someone just claimed @{r.Holder!.Handle}; try another",
			_ when r.Holder!.Handle != r.Handle => $"Too close to @{r.Holder.Handle}, which is taken",
			_ => $"@{r.Handle} is taken",
		};
		StateHasChanged();
	}

	private async Task ClaimAsync()
	{
		LocalDevice? mine = Identity.Device;
		// h is the normalized form, and that is what gets claimed, not the raw text.
		if (mine is null || !_available || !Core.Naming.Handle.TryNormalize(_typed, out string h, out _))
			return;

		_working = true;
		_error = null;
		_tries = 0;
		// A fresh source for each claim; the finally block disposes it.
		_claimStop = new CancellationTokenSource();
		DateTime started = DateTime.UtcNow;
		StateHasChanged();
		try
		{
			var claim = await HandleClaim.CreateAsync(mine.Identity, h, _difficulty, DateTimeOffset.UtcNow, 
				() => Task.Delay(1), tries =>
			{
				_tries = tries;
				_elapsed = DateTime.UtcNow - started;
				InvokeAsync(StateHasChanged); //we're off the component's own context here
			}, family: null, _claimStop.Token);

			NodeReply reply = await Connection.ClaimHandleAsync(claim);
			if (!reply.Ok)
			{
				_error = reply.Message;
				return;
			}

			// Read the holder back rather than assume the claim took.
			string? trouble = await RefreshMineAsync();
			// The claim can be accepted yet not show as ours on read-back; trouble is null when
			// the read itself succeeded.
			if (_mine is null)
			{
				_error = trouble ?? "Your claim was sent, but it isn't backed yet. Check again in a moment.";
				return;
			}

			_changing = false;
			_typed = "";
			_check = null;
		}
		catch (OperationCanceledException) { _error = "Cancelled."; } //cleanly cancelling is the whole point of the Cancel button
		finally
		{
			// This runs on success, error and cancel alike. Nulling the source turns CancelClaim
			// and Dispose into no-ops until the next claim.
			_working = false;
			_claimStop?.Dispose();
			_claimStop = null;
		}
	}

	private CancellationTokenSource? _claimStop;
	private long _tries;
	private TimeSpan _elapsed;
	//Our claim's difficulty - at least what this node charges, so our own claim isn't
	//refused for being "too cheap". See MinimumHandleDifficulty.
	private int _difficulty = 10;

	/// <summary>
	/// Outside a claim there is no source, so Cancel does nothing.
	/// </summary>
	private void CancelClaim() => _claimStop?.Cancel();

	private string EstimateText(long expected)
	{
		//A handful of tries in isn't evidence of the rate, so give no estimate yet.
		if (_tries < 16 || _elapsed.TotalSeconds < 1)
			return "";
		// Time left over is the expected tries divided by the measured rate: 1,024 expected, 512
		// tries in 2 s means 256 per second, so about 4 s. From 90 s up it is shown in minutes, so
		// 120 s reads "2 min".
		double s = expected / (_tries / _elapsed.TotalSeconds);
		return s >= 90 ? $", about {s / 60:F0} min on this device" : $", about {s:F0} s on this device";
	}

	/// <summary>
	/// States other than Provisional and Final count backing against the quorum, not against all
	/// witnesses.
	/// </summary>
	private static string Describe(Result r) => r.State switch
	{
		HandleState.Confirmed => $"Yours · locks in after 6 hours · {r.Backing} of {r.Witnesses} witnesses",
		HandleState.Locked => $"Locked in · {r.Backing} of {r.Witnesses} witnesses",
		_ => $"Waiting for witnesses · {r.Backing} of {r.Quorum} needed",
	};

	/// <inheritdoc />
	public void Dispose()
	{
		// _claimStop is only cancelled here; ClaimAsync's finally disposes it once the cancelled
		// work unwinds.
		_typing?.Cancel();
		_typing?.Dispose();
		_claimStop?.Cancel();
	}
}
