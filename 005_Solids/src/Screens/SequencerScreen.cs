/*
 * Runs the sequencer screen's per-frame cycle and its undo history. The constructor starts a
 * spectrum engine and loads three textures from the Content folder. StoreUndo, Undo and Redo keep
 * JSON snapshots of game.MasterSong in UndoBuffer, with UndoPointer marking the current snapshot.
 * Update refreshes lane holders, rebuilds the two visualiser render targets when the window size
 * changes, and runs timed startup actions. It then applies RequestedMode and re-sorts channels by
 * Position. Draw clamps scroll and cursor values against the lane count, then draws either the
 * sequencer grid or the playback visualiser inside one sprite batch.
 */
using selbevex.Screens.Sequencer.Spectrum;
using System.Diagnostics;
using selbevex.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoreLinq;
using Newtonsoft.Json;

namespace selbevex.Screens
{
  public partial class SequencerScreen : IInputableScreen
  {
    #region Private Fields

    /// <summary>
    /// Starts at -1 so that slice 0 counts as a new slice the first time the animated visualiser
    /// runs.
    /// </summary>
    private int lastSlicePlayed = -1;

    #endregion Private Fields

    #region Public Methods

    private bool drawMouseCursor = false;


    /// <summary>
    /// The textures are decoded on the sprite batch's GraphicsDevice, so it must exist before this
    /// screen is built. The relative paths resolve against the process's current directory, and
    /// File.OpenRead throws if a file is missing, which fails the whole constructor.
    /// </summary>
    public SequencerScreen(Assets assets)
    {
      spectrumProvider = new SpectrumEngine();
      spectrumProvider.SetUp();
      this.assets = assets;
      using (FileStream fs = File.OpenRead("Content/dots.png"))
      {
        dots = Texture2D.FromStream(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice, fs);
      }
      using (FileStream fs = File.OpenRead("Content/vizoverlay.png"))
      {
        vizOverlay = Texture2D.FromStream(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice, fs);
      }

      using (FileStream fs = File.OpenRead("Content/tinyLogo.png"))
      {
        tinyLogo = Texture2D.FromStream(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice, fs);
      }
    }

    private float scrollOffsetForMiddleButton = 0f;


    private SongUtilities songUtilities = new SongUtilities();

    #region Public Properties

    private Vector2 dotsOffset = Vector2.Zero;

    private Random random = new Random();
    public float visZoomModifier = 0f;
    public float visRotationModifier = 0f;
    public ContextMenu.ContextMenuModel.MenuItem SelectedMacMenu = null;
    bool hoveringMinimiseButton = false;
    bool hoveringRestoreButton = false;
    bool hoveringCloseButton = false;
    private float lp = 1f;
    private float flp = 1f;
    private float overideFadeOpacity = 1f;
    private float currentRot = 0f;
    private DateTime proLanesSelectionStarted = DateTime.MinValue;
    private bool proLanesSelectionValid = false;
    private bool hasCopyBuffer = false;
    public bool InMixerMode = false;
    #endregion Public Properties

    #endregion Public Methods

    #region Private Methods

