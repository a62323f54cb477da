using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using Undrium.Objects;

namespace Undrium.Components
{
    /// <summary>
    /// Keeps every sprite on the map, steps their animations and movement once per update, works
    /// out where they are on screen and draws them layer by layer. Frames are drawn at twice their
    /// size on the sheet, as particles are.
    /// </summary>
    public static class SpriteHelper
    {
        private static float _bobbingAngle;

        public static SpriteList Sprites { get; private set; } = new SpriteList();
        /// <summary>
        /// Sounds played when a sprite of a given type reaches a given frame of its animation.
        /// </summary>
        public static List<SpriteSoundTrigger> SoundTriggers { get; private set; } = new List<SpriteSoundTrigger>();
        /// <summary>
        /// Added to a sprite's map position to give its screen position: minus the map offset.
        /// </summary>
        public static int OffsetX { get; set; }
        public static int OffsetY { get; set; }

        public static void Initialise()
        {
            Sprites = new SpriteList();
            SoundTriggers = new List<SpriteSoundTrigger>();
            OffsetX = 0;
            OffsetY = 0;
        }

        /// <summary>
        /// The animation comes from the definition when one is given, and the sprite is then drawn
        /// from the definition's sheet; otherwise it is looked up by animationID.
        /// </summary>
        public static Sprite Add(string id, string type, GraphicsHelper.GraphicsSheet sheet, Vector2 position, string animationID, AnimationDefinition animationDefinition = null)
        {
            Sprite sprite = new Sprite() { ID = id, Type = type, Sheet = sheet, X = position.X, Y = position.Y };

            if (animationDefinition != null)
            {
                sprite.Sheet = animationDefinition.Sheet;
                sprite.CurrentAnimation = AnimationHelper.CreateAnimationFromDefinition(animationDefinition);
            }
            else
            {
                sprite.CurrentAnimation = AnimationHelper.CreateAnimationFromDefinition(animationID);
            }

            RefreshScreenCoordinates(sprite);
            Sprites.Add(sprite);

            return sprite;
        }

        public static Sprite Add(string id, string type, GraphicsHelper.GraphicsSheet sheet, int x, int y, string animationID, AnimationDefinition animationDefinition = null)
        {
            return Add(id, type, sheet, new Vector2(x, y), animationID, animationDefinition);
        }

        /// <summary>
        /// Switching to the animation already playing leaves it running, since callers set the
        /// animation for a state on every update; restart starts it again from its first frame
        /// even then.
        /// </summary>
        public static void SetAnimation(Sprite sprite, string animationID, bool restart = false)
        {
            if (restart || sprite.CurrentAnimation.ID != animationID)
            {
                sprite.CurrentAnimation = AnimationHelper.CreateAnimationFromDefinition(animationID);
            }
        }

        public static void Remove(string id)
        {
            Sprites.RemoveAll(item => item.ID == id);
        }

        public static void Remove(Sprite sprite)
        {
            Sprites.Remove(sprite);
        }

        public static void ResetSoundTriggers()
        {
            SoundTriggers.Clear();
        }

        /// <summary>
        /// Steps every sprite once: its animation (playing any sound trigger for the frame it
        /// reaches), then its movement toward the centre of the player's body. A finished
        /// OnceThenDie animation kills its sprite, and dead sprites are dropped.
        /// </summary>
        public static void Update(Sprite player, PhysicsBody playerBody)
        {
            Vector2 target = new Vector2(playerBody.X + playerBody.Width / 2, playerBody.Y + playerBody.Height / 2);

            _bobbingAngle += 0.1F;
            if (_bobbingAngle > MathHelper.TwoPi)
            {
                _bobbingAngle -= MathHelper.TwoPi;
            }

            foreach (Sprite sprite in Sprites)
            {
                int lastFrameIndex = sprite.CurrentAnimation.FrameIndex;
                sprite.CurrentAnimation.Update();

                if (sprite.CurrentAnimation.FrameIndex != lastFrameIndex)
                {
                    foreach (SpriteSoundTrigger trigger in SoundTriggers)
                    {
                        if (trigger.SpriteType == sprite.Type && trigger.Frame == sprite.CurrentAnimation.FrameIndex)
                        {
                            SoundHelper.PlaySound(trigger.Sound);
                        }
                    }
                }

                if (sprite.CurrentAnimation.Type == AnimationSequenceType.OnceThenDie && sprite.CurrentAnimation.Complete)
                {
                    sprite.IsDead = true;
                }

                if (sprite != player)
                {
                    sprite.Update(target);
                }
            }

            Sprites.RemoveAll(item => item.IsDead);

            RefreshScreenCoordinates();
        }

        public static void RefreshScreenCoordinates()
        {
            foreach (Sprite sprite in Sprites)
            {
                RefreshScreenCoordinates(sprite);
            }
        }

        /// <summary>
        /// Draws the layer's sprites at their screen positions plus offsetX and offsetY, mirrored
        /// when facing left and bobbing up and down by up to 3 pixels when Bobbing.
        /// </summary>
        public static void Draw(int offsetX, int offsetY, Sprite.SpriteLayer layer, Color colour)
        {
            foreach (Sprite sprite in Sprites)
            {
                if (sprite.Layer == layer)
                {
                    int bob = sprite.Bobbing ? (int)(Math.Sin(_bobbingAngle) * 3) : 0;
                    DrawSprite(sprite, sprite.ScreenX + offsetX, sprite.ScreenY + offsetY + bob, colour);
                }
            }
        }

        public static void DrawSprite(Sprite sprite, int x, int y, Color colour)
        {
            Rectangle source = GetFrame(sprite);
            Rectangle destination = new Rectangle(x, y, source.Width * 2, source.Height * 2);

            GraphicsHelper.Draw(GetSheetTexture(sprite.Sheet), source, destination, sprite.Facing == Sprite.SpriteFacing.Left, colour);
        }

        private static void RefreshScreenCoordinates(Sprite sprite)
        {
            Rectangle frame = GetFrame(sprite);

            sprite.ScreenX = (int)sprite.X + OffsetX;
            sprite.ScreenY = (int)sprite.Y + OffsetY;
            sprite.IsOnScreen = GeometryHelper.RectangleInRectangle(sprite.ScreenX, sprite.ScreenY, frame.Width * 2, frame.Height * 2, 0, 0, GraphicsHelper.BufferWidth, GraphicsHelper.BufferHeight);
        }

        private static Rectangle GetFrame(Sprite sprite)
        {
            return sprite.CurrentAnimation.FrameSet[sprite.CurrentAnimation.AnimationFrames[sprite.CurrentAnimation.FrameIndex]];
        }

        private static Texture2D GetSheetTexture(GraphicsHelper.GraphicsSheet sheet)
        {
            switch (sheet)
            {
                case GraphicsHelper.GraphicsSheet.MapTiles:
                    return GraphicsHelper.MapTiles;
                case GraphicsHelper.GraphicsSheet.MapTileAnimations:
                    return GraphicsHelper.MapAnimations;
                case GraphicsHelper.GraphicsSheet.Sprite48x32:
                    return GraphicsHelper.Sprites48x32;
                case GraphicsHelper.GraphicsSheet.Sprite40x40:
                    return GraphicsHelper.Sprites40x40;
                case GraphicsHelper.GraphicsSheet.Particles:
                    return GraphicsHelper.Particles;
                default:
                    return GraphicsHelper.Sprites24x24;
            }
        }
    }
}
