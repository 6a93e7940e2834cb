using System.Globalization;
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Services;

/// <summary>A run of slot ids in a CueSlotRemap spec and the run it moves to.</summary>
/// <param name="SourceFirst">The first slot id of the run as it appears in the library.</param>
/// <param name="SourceLast">The last slot id of the run.</param>
/// <param name="TargetFirst">The slot id the run's first id moves to.</param>
public sealed record CueSlotRemapRule(int SourceFirst, int SourceLast, int TargetFirst)
{
  /// <summary>How many slot ids the run covers.</summary>
  public int Count => SourceLast - SourceFirst + 1;

  /// <summary>The slot id the run's last id moves to.</summary>
  public int TargetLast => TargetFirst + Count - 1;

  /// <summary>
  /// A one-id run is written without a range ("87&gt;3"), so Format's output parses back to the
  /// same rules.
  /// </summary>
  public override string ToString() =>
    string.Create(CultureInfo.InvariantCulture,
      $"{(SourceFirst == SourceLast ? SourceFirst.ToString(CultureInfo.InvariantCulture) : string.Create(CultureInfo.InvariantCulture, $"{SourceFirst}-{SourceLast}"))}>{TargetFirst}");
}

/// <summary>
/// The slot id mapping rule the operator writes when merging a cue folder exported from one
/// console into another's library - "1-4>205,101-140>301,87>3" reads as: slot ids 1-4
/// move to 205-208, 101-140 to 301-340, and 87 to 3.
/// </summary>
/// <remarks>
/// Parsing and validation only - no library types and no file IO, so it unit-tests on its own.
/// <see cref="BuildMapping(IReadOnlyList{CueSlotRemapRule}, IEnumerable{int})"/> applies a
/// parsed rule set to the slot ids a library actually holds.
/// </remarks>
public static class CueSlotRemap
{
  /// <summary>The highest slot id a target run may end on.</summary>
  public const int MaxSlotId = 63_999;

  /// <summary>
  /// Rules in the order written. Whitespace around tokens is ignored; an empty middle
  /// token - "1-24>85,,101-140>301" - is rejected, so a doubled comma cannot silently end
  /// the list; only a trailing comma ("1-24>85,101-140>301,") is accepted.
  /// </summary>
  /// <exception cref="UserFacingException">Empty spec, malformed token, reversed/out-of-range run, overlapping source runs or slot ids - naming the offending rule.</exception>
  public static IReadOnlyList<CueSlotRemapRule> Parse(string text)
  {
    if (string.IsNullOrWhiteSpace(text))
      throw new UserFacingException("Slot id mapping: the mapping is empty");

    // A semicolon separates rules just as a comma does.
    string[] tokens = text.Split(',', ';');
    List<CueSlotRemapRule> rules = new();
    for (int i = 0; i < tokens.Length; i++)
    {
      string token = tokens[i].Trim();
      // The i == 0 test also rejects a leading separator, as in ",1>2".
      if (token.Length == 0)
      {
        // Only a trailing comma/semicolon ends the list; a doubled comma inside it is an
        // error, so it cannot silently drop the rules after it.
        if (i != tokens.Length - 1 || i == 0)
          throw new UserFacingException($"Slot id mapping: rule {i + 1} is empty");
        continue;
      }

      rules.Add(ParseRule(token, i + 1));
    }

    // After sorting by first id, two runs overlap only if a run starts at or before the previous
    // run's last id. "1-4>205,3>9" fails on 3. Target runs are not compared here; BuildMapping
    // checks clashes over the ids in use.
    List<CueSlotRemapRule> ordered = rules.OrderBy(x => x.SourceFirst).ToList();
    for (int i = 1; i < ordered.Count; i++)
    {
      if (ordered[i].SourceFirst <= ordered[i - 1].SourceLast)
        throw new UserFacingException($"Slot id mapping: slot id {ordered[i].SourceFirst} is in more than one rule");
    }

    // The rules come back in the order written, not sorted.
    return rules;
  }

