/*
 * Exercises the pattern-of-life learner and its store against a temporary folder that is made and
 * disposed with each test instance. NewStore builds a store for a named machine, so persisted data
 * can be checked on the machine that wrote it and on another one. LearnSteadyStream feeds sixty
 * readings, one minute apart, that cycle through 10, 11 and 12, giving a baseline for later
 * readings to be scored against. The other tests drive the store directly to check decay, pruning
 * and the text form of keys.
 */
using CyteBex.Core.Learning;

namespace CyteBex.Core.Tests;

public sealed class LearningTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);
    private static readonly EntityKey Host = EntityKey.ForRemoteHost("203.0.113.7");

    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private PatternOfLifeStore NewStore(string machine = "m1") =>
        new(new FixedMachine(machine), new FolderProfile(_folder.Root));

    private static Dictionary<string, double> Rate(double value) => new() { ["Rate"] = value };

    private static HawkSenseLearner LearnSteadyStream(PatternOfLifeStore store)
    {
        var learner = new HawkSenseLearner(store);
        for (var i = 0; i < 60; i++)
        {
            // i % 3 cycles the rate through 10, 11 and 12, so the mean settles near 11 with a
            // small spread, and that small spread is what makes 100 read as a huge z-score later.
            learner.Observe(Host.Kind, Host.Id, Rate(10 + i % 3), null, Start.AddMinutes(i));
        }
        return learner;
    }

    [Fact]
    public void FarOffValueReadsALargeZScoreAndLearnFalseLeavesTheProfile()
    {
        var store = NewStore();
        var learner = LearnSteadyStream(store);

        // With learn: false the reading is scored but not added, which is why the count stays at
        // 60 afterwards.
        var usual = learner.Observe(Host.Kind, Host.Id, Rate(11), null, Start.AddHours(2), learn: false);
        var spike = learner.Observe(Host.Kind, Host.Id, Rate(100), null, Start.AddHours(2), learn: false);

        Assert.True(usual.EntityZScoreMax < 2, $"usual z {usual.EntityZScoreMax}");
        Assert.True(spike.EntityZScoreMax > 50, $"spike z {spike.EntityZScoreMax}");
        Assert.Equal(60, spike.EntityObservations);
        Assert.Equal(60, store.TryGetProfile(Host)!.ObservationCount);
    }

    [Fact]
    public void PersistedStoreComesBackOnTheSameMachineOnly()
    {
        var store = NewStore();
        var learner = LearnSteadyStream(store);
        var before = store.TryGetProfile(Host)!;
        learner.EstablishBaseline(Start.AddDays(1));
        learner.Persist();

        var reloaded = NewStore();
        Assert.True(reloaded.HasBaseline);
        Assert.Equal(Start.AddDays(1), reloaded.BaselineAt);
        var profile = reloaded.TryGetProfile(Host)!;
        Assert.Equal(60, profile.ObservationCount);
        Assert.Equal(before.Metric("Rate")!.Mean, profile.Metric("Rate")!.Mean, 6);
        Assert.Equal(before.MedianOf("Rate"), profile.MedianOf("Rate"), 6);
        // The readings covered only the first hour after Start, so five hours later the reloaded
        // timing carries no weight.
        Assert.Equal(0, profile.TimingWeight(Start.AddHours(5)));

        var elsewhere = NewStore("m2");
        Assert.Equal(0, elsewhere.Count);
        Assert.False(elsewhere.HasBaseline);
        Assert.False(File.Exists(_folder.File("pattern-of-life.json")));
    }

    [Fact]
    public void TimingFadesUnderASteadyStream()
    {
        var store = NewStore();
        // 90 * 48 readings, one every 30 minutes, span ninety days.
        for (var i = 0; i < 90 * 48; i++)
        {
            store.Observe(Host, Rate(1), null, Start.AddMinutes(30 * i));
        }

        // Ninety days at a 30-day half-life keep well under half of the raw count.
        var timing = store.TryGetProfile(Host)!.Timing;
        Assert.True(timing.Total < timing.Count / 2, $"total {timing.Total} of {timing.Count}");
    }

    [Fact]
    public void PruneDropsEntitiesNotSeenSinceTheCutoff()
    {
        var store = NewStore();
        store.Observe(Host, Rate(1), null, Start);
        store.Observe(EntityKey.ForMachine(), Rate(1), null, Start.AddHours(1));

        // The host was last seen at Start, before the cutoff of Start plus 30 minutes; the machine
        // entity, seen an hour after Start, survives, so one entity is dropped and one remains.
        Assert.Equal(1, store.Prune(Start.AddMinutes(30)));
        Assert.Null(store.TryGetProfile(Host));
        Assert.Equal(1, store.Count);
    }

    [Fact]
    public void EntityKeyRoundTripsThroughText()
    {
        // Building the key trims spaces, lowercases the name and drops the trailing dot, as the
        // text form below shows.
        var key = EntityKey.ForDomain(" Example.COM. ");

        Assert.Equal("Domain/example.com", key.ToString());
        // Parsing splits at the first slash only, so an id with more slashes, such as an IPv6
        // prefix, stays whole.
        Assert.True(EntityKey.TryParse("RemoteHost/2001:db8::/64", out var parsed));
        Assert.Equal(new EntityKey(LearnedEntityKind.RemoteHost, "2001:db8::/64"), parsed);
        Assert.True(EntityKey.TryParse(key.ToString(), out var back));
        Assert.Equal(key, back);
        Assert.False(EntityKey.TryParse("Planet/x", out _));
        // An unknown kind or an empty id both fail to parse.
        Assert.False(EntityKey.TryParse("Domain/", out _));
    }
}
