/*
 * Describes a screen a node sends to a device as data only, sets the limits it must keep, and
 * converts it to and from CBOR. Encode validates the tree, writes a three-entry top map (format
 * version, title, root element) and rejects output over the size cap. Each element becomes a map
 * of small integer keys written in ascending order. Decode reverses this: it caps the input size,
 * counts elements and depth as it reads, builds the matching records, then runs the same Validate,
 * so both directions enforce one set of rules. Walk and InputsFor let a caller find the inputs a
 * button submits through the group they share.
 */
using System.Formats.Cbor;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>
///     What a node remote shows: a screen the node defines, the app itself drawn by the
///     device. Closed on purpose (design 59). A node ships <i>data</i>, never code, and
///     the device only renders what the CBOR schema below describes, whole: no styling,
///     nothing executable, no dialing out, no asking for more access than whoever owns this
///     device gave the node. Everything that crosses the wire is checked against the
///     limits as it is decoded.
/// </summary>
public sealed record Screen(string Title, ScreenElement Root)
{
    /// <summary>
    /// Written under top-level key 1. Decode rejects any other value, and a value above this one
    /// gets the message asking for a newer version.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>At most this many encoded bytes per screen.</summary>
    public const int MaxEncodedBytes = 256 * 1024;

    /// <summary>At most this many elements, containers included.</summary>
    public const int MaxElements = 500;

    /// <summary>Containers nest at most this deep.</summary>
    public const int MaxDepth = 8;

    /// <summary>A text, a label, a value an input holds: at most this many characters.</summary>
    public const int MaxTextLength = 4000;

    /// <summary>A screens title, and a groups label: short lines.</summary>
    public const int MaxTitleLength = 100;

    /// <summary>At most this many images per screen, whole.</summary>
    public const int MaxImages = 4;

    /// <summary>One image's encoded bytes.</summary>
    public const int MaxImageBytes = 64 * 1024;

    /// <summary>One image's side in pixels.</summary>
    public const int MaxImageSide = 1024;

    /// <summary>An input's id, the name its value comes back by.</summary>
    public const int MaxIdLength = 64;

    /// <summary>
    /// Used by IsAllowedUrl, which rejects longer link addresses before parsing them.
    /// </summary>
    public const int MaxUrlLength = 2048;
    /// <summary>
    /// Checked twice: ReadStrings stops an oversized list while decoding, and Validate checks the
    /// list again on the finished screen.
    /// </summary>
    public const int MaxListItems = 200;
    /// <summary>
    /// Validate applies this to the sum over all rows, so 40 rows of 25 cells pass and one more
    /// cell fails. While decoding, ReadStrings applies it to each row on its own.
    /// </summary>
    public const int MaxTableCells = 1000;
    /// <summary>
    /// CheckInput requires a choice to have between 1 and this many options.
    /// </summary>
    public const int MaxOptions = 100;

    // Encoded element keys, in this order and no other (design 59).
    internal const int KKind = 0;
    internal const int KChildren = 1;
    internal const int KText = 2;
    internal const int KLevel = 3;
    internal const int KSpans = 4;
    internal const int KItems = 5;
    internal const int KRows = 6;
    internal const int KHeader = 7;
    internal const int KPercent = 8;
    internal const int KData = 9;
    internal const int KAlt = 10;
    internal const int KUrl = 11;
    internal const int KId = 12;
    internal const int KLabel = 13;
    internal const int KValue = 14;
    internal const int KPlaceholder = 15;
    internal const int KMultiline = 16;
    internal const int KPassword = 17;
    internal const int KMaxLength = 18;
    internal const int KNumber = 19;
    internal const int KMin = 20;
    internal const int KMax = 21;
    internal const int KChecked = 22;
    internal const int KOptions = 23;
    internal const int KSelected = 24;
    internal const int KDropdown = 25;
    internal const int KStyle = 26;
    internal const int KToggle = 27;

