/*
 * Top-level song: id, name, creator, contributors, channels and a wave bank. `Channels` and
 * `WaveBank` are null until set.
 */
using System;
using System.Collections.Generic;

namespace selbevex.ProModels
{
    public class ProSong
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public List<ProContributor> Contributors { get; set; } = new List<ProContributor>();
        public string Name { get; set; }
        public ProContributor Creator { get; set; }

        public List<ProChannel> Channels { get; set; }

        public ProWaveBank WaveBank { get; set; }
    }
}
