/*
 * Renders a restore form and hands the entered recovery phrase, passphrase and display name to the
 * parent through OnRestore. The phrase can be typed or loaded from an uploaded text file, and the
 * file step reports its outcome in a note beside the picker. Form fields are two-way bound to
 * private fields through change events, so the values are current only once each input commits.
 * Submitting clears the secret fields and the note before the parent callback runs.
 */
using System.IO;

using Jaw.Client.UI.Identity;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jaw.Client.UI.Pages;

/// <summary>
/// The "restore an account from a recovery phrase" flow
/// </summary>
public class RestoreForm : ComponentBase
{
    /// <summary>
    /// Holds the phrase from either the textarea or a loaded file, whichever changed last.
    /// </summary>
    private string _phrase = "";
    private string _passphrase = "";
    private string _displayName = "";
    /// <summary>
    /// Null hides the note span; otherwise its text is shown, styled as an error unless _fileOk is
    /// true.
    /// </summary>
    private string? _fileNote;
    private bool _fileOk;

    /// <summary>
    /// Receives the recovery phrase, the new passphrase, and the new display name
    /// </summary>
    [Parameter]
    public EventCallback<(string Phrase, string Passphrase, string DisplayName)> OnRestore { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants so the renderer can match elements between renders;
        // the optional note span keeps 23 to 25 whether or not it appears.
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));

        builder.OpenElement(2, "label");
        builder.AddContent(3, "Recovery phrase (24 words) ");
        builder.OpenElement(4, "textarea");
        builder.AddAttribute(5, "rows", "3");
        builder.AddAttribute(6, "autocomplete", "off");
        builder.AddAttribute(7, "spellcheck", "false");
        builder.AddAttribute(8, "placeholder", "word1 word2 word3 …");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_phrase));
        // The binder fires on change, not per keystroke, so _phrase updates when the textarea
        // loses focus or commits.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, __value => _phrase = __value, _phrase));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");

        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "muted");
        builder.AddAttribute(14, "style", "margin-top: -0.4rem");
        builder.OpenElement(15, "small");
        builder.AddMarkupContent(16, "\r\n            Or upload your recovery file:\r\n            ");
        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "file-pick");
        builder.OpenComponent<InputFile>(19);
        builder.AddComponentParameter(20, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadFileAsync));
        builder.AddComponentParameter(21, "accept", ".txt,text/plain");
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\r\n                Choose file…\r\n            ");
        builder.CloseElement();
        if (_fileNote is not null)
        {
            builder.OpenElement(23, "span");
            // A null value makes Blazor omit the class attribute, so a successful load shows an
            // unstyled note.
            builder.AddAttribute(24, "class", _fileOk ? null : "error");
            builder.AddContent(25, _fileNote);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n    ");

        builder.OpenElement(27, "label");
        builder.AddContent(28, "Display name ");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "maxlength", "64");
        builder.AddAttribute(31, "placeholder", "What people see you as");
        builder.AddAttribute(32, "value", BindConverter.FormatValue(_displayName));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, __value => _displayName = __value, _displayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n    ");

        builder.OpenElement(35, "label");
        builder.AddContent(36, "New passphrase for this device ");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "type", "password");
        builder.AddAttribute(39, "autocomplete", "new-password");
        builder.AddAttribute(40, "value", BindConverter.FormatValue(_passphrase));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, __value => _passphrase = __value, _passphrase));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n    ");

        builder.AddMarkupContent(43, "<button type=\"submit\" class=\"wide\">Restore account</button>");
        builder.CloseElement();
    }

    private async Task LoadFileAsync(InputFileChangeEventArgs e)
    {
        // Reset first so the too-big and no-phrase paths both render with the error style.
        _fileOk = false;
        try
        {
            // Reading past RecoveryFile.MaxBytes makes the browser file stream throw IOException,
            // which the catch turns into the size note.
            using var reader = new StreamReader(e.File.OpenReadStream(maxAllowedSize: RecoveryFile.MaxBytes));
            if (RecoveryFile.TryExtract(await reader.ReadToEndAsync(), out var phrase))
            {
                _phrase = phrase;
                _fileOk = true;
                _fileNote = "Loaded the 24 words from the file.";
            }
            else
            {
                // _phrase is left as it was, so anything already typed survives a failed load.
                _fileNote = "That file doesn't contain a recovery phrase.";
            }
        }
        catch (IOException)
        {
            _fileNote = "That file is too big to be a recovery file.";
        }
    }

    private async Task SubmitAsync()
    {
        // The tuple is captured before the fields are cleared; reordering would send empty
        // strings. Only the display name is trimmed, and it is not cleared afterwards.
        var input = (_phrase, _passphrase, _displayName.Trim());
        _phrase = "";
        _passphrase = "";
        _fileNote = null;
        await OnRestore.InvokeAsync(input);
    }
}
