/*
 * Holds named stereo samples, each with an id and a linked id.
 */
using static selbevex.AudioEngine.AudioCore;
using System;
using System.Collections.Generic;

namespace selbevex.ProModels
{
    public class ProWaveBank
    {
        public class ProWaveBankEntry
        {
            public Guid Id { get; set; }
            public StereoBuffer Sample { get; set; }
            public Guid Link { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Starts empty, so entries can be added without a null check.
        /// </summary>
        public List<ProWaveBankEntry> Entries { get; set; } = new List<ProWaveBankEntry>();
    }
}
