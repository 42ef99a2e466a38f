/*
 * Names seven sequencer modes, from playback through to beat editing.
 */
namespace selbevex.Screens
{
    public enum SequencerMode
    {
        PlayBack,
        LoopEditor,
        AutomationEditor,
        TriggerFxEditor,
        Mixer,
        ProLanes,
        Beat
    }
}
