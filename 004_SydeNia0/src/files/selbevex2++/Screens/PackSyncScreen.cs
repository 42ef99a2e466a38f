/*
 * Syncs locally installed loop packs with the ones the account is licensed for, and shows one
 * status row per licensed pack. The constructor starts an asynchronous pass that fetches the
 * licensed list and compares it with installed packs by Id and by checksum. It then downloads
 * missing packs first and stale ones after, one at a time. Draw reads the fields that this pass
 * updates: installMe and progress drive the active progress bar, and the lists drive the status
 * text. Once the pass sets allLoaded, UpdateInput resyncs storage and opens the sequencer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using BriroLin;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using dorvezo;
using dorvezo.valleVio;

namespace dorvezo.Screens
{
    public class PackSyncScreen : IInputableScreen
    {
        /// <summary>
        /// Pack currently downloading; Draw shows a progress bar on its row instead of status text.
        /// </summary>
        NGProduct installMe = null;
        private readonly ExtendedSpriteBatch spriteBatch = null;
        private readonly selbevex.Assets assets = null;
        private List<NGPackStorage.InstalledPackDetails> installed = new List<NGPackStorage.InstalledPackDetails>();
        private List<NGProduct> licensed = new List<NGProduct>();
        /// <summary>
        /// Deferred query: each enumeration, including every Any call in Draw, asks the service for
        /// the checksums again.
        /// </summary>
        private IEnumerable<NGPackStorage.InstalledPackDetails> badChecksums = new List<NGPackStorage.InstalledPackDetails>();
        private List<NGProduct> toInstall = new List<NGProduct>();
        private bool allLoaded = false;
        private bool buttonsActive = true;
        /// <summary>
        /// Download progress on a 0 to 100 scale, written by the download callback.
        /// </summary>
        private float progress = 0;
        private bool waitForExit = false;

        public PackSyncScreen(ExtendedSpriteBatch spriteBatch, selbevex.Game1 game, bool wait = false)
        {
            waitForExit = wait;
            this.spriteBatch = spriteBatch;
            // Not awaited, so the constructor returns while the sync runs, and allLoaded stays
            // false until the sync ends.
            Logic(game);
        }

        public bool Draw(GameTime gameTime, selbevex.Game1 game)
        {
            var pixel = game.pixel;

            spriteBatch.Begin();

            spriteBatch.DrawString(game.Assets.largeText, "Pack Sync", new Vector2(10, 10), Color.White);

            int offset = 0;
            bool bg = true;
            foreach (var pack in licensed)
            {
                // Rows are 65 pixels tall, start at y = 70 and alternate shades, so the third
                // pack's row starts at 200.
                spriteBatch.Draw(pixel, new Rectangle(0, 70 + offset, game.rightEdge, 65), bg ? Color.DarkGray * .1f : Color.DarkGray * .05f);
                spriteBatch.DrawString(game.Assets.textule, pack.Name, new Vector2(30, 83 + offset), Color.White);
                if (installMe != null && installMe.Id == pack.Id)
                {
                    spriteBatch.DrawBox(new Rectangle(game.rightEdge - 200, 93 + offset, 120, 35), Color.White);
                    // Fill width scales the 116-pixel interior of the box by progress; at 50 it is
                    // 58 pixels.
                    spriteBatch.Draw(pixel, new Rectangle(game.rightEdge - 198, 95 + offset, (int)((116f * (progress / 100f))), 31), Color.Green);
                } else
                {
                    // Missing packs are reported before stale ones, and a pack in neither list
                    // counts as installed.
                    if (toInstall.Any(x => x.Id == pack.Id))
                    {
                        spriteBatch.DrawString(game.Assets.textule, "not installed", new Vector2(game.rightEdge - 200, 83 + offset), Color.White);
                    } else if (badChecksums.Any(x => x.Id == pack.Id))
                    {
                        spriteBatch.DrawString(game.Assets.textule, "needs update", new Vector2(game.rightEdge - 200, 83 + offset), Color.White);
                    } else
                    {
                        spriteBatch.DrawString(game.Assets.textule, "installed", new Vector2(game.rightEdge - 200, 83 + offset), Color.White);
                    }
                }

                offset += 65;
                bg = !bg;
            }

            spriteBatch.End();

            return false;
        }

        public bool Update(GameTime gameTime, selbevex.Game1 game)
        {
            return false;
        }

        public bool UpdateInput(GameTime gameTime, selbevex.Game1 game, StateAwareInputState inputState)
        {
            if (allLoaded)
            {
                // Without waitForExit the screen leaves as soon as loading ends; with it, the
                // screen waits for B, a left click or Escape.
                if(!waitForExit || inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.B, MouseButton = MouseButtons.LeftMouse, Key = Keys.Escape }))
                {
                    game.NGPackStorage.ReSync(game);

                    ScreenManager.AddScreen(new SequencerScreen(spriteBatch, game.Assets));

                    return true;
                }
            }

            return false;
        }

        private async Task Logic(selbevex.Game1 game)
        {
            licensed = game.ValleVio.GetLicensedSamplePacks(game.ValleVio.AccessToken).Where(x => x.ProductType == ProductType.LoopPack).ToList();
            installed = game.NGPackStorage.GetInstalledPacks(game);
            // A licensed pack counts as missing when no installed pack shares its Id.
            toInstall = licensed.Where(x => installed.All(y => y.Id != x.Id)).ToList();
            badChecksums = installed.Where(p => p.Checksum != game.ValleVio.DownloadChecksum(game.ValleVio.AccessToken, p.Id));

            await DownloadNext(game);
        }

        private async Task DownloadNext(selbevex.Game1 game) 
        {
            progress = 0;

            // Lists are rebuilt from storage on each call, so a pack installed by the previous
            // step drops out of toInstall.
            installed = game.NGPackStorage.GetInstalledPacks(game);
            toInstall = licensed.Where(x => installed.All(y => y.Id != x.Id)).ToList();
            badChecksums = installed.Where(p => p.Checksum != game.ValleVio.DownloadChecksum(game.ValleVio.AccessToken, p.Id));
            if(toInstall.Any())
            {
                // With packs A, B and C licensed and only A installed, this downloads B, then the
                // recursive call finds only C missing and downloads it, and the next call finds
                // none.
                installMe = toInstall.First();
                var fn = await game.ValleVio.DownloadProductAsync(game.ValleVio.AccessToken, installMe.Id, game.Settings.PackLocation, x => progress = x);
                var chck = game.ValleVio.DownloadChecksum(game.ValleVio.AccessToken, installMe.Id);

                // The checksum is saved next to the pack, in a file named like the returned .toc
                // path with .csm in place of .toc.
                File.WriteAllText(fn.Replace(".toc", ".csm"), chck);

                await DownloadNext(game);

                installMe = null;
            }

            if (badChecksums.Any())
            {
                // Stale packs are handled after missing ones; the first mismatched pack is mapped
                // back to its licensed product by Id.
                installMe = licensed.First(x => x.Id == badChecksums.First().Id);
                var fn = await game.ValleVio.DownloadProductAsync(game.ValleVio.AccessToken, installMe.Id, game.Settings.PackLocation, x => progress = x);
                var chck = game.ValleVio.DownloadChecksum(game.ValleVio.AccessToken, installMe.Id);

                File.WriteAllText(fn.Replace(".toc", ".csm"), chck);

                await DownloadNext(game);

                installMe = null;
            }

            // Reached as the recursion unwinds, and this flag is what lets UpdateInput leave the
            // screen.
            allLoaded = true;
        }
    }
}
