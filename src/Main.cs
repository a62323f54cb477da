/*
 * Each update runs the current module first, then counts down the transition and shake timers,
 * then acts on the action the module returned. Because the counters fall after the module's
 * update, a module still sees IsTransitioning as true on the update where a transition ends, and
 * the end callback runs after it. Drawing takes two passes: the module draws into
 * GraphicsHelper.BackBuffer, then one sprite batch stretches that buffer to the window and adds
 * scanlines, the transition overlay and the debug text. The transition and shake state is static,
 * so any code can start either through StartScreenTransition and StartDrawShake.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using Undrium.Components;
using Undrium.Modules;
using Undrium.Objects;

namespace Undrium;

/// <summary>
/// The game: starts the helpers, runs one module at a time and switches between them, and shows
/// the module's back buffer in the window with the scanlines, screen transitions and shake.
/// </summary>
public class Main : Game
{
    /// <summary>
    /// Updates that a screen transition lasts.
    /// </summary>
    private const int TRANSITION_LENGTH = 30;

    public enum TransitionType
    {
        TearOpen,
        TearClose,
        FadeOut
    }

    public delegate void TransitionEnded();

    private static TransitionType _transitionType;
    private static TransitionEnded _transitionEnded;
    /// <summary>
    /// Counts down from TRANSITION_LENGTH to 0; 0 means no transition is running.
    /// </summary>
    private static int _transitionCounter;
    /// <summary>
    /// Set when a closing transition has ended: the screen stays covered until the module
    /// changes or another transition starts.
    /// </summary>
    private static bool _screenClosed;
    /// <summary>
    /// _shakeCounter counts down from _shakeLength, so the ratio of the two makes the shake fade to
    /// nothing.
    /// </summary>
    private static int _shakeCounter;
    private static int _shakeLength;
    private static float _shakeAmount;

    private GraphicsDeviceManager _graphics;
    private ModuleBase _currentModule;

    /// <summary>
    /// The module the game starts with; Program sets it from the first argument.
    /// </summary>
    public static ModuleBase.Modules StartModule { get; set; } = ModuleBase.Modules.Load;
    public static string DebugMessage { get; set; } = string.Empty;
    /// <summary>
    /// Updates since the game started.
    /// </summary>
    public static int UpTime { get; private set; }

    public static bool IsTransitioning
    {
        get { return _transitionCounter > 0; }
    }

    public Main()
    {
        _graphics = new GraphicsDeviceManager(this);
        Content.RootDirectory = "Content";
    }

    /// <summary>
    /// Starts a transition; callback runs when it has ended. Tears play the tear sound.
    /// </summary>
    public static void StartScreenTransition(TransitionType transitionType, TransitionEnded callback = null)
    {
        _transitionType = transitionType;
        _transitionEnded = callback;
        _transitionCounter = TRANSITION_LENGTH;
        // DrawTransition works from the counter while it runs, so a covered screen left by an
        // earlier transition must not linger once the counter reaches 0.
        _screenClosed = false;

        if (transitionType != TransitionType.FadeOut)
        {
            SoundHelper.PlaySound(SoundHelper.SFX.ScreenTear);
        }
    }

    /// <summary>
    /// Shakes the picture for frames updates, by up to amount times 25 pixels, dying away.
    /// </summary>
    public static void StartDrawShake(int frames, float amount)
    {
        _shakeLength = frames;
        _shakeCounter = frames;
        _shakeAmount = amount;
    }

    protected override void Initialize()
    {
        PlatformHelper.Initialise();

        try
        {
            ConfigHelper.Initialise();
        }
        catch (GameException ex)
        {
            // A config error is written to the error log, and startup continues with the remaining
            // helpers.
            Program.ReportError(ex.ExtraInfo, ex.ToString());
        }

        GraphicsHelper.Initialise(_graphics, Window, this);
        SoundHelper.Initialise(Content);
        ScoreHelper.Initialise();
        MapHelper.Initialise();

        // Input and content are set on Utility before the first module is created, so that
        // module's Initialise runs after them.
        Utility.Input = new InputHelper();
        Utility.Content = Content;

        StartNewModule(StartModule);

        base.Initialize();
    }

    protected override void Update(GameTime gameTime)
    {
        UpTime++;

        ModuleBase.ModuleAction action = _currentModule.Update(gameTime);

        if (_transitionCounter > 0)
        {
            _transitionCounter--;

            if (_transitionCounter == 0)
            {
                // TearClose and FadeOut leave the screen covered, while TearOpen leaves it open.
                // This is set before the callback, so a callback that starts another transition
                // clears it again.
                _screenClosed = _transitionType != TransitionType.TearOpen;
                _transitionEnded?.Invoke();
            }
        }

        if (_shakeCounter > 0)
        {
            _shakeCounter--;
        }

        // Any other action leaves the current module running.
        switch (action)
        {
            case ModuleBase.ModuleAction.Goto:
                _currentModule.Terminate();

                // ByeBye exits without starting a module, and the terminated module stays current
                // until the game closes.
                if (_currentModule.TargetModule == ModuleBase.Modules.ByeBye)
                {
                    Exit();
                }
                else
                {
                    StartNewModule(_currentModule.TargetModule);
                }
                break;

            case ModuleBase.ModuleAction.Test:
                _currentModule.Terminate();
                StartNewModule(ModuleBase.Modules.Test);
                break;

            case ModuleBase.ModuleAction.Exit:
                Exit();
                break;
        }

        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsHelper.SetRenderTarget(GraphicsHelper.BackBuffer);
        GraphicsHelper.Clear(Color.Black);

        _currentModule.Draw(gameTime);

        GraphicsHelper.SetRenderTarget(null);
        GraphicsHelper.Clear(Color.Black);

        int width = GraphicsDevice.PresentationParameters.BackBufferWidth;
        int height = GraphicsDevice.PresentationParameters.BackBufferHeight;
        // For example, amount 0.4, length 20 and counter 10 give 0.4 × 25 × 10 / 20 = 5, so each
        // axis moves by a random amount between -5 and 5. The Math.Max guard stops a length of 0
        // from dividing by zero.
        int shake = (int)(_shakeAmount * 25 * _shakeCounter / Math.Max(1, _shakeLength));
        Point shakeOffset = new Point(Utility.GetRandomInt(-shake, shake), Utility.GetRandomInt(-shake, shake));

        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

        // The buffer is stretched over the whole window. When shaken, the uncovered strip at the
        // edge shows the black from the Clear above.
        GraphicsHelper.Draw(GraphicsHelper.BackBuffer, GraphicsHelper.BackBuffer.Bounds, new Rectangle(shakeOffset.X, shakeOffset.Y, width, height), Color.White);

        // One dark line across the top of each low-resolution pixel row
        if (ConfigHelper.DrawScanlines)
        {
            // For example, Zoom 3 gives a 3-pixel dark line every 6 pixels. Math.Max keeps each
            // line at least 1 pixel tall when the row is under 2 pixels.
            float rowHeight = ConfigHelper.Zoom * 2;

            for (float y = 0; y < height; y += rowHeight)
            {
                GraphicsHelper.DrawRectangle(0, (int)y, width, Math.Max(1, (int)(rowHeight / 2)), true, Color.Black * 0.3F);
            }
        }

        // The overlay is drawn after the scanlines so the curtains cover them; debug text comes
        // after it and stays visible.
        DrawTransition(width, height);

        if (DebugMessage != string.Empty)
        {
            GraphicsHelper.DrawText(Font.Clean, 10, 10, DebugMessage, GraphicsHelper.Alignment.Left, Color.Yellow, 1);
        }

        GraphicsHelper.MainSpriteBatch.End();

        base.Draw(gameTime);
    }

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        ConfigHelper.SaveSettings();
        GraphicsHelper.Terminate();
        SoundHelper.Terminate();

        base.OnExiting(sender, args);
    }

    private void StartNewModule(ModuleBase.Modules module)
    {
        switch (module)
        {
            case ModuleBase.Modules.GameLoop:
                _currentModule = new GameLoop();
                break;
            case ModuleBase.Modules.Test:
                _currentModule = new Test();
                break;
            case ModuleBase.Modules.Complete:
                _currentModule = new Complete();
                break;
            case ModuleBase.Modules.Title:
                _currentModule = new Title();
                break;
            case ModuleBase.Modules.GamePrepare:
                _currentModule = new GamePrepare();
                break;
            default:
                _currentModule = new Load();
                break;
        }

        // A new module always starts uncovered, even when the previous module closed the screen. A
        // transition still counting down keeps running.
        _screenClosed = false;
        _currentModule.GameBase = this;
        _currentModule.Initialise(Content);
    }

    /// <summary>
    /// A tear is two black curtains meeting in the middle, edged with the Transition sheet: they
    /// close over TearClose and part over TearOpen. FadeOut darkens the whole picture.
    /// </summary>
    private void DrawTransition(int width, int height)
    {
        // The share of the screen covered, from 0 to 1.
        float closed = _screenClosed ? 1 : 0;

        if (_transitionCounter > 0)
        {
            // With TRANSITION_LENGTH 30, a counter of 30 gives progress 0 and 15 gives 0.5;
            // TearOpen reverses this, so it starts fully covered.
            float progress = 1 - (float)_transitionCounter / TRANSITION_LENGTH;
            closed = _transitionType == TransitionType.TearOpen ? 1 - progress : progress;
        }

        if (closed == 0)
        {
            return;
        }

        // The type stays FadeOut after the fade ends, so a closed screen is then drawn as solid
        // black.
        if (_transitionType == TransitionType.FadeOut)
        {
            GraphicsHelper.DrawRectangle(0, 0, width, height, true, Color.Black * closed);
        }
        else
        {
            // For example, a width of 800 and closed 0.5 give 400 × 0.5 = 200, so each curtain is
            // 200 pixels wide and 400 pixels stay open in the middle.
            int curtain = (int)(width / 2 * closed);
            Texture2D edge = GraphicsHelper.Transition;

            GraphicsHelper.DrawRectangle(0, 0, curtain, height, true, Color.Black);
            GraphicsHelper.DrawRectangle(width - curtain, 0, curtain, height, true, Color.Black);
            // The edge strip runs along the inner side of the left curtain, and a mirrored copy
            // runs along the inner side of the right one.
            GraphicsHelper.Draw(edge, edge.Bounds, new Rectangle(curtain, 0, edge.Width, height), false, Color.White);
            GraphicsHelper.Draw(edge, edge.Bounds, new Rectangle(width - curtain - edge.Width, 0, edge.Width, height), true, Color.White);
        }
    }
}
