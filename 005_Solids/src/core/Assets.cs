/*
 * Loads the program's interface textures, two sound effects, visualizer backgrounds and four
 * visualizer type images, and stores them in public fields on one Assets instance. Load does most
 * of this through the ExtendedContentManager passed in as NPC: ContentLoad returns
 * TextureStorage.Unit values and the generic Load returns the sounds. It then reads raw image
 * files under Solids.DefaultContentManager.RootDirectory. Each vizbg file gets a GUID built from
 * Solids.VizGuid and goes into the shared Solids.VizBgs dictionary. Fields that Load sets are null
 * until it runs. A second run on the same instance throws on its first dictionary insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using selbevex.Helpers;
using System.IO;
using System.Diagnostics;
using Microsoft.Xna.Framework;

namespace selbevex
{
    /// <summary>
    /// Every member is public and mutable, so any holder of the instance can read or replace an
    /// asset. Nothing checks whether Load has run, so a field read before then yields null, and a
    /// field that Load never assigns stays null until something sets it.
    /// </summary>
    public class Assets
    {
        /// <summary>
        /// Four Color entries, each starting at Color's default value with every channel zero,
        /// which is transparent black. Load never writes them, so they keep that value until
        /// assigned.
        /// </summary>
        public Color[] AutoLineColor = new Color[4];

        /// <summary>
        /// Fills the fields in a fixed order from packaged content through NPC, then reads raw
        /// image files from disk. An exception from any ContentLoad or Load call ends the method
        /// and leaves every later field unassigned. The only try block wraps the insert of each
        /// visualizer background.
        /// </summary>
        public void Load(ExtendedContentManager NPC)
        {
            // Dictionary.Add throws ArgumentException on a key that is already present. Calling
            // Load a second time on the same instance therefore stops here, before anything else
            // is reloaded.
            MouseButtonImages.Add("mb_left", NPC.ContentLoad(@"Interface\keyboard\mb_leftClick"));
            MouseButtonImages.Add("mb_right", NPC.ContentLoad(@"Interface\keyboard\mb_rightClick"));
            MouseButtonImages.Add("mb_middle", NPC.ContentLoad(@"Interface\keyboard\mb_middleClick"));
            MouseButtonImages.Add("mb_scroll", NPC.ContentLoad(@"Interface\keyboard\mb_scroll"));
            MouseButtonImages.Add("mb_move", NPC.ContentLoad(@"Interface\keyboard\mb_move"));
            // Both sound effects go through the generic Load with false as its second argument.
            // The textures all come from ContentLoad instead.
            Alert = NPC.Load<SoundEffect>(@"sfx\alert", false);
            Snip = NPC.Load<SoundEffect>(@"sfx\snip", false);
            // The six xmb fields take images 00 through 05 from one folder, one field per file
            // rather than an array.
            xmb00 = NPC.ContentLoad(@"Interface\GuiImages\newXMB\00");
            xmb01 = NPC.ContentLoad(@"Interface\GuiImages\newXMB\01");
            xmb02 = NPC.ContentLoad(@"Interface\GuiImages\newXMB\02");
            xmb03 = NPC.ContentLoad(@"Interface\GuiImages\newXMB\03");
            xmb04 = NPC.ContentLoad(@"Interface\GuiImages\newXMB\04");
            xmb05 = NPC.ContentLoad(@"Interface\GuiImages\newXMB\05");
            logo_cscore = NPC.ContentLoad(@"Interface\Logos\cscore");
            logo_directx = NPC.ContentLoad(@"Interface\Logos\directx");
            logo_monogame = NPC.ContentLoad(@"Interface\Logos\monogame");
            logo_naudio = NPC.ContentLoad(@"Interface\Logos\naudio");
            logo_ogg = NPC.ContentLoad(@"Interface\Logos\ogg");
            logo_opengl = NPC.ContentLoad(@"Interface\Logos\opengl");

            Toggle_Ui = NPC.ContentLoad(@"Interface\toggle_ui");
            Toggle_Auto = NPC.ContentLoad(@"Interface\toggle_automation");
            KeyCap = NPC.ContentLoad(@"Interface\keyboard\KeyCap");
            LargeKeyCap = NPC.ContentLoad(@"Interface\keyboard\LargeKeyCap");
            RepeatingTexture = NPC.ContentLoad(@"Interface\GuiImages\RepeatingTexture");
            BackButton = NPC.ContentLoad(@"Interface\GuiImages\backButton");
            SimpleArrow = NPC.ContentLoad(@"Interface\GuiImages\SimpleArrow");
            AddChannel = NPC.ContentLoad(@"Interface\GuiImages\addchannel");
            XboxButtons = NPC.ContentLoad(@"Interface\GuiImages\xboxButtons");
            HoldXboxButtons = NPC.ContentLoad(@"Interface\GuiImages\HoldxboxButtons");
            SideGradient = NPC.ContentLoad(@"Interface\GuiImages\SideGradient");
            ybutton = NPC.ContentLoad(@"Interface\GuiImages\ybutton");
            DialogueProgress = NPC.ContentLoad(@"Interface\GuiImages\progress");
            pgrad = NPC.ContentLoad(@"Interface\GuiImages\perfectgradient");
            TriggerCursor = NPC.ContentLoad(@"Interface\GuiImages\trigger_FH");
            TriggerCursorTop = NPC.ContentLoad(@"Interface\GuiImages\trigger_TP");
            TriggerCursorBot = NPC.ContentLoad(@"Interface\GuiImages\trigger_BP");
            // These two assets are named at the content root with no Interface folder prefix. Note
            // that mnsVStha takes companylogos while companylogo takes splashscreen.
            mnsVStha = NPC.ContentLoad("companylogos");
            companylogo = NPC.ContentLoad("splashscreen");
            menuarrows = NPC.ContentLoad(@"Interface\GuiImages\lrarrows");
            checkboxon = NPC.ContentLoad(@"Interface\GuiImages\checkboxon");
            checkboxoff = NPC.ContentLoad(@"Interface\GuiImages\checkboxoff");
            contextmenu_border = NPC.ContentLoad(@"Interface\GuiImages\context_border");
            popupmenu_border = NPC.ContentLoad(@"Interface\GuiImages\popupmenu_border_1");
            contextmenu_selected = NPC.ContentLoad(@"Interface\GuiImages\context_selected");
            contextmenu_unselected = NPC.ContentLoad(@"Interface\GuiImages\context_unselected");
            contextmenu_shadow = NPC.ContentLoad(@"Interface\GuiImages\context_shadow");
            popupmenu_shadow = NPC.ContentLoad(@"Interface\GuiImages\filemenu_shadow");
            contextmenu_scrollup = NPC.ContentLoad(@"Interface\GuiImages\context_scrollup");
            contextmenu_scrolldown = NPC.ContentLoad(@"Interface\GuiImages\context_scrolldown");
            IMObscure = NPC.ContentLoad(@"Interface\GuiImages\obscure");
            IMSelected = NPC.ContentLoad(@"Interface\GuiImages\panelselected");
            IMUnselected = NPC.ContentLoad(@"Interface\GuiImages\panelunselected");
            IMSelectedBorder = NPC.ContentLoad(@"Interface\GuiImages\panelselectedBorder");
            IMUnselectedBorder = NPC.ContentLoad(@"Interface\GuiImages\panelunselectedBorder");
            // The loop bound of 4 matches the length of contextmenu_anchor. Convert.ToString(i)
            // appends the digit, giving context_anchor0 through context_anchor3. Raising the bound
            // without enlarging the array throws IndexOutOfRangeException.
            for (int i = 0; i < 4; i++)
            {
                contextmenu_anchor[i] = NPC.ContentLoad(@"Interface\GuiImages\context_anchor" + Convert.ToString(i));
            }
            MixerBase = NPC.ContentLoad(@"Interface\GuiImages\mixerBASE");
            MixerText = NPC.ContentLoad(@"Interface\GuiImages\mixerTEXT");
            MixeroffNotch = NPC.ContentLoad(@"Interface\GuiImages\MixerOffNotch");
            MixerSelector = NPC.ContentLoad(@"Interface\GuiImages\mixerSELECTOR");
            MixerSelectormixer = NPC.ContentLoad(@"Interface\GuiImages\mixerSELECTORmixer");
            MixerGreenNotch = NPC.ContentLoad(@"Interface\GuiImages\mixerGREENNotch");
            MixerRedNotch = NPC.ContentLoad(@"Interface\GuiImages\mixerREDNotch");
            MixerBlueNotch = NPC.ContentLoad(@"Interface\GuiImages\mixerBLUENotch");
            MacMenuButtons = NPC.ContentLoad(@"Interface\macfsmenus");
            menuBG = NPC.ContentLoad(@"Interface\GuiImages\menubg");
            endMarker = NPC.ContentLoad(@"Interface\GuiImages\End_Indicator");

            menuSelected = NPC.ContentLoad(@"Interface\GuiImages\mainmenu_selected");
            menuSelectedSmall = NPC.ContentLoad(@"Interface\GuiImages\mainmenu_selected_small");
            menuUnselected = NPC.ContentLoad(@"Interface\GuiImages\mainmenu_unselected");
            loopStartMarker = NPC.ContentLoad(@"Interface\GuiImages\loop_start_Indicator");
            loopEndMarker = NPC.ContentLoad(@"Interface\GuiImages\loop_End_Indicator");
            xmb_arrow_down = NPC.ContentLoad(@"Interface\xmb\arrow_down");
            xmb_left_button = NPC.ContentLoad(@"Interface\xmb\left_button");
            xmb_right_button = NPC.ContentLoad(@"Interface\xmb\right_button");
            xmb_pack_box = NPC.ContentLoad(@"Interface\xmb\pack_box");
            xmb_slice_glow = NPC.ContentLoad(@"Interface\xmb\slice_glow");
            xmb_slice_glow_wcover = NPC.ContentLoad(@"Interface\xmb\slice_glow_wcover");
            ytopurchase = NPC.ContentLoad(@"Interface\GuiImages\ytopurchase");
            filemenuScrollUp = NPC.ContentLoad(@"Interface\GuiImages\filemenu_scroll_up");
            filemenuScrollDown = NPC.ContentLoad(@"Interface\GuiImages\filemenu_scroll_down");
            filemenuSelected = NPC.ContentLoad(@"Interface\GuiImages\filemenu_selected");
            filemenuUnselected = NPC.ContentLoad(@"Interface\GuiImages\filemenu");
            filemenubodybg = NPC.ContentLoad(@"Interface\GuiImages\filemenu_bodybg");
            mask = NPC.ContentLoad(@"Interface\GuiImages\playermask");
            newmenumask = NPC.ContentLoad(@"Interface\GuiImages\new_menu_mask");
            mask2 = NPC.ContentLoad(@"Interface\GuiImages\playermask2");

            volsign = NPC.ContentLoad(@"Interface\GuiImages\volsign");
            volsign_oobleft = NPC.ContentLoad(@"Interface\GuiImages\volsign_oob_left");
            volsign_oobright = NPC.ContentLoad(@"Interface\GuiImages\volsign_oob_right");
            perf_base = NPC.ContentLoad(@"Interface\GuiImages\perfBG");
            gradient = NPC.ContentLoad(@"Interface\GuiImages\gradient");
            xfader_base = NPC.ContentLoad(@"Interface\GuiImages\base_xfader");
            xfader_button = NPC.ContentLoad(@"Interface\GuiImages\button_xfader");
            volume_wheel = NPC.ContentLoad(@"Interface\GuiImages\wheel_volume");
            volume_notch = NPC.ContentLoad(@"Interface\GuiImages\notch_volume");
            volume_glow = NPC.ContentLoad(@"Interface\GuiImages\wheel_glow");
            textEditor = NPC.ContentLoad(@"Interface\GuiImages\texteditor");
            infobar = NPC.ContentLoad(@"Interface\GuiImages\infobar");
            infobar2 = NPC.ContentLoad(@"Interface\GuiImages\infobar2");
            infobar3 = NPC.ContentLoad(@"Interface\GuiImages\infobar3");
            visinfobar = NPC.ContentLoad(@"Interface\GuiImages\visinfobar");
            Dialogue = NPC.ContentLoad(@"Interface\GuiImages\loadingmenu");
            livesend = NPC.ContentLoad(@"Interface\GuiImages\filetransfer");
            FileDialogueTop = NPC.ContentLoad(@"Interface\GuiImages\filemenu_header");
            FileDialogueBottom = NPC.ContentLoad(@"Interface\GuiImages\filemenu_bottom");
            MenuDialogueTop = NPC.ContentLoad(@"Interface\GuiImages\mainmenu_header");
            MenuDialogueTopOptions = NPC.ContentLoad(@"Interface\GuiImages\options_header");
            MenuDialogueTopTutorials = NPC.ContentLoad(@"Interface\GuiImages\tutorials_header");
            MenuDialogueBottom = NPC.ContentLoad(@"Interface\GuiImages\mainmenu_bottom");
            gridPattern = NPC.ContentLoad(@"Interface\GuiImages\icon");
            gridPattern2 = NPC.ContentLoad(@"Interface\GuiImages\icon2");
            megaicon = NPC.ContentLoad(@"Interface\GuiImages\checkered_grid");

            // Escaped strings and verbatim strings are mixed from here on; both forms give the
            // same backslash-separated asset names.
            cpmask = NPC.ContentLoad("Interface\\GuiImages\\cpmask");
            acpmask = NPC.ContentLoad("Interface\\GuiImages\\acpmask");
            dacpmask = NPC.ContentLoad("Interface\\GuiImages\\dacpmask");

            LoopNameBG = NPC.ContentLoad("Interface\\GuiImages\\LoopNameBG");
            LoopNameBG2 = NPC.ContentLoad("Interface\\GuiImages\\LoopNameBG2");
            LoopNameBGshadow = NPC.ContentLoad("Interface\\GuiImages\\LoopNameshadow");
            cmmask = NPC.ContentLoad("Interface\\GuiImages\\cmmask");
            iconvs = NPC.ContentLoad(@"Interface\GuiImages\vagueselector");
            contextmenu_popup_header_image = NPC.ContentLoad(@"Interface\GuiImages\popupmenu_header");
            clm = NPC.ContentLoad("Interface\\GuiImages\\company_logo_mini");
            djheroicon = NPC.ContentLoad("Interface\\GuiImages\\djhero");
            padicon = NPC.ContentLoad("Interface\\GuiImages\\pad");
            disk = NPC.ContentLoad("Interface\\GuiImages\\disk");
            oosmask = NPC.ContentLoad("Interface\\GuiImages\\oosmask");
            mSprite = NPC.ContentLoad(@"Interface\GuiImages\Position_Indicator");
            AutomationCursor = NPC.ContentLoad(@"Interface\GuiImages\automationCursor");
            AutomationEndMarker = NPC.ContentLoad(@"Interface\GuiImages\automationEndMarker");
            AutomationStartMarker = NPC.ContentLoad(@"Interface\GuiImages\automationMarker");
            cursor = NPC.ContentLoad(@"Interface\GuiImages\Selector");
            logo = NPC.ContentLoad(@"Interface\GuiImages\logo");

            image_slider = NPC.ContentLoad(@"Interface\GuiImages\image_slide");
            image_slider_curs = NPC.ContentLoad(@"Interface\GuiImages\slide_curs");
            blankpackimg = NPC.ContentLoad(@"Interface\xmb\blankpack");

            // Visualizer backgrounds bypass NPC and are read straight from the vizbg folder under
            // the default content manager's root. Whatever files sit there at load time decide
            // what is added.
            string path = Solids.DefaultContentManager.RootDirectory + PathHelper.FixPath("\\vizbg");
            // Backslashes become forward slashes, so the Split on '/' below isolates the file name
            // whichever separator the path used. The Select is lazy, so each files.Count() call
            // below runs the projection over the whole array again.
            var files = Directory.GetFiles(path).Select(p => p.Replace(@"\", "/"));
            foreach (string file in files)
            {
                string fn = file.Split('/').Last();
                // Only names that contain an underscore are used, and the text before the first
                // underscore becomes the end of a GUID. A file named waves.png, with no
                // underscore, is skipped.
                if (fn.Contains("_"))
                {
                    // Guid.ToString() gives the 36-character hyphenated form, and dropping the
                    // last two characters leaves 34. The file prefix then fills the gap. Example:
                    // VizGuid ends in -1234567890ab and the file is 3f_waves.png, so the text ends
                    // in -12345678903f. The prefix must be exactly two hex digits for Guid.Parse
                    // to accept the result.
                    string extractedguidi = Solids.VizGuid.ToString().Substring(0, Solids.VizGuid.ToString().Length - 2);
                    string preGuid = fn.Split('_').First();
                    extractedguidi += preGuid;
                    Guid extractedguid = Guid.Parse(extractedguidi);
                    // Insertion stops once VizBgs holds as many entries as files has paths. That
                    // count includes files without an underscore. Entries already in the shared
                    // dictionary count toward the limit, so an earlier load can leave no room
                    // here.
                    if (Solids.VizBgs.Count < files.Count())
                    {
                        // A key already in VizBgs makes Dictionary.Add throw ArgumentException.
                        // That exception, and any exception from FromFileName, goes to the debug
                        // output, and the loop moves on to the next file. Two files with the same
                        // prefix therefore keep only the first one enumerated.
                        try
                        {
                            Solids.VizBgs.Add(extractedguid, file.FromFileName());
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine(e.Message);
                        }
                    }
                }
            }

            // Four visualizer type images are loaded from fixed png paths into indexes 0 to 3,
            // matching the four-slot array that VizTypes starts with. Unlike the fields above,
            // they go through FromFileName into a Texture2D array, not through NPC.
            VizTypes[0] = (Solids.DefaultContentManager.RootDirectory + @"\Interface\VizTypes\viztype1.png").FromFileName();
            VizTypes[1] = (Solids.DefaultContentManager.RootDirectory + @"\Interface\VizTypes\vizType2.png").FromFileName();
            VizTypes[2] = (Solids.DefaultContentManager.RootDirectory + @"\Interface\VizTypes\vizType3.png").FromFileName();
            VizTypes[3] = (Solids.DefaultContentManager.RootDirectory + @"\Interface\VizTypes\vizType4.png").FromFileName();
        }


        /// <summary>
        /// Load does not assign this shader, so it stays null until some other assignment sets it.
        /// </summary>
        public Effect BlurShader;

        /// <summary>
        /// Both sounds are set in Load from sfx\alert and sfx\snip.
        /// </summary>
        public SoundEffect Alert;
        public SoundEffect Snip;

        public TextureStorage.Unit Toggle_Ui;
        public TextureStorage.Unit Toggle_Auto;
        /// <summary>
        /// kb_on and kb_off are set to null explicitly, which is the same value a reference field
        /// has by default. Load assigns neither of them.
        /// </summary>
        public TextureStorage.Unit kb_on = null;
        public TextureStorage.Unit kb_off = null;
        public TextureStorage.Unit MacMenuButtons;

        /// <summary>
        /// None of the SpriteFont fields in this class are assigned by Load. They remain null until
        /// set from outside the class.
        /// </summary>
        public SpriteFont textule;
        public SpriteFont TextEntryFont;

        public SpriteFont sbfont;
        public SpriteFont esfont;

        public TextureStorage.Unit BackButton;
        public TextureStorage.Unit SimpleArrow;
        public TextureStorage.Unit AddChannel;
        public TextureStorage.Unit KeyCap;
        public TextureStorage.Unit LargeKeyCap;

        public SpriteFont largeText;
        public SpriteFont uberlargeText;


        /// <summary>
        /// Fifty slots, all null when the object is constructed. Load fills none of them, so any
        /// reader has to expect null entries.
        /// </summary>
        public TextureStorage.Unit[] FXIMG = new TextureStorage.Unit[50];

        /// <summary>
        /// FXIMGTop and FXIMGBigTop have five slots each, and Load fills neither array.
        /// </summary>
        public TextureStorage.Unit[] FXIMGTop = new TextureStorage.Unit[5];
        public TextureStorage.Unit[] FXIMGBigTop = new TextureStorage.Unit[5];
        public TextureStorage.Unit contextmenu_popup_header_image;
        /// <summary>
        /// Load sets the popup header image from popupmenu_header but never sets this body image.
        /// </summary>
        public TextureStorage.Unit contextmenu_popup_body_image;

        public TextureStorage.Unit pgrad;
        public TextureStorage.Unit TriggerCursor;
        public TextureStorage.Unit TriggerCursorTop;
        public TextureStorage.Unit TriggerCursorBot;
        /// <summary>
        /// The keyboard textures from here through kb_sym_pressed come in normal and pressed
        /// variants. Load loads none of them, so all ten stay null until assigned.
        /// </summary>
        public TextureStorage.Unit kb_alpha_LOWER;
        public TextureStorage.Unit kb_alpha_UPPER;
        public TextureStorage.Unit kb_accent_LOWER;
        public TextureStorage.Unit kb_accent_UPPER;
        public TextureStorage.Unit kb_sym;
        public TextureStorage.Unit kb_alpha_LOWER_pressed;
        public TextureStorage.Unit kb_alpha_UPPER_pressed;
        public TextureStorage.Unit kb_accent_LOWER_pressed;
        public TextureStorage.Unit kb_accent_UPPER_pressed;
        public TextureStorage.Unit kb_sym_pressed;


        public TextureStorage.Unit IMObscure;
        public TextureStorage.Unit IMSelected;
        public TextureStorage.Unit IMUnselected;
        public TextureStorage.Unit IMSelectedBorder;
        public TextureStorage.Unit IMUnselectedBorder;

        /// <summary>
        /// Six slots that Load does not fill.
        /// </summary>
        public TextureStorage.Unit[] ctypemask = new TextureStorage.Unit[6];
        public TextureStorage.Unit perf_base;
        public TextureStorage.Unit gradient;

        public TextureStorage.Unit xfader_base;
        public TextureStorage.Unit xfader_button;


        public TextureStorage.Unit volume_wheel;
        public TextureStorage.Unit volume_notch;
        public TextureStorage.Unit volume_glow;
        

        public TextureStorage.Unit volsign;
        public TextureStorage.Unit volsign_oobleft;
        public TextureStorage.Unit volsign_oobright;

        public TextureStorage.Unit menuarrows;

        public TextureStorage.Unit checkboxon;
        public TextureStorage.Unit checkboxoff;

        public TextureStorage.Unit mnsVStha;
        public TextureStorage.Unit livesend;

        public TextureStorage.Unit FileDialogueTop;
        public TextureStorage.Unit FileDialogueBottom;
        public TextureStorage.Unit MenuDialogueTop;
        public TextureStorage.Unit MenuDialogueTopOptions;
        public TextureStorage.Unit MenuDialogueTopTutorials;
        public TextureStorage.Unit MenuDialogueBottom;
        public TextureStorage.Unit AutomationEndMarker;
        public TextureStorage.Unit AutomationStartMarker;
        public TextureStorage.Unit newmenumask;

        public TextureStorage.Unit infobar;
        public TextureStorage.Unit infobar2;
        public TextureStorage.Unit infobar3;

        public TextureStorage.Unit visinfobar;

        public TextureStorage.Unit mask;
        public TextureStorage.Unit mask2;
        public TextureStorage.Unit ytopurchase;

        public TextureStorage.Unit xmb_arrow_down;
        public TextureStorage.Unit xmb_left_button;
        public TextureStorage.Unit xmb_right_button;
        public TextureStorage.Unit xmb_pack_box;
        public TextureStorage.Unit xmb_slice_glow;
        public TextureStorage.Unit xmb_slice_glow_wcover;

        public TextureStorage.Unit padicon;
        public TextureStorage.Unit djheroicon;
        public TextureStorage.Unit companylogo;

        public TextureStorage.Unit oosmask;

        public TextureStorage.Unit gridPattern;
        public TextureStorage.Unit gridPattern2;
        public TextureStorage.Unit megaicon;

        public TextureStorage.Unit cpmask;
        public TextureStorage.Unit acpmask;
        public TextureStorage.Unit dacpmask;

        public TextureStorage.Unit LoopNameBG;
        public TextureStorage.Unit LoopNameBG2;
        public TextureStorage.Unit LoopNameBGshadow;
        public TextureStorage.Unit cmmask;
        public TextureStorage.Unit iconvs;

        public TextureStorage.Unit clm;
        public TextureStorage.Unit disk;

        public TextureStorage.Unit menuSelected;
        public TextureStorage.Unit menuSelectedSmall;
        public TextureStorage.Unit menuUnselected;

        public TextureStorage.Unit filemenuScrollUp;
        public TextureStorage.Unit filemenuScrollDown;

        public TextureStorage.Unit MixerBase;
        public TextureStorage.Unit MixerText;
        public TextureStorage.Unit MixerSelector;
        public TextureStorage.Unit MixerSelectormixer;
        public TextureStorage.Unit MixerGreenNotch;
        public TextureStorage.Unit MixerRedNotch;
        public TextureStorage.Unit MixerBlueNotch;
        public TextureStorage.Unit MixeroffNotch;

        public TextureStorage.Unit filemenuSelected;
        public TextureStorage.Unit filemenuUnselected;
        public TextureStorage.Unit filemenubodybg;
        public TextureStorage.Unit mSprite;
        public TextureStorage.Unit cursor;

        public TextureStorage.Unit contextmenu_unselected;
        public TextureStorage.Unit contextmenu_selected;

        public TextureStorage.Unit contextmenu_scrollup;
        public TextureStorage.Unit contextmenu_scrolldown;

        public TextureStorage.Unit contextmenu_border;
        public TextureStorage.Unit popupmenu_border;

        public TextureStorage.Unit contextmenu_shadow;
        public TextureStorage.Unit popupmenu_shadow;

        public TextureStorage.Unit menuBG;

        public TextureStorage.Unit ybutton;

        public TextureStorage.Unit textEditor;
        public TextureStorage.Unit logo;
        public TextureStorage.Unit image_slider;
        public TextureStorage.Unit image_slider_curs;
        public TextureStorage.Unit blankpackimg;
        public TextureStorage.Unit SideGradient;
        public TextureStorage.Unit XboxButtons;
        public TextureStorage.Unit HoldXboxButtons;
        public TextureStorage.Unit RepeatingTexture;

        public TextureStorage.Unit endMarker;
        public TextureStorage.Unit loopStartMarker;
        public TextureStorage.Unit loopEndMarker;

        public TextureStorage.Unit AutomationCursor;

        public TextureStorage.Unit DialogueProgress;

        public TextureStorage.Unit Dialogue;

        /// <summary>
        /// Four slots, filled in index order by the loop in Load.
        /// </summary>
        public TextureStorage.Unit[] contextmenu_anchor = new TextureStorage.Unit[4];
        /// <summary>
        /// Twenty slots that Load never fills.
        /// </summary>
        public TextureStorage.Unit[] throbber = new TextureStorage.Unit[20];
       

        /// <summary>
        /// Load adds the keys mb_left, mb_right, mb_middle, mb_scroll and mb_move. Reading any
        /// other key through the indexer throws KeyNotFoundException, and TryGetValue avoids that.
        /// </summary>
        public Dictionary<string, TextureStorage.Unit> MouseButtonImages = new Dictionary<string, TextureStorage.Unit>();

        /// <summary>
        /// This is a settable property, so other code can replace the whole array. Load writes
        /// indexes 0 to 3 into whichever array is present when it runs, so a replacement shorter
        /// than four slots makes Load throw.
        /// </summary>
        public Texture2D[] VizTypes { get; set; } = new Texture2D[4];

        /// <summary>
        /// Each xmb field holds one numbered image from the newXMB folder, set near the start of
        /// Load.
        /// </summary>
        public TextureStorage.Unit xmb00;
        public TextureStorage.Unit xmb01;
        public TextureStorage.Unit xmb02;
        public TextureStorage.Unit xmb03;
        public TextureStorage.Unit xmb04;
        public TextureStorage.Unit xmb05;

        /// <summary>
        /// The six logo fields are filled from same-named images under Interface\Logos, right after
        /// the xmb images in Load.
        /// </summary>
        public TextureStorage.Unit logo_cscore;
        public TextureStorage.Unit logo_directx;
        public TextureStorage.Unit logo_monogame;
        public TextureStorage.Unit logo_naudio;
        public TextureStorage.Unit logo_ogg;
        public TextureStorage.Unit logo_opengl;
    }
}
