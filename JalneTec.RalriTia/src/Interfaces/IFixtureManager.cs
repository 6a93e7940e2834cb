using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

public interface IFixtureManager
{
    /// <summary>Every fixture instance with its personality and current DMX values.</summary>
    IEnumerable<(FixtureInstance Instance, FixtureControlData Data)> GetAllFixtureControlDataWithInstances();
}
