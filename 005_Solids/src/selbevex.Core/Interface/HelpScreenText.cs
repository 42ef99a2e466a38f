/*
 * Supplies the fixed help popups as title-and-body records, with one static read-only property per
 * topic. Each getter builds and returns a fresh HelpText on every read, so nothing is cached or
 * shared between calls and a caller may change the returned object freely. Every body but one is a
 * literal that uses \r\n for line breaks and an empty line between paragraphs. The license body is
 * instead assembled at read time from an enum and a license-text table. The Key values are short
 * uppercase strings, and no two properties use the same one.
 */
using System;
using System.Linq;

namespace selbevex
{
    /// <summary>
    /// Holds no state, since every member is a static getter. It needs no setup before use, and
    /// reading a property never affects any other.
    /// </summary>
    public static class HelpScreenText
    {
        /// <summary>
        /// Plain mutable record for one popup. All four properties start as null, and a property
        /// gets a value only when an object initializer sets it.
        /// </summary>
        public class HelpText
        {
            /// <summary>
            /// Each getter below uses a different uppercase value here, so no two topics share a
            /// key.
            /// </summary>
            public string Key { get; set; }
            public string Title { get; set; }
            public string Body { get; set; }
            public string ImageName { get; set; }
        }

        /// <summary>
        /// Built anew on each read, so two reads give two separate objects with equal text. The
        /// body lists the basic mouse, keyboard and gamepad controls and says the popup can be
        /// reopened from the menus.
        /// </summary>
        public static HelpText WelcomeToSelbevex
        {
            get
            {
                // The initializer sets only Key, Title and Body. ImageName stays null here, and no
                // other topic in this class sets it either.
                return new HelpText()
                {
                    Key = "WELCOME",
                    Title = "Welcome to selbevex",
                    Body = "Thanks for joining us!\r\n\r\nRather than lecture you, we'd like to just give you some quick tips to get you started:\r\n\r\nNote that selbevex 3.0 supports use of mouse and keyboard, or an Xbox controller.\r\nTo access the Main Menu, press Escape or Back button.\r\nTo play song, press Spacebar or Start button.\r\nTo access the Speed Menu, press Tab or Left Bumper.\r\nTo access the Context Menu, Right Mouse Click or press Y button.\r\n\r\nYou'll only see this popup one time, but can access it again anytime in Main Menu -> Help.\r\n\r\nHope this helps!"
                };
            }
        }

        /// <summary>
        /// The body defines the terms the other topic bodies rely on, such as Loop, Loop Pack,
        /// Slice, Segment and the six channel types. It walks through one bundle as an example.
        /// </summary>
        public static HelpText Vocabulary
        {
            get
            {
                return new HelpText()
                {
                    Key = "VOCAB",
                    Title = "selbevex Vocabulary",
                    Body = "Some basic selbevex vocabulary for newcomers:\r\nselbevex 3.0 is made up of Loops (premade sounds), which can be accessed in the Loop Menu in the Loop Editor Mode (a.k.a. Sequencer).\r\nIn the Loop Menu, Loops are categorized under different Loop Packs, and all Loops are broken into four Slices.\r\nSlices can be edited in the Automation and TFX Editors down to a quarter of a Slice, called a Segment.\r\n\r\nselbevex features six different types of sounds, separated into Channels.\r\nThe six Channel types are:\r\nAtmos (atmospherics)\r\nBass\r\nBreaks (drums)\r\nLead\r\nSFX (sound effects)\r\nand Vocal\r\n\r\nAny Bundle that can be downloaded from the official selbevex site will contain Loop Packs in at least one of these Channel types.\r\n\r\nSo, for example, say you have downloaded the free Discord Community Pack Bundle.\r\nThis Bundle has Loop Packs in five of the six Channels, all of the above except SFX.\r\nIn the Vocal Channel type, the Discord Community Pack Bundle has a Loop Pack (category) called Brain Droppings 98.\r\nThis Loop Pack has eight unique Loops, each broken into four Slices.\r\n\r\n"
                };
            }
        }

        /// <summary>
        /// The body describes the trigger-effects editor, including its stated rule that effects
        /// higher in the list act on the sound first.
        /// </summary>
        public static HelpText TriggerFX
        {
            get
            {
                return new HelpText()
                {
                    Key = "TRIGGERFX",
                    Title = "You've found TriggerFX!",
                    Body = "Looks like you've discovered our TriggerFX editor!\r\nTriggerFX (TFX) are special sound effects that can be used to morph sounds into something new!\r\nIntroduced in selbevex+ 2.0, TFX are a unique component of selbevex that allow for quick manipulation of sound on a local scale.\r\n\r\nA few quick things:\r\nTo access the Context Menu, Right Mouse Click or press the Y button.\r\nYou can now add an unlimited number of TFX on any Segment of a Slice, as opposed to the original limit of 2.\r\nTFX process top-down. So, when you play your song, the top-most TFX will affect the sound first, then the next lowest, and so on.\r\nYou'll only see this popup one time, but can access it again anytime in Main Menu -> Help.\r\n\r\n"
                };
            }
        }

