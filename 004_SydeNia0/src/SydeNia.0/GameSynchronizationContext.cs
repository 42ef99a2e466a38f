using System.Collections.Concurrent;
using System.Threading;

namespace selbevex
{
    /// <summary>
    /// Brings the continuations of the game's async methods (after an <c>await</c> started on the game's
    /// thread) back to that thread between frames, as the Windows message loop did: graphics calls such as
    /// ApplyChanges are only allowed there.
    /// </summary>
    public class GameSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            posted.Enqueue((d, state));
        }

        public void RunPosted()
        {
            while (posted.TryDequeue(out var item))
            {
                item.callback(item.state);
            }
        }
    }
}
