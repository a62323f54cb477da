/*
 * Loads a map from an XML document into five tile layers, collision rectangles, control zones and
 * entity lists, and then lets gameplay code read and overwrite single tiles. The constructor
 * parses everything in one pass and in a fixed order: header, tints, tile layers, scenery
 * animations, object groups, shooters and finally the start point. Scenery animations must exist
 * before shooters are read, because each shooter is paired with an animation by position and that
 * pairing is kept in a private list parallel to Shooters. GetTileDataValue and ClearDoorTiles work
 * on MapHelper.CurrentMap, while SetTileDataValue and CreateSceneryAnimation work on this
 * instance.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Undrium.Components;

namespace Undrium.Objects
{
    public class Map
    {
        /// <summary>
        /// Kept for the life of the map once loaded; every section of the constructor queries it.
        /// </summary>
        private XmlDocument _mapXml;
        /// <summary>
        /// Counter turned into a string to give each scenery animation its ID, so IDs run 0, 1, 2
        /// and so on in the order triggers are found.
        /// </summary>
        private int _sceneryAnimationID;

        /// <summary>
        /// Set from the file name without folder or extension, so "maps/cave1.tmx" gives "cave1".
        /// </summary>
        public string ID { get; private set; } = string.Empty;
        public int Depth { get; private set; }
        /// <summary>
        /// Each layer array is row-major, so tile (x, y) sits at index y * WidthInTiles + x. Stored
        /// values are the decoded file values minus one.
        /// </summary>
        public int[] TileDataBackground1 { get; private set; }
        public int[] TileDataLayer1 { get; private set; }
        public int[] TileDataLayer2 { get; private set; }
        public int[] TileDataLayer3 { get; private set; }
        public int[] TileDataLayer4 { get; private set; }
        public int WidthInTiles { get; private set; }
        public int HeightInTiles { get; private set; }
        /// <summary>
        /// Derived from the tile counts at 16 pixels per tile, so a 40 by 25 tile map is 640 by 400
        /// pixels.
        /// </summary>
        public int WidthInPixels { get; private set; }
        public int HeightInPixels { get; private set; }
        public DoorList Doors { get; private set; }
        public List<Rectangle> FloorObjects { get; private set; }
        public List<Rectangle> WallObjects { get; private set; }
        public List<Rectangle> PlatformObjects { get; private set; }
        public MapControlList MapControlObjects { get; private set; }
        /// <summary>
        /// Spawn points are shifted 24 pixels right and down from the doubled object corner.
        /// </summary>
        public List<Vector2> BubbleSpawners { get; private set; }
        /// <summary>
        /// X and Y hold the anchor point and Z holds a whole number derived from the object's
        /// height, not a depth.
        /// </summary>
        public List<Vector3> RopeAnchors { get; private set; }
        /// <summary>
        /// Z is always 1; X and Y are the pixel corner of a scenery animation whose trigger tag is
        /// "PLANT".
        /// </summary>
        public List<Vector3> Plants { get; private set; }
        public GameEntityList Guardians { get; private set; }
        public GameEntityList StaticBaddies { get; private set; }
        public GameEntityList Gems { get; private set; }
        public GameEntityList Lives { get; private set; }
        public GameEntityList SuperBullets { get; private set; }
        public SceneryAnimationList SceneryAnimations { get; private set; }
        public GameEntityList Collectables { get; private set; }
        /// <summary>
        /// StartX and StartY are both -1 when the map has no START object.
        /// </summary>
        public int StartX { get; private set; }
        public int StartY { get; private set; }
        public Sprite.SpriteFacing StartFacing { get; private set; } = Sprite.SpriteFacing.Left;
        public Color ForegroundTintColour { get; private set; } = Color.White;
        public Color BackgroundTintColour { get; private set; } = Color.White;
        public Particle.ParticleTypes AirParticleType { get; private set; }
        public int AirParticleLimit { get; private set; }
        public GameEntityList Shooters { get; private set; }
        /// <summary>
        /// Entry i holds the scenery animation ID paired with Shooters[i]; both lists are appended
        /// together so their indexes stay aligned.
        /// </summary>
        private List<string> _shooterAnimationLookup = new List<string>();

        public Map(ContentManager content, string mapFile)
        {
            // Names the section being read, so the catch block can report where loading failed.
            string item = string.Empty;
            try
            {
                // read and store data from the map header
                item = "map header data";
                ID = Path.GetFileNameWithoutExtension(Path.GetFileName(mapFile));
                _mapXml = XmlHelper.GetXmlDocument(mapFile);
                // Depth, AirParticleType and AirParticleLimit are required: a missing property
                // makes SelectSingleNode return null and the attribute access throw, which the
                // catch reports as "map header data". Enum.Parse also throws on a name that is not
                // a ParticleTypes member.
                Depth = int.Parse(_mapXml.SelectSingleNode("//map/properties/property[@name='Depth']").Attributes["value"].Value);
                AirParticleType = (Particle.ParticleTypes)Enum.Parse(typeof(Particle.ParticleTypes), _mapXml.SelectSingleNode("//map/properties/property[@name='AirParticleType']").Attributes["value"].Value);
                AirParticleLimit = int.Parse(_mapXml.SelectSingleNode("//map/properties/property[@name='AirParticleLimit']").Attributes["value"].Value);
                WidthInTiles = int.Parse(_mapXml.SelectSingleNode("//map").Attributes["width"].Value);
                HeightInTiles = int.Parse(_mapXml.SelectSingleNode("//map").Attributes["height"].Value);
                WidthInPixels = WidthInTiles * 16;
                HeightInPixels = HeightInTiles * 16;

                // tint settings
                item = "tint settings";
                // Tints are optional; when SetActiveNode reports no node, the colour stays white.
                // The empty path makes the helper read the value attribute of the node just made
                // active.
                if (XmlHelper.SetActiveNode(_mapXml.SelectSingleNode("//map/properties/property[@name='ForegroundTint']")))
                {
                    ForegroundTintColour = XmlHelper.GetHexColourFromAttribute("", "value");
                }
                else
                {
                    ForegroundTintColour = Color.White;
                }
                if (XmlHelper.SetActiveNode(_mapXml.SelectSingleNode("//map/properties/property[@name='BackgroundTint']")))
                {
                    BackgroundTintColour = XmlHelper.GetHexColourFromAttribute("", "value");
                }
                else
                {
                    BackgroundTintColour = Color.White;
                }

                // extract tile index data
                item = "background tiles";
                // Each layer's data is base64 text decoded to bytes and read four bytes per tile
                // with BitConverter. The array length is the byte count divided by four, so 32
                // bytes give 8 tiles. Subtracting one turns a stored 1 into 0 and a stored 0 into
                // -1. A missing layer element makes SelectSingleNode return null and loading
                // fails.
                byte[] backgroundTileData = Convert.FromBase64String(_mapXml.SelectSingleNode("//layer[@name='Background']/data").InnerText);
                TileDataBackground1 = new int[backgroundTileData.Length / 4];
                for (int tileID = 0; tileID < TileDataBackground1.Length; tileID++)
                {
                    TileDataBackground1[tileID] = BitConverter.ToInt32(backgroundTileData, tileID * 4) - 1;
                }
                item = "layer 1 tiles";
                byte[] layer1TileData = Convert.FromBase64String(_mapXml.SelectSingleNode("//layer[@name='Layer1']/data").InnerText);
                TileDataLayer1 = new int[layer1TileData.Length / 4];
                for (int tileID = 0; tileID < TileDataLayer1.Length; tileID++)
                {
                    TileDataLayer1[tileID] = BitConverter.ToInt32(layer1TileData, tileID * 4) - 1;
                }
                item = "layer 2 tiles";
                byte[] layer2TileData = Convert.FromBase64String(_mapXml.SelectSingleNode("//layer[@name='Layer2']/data").InnerText);
                TileDataLayer2 = new int[layer2TileData.Length / 4];
                for (int tileID = 0; tileID < TileDataLayer2.Length; tileID++)
                {
                    TileDataLayer2[tileID] = BitConverter.ToInt32(layer2TileData, tileID * 4) - 1;
                }
                item = "layer 3 tiles";
                byte[] layer3TileData = Convert.FromBase64String(_mapXml.SelectSingleNode("//layer[@name='Layer3']/data").InnerText);
                TileDataLayer3 = new int[layer3TileData.Length / 4];
                for (int tileID = 0; tileID < TileDataLayer3.Length; tileID++)
                {
                    TileDataLayer3[tileID] = BitConverter.ToInt32(layer3TileData, tileID * 4) - 1;
                }
                item = "layer 4 tiles";
                byte[] layer4TileData = Convert.FromBase64String(_mapXml.SelectSingleNode("//layer[@name='Layer4']/data").InnerText);
                TileDataLayer4 = new int[layer4TileData.Length / 4];
                for (int tileID = 0; tileID < TileDataLayer4.Length; tileID++)
                {
                    TileDataLayer4[tileID] = BitConverter.ToInt32(layer4TileData, tileID * 4) - 1;
                }

                // initialize entity lists
                Doors = new DoorList();
                Gems = new GameEntityList();
                Lives = new GameEntityList();
                SuperBullets = new GameEntityList();
                Plants = new List<Vector3>();
                FloorObjects = new List<Rectangle>();
                WallObjects = new List<Rectangle>();
                PlatformObjects = new List<Rectangle>();
                MapControlObjects = new MapControlList();
                BubbleSpawners = new List<Vector2>();
                RopeAnchors = new List<Vector3>();
                Guardians = new GameEntityList();
                StaticBaddies = new GameEntityList();
                Collectables = new GameEntityList();
                SceneryAnimations = new SceneryAnimationList();
                Shooters = new GameEntityList();

                // create scenery animations if we find trigger tiles there
                item = "animation tiles";
                // tileIndex advances with x inside y, so it always equals y * WidthInTiles + x.
                // Only the four foreground layers are scanned for triggers, not the background
                // layer. The arrays must hold at least WidthInTiles * HeightInTiles entries, or
                // indexing throws and the catch reports "animation tiles".
                int tileIndex = 0;
                for (int y = 0; y < HeightInTiles; y++)
                {
                    for (int x = 0; x < WidthInTiles; x++)
                    {
                        // layer 1
                        AnimationDefinition animation = AnimationHelper.GetByTriggerTileIndex(TileDataLayer1[tileIndex]);
                        if (animation != null)
                        {
                            // CreateSceneryAnimation clears a block of tiles to the right of and
                            // below the trigger while this scan is still running, so later
                            // positions in that block are read after they have been set to 0.
                            CreateSceneryAnimation(animation, x, y, Sprite.SpriteLayer.Layer1);
                        }

                        // layer 2
                        animation = AnimationHelper.GetByTriggerTileIndex(TileDataLayer2[tileIndex]);
                        if (animation != null)
                        {
                            CreateSceneryAnimation(animation, x, y, Sprite.SpriteLayer.Layer2);
                        }

                        // layer 3
                        animation = AnimationHelper.GetByTriggerTileIndex(TileDataLayer3[tileIndex]);
                        if (animation != null)
                        {
                            CreateSceneryAnimation(animation, x, y, Sprite.SpriteLayer.Layer3);
                        }

                        // layer 4
                        animation = AnimationHelper.GetByTriggerTileIndex(TileDataLayer4[tileIndex]);
                        if (animation != null)
                        {
                            CreateSceneryAnimation(animation, x, y, Sprite.SpriteLayer.Layer4);
                        }

                        tileIndex++;
                    }
                }

                // door objects
                item = "door objects";
                // Doors are the objects named DOOR in the Special group. Their position and size
                // are doubled, and the ID, destination map, destination door, spawn side and
                // unlock object properties are passed to Door as strings.
                foreach (XmlNode door in _mapXml.SelectNodes("//objectgroup[@name='Special']/object[@name='DOOR']"))
                {
                    XmlHelper.SetActiveNode(door);
                    string id = XmlHelper.GetStringFromAttribute("properties/property[@name='ID']", "value");
                    string destinationMap = XmlHelper.GetStringFromAttribute("properties/property[@name='DestinationMap']", "value");
                    string destinationDoor = XmlHelper.GetStringFromAttribute("properties/property[@name='DestinationDoor']", "value");
                    string spawnSide = XmlHelper.GetStringFromAttribute("properties/property[@name='SpawnSide']", "value");
                    string unlockObject = XmlHelper.GetStringFromAttribute("properties/property[@name='UnlockObject']", "value");
                    int pixelX = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int pixelY = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    int width = XmlHelper.GetIntFromAttribute("", "width") * 2;
                    int height = XmlHelper.GetIntFromAttribute("", "height") * 2;
                    Doors.Add(new Door(id, new Rectangle(pixelX, pixelY, width, height), destinationMap, destinationDoor, spawnSide, unlockObject));
                }

                // create object rectangles
                item = "floor objects";
                // Floors, walls and platforms take every object in their group and double its
                // corner and size. For example x 8, y 40, width 32, height 8 becomes the rectangle
                // (16, 80, 64, 16).
                foreach (XmlNode rect in _mapXml.SelectNodes("//objectgroup[@name='Floors']/object"))
                {
                    XmlHelper.SetActiveNode(rect);
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    int width = XmlHelper.GetIntFromAttribute("", "width") * 2;
                    int height = XmlHelper.GetIntFromAttribute("", "height") * 2;
                    FloorObjects.Add(new Rectangle(x, y, width, height));
                }
                item = "wall objects";
                foreach (XmlNode rect in _mapXml.SelectNodes("//objectgroup[@name='Walls']/object"))
                {
                    XmlHelper.SetActiveNode(rect);
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    int width = XmlHelper.GetIntFromAttribute("", "width") * 2;
                    int height = XmlHelper.GetIntFromAttribute("", "height") * 2;
                    WallObjects.Add(new Rectangle(x, y, width, height));
                }
                item = "platform objects";
                foreach (XmlNode rect in _mapXml.SelectNodes("//objectgroup[@name='Platforms']/object"))
                {
                    XmlHelper.SetActiveNode(rect);
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    int width = XmlHelper.GetIntFromAttribute("", "width") * 2;
                    int height = XmlHelper.GetIntFromAttribute("", "height") * 2;
                    PlatformObjects.Add(new Rectangle(x, y, width, height));
                }

                // map control objects
                item = "map control objects";
                // Each Control object becomes one MapControl. Its rectangle is doubled like the
                // collision objects, and its other settings come from named properties.
                foreach (XmlNode rect in _mapXml.SelectNodes("//objectgroup[@name='Control']/object"))
                {
                    XmlHelper.SetActiveNode(rect);
                    MapControl mapControl = new MapControl();
                    mapControl.ControlType = XmlHelper.GetStringFromAttribute("properties/property[@name='ControlType']", "value");
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    int width = XmlHelper.GetIntFromAttribute("", "width") * 2;
                    int height = XmlHelper.GetIntFromAttribute("", "height") * 2;
                    mapControl.Location = new Rectangle(x, y, width, height);
                    mapControl.EnemyCount = XmlHelper.GetIntFromAttribute("properties/property[@name='EnemyCount']", "value");
                    mapControl.EnemyDelay = XmlHelper.GetIntFromAttribute("properties/property[@name='EnemyDelay']", "value");
                    mapControl.EnemyTypes = XmlHelper.GetStringFromAttribute("properties/property[@name='EnemyTypes']", "value");
                    string message = XmlHelper.GetStringFromAttribute("properties/property[@name='Message']", "value");
                    // The message is split on '#' into separate lines, so "HELLO#THERE" becomes
                    // two entries. An empty message leaves Message null.
                    if (message != string.Empty) mapControl.Message = message.Split('#');
                    mapControl.MessageDuration = XmlHelper.GetIntFromAttribute("properties/property[@name='MessageDuration']", "value");
                    mapControl.MessageProximity = XmlHelper.GetIntFromAttribute("properties/property[@name='MessageProximity']", "value");
                    mapControl.SoundTypes = XmlHelper.GetStringFromAttribute("properties/property[@name='SoundTypes']", "value");
                    MapControlObjects.Add(mapControl);
                }

                // bubble spawn objects
                item = "bubble spawn objects";
                foreach (XmlNode bubble in _mapXml.SelectNodes("//objectgroup[@name='Special']/object[@name='BUBBLE']"))
                {
                    XmlHelper.SetActiveNode(bubble);
                    // A bubble object at x 100, y 40 gives a spawner at (224, 104): the doubled
                    // corner plus 24 on each axis.
                    int x = (XmlHelper.GetIntFromAttribute("", "x") * 2) + 24;
                    int y = (XmlHelper.GetIntFromAttribute("", "y") * 2) + 24;
                    BubbleSpawners.Add(new Vector2(x, y));
                }

                // rope anchors
                item = "rope anchors";
                foreach (XmlNode rope in _mapXml.SelectNodes("//objectgroup[@name='Special']/object[@name='ROPE']"))
                {
                    XmlHelper.SetActiveNode(rope);
                    // The anchor X is the doubled x plus 16, and Y is the doubled y with no
                    // offset.
                    int x = (XmlHelper.GetIntFromAttribute("", "x") * 2) + 16;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    // The height is divided by 3, reduced by 1 and truncated toward zero, so a
                    // height of 30 stores 9 and a height of 31 also stores 9.
                    int height = (int)(XmlHelper.GetFloatFromAttribute("", "height") / 3 - 1);
                    RopeAnchors.Add(new Vector3(x, y, height));
                }

                // special objects
                item = "guardian objects";
                // Guardians and static baddies keep their numeric type attribute as a string in
                // the entity. Every entity in these groups takes its ID from
                // MapHelper.GetNextGlobalEntityID, keyed by its kind.
                foreach (XmlNode special in _mapXml.SelectNodes("//objectgroup[@name='Special']/object[@name='GUARDIAN']"))
                {
                    XmlHelper.SetActiveNode(special);
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    int type = XmlHelper.GetIntFromAttribute("", "type");
                    Guardians.Add(new GameEntity(MapHelper.GetNextGlobalEntityID("GUARDIAN"), new Vector2(x, y), 0, 0, type.ToString()));
                }
                item = "static baddie objects";
                foreach (XmlNode special in _mapXml.SelectNodes("//objectgroup[@name='Special']/object[@name='STATICBADDIE']"))
                {
                    XmlHelper.SetActiveNode(special);
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    int type = XmlHelper.GetIntFromAttribute("", "type");
                    StaticBaddies.Add(new GameEntity(MapHelper.GetNextGlobalEntityID("STATICBADDIE"), new Vector2(x, y), 0, 0, type.ToString()));
                }
                item = "gem objects";
                foreach (XmlNode special in _mapXml.SelectNodes("//objectgroup[@name='PowerUps']/object[@name='GEM']"))
                {
                    XmlHelper.SetActiveNode(special);
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    Gems.Add(new GameEntity(MapHelper.GetNextGlobalEntityID("GEM"), new Vector2(x, y), 0, 0, string.Empty));
                }
                item = "extra life objects";
                foreach (XmlNode special in _mapXml.SelectNodes("//objectgroup[@name='PowerUps']/object[@name='LIFE']"))
                {
                    XmlHelper.SetActiveNode(special);
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    Lives.Add(new GameEntity(MapHelper.GetNextGlobalEntityID("LIFE"), new Vector2(x, y), 0, 0, string.Empty));
                }
                item = "super bullet objects";
                foreach (XmlNode special in _mapXml.SelectNodes("//objectgroup[@name='PowerUps']/object[@name='SUPERBULLET']"))
                {
                    XmlHelper.SetActiveNode(special);
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    SuperBullets.Add(new GameEntity(MapHelper.GetNextGlobalEntityID("SUPERBULLET"), new Vector2(x, y), 0, 0, string.Empty));
                }
                item = "collectable objects";
                // For collectables, the type attribute is both the key for the next global ID and
                // the type stored in the entity.
                foreach (XmlNode collectable in _mapXml.SelectNodes("//objectgroup[@name='Collectables']/object"))
                {
                    XmlHelper.SetActiveNode(collectable);
                    string type = XmlHelper.GetStringFromAttribute("", "type");
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    Collectables.Add(new GameEntity(MapHelper.GetNextGlobalEntityID(type), new Vector2(x, y), 0, 0, type));
                }
                item = "shooter locations";
                // Shooters are matched by their type attribute, not by name. The kind is the type
                // plus the Direction property, so "SHOOTER" plus "RIGHT" gives "SHOOTERRIGHT".
                foreach (XmlNode shooter in _mapXml.SelectNodes("//objectgroup[@name='Special']/object[@type='SHOOTER']"))
                {
                    XmlHelper.SetActiveNode(shooter);
                    string roomType = XmlHelper.GetStringFromAttribute("", "type") + XmlHelper.GetStringFromAttribute("properties/property[@name='Direction']", "value");
                    int x = XmlHelper.GetIntFromAttribute("", "x") * 2;
                    int y = XmlHelper.GetIntFromAttribute("", "y") * 2;
                    var gameEntity = new GameEntity(MapHelper.GetNextGlobalEntityID(roomType), new Vector2(x, y), 0, 0, roomType);
                    // Index records the entity's position in Shooters, which is also its position
                    // in _shooterAnimationLookup.
                    gameEntity.Index = Shooters.Count;
                    Shooters.Add(gameEntity);
                    // the target scenery animation is about 16px to the left of the x co-ord of the shooter
                    int shooterOffset = roomType == "SHOOTERRIGHT" ? -32 : -16;
                    string shooterAnimationID = string.Empty;
                    for (int i = 0; i < SceneryAnimations.Count; i++)
                    {
                        // The match needs exact equality with the animation position, which is
                        // always a multiple of 16. For example, a right-facing shooter object at
                        // (100, 50) has doubled position (200, 100) and must find an animation at
                        // (168, 84).
                        if (x + shooterOffset == SceneryAnimations[i].Position.X && y - 16 == SceneryAnimations[i].Position.Y)
                        {
                            shooterAnimationID = SceneryAnimations[i].ID!;
                            break;
                        }
                    }
                    if (shooterAnimationID == string.Empty)
                    {
                        // A shooter with no paired animation stops loading. The catch wraps this
                        // error under "shooter locations".
                        throw new Exception($"Shooter animation not found: Map {ID}, Shooter at {x / 2}, {y / 2}");
                    }
                    _shooterAnimationLookup.Add(shooterAnimationID);
                }

                // special objects
                item = "special objects";
                // SetActiveNode only checks that START exists; the reads below use the absolute
                // path again.
                if (XmlHelper.SetActiveNode(_mapXml.SelectSingleNode("//objectgroup[@name='Special']/object[@name='START']")))
                {
                    StartX = (XmlHelper.GetIntFromAttribute("//objectgroup[@name='Special']/object[@name='START']", "x") * 2) + 4; // add 4px to cater for the hotspot location
                    StartY = XmlHelper.GetIntFromAttribute("//objectgroup[@name='Special']/object[@name='START']", "y") * 2;
                    // Only "LEFT" faces the player left. Any other value, including an empty one,
                    // faces right.
                    if (XmlHelper.GetStringFromAttribute("//objectgroup[@name='Special']/object[@name='START']/properties/property[@name='Facing']", "value") == "LEFT")
                    {
                        StartFacing = Sprite.SpriteFacing.Left;
                    }
                    else
                    {
                        StartFacing = Sprite.SpriteFacing.Right;
                    }
                }
                else
                {
                    // Without a START object, the -1 coordinates and left facing mark that no
                    // start point was given.
                    StartX = -1;
                    StartY = -1;
                    StartFacing = Sprite.SpriteFacing.Left;
                }
            }
            catch (Exception ex)
            {
                // Only the original message is carried into the new exception, not the original
                // exception object.
                throw new Exception($"Error reading {item} in map {mapFile}. Error is '{ex.Message}'.");
            }
        }

        /// <summary>
        /// Returns -1 for coordinates outside the map or for a layer not listed in the switch. Both
        /// the bounds and the tiles come from MapHelper.CurrentMap, not this instance. For example,
        /// tile (3, 2) on a 40-wide map reads index 2 * 40 + 3 = 83.
        /// </summary>
        public int GetTileDataValue(int tileX, int tileY, MapHelper.TileLayer layer)
        {
            int result = -1;
            if (tileX >= 0 && tileX < MapHelper.CurrentMap.WidthInTiles && tileY >= 0 && tileY < MapHelper.CurrentMap.HeightInTiles)
            {
                switch (layer)
                {
                    case MapHelper.TileLayer.Background1:
                        result = MapHelper.CurrentMap.TileDataBackground1[(tileY * MapHelper.CurrentMap.WidthInTiles) + tileX];
                        break;
                    case MapHelper.TileLayer.Layer1:
                        result = MapHelper.CurrentMap.TileDataLayer1[(tileY * MapHelper.CurrentMap.WidthInTiles) + tileX];
                        break;
                    case MapHelper.TileLayer.Layer2:
                        result = MapHelper.CurrentMap.TileDataLayer2[(tileY * MapHelper.CurrentMap.WidthInTiles) + tileX];
                        break;
                    case MapHelper.TileLayer.Layer3:
                        result = MapHelper.CurrentMap.TileDataLayer3[(tileY * MapHelper.CurrentMap.WidthInTiles) + tileX];
                        break;
                    case MapHelper.TileLayer.Layer4:
                        result = MapHelper.CurrentMap.TileDataLayer4[(tileY * MapHelper.CurrentMap.WidthInTiles) + tileX];
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Writes to this instance's arrays and silently ignores coordinates outside the map, which
        /// lets callers clear blocks that overhang the edge.
        /// </summary>
        public void SetTileDataValue(int tileX, int tileY, MapHelper.TileLayer layer, int index)
        {
            if (tileX >= 0 && tileX < this.WidthInTiles && tileY >= 0 && tileY < this.HeightInTiles)
            {
                switch (layer)
                {
                    case MapHelper.TileLayer.Background1:
                        TileDataBackground1[(tileY * this.WidthInTiles) + tileX] = index;
                        break;
                    case MapHelper.TileLayer.Layer1:
                        TileDataLayer1[(tileY * this.WidthInTiles) + tileX] = index;
                        break;
                    case MapHelper.TileLayer.Layer2:
                        TileDataLayer2[(tileY * this.WidthInTiles) + tileX] = index;
                        break;
                    case MapHelper.TileLayer.Layer3:
                        TileDataLayer3[(tileY * this.WidthInTiles) + tileX] = index;
                        break;
                    case MapHelper.TileLayer.Layer4:
                        TileDataLayer4[(tileY * this.WidthInTiles) + tileX] = index;
                        break;
                }
            }
        }
        /// <summary>
        /// Converts a pixel position to tile coordinates by dividing by 16. It then sets a block
        /// two tiles wide and three tall on Layer3 of MapHelper.CurrentMap to 0. For example, a
        /// door at (200, 96) clears tiles 12 to 13 across and 6 to 8 down.
        /// </summary>
        public void ClearDoorTiles(int doorX, int doorY)
        {
            int tileX = doorX / 16;
            int tileY = doorY / 16;

            MapHelper.CurrentMap.SetTileDataValue(tileX, tileY, MapHelper.TileLayer.Layer3, 0);
            MapHelper.CurrentMap.SetTileDataValue(tileX + 1, tileY, MapHelper.TileLayer.Layer3, 0);
            MapHelper.CurrentMap.SetTileDataValue(tileX, tileY + 1, MapHelper.TileLayer.Layer3, 0);
            MapHelper.CurrentMap.SetTileDataValue(tileX + 1, tileY + 1, MapHelper.TileLayer.Layer3, 0);
            MapHelper.CurrentMap.SetTileDataValue(tileX, tileY + 2, MapHelper.TileLayer.Layer3, 0);
            MapHelper.CurrentMap.SetTileDataValue(tileX + 1, tileY + 2, MapHelper.TileLayer.Layer3, 0);
        }
        /// <summary>
        /// Scans the lookup without stopping at the first match, so if an ID appears twice the
        /// later shooter wins. Returns null when no shooter is paired with the ID.
        /// </summary>
        public GameEntity GetShooterFromAnimationID(string animationID)
        {
            GameEntity result = null;
            for (int i = 0; i < _shooterAnimationLookup.Count; i++)
            {
                if (_shooterAnimationLookup[i] == animationID)
                {
                    result = Shooters[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Places the animation at the trigger tile's pixel position and gives it the next counter
        /// ID. It then zeroes a block on the same layer, starting at the trigger tile, that is
        /// FrameSize divided by 8 tiles wide and high. A 32 by 16 frame therefore clears 4 columns
        /// and 2 rows.
        /// </summary>
        private void CreateSceneryAnimation(AnimationDefinition animDef, int mapX, int mapY, Sprite.SpriteLayer layer)
        {
            // create scenery animation
            SceneryAnimations.Add(new SceneryAnimation(_sceneryAnimationID.ToString(), animDef.TypeID, new Vector2(mapX * 16, mapY * 16), layer));
            _sceneryAnimationID++;

            // remove tiles from map
            for (int rows = 0; rows < (int)animDef.FrameSize.Y >> 3; rows++)
            {
                for (int cols = 0; cols < (int)animDef.FrameSize.X >> 3; cols++)
                {
                    switch (layer)
                    {
                        case Sprite.SpriteLayer.Layer1:
                            SetTileDataValue(mapX + cols, mapY + rows, MapHelper.TileLayer.Layer1, 0);
                            break;
                        case Sprite.SpriteLayer.Layer2:
                            SetTileDataValue(mapX + cols, mapY + rows, MapHelper.TileLayer.Layer2, 0);
                            break;
                        case Sprite.SpriteLayer.Layer3:
                            SetTileDataValue(mapX + cols, mapY + rows, MapHelper.TileLayer.Layer3, 0);
                            break;
                        case Sprite.SpriteLayer.Layer4:
                            SetTileDataValue(mapX + cols, mapY + rows, MapHelper.TileLayer.Layer4, 0);
                            break;
                    }
                }
            }

            // store 'plant' locations for an animation
            if (animDef.TriggerTag == "PLANT")
            {
                Plants.Add(new Vector3(mapX * 16, mapY * 16, 1));
            }
        }
    }
}
