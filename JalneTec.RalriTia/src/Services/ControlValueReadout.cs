using System;
using System.Globalization;
using JalneTec.RalriTia.Models;

namespace JalneTec.RalriTia.Services
{
  /// <summary>
  /// Shared readout formatting for a cue entry's <see cref="ControlValueStatus"/>.
  /// </summary>
  public static class ControlValueReadout
  {
    /// <summary>
    /// The fixed formatting culture, a clone of <see cref="CultureInfo.InvariantCulture"/>. Its
    /// <see cref="NumberFormatInfo.PercentPositivePattern"/> is 1, so a '%' placeholder
    /// formats "100%" rather than Invariant's "100 %".
    /// </summary>
    public static readonly CultureInfo FormatCulture = CreateFormatCulture();

    private static CultureInfo CreateFormatCulture()
    {
      // InvariantCulture is read-only, so setting its patterns throws; the clone is writable.
      CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
      culture.NumberFormat.PercentPositivePattern = 1;
      // Negative pattern 1 puts the sign first with no space, so -0.5 with a '%' placeholder
      // formats "-50%".
      culture.NumberFormat.PercentNegativePattern = 1;
      return culture;
    }

    /// <summary>
    /// Label text for an entry's control value:
    /// Level - the percentage ("50%"), Toggle - "Off"/"On", Selector - the choice name,
    /// Counter - the number. No status, or a kind not recognised here, gives an empty text.
    /// <see cref="ControlValueReadout.Format"/> applies the same formatting to an
    /// operator-defined format string.
    /// </summary>
    public static string Text(ControlValueStatus status)
    {
      if (status == null || !status.HasValue)
        return string.Empty;
      switch (status.Kind?.ToUpperInvariant())
      {
        case "LEVEL":
          // Value is a fraction and Math.Round rounds halves to even: 0.5 gives "50%", 0.125 gives
          // "12%".
          return Math.Round(status.Value * 100).ToString(CultureInfo.InvariantCulture) + "%";
        case "TOGGLE":
          // Any non-zero value, negative included, reads as on.
          return status.Value != 0d ? "On" : "Off";
        case "SELECTOR":
          return status.ChoiceName ?? string.Empty;
        case "COUNTER":
          return status.Number?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// Formats with both the raw value and the <see cref="Text"/> form, so one template
    /// serves every kind. The format is .NET composite format syntax, formatted with
    /// <see cref="FormatCulture"/>, so a '%' placeholder formats "100%" rather than
    /// Invariant's "100 %". '{1}' is the <see cref="Text"/> form; '{0}' is the raw value:
    /// the level as a double, "On"/"Off" for a toggle, the choice name for a selector, the
    /// number for a counter. A toggle whose format holds a pipe, such as 'On|Off', shows the
    /// text before the pipe when on and the text after it when off. A malformed format shows
    /// the default text, as does no status.
    /// </summary>
    public static string Format(ControlValueStatus status, string format)
    {
      string text = Text(status);
      if (string.IsNullOrWhiteSpace(format) || status == null || !status.HasValue)
        return text;
      // This returns before string.Format, so braces in a pipe format show as written. Only the
      // first pipe splits: "On|Off|X" when off shows "Off|X".
      if (string.Equals(status.Kind, "TOGGLE", StringComparison.OrdinalIgnoreCase)
        && format.Contains('|'))
      {
        int pipe = format.IndexOf('|');
        return (status.Value != 0d
          ? format.Substring(0, pipe) : format.Substring(pipe + 1)).Trim();
      }
      // A counter with no number passes 0 as '{0}', while its '{1}' text is empty.
      object argument = status.Kind?.ToUpperInvariant() switch {
        "LEVEL" => status.Value,
        "TOGGLE" => status.Value != 0d ? "On" : "Off",
        "SELECTOR" => status.ChoiceName ?? string.Empty,
        "COUNTER" => status.Number.GetValueOrDefault(),
        _ => status.Value
      };
      try
      {
        // A placeholder index above 1, such as "{2}", or an unbalanced brace throws
        // FormatException here.
        return string.Format(FormatCulture, format, argument, text).Trim();
      }
      catch (FormatException)
      {
        return text;
      }
    }
  }
}
