/*
 * Shows stacked notification panels in the bottom-right corner of the game window. Callers hold a
 * ProgressInstance, whose constructor adds a ProgressInstanceDummy to the static Progresses list
 * and whose setters copy every value onto the dummy with the same Id. Each frame, Draw reads the
 * dummies and grows new ones in over half a second. It shrinks them out over a quarter second once
 * KilledTime is set, then removes the ones that have finished. Disposing a handle starts the fade,
 * and panels without a MaxValue start it on their own after five seconds. The static game field
 * must be set before any ProgressInstance is built, because the constructor reads its settings.
 */
using selbevex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BriroLin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace dorvezo
{
    public static class ProgressManager
    {
        /// <summary>
        /// Draw loops over a copy of this list, so entries added while it draws are drawn from the
        /// next frame.
        /// </summary>
        public static List<ProgressInstanceDummy> Progresses = new List<ProgressInstanceDummy>();
        public static void Draw(Game1 game, ExtendedSpriteBatch spriteBatch)
        {
            spriteBatch.Begin("Draw");

            int heightPer = 0;

            int buffer = 10;
            int width = 400;

            int vertBuffer = 10;

            // Panels stack upward from the bottom edge; after each panel, currentHeight moves to
            // its top so the next one is placed above it.
            int currentHeight = game.bottomEdge;

            foreach (var progress in Progresses.ToList())
            {
                // The nominal height is 130 with a bar and 60 for text only. The drawn rectangle
                // is height minus buffer, placed buffer above currentHeight minus height, so a 130
                // panel is 120 px tall with a 20 px gap below it.
                int height = 130;

                if (progress.MaxValue == null)
                {
                    height = 60;
                }

                int offsetToText = 0;
                if (progress.Texture != null)
                {
                    offsetToText = 64;
                }

                heightPer++;
                Rectangle rect = new Rectangle(game.rightEdge - width - vertBuffer, currentHeight - height - buffer, width, height - buffer);

                float secondsSinceCreated = (float)(DateTime.Now - progress.Created).TotalSeconds;

                
                float alpha = 1;

                TimeSpan timeSinceKilled = TimeSpan.Zero;
                if(progress.KilledTime != null)
                {
                    timeSinceKilled = (DateTime.Now - progress.KilledTime.Value);
                }

                // Fade-out: per = seconds × 4, clamped at 1 after 0.25 s, which also marks the
                // panel for removal; it is then inverted. Example: at 0.1 s per is 0.4, then 0.6,
                // so a 120 px panel is drawn 72 px tall with its bottom fixed and alpha 0.6.
                if (timeSinceKilled.TotalSeconds > 0)
                {
                    float per = (float)(timeSinceKilled.TotalSeconds * 4);
                    if(per > 1)
                    {
                        per = 1;
                        progress.ActuallyKillMe = true;
                    }
                    per = 1 - per;

                    alpha = per;
                    rect = new Rectangle(
                        rect.X,
                        (rect.Y + (rect.Height)) - (int)(rect.Height * per),
                        rect.Width,
                        (int)(rect.Height * (per)));
                }
                else
                {
                    // Fade-in over half a second: doubling maps 0–0.5 s onto 0–1, so at 0.25 s the
                    // panel is half height and half opaque.
                    if (secondsSinceCreated < 0.5f)
                    {
                        secondsSinceCreated *= 2;

                        rect = new Rectangle(
                        rect.X,
                        (rect.Y + (rect.Height)) - (int)(rect.Height * secondsSinceCreated),
                        rect.Width,
                        (int)(rect.Height * (secondsSinceCreated)));

                        alpha = secondsSinceCreated;
                    }
                }

                // Taking the animated top means panels above slide down as this one shrinks and up
                // as it grows.
                currentHeight = rect.Y;

                spriteBatch.Draw(game.pixel, rect, Color.White * 0.8f * alpha);

                spriteBatch.DrawString(game.Assets.esfont, progress.Text, new Vector2(rect.X + 5 + offsetToText, rect.Y + 5), Color.Black * alpha);

                if (!string.IsNullOrWhiteSpace(progress.SubText))
                {
                    // The subtext is drawn through the inner sprite batch at 0.7 scale, 20 px
                    // below the title.
                    spriteBatch.spriteBatch.DrawString(game.Assets.esfont, progress.SubText, new Vector2(rect.X + 5 + offsetToText, rect.Y + 25), Color.Black * alpha, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 1);
                }


                if (progress.Texture != null)
                {
                    // The icon is drawn at half scale starting 35 px left of the panel; the text
                    // is pushed 64 px right whenever an icon is set.
                    spriteBatch.Draw(progress.Texture, new Vector2(
                      rect.X - 35,
                      rect.Y + 5
                      ), null, Color.White * alpha, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 1);
                }

                // A null MaxValue compares false here, and so does zero, so neither draws a bar.
                if (progress.MaxValue > 0)
                {
                    // The bar is 26 px tall and sits 46 px above the panel's nominal bottom.
                    Rectangle progresRect = new Rectangle(rect.X + 5, rect.Y - 46 + height, rect.Width - 10, 26);
                    spriteBatch.Draw(game.pixel, progresRect, Color.White * 0.3f * alpha);
                    // The fill is the bar width × CurrentValue / MaxValue; with a 390 px bar, 3 of
                    // 4 fills 292 px.
                    Rectangle progressMade = new Rectangle(progresRect.X, progresRect.Y, (int)(progresRect.Width * ((float)progress.CurrentValue / progress.MaxValue.Value)), progresRect.Height);
                    spriteBatch.Draw(game.pixel, progressMade, Color.Green * alpha);

                    string text = progress.CurrentValue + "/" + progress.MaxValue;
                    var len = game.Assets.esfont.MeasureString(text).X;

                    // The "current/max" label is right-aligned 4 px inside the end of the fill,
                    // but never starts left of the bar.
                    var pos1 = (int)Math.Max(progressMade.X + progressMade.Width - len - 4, progressMade.X);
                    spriteBatch.DrawString(game.Assets.esfont, text, new Vector2(pos1, progressMade.Y + 2), Color.Black * alpha);
                }

                // Text-only panels ask to be killed once they are more than 5 s old, unless a fade
                // has already started.
                if(progress.MaxValue == null)
                {
                    if (progress.Created + TimeSpan.FromSeconds(5) < DateTime.Now && progress.MaxValue == null)
                    {
                        if(progress.KilledTime == null)
                        {
                            progress.KillMe = true;
                        }
                    }
                }

                // KillMe turns into a fade the first frame it is seen; KilledTime is set only
                // once, so the fade is not restarted.
                if(progress.KillMe && progress.KilledTime == null)
                {
                    progress.KilledTime = DateTime.Now;
                }

            }

            spriteBatch.End();

            // Removal happens after End and outside the loop over the snapshot.
            var actual = Progresses.Where(x => x.ActuallyKillMe).ToList();
            foreach (var item in actual)
            {
                Progresses.Remove(item);
            }
        }

        /// <summary>
        /// The copy that Draw actually reads. KillMe asks for a fade; ActuallyKillMe is set by Draw
        /// once the fade has finished, and the entry is then removed.
        /// </summary>
        public class ProgressInstanceDummy
        {
            public DateTime Created { get; set; } = DateTime.Now;
            public DateTime? KilledTime { get; set; }
            public string Text { get; set; }
            public string SubText { get; set; }
            public int? MaxValue { get; set; }
            public int CurrentValue { get; set; }
            public Guid Id { get; set; } = Guid.NewGuid();
            public Microsoft.Xna.Framework.Graphics.Texture2D Texture { get; set; }
            public bool KillMe { get; set; }

            public bool ActuallyKillMe = false;
        }

        public static Game1 game;
        /// <summary>
        /// Caller-side handle. Each setter writes its backing field and calls UpdateDummy, so the
        /// drawn copy follows every change.
        /// </summary>
        public class ProgressInstance : IDisposable
        {
            DateTime created = DateTime.Now;
            Guid id = Guid.NewGuid();

            public DateTime Created
            {
                get { return created; }
                set
                {
                    created = value;
                    UpdateDummy();
                }
            }

            DateTime? killedTime = null;

            public DateTime? KilledTime
            {
                get { return killedTime; }
                set
                {
                    killedTime = value;
                    UpdateDummy();
                }
            }
            public Guid Id
            {
                get { return id; }
                set
                {
                    id = value;
                    UpdateDummy();
                }
            }





            string text = null;
            string subText = null;
            int? maxValue = null;
            int currentValue = 0;
            Microsoft.Xna.Framework.Graphics.Texture2D texture = null;
            bool killMe = false;

            public string Text
            {
                get
                {
                    return text;
                }
                set
                {
                    text = value;
                    UpdateDummy();
                }
            }

            public string SubText
            {
                get
                {
                    return subText;
                }
                set
                {
                    subText = value;
                    UpdateDummy();
                }
            }

            public int? MaxValue
            {
                get
                {
                    return maxValue;
                }
                set
                {
                    maxValue = value;
                    UpdateDummy();
                }
            }

            public int CurrentValue
            {
                get
                {
                    return currentValue;
                }
                set
                {
                    currentValue = value;
                    UpdateDummy();
                }
            }

            public Microsoft.Xna.Framework.Graphics.Texture2D Texture
            {
                get
                {
                    return texture;
                }
                set
                {
                    texture = value;
                    UpdateDummy();
                }
            }

            public bool KillMe
            {
                get
                {
                    return killMe;
                }
                set
                {
                    killMe = value;
                    UpdateDummy();
                }
            }

            /// <summary>
            /// Looks up the dummy by Id and copies every field except Id onto it. If the dummy is
            /// gone, for example after its fade finished, only the backing killMe is set; this does
            /// not call the setter, so there is no recursion.
            /// </summary>
            private void UpdateDummy()
            {
                var item = Progresses.FirstOrDefault(x => x.Id == this.Id);
                if(item == null)
                {
                    killMe = true;
                }
                else
                {
                    item.Created = this.Created;
                    item.CurrentValue = this.CurrentValue;
                    item.KilledTime = this.KilledTime;
                    item.KillMe = this.KillMe;
                    item.MaxValue = this.MaxValue;
                    item.SubText = this.SubText;
                    item.Text = this.Text;
                    item.Texture = this.Texture;
                }
            }

            public ProgressInstance()
            {
                // The constructor body runs before any object-initializer assignments, so Text is
                // still null here. The check therefore passes and a dummy is added; values set
                // afterwards reach it through the setters.
                bool allDifferent = Text == null || Progresses.All(x => (x.Text != Text && x.SubText != SubText) || MaxValue == 0);

                if (allDifferent)
                {
                    ProgressInstanceDummy prog = new ProgressInstanceDummy()
                    {
                        Created = this.Created,
                        CurrentValue = this.CurrentValue,
                        KilledTime = this.KilledTime,
                        Id = this.Id,
                        KillMe = this.KillMe,
                        MaxValue = this.MaxValue,
                        SubText = this.SubText,
                        Text = this.Text,
                        Texture = this.Texture
                    };
                    Progresses.Add(prog);
                    Debug.WriteLine(prog.Text);

                    // Plays the alert at 0.2 volume only when the MakeBoops setting is on; a null
                    // game throws here.
                    if (game.Settings.MakeBoops)
                        AudioHelpers.PlaySoundSafe("newalert", true, 0.2f);
                }
            }

            /// <summary>
            /// Setting KilledTime already syncs the dummy through its setter. Draw then sees
            /// KilledTime and fades the panel out over a quarter second before removing it.
            /// </summary>
            public void Dispose()
            {
                KilledTime = DateTime.Now;
                UpdateDummy();
            }
        }
    }
}