        /// <summary>
        /// The body covers switching among the four automation lines. It also says how the volume
        /// and amplitude of a selected range are changed by mouse or gamepad.
        /// </summary>
        public static HelpText Automation
        {
            get
            {
                return new HelpText()
                {
                    Key = "AUTOMATION",
                    Title = "You've found Automation!",
                    Body = "Looks like you've discovered the Automation editor!\r\nAutomation is the core sound editing feature of selbevex.\r\nDebuting in selbevex+ Hamst3r Edition, Automation editing allows you total control over how your song sounds.\r\n\r\nA few quick things:\r\nTo access the Context Menu, Right Mouse Click or press the Y button.\r\nAccess the Speed Menu (Tab or Left Bumber) to switch between the four Automation lines.\r\nYou can alter the effects for the Blue and Red Automation Lines on the Channel Header (Mouse) or in the Mixer (Right Bumber).\r\nTo change the Volume for a selected range, use the Analog sticks or Mouse Left Click in the Volume bars at each end of the selected range.\r\nTo change the Amplitude for a selected range, hold LT with the Analog sticks, or Mouse Right Click.\r\n\r\nYou'll only see this popup one time, but can access it again anytime in Main Menu -> Help.\r\n\r\n"
                };
            }
        }

        /// <summary>
        /// The body's figures hang together. Each suggested Volume and Amplitude pair adds up to
        /// the stated 75% default: 50 + 25, 37.5 + 37.5, 62.5 + 12.5 and 25 + 50. Changing any one
        /// figure in the text means adjusting its partner to keep the sum at 75.
        /// </summary>
        public static HelpText Tricks
        {
            get
            {
                return new HelpText()
                {
                    Key = "TRICKS",
                    Title = "Automation Tricks: Volume and Amplitude",
                    Body = "When using Tricks in the Automation Editor, you can adjust that range's Volume as well as its Amplitude.\r\nVolume pertains to the general loudness of the Automation.\r\nAmplitude refers to the severity of the Trick in the given range.\r\n\r\n75% is the default Automation Volume for ranges without a Trick. If a Trick is applied to a range, the Volume and Amplitude combine for the range's overall loudness.\r\nSo to achieve the same default 75% loudness, you would want your Volume and Amplitude to add up to 75%. In effect, you could set the range's Volume to 50% and the Amplitude to 25%. Or, set each to 37.5%.\r\n\r\nFor less impact by the Trick, try setting the range's Volume to 62.5% and the Amplitude to 12.5%. Or for a more severe impact by the Trick, set the Volume to 25% and the Amplitude to 50%.\r\n\r\n"
                };
            }
        }

        /// <summary>
        /// The body lists the blue and red line effects, with 100% meaning no effect and 0% full
        /// strength. For two of them it points the reader to the SideChain and InverseChain topic
        /// and the Reverb topic by their titles.
        /// </summary>
        public static HelpText BlueRedAuto
        {
            get
            {
                return new HelpText()
                {
                    Key = "BLUEREDAUTO",
                    Title = "Blue / Red Line Effects",
                    Body = "There are four different Automation Lines in selbevex.\r\nWhile the Green Line solely controls Volume, and the Yellow Line solely controls Echo, the Blue and Red Lines feature a wide array of effects for you to choose from.\r\nYou can change the effect for a Channel's Blue / Red Line by moving the mouse over the Channel Header, or pressing M and using the mouse / arrow keys in the Mixer menu.\r\nFor Gamepad users, hold Right Bumper.\r\nThen, when in Automation Mode, with either the Blue or Red Line editing selected, you can edit the strength of the effect.\r\n100% is no effect, 0% is full blast baby.\r\n\r\nThe effects that can be used:\r\n\r\nLowPass:\r\nFilters the sound so that only the lower frequencies are played.\r\n\r\nHighPass:\r\nFilters the sound so that only the higher frequencies are played.\r\n\r\nRateCrush:\r\nCrushes the sample rate (frequency) of the sound, meaning frequencies are less defined, similar to the sound of a phone.\r\n\r\nBitCrush:\r\nReduces the number of bits used to describe a sound's peaks - so differences in volume are more profound, making the sound more 8-bit like.\r\n\r\nClipper:\r\nPushes the volume of the sound to ear-blistering heights.\r\n\r\nSideChain and InverseChain:\r\nSee SideChain and InverseChain for more information on what these effects do.\r\n\r\nReverb:\r\nSee Reverb for information on what this effect does.\r\n\r\n"
                };
            }
        }

