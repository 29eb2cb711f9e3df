using System.Text.Json;
using IxveLor.Contracts.Json;
using Xunit;

namespace IxveLor.Tests.Contracts;

public class JsonCanonicalizerTests
{
    [Fact]
    public void Same_data_in_any_layout_gives_one_text()
    {
        string a = "{ \"b\": [1, 2.50, 1E3, true, null], \"a\": { \"y\": \"x\\u0041\", \"x\": -0.0 } }";
        string b = "{\"a\":{\"x\":0,\"y\":\"xA\"},\"b\":[1.0,2.5,1000,true,null]}";

        Assert.Equal("{\"a\":{\"x\":0,\"y\":\"xA\"},\"b\":[1,2.5,1000,true,null]}", JsonCanonicalizer.Canonicalize(a));
        Assert.Equal(JsonCanonicalizer.Canonicalize(a), JsonCanonicalizer.Canonicalize(b));
    }

    [Fact]
    public void Numbers_and_strings_follow_the_canonical_forms()
    {
        Assert.Equal("[1e+21,100000000000000000000,0.000001,1e-7,-1.5e-10,123.456]",
            JsonCanonicalizer.Canonicalize("[1e21, 1e20, 0.000001, 0.0000001, -1.5e-10, 123.4560]"));
        // Non-ASCII stays raw, control characters take the short or \u00xx escape, "/" stays bare.
        Assert.Equal("\"é/\\n\\u001f\\\"\"", JsonCanonicalizer.Canonicalize("\"\\u00e9\\/\\n\\u001F\\\"\""));
        // Member names are ordered by UTF-16 code units, so upper case sorts before lower case.
        Assert.Equal("{\"B\":1,\"a\":2}", JsonCanonicalizer.Canonicalize("{\"a\":2,\"B\":1}"));
    }

    [Fact]
    public void Text_that_is_not_json_is_refused()
    {
        Assert.ThrowsAny<JsonException>(() => JsonCanonicalizer.Canonicalize("{\"a\":"));
    }
}
