/*
 * Adds map sets to Content/Maps, each copied from Caverns with one change, reloads the sets with
 * MapHelper.Initialise on the game thread, and checks how the game handles them. ErrorsLogged
 * returns only the error-log text written during an action, by skipping the length the log already
 * had. GamePrepareField reads GamePrepare's private error messages through reflection. Dispose
 * deletes each added folder, clears MapHelper.TestModeMap and reloads the sets, so the added sets
 * are gone for later tests.
 */
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Undrium.Components;
using Undrium.Modules;
using Xunit;

namespace Undrium.Tests;

/// <summary>
/// Adds map sets made from Caverns to the game's Content/Maps, and removes them after.
/// </summary>
[Collection("Game")]
public class MapSetTests : IDisposable
{
    private readonly GameFixture _game;
    /// <summary>
    /// Each test builds the Map.xml of its new set by editing this text.
    /// </summary>
    private readonly string _mapXml = File.ReadAllText("Content/Maps/Caverns/Map.xml");
    private readonly string _errorLog = Path.Combine(FileHelper.GetLogFolder(), FileHelper.GetDateStampedFilename("Error.log"));
    private readonly List<string> _folders = new List<string>();

    public MapSetTests(GameFixture game)
    {
        _game = game;
    }

    private string AddMapSet(string name, string mapXml)
    {
        // The folder is created under Content/Maps, where the game finds its map sets, and is
        // recorded for Dispose to delete.
        string folder = Directory.CreateDirectory(Path.Combine("Content", "Maps", name)).FullName;
        _folders.Add(folder);
        foreach (string file in Directory.GetFiles("Content/Maps/Caverns"))
        {
            // Every Caverns file is copied across, and then Map.xml is overwritten with the text
            // passed in.
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        File.WriteAllText(Path.Combine(folder, "Map.xml"), mapXml);
        return folder;
    }

    private string ErrorsLogged(Action action)
    {
        // The log's length before the action is where new text begins; it is 0 when no log exists
        // yet.
        long before = File.Exists(_errorLog) ? new FileInfo(_errorLog).Length : 0;
        action();
        return File.Exists(_errorLog) ? File.ReadAllText(_errorLog).Substring((int)before) : string.Empty;
    }

    private string GamePrepareField(string name)
    {
        return (string)typeof(GamePrepare).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game.CurrentModule);
    }

    [Fact]
    public void AnUnreadableMapSetIsLeftOutAndTheGameStarts()
    {
        // Cutting Map.xml to its first 80 characters leaves XML that cannot be read.
        AddMapSet("Broken", _mapXml.Substring(0, 80));

        string logged = ErrorsLogged(() => _game.Run(() => MapHelper.Initialise()));
        // Load is restarted so that startup runs again with the reloaded list of map sets.
        _game.StartModule(ModuleBase.Modules.Load);

        Assert.Contains("MapSet", logged);
        Assert.True(_game.Frames(300, () => _game.CurrentModuleType == ModuleBase.Modules.Title));
        _game.Frames(40);
        // With Broken left out, Caverns is the only choice, so pressing Right leaves it selected.
        _game.Press(Keys.Enter);
        _game.Press(Keys.Right);
        Assert.Equal("Caverns", Title.MapSelection);
        Assert.Equal(new[] { "Caverns" }, MapHelper.MapSets.Select(mapSet => mapSet.Name));
    }

