/*
 * Holds the program's user preferences, service endpoints and credentials as public fields and
 * properties with defaults, in a shape Newtonsoft.Json can write and read as one object. The two
 * path members marked JsonIgnore are left out of that JSON and computed on demand instead.
 * UserFolder builds a per-user folder under the local application data directory.
 * PackStorageLocation falls back to a packs folder beneath it unless a path has been set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace selbevex
{
#pragma warning disable CS0659
    public class Settings
#pragma warning restore CS0659
    {
        public string ValleVioUserName;
        public string ValleVioAuthCode;
        public string ValleVioBaseUrl = "https://api.selbevex.example/";
        public string ValleVioCdnUrl = "https://cdn.selbevex.example/packs/";
        public string ValleVioWebUrl = "https://www.selbevex.example/";
        public string DiscordBotToken = "YOUR_DISCORD_BOT_TOKEN";
        public string DiscordApiUrl = "https://discord.com/api/v10/";
        public string DiscordGatewayUrl = "wss://gateway.discord.gg";

        [JsonIgnore]
        public static string UserFolder
        {
            get
            {
                var startPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // The folder is joined with backslashes, then every backslash becomes a forward
                // slash and doubled slashes collapse, so C:\Data\Local plus \ezmuze3\ becomes
                // C:/Data/Local/ezmuze3/ with a trailing slash.
                var sometin = @"\ezmuze3\";
                var final = startPath + sometin;
                return (final.Replace(@"\", "/").Replace("//", "/"));

            }
        }
        private string packStorageLocation;
        [JsonIgnore]
        public string PackStorageLocation
        {
            get
            {
               // A null backing field means no location was set, so the getter derives UserFolder
               // plus /packs and passes it through PathHelper.FixPath; assigning null brings this
               // default back.
               return packStorageLocation ?? selbevex.Helpers.PathHelper.FixPath(UserFolder + ("/packs").Replace(@"\/", "/").Replace("//", "/"));
            }
            set => packStorageLocation = value;
        }

        public string ECAccessToken { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so entries can be added without a null check;
        /// duplicates are not prevented.
        /// </summary>
        public List<int> DontShowPopUps = new List<int>();
        public string CurrentDirectory = "DemoSongs";
        public string CurrentDirectoryPretty = "Demo Songs";
        public int CurrentAutoLine = 0;

        public bool FullScreen { get; set; }
        public int WindowWidth { get; set; } = 1366;
        public int WindowHeight { get; set; } = 768;
        public bool PrettyLines { get; set; }
        public bool FatLines { get; set; }
        public selbevex.Screens.SequencerScreen.VizDisplayMode VizMode { get; set; }
        /// <summary>
        /// Being static, this value is shared by every Settings instance, and Json.NET leaves
        /// static members out of its default serialization.
        /// </summary>
        public static DateTime? LastYoutubeUpload { get; set; }
        public bool PreloadLoops { get; set; }
        public bool SmartBounce { get; set; }
        public string AudioDriver { get; set; }
        public int VolumeRampMode = 1;


        public bool StartAsMenu = false;
        public bool OnDemandInstall = false;
        public bool CrossHair = false;
        public bool TimeReplacesNumbers = false;
        public bool OnlyShowActiveAutomation = true;
        public bool LinePop = false;
        public bool LoopSong = true;
        public bool FastMenu = false;
        public bool SmallMenu = false;
        public float Mastervolume = 6;
        public bool DecodeCache { get; set; }
        public bool ShowLoopsInVis = true;
        public bool ShowTitlesInVis = true;
        public bool FullScreenTrickMenu = true;
        public bool EditBubbles = true;
        public bool ShowMixerBubbles = true;
        public float VolumeRamp = 1;
        public float AuditionVolume
        {
            get; set;
        } = .1f;
    }

}