    #endregion Private Methods
    /// <summary>
    /// Snapshots the whole song as JSON and appends it only when it differs from the newest entry.
    /// Otherwise only LastUndoSave moves. Entries after the new pointer position are dropped, so
    /// redo states are lost once a new edit is stored. Index 0 is never removed. Example: for
    /// [A,B,C] with the pointer at 0, storing D moves the pointer to 1, removes indices 2 and 1,
    /// and leaves [A,D].
    /// </summary>
    public void StoreUndo(SelbevexCoreGame game)
    {
      LastUndoSave = DateTime.Now;
      var t = JsonConvert.SerializeObject(game.MasterSong);


      if (UndoBuffer.Count == 0 || UndoBuffer.Last() != t)
      {
        UndoPointer++;
        if (UndoPointer < UndoBuffer.Count)
        {
          for (int i = UndoBuffer.Count - 1; i >= Math.Max(UndoPointer, 1); i--)
          {
            UndoBuffer.RemoveAt(i);
          }
        }
        UndoBuffer.Add(t);
        game.UnsavedChanges = true;
      }


      Debug.WriteLine("undo dbg: " + UndoBuffer.Count + " undo items, pointer: " + UndoPointer);
    }
    /// <summary>
    /// A pointer equal to Count means Redo ran past the end, so the live song is stored first. That
    /// lets the following step back land on a saved state.
    /// </summary>
    public void Undo(SelbevexCoreGame game)
    {
      if (UndoPointer == UndoBuffer.Count)
      {
        StoreUndo(game);
      }
      UndoPointer--;
      // Stepping before the first snapshot restores entry 0, if the live song differs from it, and
      // pins the pointer at -1.
      if (UndoPointer < 0)
      {
        if (UndoBuffer.Count > 0)
        {
          var t = JsonConvert.SerializeObject(game.MasterSong);
          if (t != UndoBuffer[0])
          {
            game.MasterSong = JsonConvert.DeserializeObject<SongData>(UndoBuffer[0]);
          }
        }
        UndoPointer = -1;
      }
      else
      {
        var u = UndoBuffer[UndoPointer];
        game.MasterSong = JsonConvert.DeserializeObject<SongData>(UndoBuffer[UndoPointer]);
        Debug.WriteLine("undo dbg: " + UndoBuffer.Count + " undo items, pointer: " + UndoPointer);
      }
    }

    /// <summary>
    /// Moves forward one snapshot. Past the newest entry the pointer is clamped to Count and the
    /// song is left unchanged, which is the state that Undo checks for.
    /// </summary>
    public void Redo(SelbevexCoreGame game)
    {
      UndoPointer++;
      if (UndoPointer >= UndoBuffer.Count)
      {
        UndoPointer = UndoBuffer.Count;
      }
      else
      {
        var u = UndoBuffer[UndoPointer];
        game.MasterSong = JsonConvert.DeserializeObject<SongData>(UndoBuffer[UndoPointer]);
        Debug.WriteLine("undo dbg: " + UndoBuffer.Count + " undo items, pointer: " + UndoPointer);
      }
    }

    /// <summary>
    /// Counts Update calls. The equality checks at 50 and 100 make each startup action fire once.
    /// </summary>
    private int loaded = 0;
    private int cursXSubPos = 0;


    public string CurrentEffector = "";
    public int CurrentEffectorParam = 0;

    #region Methods
    /// <summary>
    /// JSON snapshots of MasterSong, ordered from oldest to newest.
    /// </summary>
    public List<string> UndoBuffer = new List<string>();

    #endregion Methods

    #region Fields

    private SongData.Channel dragChannel = null;
    private DateTime aButtonLastPressed = DateTime.MinValue;
    #endregion Fields

    #region Properties
    private int aButtonHeldCount = 0;
    private float verticalZoom = 1.5f;
    private float horizontalZoom = 1.5f;

    /// <summary>
    /// These are base sizes in pixels. Draw scales them by the zoom values to get on-screen lane
    /// heights, slice widths and header width.
    /// </summary>
    private float channelHeight = 64f;
    private float sliceWidth = 128f;
    private int channelHeaderWidth = 159;

    private int _cursX = 0;
    private int _cursY = 0;


    bool yposFromAClick = false;
    bool xposFromAClick = false;
    /// <summary>
    /// Update copies RequestedMode into Mode every frame, so a mode requested elsewhere takes
    /// effect on the next Update.
    /// </summary>
    public SequencerMode Mode = SequencerMode.LoopEditor;
    public SequencerMode RequestedMode = SequencerMode.LoopEditor;


    public int MixerRow = 0;
    public int MixerCol = 0;

    public int MouseCursX = 0;
    public int MouseCursXSub = 0;
    public int YScrollOffset = 0;
    public int XScrollOffset = 0;


    private int numberOfVisibleColumns = 1;
    public int NumberOfVisibleChannels = 1;
    public bool VizMode = false;
    #endregion Properties
    /// <summary>
    /// A value of -1 sits before the first snapshot, and a value of UndoBuffer.Count sits one past
    /// the newest.
    /// </summary>
    public int UndoPointer = -1;
    public DateTime LastUndoSave = DateTime.MinValue;

