using Jaw.Client.UI.Shell;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Network;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Pages;

public partial class Home : ComponentBase, IDisposable
{
    private IReadOnlyList<string>? _recoveryPhrase;
    private string _passphrase = "";
    private string _passphraseRepeat = "";
    private string _displayName = "";
    private string? _error;
    private bool _busy;
    private bool _restoring;
    private bool _linking;
    private bool _fileSaved;

    // Shown once, right after a restore, so someone who typed the wrong phrase
    // learns here rather than later from the account being quietly empty.
    private bool _restored;
    // Set by an unlock, so the node panel checks that the account is known there.
    // Creating or restoring an account clears it.
    private bool _signedIn;

    // Whether the server has been asked about this account yet. Null alone can't
    // tell "nothing chosen yet" from "nothing chosen", which is exactly the
    // situation where a wrong recovery phrase is most likely to fool someone.
    private bool _handleChecked;
    private string? _myHandle;

    [Inject] private AccountSession Account { get; set; } = null!;
    [Inject] private IFileSaver FileSaver { get; set; } = null!;
    [Inject] private NodeConnection Connection { get; set; } = null!;
    [Inject] private IdentityService Identity { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        Identity.Changed += OnChanged;
        Connection.Changed += OnChanged;
        await Identity.InitializeAsync();
    }

    private async Task CreateAsync()
    {
        _error = null;
        if (_passphrase != _passphraseRepeat) { _error = "The passphrases don't match."; return; }
        if (_passphrase.Length < 10)
        {
            _error = $"Use at least {10} characters."; return;
        }

        // A new identity must not be treated as one the node already knows.
        _signedIn = false; // a fresh identity, nothing in memory from a previous one
        await RunAsync(async () => _recoveryPhrase = await Identity.CreateAsync(_passphrase, _displayName.Trim()));
    }

    private async Task SaveRecoveryFileAsync()
    {
        if (_recoveryPhrase is null || Identity.UserId is not { } userId) return;
        await FileSaver.SaveTextAsync(
            RecoveryFile.FileName(userId),
            RecoveryFile.Build(_recoveryPhrase, userId, DateTimeOffset.Now));
        _fileSaved = true;
    }

    private async Task UnlockAsync()
    {
        _error = null;
        await RunAsync(async () =>
        {
            // Set before the unlock runs so the node panel checks the account; a wipe clears it
            // again along with the tab flags.
            _signedIn = true;
            switch (await Identity.UnlockAsync(_passphrase))
            {
                case UnlockResult.WrongPassphrase:
                    _error = "That passphrase didn't unlock this account.";
                    break;
                case UnlockResult.Wiped:
                    _signedIn = false;
                    _restoring = false;
                    _linking = false;
                    break;
            }
        });
    }

    private void OnHandleChanged(string? handle)
    {
        // Records that the server answered, even when the answer is no handle.
        _handleChecked = true;
        _myHandle = handle;
    }

    private async Task SignOutAsync() => await Account.SignOutAsync();

    private async Task RestoreAsync((string Phrase, string Passphrase, string DisplayName) input)
    {
        _error = null;
        if (input.Passphrase.Length < 10)
        {
            _error = $"Use a passphrase of at least {10} characters.";
            return;
        }

        await RunAsync(async () =>
        {
            if (!await Identity.RestoreAsync(input.Phrase, input.Passphrase, input.DisplayName))
            {
                _error = "That recovery phrase isn't valid. Check each word and that there are 24.";
            }
            else
            {
                _restoring = false;
                _restored = true;
                _signedIn = false;
            }
        });
    }

    /// <summary>
    /// Every action clears both passphrase fields when it ends, even if it throws, so a typed
    /// passphrase never stays bound to the inputs after a create, unlock or restore.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        // Renders the spinner before the slow key work starts; without this the page would show
        // nothing until the action finished.
        StateHasChanged();
        try
        {
            await action();
        }
        finally
        {
            _busy = false;
            _passphrase = "";
            _passphraseRepeat = "";
        }
    }

    private void OnChanged()
    {
        // Once the identity leaves Unlocked, the handle belongs to nobody, so it is forgotten and
        // the server must be asked again.
        if (Identity.State != IdentityState.Unlocked)
        {
            _myHandle = null;
            _handleChecked = false;
        }
        // Events can arrive off the render thread, so the re-render goes through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Unhooks from the shared services so they stop calling back into a disposed page.
        Identity.Changed -= OnChanged;
        Connection.Changed -= OnChanged;
    }
}
