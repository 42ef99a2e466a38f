/*
 * Lists three kinds of module: generator, real-time effect and mixer.
 */
namespace selbevex.ProModels
{
    public enum ModuleType
    {
        Generator,
        RealTimeEffect,
        Mixer
    }
}
