using Newtonsoft.Json.Serialization;

namespace JalneTec.RalriTia.Common;

/// <summary>
/// Names in upper case, so Active is written ACTIVE.
/// </summary>
public class UpperCaseNamingStrategy : NamingStrategy
{
    protected override string ResolvePropertyName(string name) => name.ToUpperInvariant();
}