    private float scrollOffset = 0;
    private bool showAddChannel = false;

    #region Methods
    /// <summary>
    /// Always returns false.
    /// </summary>
    public bool Update(GameTime gameTime, SelbevexCoreGame game)
    {
      // Lane holders are rebuilt only when the song has at least one channel.
      if (game.MasterSong != null && game.MasterSong.Channels != null && game.MasterSong.Channels.Count > 0)
      {
        game.MasterSong.UpdateHolders();
      }
      loaded++;
      if (loaded == 50)
      {
        Screens.Menus.MenuActions.ChangeLog(false);
        Screens.Menus.MenuActions.ShowHelp(HelpScreenText.WelcomeToSelbevex, false);
      }

      // Both help calls run on every frame while the matching editor mode is active.
      if (Mode == SequencerMode.AutomationEditor)
      {
        Screens.Menus.MenuActions.ShowHelp(HelpScreenText.Automation, false);
      }
      if (Mode == SequencerMode.TriggerFxEditor)
      {
        Screens.Menus.MenuActions.ShowHelp(HelpScreenText.TriggerFX, false);
      }



      // Both targets are recreated whenever either one is missing or no longer matches
      // game.rightEdge by game.bottomEdge. PreserveContents keeps their pixels when other targets
      // are bound in between.
      if (previousViz1 == null || previousViz2 == null || previousViz1.Width != game.rightEdge || previousViz1.Height != game.bottomEdge || previousViz2.Width != game.rightEdge || previousViz2.Height != game.bottomEdge)
      {
        var gd = Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice;
        var pp = gd.PresentationParameters;



        // Skips creation while either edge is zero, so no zero-sized target is built.
        if (game.rightEdge > 0 && game.bottomEdge > 0)
        {
          previousViz1 = new RenderTarget2D(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice, game.rightEdge, game.bottomEdge, false, SurfaceFormat.Color, DepthFormat.Depth24, 1, RenderTargetUsage.PreserveContents);
          previousViz2 = new RenderTarget2D(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice, game.rightEdge, game.bottomEdge, false, SurfaceFormat.Color, DepthFormat.Depth24, 1, RenderTargetUsage.PreserveContents);
          Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.SetRenderTarget(previousViz1);
          Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.Clear(Color.Transparent);
          Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.SetRenderTarget(previousViz2);
          Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.Clear(Color.Transparent);
        }
      }

      // Visualiser data is computed only during playback. It combines the frame's elapsed time
      // with the audio buffer samples since playback started.
      if (Mode == SequencerMode.PlayBack)
      {
        CalcVizData(game, gameTime.ElapsedGameTime, DateTime.Now, game.rightEdge, game.bottomEdge);
        var bufferdata = game.AudioCore.BufferQueue.GetBufferFloats(game.AudioCore.PlaybackStartedTimeNoOffset, gameTime.ElapsedGameTime);
        CalcVizData2(bufferdata, game.rightEdge, game.bottomEdge);
      }


      // On the 100th frame, if neither RenderFile nor AutoLoadFile is set, the remembered song is
      // reloaded when the user setting allows it. Any load failure is swallowed.
      if (loaded == 100)
      {


        if (string.IsNullOrWhiteSpace(game.RenderFile) && string.IsNullOrWhiteSpace(game.AutoLoadFile))
        {
          if (SelbevexCoreGame.GameShortCut.UserSettings.RememberSong)
          {
            try
            {
              if (!string.IsNullOrWhiteSpace(SelbevexCoreGame.GameShortCut.UserSettings.RememberFileName))
              {
                SongData.LoadSong(SelbevexCoreGame.GameShortCut.UserSettings.RememberFileName, SelbevexCoreGame.GameShortCut);
                SelbevexCoreGame.GameShortCut.MasterSong.DoSongEnd();
              }
            }
            catch
            {

            }
          }
        }
        else
        {
          var renderFile = game.RenderFile;
          var quitWhendone = true;
          // AutoLoadFile takes precedence. When both are set, that file is loaded for normal use
          // and no render happens.
          if (!string.IsNullOrWhiteSpace(game.AutoLoadFile))
          {
            renderFile = game.AutoLoadFile;
            quitWhendone = false;
          }
          SongData.LoadSong(renderFile, SelbevexCoreGame.GameShortCut);
          // Render-only runs write the PCM to RenderFile + ".pcm" and the song metadata to
          // RenderFile + ".json", then exit the game.
          if (quitWhendone)
          {
            SelbevexCoreGame.GameShortCut.AudioCore = new AudioEngine.AudioCore(SelbevexCoreGame.GameShortCut, 0f, true);
            SelbevexCoreGame.GameShortCut.AudioCore.RenderSongToPCM(game.RenderFile + ".pcm");
            var renderdata = new RenderData
            {
              Author = game.MasterSong.Author,
              SongName = game.MasterSong.Name,
              BPM = game.MasterSong.BPM,
              UserId = game.ValleVio.UserId
            };
            File.WriteAllText(game.RenderFile + ".json", JsonConvert.SerializeObject(renderdata));
            game.Exit();
          }
        }
      }

      Mode = RequestedMode;

      if (Mode == SequencerMode.PlayBack)
      {
        // When looping is off and the driver has stopped, playback ends. Both Mode and
        // RequestedMode are reset, so the copy at the top of the next Update does not switch
        // playback back on.
        if (!game.Settings.LoopSong)
        {
          if (!game.AudioCore.AudioDriver.IsPlaying())
          {
            game.StopSong();
            Mode = RequestedMode = SequencerMode.LoopEditor;
          }
        }
      }


      // Rebuilt every frame. OrderBy is stable, so channels with equal Position keep their list
      // order.
      game.MasterSong.OrderChannelsSetter = game.MasterSong.Channels.OrderBy(x => x.Position).ToList();

      return false;
    }
    private int renderFrame = 0;
    private int renderFrame2 = 0;
    private float actualSliceWidth = 0;
    private DateTime mrcc = DateTime.MinValue;
    private DateTime mrdc = DateTime.MinValue;
    private int automationSelectHold = 0;
    public int CurrentAutomationEdit = 0;
    public DateTime LastLeftAutomationAdjusted = DateTime.MinValue;
    public DateTime LastRightAutomationAdjusted = DateTime.MinValue;
    public int TriggerFxYCursor = 0;
    public int MouseTriggerFxYCursor = 0;
    private bool wantToGoIntoPitch = false;
    private bool wantToGoIntoSlice = false;
    private bool wantToGoIntoTime = false;
    private bool wantToGoIntoVolume = false;
    private bool canGoIntoPitch = false;
    private bool canGoIntoSlice = false;
    private bool canGoIntoTime = false;
    private bool canGoIntoVolume = false;
    public SongData.SliceModel[,] TriggerFxCopyBuffer = null;



