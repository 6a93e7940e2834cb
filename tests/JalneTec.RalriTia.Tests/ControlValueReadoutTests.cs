/*
 * Checks ControlValueReadout.Format and Text on ControlValueStatus values: the kind picks the
 * default text, a format string can reshape it, and a status without a value reads as empty.
 */
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;

namespace JalneTec.RalriTia.Tests;

public class ControlValueReadoutTests
{
    /// <summary>
    /// Per the rows, the kind matches without regard to case and a toggle at -1 reads On. An
    /// unknown kind gives empty text, {1} repeats the default text, and {2} gives the default text
    /// too. With the toggle off, 'Open|Closed' gives its second part.
    /// </summary>
    [Theory]
    [InlineData("Level", 0.5, null, 0, "", "50%")]
    [InlineData("toggle", -1, null, 0, "", "On")]
    [InlineData("Selector", 0, "Warm", 0, "", "Warm")]
    [InlineData("Counter", 0, null, 7, "", "7")]
    [InlineData("Dial", 0.5, null, 0, "", "")]
    [InlineData("Level", 1, null, 0, "{0:P0} ({1})", "100% (100%)")]
    [InlineData("Toggle", 0, null, 0, "Open|Closed", "Closed")]
    [InlineData("Counter", 0, null, 3, "#{0}", "#3")]
    [InlineData("Level", 0.25, null, 0, "{2}", "25%")]
    public void Text_and_format_follow_the_kind(string kind, double value, string? choice, int number, string format, string expected)
    {
        var status = new ControlValueStatus { HasValue = true, Kind = kind, Value = value, ChoiceName = choice, Number = number };

        Assert.Equal(expected, ControlValueReadout.Format(status, format));
    }

    [Fact]
    public void No_value_gives_an_empty_text()
    {
        Assert.Equal("", ControlValueReadout.Format(new ControlValueStatus { Kind = "Level", Value = 1 }, "{0}"));
        Assert.Equal("", ControlValueReadout.Text(null));
    }
}
