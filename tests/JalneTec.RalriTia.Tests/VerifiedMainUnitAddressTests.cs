/*
 * Checks VerifiedMainUnitAddress.ForFile. When the second argument is empty or equals the third,
 * the same string comes back unchanged. Otherwise MainUnitAddress is rewritten to the third
 * argument, other values are kept, and a null third argument writes null.
 */
using JalneTec.RalriTia.Services;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Tests;

public class VerifiedMainUnitAddressTests
{
    private const string Json = "{\"MainUnitAddress\":\"10.0.0.9\",\"Gain\":1.50}";

    [Fact]
    public void Only_an_unverified_address_is_rewritten()
    {
        Assert.Same(Json, VerifiedMainUnitAddress.ForFile(Json, "10.0.0.9", "10.0.0.9"));
        Assert.Same(Json, VerifiedMainUnitAddress.ForFile(Json, "", "10.0.0.2"));

        var back = JObject.Parse(VerifiedMainUnitAddress.ForFile(Json, "10.0.0.9", "10.0.0.2"));
        Assert.Equal("10.0.0.2", (string)back["MainUnitAddress"]);
        Assert.Equal(1.5, (double)back["Gain"]);

        var none = JObject.Parse(VerifiedMainUnitAddress.ForFile(Json, "10.0.0.9", null));
        Assert.Equal(JTokenType.Null, none["MainUnitAddress"].Type);
    }
}
