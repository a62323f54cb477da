/*
 * Test bench module for sounds, the logo effect and screenshots. Update reads the keyboard each
 * frame: 1 freezes and 2 unfreezes. While frozen, each fresh press of 3 lets exactly one frame
 * run. F1 and Q–R trigger actions only on a new press, through a shared held flag. On frames with
 * no action key held it advances the layered logo particle pattern and highlight sweep into
 * offscreen targets. Draw only shows fixed text.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Undrium.Components;
using static Undrium.Components.Utility;
using Undrium.Objects;
using static Undrium.Components.GraphicsHelper;

namespace Undrium.Modules;

/// <summary>Test Module</summary>
public class Test : ModuleBase
{
    private bool _freeze;
    /// <summary>
    /// Edge detector for key 3, so that holding it down advances one frame rather than one frame
    /// per update.
    /// </summary>
    private bool _freezeHeld;
    private bool _freezeAdvance;
    private KeyboardState _keyboardState;
    /// <summary>
    /// Set when an action key fires. It stays set until every checked key is released, which stops
    /// a held key from repeating.
    /// </summary>
    private bool _keyHeld;
    private RenderTarget2D _logoMask1 = null!;
    private RenderTarget2D _logoMask2 = null!;
    private RenderTarget2D _logoPattern = null!;
    private RenderTarget2D _logoHighlight = null!;
    /// <summary>
    /// Horizontal position of the highlight graphic inside its 280-wide target. It starts off the
    /// left edge.
    /// </summary>
    private int _logoHighlightPosition = -80;
    private ParticleList _logoParticlesLayer1 = null!;
    private ParticleList _logoParticlesLayer2 = null!;
    private ParticleList _logoParticlesLayer3 = null!;
    private int _logoParticleDelay2;
    private int _logoParticleDelay3;
    /// <summary>
    /// Colour uses standard alpha blending: source times source alpha plus destination times one
    /// minus source alpha. Alpha, however, is the sum of source and destination alpha, so alpha
    /// builds up where sprites overlap.
    /// </summary>
    private readonly BlendState _spriteBlender = new BlendState { ColorSourceBlend = Blend.SourceAlpha, AlphaSourceBlend = Blend.One, ColorDestinationBlend = Blend.InverseSourceAlpha, AlphaDestinationBlend = Blend.One, ColorBlendFunction = BlendFunction.Add, AlphaBlendFunction = BlendFunction.Add };

    public override void Initialise(ContentManager content)
    {
        AnimationHelper.Initialise(content);
        _logoParticlesLayer1 = new ParticleList();
        _logoParticlesLayer2 = new ParticleList();
        _logoParticlesLayer3 = new ParticleList();
        // Each mask is drawn once at half scale into a transparent 280×80 target. Setting the
        // target back to null restores normal drawing to the screen.
        _logoMask1 = CreateRenderTarget(280, 80);
        SetRenderTarget(_logoMask1);
        Clear(Color.Transparent);
        MainSpriteBatch.Begin();
        DrawMiscGraphic(MiscGraphic.LogoMask1, 0, 0, 0.5f, Color.White);
        MainSpriteBatch.End();
        SetRenderTarget(null);
        _logoMask2 = CreateRenderTarget(280, 80);
        SetRenderTarget(_logoMask2);
        Clear(Color.Transparent);
        MainSpriteBatch.Begin();
        DrawMiscGraphic(MiscGraphic.LogoMask2, 0, 0, 0.5f, Color.White);
        MainSpriteBatch.End();
        SetRenderTarget(null);
        // These two targets start empty and are redrawn by RefreshPattern on each pattern frame.
        _logoPattern = CreateRenderTarget(280, 80);
        _logoHighlight = CreateRenderTarget(280, 80);

        base.Initialise(content);
    }

    public override ModuleAction Update(GameTime gameTime)
    {
        var action = ModuleAction.Continue;
        Input.RefreshState();
        _keyboardState = Keyboard.GetState();

        if (_keyboardState.IsKeyDown(Keys.Escape))
        {
            action = ModuleAction.Exit;
        }

        if (_keyboardState.IsKeyDown(Keys.D1))
        {
            _freeze = true;
            _freezeHeld = false;
        }

        if (_keyboardState.IsKeyDown(Keys.D2))
        {
            _freeze = false;
            _freezeHeld = false;
        }

        // _freezeAdvance is reset each frozen frame and set only on the update where 3 goes from
        // up to down.
        if (_freeze)
        {
            _freezeAdvance = false;
            if (_keyboardState.IsKeyDown(Keys.D3))
            {
                if (!_freezeHeld)
                {
                    _freezeHeld = true;
                    _freezeAdvance = true;
                }
            }
            else
            {
                _freezeHeld = false;
            }
        }

        // The whole update body is skipped while frozen unless a single-step was requested.
        // Ambient sounds pause along with it.
        if (!_freeze || _freezeAdvance)
        {
            if (_keyHeld)
            {
                // Release check: the flag clears only once none of these keys is down.
                if (!Input.IsKeyDown(Keys.F1) && !Input.IsKeyDown(Keys.Q) && !Input.IsKeyDown(Keys.W) && !Input.IsKeyDown(Keys.E) && !Input.IsKeyDown(Keys.R) && !Input.IsKeyDown(Keys.T) && !Input.IsKeyDown(Keys.Y))
                {
                    _keyHeld = false;
                }
            }
            else
            {
                if (Input.IsKeyDown(Keys.F1))
                {
                    SoundHelper.PlaySound(SoundHelper.SFX.Land);
                    Screenshot();
                    _keyHeld = true;
                }

                if (Input.IsKeyDown(Keys.Q))
                {
                    SoundHelper.PlaySong(SoundHelper.Music.GameComplete);
                    _keyHeld = true;
                }

                if (Input.IsKeyDown(Keys.W))
                {
                    SoundHelper.PlaySong(SoundHelper.Music.GameOver);
                    _keyHeld = true;
                }

                if (Input.IsKeyDown(Keys.E))
                {
                    SoundHelper.PlaySong(SoundHelper.Music.StartGame);
                    _keyHeld = true;
                }

                if (Input.IsKeyDown(Keys.R))
                {
                    SoundHelper.PlaySong(SoundHelper.Music.Title);
                    _keyHeld = true;
                }

                // The pattern and the debug readout advance only on frames where no action key is
                // still held.
                RefreshPattern();
                Main.DebugMessage = SoundHelper.IsSongComplete().ToString();
            }

            SoundHelper.UpdateAmbientSounds();
        }

        return action;
    }

    public override void Draw(GameTime gameTime)
    {
        // Begin draw
        MainSpriteBatch.Begin(SpriteSortMode.Immediate, _spriteBlender, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
        Clear(Color.Black);

        DrawText(Font.Game, 300, 10, "AVAILABLE FOR FREE ON", Alignment.Centre);
        DrawText(Font.Game, 300, 60, "WINDOWS PC", Alignment.Centre);
        DrawText(Font.Game, 300, 90, "LINUX", Alignment.Centre);
        DrawText(Font.Game, 300, 120, "MAC OS", Alignment.Centre);
        DrawText(Font.Game, 300, 170, "VISIT GAMESTUDIO.EXAMPLE/UNDRIUM", Alignment.Centre);

        MainSpriteBatch.End();
        // End draw
    }

    /// <summary>
    /// Advances all three particle layers and spawns new bubbles, then rebuilds the pattern and
    /// highlight targets.
    /// </summary>
    private void RefreshPattern()
    {
        _logoParticlesLayer1.Update(true);
        _logoParticlesLayer2.Update(true);
        _logoParticlesLayer3.Update(true);
        // Layer 1 gets one new particle on every call. Its second coordinate is always 60, since
        // both bounds passed are 60.
        for (var count = 0; count < 1; count++)
        {
            var y = Utility.GetRandomInt(-16, 264);
            var x = Utility.GetRandomInt(60, 60);
            var particle = new Particle(y, x, Particle.ParticleTypes.LogoBubbles1);
            _logoParticlesLayer1.Add(particle);
        }

        // Countdown spawner. After a delay d is drawn, the next layer-2 particle appears d+1 calls
        // later. Layer 3 below works the same way with longer delays.
        if (_logoParticleDelay2 == 0)
        {
            var y = Utility.GetRandomInt(-16, 264);
            var x = Utility.GetRandomInt(40, 60);
            var particle = new Particle(y, x, Particle.ParticleTypes.LogoBubbles2);
            _logoParticlesLayer2.Add(particle);
            _logoParticleDelay2 = Utility.GetRandomInt(3, 6);
        }
        else
        {
            _logoParticleDelay2--;
        }

        if (_logoParticleDelay3 == 0)
        {
            var y = Utility.GetRandomInt(-16, 264);
            var x = 0;
            var particle = new Particle(y, x, Particle.ParticleTypes.LogoBubbles3);
            _logoParticlesLayer3.Add(particle);
            _logoParticleDelay3 = Utility.GetRandomInt(10, 20);
        }
        else
        {
            _logoParticleDelay3--;
        }

        SetRenderTarget(_logoPattern);
        Clear(Color.Transparent);
        // Layers are drawn 1, 3, then 2, so layer 2 ends up on top in the pattern.
        _logoParticlesLayer1.Draw(Color.White, true);
        _logoParticlesLayer3.Draw(Color.White, true);
        _logoParticlesLayer2.Draw(Color.White, true);
        SetRenderTarget(null);

        SetRenderTarget(_logoHighlight);
        Clear(Color.Transparent);
        MainSpriteBatch.Begin();
        DrawMiscGraphic(MiscGraphic.LogoHighlight, _logoHighlightPosition, 0, 1f, Color.White);
        MainSpriteBatch.End();
        SetRenderTarget(null);

        // The highlight moves 3 pixels per call. From the start of -80 it passes 280 after 121
        // calls (-80 + 363 = 283), then restarts at a random point between -300 and -100, so the
        // pause between sweeps varies.
        _logoHighlightPosition += 3;
        if (_logoHighlightPosition > 280)
        {
            _logoHighlightPosition = Utility.GetRandomInt(-300, -100);
        }
    }

    private void Screenshot()
    {
        var folder = FileHelper.GetScreenshotFolder();

        // The back buffer is copied one to one into a new target of the same size, and that target
        // is then encoded as a PNG.
        var screenWidth = BackBuffer!.Width;
        var screenHeight = BackBuffer!.Height;
        var image = CreateRenderTarget(screenWidth, screenHeight);
        SetRenderTarget(image);
        MainSpriteBatch.Begin();
        GraphicsHelper.Draw(BackBuffer, new Rectangle(0, 0, screenWidth, screenHeight), new Rectangle(0, 0, screenWidth, screenHeight), Color.White);
        MainSpriteBatch.End();
        SetRenderTarget(null);
        using (var stream = new MemoryStream())
        {
            image.SaveAsPng(stream, screenWidth, screenHeight);
            stream.Position = 0;
            var pic = stream.ToArray();
            // The name holds the date and the time to the millisecond, so each shot keeps its own
            // file.
            var saveFileName = $"Screenshot{DateTime.Now:yyyyMMddHHmmssfff}.png";

            File.WriteAllBytes(Path.Combine(folder, saveFileName), pic);
        }

        // The temporary render target is released once the bytes are written.
        image.Dispose();
    }
}
