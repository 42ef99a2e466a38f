/*
 * Holds user preferences as public properties and fields, each with a default value. Nothing in
 * this class validates or stores them.
 */
using System.Collections.Generic;

namespace dorvezo
{
    public class Settings
    {
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        public bool FullScreen { get; set; }
        /// <summary>
        /// Starts at 6.0, and this class enforces no range on it.
        /// </summary>
        public float Mastervolume = 6.0f;
        public string ValleVioUserName;
        public string ValleVioAuthCode;
        public string ECAccessToken { get; set; }
        public bool FFTVis { get; set; } = true;

        public string DiscordUserName { get; set; }
        public string DiscordDiscriminator { get; set; }
        public string PackLocation = "packs";
        /// <summary>
        /// Starts at 0.1, and this class enforces no range on it.
        /// </summary>
        public float AuditionVolume { get; set; } = 0.1f;

        public bool ShowAutomationInPlayback { get; set; }
        /// <summary>
        /// Starts empty; as a List it keeps order and allows the same number more than once.
        /// </summary>
        public List<int> DontShowPopUps = new List<int>();
        public bool SwapWASD { get; set; }
        public bool PrettyLines { get; set; }
        public bool FatLines { get; set; }

        /// <summary>
        /// The folder name and its display form start as a pair and are separate fields, so a
        /// change to one does not update the other.
        /// </summary>
        public string CurrentDirectory = "DemoSongs";
        public string CurrentDirectoryPretty = "Demo Songs";
        public string RememberFileName = "";
        public int CurrentAutoLine = 0;
        public int VolumeRampMode = 1;

        public bool StartAsMenu = false;

        public float VolumeRamp = 1;

        /// <summary>
        /// Read by the ProgressInstance constructor to decide whether a new notification plays the
        /// "newalert" sound.
        /// </summary>
        public bool MakeBoops = true;

        public bool OnDemandInstall = false;
        public bool AuditionOnSelect = true;

        public bool CrossHair = false;
        public bool ShowLoopNames = true;
        public bool ShowSliceNumbers = true;
        public bool TimeReplacesNumbers = false;

        public bool RememberSong = true;

        public bool OnlyShowActiveAutomation = true;

        public bool LinePop = false;

        public bool LoopSong = true;

        public bool FastMenu = false;

        public bool SmallMenu = false;

        public bool ShowLoopsInVis = true;
        public bool ShowTitlesInVis = true;

        public bool FullScreenTrickMenu = true;
        public bool EditBubbles = true;

        public bool ShowMixerBubbles = true;
        



    }
}