    public bool Draw(GameTime gameTime, SelbevexCoreGame game)
    {
      var columnHeight = channelHeight * VerticalZoom;

      var channelWidth = 4;
      var channelAbsoluteXPos = CursX - XScrollOffset;
      var channelAbsoluteYPos = CursY - YScrollOffset;
      var sw = sliceWidth * HorizontalZoom;

      float headerWidthToUse = channelHeaderWidth * limitedVerticalZoom;

      var rxStart = headerWidthToUse;

      // Example: a 192-pixel slice width and a 159-pixel header in a 1280-wide window give
      // floor(1121 / 192) = 5 columns.
      numberOfVisibleColumns = (int)Math.Floor((game.rightEdge - (rxStart - 0)) / sw);
      NumberOfVisibleChannels = (int)Math.Floor((game.bottomEdge - headerSize) / (columnHeight));

      // If every lane fits on screen, scrolling is reset. Otherwise the scroll may go until only
      // half a screen of lanes remains. For example, 20 lanes with 8 visible allows offsets up to
      // 20 - 4 = 16.
      if (NumberOfVisibleChannels >= channelLanes(game.MasterSong))
      {
        YScrollOffset = 0;
      }
      if (NumberOfVisibleChannels > game.MasterSong.Channels.Count)
      {
      }

      if (channelLanes(game.MasterSong) > NumberOfVisibleChannels)
      {
        if (YScrollOffset > (channelLanes(game.MasterSong) - NumberOfVisibleChannels / 2))
        {
          YScrollOffset = channelLanes(game.MasterSong) - NumberOfVisibleChannels / 2;
        }
      }
      if (XScrollOffset < 0)
        XScrollOffset = 0;

      if (YScrollOffset < 0)
        YScrollOffset = 0;

      if (CursX < 0)
        CursX = 0;

      if (CursY < 0)
        CursY = 0;

      if (CursY > channelLanes(game.MasterSong) - 1)
      {
        CursY = channelLanes(game.MasterSong) - 1;
      }

      // A single alpha-blended batch wraps all drawing for the frame and ends at the bottom of
      // this method.
      Solids.SpriteBatchManager.StartBatch(Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend, null);
      // The grid is hidden only during playback with the visualiser enabled.
      if (Mode != SequencerMode.PlayBack || !visModeInPlayback)
      {
        DrawSequencer(true, game, gameTime);
      }

      if (Mode == SequencerMode.PlayBack)
      {
        if (visModeInPlayback)
        {
          // Elapsed minutes times BPM gives elapsed beats, and a quarter of that is the slice
          // index. Example: 30 seconds at 120 BPM is 60 beats, which is slice 15.
          var diff = DateTime.Now - game.AudioCore.PlaybackStartedTime;
          var ticks = (diff.TotalMinutes * game.MasterSong.BPM);
          var slice = ticks / 4;

          if (game.Settings.VizMode == VizDisplayMode.Animated)
          {
            // In Animated mode, each new slice picks display mode sliceNum % 3, so slice 7 selects
            // mode 1. It also picks a random zoom from 0 to 0.25 and a rotation from -0.065 to
            // 0.065.
            var sliceNumInt = (int)Math.Floor(slice);

            if (sliceNumInt != lastSlicePlayed)
            {
              lastSlicePlayed = sliceNumInt;
              vizDisplay = (VizDisplayMode)(sliceNumInt % 3);
              visZoomModifier = ((float)random.NextDouble() * (0.25f));
              visRotationModifier = ((float)random.NextDouble() - 0.5f) * 0.13f;
            }
          }
          else
          {
            // Fixed modes use the configured display without random zoom or rotation.
            vizDisplay = game.Settings.VizMode;
            visZoomModifier = 0;
            visRotationModifier = 0;
          }

          DrawViz(game, playbackLines, vizDisplay);
        }
      }
      Solids.SpriteBatchManager.EndBatch();
      return false;
    }

