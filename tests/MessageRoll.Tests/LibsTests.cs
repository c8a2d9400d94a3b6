/*
 * Checks the Libs text helpers and CurrentApp's one-instance-per-name check.
 */
using ControlLibrary;

namespace MessageRoll.Tests;

public class LibsTests
{
    [Fact]
    public void GetText_TakesTextBetweenFirstStartAndNextEnd()
    {
        // Takes the first start marker and the first end after it; on failure the text is empty.
        Assert.True(Libs.GetText(out var text, "a<b>one</b><b>two</b>", "<b>", "</b>"));
        Assert.Equal("one", text);
        Assert.False(Libs.GetText(out text, "no marker", "<b>", "</b>"));
        Assert.Equal("", text);
        // An end marker before the start is not paired with it.
        Assert.False(Libs.GetText(out text, "end</b> before <b>start", "<b>", "</b>"));
        Assert.Equal("", text);
    }

    [Fact]
    public void CheckValue_ReadsBackWrittenValues_EmptyStringsToo_AndKeepsCurrentOtherwise()
    {
        // Values are written with interpolation and read back in the type of the current value.
        Assert.Equal(42, Libs.CheckValue($"{42}", 7));
        Assert.True(Libs.CheckValue($"{true}", false));
        Assert.Equal(1.5, Libs.CheckValue($"{1.5}", 0.0));
        Assert.Equal(new Version(6, 9), Libs.CheckValue($"{new Version(6, 9)}", new Version()));
        Assert.Equal("text", Libs.CheckValue("text", "old"));
        // Unparsable or empty text keeps the current value for non-string types, but a string
        // takes the empty text.
        Assert.Equal(7, Libs.CheckValue("seven", 7));
        Assert.Equal(7, Libs.CheckValue("", 7));
        Assert.Equal("", Libs.CheckValue("", "old"));
    }

    [Fact]
    public void LineBreak_WrapsAtWidth_AndStopsAtLines()
    {
        Assert.Equal("abc\ndef\ng", Libs.LineBreak("abcdefg", 3, 10));
        // The line limit drops the rest: width 2 and two lines keep "ab\ncd".
        Assert.Equal("ab\ncd", Libs.LineBreak("abcdefgh", 2, 2));
        Assert.Equal("short", Libs.LineBreak("short", 30, 10));
    }
}

public class CurrentAppTests
{
    [Fact]
    public void CheckCurrent_OneInstancePerName_UntilClosed()
    {
        // A fresh name keeps earlier runs and other processes from holding it.
        string name = "MessageRollTest" + Guid.NewGuid().ToString("N");
        var first = new CurrentApp();
        Assert.True(first.CheckCurrent(name, "", false));
        Assert.False(new CurrentApp().CheckCurrent(name, "", false));
        var other = new CurrentApp();
        Assert.True(other.CheckCurrent(name + "Other", "", false));
        // Closing releases the name, so a new instance can take it again.
        other.Close();
        first.Close();
        var again = new CurrentApp();
        Assert.True(again.CheckCurrent(name, "", false));
        again.Close();
    }
}
