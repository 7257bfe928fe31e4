using System.Formats.Cbor;
using System.Globalization;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>
/// A value a form field is given, as it comes back: text, a yes/no, or a whole number. Just one of those
/// three — the kind of field says which one it's to be.
/// </summary>
public sealed record InputValue
{
    private InputValue(string? text, bool? flag, long? number)
    {
        Text = text;
        Flag = flag;
        Number = number;
    }

    /// <summary>Text: the text itself.</summary>
    /// <param name="text">The text.</param>
    /// <returns>An input value.</returns>
    public static InputValue Of(string text) => new(text ?? throw new ArgumentNullException(nameof(text)), null, null);

    /// <summary>A yes/no.</summary>
    /// <param name="flag">The yes/no.</param>
    /// <returns>An input value.</returns>
    public static InputValue Of(bool flag) => new(null, flag, null);

    /// <summary>A whole number.</summary>
    /// <param name="number">The number.</param>
    /// <returns>An input value.</returns>
    public static InputValue Of(long number) => new(null, null, number);

    /// <summary>The text, if that's what it is.</summary>
    public string? Text { get; }

    /// <summary>The yes/no, if that's what it is.</summary>
    public bool? Flag { get; }

    /// <summary>The number, if that's what it is.</summary>
    public long? Number { get; }

    /// <inheritdoc/>
    public override string ToString() =>
        Text ?? Flag?.ToString() ?? Number?.ToString(CultureInfo.InvariantCulture) ?? "";
}

/// <summary>
/// What somebody did on a screen: clicked a button, having filled in its form. A thing that crosses the
/// wire, so a host can never tell the app a button won't take, or a value a field won't hold, or of a kind
/// the field isn't — <see cref="ScreenAction.CheckAgainst"/> makes sure it's <strong>that</strong> screen's
/// button, with the form it's supposed to have, and every value one of those fields would allow.
/// </summary>
/// <remarks>Decodes from at most 64 KB.</remarks>
public sealed partial record ScreenAction(string ButtonId, IReadOnlyList<KeyValuePair<string, InputValue>> Values)
{
    /// <summary>What an encoded action may be at most.</summary>
    public const int MaxEncodedBytes = 64 * 1024;

    /// <summary>Somebody clicked this button, with this form.</summary>
    /// <param name="screen">The screen.</param>
    /// <param name="buttonId">The button's id.</param>
    /// <param name="values">Its form: a value for each field (any left out get what the field would show).</param>
    /// <returns>The action.</returns>
    /// <exception cref="FormatException">That's no button there, or a field's value isn't one it'd allow.</exception>
    public static ScreenAction Build(Screen screen, string buttonId, IReadOnlyDictionary<string, InputValue> values)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(values);
        var inputs = screen.InputsFor(buttonId) ?? throw new FormatException("There's no such button.");
        var entries = new List<KeyValuePair<string, InputValue>>(inputs.Count);
        // Entries go in ordinal id order, which is the order Decode asks for, so a built action
        // survives a round trip.
        foreach (var input in inputs.OrderBy(i => i.Id, StringComparer.Ordinal))
        {
            // A field the caller leaves out gets its default, and that default still goes through
            // the same check below.
            var value = values.TryGetValue(input.Id, out var given) ? given : DefaultOf(input);
            // Values for ids that aren't this button's fields are never read, so they're dropped
            // quietly rather than refused.
            if (!Allowed(input, value)) throw new FormatException("That value isn't allowed for " + input.Id + ".");
            entries.Add(new KeyValuePair<string, InputValue>(input.Id, value));
        }

