using CyteBex.Core.Learning;

namespace CyteBex.Core.Decisioning;

/// <summary>
/// Decides, for one detection, what to do when the user has not asked it to
/// ask. The question it answers is: given the calibrated prediction set for
/// this score, do we have enough confidence to act (or stay quiet) alone, or
/// do we stay honest about the uncertainty and ask?
/// <para>
/// A clear threat is acted on only when the rules would act on it anyway;
/// otherwise it is left to the user. A clearly benign, low-scoring verdict is
/// only watched. Everything else is asked.
/// </para>
/// </summary>
public sealed class AutonomousPolicy
{
    private readonly ConformalGate _gate;
    private readonly Lock _lock = new();
    private AutonomyMode _mode;

    /// <summary>A verdict below this score is unambiguous enough to log without asking.</summary>
    private const double WatchScoreCeiling = 30;

    public AutonomousPolicy(AutonomyMode mode = AutonomyMode.Autonomous, ConformalGate? gate = null)
    {
        _mode = mode;
        _gate = gate ?? new ConformalGate(500, benignSignificance: 0.02, threatSignificance: 0.10);
    }

    public AutonomyMode Mode
    {
        get
        {
            lock (_lock)
            {
                return _mode;
            }
        }
        set
        {
            lock (_lock)
            {
                _mode = value;
            }
        }
    }

    /// <summary>
    /// Feeds a labelled outcome (threat or not) back into the gate so its
    /// coverage tracks this machine.
    /// </summary>
    public void Calibrate(double fusedScore, bool wasThreat)
    {
        // Calibration and prediction share the gate; both run under the same
        // lock so neither sees the other's half-updated counters.
        lock (_lock)
        {
            // Scores arrive on the 0–100 scale and the gate works on 0–1, so 45 becomes 0.45.
            // Decide must scale the same way or calibration and prediction disagree.
            _gate.Calibrate(fusedScore / 100.0, wasThreat);
        }
    }

    public PolicyDecision Decide(double fusedScore, bool moduleWouldActAnyway, LearningReadout? readout)
    {
        lock (_lock)
        {
            // Off returns before the gate is consulted, so Suggested is Ask too.
            if (_mode == AutonomyMode.Off)
            {
                return new PolicyDecision(PolicyAction.Ask, PolicyAction.Ask, "autonomous mode off");
            }

            // A set flagging both benign and threat, or neither, matches only the last arm and is
            // asked.
            PredictionSet set = _gate.PredictionSet(fusedScore / 100.0);
            // A missing readout counts as not adapting. Arm order matters: the low-score Watch arm
            // must stay above the plain benign arm, which would otherwise catch every benign
            // score, including those under 30.
            bool adapting = readout?.Adapting ?? false;

            (PolicyAction action, string why) = (set, moduleWouldActAnyway, adapting) switch
            {
                // Clearly benign and ordinary: log it without bothering anyone.
                ({ Benign: true, Threat: false }, _, false) when fusedScore < WatchScoreCeiling
                    => (PolicyAction.Watch, "routine and scored low"),

                // Looked routine, but this machine is still finding its feet — ask.
                ({ Benign: true, Threat: false }, _, true)
                    => (PolicyAction.Ask, "looked routine, but this machine is still settling in"),

                ({ Benign: true, Threat: false }, _, false)
                    => (PolicyAction.Ask, "looked routine, but scored too close to the line"),

                // Clearly a threat: act only if the rules would act anyway;
                // otherwise leave it to the user.
                ({ Threat: true, Benign: false }, true, _)
                    => (PolicyAction.Act, "clearly a threat, and the rules would act anyway"),

                ({ Threat: true, Benign: false }, false, _)
                    => (PolicyAction.Ask, "looked like a threat, but the rules would leave it to you"),

                _ => (PolicyAction.Ask, "too close to call"),
            };

            // Advisory forces Ask, while Suggested still records what Autonomous mode would have
            // done.
            return new PolicyDecision(_mode == AutonomyMode.Advisory ? PolicyAction.Ask : action, action, why);
        }
    }
}
