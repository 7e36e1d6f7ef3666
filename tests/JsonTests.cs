using System.Collections;
using Xunit;

public class JsonTests
{
    [Fact]
    public void ParsesNestedValuesAndWritesThemBack()
    {
        var json = new JSon();
        Assert.True(json.ParseJson("{\"Music\": {\"Menu\": {\"Clips\": [\"a\", null, \"b\"], \"Decorators\": {\"c\": -6}}}, \"big\": 5000000000, \"on\": true}"));
        var menu = (Hashtable)((Hashtable)json.Table["Music"])["Menu"];
        Assert.Equal(new ArrayList { "a", null, "b" }, (ArrayList)menu["Clips"]);
        Assert.Equal(-6, ((Hashtable)menu["Decorators"])["c"]);
        Assert.Equal(5000000000L, json.Table["big"]);

        var again = new JSon();
        Assert.True(again.ParseJson(json.ToJson()));
        Assert.Equal(true, again.Table["on"]);
        Assert.Equal(-6, ((Hashtable)((Hashtable)((Hashtable)again.Table["Music"])["Menu"])["Decorators"])["c"]);
    }

    [Fact]
    public void RejectsMalformedText()
    {
        Assert.False(new JSon().ParseJson("{\"a\": [1, 2"));
    }
}
