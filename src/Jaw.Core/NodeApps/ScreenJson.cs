/*
 * Turns a page's JSON text into a Screen. Parse checks the size, loads a JsonDocument, reads the
 * title, and walks "body" through Children and Element, which recurse into each element's
 * "children" and share one running element count passed by ref, so the limit covers the whole tree
 * and not just one list. The body is wrapped in a ColumnElement and the finished Screen is
 * validated before it is returned. JSON syntax errors and values of the wrong JSON kind both come
 * out as FormatException. The small readers at the end supply a default when a property is absent.
 */
using System.Text.Json;

namespace Jaw.Core.NodeApps;

/// <summary>
/// A screen, written as JSON by a page that'll run somewhere else (a service built on jaw-core).
/// The format, so it can be built the same everywhere:
/// <code>
/// { "title": "…", "body": [ element, … ] }
/// </code>
/// where an element is one of, by its <c>type</c> — see <see cref="Parse"/>.
/// </summary>
public static class ScreenJson
{
    /// <summary>A screen, written as JSON, may be at most:</summary>
    public const int MaxJsonBytes = 512 * 1024;

    /// <summary>Reads a screen.</summary>
    /// <param name="json">The JSON.</param>
    /// <returns>The screen.</returns>
    /// <exception cref="FormatException">It isn't one (valid JSON, but not a screen this reads).</exception>
    public static Screen Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The limit is checked against the string's Length in chars, before any parsing.
        if (json.Length > MaxJsonBytes) throw new FormatException($"A screen's JSON is at most {MaxJsonBytes / 1024} KB.");
        try
        {
            // MaxDepth 24 makes JsonDocument reject deeper nesting during parsing, before
            // Element's own depth check is reached.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 24 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("A screen is a JSON object with \"title\" and \"body\".");
            var count = 0;
            var title = Str(root, "title");
            // A missing "body" gives an empty screen; a "body" that isn't an array is rejected in
            // Children.
            var body = root.TryGetProperty("body", out var childrenJson)
                ? Children(childrenJson, 2, ref count)
                : [];
            // The body elements sit in a root column, so they start at depth 2 rather than 1.
            var screen = new Screen(title, new ColumnElement(body));
            // Validate runs last, on the fully built tree, so checks on the parsed values happen
            // there.
            screen.Validate();
            return screen;
        }
        catch (JsonException ex)
        {
            throw new FormatException("Not valid JSON: " + ex.Message, ex);
        }
        catch (InvalidOperationException ex)
        {
            // JsonElement throws InvalidOperationException when a value has the wrong kind, such
            // as GetString on a number or EnumerateArray on a string. This catch reports those as
            // a wrong field type.
            throw new FormatException("A field has the wrong type: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The same reader is used for "body" and for every "children" list; depth is the depth of the
    /// elements in the list.
    /// </summary>
    private static List<ScreenElement> Children(JsonElement array, int depth, ref int count)
    {
        if (array.ValueKind != JsonValueKind.Array) throw new FormatException("\"children\" and \"body\" are lists.");
        var children = new List<ScreenElement>();
        foreach (var element in array.EnumerateArray()) children.Add(Element(element, depth, ref count));
        return children;
    }

    private static ScreenElement Element(JsonElement e, int depth, ref int count)
    {
        // The count goes up before the check, so the element that would go past Screen.MaxElements
        // is the one that fails, wherever it is in the tree.
        if (++count > Screen.MaxElements || depth > Screen.MaxDepth)
            throw new FormatException($"A screen has at most {Screen.MaxElements} elements, {Screen.MaxDepth} deep.");
        if (e.ValueKind != JsonValueKind.Object) throw new FormatException("Each element is an object with a \"type\".");
        var kind = Str(e, "type");
        switch (kind)
        {
            // Container kinds call Nested, which reads "children" one level deeper; a missing
            // "children" gives an empty container.
            case "column": return new ColumnElement(Nested(ref count));
            case "row": return new RowElement(Nested(ref count));
            case "group": return new GroupElement(Str(e, "title"), Nested(ref count));
            case "divider": return new DividerElement();
            case "heading": return new HeadingElement(Str(e, "text"), Int(e, "level", 1));
            case "text": return new TextElement(Spans(e));
            case "list": return new ListElement(Strings(e, "items"));
            case "table":
                // Each row must be an array of cells; a JSON null cell becomes "", and a numeric
                // cell throws InvalidOperationException.
                return new TableElement(e.TryGetProperty("rows", out var rows)
                    ? rows.EnumerateArray().Select(r =>
                    {
                        var cells = new List<string>();
                        cells.AddRange(r.EnumerateArray().Select(c => c.GetString() ?? ""));
                        return (IReadOnlyList<string>)cells;
                    }).ToList()
                    : [], Bool(e, "header"));
            case "progress": return new ProgressElement(Int(e, "percent", 0), Str(e, "label"));
            // A missing "data" reads as "", which decodes to zero bytes. Only a bad base64 string
            // is reported, with the message replaced.
            case "image":
                byte[] data;
                try
                {
                    data = Convert.FromBase64String(Str(e, "data"));
                }
                catch (FormatException)
                {
                    throw new FormatException("Image data is base64.");
                }

                return new ImageElement(data, Str(e, "alt"));
            case "link": return new LinkElement(Str(e, "text"), Str(e, "url"));
            case "textbox":
                return new TextBoxElement(Str(e, "id"), Str(e, "label"),
                    Str(e, "value"), Str(e, "placeholder"),
                    Bool(e, "multiline"), Bool(e, "password"), Int(e, "maxLength", 4000));
            case "number":
                return new NumberElement(Str(e, "id"), Str(e, "label"),
                    Long(e, "value", 0), Long(e, "min", long.MinValue), Long(e, "max", long.MaxValue));
            case "checkbox": return new CheckboxElement(Str(e, "id"), Str(e, "label"), Bool(e, "checked"), false);
            case "toggle": return new CheckboxElement(Str(e, "id"), Str(e, "label"), Bool(e, "checked"), true);
            case "choice":
                // An option is either a bare string, used as both value and label, or an object
                // whose empty or missing label falls back to its value.
                var options = e.TryGetProperty("options", out var optionsJson)
                    ? optionsJson.EnumerateArray().Select(o => o.ValueKind == JsonValueKind.String
                        ? new ChoiceOption(o.GetString(), o.GetString())
                        : new ChoiceOption(Str(o, "value"), Str(o, "label").Length > 0 ? Str(o, "label") : Str(o, "value"))).ToList()
                    : [];
                return new ChoiceElement(Str(e, "id"), Str(e, "label"), options, Str(e, "selected"), Bool(e, "dropdown"));
            case "button":
                // A missing style reads as "" and maps to Normal; any other unknown name stops the
                // parse.
                var style = Str(e, "style") switch
                {
                    "" or "normal" => ButtonStyle.Normal,
                    "primary" => ButtonStyle.Primary,
                    "danger" => ButtonStyle.Danger,
                    var s => throw new FormatException("Unknown button style \"" + s + "\".")
                };
                return new ButtonElement(Str(e, "id"), Str(e, "text"), style);
            default: throw new FormatException("Unknown element type \"" + kind + "\".");
        }

        // The local function takes the count as a parameter because C# doesn't let a local
        // function capture a ref parameter; it still captures e and depth.
        List<ScreenElement> Nested(ref int counted) =>
            e.TryGetProperty("children", out var ch) ? Children(ch, depth + 1, ref counted) : [];
    }

    /// <summary>
    /// A text element's text: a string (in the element's style), or a list of spans, each a string or an
    /// object with its own text and style.
    /// </summary>
    private static List<TextSpan> Spans(JsonElement e)
    {
        if (!e.TryGetProperty("text", out var text)) return [];
        // A plain string becomes one span styled by the element's "style"; an array styles each
        // object span by its own "style", and bare strings in it are plain.
        if (text.ValueKind == JsonValueKind.String) return [new TextSpan(text.GetString(), StyleOf(Str(e, "style")))];
        return text.EnumerateArray().Select(s => s.ValueKind == JsonValueKind.String
            ? new TextSpan(s.GetString(), TextStyle.Plain)
            : new TextSpan(Str(s, "text"), StyleOf(Str(s, "style")))).ToList();
    }

    /// <summary>
    /// "" (no style given) counts as plain.
    /// </summary>
    private static TextStyle StyleOf(string style) => style switch
    {
        "" or "plain" => TextStyle.Plain,
        "bold" => TextStyle.Bold,
        "italic" => TextStyle.Italic,
        "code" => TextStyle.Code,
        var s => throw new FormatException("Unknown text style \"" + s + "\".")
    };

    /// <summary>
    /// A missing property or a JSON null reads as ""; a number or other non-string throws
    /// InvalidOperationException through GetString.
    /// </summary>
    private static string Str(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return "";
        return v.GetString() ?? "";
    }

    /// <summary>
    /// Only a literal JSON true counts: false, a missing property, or the string "true" all give
    /// false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// If the property is present it must be a number that fits; JSON null or a string throws, and
    /// only a missing property falls back.
    /// </summary>
    private static int Int(JsonElement e, string name, int fallback) => e.TryGetProperty(name, out var v) ? v.GetInt32() : fallback;

    private static long Long(JsonElement e, string name, long fallback) => e.TryGetProperty(name, out var v) ? v.GetInt64() : fallback;

    private static List<string> Strings(JsonElement e, string name) => e.TryGetProperty(name, out var v)
        ? v.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
        : [];
}