    // Encoded element kinds. A kind this device doesn't know decodes as an unsupported element.
    internal const int Column = 1;
    internal const int Row = 2;
    internal const int Group = 3;
    internal const int Divider = 4;
    internal const int Heading = 5;
    internal const int Text = 6;
    internal const int List = 7;
    internal const int Table = 8;
    internal const int Progress = 9;
    internal const int Image = 10;
    internal const int Link = 11;
    internal const int TextBox = 12;
    internal const int Number = 13;
    internal const int Checkbox = 14;
    internal const int Choice = 15;
    internal const int Button = 16;

    /// <summary>Every element of the tree with the group it sits in, in reading order. What the sheet shows, and the private reed's (design 60) way of walking one.</summary>
    public IEnumerable<(ScreenElement element, GroupElement? group)> Walk()
    {
        // Starts at the root with no enclosing group. The root is the first pair yielded.
        return Walk(Root, null);
    }

    /// <summary>The inputs a button's group holds, in reading order; null when the button isn't in this screen.</summary>
    public IReadOnlyList<InputElement>? InputsFor(string buttonId)
    {
        ArgumentNullException.ThrowIfNull(buttonId);
        // Materialised once so that finding the button and filtering by its group both work on the
        // same sequence.
        var all = Walk().ToList();
        // On no match, FirstOrDefault gives a default tuple whose element is null, which the next
        // line tests. If ids repeat, as they can in a screen that was never validated, the first
        // button in reading order wins.
        var button = all.FirstOrDefault(e => e.element is ButtonElement b && b.Id == buttonId);
        if (button.element is null)
        {
            return null;
        }
        List<InputElement> inputs = [];
        // Matches on the identity of the enclosing group, not record equality, so two groups with
        // equal contents stay separate. Buttons are left out. A button outside any group has a
        // null group, so it collects every input that sits outside all groups.
        inputs.AddRange(all.Where(e => ReferenceEquals(e.group, button.group) && e.element is InputElement and not ButtonElement)
            .Select(e => (InputElement)e.element));
        // Returns a new read-only collection, which callers can keep while the tree is walked
        // again.
        return [.. inputs];
    }

    /// <summary>
    /// Depth-first and pre-order: an element comes before its children. Columns and rows pass the
    /// current group down unchanged, while a group passes itself down. A nested input therefore
    /// reports its innermost group, and a group element itself is reported with the group around
    /// it. Elements that are not containers have no children.
    /// </summary>
    private static IEnumerable<(ScreenElement, GroupElement?)> Walk(ScreenElement element, GroupElement? group)
    {
        yield return (element, group);
        var (children, inner) = element switch
        {
            ColumnElement c => ((IReadOnlyList<ScreenElement>)c.Children, group),
            RowElement r => (r.Children, group),
            GroupElement g => (g.Children, g),
            _ => ((IReadOnlyList<ScreenElement>)[], group),
        };
        foreach (var child in children)
        {
            foreach (var inside in Walk(child, inner))
            {
                yield return inside;
            }
        }
    }

