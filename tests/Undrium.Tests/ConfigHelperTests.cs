/*
 * Tests ConfigHelper's settings file. Saving and then loading brings back values that were changed
 * in between. A file that lacks a setting is deleted, and what was set before it is kept. Saving
 * falls back to a folder under XDG_DATA_HOME when the working folder cannot be written.
 * ConfigHelper's values are static and shared by later tests, so each test resets the ones it
 * changed.
 */
using Undrium.Components;
using Xunit;

namespace Undrium.Tests;

public class ConfigHelperTests
{
    [Fact]
    public void SavedSettingsAreReadBack()
    {
        ConfigHelper.Initialise();
        ConfigHelper.Zoom = 2.25f;
        ConfigHelper.MusicVolume = 40;
        ConfigHelper.DrawScanlines = true;
        ConfigHelper.Style = "Night";
        ConfigHelper.KeyboardFire1 = 65;
        ConfigHelper.SaveSettings();

        // The values are changed between saving and loading, so the asserts can pass only if
        // LoadSettings took them from the file.
        ConfigHelper.Zoom = 1;
        ConfigHelper.MusicVolume = 100;
        ConfigHelper.DrawScanlines = false;
        ConfigHelper.Style = "Default";
        ConfigHelper.KeyboardFire1 = 90;
        ConfigHelper.LoadSettings();

        Assert.Equal(2.25f, ConfigHelper.Zoom);
        Assert.Equal(40, ConfigHelper.MusicVolume);
        Assert.True(ConfigHelper.DrawScanlines);
        Assert.Equal("Night", ConfigHelper.Style);
        Assert.Equal(65, ConfigHelper.KeyboardFire1);

        // Removing the file and restoring the values keeps later tests from loading these
        // settings.
        File.Delete(ConfigHelper.SettingsFilename);
        ConfigHelper.Zoom = 1.5f;
        ConfigHelper.MusicVolume = 100;
        ConfigHelper.DrawScanlines = false;
        ConfigHelper.Style = "Default";
        ConfigHelper.KeyboardFire1 = 90;
    }

    [Fact]
    public void AFileWithAMissingSettingIsDeletedKeepingWhatWasReadBeforeIt()
    {
        ConfigHelper.Initialise();
        ConfigHelper.VideoMode = ConfigHelper.VideoModeType.FakeFullScreen;
        ConfigHelper.SoundVolume = 70;
        // The file holds VideoMode alone: loading applies its value 0 as Windowed, deletes the
        // file when a setting is missing, and leaves SoundVolume at the 70 set here.
        File.WriteAllText(ConfigHelper.SettingsFilename, "<Settings><Setting Key=\"VideoMode\" Value=\"0\" /></Settings>");

        ConfigHelper.LoadSettings();

        Assert.False(File.Exists(ConfigHelper.SettingsFilename));
        Assert.Equal(ConfigHelper.VideoModeType.Windowed, ConfigHelper.VideoMode);
        Assert.Equal(70, ConfigHelper.SoundVolume);
        ConfigHelper.SoundVolume = 100;
    }

    [Fact]
    public void SettingsAreSavedInANewFallbackFolderWhenTheWorkingFolderCannotBeWritten()
    {
        string workingFolder = Environment.CurrentDirectory;
        // A new folder with a random name stands in as the data home, so the saved file's path can
        // be checked exactly and the folder removed afterwards.
        string dataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            // Not even root can create a file in /proc
            Environment.CurrentDirectory = "/proc";
            // Initialise runs after the working folder has been moved to one that cannot be
            // written, so ConfigHelper chooses its save location from there.
            ConfigHelper.Initialise();
            ConfigHelper.SaveSettings();

            Assert.True(File.Exists(Path.Combine(dataHome, "Undrium", "UndriumSettings.xml")));
        }
        finally
        {
            // The folder and the variable are restored before Initialise, so later tests get the
            // normal settings path back.
            Environment.CurrentDirectory = workingFolder;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            ConfigHelper.Initialise();
            Directory.Delete(dataHome, true);
        }
    }
}
