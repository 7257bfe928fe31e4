using Jaw.Core.Worktrees;

namespace Jaw.Tests.Core;

public class TextDocumentTests
{
    static readonly byte[] Base = new byte[32], A = Enumerable.Repeat((byte)1, 32).ToArray(), B = Enumerable.Repeat((byte)2, 32).ToArray();
    static readonly byte[] Session = new byte[16];

    [Fact]
    public void ConcurrentEditsConvergeInEitherOrder()
    {
        var a = new TextDocument("hello", Base); var b = new TextDocument("hello", Base);
        // Both insert at 2 (left children of the same 'l'), at the start and at the end; b deletes 'h'.
        var fromA = new[] { a.Insert(2, "XY", A, Session), a.Insert(0, "Z", A, Session) };
        var fromB = new[] { b.Insert(2, "Q", B, Session), b.Insert(6, "W", B, Session), b.Delete(0, 1, Session) };
        foreach (var e in fromB) Assert.True(a.Apply(e, B));
        foreach (var e in fromA) Assert.True(b.Apply(e, A));
        Assert.Equal(a.Text, b.Text);
        Assert.Equal("ZeXYQlloW", a.Text);
    }

    [Fact]
    public void ExportImportKeepsTextAndIdentities()
    {
        var a = new TextDocument("hello", Base);
        a.Insert(2, "XY", A, Session); a.Delete(0, 1, Session);
        var copy = TextDocument.Import(a.Export())!;
        Assert.Equal(a.Text, copy.Text);
        // An edit made on the original lands in the same place in the copy.
        Assert.True(copy.Apply(a.Insert(3, "!", B, Session), B));
        Assert.Equal(a.Text, copy.Text);
    }

    [Fact]
    public void TypingGoesOnAfterDeletedTextWasExportedTwice()
    {
        var a = new TextDocument("", Base);
        a.Insert(0, "abc", A, Session); a.Delete(2, 1, Session);
        // The second export keeps the deleted 'c' only as an alias; a new insert must not reuse its counter.
        var copy = TextDocument.Import(TextDocument.Import(a.Export())!.Export())!;
        Assert.NotEmpty(copy.Insert(2, "x", A, Session).Inserts);
        Assert.Equal("abx", copy.Text);
    }

    [Fact]
    public void SplitsOnlyAtCleanCuts()
    {
        var a = new TextDocument("ab\ncd", Base);
        Assert.False(a.IsCleanCut(a.AnchorAt(1))); // the first character
        var cut = a.AnchorAt(4);
        Assert.True(a.IsCleanCut(cut));
        var post = a.SplitAt(cut)!;
        Assert.Equal(("ab\n", "cd"), (a.Text, post.Text));
        a.Insert(3, "x", A, Session); post.Insert(0, "y", A, Session);
        Assert.Equal(("ab\nx", "ycd"), (a.Text, post.Text));
    }

    [Fact]
    public void RefusesACutWithAnEarlierCharacterUnderALaterOne()
    {
        var a = new TextDocument("ab\ncd", Base);
        a.Insert(3, "Z", A, Session); // left child of 'c': "ab\nZcd"
        Assert.False(a.IsCleanCut(a.AnchorAt(5))); // cutting before 'c' would strand 'Z'
        Assert.Null(a.SplitAt(a.AnchorAt(5)));
    }
}
