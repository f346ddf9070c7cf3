namespace XZip.Shell;

/// <summary>진행률 보고를 지정한 처리기로 그대로 전달한다.</summary>
internal sealed class RelayProgress<T> : IProgress<T>
{
    readonly Action<T> _handler;

    public RelayProgress(Action<T> handler)
    {
        _handler = handler;
    }

    /// <summary>
    /// Runs the handler on the calling thread, with no marshalling to the UI thread.
    /// </summary>
    public void Report(T value) => _handler(value);
}
