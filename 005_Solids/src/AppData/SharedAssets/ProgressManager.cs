/*
 * Shows stacked progress and notice boxes in the bottom-right corner of the screen. Creating a
 * ProgressInstance adds a matching ProgressInstanceDummy to the shared static Progresses list.
 * After that, each property set on the instance copies all its values onto that dummy, found by
 * Id. Draw reads only the dummies, animates each box in and out by wall-clock time, and stamps the
 * kill time. A box with no MaxValue closes itself after five seconds; one with a MaxValue stays
 * until KillMe is set or the instance is disposed, and finished dummies leave the list only in
 * Draw.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
namespace selbevex
{
    public static class ProgressManager
    {
        /// <summary>
        /// Shared by every ProgressInstance and by Draw; entries are matched by Id and are removed
        /// only at the end of Draw.
        /// </summary>
        public static List<ProgressInstanceDummy> Progresses = new List<ProgressInstanceDummy>();
        /// <summary>
        /// Must be assigned before any ProgressInstance is built, since its constructor reads
        /// game.UserSettings with no null check; Draw uses its own parameter, not this field.
        /// </summary>
        public static SelbevexCoreGame game;
        public static void Draw(SelbevexCoreGame game)
        {
            // Without the font nothing is drawn, and no box ages out or is removed, because all of
            // that bookkeeping happens further down in this method.
            if (game.Assets.esfont == null)
                return;
            Solids.SpriteBatchManager.StartBatch();
            int y = 0;
            int heightoffset = 10;
            int boxWidth = 400;
            int xoffset = 10;
            // Boxes stack upward from the bottom edge, 400 wide and 10 in from the right edge;
            // each box's top becomes the reference for the next one.
            int currtop = game.bottomEdge;
            // Iterates a copy, so the list may change, for example through a new ProgressInstance,
            // while boxes are being drawn.
            foreach (ProgressInstanceDummy pid in Progresses.ToList())
            {
                // Boxes with a bar are 130 tall and plain notices 60. The drawn rectangle is 10
                // shorter and sits 10 above currtop, so boxes are 20 apart.
                int boxheight = 130;

                if (pid.MaxValue == null)
                {
                    boxheight = 60;
                }
                var extraoffset = 0;
                if (pid.Texture != null)
                {
                    // Shifts the text right by 64 to clear the icon drawn at the box's left.
                    extraoffset = 64;
                }

                y += 1;
                Rectangle r1 = new Rectangle(game.rightEdge - boxWidth - xoffset, currtop - boxheight - heightoffset, boxWidth, boxheight - heightoffset);
                float lerpVal = (float)(DateTime.Now - pid.Created).TotalSeconds;
                float opac = 1;
                TimeSpan timeKilled = TimeSpan.Zero;
                if (pid.KilledTime != null)
                {
                    timeKilled = DateTime.Now - pid.KilledTime.Value;
                }

                // Closing: the box shrinks toward its bottom edge and fades over a quarter second.
                // For example, 0.1 s after the kill lt is 0.4 and then 0.6, so a 120-high
                // rectangle draws 72 high at 60% opacity; past 0.25 s the box is flagged for
                // removal.
                if (timeKilled.TotalSeconds > 0)
                {
                    float lt = (float)timeKilled.TotalSeconds * 4;
                    if (lt > 1)
                    {
                        lt = 1;
                        pid.ActuallyKillMe = true;
                    }
                    lt = 1 - lt;
                    opac = lt;
                    r1 = new Rectangle(r1.X, r1.Y + r1.Height - ((int)(r1.Height * (lt))), r1.Width, (int)(r1.Height * (lt)));

                }
                else
                {
                    // Opening: in the first half second the box grows up from its bottom and fades
                    // in. At 0.25 s lerpVal becomes 0.5, so a 120-high rectangle draws 60 high at
                    // half opacity; after that the box stays full size.
                    if (lerpVal < 0.5f)
                    {
                        lerpVal *= 2;
                        r1 = new Rectangle(r1.X, r1.Y + r1.Height - (int)(r1.Height * lerpVal), r1.Width, (int)(r1.Height * lerpVal));
                        opac = lerpVal;
                    }
                }
                // The next box stacks on this box's animated top, so neighbours slide as a box
                // opens or closes.
                currtop = r1.Y;
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, r1, Color.White * .8f * opac);
                if (pid.Text != null)
                {
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(game.Assets.esfont, pid.Text, new Vector2(r1.X + 5 + extraoffset, r1.Y + 5), Color.Black * opac);
                }
                if (!string.IsNullOrWhiteSpace(pid.SubText))
                {

                    if (game.Assets.esfont != null)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(game.Assets.esfont, pid.SubText, new Vector2(r1.X + 5 + extraoffset, r1.Y + 25), Color.Black * opac, 0, Vector2.Zero, .7f, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 1f);

                    }
                }
                if (pid.Texture != null)
                {
                    Solids.SpriteBatchManager.SpriteBatch.Draw(pid.Texture, new Rectangle(r1.X - 10, r1.Y, 128, 50), null, Color.White * opac);
                }
                // A lifted comparison: a null or zero MaxValue draws no bar.
                if (pid.MaxValue > 0)
                {
                    var internalBoxR = new Rectangle(r1.X + 5, r1.Y + boxheight - 46, r1.Width - 10, 26);
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, internalBoxR, Color.White * .3f * opac);
                    // Fill width is the bar width scaled by CurrentValue/MaxValue; with a 390-wide
                    // bar, 3 of 4 fills 292.
                    var internalBoxR2 = new Rectangle(internalBoxR.X, internalBoxR.Y, (int)((internalBoxR.Width) * ((float)pid.CurrentValue / pid.MaxValue.Value)), internalBoxR.Height);
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, internalBoxR2, Color.Green * opac);

                    var internalBoxText = pid.CurrentValue + "/" + pid.MaxValue.ToString();
                    var internalBoxSize = game.Assets.esfont.MeasureString(internalBoxText).X;
                    // Right-aligns the "3/4"-style label 4 px inside the end of the fill, but
                    // never left of the bar's start, so a short fill keeps the label at the left.
                    var iX = (int)Math.Max((internalBoxR2.X + internalBoxR2.Width) - internalBoxSize - 4, internalBoxR2.X);
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(game.Assets.esfont, internalBoxText, new Vector2(iX, internalBoxR2.Y + 2), Color.Black * opac);
                }
                if (pid.MaxValue == null)
                {
                    // Notices with no MaxValue close themselves five seconds after creation,
                    // unless they are already closing.
                    if (pid.Created + TimeSpan.FromSeconds(5) < DateTime.Now && pid.MaxValue == null && pid.KilledTime == null)
                    {
                        pid.KillMe = true;
                    }
                }
                // Stamps the kill time once; from the next call, the closing branch runs.
                if (pid.KillMe && !pid.KilledTime.HasValue)
                {
                    pid.KilledTime = DateTime.Now;
                }
            }
            Solids.SpriteBatchManager.EndBatch();
            // Removal waits until the loop and the batch have ended, and only dummies whose fade
            // has finished are removed.
            var killList = Progresses.Where(x => x.ActuallyKillMe).ToList();
            foreach (var kM in killList)
            {
                Progresses.Remove(kM);
            }
        }

        /// <summary>
        /// Plain copy of one box's state, read by Draw. Setting KillMe requests the fade; Draw sets
        /// ActuallyKillMe when the fade ends.
        /// </summary>
        public class ProgressInstanceDummy
        {
            public DateTime Created { get; set; } = DateTime.Now;
            public Guid Id { get; set; } = Guid.NewGuid();
            public bool ActuallyKillMe = false;
            public DateTime? KilledTime { get; set; }
            public string Text { get; set; }
            public string SubText { get; set; }
            public int? MaxValue { get; set; }
            public int CurrentValue { get; set; }
            public Microsoft.Xna.Framework.Graphics.Texture2D Texture { get; set; }
            public bool KillMe { get; set; }
        }
        /// <summary>
        /// Handle for one box. Each property setter stores its value and then pushes the whole
        /// state onto the dummy with the same Id. Disposing starts the fade-out, about a quarter
        /// second before Draw removes the box.
        /// </summary>
        public class ProgressInstance : IDisposable
        {
            private DateTime created = DateTime.Now;
            public DateTime Created {
                get => created;
                set
                {
                    created = value;
                    UpdateDummy();
                }
            }
            private DateTime? killedTime;
            public DateTime? KilledTime
            {
                get => killedTime;
                set
                {
                    killedTime = value;
                    UpdateDummy();
                }
            }
            /// <summary>
            /// The dummy is found by this Id. Assigning an Id that matches no dummy detaches the
            /// instance, and its setters then only mark it killed.
            /// </summary>
            private Guid id = Guid.NewGuid();
            public Guid Id
            {
                get => id;
                set
                {
                    id = value;

                    UpdateDummy();
                }
            }
            private string text;

            public string Text
            {
                get => text;
                set
                {
                    text = value;
                    UpdateDummy();
                }
            }
            private string subText;
            public string SubText
            {
                get => subText;
                set
                {
                    subText = value;
                    UpdateDummy();
                }
            }
            private int? maxValue;
            public int? MaxValue {
                get => maxValue;
                set
                {
                    maxValue = value;
                    UpdateDummy();
                } }
            private int currentValue;

            public int CurrentValue
            {
                get => currentValue;
                set
                {
                    currentValue = value;
                    UpdateDummy();
                }
            }
            private Microsoft.Xna.Framework.Graphics.Texture2D texture;
            public Microsoft.Xna.Framework.Graphics.Texture2D Texture
            {
                get => texture;
                set
                {
                    texture = value;
                    UpdateDummy();
                }
            }
            private bool killMe;
            public bool KillMe
            {
                get => killMe;
                set
                {
                    killMe = value;
                    UpdateDummy();
                }
            }
            /// <summary>
            /// Copies every field, not only the changed one. When the dummy is gone, for example
            /// after Draw removed it, it sets the backing field killMe directly, so the KillMe
            /// setter is not re-entered.
            /// </summary>
            private void UpdateDummy()
            {
                var item = Progresses.FirstOrDefault(x => x.Id == Id);
                if (item == null)
                {
                    killMe = true;
                    return;
                }
                item.Created = Created;
                item.CurrentValue = CurrentValue;
                item.KilledTime = KilledTime;
                item.KillMe = KillMe;
                item.MaxValue = MaxValue;
                item.SubText = SubText;
                item.Text = Text;
                item.Texture = Texture;
            }
            /// <summary>
            /// Setting KilledTime already pushes the state; the dummy starts closing on the next
            /// Draw.
            /// </summary>
            public void Dispose()
            {
                KilledTime = DateTime.Now;
                UpdateDummy();
            }
            /// <summary>
            /// Sees the backing fields as they stand when the body runs; values from an object
            /// initializer arrive afterwards through the setters and UpdateDummy.
            /// </summary>
            public ProgressInstance()
            {
                if (Text == null || Progresses.All(x =>
                x.Text != Text &&
                x.SubText != SubText ||
                MaxValue == 0))
                {
                    // The dummy shares this instance's Id, which is how UpdateDummy finds it
                    // later.
                    var PID = new ProgressInstanceDummy
                    {
                        Created = Created,
                        CurrentValue = CurrentValue,
                        KilledTime = KilledTime,
                        Id = Id,
                        KillMe = KillMe,
                        MaxValue = MaxValue,
                        SubText = SubText,
                        Text = Text,
                        Texture = Texture
                    };
                    if (Text != null)
                    {
                        Solids.LoadingMessage = Text;
                    }
                    Progresses.Add(PID);
                    System.Diagnostics.Debug.WriteLine(PID.Text);
                    // Plays a quiet alert only when the user setting allows it, reaching the
                    // settings through the static game field.
                    if (game.UserSettings.MakeBoops)
                    {
                        AudioHelpers.PlaySoundSafe("alert", true, .2f);
                    }
                }
                
            }
        }
    }
}
