using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Undrium.Components;
using Undrium.Modules;
using Undrium.Objects;
using Xunit;
using Xunit.Abstractions;

namespace Undrium.Tests;

/// <summary>
/// Plays the Caverns map set from PLAY to the Complete screen with the keyboard, steering by the
/// player's position each update.
/// </summary>
[Collection("Game")]
public class PlaythroughTests
{
    private readonly GameFixture _game;
    private readonly ITestOutputHelper _output;

    public PlaythroughTests(GameFixture game, ITestOutputHelper output)
    {
        _game = game;
        _output = output;
    }

    private T Field<T>(string name)
    {
        return (T)typeof(GameLoop).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game.CurrentModule);
    }

    private PhysicsBody Player => Field<PhysicsBody>("_playerBody");

    private string Where => $"{MapHelper.CurrentMap.ID} at {Player.X:0}, {Player.Y:0}";

    /// <summary>
    /// Holds the keys for one update.
    /// </summary>
    private void Step(params Keys[] keys)
    {
        KeyboardInput.Hold(keys);
        _game.Frames(1);
    }

    private void Wait(int frames)
    {
        KeyboardInput.Hold();
        _game.Frames(frames);
    }

    /// <summary>
    /// Walks until the body's left edge is within a few pixels of x, or the map changes.
    /// </summary>
    private void WalkTo(float x, int limit = 900)
    {
        string map = MapHelper.CurrentMap.ID;
        for (int i = 0; i < limit && MapHelper.CurrentMap.ID == map && Math.Abs(Player.X - x) > 3; i++)
        {
            Step(Player.X < x ? Keys.Right : Keys.Left);
        }

        Wait(10);
    }

    private void WalkThroughDoor(Keys direction, string toMap)
    {
        for (int i = 0; i < 600 && MapHelper.CurrentMap.ID != toMap; i++)
        {
            Step(direction);
        }

        Wait(10);
        _output.WriteLine($"through the door: {Where}");
        Assert.Equal(toMap, MapHelper.CurrentMap.ID);
    }

    private string PlayerState => typeof(GameLoop).GetField("_playerState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game.CurrentModule).ToString();

    /// <summary>
    /// Jumps to the right, steering right until the player lands again.
    /// </summary>
    private void JumpRight()
    {
        Step(Keys.Right, Keys.Up);
        for (int i = 0; i < 100 && (i < 10 || (PlayerState != "Standing" && PlayerState != "Walking" && PlayerState != "LandingCrouch")); i++)
        {
            Step(Keys.Right);
        }

        Wait(20);
    }

    private void PickUp(string type)
    {
        Step(Keys.X);
        Wait(5);
        Sprite[] pockets = Field<Sprite[]>("_pockets");
        _output.WriteLine($"pockets: {string.Join(", ", pockets.Select(p => p?.Type))} ({Where})");
        Assert.Contains(pockets, p => p != null && p.Type == type);
    }

    private string GameState => Field<object>("_gameState").ToString();

    private void StartCaverns()
    {
        Modules.Title.MapSelection = "Caverns";
        _game.StartModule(ModuleBase.Modules.GamePrepare);
        Assert.True(_game.Frames(400, () => _game.CurrentModuleType == ModuleBase.Modules.GameLoop));
        Wait(40);
    }

    [Fact]
    public void TheInGameMenuRaisesTheSoundVolumeAndQuitsToTheTitle()
    {
        StartCaverns();
        ConfigHelper.SoundVolume = 50;

        _game.Press(Keys.Escape);
        Assert.Equal("Menu", GameState);
        _game.Press(Keys.Down);
        _game.Press(Keys.Right);
        Assert.Equal(60, ConfigHelper.SoundVolume);

        _game.Press(Keys.Down);
        _game.Press(Keys.Down);
        _game.Press(Keys.Enter);
        Assert.True(_game.Frames(60, () => _game.CurrentModuleType == ModuleBase.Modules.Title));
        ConfigHelper.SoundVolume = 100;
    }

    [Fact]
    public void AFatalFallWithNoLivesLeftEndsTheGameOnTheTitle()
    {
        StartCaverns();
        WalkThroughDoor(Keys.Left, "Area1");
        typeof(GameLoop).GetField("_lives", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_game.CurrentModule, 0);

        // A jump lifted far up the depths turns into a fall too long to survive
        WalkTo(150);
        Step(Keys.Up);
        for (int i = 0; i < 20 && PlayerState != "Jumping"; i++)
        {
            Step();
        }

        Player.Y -= 780;
        for (int i = 0; i < 200 && GameState != "Dead"; i++)
        {
            Step();
        }

        Assert.Equal("Dead", GameState);
        Assert.True(_game.Frames(400, () => _game.CurrentModuleType == ModuleBase.Modules.Title));
    }

    [Fact]
    public void TheCavernsCanBeEscaped()
    {
        File.Delete(Path.Combine(FileHelper.GetLogFolder(), "Scores.bin"));
        ScoreHelper.Initialise();
        StartCaverns();

        // Down to the depths, over the plant and onto the key's platform
        WalkThroughDoor(Keys.Left, "Area1");
        WalkTo(380);
        JumpRight();
        WalkTo(680);
        JumpRight();
        _output.WriteLine($"on the platform? {Where}");
        WalkTo(860);
        PickUp("GREENKEY");

        // The key opens D2, which leads to D3 in the knife room
        for (int i = 0; i < 300 && Player.X < 1200; i++)
        {
            Step(Keys.Right);
        }

        _output.WriteLine($"past the partition: {Where}");
        Assert.True(Player.X > 1216);
        WalkTo(1410);
        PickUp("KNIFE");

        // Back to the surface
        WalkTo(1270);
        for (int i = 0; i < 300 && Player.X > 1200; i++)
        {
            Step(Keys.Left);
        }

        WalkThroughDoor(Keys.Left, "Area0");

        // The guardian falls to the knife, thrown facing right
        for (int i = 0; i < 300 && Player.X < 620; i++)
        {
            Step(Keys.Right);
        }

        Wait(10);
        for (int i = 0; i < 600 && MapHelper.CurrentMap.Guardians.Count > 0; i++)
        {
            Step(i % 2 == 0 ? Keys.Z : Keys.None);
        }

        _output.WriteLine($"guardians left: {MapHelper.CurrentMap.Guardians.Count}");
        Assert.Empty(MapHelper.CurrentMap.Guardians);

        // A bubble lifts the player out of the top of the map
        WalkTo(928);
        _output.WriteLine($"by the lift: {Where}");
        Assert.True(_game.Frames(2000, () => _game.CurrentModuleType == ModuleBase.Modules.Complete));

        // The time is the best so far, so it is saved for the map selection to show
        Assert.Equal(GameLoop.TimeInSeconds, ScoreHelper.GetScore("Caverns"));
        Assert.NotEqual("Not Completed", ScoreHelper.GetScoreString("Caverns"));

        // The player stands, and now and then waits
        Sprite player = (Sprite)typeof(Complete).GetField("_player", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game.CurrentModule);
        Assert.True(_game.Frames(400, () => player.CurrentAnimation.ID.StartsWith("PLAYER_STAND_WAIT")));

        // Kept on past the end of its music, the screen has the player wait many times, each time
        // with one of the three wait animations there are
        typeof(Complete).GetField("_songState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_game.CurrentModule, 2);
        Utility.SetRandomSeed(1);
        _game.Frames(3000);
        Assert.Equal(ModuleBase.Modules.Complete, _game.CurrentModuleType);
        Assert.StartsWith("PLAYER_STAND", player.CurrentAnimation.ID);
    }
}
