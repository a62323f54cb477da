/*
 * Loads every map set found under the content "Maps" folder and keeps them sorted by their Order
 * value. InitialiseMapSelection picks one set, loads its maps, trims duplicate key, weapon, torch
 * and life pickups, and paints the starting view. From then on MoveOffset clamps the scroll
 * position and redraws five tile layers into pairs of off-screen render targets: either fully, or
 * by shifting the previous frame and painting only the tiles at the newly exposed edges. Bubble
 * spawners are checked one per call in round-robin order, and collision queries read the Layer1
 * tile data of the current map. Initialise must run before InitialiseMapSelection, and that must
 * run before any scrolling, rendering or map query, because it creates CurrentMap and the render
 * targets.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Undrium.Objects;

namespace Undrium.Components
{
    public static class MapHelper
    {
        #region Fields
        /// <summary>
        /// Number of 8-pixel source tiles in one row of the tile sheet. RenderTiles uses it to turn
        /// a tile value into a row and column on the sheet.
        /// </summary>
        private static int _tileSheetTileWidth = 0;
        private static MapList _maps = null;
        /// <summary>
        /// The offsets used by the last RefreshMapTextures call; the next call diffs against them
        /// to find how far the view moved. The -999 start value makes the first measured movement
        /// large enough to force a full render.
        /// </summary>
        private static int _lastRefreshOffsetX = -999;
        private static int _lastRefreshOffsetY = -999;
        private static int _lastRefreshOffsetBackgroundX = -999;
        private static int _lastRefreshOffsetBackgroundY = -999;
        /// <summary>
        /// Each layer keeps two targets so an incremental refresh can copy the previous frame from
        /// one into the other; a target cannot be drawn onto itself.
        /// </summary>
        private static RenderTarget2D[] _tileTexture_Background1 = null;
        private static RenderTarget2D[] _tileTexture_Layer1 = null;
        private static RenderTarget2D[] _tileTexture_Layer2 = null;
        private static RenderTarget2D[] _tileTexture_Layer3 = null;
        private static RenderTarget2D[] _tileTexture_Layer4 = null;
        /// <summary>
        /// Selects which of the two targets per layer is current (0 or 1). A full render always
        /// resets it to 0, and an incremental render flips it.
        /// </summary>
        private static int _activeRenderTargetIndex = 0;
        /// <summary>
        /// Set by ForceFullRender and read once by the next RefreshMapTextures, which then
        /// recreates the targets, renders fully and clears the flag.
        /// </summary>
        private static bool _forceFullRender = false;
        /// <summary>
        /// Position of the round-robin cursor over CurrentMap.BubbleSpawners. It has to be reset
        /// whenever the map changes, because the new map may have fewer spawners.
        /// </summary>
        private static int _nextBubbleSpawnerCheckIndex = 0;
        private static int _globalEntityIndex = 0;
        /// <summary>
        /// Newline-separated text naming where each pickup ended up after pruning. It is built once
        /// per selection and shown by GetDiagnosticInformation.
        /// </summary>
        private static string _itemLocations = string.Empty;
        #endregion

        #region Properties
        public static MapSetList MapSets { get; private set; } = null;
        public static MapSet CurrentMapSet { get; set; } = null;
        public static Map CurrentMap { get; private set; } = null;
        public static string TestModeMap { get; private set; } = "";
        public static int OffsetX { get; set; } = 0;
        public static int OffsetY { get; set; } = 0;
        /// <summary>
        /// Returns the currently active buffer of the pair. The index flips on every incremental
        /// refresh, so read this after the refresh rather than keeping the reference across frames.
        /// </summary>
        public static RenderTarget2D TileTexture_Background1
        {
            get
            {
                return _tileTexture_Background1[_activeRenderTargetIndex];
            }
        }
        public static RenderTarget2D TileTexture_Layer1
        {
            get
            {
                return _tileTexture_Layer1[_activeRenderTargetIndex];
            }
        }
        public static RenderTarget2D TileTexture_Layer2
        {
            get
            {
                return _tileTexture_Layer2[_activeRenderTargetIndex];
            }
        }
        public static RenderTarget2D TileTexture_Layer3
        {
            get
            {
                return _tileTexture_Layer3[_activeRenderTargetIndex];
            }
        }
        public static RenderTarget2D TileTexture_Layer4
        {
            get
            {
                return _tileTexture_Layer4[_activeRenderTargetIndex];
            }
        }
        public static int ActiveRenderTargetIndex
        {
            get
            {
                return _activeRenderTargetIndex;
            }
        }
        public static ActiveBubbleSpawnerList ActiveBubbleSpawners { get; private set; } = new ActiveBubbleSpawnerList();
        #endregion

        #region Methods - static
        /// <summary>
        /// Builds MapSets from the content subfolders. The list is ordered by Order before
        /// insertion; OrderBy is stable, so sets with equal Order keep their folder enumeration
        /// order.
        /// </summary>
        public static void Initialise()
        {
            MapSets = new MapSetList();
            List<MapSet> _mapSetList = new List<MapSet>();

            foreach(string subFolder in FileHelper.GetContentSubFolders("Maps"))
            {
                MapSet _mapSet = new MapSet(subFolder);                
                // A set that could not be read has been logged already and is left out
                if (_mapSet.Error) continue;
                _mapSetList.Add(_mapSet);

                // When several sets are flagged for test mode, the last one enumerated wins.
                if (_mapSet.TestMode) TestModeMap = _mapSet.Name;
            }

            _mapSetList = _mapSetList.OrderBy(x => x.Order).ToList();

            foreach(MapSet _mapSet in _mapSetList)
            {
                MapSets.Add(_mapSet);
            }
        }
        /// <summary>
        /// Loads the named map set and resets all per-selection state. It returns false when the
        /// set requires a newer software version, but it loads everything anyway. When isComplete
        /// is set, only the file ending in "area0.xml" (compared case-insensitively) is loaded, and
        /// that map becomes the current one.
        /// </summary>
        public static bool InitialiseMapSelection(Microsoft.Xna.Framework.Content.ContentManager content, string mapSet, bool isComplete)
        {
            bool _isValid = true;

            CurrentMapSet = MapSets.Get(mapSet);
            if(CurrentMapSet.MinVersion > Utility.SoftwareVersion) _isValid = false;
            
            // Example: a 128-pixel-wide tile sheet gives 16 tiles per row.
            _tileSheetTileWidth = GraphicsHelper.MapTiles.Width / 8;
            // Resets the counter before the maps are built, so IDs from GetNextGlobalEntityID
            // restart at 1 for each selection.
            _globalEntityIndex = 0;

            _maps = new MapList();

            foreach (string _mapSetFile in CurrentMapSet.MapFiles)
            {
                if(!isComplete || (isComplete && _mapSetFile.ToLower().EndsWith($"area0.xml"))) _maps.Add(new Map(content, _mapSetFile));
            }

            // Pruning runs across every loaded map of the set, and it runs before the item
            // locations below are recorded, so the recorded locations describe the copies that
            // survive.
            RemoveMultipleCollectables("GREENKEY");
            RemoveMultipleCollectables("MAGENTAKEY");
            RemoveMultipleCollectables("REDKEY");
            RemoveMultipleCollectables("BLUEKEY");
            RemoveMultipleCollectables("BOW");
            RemoveMultipleCollectables("KNIFE");
            RemoveMultipleCollectables("CATAPULT");
            RemoveMultipleCollectables("TORCH");
            RemoveMultipleLives();

            // Replaces any targets from a previous selection; CreateRenderTargets disposes the old
            // ones first.
            CreateRenderTargets();

            // The targets were just created, so a pending force request needs no second
            // recreation. The full render is requested explicitly further down.
            _forceFullRender = false;

            // Each line is empty when that pickup type is absent, which leaves just a bare newline
            // for it.
            _itemLocations = $"{GetCollectableInformation("CATAPULT")}\n";
            _itemLocations += $"{GetCollectableInformation("BOW")}\n";
            _itemLocations += $"{GetCollectableInformation("KNIFE")}\n";
            _itemLocations += $"{GetCollectableInformation("TORCH")}\n";
            _itemLocations += $"{GetCollectableInformation("GREENKEY")}\n";
            _itemLocations += $"{GetCollectableInformation("MAGENTAKEY")}\n";
            _itemLocations += $"{GetCollectableInformation("REDKEY")}\n";
            _itemLocations += $"{GetCollectableInformation("BLUEKEY")}\n";

            ActiveBubbleSpawners = new ActiveBubbleSpawnerList();
            _nextBubbleSpawnerCheckIndex = 0;

            if (isComplete)
                CurrentMap = _maps.GetByFilename("Area0");
            else
                CurrentMap = _maps.GetByFilename(CurrentMapSet.StartMap);

            OffsetX = 0;
            OffsetY = 0;

            // Paints target 0 at offset 0,0 and records that offset as the base for later
            // incremental refreshes.
            RefreshMapTextures(true);

            return _isValid;
        }        
        public static void Terminate()
        {
            DestroyRenderTargets();
        }

        /// <summary>
        /// Reads CurrentMap, so it is only valid after InitialiseMapSelection.
        /// </summary>
        public static string GetDiagnosticInformation()
        {
            string info = $"Current map: {CurrentMap.ID}\n";
            info += $"Offset: {OffsetX}, {OffsetY}\n\n";
            info += $"{_itemLocations}\n";
            info += $"Wall count: {CurrentMap.WallObjects.Count}\n";
            info += $"Floor count: {CurrentMap.FloorObjects.Count}\n";
            info += $"Platform count: {CurrentMap.PlatformObjects.Count}\n";
            info += $"Total: {CurrentMap.WallObjects.Count + CurrentMap.FloorObjects.Count + CurrentMap.PlatformObjects.Count}\n\n";
            info += $"Gem count: {CurrentMap.Gems.Count}\n";
            info += $"Lives count: {CurrentMap.Lives.Count}\n";
            info += $"Super bullet count: {CurrentMap.SuperBullets.Count}\n";

            return info;
        }

        /// <summary>
        /// Gets next entity ID
        /// </summary>
        /// <returns>Next available ID as a string</returns>
        public static string GetNextGlobalEntityID(string prefix)
        {
            // The counter is incremented before use, so the first ID after a selection is the
            // prefix followed by 1.
            _globalEntityIndex++;

            return $"{prefix}{_globalEntityIndex}";
        }

        /// <summary>
        /// Only sets a flag. The render targets are recreated and fully redrawn on the next
        /// RefreshMapTextures call, including one made through MoveOffset.
        /// </summary>
        public static void ForceFullRender()
        {
            _forceFullRender = true;
        }

        /// <summary>
        /// Moves to another map and returns where to place the player beside the arrival door. The
        /// start door's unlock requirement is cleared and its tiles are removed, so the door is
        /// open on arrival. The render targets are not touched here; they keep the previous map's
        /// tiles until RefreshMapTextures runs.
        /// </summary>
        public static Vector2 SwitchMapDoor(string newMap, string startDoor)
        {
            Vector2 position = Vector2.Zero;
            CurrentMap = _maps.GetByFilename(newMap);

            Door _startDoor = CurrentMap.Doors.GetByID(startDoor);
            _startDoor.UnlockObject = string.Empty;
            CurrentMap.ClearDoorTiles(_startDoor.Location.X, _startDoor.Location.Y);

            // Example: a door at (320, 160) with height 64 gives (316, 176) for LEFT and (340,
            // 176) for RIGHT. Any other SpawnSide value returns Vector2.Zero.
            switch (_startDoor.SpawnSide)
            {
                case "LEFT":
                    position = new Vector2(_startDoor.Location.X - 4, _startDoor.Location.Y + _startDoor.Location.Height - 48);
                    break;
                case "RIGHT":
                    position = new Vector2(_startDoor.Location.X + 20, _startDoor.Location.Y + _startDoor.Location.Height - 48);
                    break;
            }

            OffsetX = 0;
            OffsetY = 0;
            // The spawner cursor and the active list belong to the old map and must not index into
            // the new one.
            _nextBubbleSpawnerCheckIndex = 0;

            ActiveBubbleSpawners = new ActiveBubbleSpawnerList();

            return position;
        }

        /// <summary>
        /// Applies a scroll delta, clamps it to the map, and refreshes the textures only if the
        /// offset actually changed.
        /// </summary>
        public static void MoveOffset(int moveX, int moveY)
        {
            int newOffsetX = OffsetX + moveX;
            int newOffsetY = OffsetY + moveY;

            if (newOffsetX < 0) newOffsetX = 0;
            // On a map narrower or shorter than the buffer the upper clamp runs last, so the
            // result is negative rather than 0.
            if (newOffsetX > CurrentMap.WidthInPixels - GraphicsHelper.BufferWidth) newOffsetX = CurrentMap.WidthInPixels - GraphicsHelper.BufferWidth;
            if (newOffsetY < 0) newOffsetY = 0;
            if (newOffsetY > CurrentMap.HeightInPixels - GraphicsHelper.BufferHeight) newOffsetY = CurrentMap.HeightInPixels - GraphicsHelper.BufferHeight;

            if (newOffsetX != OffsetX || newOffsetY != OffsetY)
            {
                OffsetX = newOffsetX;
                OffsetY = newOffsetY;

                RefreshMapTextures(false);
            }
        }

        /// <summary>
        /// Redraws the five tile layers for the current offset. Each target is the back buffer plus
        /// 32 pixels, and RenderTiles starts one tile before the view, so map pixel OffsetX lands
        /// at target x = 16. Example: OffsetX 37 puts map tile column 1 at target x = -5.
        /// </summary>
        public static void RefreshMapTextures(bool fullRender)
        {
            // Recreating here (rather than only in ForceFullRender) means the new targets match
            // the back buffer size at the moment of drawing.
            if (_forceFullRender)
            {
                CreateRenderTargets();
            }

            // The background scrolls at half speed. Example: OffsetX 37 gives background offset
            // 18.
            int backgroundOffsetX = OffsetX / 2;
            int backgroundOffsetY = OffsetY / 2;

            // Takes the offset modulo 16 with shifts, which gives the sub-tile scroll. Example: 37
            // - 32 = 5, and for the background 18 - 16 = 2.
            int pixelOffsetX = OffsetX - ((OffsetX >> 4) << 4);
            int pixelOffsetY = OffsetY - ((OffsetY >> 4) << 4);

            int backgroundPixelOffsetX = backgroundOffsetX - ((backgroundOffsetX >> 4) << 4);
            int backgroundPixelOffsetY = backgroundOffsetY - ((backgroundOffsetY >> 4) << 4);

            int movementX = OffsetX - _lastRefreshOffsetX;
            int movementY = OffsetY - _lastRefreshOffsetY;

            int movementXBackground = backgroundOffsetX - _lastRefreshOffsetBackgroundX;
            int movementYBackground = backgroundOffsetY - _lastRefreshOffsetBackgroundY;

            // Example: a 320-pixel-wide back buffer gives 20 tile columns.
            int renderableHorizontalTiles = GraphicsHelper.BackBuffer.Width / 16;
            int renderableVerticalTiles = GraphicsHelper.BackBuffer.Height / 16;

            // The pixel movement is compared against the tile count. With a 320-wide buffer, a
            // jump of 20 or more pixels triggers a full render. The incremental path repaints only
            // a three-tile strip at each edge.
            if (_forceFullRender || Math.Abs(movementX) >= renderableHorizontalTiles || Math.Abs(movementY) >= renderableVerticalTiles)
            {
                fullRender = true;
                _forceFullRender = false;
            }

            int oldRenderTarget = 0;

            // A full render writes into target 0 and needs no copy source. An incremental render
            // flips to the other target and copies from the one just shown.
            if (fullRender)
                _activeRenderTargetIndex = 0;
            else
            {
                oldRenderTarget = _activeRenderTargetIndex;

                if (_activeRenderTargetIndex == 0)
                    _activeRenderTargetIndex = 1;
                else
                    _activeRenderTargetIndex = 0;
            }

            // Full path: clears each layer and draws rows 0 to N+2 and columns 0 to M+2 inclusive.
            // Layers 1 to 4 use the full offset, and the background uses the halved one.
            if (fullRender)
            {
                GraphicsHelper.SetRenderTarget(_tileTexture_Background1[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
                RenderTiles(backgroundOffsetX, backgroundOffsetY, 0, renderableVerticalTiles + 2, 0, renderableHorizontalTiles + 2, backgroundPixelOffsetX, backgroundPixelOffsetY, TileLayer.Background1);
                GraphicsHelper.MainSpriteBatch.End();

                GraphicsHelper.SetRenderTarget(_tileTexture_Layer1[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
                RenderTiles(OffsetX, OffsetY, 0, renderableVerticalTiles + 2, 0, renderableHorizontalTiles + 2, pixelOffsetX, pixelOffsetY, TileLayer.Layer1);
                GraphicsHelper.MainSpriteBatch.End();

                GraphicsHelper.SetRenderTarget(_tileTexture_Layer2[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
                RenderTiles(OffsetX, OffsetY, 0, renderableVerticalTiles + 2, 0, renderableHorizontalTiles + 2, pixelOffsetX, pixelOffsetY, TileLayer.Layer2);
                GraphicsHelper.MainSpriteBatch.End();

                GraphicsHelper.SetRenderTarget(_tileTexture_Layer3[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
                RenderTiles(OffsetX, OffsetY, 0, renderableVerticalTiles + 2, 0, renderableHorizontalTiles + 2, pixelOffsetX, pixelOffsetY, TileLayer.Layer3);
                GraphicsHelper.MainSpriteBatch.End();

                GraphicsHelper.SetRenderTarget(_tileTexture_Layer4[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
                RenderTiles(OffsetX, OffsetY, 0, renderableVerticalTiles + 2, 0, renderableHorizontalTiles + 2, pixelOffsetX, pixelOffsetY, TileLayer.Layer4);
                GraphicsHelper.MainSpriteBatch.End();
                // Restores drawing to the back buffer.
                GraphicsHelper.SetRenderTarget(null);
            }
            else
            {
                GraphicsHelper.SetRenderTarget(_tileTexture_Background1[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

                // Uses the background's own half-speed movement, which can be zero even when the
                // main layers moved one pixel.
                GraphicsHelper.Draw(_tileTexture_Background1[oldRenderTarget], new Vector2(-movementXBackground, -movementYBackground));

                if (movementXBackground != 0)
                {
                    // Scrolling right exposes tiles at the right edge (columns N to N+2).
                    // Scrolling left exposes columns 0 to 2. The same rule is repeated for rows
                    // and for every layer below.
                    int tileStart = renderableHorizontalTiles;
                    int tileEnd = renderableHorizontalTiles + 2;
                    if (movementXBackground < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(backgroundOffsetX, backgroundOffsetY, 0, renderableVerticalTiles + 2, tileStart, tileEnd, backgroundPixelOffsetX, backgroundPixelOffsetY, TileLayer.Background1);
                }

                if (movementYBackground != 0)
                {
                    int tileStart = renderableVerticalTiles;
                    int tileEnd = renderableVerticalTiles + 2;
                    if (movementYBackground < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(backgroundOffsetX, backgroundOffsetY, tileStart, tileEnd, 0, renderableHorizontalTiles + 2, backgroundPixelOffsetX, backgroundPixelOffsetY, TileLayer.Background1);
                }

                GraphicsHelper.MainSpriteBatch.End();

                GraphicsHelper.SetRenderTarget(_tileTexture_Layer1[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

                GraphicsHelper.Draw(_tileTexture_Layer1[oldRenderTarget], new Vector2(-movementX, -movementY));

                if (movementX != 0)
                {
                    int tileStart = renderableHorizontalTiles;
                    int tileEnd = renderableHorizontalTiles + 2;
                    if (movementX < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(OffsetX, OffsetY, 0, renderableVerticalTiles + 2, tileStart, tileEnd, pixelOffsetX, pixelOffsetY, TileLayer.Layer1);
                }

                if (movementY != 0)
                {
                    int tileStart = renderableVerticalTiles;
                    int tileEnd = renderableVerticalTiles + 2;
                    if (movementY < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(OffsetX, OffsetY, tileStart, tileEnd, 0, renderableHorizontalTiles + 2, pixelOffsetX, pixelOffsetY, TileLayer.Layer1);
                }

                GraphicsHelper.MainSpriteBatch.End();

                GraphicsHelper.SetRenderTarget(_tileTexture_Layer2[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

                GraphicsHelper.Draw(_tileTexture_Layer2[oldRenderTarget], new Vector2(-movementX, -movementY));

                if (movementX != 0)
                {
                    int tileStart = renderableHorizontalTiles;
                    int tileEnd = renderableHorizontalTiles + 2;
                    if (movementX < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(OffsetX, OffsetY, 0, renderableVerticalTiles + 2, tileStart, tileEnd, pixelOffsetX, pixelOffsetY, TileLayer.Layer2);
                }

                if (movementY != 0)
                {
                    int tileStart = renderableVerticalTiles;
                    int tileEnd = renderableVerticalTiles + 2;
                    if (movementY < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(OffsetX, OffsetY, tileStart, tileEnd, 0, renderableHorizontalTiles + 2, pixelOffsetX, pixelOffsetY, TileLayer.Layer2);
                }

                GraphicsHelper.MainSpriteBatch.End();
                GraphicsHelper.SetRenderTarget(null);

                GraphicsHelper.SetRenderTarget(_tileTexture_Layer3[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

                GraphicsHelper.Draw(_tileTexture_Layer3[oldRenderTarget], new Vector2(-movementX, -movementY));

                if (movementX != 0)
                {
                    int tileStart = renderableHorizontalTiles;
                    int tileEnd = renderableHorizontalTiles + 2;
                    if (movementX < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(OffsetX, OffsetY, 0, renderableVerticalTiles + 2, tileStart, tileEnd, pixelOffsetX, pixelOffsetY, TileLayer.Layer3);
                }

                if (movementY != 0)
                {
                    int tileStart = renderableVerticalTiles;
                    int tileEnd = renderableVerticalTiles + 2;
                    if (movementY < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(OffsetX, OffsetY, tileStart, tileEnd, 0, renderableHorizontalTiles + 2, pixelOffsetX, pixelOffsetY, TileLayer.Layer3);
                }

                GraphicsHelper.MainSpriteBatch.End();
                GraphicsHelper.SetRenderTarget(null);

                GraphicsHelper.SetRenderTarget(_tileTexture_Layer4[_activeRenderTargetIndex]);
                GraphicsHelper.Clear(Color.Transparent);
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

                GraphicsHelper.Draw(_tileTexture_Layer4[oldRenderTarget], new Vector2(-movementX, -movementY));

                if (movementX != 0)
                {
                    int tileStart = renderableHorizontalTiles;
                    int tileEnd = renderableHorizontalTiles + 2;
                    if (movementX < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(OffsetX, OffsetY, 0, renderableVerticalTiles + 2, tileStart, tileEnd, pixelOffsetX, pixelOffsetY, TileLayer.Layer4);
                }

                if (movementY != 0)
                {
                    int tileStart = renderableVerticalTiles;
                    int tileEnd = renderableVerticalTiles + 2;
                    if (movementY < 0)
                    {
                        tileStart = 0;
                        tileEnd = 2;
                    }

                    RenderTiles(OffsetX, OffsetY, tileStart, tileEnd, 0, renderableHorizontalTiles + 2, pixelOffsetX, pixelOffsetY, TileLayer.Layer4);
                }

                GraphicsHelper.MainSpriteBatch.End();
                GraphicsHelper.SetRenderTarget(null);
            }

            // These become the base that the next call diffs against.
            _lastRefreshOffsetX = OffsetX;
            _lastRefreshOffsetY = OffsetY;
            _lastRefreshOffsetBackgroundX = backgroundOffsetX;
            _lastRefreshOffsetBackgroundY = backgroundOffsetY;
        }

        /// <summary>
        /// Checks one spawner per call and advances the cursor, so a map with k spawners is fully
        /// rescanned every k calls. A spawner within 1000 pixels of the point (playerX+8,
        /// playerY+24) is activated; one that is farther away is dropped. The method returns null
        /// when the map has no spawners; otherwise it returns the positions of active spawners
        /// whose Timer is 0 after Refresh.
        /// </summary>
        public static List<Vector2> RefreshActiveBubbleSpawners(float playerX, float playerY, out float distanceToNearest)
        {
            List<Vector2> spawnerLocations = null;
            // Stays at 9999 unless the one spawner checked this call is in range, so it reflects
            // only that spawner, not the nearest of all.
            distanceToNearest = 9999f;

            if (CurrentMap.BubbleSpawners.Count > 0)
            {
                float _distance = GeometryHelper.DistanceBetweenPoints(playerX + 8, playerY + 24, CurrentMap.BubbleSpawners[_nextBubbleSpawnerCheckIndex].X, CurrentMap.BubbleSpawners[_nextBubbleSpawnerCheckIndex].Y);

                if (_distance < 1000)
                {
                    if (!ActiveBubbleSpawners.ContainsIndex(_nextBubbleSpawnerCheckIndex))
                        ActiveBubbleSpawners.Add(new ActiveBubbleSpawner(_nextBubbleSpawnerCheckIndex, CurrentMap.BubbleSpawners[_nextBubbleSpawnerCheckIndex]));

                    if (_distance < distanceToNearest)
                        distanceToNearest = _distance;
                }
                else
                {
                    if (ActiveBubbleSpawners.ContainsIndex(_nextBubbleSpawnerCheckIndex))
                        ActiveBubbleSpawners.RemoveByIndex(_nextBubbleSpawnerCheckIndex);
                }

                _nextBubbleSpawnerCheckIndex++;

                // Wraps the cursor back to the first spawner.
                if (_nextBubbleSpawnerCheckIndex == CurrentMap.BubbleSpawners.Count) _nextBubbleSpawnerCheckIndex = 0;

                spawnerLocations = new List<Vector2>();

                foreach (ActiveBubbleSpawner _spawner in ActiveBubbleSpawners)
                {
                    _spawner.Refresh();

                    if (_spawner.Timer == 0) spawnerLocations.Add(new Vector2(_spawner.X, _spawner.Y));

                    // Tests a 48×48 box centred on the spawner against the view rectangle at the
                    // current offset.
                    _spawner.IsOnScreen = GeometryHelper.RectangleInRectangle((int)_spawner.X - 24, (int)_spawner.Y - 24, 48, 48, OffsetX, OffsetY, GraphicsHelper.BackBuffer.Width, GraphicsHelper.BackBuffer.Height);
                }
            }

            return spawnerLocations;
        }

        /// <summary>
        /// Picks a random spawner within 1000 pixels of the same reference point used above. It
        /// returns (-1, -1) when none is in range or the map has none.
        /// </summary>
        public static Vector2 GetBubbleSpawner(float playerX, float playerY)
        {
            Vector2 _spawner = new Vector2(-1, -1);
            List<Vector2> _potential = new List<Vector2>();

            foreach (Vector2 _spawnerLocation in CurrentMap.BubbleSpawners)
            {
                if (GeometryHelper.DistanceBetweenPoints(playerX + 8, playerY + 24, _spawnerLocation.X, _spawnerLocation.Y) < 1000)
                    _potential.Add(_spawnerLocation);
            }

            if (_potential.Count > 0)
            {
                int _i = Utility.GetRandomInt(0, _potential.Count - 1);
                _spawner = new Vector2(_potential[_i].X, _potential[_i].Y);
            }

            return _spawner;
        }

        /// <summary>
        /// Returns the Layer1 tile value under a pixel, or -1 outside the map. The shift by 4 is a
        /// floor division by 16, so a negative pixel gives tile -1 and is rejected. Example: pixel
        /// (40, 70) is tile (2, 4), read at index 4×WidthInTiles + 2.
        /// </summary>
        public static int GetMapDataAtPixel(int positionX, int positionY)
        {
            int _result = -1;

            int tileX = positionX >> 4;
            int tileY = positionY >> 4;

            if (tileX >= 0 && tileX < CurrentMap.WidthInTiles && tileY >= 0 && tileY < CurrentMap.HeightInTiles)
            {
                _result = CurrentMap.TileDataLayer1[tileY * CurrentMap.WidthInTiles + tileX];
            }

            return _result;
        }

        /// <summary>
        /// Collects every control object whose rectangle overlaps the given one, as judged by
        /// GeometryHelper.RectangleInRectangle.
        /// </summary>
        public static MapControlList GetMapControlObjects(int x, int y, int width, int height)
        {
            MapControlList _list = new MapControlList();

            foreach (MapControl _control in CurrentMap.MapControlObjects)
            {
                if (GeometryHelper.RectangleInRectangle(x, y, width, height, _control.Location.X, _control.Location.Y, _control.Location.Width, _control.Location.Height))
                    _list.Add(_control);
            }

            return _list;
        }

        /// <summary>
        /// Only tile values above 0 count as solid; 0, and the -1 returned outside the map, do not.
        /// The four corners are checked first, then a 16-pixel grid from the top-left. Because the
        /// step equals the tile size, every tile the rectangle spans gets sampled. Example: x 10
        /// with width 40 samples 10, 26, 42 and corner 49, which are tiles 0 to 3.
        /// </summary>
        public static bool RectangleOverlapsSolid(int x, int y, int width, int height)
        {
            bool _overlaps = false;

            if (GetMapDataAtPixel(x, y) > 0)
                _overlaps = true;
            else if (GetMapDataAtPixel(x + width - 1, y) > 0)
                _overlaps = true;
            else if (GetMapDataAtPixel(x, y + height - 1) > 0)
                _overlaps = true;
            else if (GetMapDataAtPixel(x + width - 1, y + height - 1) > 0)
                _overlaps = true;

            if (!_overlaps)
            {
                for (int rectY = y; rectY < y + height; rectY += 16)
                {
                    for (int rectX = x; rectX < x + width; rectX += 16)
                    {
                        if (GetMapDataAtPixel(rectX, rectY) > 0)
                        {
                            _overlaps = true;
                            break;
                        }
                    }

                    if (_overlaps) break;
                }
            }

            return _overlaps;
        }

        /// <summary>
        /// verticalOffset holds the X bound and horizontalOffset the Y bound. When an offset is 100
        /// or less, the window shifts 100 pixels toward negative coordinates. Example: a 320-wide
        /// buffer with OffsetX 50 accepts X in [-50, 238); with OffsetX 150 it accepts [150, 438).
        /// </summary>
        public static bool IsPointInView(Vector2 point, int paddingX = 0, int paddingY = 0)
        {
            int verticalOffset = OffsetX > 100 ? OffsetX : OffsetX - 100;
            int horizontalOffset = OffsetY > 100 ? OffsetY : OffsetY - 100;

            if (point.X < verticalOffset - paddingX) return false;
            if (point.Y < horizontalOffset - paddingY) return false;
            if (point.X >= verticalOffset + GraphicsHelper.BackBuffer.Width - 32 + paddingX) return false;
            if (point.Y >= horizontalOffset + GraphicsHelper.BackBuffer.Height - 32 + paddingY) return false;

            return true;
        }
        #endregion

        #region Methods - private
        /// <summary>
        /// Checks all collectable objects in all maps and removes matched object of type except one that exists along specified ID
        /// Reduces the count of multiple instances of a single object in any one map set and keeps it to 1
        /// </summary>
        /// <param name="type">Collectable object type</param>
        private static void RemoveMultipleCollectables(string type)
        {
            // Gathers matching IDs across every map in the set, not per map.
            List<string> _ids = new List<string>();

            // find all objects of type
            foreach (Map _map in _maps)
            {
                foreach (GameEntity _collectable in _map.Collectables)
                {
                    if (_collectable.Type == type) _ids.Add(_collectable.ID);
                }
            }

            // remove all but one of type
            if (_ids.Count > 1)
            {
                // The survivor is chosen at random, so a set with several candidate spots can
                // place the item differently on each selection.
                string _preserveID = _ids[Utility.GetRandomInt(0, _ids.Count - 1)];

                foreach (Map _map in _maps)
                {
                    _map.Collectables.RemoveByTypeWithIDException(type, _preserveID);
                }
            }
        }
       /// <summary>
       /// Unlike collectables, lives are trimmed per map. Each map keeps at most one life, picked
       /// at random.
       /// </summary>
       private static void RemoveMultipleLives()
        {
            foreach (Map _map in _maps)
            {
                if (_map.Lives.Count > 1)
                {
                    string _preserveID = _map.Lives[Utility.GetRandomInt(0, _map.Lives.Count - 1)].ID;
                    _map.Lives.RemoveWithIDException(_preserveID);
                }
            }
        }
        /// <summary>
        /// Returns the location of the last match across all maps, or an empty string if there is
        /// none. After pruning there is at most one match.
        /// </summary>
        private static string GetCollectableInformation(string type)
        {
            string info = string.Empty;

            foreach (Map _map in _maps)
            {
                foreach (GameEntity _collectable in _map.Collectables)
                {
                    if (_collectable.Type == type)
                        info = $"{type}: {_map.ID} at {_collectable.Position.X}, {_collectable.Position.Y}";
                }
            }

            return info;
        }

        /// <summary>
        /// Draws the tiles in rows tileYStart to tileYEnd and columns tileXStart to tileXEnd, with
        /// both ends inclusive. Cell (_x, _y) holds map tile (layerOffset/16 + index - 1), drawn at
        /// index×16 minus the pixel offset, so cell 0 shows the tile just before the view. Each 8×8
        /// source tile is drawn scaled to 16×16.
        /// </summary>
        private static void RenderTiles(int layerOffsetX, int layerOffsetY, int tileYStart, int tileYEnd, int tileXStart, int tileXEnd, int pixelOffsetX, int pixelOffsetY, TileLayer layer)
        {
            int _row = 0;
            int _col = 0;

            for (int _y = tileYStart; _y <= tileYEnd; _y++)
            {
                for (int _x = tileXStart; _x <= tileXEnd; _x++)
                {
                    int _tileData = CurrentMap.GetTileDataValue(layerOffsetX / 16 + _x - 1, layerOffsetY / 16 + _y - 1, layer);

                    // Example: with 16 tiles per row, value 35 is row 2, column 3, which is source
                    // (24, 16).
                    _row = _tileData / _tileSheetTileWidth;
                    _col = _tileData - (_row * _tileSheetTileWidth);

                    // A value of -1 marks an empty cell and is not drawn.
                    if (_tileData > -1)
                    {
                        GraphicsHelper.Draw(GraphicsHelper.MapTiles, new Rectangle(_col * 8, _row * 8, 8, 8), new Rectangle(_x * 16 - pixelOffsetX, _y * 16 - pixelOffsetY, 16, 16), false, Color.White);
                    }
                }
            }
        }

        #endregion

        #region Render Targets
        /// <summary>
        /// Builds two targets for each of the five layers. Each is 32 pixels larger than the back
        /// buffer in both directions, giving the one-tile margin on every side that RenderTiles
        /// draws into.
        /// </summary>
        private static void CreateRenderTargets()
        {
            if (_tileTexture_Background1 != null) DestroyRenderTargets();

            _tileTexture_Background1 = new RenderTarget2D[2] { GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32), GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32) };
            _tileTexture_Layer1 = new RenderTarget2D[2] { GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32), GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32) };
            _tileTexture_Layer2 = new RenderTarget2D[2] { GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32), GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32) };
            _tileTexture_Layer3 = new RenderTarget2D[2] { GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32), GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32) };
            _tileTexture_Layer4 = new RenderTarget2D[2] { GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32), GraphicsHelper.CreateRenderTarget(GraphicsHelper.BackBuffer.Width + 32, GraphicsHelper.BackBuffer.Height + 32) };
        }
        /// <summary>
        /// Disposes both targets of each layer and nulls the arrays, which is what
        /// CreateRenderTargets checks to decide whether there is anything to dispose.
        /// </summary>
        private static void DestroyRenderTargets()
        {
            for (int i = 0; i < 2; i++)
            {
                if (_tileTexture_Background1[i] != null) { _tileTexture_Background1[i].Dispose(); _tileTexture_Background1[i] = null; }
                if (_tileTexture_Layer1[i] != null) { _tileTexture_Layer1[i].Dispose(); _tileTexture_Layer1[i] = null; }
                if (_tileTexture_Layer2[i] != null) { _tileTexture_Layer2[i].Dispose(); _tileTexture_Layer2[i] = null; }
                if (_tileTexture_Layer3[i] != null) { _tileTexture_Layer3[i].Dispose(); _tileTexture_Layer3[i] = null; }
                if (_tileTexture_Layer4[i] != null) { _tileTexture_Layer4[i].Dispose(); _tileTexture_Layer4[i] = null; }
            }

            _tileTexture_Background1 = null;
            _tileTexture_Layer1 = null;
            _tileTexture_Layer2 = null;
            _tileTexture_Layer3 = null;
            _tileTexture_Layer4 = null;
        }
        #endregion

        /// <summary>
        /// Selects which tile data array GetTileDataValue reads. Background1 is the one drawn at
        /// half scroll speed.
        /// </summary>
        public enum TileLayer
        {
            Background1, Layer1, Layer2, Layer3, Layer4
        }
    }
}
