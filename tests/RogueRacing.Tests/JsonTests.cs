/*
 * Tests Json's parser and writer: a full round trip under a German culture, typed getters that
 * return the caller's default when a value is missing or of the wrong type, and malformed text
 * that must throw FormatException naming the character position. The round trip shows that numbers
 * are read and written the same way whatever the thread culture is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;
using ZenneVik.RogueRacing;

public class JsonTests
{
    [Fact]
    public void ParseAndStringifyRoundTrip()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE writes 51.5074 as 51,5074, so any culture-dependent number handling would fail
        // here. The finally block restores the culture for other tests.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            string text = "{\"id\":\"a\\\"b\\\\c\\n\\u00e9\",\"n\":-1.5e2,\"f\":51.5074,\"ok\":true,\"no\":false,\"none\":null,\"list\":[1,\"x\",{}],\"obj\":{\"k\":[]}}";
            var d = Json.Obj(Json.Parse(text));
            Assert.Equal("a\"b\\c\né", Json.Str(d, "id"));
            Assert.Equal(-150.0, Json.Num(d, "n"));
            Assert.True(Json.Bool(d, "ok"));
            Assert.False(Json.Bool(d, "no"));
            Assert.Null(Json.Get(d, "none", "fallback"));
            // Numbers are parsed as doubles, so the list holds 1.0 and not 1.
            Assert.Equal(new List<object> { 1.0, "x", new Dictionary<string, object>() }, Json.Arr(Json.Get(d, "list")));
            Assert.Empty(Json.Arr(Json.Get(Json.Obj(Json.Get(d, "obj")), "k")));
            Assert.Equal("{\"id\":\"a\\\"b\\\\c\\né\",\"n\":-150,\"f\":51.5074,\"ok\":true,\"no\":false,\"none\":null,\"list\":[1,\"x\",{}],\"obj\":{\"k\":[]}}", Json.Stringify(d));
            // A float 0.25f, an int and a List<string> are written as 0.25, 3 and a JSON array.
            Assert.Equal("{\"drivers\":[\"A\",\"B\"],\"f\":0.25,\"i\":3}", Json.Stringify(new Dictionary<string, object> { { "drivers", new List<string> { "A", "B" } }, { "f", 0.25f }, { "i", 3 } }));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void CallerDefaultsForMissingOrWrongValues()
    {
        Dictionary<string, object> none = null;
        var d = Json.Obj(Json.Parse("{\"s\":[1],\"n\":\"x\"}"));
        Assert.Equal("The test server is unavailable.", Json.Str(none, "message", "The test server is unavailable."));
        // A key holding an array gives "" from Str and a string gives 0 from Num: the wrong type
        // falls back like a missing key.
        Assert.Equal("", Json.Str(d, "s"));
        Assert.Equal(1, Json.Num(d, "round", 1));
        Assert.Equal(0, Json.Num(d, "n"));
        Assert.False(Json.Bool(none, "available"));
        // Obj of an array gives an empty dictionary rather than throwing.
        Assert.Empty(Json.Obj(Json.Parse("[1]")));
        Assert.Empty(Json.Arr(Json.Get(d, "missing", null)));
    }

    [Theory]
    [InlineData("", 0)]
    [InlineData("{\"a\":1,}", 7)]
    [InlineData("{\"a\" 1}", 5)]
    [InlineData("[1 2]", 3)]
    [InlineData("\"open", 0)]
    [InlineData("01", 0)]
    [InlineData("{} x", 3)]
    [InlineData("tru", 0)]
    [InlineData("\"\\q\"", 1)]
    public void MalformedTextThrowsWithPosition(string text, int position)
    {
        var error = Assert.Throws<FormatException>(() => Json.Parse(text));
        // The position is a zero-based index into the text: in {"a":1,} the closing brace after
        // the trailing comma is character 7.
        Assert.Contains("position " + position + ".", error.Message);
    }
}
