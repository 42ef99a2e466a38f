/*
 * Loads the alert popup's textures and sound, plus the two fonts it is handed, into static fields
 * that other code reads directly. AlertComponents.Initialize stores the given fonts, loads the
 * left, right and center backgrounds and the alert sound through the content manager, and then
 * calls AlertTypes.Initialize to load the icon textures. Every field is null until that call has
 * run, so it has to happen before any alert uses them. Calling it again reassigns the fields.
 */
using System.Dynamic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace selbevex
{

    /// <summary>
    /// Icon textures that callers pass along with an alert; for example, exclamation goes with
    /// failure messages. Initialize assigns only nine of these sixteen fields, and the others stay
    /// null unless something else sets them.
    /// </summary>
    public static class AlertTypes {
        public static Texture2D exclamation;
        public static Texture2D award;
        public static Texture2D cross;
        public static Texture2D disk;
        public static Texture2D happyface;
        public static Texture2D oprah;
        public static Texture2D headset;
        public static Texture2D pad;
        public static Texture2D paintbrush;
        public static Texture2D poof;
        public static Texture2D question;
        public static Texture2D sadface;
        public static Texture2D saxamaboom;
        public static Texture2D tick;
        public static Texture2D transmit;
        public static Texture2D work;

        /// <summary>
        /// Called from AlertComponents.Initialize with the same content manager, after the
        /// backgrounds and sound have loaded.
        /// </summary>
        public static void Initialize(ExtendedContentManager NPC) {
            exclamation = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_Alert", false);
            cross = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_Cross", false);
            disk = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_Disk", false);
            oprah = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_Oprah", false);
            pad = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_Pad", false);
            poof = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_poof", false);
            tick = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_Tick", false);
            transmit = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_Transmit", false);
            work = NPC.Load<Texture2D>("Interface\\Alert\\Icons\\alert_Work", false);
        }
    }

    public static class AlertComponents
    {

        public static Texture2D AlertBGLeft;
        public static Texture2D AlertBGCenter;
        public static Texture2D AlertBGRight;
        public static Texture2D AlertLEDON;
        public static Texture2D AlertLEDOFF;
        public static SoundEffect Alert;
        public static SpriteFont SmallFont;
        public static SpriteFont LargeFont;

        /// <summary>
        /// The fonts come from the caller rather than being loaded here, so these fields refer to
        /// the same SpriteFont objects the caller holds.
        /// </summary>
        public static void Initialize(ExtendedContentManager NPC, SpriteFont InputLargeFont, SpriteFont InputSmallFont)
        {
            LargeFont = InputLargeFont;
            SmallFont = InputSmallFont;
            AlertBGLeft = NPC.Load<Texture2D>("Interface\\Alert\\left", false);
            AlertBGRight = NPC.Load<Texture2D>("Interface\\Alert\\right", false);
            AlertBGCenter = NPC.Load<Texture2D>("Interface\\Alert\\center", false);
            Alert = NPC.Load<SoundEffect>("sfx\\alert", false);
            // Icons load last, so an exception while loading a background or the sound leaves
            // every icon field null.
            AlertTypes.Initialize(NPC);
        }

    }
}
