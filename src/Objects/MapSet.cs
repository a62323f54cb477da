/*
 * Loads one map set's metadata from Maps/<folder>/Map.xml, collects the folder's other XML files
 * as map paths, and loads the folder's Title.png. All reading happens once in the constructor,
 * which calls the XmlHelper getters after SetActiveNode has selected the //Map node of that
 * document. Any exception is reported through Program.ReportError. The set is then flagged with
 * Error and its title falls back to the folder name.
 */
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System;

namespace Undrium.Objects;

public class MapSet
{
    public string Name { get; private set; } = string.Empty;

    public int Order { get; private set; }
    public string Author { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string StartMap { get; private set; } = string.Empty;

    public bool PocketsEnabled { get; private set; } = true;
    public int MinVersion { get; private set; }
    public bool Selectable { get; private set; } = true;
    public bool TestMode { get; private set; } = true;
    public string Style { get; private set; } = string.Empty;

    public List<string> MapFiles { get; private set; }
    public Texture2D TitleImage { get; private set; }

    public bool Error { get; private set; }

    public MapSet(string mapSetFolder)
    {
        Name = mapSetFolder;

        try
        {
            Components.XmlHelper.SetActiveNode(Components.XmlHelper.GetXmlDocument("Maps/" + mapSetFolder + "/Map.xml").SelectSingleNode("//Map"));
            Author = Components.XmlHelper.GetString("Author");
            Title = Components.XmlHelper.GetString("Title");
            Order = Components.XmlHelper.GetInt("Order");
            StartMap = Components.XmlHelper.GetString("StartMap");
            PocketsEnabled = Components.XmlHelper.GetBool("Pockets");
            MinVersion = Components.XmlHelper.GetInt("MinVersion");
            Selectable = Components.XmlHelper.GetBool("Selectable");
            TestMode = Components.XmlHelper.GetBool("TestMode");
            Style = Components.XmlHelper.GetString("Style");

            MapFiles = new List<string>();

            var mapFiles = Components.FileHelper.GetContentFolderFiles("Maps/" + mapSetFolder, "*.xml");
            foreach (var mapFile in mapFiles)
            {
                // Lowercasing makes the check ignore case, so the metadata file is skipped however
                // it is cased; every other XML file becomes a map path under the same folder.
                if (mapFile.ToLower() != "map.xml")
                    MapFiles.Add("Maps/" + mapSetFolder + "/" + mapFile);
            }

            TitleImage = Components.GraphicsHelper.LoadTextureFromFullPath("Maps/" + mapSetFolder + "/Title.png");
        }
        catch (Exception ex)
        {
            Program.ReportError(ex.Message, ex.ToString());

            // Fields read before the exception keep their values, and MapFiles and TitleImage stay
            // null if the failure happened before they were assigned.
            Title = Name;
            Error = true;
        }
    }
}
