using CyteBex.Core.Decisioning;

namespace CyteBex.Core.Tests;

public sealed class AutonomyModeStoreTests
{
    [Fact]
    public void SavedModeLoadsBackAndMissingOrCorruptLoadsAutonomous()
    {
        using var folder = new TempFolder();
        var path = folder.File("autonomy.json");
        var store = new AutonomyModeStore(path);
        Assert.Equal(AutonomyMode.Autonomous, store.Load());

        store.Save(AutonomyMode.Advisory);
        Assert.Equal(AutonomyMode.Advisory, new AutonomyModeStore(path).Load());

        File.WriteAllText(path, "[1, 2");
        Assert.Equal(AutonomyMode.Autonomous, store.Load());
    }
}
