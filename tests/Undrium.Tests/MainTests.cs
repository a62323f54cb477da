/*
 * Drives the whole game through GameFixture. The tests check the order of modules at startup and
 * show that two Enter presses on the title lead into the first map of Caverns. They also check
 * that F1 in the Test module saves a PNG screenshot and Escape asks the game to end, and that keys
 * 1, 3 and 2 freeze, step and resume the game clock.
 */
using Microsoft.Xna.Framework.Input;
using Undrium.Components;
using Xunit;

namespace Undrium.Tests;

[Collection("Game")]
public class MainTests
{
    private readonly GameFixture _game;

    public MainTests(GameFixture game)
    {
        _game = game;
    }

    [Fact]
    public void TheGameStartsWithTheSplashAndReachesTheTitle()
    {
        Assert.Equal(new[] { ModuleBase.Modules.Load, ModuleBase.Modules.Title }, _game.StartupModules);
    }

    [Fact]
    public void PlayLeadsIntoTheFirstMapOfTheChosenSet()
    {
        // Title is restarted, so this test does not depend on where earlier tests left the shared
        // game, and 40 frames pass before the first press.
        _game.StartModule(ModuleBase.Modules.Title);
        _game.Frames(40);

        _game.Press(Keys.Enter);
        _game.Press(Keys.Enter);

        Assert.True(_game.Frames(400, () => _game.CurrentModuleType == ModuleBase.Modules.GameLoop));
        Assert.Equal("Caverns", MapHelper.CurrentMapSet.Name);
        Assert.Equal("Area0", MapHelper.CurrentMap.ID);
    }

    [Fact]
    public void TheTestModuleSavesAScreenshotAndEscapeEndsTheGame()
    {
        // The folder is emptied first, so Assert.Single can find only the screenshot this test
        // makes.
        foreach (string file in Directory.GetFiles(FileHelper.GetScreenshotFolder()))
        {
            File.Delete(file);
        }

        _game.StartModule(ModuleBase.Modules.Test);
        _game.Frames(10);

        _game.Press(Keys.F1);
        string screenshot = Assert.Single(Directory.GetFiles(FileHelper.GetScreenshotFolder(), "Screenshot*.png"));
        // The first four bytes must match the start of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(screenshot).Take(4));

        _game.Press(Keys.Escape);
        // TakeExit also clears the request, so the shared game keeps running for later tests.
        Assert.True(_game.TakeExit());
    }

    [Fact]
    public void FreezingStopsTheClockAndStepAdvancesItOneUpdate()
    {
        Modules.Title.MapSelection = "Caverns";
        _game.StartModule(ModuleBase.Modules.GamePrepare);
        Assert.True(_game.Frames(400, () => _game.CurrentModuleType == ModuleBase.Modules.GameLoop));

        // After D1 the timer must not move over ten more frames.
        _game.Press(Keys.D1);
        double frozen = Utility.GameTimerMilliseconds;
        _game.Frames(10);
        Assert.Equal(frozen, Utility.GameTimerMilliseconds);

        _game.Press(Keys.D3);
        // D3 advances the clock by one update, which moves it by between 1 and 20 ms.
        Assert.InRange(Utility.GameTimerMilliseconds - frozen, 1, 20);

        _game.Press(Keys.D2);
        // After D2 the six frames of the press run the clock on by more than 50 ms.
        Assert.True(Utility.GameTimerMilliseconds - frozen > 50);
    }
}