    /// <summary>
    /// Ends the current batch and starts a new one with StartBatch's defaults. With setRenderTarget
    /// set, it first rebinds the back buffer by setting a null render target.
    /// </summary>
    private void RestartBatch(bool setRenderTarget = false)
    {
      Solids.SpriteBatchManager.EndBatch();
      if (setRenderTarget)
      {
        Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.SetRenderTarget((RenderTarget2D)null);
      }
      Solids.SpriteBatchManager.StartBatch();
    }

    /// <summary>
    /// Only changes the manager's BlendState. It neither ends nor starts a batch.
    /// </summary>
    private void RestartBatchDestructive()
    {
      Solids.SpriteBatchManager.BlendState = Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend;
    }


    /// <summary>
    /// Maps a lane index to its editor mode. A missing holder list or an index past its end gives
    /// LoopEditor. A trigger-FX lane gives TriggerFxEditor, a lane with a channel gives LoopEditor,
    /// and any other lane gives ProLanes.
    /// </summary>
    public SequencerMode GetMode(SelbevexCoreGame game, int ypos)
    {
      if (game.MasterSong.LaneHolders == null || ypos >= game.MasterSong.LaneHolders.Count)
      {
        return SequencerMode.LoopEditor;
      }
      var holder = game.MasterSong.LaneHolders[ypos];
      if (holder.IsTriggerFxLane)
      {
        return SequencerMode.TriggerFxEditor;
      }
      else
      {
        if (holder.Channel != null)
        {
          return SequencerMode.LoopEditor;
        }
        else
        {
          return SequencerMode.ProLanes;
        }
      }
    }
    #endregion Methods
  }
}
