/*
 * Runs the title screen: a stack of text menus for starting a game, changing settings and
 * quitting, plus an about page, a key-redefinition screen, a map-set chooser and a
 * content-download screen, chosen by the TitleState field. Initialise builds the menus and render
 * targets. Update reads input once per tick, changes state and advances every animation counter,
 * and Draw renders the background, border, current sub-screen and masked logo from the values
 * Update left behind. Menu items carry integer commands that the select and left/right handlers
 * switch on, and # tokens that ProcessMenuDescription fills from the current config. Leaving the
 * screen is deferred: selecting play or quit starts a closing transition whose callback sets a
 * flag, and a later Update turns that flag into a Goto.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using Undrium.Components;
using Undrium.Objects;
using static Undrium.Main;

namespace Undrium.Modules;

/// <summary>
/// Title-screen module; menu input and menu drawing both read whichever menu is current in
/// _activeMenus. The background and logo render targets it creates are released in Terminate, and
/// the Refresh methods rebuild targets when the style or buffer size changes.
/// </summary>
public class Title : ModuleBase
{
    #region Constants
    // Menu constants
    private const int _MENUITEM_BACK = 0;
    private const int _MENUITEM_PLAY = 1;
    private const int _MENUITEM_SETTINGS = 2;
    private const int _MENUITEM_REDEFINEKEYS = 3;
    private const int _MENUITEM_GRAPHICS = 4;
    private const int _MENUITEM_SOUND = 5;
    private const int _MENUITEM_OPTIONS = 6;
    private const int _MENUITEM_REALFULLSCREEN = 7;
    private const int _MENUITEM_FAKEFULLSCREEN = 8;
    private const int _MENUITEM_WINDOWED = 9;
    private const int _MENUITEM_STYLE = 10;
    private const int _MENUITEM_SCANLINES = 11;
    private const int _MENUITEM_SOUND_VOLUME = 12;
    private const int _MENUITEM_MUSIC_VOLUME = 13;
    private const int _MENUITEM_GAME_MAPSET = 14;
    private const int _MENUITEM_HELPTEXT = 15;
    private const int _MENUITEM_BACKGROUND = 16;
    private const int _MENUITEM_ABOUT = 17;
    private const int _MENUITEM_CONTROLS = 18;
    private const int _MENUITEM_GAMEPADSENSITIVITY = 19;
    private const int _MENUITEM_EXIT = 20;
    private const int _MENUITEM_EXIT_YES = 21;
    private const int _MENUITEM_UPDATE = 22;
    private const int _MENUITEM_AMBIENT_VOLUME = 23;
    /// <summary>
    /// Target size of the background particle list; Update adds particles only when the count falls
    /// below this value.
    /// </summary>
    private const int _BACKGROUND_PARTICLE_COUNT = 250;

    /// <summary>
    /// Selects which sub-screen Update and Draw handle; Normal and ChooseMap share the same menu
    /// input code.
    /// </summary>
    private TitleState _state;
    /// <summary>
    /// Drives the menu fade-in: it is set to 20 whenever a menu or screen changes, and Update
    /// lowers it by 2 per tick until it reaches 0. Starting at 20 makes the first menu fade in as
    /// well.
    /// </summary>
    private int _menuChangeCounter = 20;
    #endregion

    #region Enums
    /// <summary>
    /// Sub-screens of the title; About, DefineKeys, ChooseMap and DownloadContent also move the
    /// logo up off the top of the screen.
    /// </summary>
    private enum TitleState
    {
        Normal = 0,
        About = 1,
        DefineKeys = 2,
        ChooseMap = 3,
        DownloadContent = 4
    }
    #endregion

    #region Member variables
    // Current screen-state
    // Menu state
    private int _screenCentreX;
    /// <summary>
    /// Vertical centre of the lo-res buffer; Update reassigns it every tick, which is why Draw can
    /// shift it for the quit prompt without the change lasting.
    /// </summary>
    private int _menuPosY;
    /// <summary>
    /// Arrow position for the selected item, computed in Update from _menuPosY, the option index
    /// and _menuItemGap, plus a random jitter of up to ±_cursorWobble.
    /// </summary>
    private float _cursorY;
    private Color _menuColour = Color.White;
    private Color _menuColourInactive = Color.White;
    /// <summary>
    /// Shake amplitude set to 8 on every up or down move and multiplied by 0.85 each tick, dropping
    /// to 0 once below 1: 8, 6.8, 5.78 and so on reach zero after about 13 ticks.
    /// </summary>
    private float _cursorWobble;
    /// <summary>
    /// Phase of the arrows' sideways bob; it grows by 0.1 per tick and wraps at 2π, so one full
    /// swing of ±3 pixels takes about 63 ticks.
    /// </summary>
    private float _cursorWave;
    /// <summary>
    /// Horizontal shake of the map thumbnail, set to 20 when the map set changes and multiplied by
    /// 0.8 per tick until below 1, which takes 14 ticks.
    /// </summary>
    private float _mapSelectWobble;
    /// <summary>
    /// Navigation path through the menus: GoForward enters a submenu, GoBack returns to the
    /// previous one, and a Count of 1 means only the top menu is open.
    /// </summary>
    private MenuList _activeMenus;
    private Menu _menuTop;
    private Menu _menuExit;
    private Menu _menuSettings;
    private Menu _menuGraphics;
    private Menu _menuSound;
    private Menu _menuControls;
    private Menu _menuOptions;
    private Menu _menuGameType;
    /// <summary>
    /// Vertical spacing between menu rows; it opens from 8 to 17 as _menuChangeCounter runs down,
    /// so rows spread apart while they fade in.
    /// </summary>
    private int _menuItemGap;

    // Background
    private RenderTarget2D _background;
    /// <summary>
    /// Phase of the pattern's size pulse; it grows by 0.005 per tick and wraps at 2π, so one pulse
    /// lasts about 1257 ticks.
    /// </summary>
    private float _backgroundSize;
    /// <summary>
    /// Fade-in of the background pattern, raised by 0.01 per tick while below 1, so it is fully
    /// visible after about 100 ticks with the background enabled.
    /// </summary>
    private float _backgroundAlpha;
    /// <summary>
    /// The starting rotation is random, so each new title module shows the pattern at a different
    /// angle; Update adds 0.0002 per tick without wrapping.
    /// </summary>
    private float _backgroundAngle = Utility.GetRandomFloat(0, MathF.PI * 2);

    // About
    private List<string> _aboutText;

    // Define keys
    private int _defineKeysCounter;
    /// <summary>
    /// True while all keys must be released before the next press counts; it is set on entry and
    /// after each accepted key, so one held key cannot fill several controls.
    /// </summary>
    private bool _defineKeysHeld;
    /// <summary>
    /// Keys already taken in this definition pass, used to reject duplicates.
    /// </summary>
    private List<Keys> _usedKeys;
    /// <summary>
    /// Display names of the keys chosen so far; its Count tells Draw which row is being asked for.
    /// </summary>
    private List<string> _controls;
    /// <summary>
    /// Row labels, in the same order as _controlKeys and as the InputType order used in
    /// SetControls.
    /// </summary>
    private readonly List<string> _controlDescription = new()
    {
        "Up/Jump",
        "Down",
        "Left",
        "Right",
        "Fire",
        "Collect/Release"
    };
    /// <summary>
    /// New key for each control, starting from the defaults in ResetControls; each accepted key
    /// overwrites the slot at _defineKeysCounter.
    /// </summary>
    private List<Keys> _controlKeys;
    /// <summary>
    /// Ticks left to show the completed key list before returning to the menu; 0 means definition
    /// is still running, and while it is above 0 no further key is taken.
    /// </summary>
    private int _controlsFinished;
    /// <summary>
    /// Blink counter cycling from 0 to 19; the ? prompt shows while it is below 13, that is for 13
    /// of every 20 ticks.
    /// </summary>
    private int _controlBlink;

    // Exit
    private bool _startGame;
    /// <summary>
    /// Set by the transition callback once quitting is confirmed; Update then returns Goto with
    /// ByeBye as the target.
    /// </summary>
    private bool _exitGame;

    // Choose map
    private List<RenderTarget2D> _mapThumbnails;
    /// <summary>
    /// Starts on the set named by the static MapSelection, so the last choice survives when the
    /// title module is created again.
    /// </summary>
    private int _currentMapSet = MapHelper.MapSets.GetIndexFromName(MapSelection);

    // Download content
    private int _connectionIcon;
    private int _connectionIconTimer;
    private string _currentMapDescription = string.Empty;

    // 'About' page
    private int _aboutOption;

    // Cursor
    private int _cursorOffset = -1;

    // Logo
    private int _logoPosition = 50;
    private int _logoPositionTarget = 50;

    // Start Playing
    private int _musicDelay = 20;

    // Background particles
    private ParticleList _backgroundParticles;
    /// <summary>
    /// Content version text substituted for #CV on the about page; it is read again after a content
    /// update finishes.
    /// </summary>
    private string _contentVersionString = string.Empty;

    // Logo effect
    private RenderTarget2D _logoMask1;
    private RenderTarget2D _logoMask2;
    private RenderTarget2D _logoPattern;
    private RenderTarget2D _logoHighlight;
    /// <summary>
    /// Three bubble layers that RefreshLogoPattern renders into _logoPattern.
    /// </summary>
    private ParticleList _logoParticlesLayer1;
    private ParticleList _logoParticlesLayer2;
    private ParticleList _logoParticlesLayer3;
    /// <summary>
    /// Tick countdowns before each layer spawns its next particle.
    /// </summary>
    private int _logoParticleDelay1;
    private int _logoParticleDelay2;
    private int _logoParticleDelay3;
    /// <summary>
    /// X of the highlight sweep inside the 280-wide logo; it starts to the left of the logo, so the
    /// first sweep enters after a short delay.
    /// </summary>
    private int _logoHighlightPosition = -80;
    #endregion

    #region Public properties
    /// <summary>
    /// Name of the chosen map set; it is public and static, so other modules can read it after the
    /// title closes, and a new title module starts on it.
    /// </summary>
    public static string MapSelection { get; set; } = string.Empty;
    #endregion

    #region Public methods
    /// <summary>
    /// Builds the menus and about text, makes the top menu current, prepares colours, background,
    /// thumbnails, particles and logo masks, then starts the opening transition. All of this has to
    /// be in place before the first Update, which uses these fields straight away.
    /// </summary>
    public override void Initialise(ContentManager content)
    {
        _menuTop = new Menu("TOP", new List<MenuItem>
        {
            new(_MENUITEM_PLAY, "PLAY"),
            new(_MENUITEM_SETTINGS, "SETTINGS"),
            new(_MENUITEM_ABOUT, "ABOUT"),
            new(_MENUITEM_EXIT, "QUIT")
        });

        // Quit confirmation; Update compares the current menu's ID with "EXI" to ignore back
        // buttons here, so the player leaves it through NO.
        _menuExit = new Menu("EXI", new List<MenuItem>
        {
            new(_MENUITEM_EXIT_YES, "YES"),
            new(_MENUITEM_BACK, "NO")
        });

        _menuSettings = new Menu("SET", new List<MenuItem>
        {
            new(_MENUITEM_GRAPHICS, "GRAPHICS"),
            new(_MENUITEM_SOUND, "SOUND"),
            new(_MENUITEM_CONTROLS, "CONTROLS"),
            new(_MENUITEM_OPTIONS, "OPTIONS"),
            new(_MENUITEM_BACK, "BACK")
        });

        // Items with a # token are shown with the current setting at draw time by
        // ProcessMenuDescription, e.g. "SCANLINES  #SCA" appears as "SCANLINES  < ON >".
        _menuGraphics = new Menu("GFX", new List<MenuItem>
        {
            new(_MENUITEM_REALFULLSCREEN, "FULL SCREEN"),
            new(_MENUITEM_FAKEFULLSCREEN, "FULL WINDOW"),
            new(_MENUITEM_WINDOWED, "WINDOW"),
            new(_MENUITEM_STYLE, "STYLE  #STYLE"),
            new(_MENUITEM_SCANLINES, "SCANLINES  #SCA"),
            new(_MENUITEM_BACK, "BACK")
        });

        _menuSound = new Menu("SFX", new List<MenuItem>
        {
            new(_MENUITEM_SOUND_VOLUME, "SOUND  #SVO"),
            new(_MENUITEM_AMBIENT_VOLUME, "AMBIENT SOUND  #AVO"),
            new(_MENUITEM_MUSIC_VOLUME, "MUSIC  #MVO"),
            new(_MENUITEM_BACK, "BACK")
        });

        _menuControls = new Menu("CON", new List<MenuItem> {
            new(_MENUITEM_REDEFINEKEYS, "REDEFINE KEYS"),
            new(_MENUITEM_GAMEPADSENSITIVITY, "GAMEPAD SENSITIVITY  #GPDSNS"),
            new(_MENUITEM_BACK, "BACK")
        });

        _menuOptions = new Menu("OPT", new List<MenuItem>
        {
            new(_MENUITEM_HELPTEXT, "HELP TEXT  #HLP"),
            new(_MENUITEM_BACKGROUND, "BACKGROUNDS  #BCK"),
            new(_MENUITEM_UPDATE, "CONTENT UPDATE"),
            new(_MENUITEM_BACK, "BACK")
        });

        // Used in the ChooseMap state; its first item shows the selected map set's title, which
        // left and right cycle.
        _menuGameType = new Menu("GAM", new List<MenuItem>
        {
            new(_MENUITEM_GAME_MAPSET, "#MAPSET"),
            new(_MENUITEM_BACK, "BACK")
        });

        // Entries 0 to 6 form the first about page and entries 7 to 13 the second; #CV is replaced
        // at draw time with _contentVersionString.
        _aboutText = new List<string>
        {
            $"UNDRIUM VERSION {Utility.SoftwareVersion}.{Utility.SoftwareRevision}",
            "CONTENT VERSION #CV",
            "CODING, GRAPHICS AND",
            "MUSIC BY ALEX MORGAN",
            "LOGO BY SAM TAYLOR",
            "TESTED BY CHRIS WALKER",
            "THIS GAME IS FREEWARE",
            "DIAGNOSTICS",
            FileHelper.GetContentFolder(),
            FileHelper.GetMapsFolder(),
            ConfigHelper.SettingsFilename,
            FileHelper.GetLogFolder(),
            FileHelper.GetDiagnosticsFolder(),
            "",
            ""
        };

        // Setup initial state
        _activeMenus = new MenuList();
        // The top menu alone in the list is the root: Update opens the quit prompt on back from
        // here instead of going back.
        _activeMenus.Add(_menuTop);

        AnimationHelper.Initialise(content);
        RefreshColours();
        // The background and thumbnails are render targets built from the current style; the style
        // menu items call these same refresh methods again.
        RefreshBackgroundImage();
        RefreshMapThumbnails();

        // Setup background particles
        _backgroundParticles = new ParticleList();

        // Runs 249 times and each call adds two particles, so the list starts with 498; Update
        // adds more only once the count falls below 250.
        for (int x = 0; x < _BACKGROUND_PARTICLE_COUNT - 1; x++)
        {
            AddBackgroundParticle();
        }

        // Setup logo render-targets
        _logoParticlesLayer1 = new ParticleList();
        _logoParticlesLayer2 = new ParticleList();
        _logoParticlesLayer3 = new ParticleList();

        // The mask targets are filled once here because their content never changes; each fill
        // sets the target, clears it to transparent, draws, then sets the target back to null so
        // later drawing goes to GraphicsHelper's default target.
        _logoMask1 = GraphicsHelper.CreateRenderTarget(280, 80);
        _logoMask2 = GraphicsHelper.CreateRenderTarget(280, 80);
        _logoPattern = GraphicsHelper.CreateRenderTarget(280, 80);
        _logoHighlight = GraphicsHelper.CreateRenderTarget(280, 80);

        GraphicsHelper.SetRenderTarget(_logoMask1);
        GraphicsHelper.Clear(Color.Transparent);

        GraphicsHelper.MainSpriteBatch.Begin();
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.LogoMask1, 0, 0, 0.5f, Color.White);
        GraphicsHelper.MainSpriteBatch.End();

        GraphicsHelper.SetRenderTarget(null);

        GraphicsHelper.SetRenderTarget(_logoMask2);
        GraphicsHelper.Clear(Color.Transparent);

        GraphicsHelper.MainSpriteBatch.Begin();
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.LogoMask2, 0, 0, 0.5f, Color.White);
        GraphicsHelper.MainSpriteBatch.End();

        GraphicsHelper.SetRenderTarget(null);

        // Start the screen-fade-in
        _contentVersionString = Utility.GetContentVersion().ToString();
        // Update ignores menu input while this transition runs, since input handling checks
        // IsTransitioning first.
        StartScreenTransition(TransitionType.TearOpen);

        // Pre-process the menu for any OS-specific modifications
        if (PlatformHelper.OSType == PlatformHelper.OS.MacOSX)
        {
            // Removes the item at index 2 of the options menu, CONTENT UPDATE, on macOS; it is
            // removed by position, so reordering _menuOptions changes which item goes.
            _menuOptions.Items.RemoveAt(2);
        }

        base.Initialise(content);
    }

    /// <summary>
    /// Releases the background and logo render targets and nulls each field, so a second call does
    /// nothing.
    /// </summary>
    public override void Terminate()
    {
        if (_background is not null)
        {
            _background.Dispose();
            _background = null;
        }

        if (_logoMask1 is not null)
        {
            _logoMask1.Dispose();
            _logoMask1 = null;
        }

        if (_logoMask2 is not null)
        {
            _logoMask2.Dispose();
            _logoMask2 = null;
        }

        if (_logoPattern is not null)
        {
            _logoPattern.Dispose();
            _logoPattern = null;
        }

        if (_logoHighlight is not null)
        {
            _logoHighlight.Dispose();
            _logoHighlight = null;
        }
    }

    /// <summary>
    /// Runs once per tick: refreshes input, handles input for the current state unless a screen
    /// transition is running, then advances all timers and animations whatever the state, and
    /// finally turns the start or exit flags into a Goto. The result stays Continue unless one of
    /// those flags is set.
    /// </summary>
    public override ModuleAction Update(GameTime gameTime)
    {
        ModuleAction result = ModuleAction.Continue;

        // Input must be refreshed before any CheckInput or PressedKeys read this tick.
        Utility.Input.RefreshState();

        if (!IsTransitioning)
        {
            switch (_state)
            {
                // The map chooser uses the same menu code because _menuGameType is just another
                // menu in _activeMenus.
                case TitleState.Normal:
                case TitleState.ChooseMap:
                    // Despite its name, set for any request to go back: a back button here, or the
                    // BACK or NO item via ProcessMenuSelect.
                    bool finishedChoosingMap = false;

                    // Back buttons count only outside the quit prompt, which can be left only by
                    // choosing NO. Where a back request leads is decided after the other inputs
                    // have been checked.
                    if (Utility.Input.CheckInput(InputType.MenuBack, false) || Utility.Input.CheckInput(InputType.KeyboardFire2, false) || Utility.Input.CheckInput(InputType.GamePadFireB, false) || Utility.Input.CheckInput(InputType.GamePadFireX, false) || Utility.Input.CheckInput(InputType.GamePadFireY, false))

                        if (_activeMenus.Current.ID != "EXI")
                        {
                            _cursorOffset = -1;

                            SoundHelper.PlaySound(SoundHelper.SFX.Land);

                            finishedChoosingMap = true;
                        }

                    // Select, up, down, left and right are tested in this order as exclusive
                    // branches, so only one runs per tick; each resets _cursorOffset because the
                    // highlighted text or its width may change.
                    if (Utility.Input.CheckInput(InputType.KeyboardFire1, false) || Utility.Input.CheckInput(InputType.GamePadFireA, false) || Utility.Input.CheckInput(InputType.Spacebar, false) || Utility.Input.CheckInput(InputType.Enter, false))
                    {
                        _cursorOffset = -1;
                        (result, finishedChoosingMap) = ProcessMenuSelect();
                    }
                    else if (Utility.Input.CheckInput(InputType.KeyboardUp, false) || Utility.Input.CheckInput(InputType.GamePadUp, false) || Utility.Input.CheckInput(InputType.CursorUp, false))
                    {
                        _activeMenus.Current.PreviousOption();

                        // Shakes the arrows for a few ticks after the selection moves.
                        _cursorWobble = 8;
                        _cursorOffset = -1;

                        SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                    }
                    else if (Utility.Input.CheckInput(InputType.KeyboardDown, false) || Utility.Input.CheckInput(InputType.GamePadDown, false) || Utility.Input.CheckInput(InputType.CursorDown, false))
                    {
                        _activeMenus.Current.NextOption();

                        _cursorWobble = 8;
                        _cursorOffset = -1;

                        SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                    }
                    else if (Utility.Input.CheckInput(InputType.KeyboardLeft, false) || Utility.Input.CheckInput(InputType.GamePadLeft, false) || Utility.Input.CheckInput(InputType.CursorLeft, false))
                    {
                        ProcessMenuLeftClick();

                        _cursorOffset = -1;
                    }
                    else if (Utility.Input.CheckInput(InputType.KeyboardRight, false) || Utility.Input.CheckInput(InputType.GamePadRight, false) || Utility.Input.CheckInput(InputType.CursorRight, false))
                    {
                        ProcessMenuRightClick();

                        _cursorOffset = -1;
                    }

                    // With only the top menu open, back pushes the quit prompt; otherwise it pops
                    // one menu. The state returns to Normal either way, which is how leaving the
                    // game-type menu ends ChooseMap.
                    if (finishedChoosingMap)
                    {
                        if (_activeMenus.Count == 1)
                        {
                            _activeMenus.GoForward(_menuExit);
                            _menuChangeCounter = 20;
                        }
                        else
                        {
                            _activeMenus.GoBack();
                            _menuChangeCounter = 20;
                        }

                        _state = TitleState.Normal;
                    }

                    break;
                // About page: any select or back button closes it; left and right go through the
                // menu handlers, which see the current option as ABOUT and flip the page.
                case TitleState.About:
                    if (Utility.Input.CheckInput(InputType.Back, false) || Utility.Input.CheckInput(InputType.MenuBack, false) || Utility.Input.CheckInput(InputType.Enter, false) || Utility.Input.CheckInput(InputType.Spacebar, false) || Utility.Input.CheckInput(InputType.KeyboardFire1, false) || Utility.Input.CheckInput(InputType.KeyboardFire2, false) || Utility.Input.CheckInput(InputType.GamePadFireA, false) || Utility.Input.CheckInput(InputType.GamePadFireB, false) || Utility.Input.CheckInput(InputType.GamePadFireX, false) || Utility.Input.CheckInput(InputType.GamePadFireY, false))
                    {
                        SoundHelper.PlaySound(SoundHelper.SFX.Land);

                        // The top menu stays current with ABOUT highlighted, so closing the page
                        // returns to the same place.
                        _state = TitleState.Normal;
                        _menuChangeCounter = 20;
                    }
                    else if (Utility.Input.CheckInput(InputType.KeyboardLeft, false) || Utility.Input.CheckInput(InputType.GamePadLeft, false) || Utility.Input.CheckInput(InputType.CursorLeft, false))
                    {
                        ProcessMenuLeftClick();
                    }
                    else if (Utility.Input.CheckInput(InputType.KeyboardRight, false) || Utility.Input.CheckInput(InputType.GamePadRight, false) || Utility.Input.CheckInput(InputType.CursorRight, false))
                    {
                        ProcessMenuRightClick();
                    }

                    break;
                // Key definition takes one key at a time: all keys must be released between
                // presses, and a tick with two or more keys down is ignored.
                case TitleState.DefineKeys:
                    if (_defineKeysHeld)
                    {
                        // Waits until no key at all is down, not only the last key accepted.
                        if (Utility.Input.PressedKeys.Length == 0)
                        {
                            _defineKeysHeld = false;
                        }
                    }
                    else if (_controlsFinished == 0)
                    {
                        if (Utility.Input.PressedKeys.Length == 1)
                        {
                            // The back input cancels definition without calling SetControls, so
                            // keys chosen so far are discarded and the previous bindings stay.
                            if (Utility.Input.CheckInput(InputType.MenuBack, false))
                            {
                                SoundHelper.PlaySound(SoundHelper.SFX.Land);
                                _state = TitleState.Normal;
                                _menuChangeCounter = 20;
                            }
                            else
                            {
                                Keys selectedKey = Utility.Input.PressedKeys[0];

                                // A key already used for an earlier control, or one IsKeyValid
                                // rejects, plays the reject sound and leaves the counter
                                // unchanged.
                                if (_usedKeys.Contains(selectedKey) || !Utility.Input.IsKeyValid(selectedKey))
                                {
                                    SoundHelper.PlaySound(SoundHelper.SFX.Reject);
                                }
                                else
                                {
                                    // The key fills the slot for the control being asked for;
                                    // adding its name to _controls makes Draw move the prompt to
                                    // the next row.
                                    _controlKeys[_defineKeysCounter] = selectedKey;
                                    _usedKeys.Add(selectedKey);
                                    _controls.Add(Utility.Input.GetKeyDescription(selectedKey));

                                    _defineKeysCounter++;
                                    _defineKeysHeld = true;

                                    SoundHelper.PlaySound(SoundHelper.SFX.Land);

                                    // After the sixth key the bindings are applied at once, and
                                    // _controlsFinished keeps the finished list on screen for 100
                                    // ticks before Update returns to the menu.
                                    if (_defineKeysCounter == 6)
                                    {
                                        _controlsFinished = 100;
                                        SetControls();
                                    }
                                }
                            }
                        }
                    }

                    break;
            }
        }

        // Runs every tick, transition or not; while it is above 0 the DefineKeys input branch
        // takes no keys.
        if (_controlsFinished > 0)
        {
            _controlsFinished--;

            if (_controlsFinished == 0)
            {
                // The controls menu is still current in _activeMenus, so the player returns to the
                // menu where REDEFINE KEYS was chosen.
                _state = TitleState.Normal;
                _menuChangeCounter = 20;
            }
        }

        if (_state == TitleState.DefineKeys)
        {
            _controlBlink++;

            if (_controlBlink == 20)
            {
                _controlBlink = 0;
            }
        }

        // Fade trace: on the tick the counter is 20 it drops to 18 and the gap becomes 17 - 9 = 8;
        // each later tick adds 1, reaching 17 when the counter hits 0, ten ticks after the change.
        // Draw's fadeAmount rises from 0.1 to 1 over the same ticks.
        if (_menuChangeCounter == 20)
        {
            _menuItemGap = 17;
        }

        if (_menuChangeCounter > 0)
        {
            _menuChangeCounter -= 2;

            _menuItemGap = 17 - (_menuChangeCounter / 2);
        }

        if (_cursorWobble > 0)
        {
            _cursorWobble *= 0.85f;

            if (_cursorWobble < 1)
            {
                _cursorWobble = 0;
            }
        }

        _cursorWave += 0.1f;

        if (_cursorWave > Math.PI * 2)
        {
            _cursorWave -= MathF.PI * 2;
        }

        if (_mapSelectWobble > 0)
        {
            _mapSelectWobble *= 0.8f;

            if (_mapSelectWobble < 1)
            {
                _mapSelectWobble = 0;
            }
        }

        // The layout centre is recomputed every tick from the lo-res buffer, so a resize moves the
        // menu with no extra handling, and Draw's one-frame shift of _menuPosY is undone here.
        _screenCentreX = GraphicsHelper.LoResBufferWidth / 2;
        _menuPosY = GraphicsHelper.LoResBufferHeight / 2;

        // Example: option 2 with a gap of 17 and a centre of 180 puts the arrows at y 214 ±
        // wobble; the menu text rows are drawn 7 pixels lower, starting at _menuPosY + 7.
        _cursorY = _menuPosY + (_activeMenus.Current.CurrentOption * _menuItemGap)
                             + Utility.GetRandomFloat(-_cursorWobble, _cursorWobble);

        // Background animation and resize handling advance only while the background is enabled;
        // the particles below update either way.
        if (ConfigHelper.DrawBackground)
        {
            // After a resize the background target is rebuilt at the new BufferWidth; the flag is
            // cleared here so this happens once per resize.
            if (GraphicsHelper.ResizeIndicator)
            {
                GraphicsHelper.ResizeIndicator = false;
                RefreshBackgroundImage();
            }

            _backgroundSize += 0.005f;
            if (_backgroundSize > Math.PI * 2)
            {
                _backgroundSize -= MathF.PI * 2;
            }

            _backgroundAngle += 0.0002f;

            if (_backgroundAlpha < 1)
            {
                _backgroundAlpha += 0.01f;
            }
        }

        // Tops the list back up once particles have expired; Count is read again on every pass and
        // each call adds two particles.
        if (_backgroundParticles.Count < _BACKGROUND_PARTICLE_COUNT)
        {
            for (int x = 0; x < _BACKGROUND_PARTICLE_COUNT - _backgroundParticles.Count; x++)
            {
                AddBackgroundParticle();
            }
        }

        _backgroundParticles.Update(true);

        // The logo layers are rendered into their targets here in Update, so Draw only composites
        // them.
        RefreshLogoPattern();

        if (_cursorOffset == -1)
        {
            // Measures the highlighted item's text after token substitution; e.g. a width of 100
            // gives an offset of 25 + 100 / 4 = 50, putting the right arrow 50 pixels right of
            // centre and the left arrow 74 to the left.
            _cursorOffset = 25 + (GraphicsHelper.MeasureString(Font.Game, ProcessMenuDescription(_activeMenus.Current.Items[_activeMenus.Current.CurrentOption].Description))
                / 4);
        }

        // Sub-screens move the logo up to -90; the menu brings it back to 50. Going from 50 to -90
        // takes seven 20-pixel steps.
        if ((_state == TitleState.About) || (_state == TitleState.DefineKeys) || (_state == TitleState.ChooseMap) || (_state == TitleState.DownloadContent))
        {
            _logoPositionTarget = -90;
        }
        else
        {
            _logoPositionTarget = 50;
        }

        if (_logoPosition < _logoPositionTarget)
        {
            _logoPosition += 20;
        }

        if (_logoPosition > _logoPositionTarget)
        {
            _logoPosition -= 20;
        }

        if (_startGame)
        {
            // The song is stopped before the switch to GamePrepare.
            SoundHelper.StopSong();
            result = ModuleAction.Goto;
            TargetModule = Modules.GamePrepare;
        }

        // While the update runs its state is polled each tick; when UpdateHelper reports Finished
        // the screen returns to the menu, and the version text and thumbnails are rebuilt to pick
        // up any new content version and map sets.
        if (_state == TitleState.DownloadContent)
        {
            _connectionIconTimer++;

            // Advances the hourglass frame every 4 updates, cycling through six frames (0 to 5).
            // Draw adds the frame to Connection1, so those six graphics must be
            // consecutive.
            if (_connectionIconTimer == 4)
            {
                _connectionIconTimer = 0;

                _connectionIcon++;

                if (_connectionIcon == 6)
                {
                    _connectionIcon = 0;
                }
            }

            if (UpdateHelper.State == UpdateHelper.UpdateState.Finished)
            {
                _state = TitleState.Normal;

                _contentVersionString = Utility.GetContentVersion().ToString();

                RefreshMapThumbnails();
            }
        }

        // Title music starts 20 ticks after the module is created.
        if (_musicDelay > 0)
        {
            _musicDelay--;

            if (_musicDelay == 0)
            {
                SoundHelper.PlaySong(SoundHelper.Music.Title);
            }
        }

        if (_exitGame)
        {
            // The song is stopped before the switch to ByeBye.
            SoundHelper.StopSong();
            result = ModuleAction.Goto;
            TargetModule = Modules.ByeBye;
        }

        return result;
    }

    /// <summary>
    /// Draws in layers: the optional rotating pattern and particles, the frame border, the content
    /// for the current state, then the logo and its two masked effect layers on top. It relies on
    /// the positions and counters Update computed.
    /// </summary>
    public override void Draw(GameTime gameTime)
    {
        // 0 on the tick a change starts and 1 once _menuChangeCounter reaches 0; menu text and
        // arrows are multiplied by it.
        float fadeAmount = (float)(20 - _menuChangeCounter) / 20;

        if (ConfigHelper.DrawBackground)
        {
            // LinearWrap sampling smooths the scaled, rotated pattern. Three passes draw it offset
            // by +3 and -2 pixels in shadow and highlight colours beneath the main colour, all
            // rotated about the buffer centre and faded in by _backgroundAlpha. With BufferWidth
            // 800 each side is 600 + 800 ± 200, pulsing between 1200 and 1600.
            GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap);

            GraphicsHelper.Clear(GraphicsHelper.GetColourSetting(ColourSetting.MenuBackground));

            GraphicsHelper.DrawRotated(_background, new Rectangle(0, 0, _background.Width, _background.Width),
                new Rectangle(GraphicsHelper.BufferWidth / 2 + 3, GraphicsHelper.BufferHeight / 2 + 3,
                    600 + (int)(_background.Width + (Math.Sin(_backgroundSize) * 200)),
                    600 + (int)(_background.Height + (Math.Sin(_backgroundSize) * 200))),
                GraphicsHelper.GetColourSetting(ColourSetting.MenuPatternShadow) * _backgroundAlpha, _backgroundAngle,
                new Vector2(_background.Width / 2, _background.Height / 2));

            GraphicsHelper.DrawRotated(_background, new Rectangle(0, 0, _background.Width, _background.Width),
                new Rectangle(GraphicsHelper.BufferWidth / 2 - 2, GraphicsHelper.BufferHeight / 2 - 2,
                    600 + (int)(_background.Width + (Math.Sin(_backgroundSize) * 200)),
                    600 + (int)(_background.Height + (Math.Sin(_backgroundSize) * 200))),
                GraphicsHelper.GetColourSetting(ColourSetting.MenuPatternHighlight) * _backgroundAlpha, _backgroundAngle,
                new Vector2(_background.Width / 2, _background.Height / 2));

            GraphicsHelper.DrawRotated(_background, new Rectangle(0, 0, _background.Width, _background.Width),
                new Rectangle(GraphicsHelper.BufferWidth / 2, GraphicsHelper.BufferHeight / 2,
                    600 + (int)(_background.Width + (Math.Sin(_backgroundSize) * 200)),
                    600 + (int)(_background.Height + (Math.Sin(_backgroundSize) * 200))),
                GraphicsHelper.GetColourSetting(ColourSetting.MenuPattern) * _backgroundAlpha, _backgroundAngle,
                new Vector2(_background.Width / 2, _background.Height / 2));

            GraphicsHelper.MainSpriteBatch.End();

            _backgroundParticles.Draw(_menuColour);
        }

        // Border in lo-res coordinates: corner pieces 4 pixels in from each edge, and pieces
        // either side of the middle of the top and bottom edges.
        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_1, 4, 4);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_1, GraphicsHelper.LoResBufferWidth - 52, 4);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_1, 4, GraphicsHelper.LoResBufferHeight - 52);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_1, GraphicsHelper.LoResBufferWidth - 52, GraphicsHelper.LoResBufferHeight - 52);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_3, GraphicsHelper.LoResBufferWidth / 2, 4);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_3, GraphicsHelper.LoResBufferWidth / 2 - 24, 4);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_3, GraphicsHelper.LoResBufferWidth / 2, GraphicsHelper.LoResBufferHeight - 20);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_3, GraphicsHelper.LoResBufferWidth / 2 - 24, GraphicsHelper.LoResBufferHeight - 20);

        // Horizontal edge tiles every 16 pixels from 52 toward the middle, mirrored on the right;
        // the end caps go where the loop stops. With width 640: tiles at 52, 68, 84, 100, 116, the
        // loop exits at 132, and the caps sit at 132 and 640 - 24 - 132 = 484.
        int xPos = 0;

        for (xPos = 52; xPos < (GraphicsHelper.LoResBufferWidth / 2) - 192; xPos += 16)
        {
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_2, xPos, 4);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_2, xPos, GraphicsHelper.LoResBufferHeight - 20);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_2, GraphicsHelper.LoResBufferWidth - 16 - xPos, 4);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_2, GraphicsHelper.LoResBufferWidth - 16 - xPos, GraphicsHelper.LoResBufferHeight - 20);
        }

        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_3, xPos, 4);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_3, xPos, GraphicsHelper.LoResBufferHeight - 20);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_3, GraphicsHelper.LoResBufferWidth - 24 - xPos, 4);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_3, GraphicsHelper.LoResBufferWidth - 24 - xPos, GraphicsHelper.LoResBufferHeight - 20);

        // Same for the side edges: with height 360 the limit is 180 - 92 = 88, giving tiles at 52,
        // 68, 84 and caps at 100 and 360 - 24 - 100 = 236.
        int yPos = 0;

        for (yPos = 52; yPos < (GraphicsHelper.LoResBufferHeight / 2) - 92; yPos += 16)
        {
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_4, 4, yPos);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_4, GraphicsHelper.LoResBufferWidth - 20, yPos);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_4, 4, GraphicsHelper.LoResBufferHeight - 16 - yPos);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_4, GraphicsHelper.LoResBufferWidth - 20, GraphicsHelper.LoResBufferHeight - 16 - yPos);
        }

        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_5, 4, yPos);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_5, GraphicsHelper.LoResBufferWidth - 20, yPos);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_5, 4, GraphicsHelper.LoResBufferHeight - 24 - yPos);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_5, GraphicsHelper.LoResBufferWidth - 20, GraphicsHelper.LoResBufferHeight - 24 - yPos);

        switch (_state)
        {
            case TitleState.Normal:
                int currentMenuY = _menuPosY + 7;
                int confirmYOffset = 0;
                // The quit prompt adds a heading; _menuPosY is shifted only for this frame since
                // Update resets it, and the items and arrows are pushed down 30 pixels through
                // confirmYOffset.
                if (ReferenceEquals(_activeMenus.Current, _menuExit))
                {
                    _menuPosY += 10;
                    GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, _menuPosY, "ARE YOU SURE?",
                        alignment: GraphicsHelper.Alignment.Centre, colour: _menuColourInactive * fadeAmount);
                    confirmYOffset = 30;
                }

                // The selected item is drawn in the active colour and the others in the inactive
                // one; rows are spaced by _menuItemGap, so they spread while fading in.
                for (int menuItem = 0; menuItem < _activeMenus.Current.Items.Count; menuItem++)
                {
                    MenuItem currentMenu = _activeMenus.Current.Items[menuItem];

                    if (_activeMenus.Current.CurrentOption == menuItem)
                    {
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, currentMenuY + confirmYOffset,
                            ProcessMenuDescription(currentMenu.Description),
                            alignment: GraphicsHelper.Alignment.Centre, colour: _menuColour * fadeAmount);
                    }
                    else
                    {
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, currentMenuY + confirmYOffset,
                            ProcessMenuDescription(currentMenu.Description),
                            alignment: GraphicsHelper.Alignment.Centre, colour: _menuColourInactive * fadeAmount);
                    }

                    currentMenuY += _menuItemGap;
                }

                // Each arrow is drawn twice, a black copy 2 pixels lower as a shadow and then a
                // white one; the sine term moves both arrows inward and outward in step.
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowLeft,
                    (int)(_screenCentreX - 24 - _cursorOffset + Math.Sin(_cursorWave) * 3), (int)_cursorY + confirmYOffset + 2,
                    colour: Color.Black * fadeAmount);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowRight,
                    (int)(_screenCentreX + _cursorOffset - Math.Sin(_cursorWave) * 3), (int)_cursorY + confirmYOffset + 2,
                    colour: Color.Black * fadeAmount);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowLeft,
                    (int)(_screenCentreX - 24 - _cursorOffset + Math.Sin(_cursorWave) * 3), (int)_cursorY + confirmYOffset,
                    colour: Color.White * fadeAmount);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowRight,
                    (int)(_screenCentreX + _cursorOffset - Math.Sin(_cursorWave) * 3), (int)_cursorY + confirmYOffset,
                    colour: Color.White * fadeAmount);
                break;
            // Page 0 uses the Game15 font and page 1 the Game font; after the logo graphic each
            // page draws seven entries, starting 30 pixels above the menu centre.
            case TitleState.About:
                int aboutY = _menuPosY - 90;

                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.SelreLixLogoRecoloured,
                    GraphicsHelper.LoResBufferWidth / 2 - 40, aboutY, colour: Color.White * fadeAmount);
                aboutY += 60;

                for (int stringIndex = 0; stringIndex < 7; stringIndex++)
                {
                    GraphicsHelper.DrawTextLoRes(_aboutOption == 0 ? Font.Game15 : Font.Game, _screenCentreX, aboutY,
                        _aboutText[stringIndex + (_aboutOption * 7)].Replace("#CV", _contentVersionString), alignment: GraphicsHelper.Alignment.Centre,
                        colour: _menuColour *fadeAmount);
                    aboutY += _menuItemGap;
                }

                break;
            // Rows are 16 pixels apart: controls already chosen show their key, the row equal to
            // _controls.Count shows a blinking ?, and later rows show a dim ?. Labels are
            // right-aligned and values left-aligned either side of the centre.
            case TitleState.DefineKeys:
                int keysY = 60;

                GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, _menuPosY - keysY, "SELECT YOUR NEW CONTROLS",
                    alignment: GraphicsHelper.Alignment.Centre, colour: _menuColour * fadeAmount);

                keysY -= 30;

                for (int x = 0; x < 6; x++)
                {
                    if (_controls.Count == x)
                    {
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX + 3, _menuPosY - keysY + (x * 16),
                            _controlDescription[x] + " -", alignment: GraphicsHelper.Alignment.Right,
                            colour: _menuColourInactive * fadeAmount);
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX + 8, _menuPosY - keysY + (x * 16),
                            _controlBlink < 13 ? "?" : "", alignment: GraphicsHelper.Alignment.Left, colour: _menuColour * fadeAmount);
                    }
                    else if (_controls.Count > x)
                    {
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX + 3, _menuPosY - keysY + (x * 16),
                            _controlDescription[x] + " -", alignment: GraphicsHelper.Alignment.Right, colour: _menuColour * fadeAmount);
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX + 8, _menuPosY - keysY + (x * 16), _controls[x],
                            alignment: GraphicsHelper.Alignment.Left, colour: _menuColour * fadeAmount);
                    }
                    else
                    {
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX + 3, _menuPosY - keysY + (x * 16),
                            _controlDescription[x] + " -", alignment: GraphicsHelper.Alignment.Right,
                            colour: _menuColourInactive * fadeAmount);
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX + 8, _menuPosY - keysY + (x * 16), "?",
                            alignment: GraphicsHelper.Alignment.Left, colour: _menuColourInactive * fadeAmount);
                    }
                }

                break;
            case TitleState.ChooseMap:
                GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, 60, "SELECT GAME TYPE THEN PRESS FIRE TO BEGIN",
                    alignment: GraphicsHelper.Alignment.Centre, colour: _menuColour * fadeAmount);

                // The 100 × 75 image is scaled to 200 × 150, with a black copy 5 pixels right and
                // down. The rectangle starts at twice the lo-res centre minus 100, so its middle
                // sits at 2 × _screenCentreX, the same doubled coordinates the logo layers use.
                int thumbX =
                    _screenCentreX * 2 - 100 + (int)Utility.GetRandomFloat(-_mapSelectWobble, _mapSelectWobble);

                GraphicsHelper.Draw(_mapThumbnails[_currentMapSet], new Rectangle(0, 0, 100, 75),
                    new Rectangle(thumbX + 5, 175, 200, 150), Color.Black);
                GraphicsHelper.Draw(_mapThumbnails[_currentMapSet], new Rectangle(0, 0, 100, 75),
                    new Rectangle(thumbX, 170, 200, 150), Color.White);

                GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, 175,
                    "AUTHOR: " + MapHelper.MapSets[_currentMapSet].Author, alignment: GraphicsHelper.Alignment.Centre,
                    colour: _menuColourInactive * fadeAmount);
                GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, 190,
                    "BEST TIME: " + ScoreHelper.GetScoreString(MapHelper.MapSets[_currentMapSet].Name),
                    alignment: GraphicsHelper.Alignment.Centre, colour: _menuColourInactive * fadeAmount);

                // The menu and arrows are drawn 60 pixels lower than in the Normal state.
                int menuY = _menuPosY + 7;
                int menuHeight = 60;

                for (int menuItem = 0; menuItem < _activeMenus.Current.Items.Count; menuItem++)
                {
                    MenuItem currentMenu = _activeMenus.Current.Items[menuItem];

                    if (_activeMenus.Current.CurrentOption == menuItem)
                    {
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, menuY + menuHeight,
                            ProcessMenuDescription(currentMenu.Description),
                            alignment: GraphicsHelper.Alignment.Centre, colour: _menuColour * fadeAmount);
                    }
                    else
                    {
                        GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, menuY + menuHeight,
                            ProcessMenuDescription(currentMenu.Description),
                            alignment: GraphicsHelper.Alignment.Centre, colour: _menuColourInactive * fadeAmount);
                    }

                    menuY += _menuItemGap;
                }

                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowLeft,
                    (int)(_screenCentreX - 24 - _cursorOffset + Math.Sin(_cursorWave) * 3), (int)_cursorY + menuHeight + 2,
                    colour: Color.Black * fadeAmount);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowRight,
                    (int)(_screenCentreX + _cursorOffset - Math.Sin(_cursorWave) * 3), (int)_cursorY + menuHeight + 2,
                    colour: Color.Black * fadeAmount);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowLeft,
                    (int)(_screenCentreX - 24 - _cursorOffset + Math.Sin(_cursorWave) * 3), (int)_cursorY + menuHeight,
                    colour: Color.White * fadeAmount);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowRight,
                    (int)(_screenCentreX + _cursorOffset - Math.Sin(_cursorWave) * 3), (int)_cursorY + menuHeight,
                    colour: Color.White * fadeAmount);
                break;
            case TitleState.DownloadContent:
                // Nothing is drawn once UpdateHelper reports Finished. Otherwise the OK icon shows
                // for no updates or a completed install, the fail icon for the four error states,
                // the animated frame for anything else, with StateDescription beneath.
                if (UpdateHelper.State != UpdateHelper.UpdateState.Finished)
                {
                    if ((UpdateHelper.State == UpdateHelper.UpdateState.NoUpdates) ||
                        (UpdateHelper.State == UpdateHelper.UpdateState.InstallationComplete))
                    {
                        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.ConnectionOK,
                            _screenCentreX - 16, _menuPosY - 24);
                    }
                    else if ((UpdateHelper.State == UpdateHelper.UpdateState.ConnectionError) ||
                             (UpdateHelper.State == UpdateHelper.UpdateState.DownloadFailed) ||
                             (UpdateHelper.State == UpdateHelper.UpdateState.InstallFailed) ||
                             (UpdateHelper.State == UpdateHelper.UpdateState.ServerError))
                    {
                        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.ConnectionFail,
                            _screenCentreX - 16, _menuPosY - 24);
                    }
                    else
                    {
                        GraphicsHelper.DrawMiscGraphic(
                            (GraphicsHelper.MiscGraphic)((int)GraphicsHelper.MiscGraphic.Connection1 +
                                                         _connectionIcon), _screenCentreX - 12, _menuPosY - 20);
                    }

                    GraphicsHelper.DrawTextLoRes(Font.Game, _screenCentreX, _menuPosY + 20,
                        UpdateHelper.StateDescription,
                        alignment: GraphicsHelper.Alignment.Centre, colour: _menuColour * fadeAmount);
                }

                break;
        }

        GraphicsHelper.MainSpriteBatch.End();

        // The logo is 280 wide at lo-res widths of 400 or more and shrinks by the shortfall below
        // that, e.g. width 360 gives 240 and a zoom of 240 / 280 ≈ 0.857; point sampling is used
        // only at zoom 1, and linear filtering when scaled.
        int logoWidth = 280;
        if (GraphicsHelper.LoResBufferWidth < 400)
            logoWidth -= 400 - GraphicsHelper.LoResBufferWidth;

        float logoZoom = logoWidth / 280.0f;

        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
            logoZoom == 1 ? SamplerState.PointClamp : SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullNone);

        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.Logo,
            GraphicsHelper.LoResBufferWidth / 2 - (logoWidth / 2), _logoPosition, zoom: logoZoom);

        GraphicsHelper.MainSpriteBatch.End();

        // With Deferred sorting the effect is applied when End flushes the batch, so each pass's
        // mask must stay set until its End; that is why the second mask is set only after the
        // first End.
        GraphicsHelper.MaskShader.Parameters["Mask"].SetValue(_logoMask1);

        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, GraphicsHelper.MaskShader);

        // The effect layers use doubled coordinates: at lo-res width 400 the logo is drawn at x
        // 60, 280 wide, and this layer at x 120, 560 wide, with y at twice _logoPosition, so the
        // two line up. Only the 280 × 80 region of the target is sampled.
        GraphicsHelper.MainSpriteBatch.Draw(_logoPattern,
            new Rectangle(GraphicsHelper.LoResBufferWidth - logoWidth, _logoPosition * 2,
                (int)(560.0f * logoZoom), (int)(160.0f * logoZoom)),
            new Rectangle?(new Rectangle(0, 0, 280, 80)), Color.White);

        GraphicsHelper.MainSpriteBatch.End();

        GraphicsHelper.MaskShader.Parameters["Mask"].SetValue(_logoMask2);

        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, GraphicsHelper.MaskShader);

        GraphicsHelper.MainSpriteBatch.Draw(_logoHighlight,
            new Rectangle(GraphicsHelper.LoResBufferWidth - logoWidth, _logoPosition * 2,
                (int)(560.0f * logoZoom), (int)(160.0f * logoZoom)),
            new Rectangle?(new Rectangle(0, 0, 280, 80)), Color.White);

        GraphicsHelper.MainSpriteBatch.End();
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Called once per Update: advances and spawns the three bubble layers, renders them into
    /// _logoPattern, then renders the highlight stripe into _logoHighlight and moves it. Draw masks
    /// these two targets onto the logo.
    /// </summary>
    private void RefreshLogoPattern()
    {
        // Update particles
        _logoParticlesLayer1.Update();
        _logoParticlesLayer2.Update();
        _logoParticlesLayer3.Update();

        // Create new particles
        if (_logoParticleDelay1 == 0)
        {
            int x = Utility.GetRandomInt(-16, 264);
            int y = Utility.GetRandomInt(60, 60);

            Particle particle = new Particle(x, y, Particle.ParticleTypes.LogoBubbles1);

            _logoParticlesLayer1.Add(particle);

            _logoParticleDelay1 = 2;
        }
        else
        {
            _logoParticleDelay1--;
        }

        // Layer 2 spawns after random gaps at heights from 40 to 60; layer 3 spawns at y 0 after
        // longer gaps.
        if (_logoParticleDelay2 == 0)
        {
            int x = Utility.GetRandomInt(-16, 264);
            int y = Utility.GetRandomInt(40, 60);

            Particle particle = new Particle(x, y, Particle.ParticleTypes.LogoBubbles2);

            _logoParticlesLayer2.Add(particle);

            _logoParticleDelay2 = Utility.GetRandomInt(3, 6);
        }
        else
        {
            _logoParticleDelay2--;
        }

        if (_logoParticleDelay3 == 0)
        {
            int x = Utility.GetRandomInt(-16, 264);
            int y = 0;

            Particle particle = new Particle(x, y, Particle.ParticleTypes.LogoBubbles3);

            _logoParticlesLayer3.Add(particle);

            _logoParticleDelay3 = Utility.GetRandomInt(10, 20);
        }
        else
        {
            _logoParticleDelay3--;
        }

        GraphicsHelper.SetRenderTarget(_logoPattern);
        GraphicsHelper.Clear(Color.Transparent);

        // Layer 2 is drawn after layer 3, so it sits on top.
        _logoParticlesLayer1.Draw(Color.White);
        _logoParticlesLayer3.Draw(Color.White);
        _logoParticlesLayer2.Draw(Color.White);

        GraphicsHelper.SetRenderTarget(null);

        GraphicsHelper.SetRenderTarget(_logoHighlight);
        GraphicsHelper.Clear(Color.Transparent);

        GraphicsHelper.MainSpriteBatch.Begin();
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.LogoHighlight, _logoHighlightPosition, 0);
        GraphicsHelper.MainSpriteBatch.End();

        GraphicsHelper.SetRenderTarget(null);

        // The sweep moves 3 pixels per tick; after passing 280 it restarts at a random x from -300
        // to -100, and the travel outside the logo gives a random pause. From -80 it needs 121
        // ticks to pass 280.
        _logoHighlightPosition += 3;

        if (_logoHighlightPosition > 280)
        {
            _logoHighlightPosition = Utility.GetRandomInt(-300, -100);
        }
    }

    /// <summary>
    /// Adds two particles per call: an AirParticle4 whose x may start up to 200 pixels left of the
    /// buffer, and an AirParticle5 anywhere across it, both at random heights.
    /// </summary>
    private void AddBackgroundParticle()
    {
        int x = Utility.GetRandomInt(-200, GraphicsHelper.BufferWidth);
        int y = Utility.GetRandomInt(0, GraphicsHelper.BufferHeight);

        Particle particle = new Particle(x, y, Particle.ParticleTypes.AirParticle4);

        _backgroundParticles.Add(particle);

        x = Utility.GetRandomInt(0, GraphicsHelper.BufferWidth);
        y = Utility.GetRandomInt(0, GraphicsHelper.BufferHeight);

        particle = new Particle(x, y, Particle.ParticleTypes.AirParticle5);

        _backgroundParticles.Add(particle);
    }

    /// <summary>
    /// Replaces each # token with the current setting in angle brackets; text without # is returned
    /// unchanged. Example: "SOUND  #SVO" with SoundVolume 70 becomes "SOUND  &lt; 70% &gt;", and
    /// with 0 "SOUND  &lt; OFF &gt;". It is called on every draw and cursor measurement, so the
    /// text always follows current config.
    /// </summary>
    private string ProcessMenuDescription(string menuText)
    {
        string result = menuText;

        if (menuText.Contains("#"))
        {
            result = result.Replace("#STYLE", "< " + ConfigHelper.Style.ToUpper() + " >");
            result = result.Replace("#SCA", "< " + (ConfigHelper.DrawScanlines ? "ON" : "OFF") + " >");
            result = result.Replace("#BCK", "< " + (ConfigHelper.DrawBackground ? "ON" : "OFF") + " >");
            result = result.Replace("#SVO",
                "< " + (ConfigHelper.SoundVolume == 0 ? "OFF" : ConfigHelper.SoundVolume + "%") + " >");
            result = result.Replace("#AVO",
                "< " + (ConfigHelper.AmbientVolume == 0 ? "OFF" : ConfigHelper.AmbientVolume + "%") + " >");
            result = result.Replace("#MVO",
                "< " + (ConfigHelper.MusicVolume == 0 ? "OFF" : ConfigHelper.MusicVolume + "%") + " >");
            result = result.Replace("#HLP", "< " + (ConfigHelper.HelpText ? "ON" : "OFF") + " >");
            result = result.Replace("#GPDSNS",
                "< " + ConfigHelper.GetCurrentGamepadSensitivityDescription().ToUpper() + " >");
            // Uses _currentMapSet, so it follows left and right changes straight away.
            result = result.Replace("#MAPSET", "< " + MapHelper.MapSets[_currentMapSet].Title.ToUpper() + " >");
        }

        return result;
    }

    /// <summary>
    /// Handles select on the current item. The returned action is Continue in every case, since
    /// leaving the module goes through _startGame and _exitGame instead; the bool tells Update to
    /// treat the selection like a back press. Commands not listed, such as the volume items, play
    /// no sound.
    /// </summary>
    private (ModuleAction, bool) ProcessMenuSelect()
    {
        bool executeMenuSelectEffect = true;
        ModuleAction result = ModuleAction.Continue;
        bool finishedChoosingMap = false;

        switch (_activeMenus.Current.CurrentOptionCommand)
        {
            case _MENUITEM_EXIT:
                _activeMenus.GoForward(_menuExit);
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_EXIT_YES:
                // The flag is set from the callback passed to the closing transition rather than
                // here; Update reads it afterwards.
                StartScreenTransition(TransitionType.TearClose, () =>
                {

                    _exitGame = true;
                });
                break;
            case _MENUITEM_GAME_MAPSET:
                // MapSelection is stored before the closing transition starts.
                MapSelection = MapHelper.MapSets[_currentMapSet].Name;
                StartScreenTransition(TransitionType.TearClose, () =>
                {

                    _startGame = true;
                });
                break;
            case _MENUITEM_PLAY:
                // Play first opens the map chooser; the game starts only when the map-set item is
                // selected there.
                _state = TitleState.ChooseMap;

                _activeMenus.GoForward(_menuGameType);
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_UPDATE:
                // Starts the content update; Update polls UpdateHelper each tick and returns to
                // Normal when it reports Finished. The connection animation restarts at frame 0.
                _state = TitleState.DownloadContent;
                _currentMapDescription = MapHelper.MapSets[_currentMapSet].Title;
                _connectionIcon = 0;
                _connectionIconTimer = 0;
                UpdateHelper.Initialise();
                break;
            case _MENUITEM_SETTINGS:
                _activeMenus.GoForward(_menuSettings);
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_ABOUT:
                _state = TitleState.About;
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_GRAPHICS:
                _activeMenus.GoForward(_menuGraphics);
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_SCANLINES:
                ConfigHelper.DrawScanlines = !ConfigHelper.DrawScanlines;
                break;
            case _MENUITEM_BACKGROUND:
                ConfigHelper.DrawBackground = !ConfigHelper.DrawBackground;
                break;
            case _MENUITEM_STYLE:
                // A new style changes colours and graphics, so the menu colours, background target
                // and recoloured thumbnails are all rebuilt.
                ConfigHelper.Style = GraphicsHelper.GetNextStyle(ConfigHelper.Style);
                GraphicsHelper.RefreshStyle();

                RefreshColours();
                RefreshBackgroundImage();
                RefreshMapThumbnails();
                break;
            case _MENUITEM_SOUND:
                _activeMenus.GoForward(_menuSound);
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_CONTROLS:
                _activeMenus.GoForward(_menuControls);
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_REDEFINEKEYS:
                // Clears earlier choices and starts with _defineKeysHeld true, so the key that
                // selected this item must be released before the first control is taken.
                _defineKeysCounter = 0;
                _defineKeysHeld = true;
                _controlBlink = 0;

                _controls = new List<string>();
                ResetControls();

                _state = TitleState.DefineKeys;
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_GAMEPADSENSITIVITY:
                // Select cycles the sensitivity from 1 to 5 and wraps from 5 back to 1; left and
                // right clamp at those limits instead.
                ConfigHelper.GamepadSensitivity++;

                if (ConfigHelper.GamepadSensitivity >= 6)
                {
                    ConfigHelper.GamepadSensitivity = 1;
                }
                break;
            case _MENUITEM_OPTIONS:
                _activeMenus.GoForward(_menuOptions);
                _menuChangeCounter = 20;
                break;
            case _MENUITEM_HELPTEXT:
                ConfigHelper.HelpText = !ConfigHelper.HelpText;
                break;
            case _MENUITEM_REALFULLSCREEN:
                GraphicsHelper.ResetVideoMode(ConfigHelper.VideoModeType.RealFullScreen);
                break;
            case _MENUITEM_FAKEFULLSCREEN:
                GraphicsHelper.ResetVideoMode(ConfigHelper.VideoModeType.FakeFullScreen);
                break;
            case _MENUITEM_WINDOWED:
                GraphicsHelper.ResetVideoMode(ConfigHelper.VideoModeType.Windowed);
                break;
            case _MENUITEM_BACK:
                // BACK and NO both carry this command; Update then pops the menu, or opens the
                // quit prompt when only the top menu is open.
                finishedChoosingMap = true;
                break;
            default:
                executeMenuSelectEffect = false;
                break;
        }

        if (executeMenuSelectEffect)
        {
            SoundHelper.PlaySound(SoundHelper.SFX.Land);
        }

        return (result, finishedChoosingMap);
    }

    /// <summary>
    /// Handles a left press on the current item: cycles choices backwards, flips toggles, lowers
    /// volumes by 10 and sensitivity by 1, and flips the about page. The step sound plays only when
    /// something changed, so a volume already at 0 stays silent.
    /// </summary>
    private void ProcessMenuLeftClick()
    {
        bool executeMenuEffect = false;

        switch (_activeMenus.Current.CurrentOptionCommand)
        {
            case _MENUITEM_GAME_MAPSET:
                // Steps back to the previous selectable set, wrapping from 0 to the last; at least
                // one set must be selectable or this loop never ends. MapSelection follows at
                // once.
                bool found = false;
                while (!found)
                {
                    _currentMapSet--;

                    if (_currentMapSet == -1)
                    {
                        _currentMapSet = MapHelper.MapSets.Count - 1;
                    }

                    if (MapHelper.MapSets[_currentMapSet].Selectable)
                    {
                        found = true;
                    }
                }
                // Shakes the thumbnail to show the change.
                _mapSelectWobble = 20;
                MapSelection = MapHelper.MapSets[_currentMapSet].Name;
                executeMenuEffect = true;
                break;
            case _MENUITEM_STYLE:
                ConfigHelper.Style = GraphicsHelper.GetPreviousStyle(ConfigHelper.Style);
                GraphicsHelper.RefreshStyle();

                RefreshColours();
                RefreshBackgroundImage();
                RefreshMapThumbnails();
                executeMenuEffect = true;
                break;
            case _MENUITEM_HELPTEXT:
                ConfigHelper.HelpText = !ConfigHelper.HelpText;
                executeMenuEffect = true;
                break;
            case _MENUITEM_SCANLINES:
                ConfigHelper.DrawScanlines = !ConfigHelper.DrawScanlines;
                executeMenuEffect = true;
                break;
            case _MENUITEM_BACKGROUND:
                ConfigHelper.DrawBackground = !ConfigHelper.DrawBackground;
                executeMenuEffect = true;
                break;
            case _MENUITEM_SOUND_VOLUME:
                // Volumes move in steps of 10 and stop at 0 and 100; since the test comes before
                // the step, this holds while the stored value is a multiple of 10.
                if (ConfigHelper.SoundVolume > 0)
                {
                    ConfigHelper.SoundVolume -= 10;
                    SoundHelper.RefreshVolumeLevels(false);
                    executeMenuEffect = true;
                }
                break;
            case _MENUITEM_AMBIENT_VOLUME:
                if (ConfigHelper.AmbientVolume > 0)
                {
                    ConfigHelper.AmbientVolume -= 10;
                    SoundHelper.RefreshVolumeLevels(false);
                    executeMenuEffect = true;
                }
                break;
            case _MENUITEM_MUSIC_VOLUME:
                if (ConfigHelper.MusicVolume > 0)
                {
                    ConfigHelper.MusicVolume -= 10;
                    SoundHelper.RefreshVolumeLevels();
                    executeMenuEffect = true;
                }
                break;
            case _MENUITEM_GAMEPADSENSITIVITY:
                if (ConfigHelper.GamepadSensitivity > 1)
                {
                    ConfigHelper.GamepadSensitivity--;
                    executeMenuEffect = true;
                }
                break;
            case _MENUITEM_ABOUT:
                // _aboutOption only takes 0 or 1: going left from 0 wraps to 1.
                _aboutOption--;
                if (_aboutOption == -1) { _aboutOption = 1; }
                executeMenuEffect = true;
                break;
        }

        if (executeMenuEffect)
        {
            SoundHelper.PlaySound(SoundHelper.SFX.Step1);
        }
    }

    /// <summary>
    /// Mirror of ProcessMenuLeftClick: the same items step the other way, while toggles flip
    /// exactly as they do on a left press, and the step sound again plays only on a change.
    /// </summary>
    private void ProcessMenuRightClick()
    {
        bool executeMenuEffect = false;

        switch (_activeMenus.Current.CurrentOptionCommand)
        {
            case _MENUITEM_GAME_MAPSET:
                // Steps forward to the next selectable set, wrapping from the last to 0; as on the
                // left press, at least one set must be selectable for the loop to end.
                bool found = false;
                while (!found)
                {
                    _currentMapSet++;

                    if (_currentMapSet == MapHelper.MapSets.Count)
                    {
                        _currentMapSet = 0;
                    }

                    if (MapHelper.MapSets[_currentMapSet].Selectable)
                    {
                        found = true;
                    }
                }
                _mapSelectWobble = 20;
                MapSelection = MapHelper.MapSets[_currentMapSet].Name;
                executeMenuEffect = true;
                break;
            case _MENUITEM_STYLE:
                ConfigHelper.Style = GraphicsHelper.GetNextStyle(ConfigHelper.Style);
                GraphicsHelper.RefreshStyle();

                RefreshColours();
                RefreshBackgroundImage();
                RefreshMapThumbnails();
                executeMenuEffect = true;
                break;
            case _MENUITEM_HELPTEXT:
                ConfigHelper.HelpText = !ConfigHelper.HelpText;
                executeMenuEffect = true;
                break;
            case _MENUITEM_SCANLINES:
                ConfigHelper.DrawScanlines = !ConfigHelper.DrawScanlines;
                executeMenuEffect = true;
                break;
            case _MENUITEM_BACKGROUND:
                ConfigHelper.DrawBackground = !ConfigHelper.DrawBackground;
                executeMenuEffect = true;
                break;
            case _MENUITEM_SOUND_VOLUME:
                if (ConfigHelper.SoundVolume < 100)
                {
                    ConfigHelper.SoundVolume += 10;
                    SoundHelper.RefreshVolumeLevels(false);
                    executeMenuEffect = true;
                }
                break;
            case _MENUITEM_AMBIENT_VOLUME:
                if (ConfigHelper.AmbientVolume < 100)
                {
                    ConfigHelper.AmbientVolume += 10;
                    SoundHelper.RefreshVolumeLevels(false);
                    executeMenuEffect = true;
                }
                break;
            case _MENUITEM_MUSIC_VOLUME:
                if (ConfigHelper.MusicVolume < 100)
                {
                    ConfigHelper.MusicVolume += 10;
                    SoundHelper.RefreshVolumeLevels();
                    executeMenuEffect = true;
                }
                break;
            case _MENUITEM_GAMEPADSENSITIVITY:
                // Sensitivity tops out at 5, the same upper limit at which select wraps.
                if (ConfigHelper.GamepadSensitivity < 5)
                {
                    ConfigHelper.GamepadSensitivity++;
                    executeMenuEffect = true;
                }
                break;
            case _MENUITEM_ABOUT:
                _aboutOption++;
                if (_aboutOption == 2) { _aboutOption = 0; }
                executeMenuEffect = true;
                break;
        }

        if (executeMenuEffect)
        {
            SoundHelper.PlaySound(SoundHelper.SFX.Step1);
        }
    }

    /// <summary>
    /// Reads the menu text colours from the current style; called at start and after each style
    /// change.
    /// </summary>
    private void RefreshColours()
    {
        _menuColour = GraphicsHelper.GetColourSetting(ColourSetting.MenuText);
        _menuColourInactive = GraphicsHelper.GetColourSetting(ColourSetting.MenuTextInactive);
    }

    /// <summary>
    /// Rebuilds the square background target at the current BufferWidth, disposing the old one
    /// first, and tiles the pattern graphic every 96 pixels, with columns up to BufferWidth and
    /// rows up to BufferHeight.
    /// </summary>
    private void RefreshBackgroundImage()
    {
        _background?.Dispose();

        // Both sides use BufferWidth, matching Draw, which also reads a width-by-width source
        // rectangle and rotates it about half that size.
        _background = GraphicsHelper.CreateRenderTarget(GraphicsHelper.BufferWidth, GraphicsHelper.BufferWidth);
        GraphicsHelper.SetRenderTarget(_background);

        GraphicsHelper.Clear(Color.Transparent);

        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

        for (int yPos = 0; yPos < GraphicsHelper.BufferHeight; yPos += 96)
        {
            for (int xPos = 0; xPos < GraphicsHelper.BufferWidth; xPos += 96)
            {
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBackground, xPos, yPos);
            }
        }

        GraphicsHelper.MainSpriteBatch.End();

        GraphicsHelper.SetRenderTarget(null);
    }

    /// <summary>
    /// Defaults for the six controls in label order; _usedKeys is emptied, so any key can be chosen
    /// again.
    /// </summary>
    private void ResetControls()
    {
        _controlKeys = new List<Keys> { Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Z, Keys.X };
        _usedKeys = new List<Keys>();
    }

    /// <summary>
    /// Applies the six keys in label order to the input system, then copies back into ConfigHelper
    /// the settings the input system reports, so the stored config matches what Input holds.
    /// </summary>
    private void SetControls()
    {
        Utility.Input.SetKey(InputType.KeyboardUp, _controlKeys[0]);
        Utility.Input.SetKey(InputType.KeyboardDown, _controlKeys[1]);
        Utility.Input.SetKey(InputType.KeyboardLeft, _controlKeys[2]);
        Utility.Input.SetKey(InputType.KeyboardRight, _controlKeys[3]);
        Utility.Input.SetKey(InputType.KeyboardFire1, _controlKeys[4]);
        Utility.Input.SetKey(InputType.KeyboardFire2, _controlKeys[5]);

        ConfigHelper.KeyboardUp = (int)Utility.Input.GetKeySetting(InputType.KeyboardUp);
        ConfigHelper.KeyboardDown = (int)Utility.Input.GetKeySetting(InputType.KeyboardDown);
        ConfigHelper.KeyboardLeft = (int)Utility.Input.GetKeySetting(InputType.KeyboardLeft);
        ConfigHelper.KeyboardRight = (int)Utility.Input.GetKeySetting(InputType.KeyboardRight);
        ConfigHelper.KeyboardFire1 = (int)Utility.Input.GetKeySetting(InputType.KeyboardFire1);
        ConfigHelper.KeyboardFire2 = (int)Utility.Input.GetKeySetting(InputType.KeyboardFire2);
    }

    /// <summary>
    /// Rebuilds one thumbnail per map set, disposing the old ones first. Each TitleImage is read
    /// into a 100 × 75 buffer, and its pure white, 0x80 grey and 0x40 grey pixels are swapped for
    /// the menu text, inactive text and pattern colours, so the thumbnails follow the current
    /// style.
    /// </summary>
    private void RefreshMapThumbnails()
    {
        // Clean up dirty render targets
        if (_mapThumbnails is not null)
        {
            // Old targets are disposed before the list is replaced, since render targets hold
            // graphics memory until disposed.
            foreach (RenderTarget2D mapThumbnail in _mapThumbnails)
            {
                mapThumbnail.Dispose();
            }
            _mapThumbnails = null;
        }

        _mapThumbnails = new List<RenderTarget2D>();

        // Create thumbnails
        foreach (MapSet mapSet in MapHelper.MapSets)
        {
            // Create temp array
            Color[] sourceData = new Color[100 * 75];

            // Read the texture data
            mapSet.TitleImage.GetData<Color>(sourceData);

            // Convert block data
            for (int x = 0; x < (100 * 75); x++)
            {
                // Alpha is not compared. The three checks are separate ifs, so a pixel already
                // given a colour equal to a later grey is replaced again.
                if (sourceData[x].R == 0xff && sourceData[x].G == 0xff && sourceData[x].B == 0xff)
                    sourceData[x] = GraphicsHelper.GetColourSetting(ColourSetting.MenuText);

                if (sourceData[x].R == 0x80 && sourceData[x].G == 0x80 && sourceData[x].B == 0x80)
                    sourceData[x] = GraphicsHelper.GetColourSetting(ColourSetting.MenuTextInactive);

                if (sourceData[x].R == 0x40 && sourceData[x].G == 0x40 && sourceData[x].B == 0x40)
                    sourceData[x] = GraphicsHelper.GetColourSetting(ColourSetting.MenuPattern);
            }

            // Store the modified data
            RenderTarget2D thumbnail = GraphicsHelper.CreateRenderTarget(100, 75);

            // The target is 100 × 75, matching the buffer size, so SetData fills it completely.
            thumbnail.SetData<Color>(sourceData);

            _mapThumbnails.Add(thumbnail);
        }
    }
    #endregion
}
