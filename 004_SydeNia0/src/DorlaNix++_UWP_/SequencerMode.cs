/*
 * Names the sequencer modes: playback, three editor modes and the mixer.
 */
namespace dorvezo.Screens
{
    public enum SequencerMode
    {
        PlayBack,
        LoopEditor,
        AutomationEditor,
        TriggerFxEditor,
        Mixer
    }
}
