using System;
using System.Diagnostics;

namespace selbevex
{
    /// <summary>
    /// Times the block it wraps and writes the time to the debug log:
    /// using (new BenchMark("label", "group")) { ... }
    /// </summary>
    public class BenchMark : IDisposable
    {
        private readonly string label;
        private readonly string group;
        private readonly Stopwatch stopwatch;

        public BenchMark(string label, string group)
        {
            this.label = label;
            this.group = group;
            stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            stopwatch.Stop();
            Debug.WriteLine($"[BenchMark] {group}: {label} took {stopwatch.Elapsed.TotalMilliseconds:0.###}ms");
        }
    }
}
