using System;
using Xunit;
using Zalritor.UI;

namespace Zalritor.Tests.Lobby;

public class SimpleJsonTests
{
    [Fact]
    public void ReadsAPageCommandEnvelope()
    {
        var message = SimpleJson.Parse(
            "{\"method\":\"unity.ui.command\",\"params\":{\"command\":\"create-room\"," +
            "\"payload\":{\"mapIndex\":2.9,\"private\":true,\"roomName\":\"Tank \\\"Den\\\" \\u00e9\"}}}");

        Assert.Equal("unity.ui.command", message.GetString("method"));
        var parameters = message.GetObject("params");
        Assert.Equal("create-room", parameters.GetString("command"));
        Assert.Null(parameters.GetString("action"));
        var payload = parameters.GetObject("payload");
        Assert.Equal(2.9f, payload.GetFloat("mapIndex"));
        Assert.True(payload.GetBool("private"));
        Assert.Equal("Tank \"Den\" é", payload.GetString("roomName"));
        Assert.Null(payload.GetFloat("roomName"));
        Assert.Null(payload.GetBool("mapIndex"));
        Assert.Null(payload.GetObject("missing"));
    }

    [Theory]
    [InlineData("{\"keepDm\":true}", "keepDm", "true")]
    [InlineData("{\"keepDm\":false}", "keepDm", "false")]
    [InlineData("{\"rootId\":16777217}", "rootId", "16777217")]
    [InlineData("{\"rootId\":\"42\"}", "rootId", "42")]
    [InlineData("{\"rootId\":null}", "rootId", null)]
    [InlineData("{\"rootId\":{\"a\":1}}", "rootId", null)]
    [InlineData("{\"rootId\":[1]}", "rootId", null)]
    public void GetStringGivesScalarsAsTheirJsonText(string json, string key, string expected)
    {
        Assert.Equal(expected, SimpleJson.Parse(json).GetString(key));
    }

    [Theory]
    [InlineData("{\"a\":}")]
    [InlineData("{\"a\":1")]
    [InlineData("{\"a\":1} x")]
    [InlineData("{a:1}")]
    [InlineData("{\"a\":\"\\q\"}")]
    public void MalformedJsonThrows(string json)
    {
        Assert.Throws<FormatException>(() => SimpleJson.Parse(json));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("[1,2]")]
    [InlineData("\"text\"")]
    public void NoObjectGivesNull(string json)
    {
        Assert.Null(SimpleJson.Parse(json));
    }

    [Fact]
    public void QuoteEscapesWhatWouldBreakTheJson()
    {
        Assert.Equal("\"a\\\"b\\\\c\\nd\\u0001\"", SimpleJson.Quote("a\"b\\c\nd\u0001"));
        Assert.Equal("null", SimpleJson.Quote(null));
        Assert.Equal("x\"y\n", SimpleJson.Parse("{\"v\":" + SimpleJson.Quote("x\"y\n") + "}").GetString("v"));
    }
}
