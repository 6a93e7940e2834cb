using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using Microsoft.Extensions.Configuration;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The patched fixtures, from settings <c>Fixtures</c>. Their DMX values stay zero until the
/// output engine sets them.
/// </summary>
public class FixtureManager : IFixtureManager
{
    private sealed class FixtureSetting
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int Universe { get; set; }
        public int Address { get; set; }
        public List<string> Channels { get; set; } = [];
    }

    private readonly List<(FixtureInstance Instance, FixtureControlData Data)> fixtures;

    public FixtureManager(IConfiguration configuration)
    {
        fixtures = (configuration.GetSection("Fixtures").Get<List<FixtureSetting>>() ?? [])
            .Select(x => (
                new FixtureInstance { FixtureInstanceId = x.Id, Name = x.Name, Universe = x.Universe, Address = x.Address },
                new FixtureControlData { Personality = new FixturePersonality { Channels = x.Channels }, Values = new byte[x.Channels.Count] }))
            .ToList();
    }

    public IEnumerable<(FixtureInstance Instance, FixtureControlData Data)> GetAllFixtureControlDataWithInstances() => fixtures;
}