    /// <summary>
    ///     Whether a remote may deliver this screen: lines for a line's sake, the element
    ///     budget, ids well-formed and unique, texts and images within their limits.
    /// </summary>
    public void Validate()
    {
        // Uses char.IsControl with no exception, so a title may not contain a newline. Texts
        // checked by CheckText may.
        if (Title.Length > MaxTitleLength || Title.Any(char.IsControl))
        {
            throw new FormatException($"Titles are at most {MaxTitleLength} characters, on one line.");
        }

        // These counters and the id set are captured by the local Check, so they add up across the
        // whole tree, not per branch.
        var count = 0;
        var images = 0;
        HashSet<string> ids = new(StringComparer.Ordinal);
        void Check(ScreenElement element, int depth)
        {
            // The root is checked at depth 1 and each container adds one. An element at depth 9
            // fails, so at most 8 levels exist.
            if (++count > MaxElements)
            {
                throw new FormatException($"A screen has at most {MaxElements} elements.");
            }
            if (depth > MaxDepth)
            {
                throw new FormatException($"Screens nest at most {MaxDepth} deep.");
            }
            // Specific types come before the InputElement case, which takes whatever input reaches
            // it. Elements matched by no case, such as a divider, pass with only the count and
            // depth checks.
            switch (element)
            {
                case ColumnElement column:
                    column.Children.ToList().ForEach(x => Check(x, depth + 1));
                    return;
                case RowElement row:
                    row.Children.ToList().ForEach(x => Check(x, depth + 1));
                    return;
                case GroupElement group:
                    CheckText(group.Title);
                    group.Children.ToList().ForEach(x => Check(x, depth + 1));
                    return;
                case HeadingElement heading:
                    CheckText(heading.Text);
                    if (heading.Level is < 1 or > 3)
                    {
                        throw new FormatException("Heading levels are 1 to 3.");
                    }
                    return;
                case TextElement text:
                    // The limit applies to the total length of all spans, not to each span. A span
                    // style outside the TextStyle enum fails with the same message.
                    if (text.Spans.Sum(s => s.Text.Length) > MaxTextLength || text.Spans.Any(s => !Enum.IsDefined(s.Style)))
                    {
                        throw new FormatException($"Texts are at most {MaxTextLength} characters.");
                    }
                    return;
                case ListElement list:
                    if (list.Items.Count > MaxListItems)
                    {
                        throw new FormatException($"Lists have at most {MaxListItems} items.");
                    }
                    list.Items.ToList().ForEach(CheckText);
                    return;
                case TableElement table:
                    if (table.Rows.Sum(r => r.Count) > MaxTableCells)
                    {
                        throw new FormatException($"Tables have at most {MaxTableCells} cells.");
                    }
                    table.Rows.SelectMany(r => r).ToList().ForEach(CheckText);
                    return;
                case ProgressElement progress:
                    CheckText(progress.Label);
                    if (progress.Percent is < 0 or > 100)
                    {
                        throw new FormatException("Progress is 0 to 100.");
                    }
                    return;
                case ImageElement image:
                    CheckText(image.Alt);
                    // The counter goes up before the image itself is tested, so the fifth image
                    // anywhere in the tree fails whatever its content. The test of the image bytes
                    // is left to ScreenImage.IsAcceptable.
                    if (++images > MaxImages || !ScreenImage.IsAcceptable(image.Data))
                    {
                        throw new FormatException($"A screen has at most {MaxImages} images, PNG or JPEG, {MaxImageBytes / 1024} KB and {MaxImageSide} pixels a side each.");
                    }
                    return;
                case LinkElement link:
                    CheckText(link.Text);
                    if (!IsAllowedUrl(link.Url))
                    {
                        throw new FormatException("Links are http or https addresses.");
                    }
                    return;
                case InputElement input:
                    // Short-circuiting means an id is added to the set only if it is well-formed.
                    // Uniqueness is ordinal and covers every input kind, buttons included.
                    if (!IsValidId(input.Id) || !ids.Add(input.Id))
                    {
                        throw new FormatException($"Ids are 1 to {MaxIdLength} letters, digits, '-', '_' or '.', and unique.");
                    }
                    CheckInput(input);
                    return;
            }
        }
        Check(Root, 1);
    }

    /// <summary>An id as the protocol allows one: 1-64 letters, digits, '-', '_' or '.'.</summary>
    public static bool IsValidId(string? id)
    {
        // Accepts ASCII letters and digits only, plus '-', '.' and '_'. Null or empty returns
        // false.
        return id is { Length: > 0 and <= MaxIdLength } && id.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    /// <summary>A link a screen may carry: http or https, a host, nothing in the user part.</summary>
    public static bool IsAllowedUrl(string? url)
    {
        // Uri reports the scheme in lower case, so an upper-case scheme still matches. An address
        // with a user part, such as one with '@' before the host, is refused.
        return url is { Length: > 0 and <= MaxUrlLength }
            && System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)
            && (uri.Scheme == System.Uri.UriSchemeHttps || uri.Scheme == System.Uri.UriSchemeHttp)
            && uri.Host.Length > 0
            && uri.UserInfo.Length == 0;
    }

