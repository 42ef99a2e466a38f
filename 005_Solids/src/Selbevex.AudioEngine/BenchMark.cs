using System;

namespace selbevex
{
    /// <summary>
    /// Marks the block it wraps with a label and a group: using (new BenchMark("label", "group")) { ... }
    /// Its callers wrap per-sample work in it, so a use costs no more than the object: it formats, times and writes nothing.
    /// </summary>
    public class BenchMark : IDisposable
    {
        private readonly string label;
        private readonly string group;

        public BenchMark(string label, string group)
        {
            this.label = label;
            this.group = group;
        }

        public void Dispose()
        {
        }
    }
}
