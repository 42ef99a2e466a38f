/*
 * Shows which licensed loop packs are installed and downloads the missing or outdated ones in the
 * background, then moves on to a sequencer screen. The constructor starts Logic on a task. Logic
 * builds the licensed list and hands off to DownloadNext, which fetches one pack per call and
 * calls itself until nothing is left. The fields are written by that task and read each frame by
 * Draw, which turns them into per-row status text and a progress bar. UpdateInput watches
 * allLoaded and swaps in the next screen once the sync has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using selbevex.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace selbevex.Screens
{
    public class PackSyncScreen : IInputableScreen
    {
        /// <summary>
        /// Installed packs as reported by storage, re-read before each download decision.
        /// </summary>
        private List<NGPackStorage.InstalledPackDetails> installed = new List<NGPackStorage.InstalledPackDetails>();
        /// <summary>
        /// Licensed loop packs, de-duplicated by Id, in the order the service returned them; Draw
        /// renders one row per entry.
        /// </summary>
        private List<global::valleVio.DataModels.NGProduct> licensed = new List<global::valleVio.DataModels.NGProduct>();
        /// <summary>
        /// Kept as a deferred query rather than a list, so every Any or First on it calls
        /// DownloadChecksum again for the installed packs it visits.
        /// </summary>
        private IEnumerable<NGPackStorage.InstalledPackDetails> badChecksums = new List<NGPackStorage.InstalledPackDetails>();
        /// <summary>
        /// Licensed packs whose Id matches no installed pack.
        /// </summary>
        private List<global::valleVio.DataModels.NGProduct> toInstall = new List<global::valleVio.DataModels.NGProduct>();
        /// <summary>
        /// Set by the background task when syncing ends; UpdateInput waits for it.
        /// </summary>
        private bool allLoaded = false;
        private bool buttonsActive = true;
        /// <summary>
        /// Download progress from the service callback; Draw reads it as a percentage.
        /// </summary>
        private float progress = 0f;
        /// <summary>
        /// When true, UpdateInput needs a back/escape/click after loading instead of leaving at
        /// once.
        /// </summary>
        private bool waitForExit = false;
        /// <summary>
        /// Pack currently downloading, or null; Draw shows the progress bar on its row.
        /// </summary>
        private global::valleVio.DataModels.NGProduct installMe;
        private readonly SpriteBatchManager spriteBatch;
        private readonly Assets assets;

        public bool IsActive { get; set; }

        public PackSyncScreen(SelbevexCoreGame game, bool forceOpen = false)
        {
            this.waitForExit = forceOpen;
            spriteBatch = Solids.SpriteBatchManager;
            
            // Runs the sync off the calling thread so the constructor returns immediately and the
            // screen can draw while packs load.
            Task.Factory.StartNew(() => Logic(game));
        }

        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            if (game.Assets.largeText != null)
            {
                spriteBatch.StartBatch();

                Solids.SpriteBatchManager.SpriteBatch.DrawString(
                    game.Assets.largeText,
                    "Pack Sync",
                    new Vector2(10, 10),
                    Color.White
                );

                // Vertical offset of the current row; each row is 65 px, so the third row starts
                // at y = 70 + 130 = 200.
                var i = 0;
                var odd = true;
                // Iterates a copy because Logic may replace the licensed list from the background
                // task while drawing.
                foreach (var p in licensed.ToList())
                {
                    Solids.SpriteBatchManager.SpriteBatch.Draw(
                        game.pixel, 
                        new Rectangle(0, 70 + i, game.rightEdge, 65), 
                        odd ? Color.DarkGray * .1f : Color.DarkGray * .05f
                        );

                    Solids.SpriteBatchManager.SpriteBatch.DrawString(
                        game.Assets.textule,
                        p.Name,
                        new Vector2(30, 83 + i),
                        Color.White
                    );

                    // Status precedence per row: downloading, then not installed, then needs
                    // update, then installed.
                    if (installMe != null && installMe.Id == p.Id)
                    {
                        ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(game.rightEdge - 200, 93 + i, 120, 35), Color.White);

                        // Bar fill is 116 px scaled by progress, e.g. progress 50 gives 58 px
                        // inside the 120 px box.
                        Solids.SpriteBatchManager.SpriteBatch.Draw(
                            game.pixel,
                            new Rectangle(game.rightEdge - 198, 95 + i, (int) ((116) * (progress / 100)), 31),
                            Color.Green

                        );
                        
                        
                    }
                    else
                    {

                        if (toInstall.Any(x=>x.Id == p.Id))
                        {
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                game.Assets.textule,
                                "not installed",
                                new Vector2(game.rightEdge- 200, 83 + i),
                                Color.White
                            );
                        }
                        else if (badChecksums.Any(x => x.Id == p.Id))
                        {
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                game.Assets.textule,
                                "needs update",
                                new Vector2(game.rightEdge- 200, 83 + i),
                                Color.White
                            );
                        }
                        else
                        {

                            Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                game.Assets.textule,
                                "installed",
                                new Vector2(game.rightEdge - 200, 83 + i),
                                Color.White
                            );
                        }
                    }
                    i += 65;
                    odd = !odd;
                }
                
                spriteBatch.EndBatch();
            }

            return false;
        }

        public bool Update(GameTime gameTime, SelbevexCoreGame game) { return false; }
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            if (allLoaded)
            {
                // Without waitForExit the first call after loading proceeds; otherwise it waits
                // for B, Escape or left mouse.
                if (!waitForExit || inputState.IsComboButtonJustPressed(
                    new ComboInput
                    {
                        GamePadButton = Buttons.B,
                        Key = Keys.Escape,
                        MouseButton = MouseButtons.LeftMouse
                    }))
                {
                    // Compared with true explicitly; if not licensed, the screen stays and keeps
                    // returning false.
                    if (game.Licensed == true)
                    {
                        // Storage is resynced before the sequencer opens so it sees the packs just
                        // downloaded.
                        game.NGPackStorage.ReSync(game);

                        if (Solids.ProMode)
                        {
                            ScreenManager.AddScreen(new ProMode.ProSequencer());
                        }
                        else
                        {
                            ScreenManager.AddScreen(new SequencerScreen(game.Assets));
                        }
                        
                        // Returns true only after the next screen has been added.
                        return true;
                    }
                }
            }

            return false;
        }

        private async Task Logic(SelbevexCoreGame game)
        {
            System.Diagnostics.Debug.WriteLine("Running Logic");
            // With a render file set, syncing is skipped and the screen may leave immediately.
            if (!string.IsNullOrWhiteSpace(game.RenderFile))
            {
                allLoaded = true;
                return;
            }

            var licensedPacks = game.ValleVio.GetLicensedSamplePacks(game.ValleVio.AccessToken);
            
            var licensedLoopPacks = licensedPacks.Where(x=>x.ProductType == global::valleVio.DataModels.ProductType.LoopPack).ToList();
            
            licensed = new List<global::valleVio.DataModels.NGProduct>();
            // Keeps the first product for each Id and drops later duplicates.
            foreach (var lp in licensedLoopPacks)
            {
                if (licensed.All(x=>x.Id != lp.Id))
                {
                    licensed.Add(lp);
                }
            }
            
            // Publishes the de-duplicated list to storage for later use.
            game.NGPackStorage.LicensedPacks = licensed;

            installed = game.NGPackStorage.GetInstalledPacks(game);
            toInstall = licensed.Where(x =>
                installed.All(y => y.Id != x.Id)).ToList();
            
            badChecksums = installed.Where(p =>
                p.Checksum != game.ValleVio.DownloadChecksum(game.ValleVio.AccessToken, p.Id));

            
            // DownloadNext recomputes these lists itself, so the values here mainly feed Draw
            // until it runs.
            await DownloadNext(game);
        }

        private async Task DownloadNext(SelbevexCoreGame game)
        {
            System.Diagnostics.Debug.WriteLine("Download next");
            // Resets the bar so the next pack's row starts empty.
            progress = 0f;

            installed = game.NGPackStorage.GetInstalledPacks(game);
            toInstall = licensed.Where(x =>
                installed.All(y => y.Id != x.Id)).ToList();
            
            badChecksums = installed.Where(p =>
                p.Checksum != game.ValleVio.DownloadChecksum(game.ValleVio.AccessToken, p.Id));

            // Missing packs are handled before outdated ones; each call downloads only the first
            // missing pack.
            if (toInstall.Any())
            {
                System.Diagnostics.Debug.WriteLine("Any to download");

                installMe = toInstall.First();

                // The callback writes progress on each update, which Draw picks up on the next
                // frame.
                string fn = await game.ValleVio.DownloadProductAsync(
                    game.ValleVio.AccessToken, installMe.Id, game.Settings.PackStorageLocation,
                    x => progress = x);

                fn = PathHelper.FixPath(fn);


                var chck = game.ValleVio.DownloadChecksum(game.ValleVio.AccessToken, installMe.Id);
                // Stores the server checksum beside the pack, e.g. Drums.toc gets Drums.csm, for
                // later comparison.
                System.IO.File.WriteAllText(fn.Replace(".toc", ".csm"), chck);

                var tocName = fn;
                // Folder named by the file name up to its first dot, e.g. C:\Packs\Drums.v2.toc
                // gives PackStorageLocation/Drums; it is removed so stale cached data from the old
                // pack is not reused.
                var cacheFileFolder = $"{SelbevexCoreGame.GameShortCut.Settings.PackStorageLocation}/{tocName.Replace("\\", "/").Split('/').Last().Split('.').First()}";
                if (System.IO.Directory.Exists(cacheFileFolder))
                {
                    System.IO.Directory.Delete(cacheFileFolder, true);
                }
                
                // The recursive call re-reads storage and picks the next pack; this frame then
                // goes on to the checksum check with the lists the inner calls left behind.
                await DownloadNext(game);
                
                installMe = null;
            }

            if (badChecksums.Any())
            {
                System.Diagnostics.Debug.WriteLine("bad checksums");
                
                // Only packs still licensed are re-downloaded; an outdated pack that is no longer
                // licensed leaves installMe null and ends the loop.
                installMe = licensed.FirstOrDefault(x => x.Id == badChecksums.First().Id);
                if (installMe != null)
                {
                    string fn = await game.ValleVio.DownloadProductAsync(
                        game.ValleVio.AccessToken, installMe.Id, game.Settings.PackStorageLocation,
                        x => progress = x);
                    
                    fn = PathHelper.FixPath(fn);


                    var chck = game.ValleVio.DownloadChecksum(game.ValleVio.AccessToken, installMe.Id);
                    System.IO.File.WriteAllText(fn.Replace(".toc", ".csm"), chck);

                    var tocName = fn;
                    var cacheFileFolder = $"{SelbevexCoreGame.GameShortCut.Settings.PackStorageLocation}/{tocName.Replace("\\", "/").Split('/').Last().Split('.').First()}";
                    // Deletion errors, such as the folder not existing, are ignored so the sync
                    // carries on.
                    try
                    {
                        System.IO.Directory.Delete(cacheFileFolder, true);
                    }
                    catch
                    {
                    }
                    
                    System.Diagnostics.Debug.WriteLine("Go Again!");
                    
                    await DownloadNext(game);
                   
                }
                installMe = null;
            }

            // Reached first by the innermost call that finds nothing to do, so UpdateInput can
            // proceed while outer calls are still unwinding.
            allLoaded = true;

        }
        
        

        
    }
}