    internal static void CheckText(string text)
    {
        // Newline is the only control character allowed, so tabs and carriage returns fail. An
        // empty string passes.
        if (text.Length > MaxTextLength || text.Any(c => char.IsControl(c) && c != '\n'))
        {
            throw new FormatException($"Texts are at most {MaxTextLength} characters.");
        }
    }

    internal static void CheckInput(InputElement input)
    {
        switch (input)
        {
            case TextBoxElement box:
                CheckText(box.Label);
                CheckText(box.Placeholder);
                // Both the limit itself (1 to 4000) and the current value's length against that
                // limit are checked. Decode supplies MaxTextLength when the key is missing.
                if (box.MaxLength is < 1 or > MaxTextLength || box.Value.Length > box.MaxLength)
                {
                    throw new FormatException($"Text boxes hold 1 to {MaxTextLength} characters.");
                }
                return;
            case NumberElement number:
                CheckText(number.Label);
                // Requires Min ≤ Value ≤ Max. Decode uses 0 for a missing value or minimum and
                // long.MaxValue for a missing maximum, so a decoded negative value with no minimum
                // fails.
                if (number.Min > number.Max || number.Value < number.Min || number.Value > number.Max)
                {
                    throw new FormatException("A number must be between its minimum and maximum.");
                }
                return;
            case CheckboxElement box:
                CheckText(box.Label);
                return;
            case ChoiceElement choice:
                CheckText(choice.Label);
                // Option values must be distinct under ordinal comparison. An empty Selected means
                // nothing is chosen; any other Selected must equal one option's value.
                if (choice.Options.Count is < 1 or > MaxOptions
                    || choice.Options.Select(o => o.Value).Distinct(StringComparer.Ordinal).Count() != choice.Options.Count
                    || choice.Selected.Length > 0 && choice.Options.All(o => o.Value != choice.Selected))
                {
                    throw new FormatException($"A choice has 1 to {MaxOptions} distinct options, and the selected one is among them.");
                }
                // Option values and labels are text-checked only after the structural rules pass.
                choice.Options.ToList().ForEach(o => { CheckText(o.Value); CheckText(o.Label); });
                return;
            case ButtonElement button:
                CheckText(button.Text);
                if (!Enum.IsDefined(button.Style))
                {
                    throw new FormatException("Unknown button style.");
                }
                return;
        }
    }

    /// <summary>The protocol's encoding (design 59).</summary>
    public byte[] Encode()
    {
        // Validating first means Encode only writes what Decode would accept, apart from the total
        // size checked at the end.
        Validate();
        CborWriter writer = RecordEncoding.NewWriter();
        // Exactly three entries with keys 1, 2 and 3 in ascending order: version, title, root
        // element.
        writer.WriteStartMap(3);
        writer.WriteUInt64(1);
        writer.WriteInt32(FormatVersion);
        writer.WriteUInt64(2);
        writer.WriteTextString(Title);
        writer.WriteUInt64(3);
        WriteElement(writer, Root);
        writer.WriteEndMap();
        var data = writer.Encode();
        // The size is known only once the whole encoding exists, so the cap is checked here, after
        // writing.
        return data.Length <= MaxEncodedBytes ? data : throw new FormatException($"A screen is at most {MaxEncodedBytes / 1024} KB.");
    }