  /// <summary>"101-140>301" or "87>3".</summary>
  private static CueSlotRemapRule ParseRule(string text, int number)
  {
    string prefix = $"Slot id mapping: rule {number} ('{text}')";
    // "1>2>3" gives three sides and "87" gives one; both are rejected.
    string[] sides = text.Split('>');
    if (sides.Length != 2)
      throw new UserFacingException($"{prefix}: expected one '>' between the slot ids and where they go, like 1-4>205");

    // "-5" splits into "" and "5", so it fails as a missing slot id rather than a negative one.
    string[] source = sides[0].Split('-');
    if (source.Length > 2)
      throw new UserFacingException($"{prefix}: expected one slot id or a range, like 1-4");
    int first = ParseSlotId(source[0], prefix);
    int last = source.Length == 2 ? ParseSlotId(source[1], prefix) : first;
    int target = ParseSlotId(sides[1], prefix);

    if (last < first)
      throw new UserFacingException($"{prefix}: the range ends before it starts");

    CueSlotRemapRule rule = new(first, last, target);
    // Each id is at most 63,999, so this sum cannot overflow int. "1-4>63998" ends at 64001 and is
    // rejected.
    if (rule.TargetLast > MaxSlotId)
      throw new UserFacingException($"{prefix}: the last slot id would be {rule.TargetLast}, above the highest slot id {MaxSlotId}");
    return rule;
  }

  private static int ParseSlotId(string text, string prefix)
  {
    string value = text.Trim();
    if (value.Length == 0)
      throw new UserFacingException($"{prefix}: a slot id is missing");
    // NumberStyles.None allows digits only, so "+5" is refused. A value beyond int range also
    // fails here, as not a slot id.
    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int id))
      throw new UserFacingException($"{prefix}: '{value}' is not a slot id");
    // 0 is not a slot id.
    if (id is < 1 or > MaxSlotId)
      throw new UserFacingException($"{prefix}: slot id {id} is out of range (1-{MaxSlotId})");
    return id;
  }

  /// <summary>Back to the spec's form - ascending runs, a single id where the first and last id are equal.</summary>
  public static string Format(IEnumerable<CueSlotRemapRule> rules) =>
    string.Join(",", rules.OrderBy(x => x.SourceFirst).Select(x => x.ToString()));

  /// <summary>
  /// The mapping to apply over the slot ids a library actually holds - only some ids of a
  /// rule's source run need to exist, and a target may be an id the library already holds
  /// if that id moves away too, but the final mapping must leave no two slot ids on one target.
  /// </summary>
  /// <remarks>
  /// A rule that matches no used slot id is rejected rather than silently ignored, so a typo
  /// surfaces before anything moves. Unchanged ids are left out of the mapping.
  /// </remarks>
  /// <exception cref="UserFacingException">A rule matched no slot id, the mapping moves nothing, or two slot ids would end up on the same target.</exception>
  public static Dictionary<int, int> BuildMapping(IReadOnlyList<CueSlotRemapRule> rules, IEnumerable<int> usedSlotIds)
  {
    // Duplicate input ids are removed so one id cannot clash with itself below. The sorted order
    // keeps the clash message stable.
    List<int> used = usedSlotIds.Distinct().Order().ToList();
    Dictionary<int, int> mapping = new();
    foreach (CueSlotRemapRule rule in rules)
    {
      bool matched = false;
      foreach (int id in used)
      {
        if (id < rule.SourceFirst || id > rule.SourceLast)
          continue;
        matched = true;
        // A no-op id keeps its own spot; the collision check below still requires no two may end onto
        // one spot.
        int target = rule.TargetFirst + (id - rule.SourceFirst);
        // An id that maps to itself, as with "5>5", is left out of the mapping.
        if (target != id)
          mapping[id] = target;
      }

      if (!matched)
        throw new UserFacingException($"Slot id mapping: the cue has no slot id in rule '{rule}'");
    }

    // A mapping whose rules all map ids onto themselves is refused.
    if (mapping.Count == 0)
      throw new UserFacingException("Slot id mapping: the mapping does not change any slot id");

    // Two different ids landing on the same id would decide merge outcomes by which got
    // copied last - refused with both ids, so the operator sees the clash.
    Dictionary<int, int> targetToSource = new();
    foreach (int id in used)
    {
      // Ids no rule moves stay in place, so moving onto a staying id clashes. With ids 1 and 2,
      // "1>2" fails, while "1>2,2>3" passes.
      int target = mapping.GetValueOrDefault(id, id);
      if (!targetToSource.TryAdd(target, id))
        throw new UserFacingException($"Slot id mapping: slot ids {targetToSource[target]} and {id} would both end up on slot id {target}");
    }

    return mapping;
  }
}
