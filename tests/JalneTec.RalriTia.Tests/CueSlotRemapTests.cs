/*
 * Tests CueSlotRemap. Parse reads rules of a source id or range, '>', then a target. Format writes
 * them back, and BuildMapping turns rules plus the slot ids in use into an old-to-new dictionary.
 * Specs and mappings that cannot be applied are refused with a UserFacingException.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Services;

namespace JalneTec.RalriTia.Tests;

public class CueSlotRemapTests
{
    [Fact]
    public void A_spec_parses_formats_and_maps_the_ids_in_use()
    {
        // Semicolons and commas both separate rules, and surrounding spaces and a trailing
        // separator are accepted. Format sorts the rules by source and joins them with commas.
        var rules = CueSlotRemap.Parse(" 87>3 ; 1-4>205,");

        Assert.Equal("1-4>205,87>3", CueSlotRemap.Format(rules));
        // Only ids in use are mapped, and a repeated id only once: 1-4>205 sends 1 to 205 and 2 to
        // 206, and 3 and 4 are not in use.
        var mapping = CueSlotRemap.BuildMapping(rules, [2, 1, 87, 1]);
        Assert.Equal(new Dictionary<int, int> { [1] = 205, [2] = 206, [87] = 3 }, mapping);
    }

    /// <summary>
    /// An empty rule before or between others is refused and named by its position counted from 1,
    /// although the trailing one above was accepted.
    /// </summary>
    [Theory]
    [InlineData("1-24>85,,101-140>301", "rule 2 is empty")]
    [InlineData(",1>2", "rule 1 is empty")]
    [InlineData("1-4>205,3>9", "slot id 3 is in more than one rule")]
    [InlineData("4-1>9", "the range ends before it starts")]
    [InlineData("1-4>63998", "above the highest slot id")]
    [InlineData("1>2>3", "expected one '>'")]
    [InlineData("+5>2", "'+5' is not a slot id")]
    [InlineData("0>2", "out of range")]
    public void A_malformed_spec_is_refused_naming_the_rule(string spec, string message)
    {
        var error = Assert.Throws<UserFacingException>(() => CueSlotRemap.Parse(spec));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void A_mapping_that_lands_on_a_staying_id_or_matches_nothing_is_refused()
    {
        // 1>2 would move 1 onto 2, which stays, so it is refused. Adding 2>3 moves 2 away, and the
        // mapping holds two entries.
        var clash = Assert.Throws<UserFacingException>(() => CueSlotRemap.BuildMapping(CueSlotRemap.Parse("1>2"), [1, 2]));
        Assert.Contains("slot ids 1 and 2 would both end up on slot id 2", clash.Message);
        Assert.Equal(2, CueSlotRemap.BuildMapping(CueSlotRemap.Parse("1>2,2>3"), [1, 2]).Count);

        // A mapping that moves nothing is refused, whether no rule matches an id in use or the
        // rule maps an id to itself.
        Assert.Throws<UserFacingException>(() => CueSlotRemap.BuildMapping(CueSlotRemap.Parse("50>60"), [1]));
        Assert.Throws<UserFacingException>(() => CueSlotRemap.BuildMapping(CueSlotRemap.Parse("5>5"), [5]));
    }
}