    private static void WriteElement(CborWriter w, ScreenElement element)
    {
        // Keys go out in ascending numeric order whatever order Add is called in. For a group,
        // children (1) are added before text (2), and the kind (0) is added last but written
        // first. Adding a key twice keeps the later writer.
        SortedDictionary<int, Action<CborWriter>> entries = new();
        void Add(int key, Action<CborWriter> write)
        {
            entries[key] = write;
        }
        // Empty strings are left out. Decode's S() returns "" for a missing key, so a round trip
        // keeps the value.
        void Opt(int key, string value)
        {
            if (value.Length > 0)
            {
                Add(key, x => x.WriteTextString(value));
            }
        }
        // Only true is written. Decode's B() returns false for a missing key.
        void OptFlag(int key, bool value)
        {
            if (value)
            {
                Add(key, x => x.WriteBoolean(true));
            }
        }
        void Children(IReadOnlyList<ScreenElement> children)
        {
            // The children are written inside a deferred closure, so the recursion happens while
            // the map is written, after the kind and in key order.
            Add(KChildren, x =>
            {
                x.WriteStartArray(children.Count);
                foreach (var child in children)
                {
                    WriteElement(x, child);
                }
                x.WriteEndArray();
            });
        }
        void Items(int key, IReadOnlyList<string> items)
        {
            Add(key, x =>
            {
                x.WriteStartArray(items.Count);
                foreach (var item in items)
                {
                    x.WriteTextString(item);
                }
                x.WriteEndArray();
            });
        }

        // The starting value is overwritten by every case that matches, and the default case
        // throws before it could be used.
        var kind = Column;
        switch (element)
        {
            case ColumnElement c:
                kind = Column;
                Children(c.Children);
                break;
            case RowElement r:
                kind = Row;
                Children(r.Children);
                break;
            case GroupElement g:
                kind = Group;
                Children(g.Children);
                Opt(KText, g.Title);
                break;
            case DividerElement:
                kind = Divider;
                break;
            case HeadingElement h:
                kind = Heading;
                Opt(KText, h.Text);
                Add(KLevel, x => x.WriteInt32(h.Level));
                break;
            case TextElement t:
                kind = Text;
                Add(KSpans, x =>
                {
                    x.WriteStartArray(t.Spans.Count);
                    foreach (var span in t.Spans)
                    {
                        x.WriteStartArray(2);
                        x.WriteInt32((int)span.Style);
                        x.WriteTextString(span.Text);
                        x.WriteEndArray();
                    }
                    x.WriteEndArray();
                });
                break;
            case ListElement l:
                kind = List;
                Items(KItems, l.Items);
                break;
            case TableElement t:
                kind = Table;
                Add(KRows, x =>
                {
                    x.WriteStartArray(t.Rows.Count);
                    foreach (var row in t.Rows)
                    {
                        x.WriteStartArray(row.Count);
                        foreach (var cell in row)
                        {
                            x.WriteTextString(cell);
                        }
                        x.WriteEndArray();
                    }
                    x.WriteEndArray();
                });
                OptFlag(KHeader, t.HeaderRow);
                break;
            case ProgressElement p:
                kind = Progress;
                Add(KPercent, x => x.WriteInt32(p.Percent));
                Opt(KText, p.Label);
                break;
            case ImageElement i:
                kind = Image;
                Add(KData, x => x.WriteByteString(i.Data));
                Opt(KAlt, i.Alt);
                break;
            case LinkElement l:
                kind = Link;
                Opt(KText, l.Text);
                Add(KUrl, x => x.WriteTextString(l.Url));
                break;
            case TextBoxElement t:
                kind = TextBox;
                Add(KId, x => x.WriteTextString(t.Id));
                Opt(KLabel, t.Label);
                Opt(KValue, t.Value);
                Opt(KPlaceholder, t.Placeholder);
                OptFlag(KMultiline, t.Multiline);
                OptFlag(KPassword, t.Password);
                Add(KMaxLength, x => x.WriteInt32(t.MaxLength));
                break;
            case NumberElement n:
                kind = Number;
                Add(KId, x => x.WriteTextString(n.Id));
                Opt(KLabel, n.Label);
                Add(KNumber, x => x.WriteInt64(n.Value));
                Add(KMin, x => x.WriteInt64(n.Min));
                Add(KMax, x => x.WriteInt64(n.Max));
                break;
            case CheckboxElement c:
                kind = Checkbox;
                Add(KId, x => x.WriteTextString(c.Id));
                Opt(KLabel, c.Label);
                OptFlag(KChecked, c.Checked);
                OptFlag(KToggle, c.Toggle);
                break;
            case ChoiceElement c:
                kind = Choice;
                Add(KId, x => x.WriteTextString(c.Id));
                Opt(KLabel, c.Label);
                Add(KOptions, x =>
                {
                    x.WriteStartArray(c.Options.Count);
                    foreach (var option in c.Options)
                    {
                        x.WriteStartArray(2);
                        x.WriteTextString(option.Value);
                        x.WriteTextString(option.Label);
                        x.WriteEndArray();
                    }
                    x.WriteEndArray();
                });
                Opt(KSelected, c.Selected);
                OptFlag(KDropdown, c.Dropdown);
                break;
            case ButtonElement b:
                kind = Button;
                Add(KId, x => x.WriteTextString(b.Id));
                Opt(KText, b.Text);
                // The style key is written only for a style other than Normal. When the key is
                // missing, Decode uses 0.
                if (b.Style != ButtonStyle.Normal)
                {
                    Add(KStyle, x => x.WriteInt32((int)b.Style));
                }
                break;
            default:
                throw new FormatException("This element can't be sent.");
        }
        // Set last but written first, because key 0 sorts ahead of every other key.
        entries[KKind] = x => x.WriteInt32(kind);
        // A definite-length map: its entry count is known from the dictionary before any entry is
        // written.
        w.WriteStartMap(entries.Count);
        foreach (var (key, write) in entries)
        {
            w.WriteUInt64((ulong)key);
            write(w);
        }
        w.WriteEndMap();
    }

