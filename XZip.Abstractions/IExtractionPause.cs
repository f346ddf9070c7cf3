/*
 * An awaitable hook taking a cancellation token; implementations decide when the returned
 * ValueTask completes.
 */
namespace XZip.Abstractions;

public interface IExtractionPause
{
    ValueTask WaitWhilePausedAsync(CancellationToken cancellationToken);
}
