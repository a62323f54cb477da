/*
 * Holds the game's user settings as static properties with built-in defaults and stores them in an
 * XML file in the output folder. Initialise sets the file path and loads the file, so it has to
 * run before LoadSettings or SaveSettings are called on their own. Each setting is stored as a
 * Setting element with Key and Value attributes. The WriteSetting overloads and GetSettingAs
 * readers convert each type to and from that string, and floats use en-US formatting so the file
 * reads back the same under any culture. A file that fails to load is deleted, and the defaults,
 * or whatever was read before the failure, stay in place.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using Undrium.Objects;

namespace Undrium.Components
{
    public static class ConfigHelper
    {
        public enum VideoModeType
        {
            Windowed,
            FakeFullScreen,
            RealFullScreen
        }

        /// <summary>
        /// Empty until Initialise sets it, and both LoadSettings and SaveSettings use it.
        /// </summary>
        public static string SettingsFilename { get; private set; } = String.Empty;
        public static VideoModeType VideoMode { get; set; } = VideoModeType.Windowed;
        public static int WindowWidth { get; set; } = -1;
        public static int WindowHeight { get; set; } = -1;
        public static int WindowTop { get; set; } = 0;
        public static int WindowLeft { get; set; } = 0;
        public static float Zoom { get; set; } = 1.5f;
        public static int SoundVolume { get; set; } = 100;
        public static int AmbientVolume { get; set; } = 30;
        public static int MusicVolume { get; set; } = 100;
        public static bool HelpText { get; set; } = true;
        public static bool DrawScanlines { get; set; } = false;
        public static bool DrawBackground { get; set; } = true;
        public static bool GraphicsDiagnostics { get; set; } = false;
        public static string Style { get; set; } = "Default";

        public static int KeyboardUp { get; set; } = 38;
        public static int KeyboardDown { get; set; } = 40;
        public static int KeyboardLeft { get; set; } = 37;
        public static int KeyboardRight { get; set; } = 39;
        public static int KeyboardFire1 { get; set; } = 90;
        public static int KeyboardFire2 { get; set; } = 88;

        /// <summary>
        /// Expected to be between 1 and 5, matching the labels in
        /// GetCurrentGamepadSensitivityDescription.
        /// </summary>
        public static int GamepadSensitivity { get; set; } = 3;

        public static void Initialise()
        {
            // Get settings filename
            SettingsFilename = Path.Combine(FileHelper.GetOutputFolder(), "UndriumSettings.xml");

            // Load settings
            LoadSettings();
        }

        /// <summary>
        /// Values are assigned one at a time as they are read, so a failure partway through keeps
        /// the settings already read and leaves the rest at their previous values.
        /// </summary>
        public static void LoadSettings()
        {
            const int MAX_RETRIES = 2;
            const int RETRY_DELAY = 500;

            // Trace: if the first pass throws, the file is deleted, so the second pass finds no
            // file and changes nothing. The GameException is raised only when the last pass fails.
            for (int i = 0; i < MAX_RETRIES; i++)
            {
                // Any exception in this block goes to the catch below, whether it comes from the
                // XML load, a missing key or a parse. The catch deletes the file and waits
                // RETRY_DELAY milliseconds before the next pass.
                try
                {
                    if (File.Exists(SettingsFilename))
                    {
                        // Load settings
                        XmlDocument settingsXml = new XmlDocument();
                        settingsXml.Load(SettingsFilename);

                        // Read settings
                        VideoMode = (VideoModeType)GetSettingAsInt(settingsXml, "VideoMode");
                        WindowWidth = GetSettingAsInt(settingsXml, "WindowWidth");
                        WindowHeight = GetSettingAsInt(settingsXml, "WindowHeight");
                        WindowTop = GetSettingAsInt(settingsXml, "WindowTop");
                        WindowLeft = GetSettingAsInt(settingsXml, "WindowLeft");
                        Zoom = GetSettingAsFloat(settingsXml, "Zoom");
                        SoundVolume = GetSettingAsInt(settingsXml, "SoundVolume");
                        AmbientVolume = GetSettingAsInt(settingsXml, "AmbientVolume");
                        MusicVolume = GetSettingAsInt(settingsXml, "MusicVolume");
                        HelpText = GetSettingAsBool(settingsXml, "HelpText");
                        DrawScanlines = GetSettingAsBool(settingsXml, "DrawScanlines");
                        DrawBackground = GetSettingAsBool(settingsXml, "DrawBackground");
                        GraphicsDiagnostics = GetSettingAsBool(settingsXml, "GraphicsDiagnostics");
                        Style = GetSettingAsString(settingsXml, "Style");
                        KeyboardUp = GetSettingAsInt(settingsXml, "KeyboardUp");
                        KeyboardDown = GetSettingAsInt(settingsXml, "KeyboardDown");
                        KeyboardLeft = GetSettingAsInt(settingsXml, "KeyboardLeft");
                        KeyboardRight = GetSettingAsInt(settingsXml, "KeyboardRight");
                        KeyboardFire1 = GetSettingAsInt(settingsXml, "KeyboardFire1");
                        KeyboardFire2 = GetSettingAsInt(settingsXml, "KeyboardFire2");
                        GamepadSensitivity = GetSettingAsInt(settingsXml, "GamepadSensitivity");
                    }
                    else
                    {
                        // Settings will remain default
                    }
                }
                catch (Exception)
                {
                    // Settings file was corrupt, delete it
                    File.Delete(SettingsFilename);

                    // Wait for a bit, ensures thread will not interfere with previous file operation
                    Thread.Sleep(RETRY_DELAY);

                    // Retry load
                    if (i == MAX_RETRIES - 1)
                    {
                        // No more retry straight away, display error message to user
                        throw new GameException("Configuration file could not be read correctly. Default settings have been restored.");
                    }
                }
            }
        }

        /// <summary>
        /// Writes every property as a Setting element under a Settings root, using the same key
        /// names that LoadSettings reads.
        /// </summary>
        public static void SaveSettings()
        {
            // Save settings. The output folder may be the fallback one, which nothing has created yet
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilename));
            // XmlWriter.Create overwrites any existing file. The using block closes it before the
            // reload below opens the same path.
            using (XmlWriter writer = XmlWriter.Create(SettingsFilename))
            {
                writer.WriteStartElement("Settings");
                WriteSetting(writer, "VideoMode", (int)VideoMode);
                WriteSetting(writer, "WindowWidth", WindowWidth);
                WriteSetting(writer, "WindowHeight", WindowHeight);
                WriteSetting(writer, "WindowTop", WindowTop);
                WriteSetting(writer, "WindowLeft", WindowLeft);
                WriteSetting(writer, "Zoom", Zoom);
                WriteSetting(writer, "SoundVolume", SoundVolume);
                WriteSetting(writer, "AmbientVolume", AmbientVolume);
                WriteSetting(writer, "MusicVolume", MusicVolume);
                WriteSetting(writer, "HelpText", HelpText);
                WriteSetting(writer, "DrawScanlines", DrawScanlines);
                WriteSetting(writer, "DrawBackground", DrawBackground);
                WriteSetting(writer, "GraphicsDiagnostics", GraphicsDiagnostics);
                WriteSetting(writer, "Style", Style);
                WriteSetting(writer, "KeyboardUp", KeyboardUp);
                WriteSetting(writer, "KeyboardDown", KeyboardDown);
                WriteSetting(writer, "KeyboardLeft", KeyboardLeft);
                WriteSetting(writer, "KeyboardRight", KeyboardRight);
                WriteSetting(writer, "KeyboardFire1", KeyboardFire1);
                WriteSetting(writer, "KeyboardFire2", KeyboardFire2);
                WriteSetting(writer, "GamepadSensitivity", GamepadSensitivity);
                writer.WriteEndElement();
            }

            // Load saved file
            XmlDocument settingsXml = new XmlDocument();
            // The file just written is read back into an XmlDocument and saved over itself, so the
            // file on disk ends up as the XmlDocument's serialisation of the same content.
            settingsXml.Load(SettingsFilename);

            // Save directly
            settingsXml.Save(SettingsFilename);
        }

        /// <summary>
        /// Any value outside 1 to 5 falls through the switch and returns an empty string.
        /// </summary>
        public static string GetCurrentGamepadSensitivityDescription()
        {
            String currentGamepadSensitivity = string.Empty;
            switch (GamepadSensitivity)
            {
                case 1:
                    currentGamepadSensitivity = "Lowest";
                    break;
                case 2:
                    currentGamepadSensitivity = "Low";
                    break;
                case 3:
                    currentGamepadSensitivity = "Medium";
                    break;
                case 4:
                    currentGamepadSensitivity = "High";
                    break;
                case 5:
                    currentGamepadSensitivity = "Highest";
                    break;
            }

            return currentGamepadSensitivity;
        }

        private static void WriteSetting(XmlWriter writer, string key, string value)
        {
            writer.WriteStartElement("Setting");
            writer.WriteAttributeString("Key", key);
            writer.WriteAttributeString("Value", value);
            writer.WriteEndElement();
        }

        private static void WriteSetting(XmlWriter writer, string key, int value)
        {
            WriteSetting(writer, key, value.ToString());
        }

        private static void WriteSetting(XmlWriter writer, string key, float value)
        {
            // en-US uses a dot as the decimal separator, so 1.5 is written as "1.5" and
            // GetSettingAsFloat reads it back with the same culture. The current culture might
            // write "1,5" instead.
            WriteSetting(writer, key, value.ToString(new CultureInfo("en-US")));
        }

        private static void WriteSetting(XmlWriter writer, string key, bool value)
        {
            WriteSetting(writer, key, value.ToString());
        }

        private static string GetSettingAsString(XmlDocument settingsXml, string key)
        {
            string value = String.Empty;
            // The XPath selects the first Setting element anywhere in the document whose Key
            // attribute equals the key.
            XmlNode node = settingsXml.SelectSingleNode("//Setting[@Key='" + key + "']");
            // Throwing on a missing key lets LoadSettings treat an incomplete file as corrupt.
            if (node == null) throw new Exception("Missing setting: " + key);
            else value = node.Attributes["Value"].Value;

            return value;
        }

        private static int GetSettingAsInt(XmlDocument settingsXml, string key)
        {
            // Parses with the current culture, unlike GetSettingAsFloat.
            return int.Parse(GetSettingAsString(settingsXml, key));
        }

        private static float GetSettingAsFloat(XmlDocument settingsXml, string key)
        {
            return float.Parse(GetSettingAsString(settingsXml, key), NumberStyles.Float, new CultureInfo("en-US"));
        }

        private static bool GetSettingAsBool(XmlDocument settingsXml, string key)
        {
            return bool.Parse(GetSettingAsString(settingsXml, key));
        }
    }
}