    /// <summary>Reads what <see cref="Encode"/> writes, whole: bad data, or more than this device supports, fails here.</summary>
    public static Screen Decode(ReadOnlyMemory<byte> data)
    {
        // Oversized input is refused before any parsing.
        if (data.Length > MaxEncodedBytes)
        {
            throw new FormatException($"A screen is at most {MaxEncodedBytes / 1024} KB.");
        }
        try
        {
            var reader = RecordEncoding.NewReader(data);
            // Top-level keys may come in any order. Unknown keys are skipped, and a repeated key
            // replaces the earlier value.
            var pairs = ReadMapLength(reader);
            int? version = null;
            var title = "";
            ScreenElement? root = null;
            var elements = 0;
            for (var i = 0; i < pairs; i++)
            {
                switch (ReadKey(reader))
                {
                    case 1: version = reader.ReadInt32(); break;
                    case 2: title = reader.ReadTextString(); break;
                    case 3: root = ReadElement(reader, 1, ref elements); break;
                    default: reader.SkipValue(); break;
                }
            }
            reader.ReadEndMap();
            // A zero BytesRemaining rules out trailing data after the top map. A missing version
            // compares as not greater, so it gets "Not a screen."
            if (reader.BytesRemaining != 0 || version != FormatVersion || root is null)
            {
                throw new FormatException(version > FormatVersion ? "This screen needs a newer Jaw." : "Not a screen.");
            }
            Screen screen = new(title, root);
            // Decoding checks structure and counts only, so the full rules run here on the
            // assembled screen.
            screen.Validate();
            return screen;
        }
        catch (Exception e) when (e is CborContentException or InvalidOperationException or ArgumentException or OverflowException)
        {
            throw new FormatException("Malformed screen.", e);
        }
    }

