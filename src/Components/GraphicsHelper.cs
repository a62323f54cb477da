/*
 * Provides one static place that owns the game window's video mode, the off-screen back buffer,
 * the textures and fonts of the current visual style, and the drawing helpers the rest of the game
 * draws through. Initialise must run first: it stores the device manager and window, applies or
 * resets the saved video mode, creates the shared SpriteBatch, content manager, mask shader and a
 * one-pixel white texture, then loads the active style. Window size changes flow through
 * RefreshWindowSize, which derives a zoom from the client size, sizes the back buffer from it and
 * raises ResizeIndicator. Style textures load from the Graphics folder named by
 * ConfigHelper.Style, falling back to Default, and RefreshStyle reloads them together with the
 * colour list from that style's Settings.xml. All drawing calls assume a SpriteBatch Begin/End
 * pair is managed by the caller.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace Undrium.Components
{
    public static class GraphicsHelper
    {
        /// <summary>
        /// Render target sized BufferWidth by BufferHeight; RefreshBuffer disposes and replaces it
        /// whenever the window size changes, so other code should read this property each frame
        /// rather than keep its own reference.
        /// </summary>
        public static RenderTarget2D BackBuffer { get; private set; } = null;
        public static SpriteBatch MainSpriteBatch { get; private set; } = null;

        /// <summary>
        /// Buffer size in pixels after dividing the window size by ConfigHelper.Zoom; the LoRes
        /// pair below is exactly half of it, truncated, and is the coordinate space the LoRes
        /// drawing methods double back up.
        /// </summary>
        public static int BufferWidth { get; private set; } = 0;
        public static int BufferHeight { get; private set; } = 0;
        public static int LoResBufferWidth { get; private set; } = 0;
        public static int LoResBufferHeight { get; private set; } = 0;

        public static Texture2D MapTiles { get; private set; } = null;
        public static Texture2D MapAnimations { get; private set; } = null;
        public static Texture2D Sprites24x24 { get; private set; } = null;
        public static Texture2D Sprites48x32 { get; private set; } = null;
        public static Texture2D Sprites40x40 { get; private set; } = null;
        public static Texture2D Particles { get; private set; } = null;
        public static Texture2D Transition { get; private set; } = null;

        public static Game GameObject { get; set; }
        public static ContentManager ContentObject { get; set; }
        /// <summary>
        /// Reads through GameObject, so it throws until Initialise has assigned GameObject.
        /// </summary>
        public static GraphicsDevice Graphics { get { return GameObject.GraphicsDevice; } }

        /// <summary>
        /// Set to true on every successful resize in RefreshWindowSize and never cleared in this
        /// class, so the code that reads it is expected to reset it.
        /// </summary>
        public static bool ResizeIndicator { get; set; } = false;
        /// <summary>
        /// Read from Options/UseMapTint in the active style's Settings.xml each time the style
        /// settings are refreshed.
        /// </summary>
        public static bool UseMapTint { get; private set; } = false;

        public static Effect MaskShader { get; private set; } = null;

        private static GraphicsDeviceManager _graphics = null;
        private static GameWindow _window = null;

        /// <summary>
        /// One white pixel that DrawRectangle, DrawLine and DrawPixel stretch and tint, so any
        /// colour passed to them is reproduced exactly.
        /// </summary>
        private static Texture2D _pixel = null;
        private static Texture2D _miscGraphics = null;

        private static SpriteFont _fontClean = null;
        private static SpriteFont _fontCleanSmall = null;
        private static SpriteFont _fontStandard = null;
        private static SpriteFont _fontGame = null;
        private static SpriteFont _fontGame15 = null;

        /// <summary>
        /// Diagnostic log rebuilt from scratch by each SetVideoMode call and written to a file only
        /// when graphics diagnostics are enabled.
        /// </summary>
        private static string _initialiseString = string.Empty;

        /// <summary>
        /// Index 0 is always black and indices 1 to 9 come from Settings.xml in the order of the
        /// Add calls; GetColourSetting uses the ColourSetting value directly as an index, so that
        /// order decides which colour each value returns.
        /// </summary>
        private static List<Color> _colourSetting = null;

        /// <summary>
        /// Source rectangles on the Misc texture, one per MiscGraphic member and in the same order,
        /// because DrawMiscGraphic indexes this list with the enum value cast to int; adding a
        /// member to one without the other at the same position shifts every later lookup.
        /// </summary>
        private static List<Rectangle> _miscGraphicLocations = new List<Rectangle>()
        {
            new Rectangle(0, 0, 16, 24),        // MiscGraphic.HUDIconLives => 0
            new Rectangle(16, 0, 24, 24),       // MiscGraphic.HUDIconDepth => 1
            new Rectangle(40, 0, 24, 24),       // MiscGraphic.HUDIconTimer => 2
            new Rectangle(0, 24, 40, 32),       // MiscGraphic.HUDIconPocket1 => 3
            new Rectangle(0, 56, 40, 32),       // MiscGraphic.HUDIconPocket2 => 4
            new Rectangle(0, 88, 40, 32),       // MiscGraphic.HUDIconPocket3 => 5
            new Rectangle(40, 48, 24, 24),      // MiscGraphic.HUDIconTrophy => 6
            new Rectangle(80, 0, 48, 48),       // MiscGraphic.MenuBorderTL_1 => 7 
            new Rectangle(128, 0, 16, 16),      // MiscGraphic.MenuBorderTL_2 => 8
            new Rectangle(144, 0, 24, 16),      // MiscGraphic.MenuBorderTL_3 => 9
            new Rectangle(128, 16, 16, 16),     // MiscGraphic.MenuBorderTL_4 => 10
            new Rectangle(144, 16, 16, 24),     // MiscGraphic.MenuBorderTL_5 => 11
            new Rectangle(168, 0, 48, 48),      // MiscGraphic.MenuBorderTR_1 => 12
            new Rectangle(216, 0, 16, 16),      // MiscGraphic.MenuBorderTR_2 => 13
            new Rectangle(232, 0, 24, 16),      // MiscGraphic.MenuBorderTR_3 => 14
            new Rectangle(216, 16, 16, 16),     // MiscGraphic.MenuBorderTR_4 => 15
            new Rectangle(232, 16, 16, 24),     // MiscGraphic.MenuBorderTR_5 => 16
            new Rectangle(80, 48, 48, 48),      // MiscGraphic.MenuBorderBL_1 => 17
            new Rectangle(128, 48, 16, 16),     // MiscGraphic.MenuBorderBL_2 => 18
            new Rectangle(144, 48, 24, 16),     // MiscGraphic.MenuBorderBL_3 => 19
            new Rectangle(128, 64, 16, 16),     // MiscGraphic.MenuBorderBL_4 => 20
            new Rectangle(144, 64, 16, 24),     // MiscGraphic.MenuBorderBL_5 => 21
            new Rectangle(168, 48, 48, 48),     // MiscGraphic.MenuBorderBR_1 => 22
            new Rectangle(216, 48, 16, 16),     // MiscGraphic.MenuBorderBR_2 => 23
            new Rectangle(232, 48, 24, 16),     // MiscGraphic.MenuBorderBR_3 => 24
            new Rectangle(216, 64, 16, 16),     // MiscGraphic.MenuBorderBR_4 => 25
            new Rectangle(232, 64, 16, 24),     // MiscGraphic.MenuBorderBR_5 => 26
            new Rectangle(0, 296, 280, 80),     // MiscGraphic.Logo => 27
            new Rectangle(0, 376, 280, 80),     // MiscGraphic.LogoMask1 => 28
            new Rectangle(0, 456, 280, 80),     // MiscGraphic.LogoMask2 => 29
            new Rectangle(224, 168, 48, 80),    // MiscGraphic.LogoHighlight => 30
            new Rectangle(200, 96, 24, 24),     // MiscGraphic.MenuArrowLeft => 31
            new Rectangle(224, 96, 24, 24),     // MiscGraphic.MenuArrowRight => 32
            new Rectangle(0, 168, 96, 96),      // MiscGraphic.MenuBackground => 33
            new Rectangle(96, 168, 64, 64),     // MiscGraphic.BackgroundFade => 34
            new Rectangle(160, 168, 56, 16),    // MiscGraphic.PopupMenuBorderTL_1 => 35
            new Rectangle(96, 232, 16, 40),     // MiscGraphic.PopupMenuBorderTL_2 => 36
            new Rectangle(160, 184, 56, 16),    // MiscGraphic.PopupMenuBorderTR_1 => 37
            new Rectangle(112, 232, 16, 40),    // MiscGraphic.PopupMenuBorderTR_2 => 38
            new Rectangle(160, 200, 56, 16),    // MiscGraphic.PopupMenuBorderBL_1 => 39
            new Rectangle(128, 232, 16, 40),    // MiscGraphic.PopupMenuBorderBL_2 => 40
            new Rectangle(160, 216, 56, 16),    // MiscGraphic.PopupMenuBorderBR_1 => 41
            new Rectangle(144, 232, 16, 40),    // MiscGraphic.PopupMenuBorderBR_2 => 42
            new Rectangle(96, 272, 152, 8),     // MiscGraphic.PopupMenuBorderHorizontal => 43
            new Rectangle(216, 168, 8, 96),     // MiscGraphic.PopupMenuBorderVertical => 44
            new Rectangle(208, 120, 48, 48),    // MiscGraphic.MonogameLogo => 45
            new Rectangle(120, 96, 80, 40),     // MiscGraphic.SelreLixLogo => 46
            new Rectangle(40, 96, 80, 40),      // MiscGraphic.SelreLixLogoRecoloured => 47
            new Rectangle(40, 24, 24, 24),      // MiscGraphic.Skull => 48
            new Rectangle(0, 120, 8, 8),        // MiscGraphic.DetailsBorderTL => 49
            new Rectangle(8, 120, 8, 8),        // MiscGraphic.DetailsBorderTR => 50
            new Rectangle(0, 128, 8, 8),        // MiscGraphic.DetailsBorderBL => 51
            new Rectangle(8, 128, 8, 8),        // MiscGraphic.DetailsBorderBR => 52
            new Rectangle(0, 136, 24, 24),      // MiscGraphic.Connection1 => 53
            new Rectangle(24, 136, 24, 24),     // MiscGraphic.Connection2 => 54
            new Rectangle(48, 136, 24, 24),     // MiscGraphic.Connection3 => 55
            new Rectangle(72, 136, 24, 24),     // MiscGraphic.Connection4 => 56
            new Rectangle(96, 136, 24, 24),     // MiscGraphic.Connection5 => 57
            new Rectangle(120, 136, 24, 24),    // MiscGraphic.Connection6 => 58
            new Rectangle(144, 136, 32, 32),    // MiscGraphic.ConnectionOK => 59
            new Rectangle(176, 136, 32, 32),    // MiscGraphic.ConnectionFail => 60
        };

        /// <summary>
        /// NotSet is pinned to 0, so the sheets that follow take the values 1 to 6.
        /// </summary>
        public enum GraphicsSheet
        {
            NotSet = 0,
            MapTiles,
            MapTileAnimations,
            Sprite24x24,
            Sprite48x32,
            Sprite40x40,
            Particles
        }

        public enum MiscGraphic
        {
            HUDIconLives,
            HUDIconDepth,
            HUDIconTimer,
            HUDIconPocket1,
            HUDIconPocket2,
            HUDIconPocket3,
            HUDIconTrophy,
            MenuBorderTL_1,
            MenuBorderTL_2,
            MenuBorderTL_3,
            MenuBorderTL_4,    
            MenuBorderTL_5,
            MenuBorderTR_1,
            MenuBorderTR_2,
            MenuBorderTR_3,
            MenuBorderTR_4, 
            MenuBorderTR_5,
            MenuBorderBL_1,
            MenuBorderBL_2,
            MenuBorderBL_3,
            MenuBorderBL_4,
            MenuBorderBL_5,
            MenuBorderBR_1,
            MenuBorderBR_2,
            MenuBorderBR_3,
            MenuBorderBR_4,
            MenuBorderBR_5,          
            Logo,
            LogoMask1,
            LogoMask2,
            LogoHighlight,
            MenuArrowLeft,
            MenuArrowRight,
            MenuBackground,
            BackgroundFade,
            PopupMenuBorderTL_1,
            PopupMenuBorderTL_2,
            PopupMenuBorderTR_1,
            PopupMenuBorderTR_2,
            PopupMenuBorderBL_1,
            PopupMenuBorderBL_2,
            PopupMenuBorderBR_1,
            PopupMenuBorderBR_2,
            PopupMenuBorderHorizontal,
            PopupMenuBorderVertical,
            MonogameLogo,
            SelreLixLogo,
            SelreLixLogoRecoloured,
            Skull,
            DetailsBorderTL,
            DetailsBorderTR,
            DetailsBorderBL,
            DetailsBorderBR,
            Connection1,
            Connection2,
            Connection3,
            Connection4,
            Connection5,
            Connection6,
            ConnectionOK,
            ConnectionFail
        }

        /// <summary>
        /// DrawText only positions text for Right and Centre; Left, Top and Bottom all take the
        /// default branch and place the text with its left edge at x.
        /// </summary>
        public enum Alignment
        {
            Left,
            Right,
            Top,
            Bottom,
            Centre,
        }

        /// <summary>
        /// Order matters: the video mode is applied before the SpriteBatch and content exist, the
        /// content manager must exist before RefreshTextures loads fonts, and RefreshTextures runs
        /// before RefreshStyleSettings so that a fallback to Default in LoadTexture also makes the
        /// settings come from Default's Settings.xml.
        /// </summary>
        public static void Initialise(GraphicsDeviceManager graphics, GameWindow gameWindow, Game gameObject)
        {
            _graphics = graphics;
            _window = gameWindow;

            // The saved window rectangle from the configuration is kept only if at least three
            // quarters of its area lies on the connected screens; otherwise it is replaced by a
            // centred window on the screen the window currently overlaps most.
            if (VerifyVideoMode())
            {
                SetVideoMode();
            }
            else
            {
                ResetVideoMode(ConfigHelper.VideoModeType.Windowed);
            }

            GameObject = gameObject;

            MainSpriteBatch = new SpriteBatch(gameObject.GraphicsDevice);

            ContentObject = new ContentManager(GameObject.Services, "Content");

            MaskShader = ContentObject.Load<Effect>("Shaders/Mask");

            // Created on the device of the GraphicsDeviceManager passed in, so it must be built
            // after that device exists.
            _pixel = new Texture2D(_graphics.GraphicsDevice, 1, 1);
            _pixel.SetData(new[] { Color.White });

            RefreshTextures();
            RefreshStyleSettings();

        }

        /// <summary>
        /// Stores the requested mode, writes a fresh window rectangle for it into the configuration
        /// and then applies everything through SetVideoMode.
        /// </summary>
        public static void ResetVideoMode(ConfigHelper.VideoModeType mode)
        {
            ConfigHelper.VideoMode = mode;

            switch (mode)
            {
                case ConfigHelper.VideoModeType.Windowed:
                    // Windowed mode leaves a 100 pixel margin inside the screen's working area and
                    // centres the window in it; the height used for centring is 35 pixels taller,
                    // which lifts the window. For a 1920 by 1040 working area at the origin: width
                    // 1820, height 940, left (1920 - 1820) / 2 = 50, top (1040 - 975) / 2 = 32.
                    int newWindowIndex = GetCurrentScreenIndex();

                    ConfigHelper.WindowWidth = Screen.AllScreens[newWindowIndex].WorkingArea.Width - 100;
                    ConfigHelper.WindowHeight = Screen.AllScreens[newWindowIndex].WorkingArea.Height - 100;
                    ConfigHelper.WindowLeft = Screen.AllScreens[newWindowIndex].WorkingArea.Left + (Screen.AllScreens[newWindowIndex].WorkingArea.Width - ConfigHelper.WindowWidth) / 2;
                    ConfigHelper.WindowTop = Screen.AllScreens[newWindowIndex].WorkingArea.Top + (Screen.AllScreens[newWindowIndex].WorkingArea.Height - (ConfigHelper.WindowHeight + 35)) / 2;
                    break;

                case ConfigHelper.VideoModeType.FakeFullScreen:
                    // Uses the full screen bounds, not the working area, so the borderless window
                    // covers the whole monitor it is on.
                    int newFakeFullScreenIndex = GetCurrentScreenIndex();

                    ConfigHelper.WindowWidth = Screen.AllScreens[newFakeFullScreenIndex].Bounds.Width;
                    ConfigHelper.WindowHeight = Screen.AllScreens[newFakeFullScreenIndex].Bounds.Height;
                    ConfigHelper.WindowLeft = Screen.AllScreens[newFakeFullScreenIndex].Bounds.Left;
                    ConfigHelper.WindowTop = Screen.AllScreens[newFakeFullScreenIndex].Bounds.Top;
                    break;

                case ConfigHelper.VideoModeType.RealFullScreen:

                    // The -1 values are placeholders; SetVideoMode replaces width and height with
                    // the adapter's current display mode, while left and top stay -1.
                    ConfigHelper.WindowWidth = -1;
                    ConfigHelper.WindowHeight = -1;
                    ConfigHelper.WindowLeft = -1;
                    ConfigHelper.WindowTop = -1;
                    break;
            }

            SetVideoMode();

        }

        /// <summary>
        /// Only the back buffer is released here; style textures are disposed when RefreshTextures
        /// replaces them.
        /// </summary>
        public static void Terminate()
        {
            if (BackBuffer != null)
            {
                BackBuffer.Dispose();
            }
        }

        public static void LoadFont()
        {
        }

        public static void Clear(Color colour)
        {
            _graphics.GraphicsDevice.Clear(colour);
        }

        public static void RefreshStyle()
        {
            RefreshTextures();
            RefreshStyleSettings();
        }

        #region Primitives

        /// <summary>
        /// x and y are in low-res units and are doubled to reach buffer pixels. The drawn size is
        /// the source size times 2 times zoom; the colour defaults to white.
        /// </summary>
        public static void DrawMiscGraphic(MiscGraphic graphicType, int x, int y, float zoom = 1.00f, Color? colour = null)
        {
            // The enum value picks the source rectangle, so this depends on _miscGraphicLocations
            // matching MiscGraphic one to one.
            Rectangle sourceRect = _miscGraphicLocations[(int)graphicType];
            MainSpriteBatch.Draw(_miscGraphics, new Rectangle(x * 2, y * 2, (int)(sourceRect.Width * 2 * zoom), (int)(sourceRect.Height * 2 * zoom)), sourceRect, colour ?? Color.White);
        }

        /// <summary>
        /// Repeats the graphic in rows and columns, stepping x and y by the graphic's source width
        /// and height until they reach the buffer size, each copy at zoom 1.
        /// </summary>
        public static void DrawMiscGraphicTiled(MiscGraphic graphicType, Color colour)
        {
            for (int y = 0; y < BufferHeight; y += _miscGraphicLocations[(int)graphicType].Height)
            {
                for (int x = 0; x < BufferWidth; x += _miscGraphicLocations[(int)graphicType].Width)
                {
                    DrawMiscGraphic(graphicType, x, y, 1.00f, colour);
                }
            }
        }

        public static void Draw(Texture2D texture, Vector2 dest)
        {
            MainSpriteBatch.Draw(texture, dest, Color.White);
        }

        public static void Draw(Texture2D texture, Vector2 dest, Color colour)
        {
            MainSpriteBatch.Draw(texture, dest, colour);
        }

        /// <summary>
        /// When flipped, the sprite is mirrored horizontally around its own source rectangle at
        /// scale 1 with no rotation; otherwise it is drawn plainly in white.
        /// </summary>
        public static void Draw(Texture2D texture, Rectangle source, Vector2 dest, bool flipped)
        {
            if (flipped == true)
            {
                MainSpriteBatch.Draw(texture, dest, source, Color.White, 0, Vector2.Zero, 1.00f, SpriteEffects.FlipHorizontally, 0);
            }
            else
            {
                MainSpriteBatch.Draw(texture, dest, source, Color.White);
            }
        }

        public static void Draw(Texture2D texture, Rectangle source, Rectangle dest, Color colour)
        {
            MainSpriteBatch.Draw(texture, dest, source, colour);
        }

        public static void Draw(Texture2D texture, Rectangle source, Vector2 position, Color colour)
        {
            MainSpriteBatch.Draw(texture, position, source, colour);
        }

        public static void Draw(Texture2D texture, Rectangle source, Rectangle dest, bool flipped, Color colour)
        {
            if (flipped == true)
            {
                MainSpriteBatch.Draw(texture, dest, source, colour, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            }
            else
            {
                MainSpriteBatch.Draw(texture, dest, source, colour);
            }
        }

        /// <summary>
        /// Always draws a fixed 280 by 80 region from the texture's top-left corner, doubling x, y
        /// and the drawn size like DrawMiscGraphic; with scale 0.5 the result is 280 by 80 buffer
        /// pixels.
        /// </summary>
        public static void Draw(Texture2D texture, int x, int y, float scale, Color colour)
        {
            Rectangle sourceRect = new Rectangle(0, 0, 280, 80);
            MainSpriteBatch.Draw(texture, new Rectangle(x * 2, y * 2, (int)(sourceRect.Width * 2 * scale), (int)(sourceRect.Height * 2 * scale)), sourceRect, colour);
        }

        /// <summary>
        /// Origin is in source-rectangle pixels and is the point the rotation turns around; angle
        /// is in radians.
        /// </summary>
        public static void DrawRotated(Texture2D texture, Rectangle source, Rectangle dest, Color colour, float angle, Vector2 origin)
        {
            MainSpriteBatch.Draw(texture, dest, source, colour, angle, origin, SpriteEffects.None, 0);
        }

        public static void DrawRectangle(int x, int y, int width, int height, bool filled, Color colour)
        {
            DrawRectangle(new Rectangle(x, y, width, height), filled, colour);
        }

        /// <summary>
        /// The outline is made of four 2-pixel bands drawn inside rect, so its outer size matches
        /// the filled version; for a 10 by 6 rectangle at (0, 0) the bands are x 0 to 1, x 8 to 9,
        /// y 0 to 1 and y 4 to 5, and the corners are drawn twice.
        /// </summary>
        public static void DrawRectangle(Rectangle rect, bool filled, Color colour)
        {
            if (filled == true)
            {
                MainSpriteBatch.Draw(_pixel, rect, new Rectangle(0, 0, 1, 1), colour);
            }
            else
            {
                MainSpriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, 2, rect.Height), new Rectangle(0, 0, 1, 1), colour);    // Left
                MainSpriteBatch.Draw(_pixel, new Rectangle(rect.X + rect.Width - 2, rect.Y, 2, rect.Height), new Rectangle(0, 0, 1, 1), colour);    // Right
                MainSpriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y, rect.Width, 2), new Rectangle(0, 0, 1, 1), colour);    // Top
                MainSpriteBatch.Draw(_pixel, new Rectangle(rect.X, rect.Y + rect.Height - 2, rect.Width, 2), new Rectangle(0, 0, 1, 1), colour); // Bottom
            }
        }

        /// <summary>
        /// Converts two points into a length and an angle; from (0, 0) to (3, 4) the length is 5
        /// and the angle is Atan2(4, 3), about 0.93 radians.
        /// </summary>
        public static void DrawLine(Vector2 point1, Vector2 point2, Color color, float thickness = 1f)
        {
            var distance = Vector2.Distance(point1, point2);
            var angle = (float)Math.Atan2(point2.Y - point1.Y, point2.X - point1.X);
            DrawLine(point1, distance, angle, color, thickness);
        }

        public static void DrawLine(Vector2 point, float length, float angle, Color color, float thickness = 1f)
        {
            // The one-pixel texture is scaled to length by thickness, and the origin at half its
            // height centres the thickness on the line instead of hanging it below.
            var origin = new Vector2(0f, 0.5f);
            var scale = new Vector2(length, thickness);
            MainSpriteBatch.Draw(_pixel, point, null, color, angle, origin, scale, SpriteEffects.None, 0);
        }

        public static void DrawPixel(Vector2 point, Color color)
        {
            MainSpriteBatch.Draw(_pixel, point, color);
        }

        public static void DrawText(int x, int y, string text)
        {
            DrawText(Font.Clean, x, y, text, Alignment.Left, Color.White, 1);
        }

        /// <summary>
        /// Takes coordinates in low-res units and doubles them, so (10, 5) draws at buffer pixel
        /// (20, 10) in the Clean font, white, with a 1-pixel shadow.
        /// </summary>
        public static void DrawTextLoRes(int x, int y, string text)
        {
            DrawText(Font.Clean, x * 2, y * 2, text, Alignment.Left, Color.White, 1);
        }

        public static void DrawTextLoRes(Font font, int x, int y, string text, Alignment alignment, Color colour, int shadow = 0)
        {
            DrawText(font, x * 2, y * 2, text, alignment, colour, shadow);
        }

        public static void DrawText(Font font, int x, int y, string text, Alignment align)
        {
            DrawText(font, x, y, text, align, Color.White, 0);
        }

        /// <summary>
        /// The Font value picks one of the five loaded SpriteFonts, the alignment turns x into a
        /// left edge, and an optional black shadow is drawn first so the coloured text lands on top
        /// of it.
        /// </summary>
        public static void DrawText(Font font, int x, int y, string text, Alignment align, Color color, int shadow)
        {
            Vector2 fontPos;

            SpriteFont spriteFont = null;
            switch (font)
            {
                case Font.Clean:
                    spriteFont = _fontClean;
                    break;

                case Font.CleanSmall:
                    spriteFont = _fontCleanSmall;
                    break;

                case Font.Standard:
                    spriteFont = _fontStandard;
                    break;

                case Font.Game:
                    spriteFont = _fontGame;
                    break;

                case Font.Game15:
                    spriteFont = _fontGame15;
                    break;
            }

            switch (align)
            {
                case Alignment.Right:
                    // x is treated as the right edge; text measuring 120 pixels wide with x = 400
                    // starts at 280.
                    fontPos = new Vector2(x - spriteFont.MeasureString(text).X, y);
                    break;

                case Alignment.Centre:
                    // Half the measured width is truncated to an int before subtracting, so
                    // centring can sit half a pixel left of exact.
                    int newX = x - (int)(spriteFont.MeasureString(text).X / 2);
                    fontPos = new Vector2(newX, y);
                    break;

                case Alignment.Left:
                default:
                    fontPos = new Vector2(x, y);
                    break;
            }

            if (shadow > 0)
            {
                // The shadow is offset straight down by shadow pixels only; zero or negative
                // values draw no shadow.
                MainSpriteBatch.DrawString(spriteFont, text, new Vector2(fontPos.X, fontPos.Y + shadow), Color.Black);
            }

            MainSpriteBatch.DrawString(spriteFont, text, fontPos, color);
        }

        /// <summary>
        /// Surrounds the text with seven copies in the outline colour: one 2 pixels above, one 2 to
        /// each side, and a row of three 4 pixels below, which makes the outline thicker under the
        /// text; the main text is drawn last so it covers their centres.
        /// </summary>
        public static void DrawTextOutlined(Font font, int x, int y, string text, Alignment align, Color color, Color outlineColor)
        {
            DrawText(font, x, y - 2, text, align, outlineColor, 0);
            DrawText(font, x + 2, y, text, align, outlineColor, 0);
            DrawText(font, x, y + 2, text, align, outlineColor, 0);
            DrawText(font, x - 2, y, text, align, outlineColor, 0);

            DrawText(font, x - 2, y + 4, text, align, outlineColor, 0);
            DrawText(font, x, y + 4, text, align, outlineColor, 0);
            DrawText(font, x + 2, y + 4, text, align, outlineColor, 0);

            DrawText(font, x, y, text, align, color, 0);

        }

        /// <summary>
        /// Returns only the measured width, truncated to whole pixels, using the same font
        /// selection as DrawText.
        /// </summary>
        public static int MeasureString(Font font, string text)
        {
            SpriteFont spriteFont = null;
            switch (font)
            {
                case Font.Clean:
                    spriteFont = _fontClean;
                    break;

                case Font.CleanSmall:
                    spriteFont = _fontCleanSmall;
                    break;

                case Font.Standard:
                    spriteFont = _fontStandard;
                    break;

                case Font.Game:
                    spriteFont = _fontGame;
                    break;

                case Font.Game15:
                    spriteFont = _fontGame15;
                    break;
            }

            return (int)spriteFont.MeasureString(text).X;
        }

        #endregion


        #region RenderTargets


        /// <summary>
        /// The new target is not tracked by this class, so disposing it is the caller's job.
        /// </summary>
        public static RenderTarget2D CreateRenderTarget(int width, int height)
        {
            return new RenderTarget2D(_graphics.GraphicsDevice, width, height);
        }

        /// <summary>
        /// Passing null restores drawing to the window's own back buffer, as in the MonoGame API.
        /// </summary>
        public static void SetRenderTarget(RenderTarget2D newTarget)
        {
            _graphics.GraphicsDevice.SetRenderTarget(newTarget);
        }

        #endregion

        #region Sprite Sheet Loading Settings

        /// <summary>
        /// Looks for the texture in the current style's folder; if that load throws for any reason,
        /// ConfigHelper.Style is switched to Default for good and the same name is loaded from
        /// there, and an exception from that second load is not caught.
        /// </summary>
        public static Texture2D LoadTexture(string name)
        {
            Texture2D texture = null;

            try
            {
                using (Stream stream = FileHelper.GetContentFileStream($"Graphics/{ConfigHelper.Style}/{name}.png"))
                {
                    texture = Texture2D.FromStream(_graphics.GraphicsDevice, stream);
                }
            }
            catch
            {
                ConfigHelper.Style = "Default";
                using (Stream stream = FileHelper.GetContentFileStream($"Graphics/{ConfigHelper.Style}/{name}.png"))
                {
                    texture = Texture2D.FromStream(_graphics.GraphicsDevice, stream);
                }
            }


            return texture;
        }

        /// <summary>
        /// Takes a path handed straight to FileHelper, with no style folder and no fallback, so a
        /// failed load throws to the caller.
        /// </summary>
        public static Texture2D LoadTextureFromFullPath(string fullpath)
        {
            Texture2D tex2D;
            using (Stream stream = FileHelper.GetContentFileStream(fullpath))
            {
                tex2D = Texture2D.FromStream(_graphics.GraphicsDevice, stream);
            }
            return tex2D;
        }

        /// <summary>
        /// Indexes the list built in RefreshStyleSettings, so it needs Initialise or RefreshStyle
        /// to have run first.
        /// </summary>
        public static Color GetColourSetting(ColourSetting settingIndex)
        {
            return _colourSetting[(int)settingIndex];
        }

        #region "Style Switching"

        public static List<string> GetStyleList()
        {
            return FileHelper.GetContentSubFolders("Graphics");
        }

        /// <summary>
        /// Steps one place back through the style folder list and wraps from the first entry to the
        /// last.
        /// </summary>
        public static string GetPreviousStyle(string currentStyle)
        {
            var list = GetStyleList();

            int index = list.IndexOf(currentStyle);

            index--;

            if (index == - 1)
            {
                index = list.Count - 1;
            }

            return list[index];
        }

        /// <summary>
        /// Steps one place forward and wraps from the last entry to the first; a name not in the
        /// list gives index -1, which becomes 0 and returns the first style.
        /// </summary>
        public static string GetNextStyle(string currentStyle)
        {
            var list = GetStyleList();

            int index = list.IndexOf(currentStyle);

            index ++;

            if (index == list.Count)
            {
                index = 0;
            }

            return list[index];
        }
        #endregion

        #endregion

        #region "Display Settings"

        #region Initialise
        /// <summary>
        /// The file name comes from FileHelper's timestamp helper with the given type, and any
        /// failure while writing is swallowed so diagnostics cannot stop the game starting.
        /// </summary>
        private static void WriteInitialiseString(string type)
        {
            if (ConfigHelper.GraphicsDiagnostics == true)
            {
                try
                {
                    string output = FileHelper.GetDiagnosticsFolder();
                    string diagnosticsFilename = FileHelper.GetDateTimeStampedFilename(type + ".txt");
                    File.WriteAllText(Path.Combine(output, diagnosticsFilename), _initialiseString);
                }
                catch (Exception)
                {
                    //do nothing
                }
            }
        }

        /// <summary>
        /// Applies ConfigHelper's mode and rectangle to the window and device, then rebuilds the
        /// buffer from the resulting client size.
        /// </summary>
        private static void SetVideoMode()
        {
            _initialiseString = "SetVideoMode\n";
           
            _window.Title = "Undrium";
            // The resize handler is detached while the mode changes and reattached at the end;
            // since removing an unattached handler is a no-op in C#, this also keeps repeated
            // calls from subscribing it twice.
            _window.ClientSizeChanged -= GameWindow_ClientSizeChanged;

            switch (ConfigHelper.VideoMode)
            {
                case ConfigHelper.VideoModeType.Windowed:
                    _initialiseString += "Windowed\n";
                    _initialiseString += $"CFG: {ConfigHelper.WindowLeft}, {ConfigHelper.WindowTop}, {ConfigHelper.WindowWidth}, {ConfigHelper.WindowHeight}\n";
                    _window.AllowUserResizing = true;
                    _window.IsBorderless = false;
                    _window.Position = new Point(ConfigHelper.WindowLeft, ConfigHelper.WindowTop);
                    break;

                case ConfigHelper.VideoModeType.FakeFullScreen:
                    _initialiseString += "FakeFullscreen\n";
                    _initialiseString += $"CFG: {ConfigHelper.WindowLeft}, {ConfigHelper.WindowTop}, {ConfigHelper.WindowWidth}, {ConfigHelper.WindowHeight}\n";
                    _window.AllowUserResizing = false;
                    _window.IsBorderless = true;
                    _window.Position = new Point(ConfigHelper.WindowLeft, ConfigHelper.WindowTop);
                    break;

                case ConfigHelper.VideoModeType.RealFullScreen:
                    _initialiseString += "RealFullscreen\n";
                    // Real full screen takes the adapter's current desktop resolution as the back
                    // buffer size instead of any stored window size.
                    ConfigHelper.WindowWidth = _graphics.GraphicsDevice.Adapter.CurrentDisplayMode.Width;
                    ConfigHelper.WindowHeight = _graphics.GraphicsDevice.Adapter.CurrentDisplayMode.Height;
                    _initialiseString += $"{ConfigHelper.WindowWidth}, {ConfigHelper.WindowHeight}";
                    _window.AllowUserResizing = false;
                    _window.IsBorderless = true;
                    break;
            }

            _graphics.PreferredBackBufferWidth = ConfigHelper.WindowWidth;
            _graphics.PreferredBackBufferHeight = ConfigHelper.WindowHeight;
            _graphics.IsFullScreen = (ConfigHelper.VideoMode == ConfigHelper.VideoModeType.RealFullScreen);
            // ApplyChanges pushes the preferred size and full-screen flag to the device; the
            // viewport logged on the next line reflects the result.
            _graphics.ApplyChanges();

            _initialiseString += $"CFG: {_graphics.GraphicsDevice.Viewport.Bounds.Left}, {_graphics.GraphicsDevice.Viewport.Bounds.Top}, {_graphics.GraphicsDevice.Viewport.Bounds.Width}, {_graphics.GraphicsDevice.Viewport.Bounds.Height}\n";

            switch (ConfigHelper.VideoMode)
            {
                // Fake full screen sets borderless and position again after ApplyChanges, making
                // them the last window settings applied after the back buffer resize.
                case ConfigHelper.VideoModeType.FakeFullScreen:
                    _initialiseString += $"SetPos: {ConfigHelper.WindowLeft}, {ConfigHelper.WindowTop}, {ConfigHelper.WindowWidth}, {ConfigHelper.WindowHeight}\n";
                    _window.IsBorderless = true;
                    _window.Position = new Point(ConfigHelper.WindowLeft, ConfigHelper.WindowTop);
                    break;
            }

            // Called directly because the handler is still detached, so the buffer and zoom always
            // match the new mode even if no resize event fires.
            RefreshWindowSize();
            _window.ClientSizeChanged += GameWindow_ClientSizeChanged;

            WriteInitialiseString("SetVideoMode");

        }

        private static bool VerifyVideoMode()
        {
            return IsOnScreen();
        }

        /// <summary>
        /// The old target is disposed before its replacement is created; the buffer size is the
        /// window size divided by the zoom, truncated, and the low-res size is half of that.
        /// </summary>
        private static void RefreshBuffer()
        {
            if (BackBuffer != null)
            {
                BackBuffer.Dispose();
                BackBuffer = null;
            }

            BufferWidth = (int)(ConfigHelper.WindowWidth / ConfigHelper.Zoom);
            BufferHeight = (int)(ConfigHelper.WindowHeight / ConfigHelper.Zoom);

            LoResBufferWidth = BufferWidth / 2;
            LoResBufferHeight = BufferHeight / 2;

            BackBuffer = new RenderTarget2D(_graphics.GraphicsDevice,
                                    BufferWidth,
                                    BufferHeight);
        }
        #endregion

        private static void GameWindow_ClientSizeChanged(object sender, EventArgs e)
        {
            RefreshWindowSize();
        }

        /// <summary>
        /// A client width of zero or less changes nothing and keeps the last buffer and zoom.
        /// </summary>
        private static void RefreshWindowSize()
        {
            if (_window.ClientBounds.Width > 0)
            {
                ConfigHelper.WindowWidth = _window.ClientBounds.Width;
                ConfigHelper.WindowHeight = _window.ClientBounds.Height;

                // The zoom first makes the buffer 608 pixels tall; if that would give a buffer
                // wider than 75 columns of 16 pixels, the zoom is instead chosen for a width of
                // 1200. A 2400 by 1216 window gives zoom 2 and a 1200 by 608 buffer; a 3000 by
                // 1216 window would be 93.75 columns at zoom 2, so zoom becomes 2.5 and the buffer
                // 1200 by 486.
                float newZoom = ConfigHelper.WindowHeight / 608.00f;
                if (((ConfigHelper.WindowWidth / newZoom) / 16.00f) > 75) newZoom = ConfigHelper.WindowWidth / 1200.00f;
                ConfigHelper.Zoom = newZoom;

                // MapHelper is told to redraw fully before the buffer is replaced, since the map's
                // drawing targets a new size.
                MapHelper.ForceFullRender();
                RefreshBuffer();
                ResizeIndicator = true;
            }
        }

        #region Style

        /// <summary>
        /// Fonts are loaded through the content manager from Fonts and not from the style folder,
        /// so every style shares them; only the textures come from Graphics/&lt;style&gt;.
        /// </summary>
        private static void RefreshTextures()
        {
            // The textures of the style being left are released before the new ones load
            foreach (Texture2D texture in new[] { _miscGraphics, MapTiles, MapAnimations, Sprites24x24, Sprites48x32, Sprites40x40, Particles, Transition })
            {
                texture?.Dispose();
            }

            _miscGraphics = LoadTexture("Misc");

            _fontClean = ContentObject.Load<SpriteFont>("Fonts/Clean");
            _fontCleanSmall = ContentObject.Load<SpriteFont>("Fonts/CleanSmall");
            _fontStandard = ContentObject.Load<SpriteFont>("Fonts/Standard");
            _fontGame = ContentObject.Load<SpriteFont>("Fonts/Game");
            _fontGame15 = ContentObject.Load<SpriteFont>("Fonts/Game15");

            MapTiles = LoadTexture("MapTiles");
            MapAnimations = LoadTexture("MapTileAnimations");
            Sprites24x24 = LoadTexture("Sprites24x24");
            Sprites48x32 = LoadTexture("Sprites48x32");
            Sprites40x40 = LoadTexture("Sprites40x40");
            Particles = LoadTexture("Particles");
            Transition = LoadTexture("Transition");
        }

        /// <summary>
        /// Reads the GraphicsSettings node of the current style's Settings.xml, so it must run
        /// after any style change, including the Default fallback in LoadTexture.
        /// </summary>
        private static void RefreshStyleSettings()
        {
            XmlHelper.SetActiveNode(XmlHelper.GetXmlDocument("Graphics/" + ConfigHelper.Style + "/Settings.xml").SelectSingleNode("//GraphicsSettings"));

            _colourSetting = new List<Color>();
            _colourSetting.Add(new Color(0, 0, 0));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/MenuText"));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/MenuTextInactive"));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/MenuBackground"));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/MenuPattern"));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/MenuPatternShadow"));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/MenuPatternHighlight"));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/GemBarColour"));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/BulletBarColour"));
            _colourSetting.Add(XmlHelper.GetHexColour("Colours/RopeColour"));

            UseMapTint = XmlHelper.GetBool("Options/UseMapTint");
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Picks the screen whose bounds share the largest area with the window's client rectangle;
        /// a tie keeps the earlier screen, and if no screen overlaps at all index 0 is returned.
        /// </summary>
        private static int GetCurrentScreenIndex()
        {
            int currentScreen = 0;
            int overlap = 0;

            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                var intersect = GeometryHelper.RectangleIntersectArea(
                                                                    _window.ClientBounds.X,
                                                                    _window.ClientBounds.Y,
                                                                    _window.ClientBounds.Width,
                                                                    _window.ClientBounds.Height,
                                                                    Screen.AllScreens[i].Bounds.X,
                                                                    Screen.AllScreens[i].Bounds.Y,
                                                                    Screen.AllScreens[i].Bounds.Width,
                                                                    Screen.AllScreens[i].Bounds.Height
                                                                    );

                if (intersect > overlap)
                {
                    overlap = intersect;
                    currentScreen = i;
                }
            }
            return currentScreen;
        }

        /// <summary>
        /// Adds up, over all screens, the fraction of the stored window's area that falls on each
        /// one; below 0.75 the position is rejected. A 1000 by 800 window with a 600 by 800 part on
        /// a screen and the rest off every screen scores 0.6 and fails the check.
        /// </summary>
        private static bool IsOnScreen()
        {
            bool onScreen = true;

            float winArea = ConfigHelper.WindowWidth * ConfigHelper.WindowHeight;
            float totalOverlap = 0.00f;

            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                float overlap = GeometryHelper.RectangleIntersectArea(
                                                                        ConfigHelper.WindowLeft,
                                                                        ConfigHelper.WindowTop,
                                                                        ConfigHelper.WindowWidth,
                                                                        ConfigHelper.WindowHeight,
                                                                        Screen.AllScreens[i].Bounds.X,
                                                                        Screen.AllScreens[i].Bounds.Y,
                                                                        Screen.AllScreens[i].Bounds.Width,
                                                                        Screen.AllScreens[i].Bounds.Height
                                                                        );
                totalOverlap += (overlap / winArea);
            }

            if (totalOverlap < 0.75f) onScreen = false;



            return onScreen;
        }
        #endregion

        #endregion
    }
}
