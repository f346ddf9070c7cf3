using XZip.Shell;

namespace XZip.Tests;

public sealed class ShellInvocationTests : TempFolder
{
    [Fact]
    public async Task SecondInvocationForwardsItsPathsToTheCollector()
    {
        string first = At("a.zip");
        string second = At("b.zip");
        // The collector blocks its own thread and needs pool threads for its pipe and timer
        // callbacks; the test host's small pool, busy with other tests, can otherwise delay them
        // past the 250 ms window.
        ThreadPool.SetMinThreads(16, 16);
        Task<string[]?> collector = Task.Factory.StartNew(
            () => ShellInvocationBatcher.CollectOrForward(["extract-here", first]),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
        await Task.Delay(50);

        Assert.Null(ShellInvocationBatcher.CollectOrForward(["EXTRACT-HERE", second, first]));
        Assert.Equal(["extract-here", first, second], (await collector)!);
    }

    [Fact]
    public void ThrottleDropsAReportInsideTheInterval()
    {
        var delivered = new List<int>();
        var throttle = new ThrottledProgress<int>(new RelayProgress<int>(delivered.Add), TimeSpan.FromHours(1));

        throttle.Report(1);
        throttle.Report(2);

        Assert.Equal([1], delivered);
    }
}
