using System.Linq;
using AshForge.ModLoader;
using Xunit;

namespace RankAndFile.Tests;

/// The start: the loader constructs the mod, Init registers its parts, and the schedules run.
public class StartTests
{
    public StartTests() => Game.Fresh();

    [Fact]
    public void InitRegistersItsPartsAndTheSchedulesRun()
    {
        var mod = Game.Session.Mod;
        Assert.NotNull(mod);
        Assert.Contains("init (id=", Game.BootLog);
        Assert.DoesNotContain("not installed", Game.BootLog);
        Assert.Equal(11, mod.SaveSlotCount);
        Assert.Equal(18, mod.ScheduleCount);
        Assert.Equal(6, mod.SubscriptionCount);
        Assert.Equal(48, DevMenu.Commands.Count(c => c.Category == "Rank and File"));
        string run = Game.Run("tick 1200");
        Assert.DoesNotContain("Exception", run);
    }
}