    private static ScreenElement ReadElement(CborReader r, int depth, ref int elements)
    {
        // The element counter is shared by reference across the whole tree, so the cap applies to
        // the screen as a whole. Depth counts as in Validate: the root is at 1.
        if (depth > MaxDepth || ++elements > MaxElements)
        {
            throw new FormatException("The screen is too large or too deep.");
        }
        var pairs = ReadMapLength(r);
        // Each key is always stored with the same .NET type, so the typed casts in the helpers
        // below match. A repeated key overwrites the earlier value.
        Dictionary<int, object> values = new();
        for (var i = 0; i < pairs; i++)
        {
            var key = ReadKey(r);
            switch (key)
            {
                case KKind:
                    values[key] = r.ReadInt32();
                    break;
                case KChildren:
                    var childCount = ReadArrayLength(r);
                    // Capacity is capped so that a large claimed count does not reserve memory
                    // before the elements are actually read.
                    List<ScreenElement> children = new(Math.Min(childCount, MaxElements));
                    for (var c = 0; c < childCount; c++)
                    {
                        children.Add(ReadElement(r, depth + 1, ref elements));
                    }
                    r.ReadEndArray();
                    values[key] = children;
                    break;
                case KText or KAlt or KUrl or KId or KLabel or KValue or KPlaceholder or KSelected:
                    values[key] = r.ReadTextString();
                    break;
                case KLevel or KPercent or KMaxLength or KStyle:
                    values[key] = r.ReadInt32();
                    break;
                case KNumber or KMin or KMax:
                    values[key] = r.ReadInt64();
                    break;
                case KHeader or KMultiline or KPassword or KChecked or KDropdown or KToggle:
                    values[key] = r.ReadBoolean();
                    break;
                case KData:
                    values[key] = r.ReadByteString();
                    break;
                case KItems:
                    values[key] = ReadStrings(r, MaxListItems);
                    break;
                case KSpans:
                    List<TextSpan> spans = [];
                    var spanCount = ReadArrayLength(r);
                    for (var s = 0; s < spanCount; s++)
                    {
                        if (ReadArrayLength(r) != 2)
                        {
                            throw new FormatException("Bad text span.");
                        }
                        // Each span is a pair of style then text, the order WriteElement uses. The
                        // cast does not check the value; Validate rejects undefined styles
                        // afterwards.
                        var style = (TextStyle)r.ReadInt32();
                        spans.Add(new TextSpan(r.ReadTextString(), style));
                        r.ReadEndArray();
                    }
                    r.ReadEndArray();
                    values[key] = spans;
                    break;
                case KRows:
                    List<IReadOnlyList<string>> rows = [];
                    var rowCount = ReadArrayLength(r);
                    for (var row = 0; row < rowCount; row++)
                    {
                        // Each row is capped here on its own. Validate later caps the total across
                        // rows.
                        rows.Add(ReadStrings(r, MaxTableCells));
                    }
                    r.ReadEndArray();
                    values[key] = rows;
                    break;
                case KOptions:
                    List<ChoiceOption> options = [];
                    var optionCount = ReadArrayLength(r);
                    for (var o = 0; o < optionCount; o++)
                    {
                        if (ReadArrayLength(r) != 2)
                        {
                            throw new FormatException("Bad option.");
                        }
                        // Arguments are evaluated left to right, so the value is read before the
                        // label, matching the writer.
                        options.Add(new ChoiceOption(r.ReadTextString(), r.ReadTextString()));
                        r.ReadEndArray();
                    }
                    r.ReadEndArray();
                    values[key] = options;
                    break;
                default:
                    r.SkipValue();
                    break;
            }
        }
        r.ReadEndMap();
        // These helpers turn missing keys into defaults: no children, "", false, a given fallback,
        // or 0.
        IReadOnlyList<ScreenElement> Kids() => values.TryGetValue(KChildren, out var v) ? (List<ScreenElement>)v : [];
        string S(int key) => values.TryGetValue(key, out var v) ? (string)v : "";
        bool B(int key) => values.TryGetValue(key, out var v) && (bool)v;
        int I(int key, int fallback) => values.TryGetValue(key, out var v) ? (int)v : fallback;
        long L(int key) => values.TryGetValue(key, out var v) ? (long)v : 0;
        // An input without an id fails decoding instead of getting a default.
        string Id() => values.TryGetValue(KId, out var v) ? (string)v : throw new FormatException("An input has no id.");

        if (!values.TryGetValue(KKind, out var kindValue))
        {
            throw new FormatException("An element has no kind.");
        }
        var kind = (int)kindValue;
        // Keys that mean nothing for this kind were still read and are simply ignored. Missing
        // keys fall back to defaults such as heading level 1 and percent 0. A kind number not
        // listed becomes an UnsupportedElement rather than an error.
        return kind switch
        {
            Column => new ColumnElement(Kids()),
            Row => new RowElement(Kids()),
            Group => new GroupElement(S(KText), Kids()),
            Divider => new DividerElement(),
            Heading => new HeadingElement(S(KText), I(KLevel, 1)),
            Text => new TextElement(values.TryGetValue(KSpans, out var v) ? (List<TextSpan>)v : []),
            List => new ListElement(values.TryGetValue(KItems, out var v) ? (List<string>)v : []),
            Table => new TableElement(values.TryGetValue(KRows, out var v) ? (List<IReadOnlyList<string>>)v : [], B(KHeader)),
            Progress => new ProgressElement(I(KPercent, 0), S(KText)),
            Image => new ImageElement(values.TryGetValue(KData, out var v) ? (byte[])v : [], S(KAlt)),
            Link => new LinkElement(S(KText), S(KUrl)),
            TextBox => new TextBoxElement(Id(), S(KLabel), S(KValue), S(KPlaceholder), B(KMultiline), B(KPassword), I(KMaxLength, MaxTextLength)),
            Number => new NumberElement(Id(), S(KLabel), L(KNumber), L(KMin), values.ContainsKey(KMax) ? L(KMax) : long.MaxValue),
            Checkbox => new CheckboxElement(Id(), S(KLabel), B(KChecked), B(KToggle)),
            Choice => new ChoiceElement(Id(), S(KLabel), values.TryGetValue(KOptions, out var v) ? (List<ChoiceOption>)v : [], S(KSelected), B(KDropdown)),
            Button => new ButtonElement(Id(), S(KText), (ButtonStyle)I(KStyle, 0)),
            _ => new UnsupportedElement(kind),
        };
    }

