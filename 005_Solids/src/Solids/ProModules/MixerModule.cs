/*
 * Mixer module: its type id is constant, while `Init` sets its instance id.
 */
using Microsoft.Xna.Framework;
using System;

namespace selbevex.ProModules
{
    public class MixerModule : IProModule
    {
        private Guid id;

        /// <summary>
        /// Every mixer returns this same GUID, unlike `GetInstanceId`, which stays `Guid.Empty`
        /// until `Init` runs.
        /// </summary>
        public Guid GetId() => Guid.Parse("80b7db80-c43a-43a1-bbfa-a27316479eb8");

        public Guid GetInstanceId() => id;

        public void Init(Guid instanceId)
        {
            this.id = instanceId;
        }
    }
}
