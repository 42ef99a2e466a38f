/*
 * Contract for modules exposing two Guids, one of them passed in through Init.
 */
using System;

using selbevex.ProModels;

namespace selbevex.ProModules
{
    public interface IProModule
    {
        Guid GetId();
        Guid GetInstanceId();
        void Init(Guid instanceId);
    }
}
