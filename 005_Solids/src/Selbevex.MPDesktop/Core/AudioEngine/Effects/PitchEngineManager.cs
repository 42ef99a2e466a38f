using System;
using System.Collections.Generic;
using System.Linq;

namespace selbevex.AudioEngine.Effects
{
    /// <summary>
    /// The time-stretch / pitch engines a song can use, by name
    /// (the name is the engine's class name, as SongData.PitchEngineName stores it)
    /// </summary>
    public static class PitchEngineManager
    {
        public const string DefaultEngine = nameof(FFTStretch);

        private static readonly Dictionary<string, Func<IPitchEngine>> Engines = new Dictionary<string, Func<IPitchEngine>>
        {
            { nameof(FFTStretch), () => new FFTStretch() }
        };

        /// <summary>
        /// A new engine of that name; an unknown name gives the default ("FFTStretch")
        /// </summary>
        public static IPitchEngine Get(string name)
        {
            if (name == null || !Engines.ContainsKey(name))
            {
                name = DefaultEngine;
            }

            return Engines[name]();
        }

        public static IEnumerable<string> GetEngines()
        {
            return Engines.Keys.ToList();
        }
    }
}
