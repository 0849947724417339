/*
 * Drift detection contract: values arrive one by one through Observe, which returns a bool.
 */
namespace CyteBex.Core.Learning.Drift;

public interface IDriftDetector
{
    long Count { get; }
    bool InWarning { get; }
    bool Observe(double value);
    void Reset();
}
