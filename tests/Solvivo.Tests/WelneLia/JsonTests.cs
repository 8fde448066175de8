/*
 * Checks the BelmeBex Json helper. A parse and serialize round trip with one key added and then
 * removed must reproduce every original key and value. ParseObject must return null for
 * non-objects and throw on broken text.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using BelmeBex;
using Xunit;

public class JsonTests
{
    [Fact]
    public void A_rewritten_file_keeps_its_other_keys_and_numbers()
    {
        const string text = "{\"theme\":\"dark\",\"size\":12,\"ratio\":0.25,\"big\":12345678901234,\"on\":true,"
            + "\"none\":null,\"path\":\"C:\\\\Users\\\\a ✔\",\"mcpServers\":{\"other\":{\"args\":[\"-a\",1.5]}}}";
        Dictionary<string, object> config = Json.ParseObject(text);
        // Integers are parsed as long. The "big" value here is beyond the range of int.
        Assert.IsType<long>(config["size"]);
        ((Dictionary<string, object>)config["mcpServers"])["solvivo"] = new Dictionary<string, object> { ["command"] = "py" };
        JsonNode written = JsonNode.Parse(Json.Serialize(config));
        written["mcpServers"].AsObject().Remove("solvivo");
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(text), written));
    }

    [Fact]
    public void Null_and_non_objects()
    {
        Assert.Equal("null", Json.Serialize(null));
        Assert.Null(Json.ParseObject("[1, 2]"));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Json.ParseObject("{\"action\":"));
    }
}