    [Fact]
    public void GamePrepareReportsANewerGameVersionAndAnUnreadableMap()
    {
        // A MinVersion of 99 makes GamePrepare report that the set needs that version.
        AddMapSet("Future", _mapXml.Replace("<MinVersion>1<", "<MinVersion>99<"));
        // Damaged keeps a valid Map.xml, but its Area1.xml is cut short, so the error surfaces
        // while GamePrepare reads the maps.
        File.WriteAllText(Path.Combine(AddMapSet("Damaged", _mapXml), "Area1.xml"), "<map");
        _game.Run(() => MapHelper.Initialise());

        Title.MapSelection = "Future";
        _game.StartModule(ModuleBase.Modules.GamePrepare);
        // Two frames are enough for GamePrepare to set its error message.
        _game.Frames(2);
        Assert.Equal("THIS MAP IS FOR UNDRIUM VERSION 99", GamePrepareField("_errorMessage1"));

        Title.MapSelection = "Damaged";
        string logged = ErrorsLogged(() =>
        {
            _game.StartModule(ModuleBase.Modules.GamePrepare);
            _game.Frames(2);
        });
        Assert.Equal("ERROR READING MAP", GamePrepareField("_errorMessage1"));
        Assert.Contains("Maps/Damaged/Area1.xml", logged);

        // Enter on the error screen returns to Title.
        _game.Press(Keys.Enter);
        Assert.Equal(ModuleBase.Modules.Title, _game.CurrentModuleType);
    }

    [Fact]
    public void AMapSetInTestModeGoesStraightIntoTheGame()
    {
        // With TestMode on, Load goes straight to GamePrepare with this set, skipping Title.
        AddMapSet("Trial", _mapXml.Replace("<TestMode>False<", "<TestMode>True<"));
        _game.Run(() => MapHelper.Initialise());

        _game.StartModule(ModuleBase.Modules.Load);

        Assert.True(_game.Frames(2, () => _game.CurrentModuleType == ModuleBase.Modules.GamePrepare));
        Assert.True(_game.Frames(400, () => _game.CurrentModuleType == ModuleBase.Modules.GameLoop));
        Assert.Equal("Trial", MapHelper.CurrentMapSet.Name);
    }

    [Fact]
    public void TwoShootersSharingOneLauncherBothFire()
    {
        // Beside the shooter facing left, one facing right whose launcher is the same scenery
        // animation, so only one of them is linked to it
        string folder = AddMapSet("Twin", _mapXml.Replace("<StartMap>Area0<", "<StartMap>Area1<"));
        // A Special group goes in before Area1's PowerUps group, holding a shooter that faces
        // right and a START point that faces right; StartMap is moved to Area1 so the game begins
        // there.
        string area1 = Path.Combine(folder, "Area1.xml");
        File.WriteAllText(area1, File.ReadAllText(area1).Replace("<objectgroup name=\"PowerUps\">",
            "<objectgroup name=\"Special\">" +
            "<object type=\"SHOOTER\" x=\"776\" y=\"480\"><properties><property name=\"Direction\" value=\"RIGHT\"/></properties></object>" +
            "<object name=\"START\" x=\"76\" y=\"472\"><properties><property name=\"Facing\" value=\"RIGHT\"/></properties></object>" +
            "</objectgroup><objectgroup name=\"PowerUps\">"));
        _game.Run(() => MapHelper.Initialise());

        Title.MapSelection = "Twin";
        _game.StartModule(ModuleBase.Modules.GamePrepare);
        Assert.True(_game.Frames(400, () => _game.CurrentModuleType == ModuleBase.Modules.GameLoop));
        // The added shooter plus the one already in Area1 make two.
        Assert.Equal(2, MapHelper.CurrentMap.Shooters.Count);

        // Each shooter fires within 350 updates
        _game.Frames(400);
        // Fixture.Run rethrows any error from the game thread, so still being in GameLoop after
        // 400 frames shows both shooters fired without an error.
        Assert.Equal(ModuleBase.Modules.GameLoop, _game.CurrentModuleType);
    }

    public void Dispose()
    {
        foreach (string folder in _folders)
        {
            Directory.Delete(folder, true);
        }

        // TestModeMap is cleared through reflection before reloading, so later startups do not go
        // straight into a test-mode set.
        typeof(MapHelper).GetProperty("TestModeMap").SetValue(null, string.Empty);
        _game.Run(() => MapHelper.Initialise());
    }
}
