/*
 * Static menu handlers used by the sequencer's menus. Each one either runs a game action directly
 * or builds a DialogScreen, ContextMenu, FullScreenMenu or FileDialogScreen and pushes it onto
 * ScreenManager. Dialog buttons carry lambdas that capture the game and the method's arguments, so
 * the real work runs later, when the user presses a button. Most methods reach shared state
 * through SelbevexCoreGame.GameShortCut (UserSettings, the audio core, the master song), even when
 * a game parameter is passed in. File picking turns the callback-based dialog into an awaitable
 * task, and the export methods stop playback and wait for the current render thread before they
 * replace the audio core.
 */
using static global::valleVio.DataModels;
using selbevex.Helpers;
using selbevex.Helpers.CSVHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace selbevex.Screens.Menus
{
	public static class MenuActions
	{
		/// <summary>
		/// Runs ok at once when there are no unsaved changes; otherwise it shows a confirm dialog
		/// and returns, so ok may run later or never. Cancel closes every open menu, not only this
		/// dialog.
		/// </summary>
		public static void OnlyDoIfNoUnsavedChangesOrUserConfirms(SelbevexCoreGame game, Action ok)
		{
			if (!game.UnsavedChanges)
			{
				ok();
			}
			else
			{
				var d = new DialogScreen(game, new DialogScreen.DialogParams()
				{
					Title = "You have unsaved changes; are you sure?",
					Body = "You have unsaved changes at the moment.\r\nAre you sure you want to carry out this action and lose those\r\nchanges?",
					OkayAction = () =>
					{
						// Cleared before ok runs, so if ok calls this guard again it proceeds
						// without another prompt.
						game.UnsavedChanges = false;
						ok();
					},
					CancelAction = () =>
					{
						ScreenManager.RemoveAllMenus();
					},
					CloseOnOkay = true
				});
				ScreenManager.AddScreen(d);
			}
		}

		/// <summary>
		/// Builds the profile address from the user's Id and opens it with the OpenBrowser string
		/// extension.
		/// </summary>
		public static void ShowUser(global::valleVio.DataModels.User user, SelbevexCoreGame game)
		{
			("http://www.musicsite.example/profile/" + user.Id.ToString()).OpenBrowser();
		}

		/// <summary>
		/// Reads a controls CSV through the game's NPC text loader and maps each non-empty row, by
		/// column position, into ControlsData. It then narrows the rows to one section and shows
		/// them in a dialog. force names a section (PLAYBACK, LOOPMENU, SEQUENCER, AUTOMATION,
		/// TRIGGERFX); when force is blank, the section comes from the screens that are open.
		/// Columns 0 to 9 are read by index.
		/// </summary>
		public static void ShowControlsGuide(string file, string force = "")
		{
			List<ControlsData> rows = new List<ControlsData>();
			var thing = new CsvReader(null);
			var cvsdata = SelbevexCoreGame.GameShortCut.NPC.GetText(file);
			var cvsData = thing.ReadFromContents(cvsdata);
			foreach (var row in cvsData)
			{
				if (row.Length == 0) continue;  // empty row
				var datum = new ControlsData()
				{
					Action = row[0],
					Screen = row[1],
					GPHold = row[2],
					GPPress = row[3],
					KBHold = row[4],
					KBHold2 = row[5],
					KBPress = row[6],
					MSHold = row[7],
					MSPress = row[8],
					Desc = row[9],
				};
				rows.Add(datum);
			}

			string title = file.Replace("_", " ").Replace("\\", "/").Split('/').Last().Replace(".csv", "");
			// Starts as every row, which is what gets shown when no section check below matches.
			var filteredRows = rows.ToList();

			// && binds tighter than ||, so this reads as (loop screen open and no force) or force
			// is LOOPMENU. LOOPMENU rows are shown alone, without the blank-Screen rows that the
			// editor sections include.
			if (ScreenManager.GetScreenOfType<InsertLoopScreen>() != null && string.IsNullOrWhiteSpace(force) || force == "LOOPMENU")
			{
				filteredRows = rows.Where(x => x.Screen == "LOOPMENU").ToList();
				title = "Loop Menu Controls";
			}

			// The checks below run in order and later matches overwrite earlier ones. With no
			// force and the loop screen open, a matching sequencer mode replaces the loop-menu
			// selection. Mode holds one value, so at most one of the three mode checks matches
			// unforced.
			var sequencerScreen = ScreenManager.GetScreenOfType<SequencerScreen>();
			if (sequencerScreen.Mode == SequencerMode.AutomationEditor && string.IsNullOrWhiteSpace(force) || force == "AUTOMATION")
			{
				// Rows with a blank Screen count as shared and appear in each editor section.
				filteredRows = rows.Where(x => string.IsNullOrWhiteSpace(x.Screen) || x.Screen == "AUTOMATION").ToList();
				title = "Automation Editor Controls";
			}
			if (sequencerScreen.Mode == SequencerMode.LoopEditor && string.IsNullOrWhiteSpace(force) || force == "SEQUENCER")
			{
				filteredRows = rows.Where(x => string.IsNullOrWhiteSpace(x.Screen) || x.Screen == "SEQUENCER").ToList();
				title = "Loop Sequencer Controls";
			}
			if (sequencerScreen.Mode == SequencerMode.TriggerFxEditor && string.IsNullOrWhiteSpace(force) || force == "TRIGGERFX")
			{
				filteredRows = rows.Where(x => string.IsNullOrWhiteSpace(x.Screen) || x.Screen == "TRIGGERFX").ToList();
				title = "TriggerFX Editor Controls";
			}
			// PLAYBACK is reached only through force, never from screen state, and like LOOPMENU
			// it leaves out the shared rows.
			if (force == "PLAYBACK")
			{
				filteredRows = rows.Where(x => x.Screen == "PLAYBACK").ToList();
				title = "Playback Controls";
			}

			// The rows go in as ControlsList rather than Body, so the dialog shows them as a
			// controls table.
			var dialogParams = new DialogScreen.DialogParams
			{
				Title = title,
				CloseOnOkay = true,
				ControlsList = filteredRows
			};

			var d = new DialogScreen(SelbevexCoreGame.GameShortCut, dialogParams);

			ScreenManager.AddScreen(d);
		}

		/// <summary>
		/// Shows a help dialog the first time its Key is met, or every time when force is true. It
		/// then records the key in UserSettings.SeenHelps and saves settings. Settings are saved on
		/// every display, including forced repeats.
		/// </summary>
		public static void ShowHelp(HelpScreenText.HelpText helpText, bool force = false)
		{
			// A null list means nothing has been seen yet; the null test comes first so Contains
			// is never called on null.
			if ( SelbevexCoreGame.GameShortCut.UserSettings.SeenHelps == null || 
					!SelbevexCoreGame.GameShortCut.UserSettings.SeenHelps.Contains(helpText.Key) || 
					force)
			{
					if (SelbevexCoreGame.GameShortCut.UserSettings.SeenHelps == null) { SelbevexCoreGame.GameShortCut.UserSettings.SeenHelps = new List<string>(); }

					Texture2D texture = null;

					if (!string.IsNullOrWhiteSpace(helpText.ImageName))
					{
						texture = SelbevexCoreGame.GameShortCut.NPC.Load<Texture2D>(helpText.ImageName, false);
					}

					var dialogParams = new DialogScreen.DialogParams
					{
						Title = helpText.Title,
						CloseOnOkay = true,
						Body = helpText.Body,
						BodyImage = texture,
						OkayAction = () =>
						{
							Debug.WriteLine("Seen it!");
						}
					};

					var d = new DialogScreen(SelbevexCoreGame.GameShortCut, dialogParams);

					ScreenManager.AddScreen(d);

					// The key is recorded as soon as the dialog is queued, not when Okay is
					// pressed (Okay only logs). The Contains check stops forced repeats from
					// adding the same key twice.
					if (!SelbevexCoreGame.GameShortCut.UserSettings.SeenHelps.Contains(helpText.Key))
					{
						SelbevexCoreGame.GameShortCut.UserSettings.SeenHelps.Add(helpText.Key);
					}
					SelbevexCoreGame.GameShortCut.DoSaveSettings();
				}
		}

		/// <summary>
		/// Shows a pack details dialog with the product image and a blurred copy as background. The
		/// description gets license text only when offerPurchase is false. The Okay button's
		/// behaviour depends on how many option items are built.
		/// </summary>
		public static void ShowProduct(global::valleVio.DataModels.NGProductExtended product, bool offerPurchase, SelbevexCoreGame game)
		{
			Texture2D Image = null;
			Texture2D BluredImage = null;
			// Without images both textures stay null and the dialog is built without them.
			if (product != null && product.Images != null && product.Images.Count > 0)
			{
				Image = TextureHelpers.GetImage(product);
				BluredImage = TextureHelpers.GetBlur(product);
			}

			// Null when the pack is not installed, which skips the usage-license block below.
			var packDetails = game.NGPackStorage.InstalledPacks.FirstOrDefault(x => x.Id == product.Id);
			var description = "Created by " + product.CreatedByUser.Name + "\r\n\r\n" + product.SalesPitchExtended;

			if (packDetails != null && packDetails.License > 0 && !offerPurchase)
			{
				// License serves both as the LicenseName enum value for the label and as the key
				// into UsageLicenses for the text.
				description += "\r\n\r\nUsage License:\r\n" + ((NGPackStorage.LicenseName)packDetails.License).ToString() + "\r\n" + valleVio.valleVioCore.UsageLicenses[packDetails.License];
			}

			if (!offerPurchase)
			{
				// Cost is formatted to two decimals, e.g. 4.5 becomes "4.50".
				description += "\r\n\r\nPrimary License:\r\n" + product.PrimaryLicense.Name + " : E" + product.PrimaryLicense.Cost.ToString("0.00") + "\r\n";
			}

			var dialogParams = new DialogScreen.DialogParams
			{
				BodyImageHeightPercentage = 33,
				BodyImage = Image,
				BackgroundImage = BluredImage,
				Title = product.Name + " pack details",
				UseBodyImageAsBackground = true,
				Body = description,
				OkayAction = () =>
				{
					Debug.WriteLine("Okay");
				},
				OkayText = "Options...",
				CancelText = "Close",
				CancelAction = () =>
				{

				},
				CloseOnOkay = false
			};

			// Purchase is added only when offerPurchase is true, and a View creator item is always
			// added, so the list holds one or two items.
			var cancelMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();

			if (offerPurchase)
				cancelMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem() { Text = "Purchase", Action = new Action(() => { GeneralHelpers.OpenBrowser("http://www.music-store.example/store/dl/" + product.Name.Replace(" ", "_")); }), CloseAllOnAction = true });

			cancelMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem() { Text = "View " + product.CreatedByUser.Name, Action = new Action(() => { ShowUser(product.CreatedByUser, game); }), CloseAllOnAction = true });

			// With only the View item (offerPurchase false), the Okay button takes that item's
			// text and action directly.
			if (cancelMenuItems.Count == 1)
			{
				dialogParams.OkayText = cancelMenuItems.First().Text;
				dialogParams.OkayAction = cancelMenuItems.First().Action;
			}
			else if (cancelMenuItems.Count == 0)
			{
				dialogParams.OkayText = "Close";
				dialogParams.CancelAction = null;
				dialogParams.CancelText = null;
			}
			else
			{
				// With both items, Okay opens a Mac-style context menu at the position the dialog
				// passes in, and each item closes all menus when chosen.
				dialogParams.OkayActionWithPosition = new Action<Vector2>((ps) =>
				{
					var menu = new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel
					{
						ContextMenuItems = cancelMenuItems,
						MacStyle = true,
						Position = ps
					});
					ScreenManager.AddScreen(menu);
				});
			}

			DialogScreen d = new DialogScreen(game, dialogParams);

			ScreenManager.AddScreen(d);
		}

		/// <summary>
		/// Wraps the bundled changelog text in a HelpText whose key includes the installed version.
		/// ShowHelp therefore shows it once per installed version unless forced. Example: version X
		/// gives key "ChangeLog___X"; after an update the key differs, so it shows again.
		/// </summary>
		internal static void ChangeLog(bool force = false)
		{
			HelpScreenText.HelpText htext = new HelpScreenText.HelpText();
			htext.Title = "ChangeLog for " + SelbevexCoreGame.GameShortCut.UpdateChecker.ActuallyVersionInstalled;
			// Any read failure becomes a fallback body, and the dialog is still shown with its key
			// recorded.
			try { htext.Body = File.ReadAllText(PathHelper.FixPath("Content\\changelog.txt")); } catch { htext.Body = "Changelog could not be fetched"; }
			htext.Key = "ChangeLog___" + SelbevexCoreGame.GameShortCut.UpdateChecker.ActuallyVersionInstalled;
			ShowHelp(htext, force);
		}

		/// <summary>
		/// Opens a save-name dialog and returns a task that completes when the user confirms or
		/// cancels. On confirm the result is the full path under Settings.UserFolder; on cancel it
		/// is null.
		/// </summary>
		public static async Task<string> FilePicker(string title, string fileType, string fileTypeText, string defaultFileName = "")
		{
			// RunContinuationsAsynchronously keeps the awaiting code from running inline inside
			// the dialog's callback. TrySetResult ignores any callback that arrives after the
			// first one.
			var picked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			ScreenManager.AddScreen(new FileDialogScreen(SelbevexCoreGame.GameShortCut, new FileDialogScreen.FileDialogParams()
			{
				Path = "",
				Title = title,
				StarterFileName = defaultFileName,
				StringPlaceHolder = "Type a name for the " + fileTypeText + " (" + fileType + ")",
				CanEdit = true,
				SongOkayAction = (SongData song) => { },
				FileNameOkayAction = (string name) =>
				{
					// The extension test ignores case: "song" becomes "song.ogg", while "Song.OGG"
					// is kept as is.
					if (!name.EndsWith(fileType, StringComparison.OrdinalIgnoreCase)) name += fileType;
					var path = PathHelper.FixPath(Path.Combine(Settings.UserFolder, name));
					// The typed name may contain subfolders, so the parent directory is created
					// before the path is handed back.
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					picked.TrySetResult(path);
				},
				CancelAction = () => { picked.TrySetResult(null); },
				CancelText = "Cancel",
				OkayText = "Save"
			}));
			return await picked.Task;
		}


		/// <summary>
		/// Passes the picked path to action, or null after a cancel, so action must handle null.
		/// </summary>
		public static async Task PickFileAndDoAction(Action<string> action, string title, string fileType, string fileTypeText, string defaultFileName = "")
		{
			var filename = await FilePicker(title, fileType, fileTypeText, defaultFileName);
			action(filename);
		}

		/// <summary>
		/// The picker task is not awaited, so this returns as soon as the dialog is added. The
		/// render runs later, once the user confirms a name.
		/// </summary>
		public static async void RenderChooseFileName()
		{
			MenuActions.PickFileAndDoAction(filename =>
			{
				// A blank name means the picker was cancelled.
				if (!string.IsNullOrWhiteSpace(filename))
				{
					RenderSongToOgg(filename);
				}
			}, "Choose path for output OGG", ".ogg", "OGG Files", "").ConfigureAwait(false);
		}
		public static void RenderChooseFileNameMp3()
		{
			PickFileAndDoAction(filename =>
			{
				if (!string.IsNullOrWhiteSpace(filename))
				{
					RenderSongToMp3(filename);
				}
			}, "Choose path for output MP3", ".mp3", "MP3 Files", "").ConfigureAwait(false);
		}

		/// <summary>
		/// Stops playback, ends the master song and waits for any render thread of the current
		/// AudioCore. It then replaces the core with a new one, renders the song to PCM in memory,
		/// encodes it as OGG and writes the bytes to filename. The wait comes first so the old
		/// core's render thread has stopped before the new core is made.
		/// </summary>
		public static void RenderSongToOgg(string filename)
		{
			SelbevexCoreGame.GameShortCut.StopSong();
			SelbevexCoreGame.GameShortCut.MasterSong.DoSongEnd();
			if (SelbevexCoreGame.GameShortCut.AudioCore != null)
			{
				while (SelbevexCoreGame.GameShortCut.AudioCore.RenderThreadRunning)
				{
					// Sleep(0) gives up the rest of the time slice; the calling thread is blocked
					// until the flag clears.
					System.Threading.Thread.Sleep(0);
				}
			}
			SelbevexCoreGame.GameShortCut.AudioCore = new AudioEngine.AudioCore(SelbevexCoreGame.GameShortCut, 0, true);
			var pcm = SelbevexCoreGame.GameShortCut.AudioCore.RenderSongToPCM();
			try { SelbevexCoreGame.GameShortCut.StopSong(); } catch { }
			var stream = SelbevexCoreGame.GameShortCut.AudioCore.ConvertPCMToOGG(pcm);

			stream.Position = 0;
			stream.Seek(0, SeekOrigin.Begin);
			// The cast needs the returned stream to be a MemoryStream. ToArray copies the whole
			// buffer no matter where Position is.
			File.WriteAllBytes(filename, ((MemoryStream)stream).ToArray());
			try
			{
				// Removes a leftover .pcm beside the output; any failure is ignored.
				File.Delete(filename + ".pcm");
			}
			catch
			{
			}
		}

		/// <summary>
		/// Like RenderSongToOgg, but the PCM is written to a temporary file, filename plus ".pcm".
		/// That file is converted to MP3 at filename and then deleted.
		/// </summary>
		public static void RenderSongToMp3(string filename)
		{
			SelbevexCoreGame.GameShortCut.MasterSong.DoSongEnd();
			if (SelbevexCoreGame.GameShortCut.AudioCore != null)
			{
				while (SelbevexCoreGame.GameShortCut.AudioCore.RenderThreadRunning)
				{
					System.Threading.Thread.Sleep(0);
				}
			}
			SelbevexCoreGame.GameShortCut.AudioCore = new AudioEngine.AudioCore(SelbevexCoreGame.GameShortCut, 0, true);
			SelbevexCoreGame.GameShortCut.AudioCore.RenderSongToPCM(filename + ".pcm");
			try { SelbevexCoreGame.GameShortCut.StopSong(); } catch { }
			SelbevexCoreGame.GameShortCut.AudioCore.ConvertPCMToMP3(filename + ".pcm", filename);
			try { File.Delete(filename + ".pcm"); } catch { }
		}

		/// <summary>
		/// One controls CSV row; its properties follow the order of the columns 0 to 9 that
		/// ShowControlsGuide reads.
		/// </summary>
		public class ControlsData
		{
			public string Action { get; set; }
			public string Screen { get; set; }
			public string GPHold { get; set; }
			public string GPPress { get; set; }
			public string KBHold { get; set; }
			public string KBHold2 { get; set; }
			public string KBPress { get; set; }
			public string MSHold { get; set; }
			public string MSPress { get; set; }
			public string Desc { get; set; }
		}
		public static void LogInToValleVio(SelbevexCoreGame game, System.Action action)
		{
      game.ValleVio.Login(action, game.Assets);
		}

		/// <summary>
		/// Logs out, clears the stored access token and saves settings before exiting, so the
		/// cleared token persists. Sequencer screens are removed before Exit.
		/// </summary>
		public static void LogOutOfValleVio(SelbevexCoreGame game, SequencerScreen sequencerScreen)
		{
			game.ValleVio.LogOut();
			game.UserSettings.ECAccessToken = null;
			game.DoSaveSettings();
			ScreenManager.RemoveScreenScreensOfType<SequencerScreen>();
			game.Exit();
		}

		public static void QuitGame(SelbevexCoreGame game)
		{
			game.Exit();
		}

		/// <summary>
		/// Shows a fixed credits dialog and changes no state.
		/// </summary>
		public static void Credits(SelbevexCoreGame game, SequencerScreen sequencerScreen)
		{
			ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams()
			{
				Title = "selbevex 3 credits",
				Body = "selbevex 3 (c)Copyright 2019 Alex Morgan\r\n" +
				"\r\n" +
				"Code, Design and UI: Alex Morgan\r\n" +
				"Additional UI: Robin Hale\r\n" +
				"Lead Test Engineer: Casey Reed\r\n" +
				"\r\n" +
				"selbevex uses tech from:\r\n" +
				"\r\n" +
				"Monogame\r\n" +
				"CSCore\r\n" +
				"SharpDX\r\n" +
				"\r\n" +
				"Please see website for open source info.\r\n" +
				"\r\n" +
				"Patreons: \r\n" +
				"Avery Stone, Blake Rivers, Cameron Fox,\r\n" +
				"Dana Price, Eli Brooks, FluxBeat, Gale Harper,\r\n" +
				"Harper Lane, Ira Cole, Jordan West, NightPulse,\r\n" +
				"Kai Monroe, Logan Pierce, Morgan Vale, K, \r\n" +
        "Noel Grant, Owen Frost, Parker Quinn, quinn ellis,\r\n" +
				"Reese, Rowan Blake, Sage Lin, Skyler Ward, Taylor Knox,\r\n" +
				"val hughes, Wren Carter, Xander Holt, EchoRider, \r\n" +
				"Yael Ford, Zane Archer, Toby Marsh\r\n" +
				"\r\n" +
				"Supporters: Bolt, Wisp, LoopMaster99, Quill, Zenith\r\n" +
				"\r\n" +
				"Additional support and testing:\r\n" +
				"Vortex, Ember, The Wanderer, Iron Tide\r\n" +
				"\r\n" +
				"Thankyou:\r\n" +
				"The fact you have joined the selbevex community and are \r\n" +
				"reading this means the world. Thankyou, and I hope\r\n" +
				"selbevex is everything it needs to be for you."
				, OkayAction = () => { Debug.WriteLine("thanks;"); }
			}));
		}
			
		/// <summary>
		/// Fetches the extended products and lists only LoopPack products in a full-screen menu. An
		/// item is disabled when its Id is already in LicensedPacks; with no licensed packs, All
		/// returns true and every item is enabled.
		/// </summary>
		internal static void GetPacks(SelbevexCoreGame game, SequencerScreen sequencerScreen)
		{
			var results = game.ValleVio.GetExtendedProducts();
			ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel
			{
				MenuItems = results.Where(x => x.ProductType == global::valleVio.DataModels.ProductType.LoopPack).Select(
					x => new ContextMenu.ContextMenuModel.MenuItem() {
						Text = x.Name,
						SubText = x.SalesPitch,
						Image = TextureHelpers.GetImage(x),
						Enabled = game.NGPackStorage.LicensedPacks.All(y => y.Id != x.Id),
						Action = new Action(() =>
						{
							// Opens the details dialog with purchase offered, so Okay shows the
							// Purchase and View options.
							ShowProduct(x, true, SelbevexCoreGame.GameShortCut);
						}),
					}).ToList()
			}));
		}

		/// <summary>
		/// Saves the master song locally into path, closes all menus and clears the unsaved flag
		/// only after the save returns.
		/// </summary>
		public static void CloudSave(SelbevexCoreGame game, string path)
		{
			game.MasterSong.Folder = path;
			game.Library.SaveLocal(game.MasterSong, false);
			ScreenManager.RemoveAllMenus();
			game.UnsavedChanges = false;
		}

		/// <summary>
		/// Same as the other overload, but for a given song instead of the master song.
		/// </summary>
		public static void CloudSave(SelbevexCoreGame game, SongData song, string path)
		{
			song.Folder = path;
			game.Library.SaveLocal(song, false);
			ScreenManager.RemoveAllMenus();
			game.UnsavedChanges = false;
		}

		/// <summary>
		/// Offers five fixed items, each forcing its own section of the universal guide. The menu
		/// is a Mac-style context menu at the top-right of r when Mac menus are on, the sequencer
		/// is in mouse mode and a Mac menu is selected; otherwise it is a full-screen menu.
		/// </summary>
		public static void ShowHelpControlsMenu(SelbevexCoreGame game, Rectangle r, SequencerScreen sequencerScreen)
		{
			var fileNames = Directory.GetFiles(PathHelper.FixPath("Content\\controls"));
			var items = new List<ContextMenu.ContextMenuModel.MenuItem>();
			items.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
				{
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Playback",
						SubText = "Controls for Playback screen",
						Action = new Action(()=>
						{
							ShowControlsGuide("controls\\universal_guide.csv", "PLAYBACK");
						}),
						CloseAllOnAction = true
					},
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Loop Menu",
						SubText = "Controls for Loop Menu",
						Action = new Action(()=>
						{
							ShowControlsGuide("controls\\universal_guide.csv", "LOOPMENU");
						}),
						CloseAllOnAction = true
					},
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Loop Sequencer",
						SubText = "Controls for Loop Sequencer",
						Action = new Action(()=>
						{
							ShowControlsGuide("controls\\universal_guide.csv", "SEQUENCER");
						}),
						CloseAllOnAction = true
					},
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Automation Editor",
						SubText = "Controls for Automation Editor",
						Action = new Action(()=>
						{
							ShowControlsGuide("controls\\universal_guide.csv", "AUTOMATION");
						}),
						CloseAllOnAction = true
					},
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "TriggerFX Editor",
						SubText = "Controls for TriggerFX Editor",
						Action = new Action(()=>
						{
							ShowControlsGuide("controls\\universal_guide.csv", "TRIGGERFX");
						}),
						CloseAllOnAction = true
					},

				});

			if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
			{
				ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel
				{
					ContextMenuItems = items,
					Position = r.TopRight(),
					MacStyle = true
				}));
			}
			else
			{
				ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel
				{
					MenuItems = items
				}));
			}
		}

		/// <summary>
		/// Builds the top help menu. Its Controls and Quick Tips items open submenus positioned
		/// from the item's rectangle, and the menu itself follows the same Mac-style versus
		/// full-screen rule as the controls submenu.
		/// </summary>
		public static void ShowHelpMenu(SelbevexCoreGame game, StateAwareInputState inputState, SequencerScreen sequencerScreen)
		{
			var items = new List<ContextMenu.ContextMenuModel.MenuItem>();
			items.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
				{
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Change Log",
						Action = new Action(()=>ChangeLog(true)),
						CloseAllOnAction = true
					},
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Credits",
						SubText = "Just who is responsible for this?",
						Action = new Action(()=>MenuActions.Credits(game, sequencerScreen))
					},
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Controls (Current Screen)",
						SubText = "Controls for current screen",
						Action = new Action(()=>
						{
							// No force is passed, so ShowControlsGuide picks the section from the
							// screens that are open.
							ShowControlsGuide("controls\\universal_guide.csv");
						}),
						CloseOnAction = true
					},
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Controls",
						ActionWithPosition = new Action<Rectangle>((Rectangle r) =>
						{
							ShowHelpControlsMenu(game, r, sequencerScreen);
						}),
						GoesToFurtherMenu = true,
					},
					new ContextMenu.ContextMenuModel.MenuItem
					{
						Text = "Quick Tips",
						ActionWithPosition = new Action<Rectangle>((Rectangle r) =>
						{
							// Each tip passes force true, so it shows even when its key is already
							// in SeenHelps.
							var trickItems = new List<ContextMenu.ContextMenuModel.MenuItem>
							{
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "Welcome",
									Action = new Action(()=>ShowHelp(HelpScreenText.WelcomeToSelbevex,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "Vocabulary",
									Action = new Action(()=>ShowHelp(HelpScreenText.Vocabulary,true)),
									CloseAllOnAction = true
								},

								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "TriggerFX",
									Action = new Action(()=>ShowHelp(HelpScreenText.TriggerFX,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "Automation",
									Action = new Action(()=>ShowHelp(HelpScreenText.Automation,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "Tricks",
									Action = new Action(()=>ShowHelp(HelpScreenText.Tricks,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "Blue / Red Lines",
									Action = new Action(()=>ShowHelp(HelpScreenText.BlueRedAuto,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "SideChain / InverseChain",
									Action = new Action(()=>ShowHelp(HelpScreenText.TheChains,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "Reverb",
									Action = new Action(()=>ShowHelp(HelpScreenText.Reverb,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "License Types",
									Action = new Action(()=>ShowHelp(HelpScreenText.LicenseTypes,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "Export Options",
									Action = new Action(()=>ShowHelp(HelpScreenText.ExportOptions,true)),
									CloseAllOnAction = true
								},
								new ContextMenu.ContextMenuModel.MenuItem
								{
									Text = "Help",
									Action = new Action(()=>ShowHelp(HelpScreenText.HelpfulHelp,true)),
									CloseAllOnAction = true
								}
							};

							if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
							{
								ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel
								{
									ContextMenuItems = trickItems,
									Position = r.TopRight(),
									MacStyle = true,
								}));
							}
							else
							{
								ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel
								{
									MenuItems = trickItems
								}));
							}
						}),
						GoesToFurtherMenu = true
					},
				});

			// A Mac-style menu drops down just below the selected menu header: same X, at Y plus
			// Height.
			if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
			{
				ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel
				{
					ContextMenuItems = items,
					Position = new Vector2(sequencerScreen.SelectedMacMenuPos.X, sequencerScreen.SelectedMacMenuPos.Y + sequencerScreen.SelectedMacMenuPos.Height),
					MacStyle = true,
				}));
			}
			else
			{
				ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel
				{
					MenuItems = items
				}));
			}
		}
	}
}
