using System.Diagnostics;
using System.Threading;

namespace XZip.Shell;

/// <summary>
/// 대량 항목 처리에서 UI 계측 callback이 압축 자체를 방해하지 않도록 지정한 간격으로 전달한다.
/// 간격 안에 들어온 보고는 전달하지 않는다.
/// </summary>
internal sealed class ThrottledProgress<T> : IProgress<T>
{
    readonly IProgress<T> _target;
    readonly long _minimumTicks;
    long _lastTimestamp;

    internal ThrottledProgress(IProgress<T> target, TimeSpan interval)
    {
        ArgumentNullException.ThrowIfNull(target);
        _target = target;
        // Converts the interval to Stopwatch ticks; with Frequency 10,000,000 and 0.1 s this gives
        // 1,000,000 ticks.
        _minimumTicks = (long)(interval.TotalSeconds * Stopwatch.Frequency);
        // Setting the last time one interval back lets the very first report pass through.
        _lastTimestamp = Stopwatch.GetTimestamp() - _minimumTicks;
    }

    public void Report(T value)
    {
        var now = Stopwatch.GetTimestamp();
        var previous = Interlocked.Read(ref _lastTimestamp);
        if (now - previous < _minimumTicks)
        {
            return;
        }

        // When two threads pass the time check together, only the one whose compare-exchange
        // succeeds forwards its report.
        if (Interlocked.CompareExchange(ref _lastTimestamp, now, previous) != previous)
        {
            return;
        }

        // Reports dropped inside an interval are not replayed, so the final value can be lost
        // unless the caller reports it separately.
        _target.Report(value);
    }
}
