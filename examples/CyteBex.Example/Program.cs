using System.Globalization;
using CyteBex.Core.Abstractions;
using CyteBex.Core.Decisioning;
using CyteBex.Core.Detection;
using CyteBex.Core.Events;
using CyteBex.Core.Learning;

// From a detection to a verdict: the indicator model and the learner, fused, then the tier.
const string Usage =
    "usage: CyteBex.Example <ThreatIndicator> <entity> [name=number ...] [outcome=<DecisionOutcome>]";

if (args.Length < 2 || !Enum.TryParse(args[0], out ThreatIndicator indicator) || !Enum.IsDefined(indicator))
{
    return Fail($"'{args.FirstOrDefault()}' is not a threat indicator");
}

var features = new Dictionary<string, double>(StringComparer.Ordinal);
DecisionOutcome? outcome = null;
foreach (var argument in args.Skip(2))
{
    var (name, value) = argument.IndexOf('=') is > 0 and var at
        ? (argument[..at], argument[(at + 1)..])
        : (argument, string.Empty);
    if (name == "outcome")
    {
        if (!Enum.TryParse(value, out DecisionOutcome parsed) || !Enum.IsDefined(parsed))
        {
            return Fail($"'{value}' is not a decision outcome");
        }
        outcome = parsed;
    }
    else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
    {
        features[name] = number;
    }
    else
    {
        return Fail($"'{argument}' is not name=number");
    }
}

var dataFolder = Path.GetDirectoryName(DecisionWeightsStore.DefaultPath)!;
var engine = new DecisionEngine(new DecisionWeightsStore());
using var learner = new HawkSenseLearner(new PatternOfLifeStore(new ThisMachine(), new ThisUser(dataFolder)));
var fusing = new FusingDecisionEngine(engine, learner);

var verdict = fusing.Evaluate(indicator, features, new LearningContext(LearnedEntityKind.RemoteHost, args[1]));
var explanation = ThreatKnowledgeBase.For(indicator);
Console.WriteLine($"{indicator} from {args[1]}: score {verdict.Score:0.0}, tier {fusing.ActionFor(verdict.DecisionId)}");
Console.WriteLine($"reasons: {string.Join(", ", verdict.Reasons)}");
Console.WriteLine(explanation.Headline);
Console.WriteLine($"recommended: {explanation.Recommendation}");

if (outcome is { } reported)
{
    fusing.ReportOutcome(verdict.DecisionId, reported);
    Console.WriteLine($"reported {reported}; the next run starts from it");
}
return 0;

static int Fail(string problem)
{
    Console.Error.WriteLine($"{problem}; {Usage}");
    return 2;
}

/// <summary>The machine's own name identifies it.</summary>
internal sealed class ThisMachine : IMachineIdentity
{
    public string Id => Environment.MachineName;
}

/// <summary>The user's home, and the folder the decision weights live in.</summary>
internal sealed class ThisUser(string dataFolder) : IUserProfile
{
    public string HomeDirectory => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public IReadOnlyList<string> WatchedDirectories => [];
    public string ProductDataDirectory => dataFolder;
}