    private static List<string> ReadStrings(CborReader r, int max)
    {
        var n = ReadArrayLength(r);
        // The count is checked before the list is allocated, so an oversized array fails without
        // reserving memory.
        if (n > max)
        {
            throw new FormatException("Too many items.");
        }
        List<string> items = new(n);
        for (var i = 0; i < n; i++)
        {
            items.Add(r.ReadTextString());
        }
        r.ReadEndArray();
        return items;
    }

    private static int ReadMapLength(CborReader r)
    {
        // A null from ReadStartMap means indefinite length, which is refused so every map has a
        // known entry count.
        return r.ReadStartMap() ?? throw new FormatException("Indefinite-length maps are not allowed.");
    }

    private static int ReadArrayLength(CborReader r)
    {
        var n = r.ReadStartArray() ?? throw new FormatException("Indefinite-length arrays are not allowed.");
        // Each CBOR item takes at least one byte and the input is capped at MaxEncodedBytes, so
        // any longer claimed array cannot be real.
        return n > MaxEncodedBytes ? throw new FormatException("Array too long.") : n;
    }

    private static int ReadKey(CborReader r)
    {
        // Only unsigned integers up to int.MaxValue are accepted as keys. Negative, text or larger
        // keys fail.
        return r.PeekState() == CborReaderState.UnsignedInteger
            ? r.ReadUInt64() is var k && k <= int.MaxValue ? (int)k : throw new FormatException("Keys are small unsigned integers.")
            : throw new FormatException("Keys are small unsigned integers.");
    }
}
