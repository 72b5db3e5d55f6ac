// The atlas names' rules.
using SolreTec.PortalAtlas;
using Xunit;

namespace PortalAtlas.Tests;

public class AtlasDataTests
{
    [Fact]
    public void UnnamedEntriesInDifferentBiomesWithTheSameNumberShowDifferentNames()
    {
        var data = new AtlasWorldData();
        var meadow = data.Assign("1:1", "Meadows", 0, null);
        var swamp = data.Assign("1:2", "Swamp", 0, null);
        // Both first entries get number 1, so only the biome suffix tells their names apart.
        Assert.Equal((1, 1), (meadow.number, swamp.number));
        Assert.Equal("Atlas-001 (Meadows)", meadow.Display);
        Assert.Equal("Atlas-001 (Swamp)", swamp.Display);
        // WithBiome leaves a name that already ends in its biome unchanged, so the suffix is never
        // doubled.
        Assert.Equal(meadow.Display, AtlasWorldData.WithBiome(meadow.Display, meadow.biome));
    }
}