        return new ScreenAction(buttonId, entries);
    }

    /// <summary>Matches the screen it came in for — that button, those fields, each value one of them allows?</summary>
    /// <param name="screen">The screen.</param>
    public bool CheckAgainst(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var inputs = screen.InputsFor(ButtonId);
        // With the count equal and no duplicate keys, every field has exactly one value and
        // nothing else is there.
        if (inputs is null || inputs.Count != Values.Count) return false;
        var byId = inputs.ToDictionary(i => i.Id, StringComparer.Ordinal);
        // Duplicate ids are refused here, since the dictionary lookup alone would let the same
        // field count twice.
        return Values.Select(v => v.Key).Distinct(StringComparer.Ordinal).Count() == Values.Count &&
               Values.All(v => byId.TryGetValue(v.Key, out var input) && Allowed(input, v.Value));
    }

    /// <summary>One of this form's values, by the id of its field: <c>null</c> if the form's got none for it.</summary>
    /// <param name="id">The field's id.</param>
    public InputValue? this[string id] => Values.FirstOrDefault(v => v.Key == id).Value;

    /// <summary>A field's initial value: its own.</summary>
    /// <param name="input">The field.</param>
    /// <returns>The value it'd have.</returns>
    public static InputValue DefaultOf(InputElement input) => input switch
    {
        TextBoxElement textBox => InputValue.Of(textBox.Value),
        NumberElement number => InputValue.Of(number.Value),
        CheckboxElement checkbox => InputValue.Of(checkbox.Checked),
        ChoiceElement choice => InputValue.Of(choice.Selected),
        _ => InputValue.Of(""),
    };

    /// <summary>The one form this'll encode as: the button, and the form as a map in key order — values as themselves, canonical.</summary>
    /// <returns>The encoded action.</returns>
    public byte[] Encode()
    {
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteTextString(ButtonId);
        writer.WriteStartArray(Values.Count);
        // Sorting here as well means an action made through the constructor, in any order, still
        // encodes the same way.
        foreach (var (id, value) in Values.OrderBy(v => v.Key, StringComparer.Ordinal))
        {
            writer.WriteStartArray(2);
            writer.WriteTextString(id);
            // Text wins over the flag and the flag over the number, the same order ToString uses.
            if (value.Text is not null) writer.WriteTextString(value.Text);
            else if (value.Flag is { } flag) writer.WriteBoolean(flag);
            else writer.WriteInt64(value.Number ?? 0);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>Reads an action back, or gets told it isn't one.</summary>
    /// <param name="data">The encoded action.</param>
    /// <returns>The action.</returns>
    /// <exception cref="FormatException">It's too big, or not in one form.</exception>
    public static ScreenAction Decode(ReadOnlyMemory<byte> data)
    {
        // The size is checked before any parsing, so an oversized buffer is never read.
        if (data.Length > MaxEncodedBytes) throw new FormatException("Action too large.");
        try
        {
            var reader = RecordEncoding.NewReader(data);
            if (RecordEncoding.ReadArrayLength(reader) != 2) throw new FormatException("Not an action.");
            var buttonId = reader.ReadTextString();
            var count = RecordEncoding.ReadArrayLength(reader);
            // At most 500 values, so the declared count can't make the list preallocate a huge
            // amount.
            if (count > 500) throw new FormatException("Too many values.");
            var values = new List<KeyValuePair<string, InputValue>>(count);
            string? last = null;
            for (var i = 0; i < count; i++)
            {
                if (RecordEncoding.ReadArrayLength(reader) != 2) throw new FormatException("Bad value.");
                var id = reader.ReadTextString();
                // Each id has to be strictly greater than the one before it, which refuses both
                // out-of-order and repeated ids; that keeps one encoding per action.
                if (last is not null && string.CompareOrdinal(last, id) >= 0)
                    throw new FormatException("Values must be in id order, once each.");

                last = id;
                var value = reader.PeekState() switch
                {
                    CborReaderState.TextString => InputValue.Of(reader.ReadTextString()),
                    CborReaderState.Boolean => InputValue.Of(reader.ReadBoolean()),
                    CborReaderState.UnsignedInteger or CborReaderState.NegativeInteger => InputValue.Of(
                        reader.ReadInt64()),
                    _ => throw new FormatException("Bad value type."),
                };
                reader.ReadEndArray();
                values.Add(new KeyValuePair<string, InputValue>(id, value));
            }

            reader.ReadEndArray();
            reader.ReadEndArray();
            // Any bytes after the action make it invalid, so an action only ever has one encoding.
            if (reader.BytesRemaining != 0) throw new FormatException("Trailing bytes.");
            return new ScreenAction(buttonId!, values);
        }
        catch (Exception ex) when (ex is CborContentException or InvalidOperationException or OverflowException)
        {
            throw new FormatException("Malformed action.", ex);
        }
    }
}
