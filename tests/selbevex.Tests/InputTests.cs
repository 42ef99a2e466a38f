using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using selbevex.Screens;

namespace selbevex.Tests;

/// <summary>The rules of StateAwareInputState, and Alt+Enter through the ScreenManager.</summary>
[Collection("game")]
public class InputTests
{
    // InputState reads the devices in its constructor (game thread); the test then sets what the devices hold
    private static InputState State(Keys[] keys = null, Buttons[] pad = null, bool leftMouse = false, Vector2 leftStick = default)
    {
        var state = new InputState(false);
        state.KeyboardState = new KeyboardState(keys ?? new Keys[0]);
        state.GamePadState = new GamePadState(leftStick, Vector2.Zero, 0, 0, pad ?? new Buttons[0]);
        var button = leftMouse ? ButtonState.Pressed : ButtonState.Released;
        state.MouseState = new MouseState(0, 0, 0, button, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        return state;
    }

    [Theory]
    [InlineData("key")]
    [InlineData("pad")]
    [InlineData("mouse")]
    public void ComboIsJustPressedThenHeldThenJustReleasedByEachOfItsDevices(string device)
    {
        var combo = new ComboInput(Keys.Enter, Buttons.A, MouseButtons.LeftMouse);
        var other = new ComboInput(Keys.Space, Buttons.B, MouseButtons.RightMouse);

        var frames = GameHost.Instance.Run(g =>
        {
            var input = new StateAwareInputState();
            var seen = new List<string>();
            foreach (var held in new[] { false, true, true, false, false })
            {
                input.BeginUpdate(device switch
                {
                    "key" => State(keys: held ? new[] { Keys.Enter } : null),
                    "pad" => State(pad: held ? new[] { Buttons.A } : null),
                    _ => State(leftMouse: held),
                });
                seen.Add($"{input.IsComboButtonJustPressed(combo)} {input.IsComboButtonDown(combo)} {input.IsComboButtonJustReleased(combo)} {input.IsComboButtonDown(other)}");
                if (held)
                    seen.Add($"pad:{input.GamePadActive} mouse:{input.MouseActive}");
                input.EndUpdate();
            }
            return seen;
        });

        var active = $"pad:{device == "pad"} mouse:{device == "mouse"}";
        Assert.Equal(new[]
        {
            "False False False False",
            "True True False False", active,
            "False True False False", active,
            "False False True False",
            "False False False False",
        }, frames);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SwapWasdDecidesWhichKeysMoveTheCursorAndWhichScroll(bool swap)
    {
        var seen = GameHost.Instance.Run(g =>
        {
            var saved = g.UserSettings.SwapWASD;
            g.UserSettings.SwapWASD = swap;
            try
            {
                var input = new StateAwareInputState();
                var result = new List<string>();
                foreach (var pressed in new[] { State(keys: new[] { Keys.Up }), State(keys: new[] { Keys.W }), State(pad: new[] { Buttons.DPadUp }), State(leftStick: Vector2.UnitY) })
                {
                    input.BeginUpdate(State());
                    input.EndUpdate();
                    input.BeginUpdate(pressed);
                    result.Add($"cursor:{input.CursorUp} scroll:{input.ScrollUp}");
                    input.EndUpdate();
                }
                return result;
            }
            finally
            {
                g.UserSettings.SwapWASD = saved;
            }
        });

        string cursor = "cursor:True scroll:False", scroll = "cursor:False scroll:True";
        Assert.Equal(swap ? new[] { scroll, cursor, cursor, cursor } : new[] { cursor, scroll, cursor, cursor }, seen);
    }

    [Fact]
    public void AltEnterThroughTheScreenManagerTogglesFullScreenAndSavesIt()
    {
        var host = GameHost.Instance;
        bool Saved() => JsonConvert.DeserializeObject<Settings>(File.ReadAllText(host.Run(g => g.settingsfilename))).FullScreen;
        var before = host.Run(g => g.Settings.FullScreen);
        // an empty menu on top takes the keys, so that Enter reaches no other screen
        host.Run(g => ScreenManager.AddScreen(new FullScreenMenu(g.Assets, new FullScreenMenu.MenuModel())));
        try
        {
            Typist.Press(Keys.Enter);
            Assert.Equal(before, host.Run(g => g.Settings.FullScreen));

            Typist.Press(Keys.LeftAlt, Keys.Enter);
            Assert.Equal(!before, host.Run(g => g.Settings.FullScreen));
            Assert.Equal(!before, Saved());

            Typist.Press(Keys.LeftAlt, Keys.Enter);
            Assert.Equal(before, Saved());
        }
        finally
        {
            host.Run(g => ScreenManager.RemoveAllMenus());
            host.Frames(2);
        }
    }
}

/// <summary>
/// Keys and typed text as SDL hands them to MonoGame: the key is down in Keyboard.GetState() for one frame,
/// and Enter, Back, Tab, Escape and typed characters also come through the window's TextInput.
/// </summary>
internal static class Typist
{
    private static readonly List<Keys> down = (List<Keys>)typeof(Microsoft.Xna.Framework.Input.Keyboard)
        .GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    private static readonly MethodInfo onTextInput = typeof(GameWindow).GetMethod("OnTextInput", BindingFlags.NonPublic | BindingFlags.Instance);

    public static void Press(params Keys[] keys) => GameHost.Instance.Run(g =>
    {
        down.AddRange(keys);
        foreach (var key in keys.Where(k => k is Keys.Enter or Keys.Back or Keys.Tab or Keys.Escape))
            onTextInput.Invoke(g.Window, new object[] { new TextInputEventArgs((char)(int)key, key) });
        g.RunOneFrame();
        foreach (var key in keys)
            down.Remove(key);
        g.RunOneFrame();
    });

    public static void Type(string text) => GameHost.Instance.Run(g =>
    {
        foreach (var c in text)
            onTextInput.Invoke(g.Window, new object[] { new TextInputEventArgs(c) });
        g.RunOneFrame();
    });
}
