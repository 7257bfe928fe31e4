using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Files;
using Jaw.Core.Records;

namespace Jaw.Core.Worktrees;

/// One pending worktree change (§5.1-5): what the researcher did, recorded for the author to
/// accept or reject. Commanded by the researcher's session, so it needs no key material of
/// its own.
public sealed record WorktreeChange(WorktreeOp Op, byte[] Item, WorktreeItemType Type,
    byte[] Parent, string Name, FileAttachment? Content)
{
    /// The length of an item id. A create generates the new item's id here on the
    /// researcher's side (§5.1-5).
    public const int IdLength = 16;

    /// Longer names are refused: ordinary filesystems allow no more than 255 bytes, so
    /// import would fail mid-operation.
    public const int MaxNameBytes = 255;

    /// Whether `name` is acceptable as one path segment (§5.1-5): nonempty, short enough,
    /// not a single or double dot, without separators or control characters, and not blank
    /// at the ends. Dots anywhere else are fine.
    public static bool IsValidName(string name) =>
        name is { Length: > 0 } and not ("." or "..") &&
        System.Text.Encoding.UTF8.GetByteCount(name) <= MaxNameBytes &&
        name.Trim() == name &&
        !name.Any(c => c is '/' or '\\' || char.IsControl(c));

    /// Whether the fields agree with the operation (§5.1-5): a create names a file or a
    /// folder, an optional parent and a valid name; a move carries no type, an optional
    /// parent and a valid name; a content change carries only a valid attachment; any other
    /// operation carries nothing beyond its item. The item id is always sixteen bytes, a
    /// parent zero or sixteen, the operation defined, and only a created file may carry
    /// content.
    public bool IsValid => Item.Length == IdLength && Enum.IsDefined(Op) && Op switch
    {
        WorktreeOp.Create => Type is WorktreeItemType.File or WorktreeItemType.Folder
            && Parent.Length is 0 or IdLength && IsValidName(Name)
            && (Content is null || (Type == WorktreeItemType.File && Content.IsValid)),
        WorktreeOp.Move => Type == WorktreeItemType.None && Parent.Length is 0 or IdLength
            && IsValidName(Name) && Content is null,
        WorktreeOp.SetContent => Type == WorktreeItemType.None && Parent.Length == 0
            && Name.Length == 0 && Content is { } c && c.IsValid,
        _ => Type == WorktreeItemType.None && Parent.Length == 0 && Name.Length == 0
            && Content is null,
    };

    /// A create observation for a whole new item, with its new id already generated
    /// (§5.1-5). A file creation may carry its content.
    public static WorktreeChange NewItem(WorktreeItemType type, byte[] parent, string name,
        FileAttachment? content = null) =>
        new(WorktreeOp.Create, RandomNumberGenerator.GetBytes(IdLength), type, parent, name,
            content);

    /// An operation that names only the item it acts on.
    public static WorktreeChange Simple(WorktreeOp op, byte[] item) =>
        new(op, item, WorktreeItemType.None, [], "", null);

    /// Writes this change as a CBOR array (§5.1-6): operation, item (16 bytes), item type,
    /// parent (16 bytes, or zero for the top level), name, content (`FileAttachment` array,
    /// or null). Author, target file, and capture time are not fields.
    public void Write(CborWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        // Six fields in a fixed order. Read checks this same count and order, so adding or
        // reordering a field means changing both methods together.
        w.WriteStartArray(6);
        // Op and Type are written as their numeric enum values. Renumbering either enum changes
        // the meaning of changes already stored.
        w.WriteUInt32((uint)Op);
        w.WriteByteString(Item);
        w.WriteUInt32((uint)Type);
        w.WriteByteString(Parent);
        w.WriteTextString(Name);
        // Content that is absent becomes CBOR null, not an empty array. Read tells the two cases
        // apart by peeking for null.
        if (Content is null) w.WriteNull();
        else Content.Write(w);
        w.WriteEndArray();
    }

    /// Parses one change in the exact `Write` layout: a six-element array with unsigned
    /// integer operation and type, two byte strings, a text string, and null or a file
    /// attachment.
    public static WorktreeChange Read(CborReader r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Any array length other than six is rejected before a field is read, so a record written
        // in another layout fails here and not partway through.
        if (RecordEncoding.ReadArrayLength(r) != 6) throw new FormatException("Malformed worktree change.");
        // The number is cast without a range check. An undefined operation or type survives
        // parsing, and only IsValid reports it.
        var op = (WorktreeOp)r.ReadUInt32();
        var item = r.ReadByteString();
        var type = (WorktreeItemType)r.ReadUInt32();
        var parent = r.ReadByteString();
        var name = r.ReadTextString();
        FileAttachment? content = null;
        // A null here means no content. Anything else must parse as a FileAttachment or the read
        // throws.
        if (r.PeekState() == CborReaderState.Null) r.ReadNull();
        else content = FileAttachment.Read(r);
        // This confirms the array really ends after six elements.
        r.ReadEndArray();
        return new WorktreeChange(op, item, type, parent, name, content);
    }
}
