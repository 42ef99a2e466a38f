/*
 * Holds per-user interface options, mostly toggles with the defaults shown. MakeBoops decides
 * whether a new progress box plays an alert sound.
 */
using System.Collections.Generic;

namespace selbevex
{
    public class UserSettings
    {
        public string RememberFileName = "";
        public bool RememberSong = true;
        /// <summary>
        /// The setter is internal, so only code in the same assembly can change this value.
        /// </summary>
        public bool MacMenus { get; internal set; } = true;
        public bool ShowTFXDuringPlayback { get; set; } = true;
        public bool GreenAutomationInPlayback { get; set; } = true;
        public bool RedAutomationInPlayback { get; set; } = true;
        public bool BlueAutomationInPlayback { get; set; } = true;
        public bool YellowAutomationInPlayback { get; set; } = true;
        public bool ShowLoopNames = true;
        public bool MakeBoops = true;
        public bool SwapWASD { get; set; }
        public bool SpeedMenuOnMouse { get; set; } = true;
        public bool FullScreenDialogs { get; internal set; }
        public bool SliceMarkers { get; set; }
        public bool CompactChannels { get; set; }
        public bool MonoWaveform { get; set; }
        public bool AuditionOnSelect { get; set; }
        /// <summary>
        /// Stores nothing here: reads and writes go to the token on
        /// SelbevexCoreGame.GameShortCut.Settings. That object must therefore exist before this
        /// property is used, and the value is kept with Settings.
        /// </summary>
        public string ECAccessToken
        {
            get
            {
                return SelbevexCoreGame.GameShortCut.Settings.ECAccessToken;
            }
            set
            {
                SelbevexCoreGame.GameShortCut.Settings.ECAccessToken = value;
            }
        }
        public string DiscordUserName { get; set; }
        public string DiscordDiscriminator { get; set; }
        public bool ShowAutomationInPlayback { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public List<string> SeenHelps { get; set; }
        public bool CollapsableMenus { get; set; }
        public bool UseBitMapWaveForms { get; set; }
        public bool AccurateWaveForms { get; set; }
        public bool ShowSliceNumbers = true;
        public bool VolumeBasedBrightness { get; set; }
        public bool LoopAudition { get; set; }
        public bool PronouncedPeaks { get; set; }
        public UserSettings()
        {
        }
    }
}
