/*
 * Checks the Json helper in three ways: writing and parsing nested objects and arrays, walking a
 * path of keys to a typed value, and rejecting malformed text with FormatException from Parse and
 * false from TryParse.
 */
using System;
using System.Collections.Generic;
using Ralvenor.Core;
using Xunit;

public class JsonTests
{
    [Fact]
    public void NestedObjectsRoundTripWithNumbersAsDoubleAndEscapes()
    {
        var text = Json.Write(Json.Obj("a", new List<object> { 1, 2.5, "x\"y\n\u0001", null, true },
                                       "b", Json.Obj("c", Json.Obj("d", -3e-2))));
        // Numbers are written in shortest form, so 1 stays 1 and -3e-2 becomes -0.03. Quotes and
        // newlines get backslash escapes, and other control characters get u-escapes.
        Assert.Equal("{\"a\":[1,2.5,\"x\\\"y\\n\\u0001\",null,true],\"b\":{\"c\":{\"d\":-0.03}}}", text);
        var back = Json.Parse(text);
        // Every number parses back as a double, so 1 comes back as 1.0.
        Assert.Equal(1.0, Json.Arr(back, "a")[0]);
        Assert.Equal("x\"y\n\u0001", Json.Arr(back, "a")[2]);
        Assert.Equal(-0.03, Json.Num(back, "b", "c", "d"));
        Assert.Equal(text, Json.Write(back));
        Assert.Equal(Json.Write(back), Json.Write(Json.Parse(Json.Pretty(back))));
        // A surrogate pair of escapes decodes into one character beyond the basic plane.
        Assert.Equal("é😀", Json.Parse("\"\\u00e9\\ud83d\\ude00\""));
    }

    [Fact]
    public void PathWalkingGivesNullWhereAStepIsMissingOrOfAnotherType()
    {
        var v = Json.Parse("{\"a\":{\"b\":\"s\",\"n\":4,\"t\":true,\"l\":[1]}}");
        // A step of the wrong type gives null, and Bool gives false, rather than throwing.
        Assert.Null(Json.Str(v, "a", "n"));
        Assert.Null(Json.Num(v, "a", "b"));
        Assert.Null(Json.Get(v, "a", "b", "c"));
        Assert.Null(Json.Arr(v, "a", "b"));
        Assert.False(Json.Bool(v, "a", "n"));
        Assert.True(Json.Bool(v, "a", "t"));
        Assert.Equal(3.0, Json.Num(Json.Obj("n", 3), "n"));
        Assert.Single(Json.Arr(Json.Arr(v, "a", "l")));
        Assert.Null(Json.Arr(5.0));
    }

    /// <summary>
    /// Each row breaks one rule: a trailing comma, a missing comma, an unclosed string, a leading
    /// zero, text after the value, no text at all, and a cut-off literal.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":1,}")]
    [InlineData("[1 2]")]
    [InlineData("\"open")]
    [InlineData("01")]
    [InlineData("{} x")]
    [InlineData("")]
    [InlineData("tru")]
    public void BadTextThrowsFormatException(string text)
    {
        Assert.Throws<FormatException>(() => Json.Parse(text));
        Assert.False(Json.TryParse(text, out _));
    }
}
