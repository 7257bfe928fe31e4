/*
 * Asks whether a panic passphrase exists only when the identity service supports one. SubmitAsync
 * checks a new panic passphrase on this screen, then hands it to the service together with the
 * current passphrase. A false result means the current passphrase was wrong. An ArgumentException
 * is reported as the panic passphrase being rejected. Every attempt that reaches the service
 * clears all three fields afterwards.
 */
using Jaw.Client.UI.Identity;
using Microsoft.AspNetCore.Components;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// Sets, replaces or removes the panic passphrase from Settings. The warning is the whole point of this screen: entering the panic
/// passphrase wipes this device at once, so people who don't understand it shouldn't feel pushed to turn it on.
/// </summary>
public partial class PanicPassphrasePanel : ComponentBase
{
    [Inject] private IdentityService Identity { get; set; } = null!;

    /// <summary>
    /// This also stays null when panic passphrases aren't supported, because the question is never
    /// asked.
    /// </summary>
    private bool? _isSet; // null while asking
    private bool _editing;
    private bool _removing;
    private bool _busy;
    private string _current = "", _panic = "", _panicRepeat = "";
    private string? _message, _error;

    protected override async Task OnInitializedAsync()
    {
        if (Identity.PanicPassphraseSupported)
            _isSet = await Identity.HasPanicPassphraseAsync();
    }

    private void StartEditing(bool remove)
    {
        _editing = true;
        _removing = remove;
        _message = null;
        _error = null;
    }

    private void Cancel()
    {
        _editing = false;
        ClearFields();
    }

    private async Task SubmitAsync()
    {
        _error = null;
        _message = null;

        // Removing needs only the current passphrase, so the match and length checks apply only
        // when setting one.
        if (!_removing)
        {
            if (_panic != _panicRepeat)
            {
                _error = "The panic passphrases don't match.";
                return;
            }

            // A 9-character panic passphrase is rejected here and a 10-character one passes on to
            // the service.
            if (_panic.Length < 10)
            {
                _error = $"Use a panic passphrase of at least {10} characters.";
                return;
            }
        }

        _busy = true;
        try
        {
            var done = _removing
                ? await Identity.RemovePanicPassphraseAsync(_current)
                : await Identity.SetPanicPassphraseAsync(_current, _panic);

            // On a wrong current passphrase, _editing stays true so the form remains open for
            // another try.
            if (!done)
            {
                _error = "That isn't your passphrase. Nothing was changed.";
                return;
            }

            _isSet = !_removing;
            _message = _removing
                ? "The panic passphrase is removed."
                : "The panic passphrase is set. Only you know it; it isn't stored anywhere readable.";
            _editing = false;
        }
        catch (ArgumentException)
        {
            _error = $"The panic passphrase must be different from your passphrase and at least {10} characters.";
        }
        finally
        {
            _busy = false;
            // This runs after success, failure or exception, so typed passphrases don't linger in
            // memory-backed fields. The early validation returns above skip it and leave the text
            // for correction.
            ClearFields();
        }
    }

    private void ClearFields() => _current = _panic = _panicRepeat = "";
}
