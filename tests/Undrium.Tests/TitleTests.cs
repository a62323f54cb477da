/*
 * Drives the Title module with simulated key presses through GameFixture and checks its menus,
 * About pages, settings and key redefinition. A fresh Title module is started and run for 40
 * frames before each test. Private fields of the module are read by reflection to see the current
 * menu, state and About page. Tests that change settings or key bindings put the defaults back and
 * remove the saved settings file.
 */
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Undrium.Components;
using Undrium.Modules;
using Undrium.Objects;
using Xunit;

namespace Undrium.Tests;

/// <summary>
/// Works the title screen's menus with the keyboard, from a fresh Title module each time.
/// </summary>
[Collection("Game")]
public class TitleTests
{
    private readonly GameFixture _game;

    public TitleTests(GameFixture game)
    {
        _game = game;
        _game.StartModule(ModuleBase.Modules.Title);
        // The new module is run for 40 frames before the first key is pressed.
        _game.Frames(40);
    }

    private T Field<T>(string name)
    {
        // Reads a non-public instance field of the running module. A wrong name makes GetField
        // return null, so the test fails with a NullReferenceException.
        return (T)typeof(Title).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game.CurrentModule);
    }

    private Menu CurrentMenu => Field<MenuList>("_activeMenus").Current;

    /// <summary>
    /// The state is read as a plain object and compared by its ToString text, such as "About",
    /// "Normal" or "DefineKeys".
    /// </summary>
    private string State => Field<object>("_state").ToString();

    /// <summary>
    /// Keys are pressed one at a time in the given order.
    /// </summary>
    private void Press(params Keys[] keys)
    {
        foreach (Keys key in keys)
        {
            _game.Press(key);
        }
    }

    [Fact]
    public void QuitAsksFirstAndYesEndsTheGame()
    {
        Press(Keys.Up, Keys.Enter);
        Assert.Equal("EXI", CurrentMenu.ID);

        // Choosing the second option of the quit menu goes back to the top menu without exiting.
        Press(Keys.Down, Keys.Enter);
        Assert.Equal("TOP", CurrentMenu.ID);

        // The first Enter opens the quit menu again and the second picks its first option.
        Press(Keys.Enter, Keys.Enter);
        // Waits up to 60 frames for the module to target ByeBye.
        Assert.True(_game.Frames(60, () => _game.CurrentModule.TargetModule == ModuleBase.Modules.ByeBye));
        Assert.True(_game.TakeExit());
    }

    [Fact]
    public void StyleAndScanlinesChosenInTheMenuAreSavedAndReadBack()
    {
        // SETTINGS > GRAPHICS > STYLE, then SCANLINES
        Press(Keys.Down, Keys.Enter, Keys.Enter, Keys.Down, Keys.Down, Keys.Down, Keys.Enter, Keys.Down, Keys.Enter);
        // After saving, the in-memory values are overwritten. So only a real read-back by
        // Initialise can restore Night and scanlines.
        ConfigHelper.SaveSettings();
        ConfigHelper.Style = "Default";
        ConfigHelper.DrawScanlines = false;

        ConfigHelper.Initialise();

        Assert.Equal("Night", ConfigHelper.Style);
        Assert.True(ConfigHelper.DrawScanlines);
        // These presses act on the menu still open. The assertions expect them to set Style back
        // to Default and turn scanlines off.
        Press(Keys.Enter, Keys.Up, Keys.Enter);
        Assert.Equal("Default", ConfigHelper.Style);
        Assert.False(ConfigHelper.DrawScanlines);
        // Removes the file that SaveSettings wrote, so later runs start without it.
        File.Delete(ConfigHelper.SettingsFilename);
    }

    [Fact]
    public void AboutPagesAndGoesBackToTheMenu()
    {
        // The third option of the top menu opens the About state.
        Press(Keys.Down, Keys.Down, Keys.Enter);
        Assert.Equal("About", State);

        Press(Keys.Right);
        Assert.Equal(1, Field<int>("_aboutOption"));

        Press(Keys.Escape);
        Assert.Equal("Normal", State);
        Assert.Equal("TOP", CurrentMenu.ID);
    }

    [Fact]
    public void RedefinedKeysRefuseRepeatsAndDebugKeysAndIgnoreKeysDuringThePause()
    {
        // SETTINGS > CONTROLS > REDEFINE KEYS
        Press(Keys.Down, Keys.Enter, Keys.Down, Keys.Down, Keys.Enter, Keys.Enter);
        Assert.Equal("DefineKeys", State);

        try
        {
            // The accepted bindings come out as W, S, A, D, K, L. So the second W, D1 and F1 are
            // refused, and Q, pressed after all six are set, is ignored.
            Press(Keys.W, Keys.W, Keys.D1, Keys.F1, Keys.S, Keys.A, Keys.D, Keys.K, Keys.L, Keys.Q);

            InputType[] controls = { InputType.KeyboardUp, InputType.KeyboardDown, InputType.KeyboardLeft, InputType.KeyboardRight, InputType.KeyboardFire1, InputType.KeyboardFire2 };
            Assert.Equal(new[] { Keys.W, Keys.S, Keys.A, Keys.D, Keys.K, Keys.L }, controls.Select(control => Utility.Input.GetKeySetting(control)));
            // Waits up to 100 frames for the module to leave DefineKeys.
            Assert.True(_game.Frames(100, () => State == "Normal"));

            // S is now bound to down, so it moves the menu cursor to option 1.
            Press(Keys.S);
            Assert.Equal(1, CurrentMenu.CurrentOption);
        }
        finally
        {
            // Runs even if an assertion fails, so later tests get the arrow keys with Z and X
            // again.
            ConfigHelper.KeyboardUp = (int)Keys.Up;
            ConfigHelper.KeyboardDown = (int)Keys.Down;
            ConfigHelper.KeyboardLeft = (int)Keys.Left;
            ConfigHelper.KeyboardRight = (int)Keys.Right;
            ConfigHelper.KeyboardFire1 = (int)Keys.Z;
            ConfigHelper.KeyboardFire2 = (int)Keys.X;
            // A new InputHelper is created after the defaults are restored.
            Utility.Input = new InputHelper();
        }
    }
}
