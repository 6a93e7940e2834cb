using JalneTec.RalriTia.BusinessObject.Interfaces;

namespace JalneTec.RalriTia.BusinessObject;

public enum LicensedFeature
{
    LinkedUnits,
    Lighting,
}

public static class LicenseTiers
{
    /// <summary>
    /// A feature is licensed only by the unit's own licence. This part of the program has no way
    /// to install one, so it holds none and no feature is licensed.
    /// </summary>
    public static bool IsLicensed(IConfigManager configManager, LicensedFeature feature) => false;
}