        /// <summary>
        /// Companion to the blue and red line topic. It explains that the two chain effects duck a
        /// channel's volume in opposite cases: while the source channel plays, or while it does
        /// not.
        /// </summary>
        public static HelpText TheChains
        {
            get
            {
                return new HelpText()
                {
                    Key = "CHAINS",
                    Title = "SideChain and InverseChain",
                    Body = "Each of these are Blue & Red Line effects.\r\nSideChain allows for Loops in the Channel to have their volume duck when the Loops in the SideChain Source Channel are playing.\r\nInverseChain, thus, allows for Loops in the Channel to have their volume duck when the Loops in the SideChain Source Channel are NOT playing.\r\n\r\nYou can set the SideChain Source channel with the '...' Menu on the Channel Header, or in the Mixer (M, Gamepad RB).\r\n\r\n"
                };
            }
        }

        /// <summary>
        /// Companion to the blue and red line topic. It names the four reverb types in order of
        /// increasing openness.
        /// </summary>
        public static HelpText Reverb
        {
            get
            {
                return new HelpText()
                {
                    Key = "REVERB",
                    Title = "Reverb",
                    Body = "Reverb is a Blue & Red Line effect.\r\nReverb controls how much space the sound appears to have around it.\r\nThis gives the sound more of a 'live' feeling or a ring, simulating what it would be like if the sound was played in a more open environment.\r\nThe four Reverb types, with increasing 'openness', are Room, Big Room, Chamber 1, and Chamber 2.\r\n\r\nYou can set the Reverb Type with the '...' Menu on the Channel Header, or in the Mixer (M, Gamepad RB).\r\n\r\n"
                };
            }
        }

        public static HelpText LicenseTypes
        {
            get
            {
                // The body is built on every read by folding over each value of
                // NGPackStorage.LicenseName, in the order Enum.GetValues returns them (ascending
                // by underlying value). For each value it appends the value's name, a line break,
                // the entry of valleVioCore.UsageLicenses at the value's integer, and an empty
                // line. For example, values A = 0 and B = 1 give "A\r\nT0\r\n\r\nB\r\nT1\r\n\r\n",
                // where T0 and T1 are entries 0 and 1. An enum with no values yields an empty
                // body. The table needs an entry at every value's integer.
                return new HelpText()
                {
                    Key = "LICENSETYPES",
                    Title = "License Types",
                    Body = Enum.GetValues(typeof(NGPackStorage.LicenseName)).Cast<object>().Aggregate("", (current, t) => current + t + "\r\n" + valleVio.valleVioCore.UsageLicenses[(int) t] + "\r\n\r\n")
                };
            }
        }

        /// <summary>
        /// The body describes the ways to render or share a finished song as an audio file, a raw
        /// song file or a video. It states a limit of one use every 20 minutes for the video
        /// option.
        /// </summary>
        public static HelpText ExportOptions
        {
            get
            {
                return new HelpText()
                {
                    Key = "EXPORTING",
                    Title = "Export Options",
                    Body = "For those who've been with selbevex from the beginning, we've heard your voices loud and clear.\r\nYour completed songs now have several ways to break free from selbevex and be heard by the world.\r\n\r\nOnce your song is finished, you can choose to Render your song as an .OGG or .MP3 file (.MP3's are better quality but slightly larger files) and save the file to your device.\r\n\r\nIf you have paired selbevex to your Discord account in the selbevex server, you can select to have your song shared as an .OGG or .MP3 file right into the #e3-song-sharing channel!\r\nThe song will be playable right in Discord, and others can listen to and download your song.\r\nYou can also share the raw song file (.eez format) to Discord, so that someone else can grab the file and collab!\r\n\r\nThe newest feature comes with the final Export Option, Export to SelbevexUploads YouTube.\r\nAs the name implies, clicking this option will send your completed song to the SelbevexUploads channel on YouTube, backed by an exotic vizualizer.\r\nThis will take a few minutes to do, but once completed, you'll have your song available in a dope YouTube video that you can easily send to grandma!\r\nYou are only able to select this option once every 20 minutes and videos cannot be deleted, so make sure to only use this feature when you're confident your song is finished and ready to be shared with the world.\r\n\r\n"
                };
            }
        }

        /// <summary>
        /// Humorous filler text with no instructions. Its key is spelled with a leading doubled H
        /// and must be matched exactly as written.
        /// </summary>
        public static HelpText HelpfulHelp
        {
            get
            {
                return new HelpText()
                {
                    Key = "HHELPFULHELP",
                    Title = "Help, I've fallen and I can't get up!",
                    Body = "A helpful little helpbox that should help you help yourself to the help you are seeking.\r\nIf this helpful little helpbox has not helped you help yourself to your sought help, consider applying a helpful helping of the Internet to help ease your unhelped mind.\r\n\r\nBefore you close this helpful little helpbox, please internally rate the helpfulness of this helpbox on a scale from 'helpful' to 'not helpful', where 'helpful' implies that this helpful little helpbox was rather helpful, and 'not helpful' implies that this helpful little helpbox was not very helpful at all.\r\n\r\nIf you have not found this helpful little helpbox all too helpful, please help us by submitting your helpful ideas on improving this helpful little helpbox via postcard to your nearest cornfield.\r\n\r\n"
                };
            }
        }
    }
}
