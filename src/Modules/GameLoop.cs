/*
 * Runs one playing session of a map as a game module: Initialise builds a physics world, loads the
 * current map's bodies and sprites through SetupMapObjects and places the player, then Update
 * advances one frame and Draw renders it. Update turns input into a player state machine, steps
 * the physics once, and then resolves bullets, ropes, bubbles, shooters, baddies and the player's
 * contacts against that step before it picks animations and scrolls the view. The physics world,
 * the sprite lists and the player body are shared by all of these steps. A door that opens
 * rebuilds them through ProcessDoorHit, which must call SetupMapObjects before SetupPlayer.
 * Update's return value, together with TargetModule, tells the caller when to leave for the title
 * or completion module.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using Undrium.Components;
using Undrium.Objects;

namespace Undrium.Modules
{
    /// <summary>
    /// Update returns ModuleAction.Continue unless this frame decides to leave. It then returns
    /// Goto with TargetModule set, or Exit in the test-map quit case. The escape, game-over,
    /// door-exit and quit branches each stop the ambient sounds and the song before they set the
    /// result, so nothing keeps playing into the next module.
    /// </summary>
    public class GameLoop : ModuleBase
    {
        /// <summary>
        /// Vertical launch speeds; negative Y is upward here, as bubbles rise by subtracting from
        /// Y. MEDIUM is the jump the player asks for. SMALL is set when stepping off a bubble or an
        /// edge, and a crouch set up with SMALL becomes MEDIUM if Up or FireA is held on its launch
        /// frame. LARGE is picked at an edge when a FLOOR body is still under one of the body's
        /// outer foot columns.
        /// </summary>
        private const float JUMP_SPEED_LARGE = -10F;
        private const float JUMP_SPEED_MEDIUM = -8F;
        private const float JUMP_SPEED_SMALL = -1.5F;

        /// <summary>
        /// _gameState selects which blocks of Update run: Menu pauses the world and the game clock,
        /// while Normal and Dead both run the gameplay block. _gameStateCounter is used only in
        /// Dead, counting down from 250 to time the game-over song, the popup and the fade.
        /// </summary>
        private GameState _gameState;
        private int _gameStateCounter;

        /// <summary>
        /// Public and static, so they can be read without a reference to this module. They are
        /// rewritten at the end of each Update until the escape sequence starts, after which they
        /// keep the finishing time.
        /// </summary>
        public static string TimeString { get; private set; } = "00:00:00";
        public static int TimeInSeconds { get; private set; } = 0;

        /// <summary>
        /// _physics holds every body of the current map. SetupMapObjects clears its entity list and
        /// refills it, so a body reference kept across a door transition no longer belongs to the
        /// world. The three freeze flags drive the debug single step: _freezeAdvance is true for
        /// one Update per press of key 3.
        /// </summary>
        private Physics _physics;
        private bool _freeze;
        private bool _freezeHeld;
        private bool _freezeAdvance;

        /// <summary>
        /// The sprite is placed 40 pixels left of and 14 pixels above the 16x48 body. SetupPlayer
        /// and the end of the gameplay block both keep that offset, and ProcessDoorHit replaces
        /// both objects through SetupPlayer.
        /// </summary>
        private Sprite _playerSprite;
        private PhysicsBody _playerBody;

        /// <summary>
        /// _currentBubble is non-null while the player rides a bubble. While it is set, the
        /// PLAYER-PLATFORM collision exclusion is in force and gravity is off, so the paths that
        /// clear it (jumping off, a baddie hit, grabbing a rope, a door) also remove that
        /// exclusion.
        /// </summary>
        private SpriteList _bubbles;
        private Sprite _currentBubble;

        /// <summary>
        /// Sprite of the last guardian created by SetupMapObjects, or null when the map has none;
        /// it is the one that gets random idle animations in Update.
        /// </summary>
        private Sprite _guardian;

        /// <summary>
        /// _bulletHitList collects the IDs of baddies struck this frame. It is cleared just before
        /// the bullet loop and read by the baddie loop further down the same Update, so the two
        /// loops must keep that order.
        /// </summary>
        private SpriteList _bullets = new SpriteList();
        private List<string> _bulletHitList = new List<string>();

        /// <summary>
        /// _baddieDelay counts frames to the next spawn attempt and is reset to _baddieDelayMax
        /// only when AddBaddie succeeds. _baddieTypes lists the type numbers AddBaddie may choose
        /// from. An Enemy map control under the player replaces the delay, the limit and the types.
        /// </summary>
        private SpriteList _baddies = new SpriteList();
        private BaddieDefinitionList _baddieDefinitions;
        private int _baddieDelay = 50;
        private int _baddieDelayMax = 50;
        private List<int> _baddieTypes = new List<int> { 1, 2, 3 };

        /// <summary>
        /// Firing cooldown in frames. FireBullet sets it to 14-18, or to 3-5 while the super bullet
        /// counter runs, and the gameplay block lowers it by 1 after each physics step; firing
        /// waits for 0.
        /// </summary>
        private int _bulletDelay;

        /// <summary>
        /// Running counters appended to entity IDs so that bullets, bubbles and baddies get
        /// distinct IDs. Shooter projectiles share _baddieIDCount with baddies because both use the
        /// BADDIE prefix that the contact code looks for.
        /// </summary>
        private int _bulletIDCount;
        private int _bubbleIDCounter;
        private int _baddieIDCount;

        /// <summary>
        /// _baddieMax starts at 0, so no baddie spawns until an Enemy map control sets a limit.
        /// _lastBaddieMax lets the swarm sound play when the limit changes, not on every frame the
        /// player stands inside the control.
        /// </summary>
        private int _baddieMax;
        private int _lastBaddieMax;
        /// <summary>
        /// Horizontal acceleration fed to the body each frame in Jumping, Tumbling and
        /// FlyingOffRope, so movement in the air can't be steered. It is captured from _ax when a
        /// crouch starts, from the rope end's movement on letting go, and from the knockback speed
        /// after a hit.
        /// </summary>
        private float _speedAtJumping;
        /// <summary>
        /// _playerStateCounter's meaning depends on the state: frames left in a crouch or in the
        /// Dead recovery, idle frames while standing, or the ducking phase (0 entering, 1 held, 2
        /// standing up).
        /// </summary>
        private PlayerState _playerState;
        private int _playerStateCounter;
        /// <summary>
        /// Step counter cycling from 1 to 14 while walking; the step sounds fire at 1 and at 8.
        /// </summary>
        private int _walkSound;
        /// <summary>
        /// Launch speed used when the current crouch ends, set to one of the three constants when
        /// the crouch starts.
        /// </summary>
        private float _jumpSpeed;
        /// <summary>
        /// True after F1, 4 or 5 has acted, until all three keys are up again.
        /// </summary>
        private bool _debugKeyHeld;

        /// <summary>
        /// Frames during which no bubble can be boarded. It is set to 20 when the player leaves a
        /// bubble or bounces off something in the air, so the bubble just left is not boarded again
        /// straight away.
        /// </summary>
        private int _bubbleFallTimer;

        /// <summary>
        /// _currentRope is the rope being held, or null. _ropeSettleTimer (30 on a grab) delays
        /// letting go while FireB stays held from the grab. _ropeFallTimer (10 on release) skips
        /// rope grabbing so the rope just left isn't caught again. _ropeLastGoodX and
        /// _ropeLastGoodY keep the last pinned spot that overlapped nothing.
        /// </summary>
        private RopeList _ropes;
        private Rope _currentRope;
        private int _ropeSettleTimer;
        private int _ropeFallTimer;
        private float _ropeLastGoodX;
        private float _ropeLastGoodY;

        /// <summary>
        /// Numbers the PLANT bodies; SetupMapObjects restarts it at 0 for each map.
        /// </summary>
        private int _plantIDCount;

        /// <summary>
        /// Three pocket slots holding collectable sprites, slot 0 being the newest. _ax and _ay are
        /// the acceleration gathered from this frame's input and applied in one Accelerate call
        /// before the physics step.
        /// </summary>
        private Sprite[] _pockets = new Sprite[3];
        private float _ax;
        private float _ay;

        /// <summary>
        /// Weapon of the first pocket slot that holds a weapon item, recomputed by PickupObject;
        /// None stops firing.
        /// </summary>
        private WeaponType _currentWeapon;

        /// <summary>
        /// _baddieCollideDelay keeps one baddie contact from being handled again for 5 frames.
        /// _invincible counts down from 600 after a gem; while it runs, baddie and plant contacts
        /// and fatal landings are skipped, and Draw shows it as a bar.
        /// </summary>
        private int _baddieCollideDelay;
        private int _invincible;

        /// <summary>
        /// Screen-space box the player sprite is kept inside by scrolling; the gameplay block
        /// recomputes it from the buffer sizes each frame.
        /// </summary>
        private int _minSpriteScreenX;
        private int _maxSpriteScreenX;
        private int _minSpriteScreenY;
        private int _maxSpriteScreenY;

        /// <summary>
        /// Four particle lists drawn at different depths in Draw: dust behind the tile layers,
        /// spawner and baddie particles between Layer3 and Layer4, general particles above Layer4.
        /// ProcessDoorHit replaces all four with empty lists.
        /// </summary>
        private ParticleList _dustParticles;
        private ParticleList _generalParticles;
        private ParticleList _spawnerParticles;
        private ParticleList _baddieParticles;

        /// <summary>
        /// Depth in 16-pixel rows: the map's depth plus the player sprite's Y divided by 16. It
        /// drives fall damage, the escape check, the cave dust choice, the escape particles and the
        /// HUD counter.
        /// </summary>
        private int _depth;
        /// <summary>
        /// Debug overlays toggled by keys 4 and 5: body outlines with IDs, and the map's diagnostic
        /// text.
        /// </summary>
        private bool _drawPhysics;
        private bool _drawMapInfo;

        /// <summary>
        /// State for FreeTrappedTumble: frames spent without moving, the step of its five-move
        /// cycle and the nudge distance in pixels. SetPlayerState resets all three when Tumbling
        /// starts.
        /// </summary>
        private int _tumbleTimeout;
        private int _tumbleTimeoutDirection;
        private int _tumbleTimeoutDistance;

        /// <summary>
        /// Lines of the current help message, frames it has been shown, how long it stays (the
        /// control's seconds times 60) and its map-space anchor.
        /// </summary>
        private string[] _onScreenMessage;
        private int _onScreenMessageCounter;
        private int _onScreenMessageDuration;
        private int _onScreenMessageX;
        private int _onScreenMessageY;
        /// <summary>
        /// Per-line slide-in offsets indexed by the line's age in frames, clamped to 20. Draw
        /// subtracts the entry from Y, so the negative entries start a line lower and bring it up
        /// to rest at age 20.
        /// </summary>
        private int[] _onScreenMessageOffset = new int[] { 0, -17, -14, -12, -10, -8, -7, -6, -5, -4, -4, -3, -3, -3, -2, -2, -2, -1, -1, -1, 0 };

        /// <summary>
        /// Draw returns without drawing while this counts down; it starts at 4 and is set to 4
        /// again on each door transition.
        /// </summary>
        private int _drawDelay = 4;

        /// <summary>
        /// Pause menu state: the cursor row (0 continue, 1 sound, 2 ambient, 3 quit), the arrow
        /// jitter after a move, the sine phase of the arrows' sway, and the popup's slide in
        /// pixels, which the game-over popup also uses.
        /// </summary>
        private float _cursorY;
        private float _cursorWobble;
        private float _cursorWave;
        private int _popupOffset;

        /// <summary>
        /// Set by the callback of the transition started by QUIT; the Menu block then leaves the
        /// module.
        /// </summary>
        private bool _quit;

        /// <summary>
        /// Pocket HUD shake after a pickup: the amplitude starts at 4 and falls by 0.2 per frame,
        /// while the phase advances 0.4 per frame.
        /// </summary>
        private float _pocketWobbleAngle;
        private float _pocketWobble;

        /// <summary>
        /// 0 while playing, 1 once the escape has begun and its fade is running, 2 when the fade's
        /// callback has fired and Update switches to the Complete module.
        /// </summary>
        private int _gameComplete;
        /// <summary>
        /// Depth at which the current fall began, or -1 while no fall is being measured; a landing
        /// compares _depth against it.
        /// </summary>
        private int _fallStartDepth = -1;

        /// <summary>
        /// Lives left; a fatal landing with 0 lives ends the game.
        /// </summary>
        private int _lives = 3;

        /// <summary>
        /// Cleared when Standing is entered from another state, so the first standing frame plays
        /// the breathing animation once.
        /// </summary>
        private bool _haveBreathed = true;

        /// <summary>
        /// Tint colours for the world, text, HUD, ropes and bars; SetupMapObjects sets them from
        /// the map's tint or from the colour settings.
        /// </summary>
        private Color _mainDrawColour = Color.White;
        private Color _backgroundDrawColour = Color.White;

        private Color _ropeColour = Color.White;
        private Color _textColour = Color.White;
        private Color _textInactiveColour = Color.White;
        private Color _hudColour = Color.White;
        private Color _gemBarColour = Color.White;
        private Color _bulletBarColour = Color.White;

        private Color _menuPatternHighlightColour = Color.White;
        private Color _menuBorderColour = Color.White;

        /// <summary>
        /// Blend state for the Layer4 pass, built in Initialise.
        /// </summary>
        private BlendState _spriteBlender;

        /// <summary>
        /// Best score for the map set as display text; left empty when none is above 0, which hides
        /// the trophy in the HUD.
        /// </summary>
        private string _highScore = string.Empty;

        /// <summary>
        /// Scenery sprite for each shooter by shooter index, or null; rebuilt by SetupMapObjects.
        /// </summary>
        private List<Sprite> _shooterSpriteLookup;

        /// <summary>
        /// Ambient sound names set by an AmbientSound map control, and the progress value the
        /// latest ambient sound must pass before another starts.
        /// </summary>
        private List<string> _ambientSoundTypes = new List<string>();
        private int _ambientSoundNext = 65;

        /// <summary>
        /// Set when the game-over fade ends or Back is pressed in the Dead state; Update then goes
        /// to the Title module.
        /// </summary>
        private bool _gameOver;

        /// <summary>
        /// Rope lengths saved per map and anchor before each door transition; created on first use.
        /// </summary>
        private Dictionary<string, int> _ropeLengthCache;
        /// <summary>
        /// Consecutive frames with door contact, used to show the locked message once per touch.
        /// </summary>
        private int _doorHitCounter;

        /// <summary>
        /// The current map's Escape control, or null; escape particles appear inside its area.
        /// </summary>
        private MapControl _escapeAreaControl;

        /// <summary>
        /// Frames left of fast firing after a super bullet pickup; it starts at 900.
        /// </summary>
        private int _superBulletCounter;

        /// <summary>
        /// Outcome of touching a door: Locked changes nothing, UnlockAndPass and Pass mean the map
        /// has been switched, and Exit ends the level.
        /// </summary>
        private enum DoorHitResult
        {
            Locked,
            UnlockAndPass,
            Pass,
            Exit
        }

        private enum GameState
        {
            Normal,
            Menu,
            Dead
        }

        /// <summary>
        /// Player states. The input switch and the animation switch in Update both branch on them,
        /// and SetPlayerState is the one place that assigns _playerState.
        /// </summary>
        private enum PlayerState
        {
            Standing,
            Walking,
            Crouching,
            Jumping,
            Tumbling,
            OnRope,
            FlyingOffRope,
            Dead,
            LandingCrouch,
            Escaped,
            Ducking
        }

        /// <summary>
        /// Weapons taken from pocket items. Knife, Bow and Torch are the weapons that can kill
        /// guardian types 1, 2 and 3 respectively.
        /// </summary>
        private enum WeaponType
        {
            None,
            Catapult,
            Bow,
            Torch,
            Knife
        }

        /// <summary>
        /// Builds the session. The physics world comes first because SetupMapObjects adds bodies to
        /// it, and the player comes after the map objects because SetupMapObjects clears the sprite
        /// and entity lists and would drop a player added earlier.
        /// </summary>
        public override void Initialise(ContentManager content)
        {
            // Gravity is added to falling bodies' vertical speed in the physics step; 0.3 per
            // frame against the player's fall limit of 12.
            _physics = new Physics();
            _physics.Gravity = 0.3F;
            // Excluded pairs don't block each other in the physics step. The player still meets
            // baddies, arrows and guardians through its IntersectList, which Update turns into
            // knockback instead of solid contact.
            _physics.AddCollisionExclusion("PLAYER", "BULLET");
            _physics.AddCollisionExclusion("PLAYER", "BADDIE");
            _physics.AddCollisionExclusion("PLAYER", "ARROW");
            _physics.AddCollisionExclusion("PLAYER", "GUARDIAN");
            _physics.AddCollisionExclusion("BADDIE", "BADDIE");
            _physics.AddCollisionExclusion("ARROW", "BULLET");
            _physics.AddCollisionExclusion("BULLET", "BULLET");

            _baddieDefinitions = new BaddieDefinitionList();

            SetupMapObjects();

            // The player starts at the map's start point and facing; ProcessDoorHit later calls
            // SetupPlayer again for the door's arrival point.
            SetupPlayer(MapHelper.CurrentMap.StartX, MapHelper.CurrentMap.StartY, MapHelper.CurrentMap.StartFacing);

            _dustParticles = new ParticleList();
            _generalParticles = new ParticleList();
            _spawnerParticles = new ParticleList();
            _baddieParticles = new ParticleList();

            SoundHelper.PlaySound(SoundHelper.SFX.Door);

            // The game clock restarts with each Initialise; Update adds elapsed time to it outside
            // the menu.
            Utility.GameTimerMilliseconds = 0;

            Main.StartScreenTransition(Main.TransitionType.TearOpen, null);

            // Colour uses ordinary source-alpha blending, while both alpha factors are Zero, so
            // the alpha written by the Layer4 pass is zero.
            _spriteBlender = new BlendState();
            _spriteBlender.ColorSourceBlend = Blend.SourceAlpha;
            _spriteBlender.AlphaSourceBlend = Blend.Zero;
            _spriteBlender.ColorDestinationBlend = Blend.InverseSourceAlpha;
            _spriteBlender.AlphaDestinationBlend = Blend.Zero;
            _spriteBlender.ColorBlendFunction = BlendFunction.Add;
            _spriteBlender.AlphaBlendFunction = BlendFunction.Add;

            // The high score text is only taken when this map set has a score above 0.
            if (ScoreHelper.GetScore(MapHelper.CurrentMapSet.Name) > 0)
            {
                _highScore = ScoreHelper.GetScoreString(MapHelper.CurrentMapSet.Name);
            }

            base.Initialise(content);
        }

        /// <summary>
        /// Releases the map state through MapHelper before the base module's own cleanup.
        /// </summary>
        public override void Terminate()
        {
            MapHelper.Terminate();

            base.Terminate();
        }

        /// <summary>
        /// Runs one frame and returns the module action. Debug keys, Back, the escape check and the
        /// leave checks run even while frozen; the rest runs when unfrozen or on a single step, and
        /// the clock text is refreshed last.
        /// </summary>
        public override ModuleAction Update(GameTime gameTime)
        {
            ModuleAction result = ModuleAction.Continue;

            // Input is refreshed once so every check in this frame reads the same snapshot.
            Utility.Input.RefreshState();

            // Debug controls: 1 freezes, 2 resumes, 3 steps one update while frozen, F1 saves a
            // screenshot, 4 shows the physics bodies and 5 the map information.
            if (Utility.Input.IsKeyDown(Keys.D1))
            {
                _freeze = true;
                _freezeHeld = false;
            }

            if (Utility.Input.IsKeyDown(Keys.D2))
            {
                _freeze = false;
                _freezeHeld = false;
            }

            // While frozen, the step flag is cleared at the start of every frame and set only on
            // the frame key 3 goes down, so holding 3 gives one step.
            if (_freeze)
            {
                _freezeAdvance = false;
                if (Utility.Input.IsKeyDown(Keys.D3))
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

            // Each key acts once per press: nothing more happens until all of them are released.
            if (_debugKeyHeld)
            {
                if (!Utility.Input.IsKeyDown(Keys.F1) && !Utility.Input.IsKeyDown(Keys.D4) && !Utility.Input.IsKeyDown(Keys.D5))
                {
                    _debugKeyHeld = false;
                }
            }
            else
            {
                if (Utility.Input.IsKeyDown(Keys.F1))
                {
                    Screenshot();
                    _debugKeyHeld = true;
                }

                if (Utility.Input.IsKeyDown(Keys.D4))
                {
                    _drawPhysics = !_drawPhysics;
                    _debugKeyHeld = true;
                }

                if (Utility.Input.IsKeyDown(Keys.D5))
                {
                    _drawMapInfo = !_drawMapInfo;
                    _debugKeyHeld = true;
                }
            }

            // Back toggles the pause menu during play. In the Dead state it sets _gameOver, which
            // the check a few lines below turns into a move to the title in this same frame.
            if (Utility.Input.CheckInput(InputType.Back, false) || Utility.Input.CheckInput(InputType.MenuBack, false))
            {
                if (_gameState == GameState.Menu)
                {
                    _gameState = GameState.Normal;
                }
                else if (_gameState == GameState.Normal)
                {
                    // Opening the menu puts the cursor on CONTINUE and starts the popup 20 pixels
                    // low; the Menu block slides it up 2 pixels per frame.
                    _cursorY = 0;
                    _cursorWobble = 0;
                    _cursorWave = 0;
                    _popupOffset = 20;
                    _gameState = GameState.Menu;
                }
                else if (_gameState == GameState.Dead)
                {
                    _gameOver = true;
                }

                SoundHelper.PlaySound(SoundHelper.SFX.Land);
            }

            // Reaching depth -3 while still playing starts the escape: the body is lifted 100
            // pixels and its speed limits are zeroed so it stays still, and a fade starts whose
            // callback moves to stage 2. Setting _gameComplete to 1 keeps this from firing again.
            if (_depth == -3 && _gameComplete == 0)
            {
                SetPlayerState(PlayerState.Escaped, 0);
                _playerBody.Y -= 100;
                _playerBody.MaxSpeedX = 0;
                _playerBody.MaxSpeedY = 0;
                SoundHelper.PlaySound(SoundHelper.SFX.Land);
                _gameComplete = 1;
                Main.StartScreenTransition(Main.TransitionType.FadeOut, new Main.TransitionEnded(() => { _gameComplete = 2; }));
            }

            // Stage 2 is read on a later frame, once the fade's callback has run. This check and
            // the _gameOver check sit outside the freeze block, so they act even while frozen.
            if (_gameComplete == 2)
            {
                SoundHelper.StopAllAmbientSounds();
                SoundHelper.StopSong();
                result = ModuleAction.Goto;
                TargetModule = Modules.Complete;
            }

            if (_gameOver)
            {
                SoundHelper.StopAllAmbientSounds();
                SoundHelper.StopSong();
                result = ModuleAction.Goto;
                TargetModule = Modules.Title;
            }

            // The rest of the frame runs when not frozen, or once per key 3 press while frozen.
            if (!_freeze || _freezeAdvance)
            {
                // The game clock stops while the menu is open; it still runs in the Dead state.
                if (_gameState != GameState.Menu)
                {
                    Utility.GameTimerMilliseconds += gameTime.ElapsedGameTime.TotalMilliseconds;
                }

                // Acceleration from this frame's input only; the input switch below sets them and
                // they are applied once before the physics step.
                _ax = 0;
                _ay = 0;

                // Menu input is ignored while a screen transition runs, such as the tear-close
                // started by QUIT.
                if (_gameState == GameState.Menu && Main.IsTransitioning == false)
                {
                    if (Utility.Input.CheckInput(InputType.CursorUp, false) || Utility.Input.CheckInput(InputType.KeyboardUp, false) || Utility.Input.CheckInput(InputType.GamePadUp, false))
                    {
                        // Up wraps from row 0 to row 3; _cursorY is a float but holds whole rows.
                        _cursorY--;

                        if (_cursorY <= -1)
                        {
                            _cursorY = 3;
                        }

                        _cursorWobble = 8;

                        SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                    }

                    if (Utility.Input.CheckInput(InputType.CursorDown, false) || Utility.Input.CheckInput(InputType.KeyboardDown, false) || Utility.Input.CheckInput(InputType.GamePadDown, false))
                    {
                        // Down wraps from row 3 back to row 0.
                        _cursorY++;

                        if (_cursorY >= 4)
                        {
                            _cursorY = 0;
                        }

                        _cursorWobble = 8;

                        SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                    }

                    if (Utility.Input.CheckInput(InputType.CursorLeft, false) || Utility.Input.CheckInput(InputType.KeyboardLeft, false) || Utility.Input.CheckInput(InputType.GamePadLeft, false))
                    {
                        // Left lowers the highlighted volume by 10 while it is above 0: row 1 is
                        // sound effects, row 2 ambient. Other rows ignore Left and Right.
                        switch (_cursorY)
                        {
                            case 1:
                                if (ConfigHelper.SoundVolume > 0)
                                {
                                    ConfigHelper.SoundVolume -= 10;
                                    // Volumes are re-read after each change so the new level is
                                    // heard at once, including on the step sound that follows.
                                    SoundHelper.RefreshVolumeLevels(false);
                                    SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                                }

                                break;
                            case 2:
                                if (ConfigHelper.AmbientVolume > 0)
                                {
                                    ConfigHelper.AmbientVolume -= 10;
                                    SoundHelper.RefreshVolumeLevels(false);
                                    SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                                }

                                break;
                        }
                    }

                    // Right raises the highlighted volume by 10 while it is below 100; from 90 one
                    // press gives 100 and further presses do nothing.
                    if (Utility.Input.CheckInput(InputType.CursorRight, false) || Utility.Input.CheckInput(InputType.KeyboardRight, false) || Utility.Input.CheckInput(InputType.GamePadRight, false))
                    {
                        switch (_cursorY)
                        {
                            case 1:
                                if (ConfigHelper.SoundVolume < 100)
                                {
                                    ConfigHelper.SoundVolume += 10;
                                    SoundHelper.RefreshVolumeLevels(false);
                                    SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                                }

                                break;
                            case 2:
                                if (ConfigHelper.AmbientVolume < 100)
                                {
                                    ConfigHelper.AmbientVolume += 10;
                                    SoundHelper.RefreshVolumeLevels(false);
                                    SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                                }

                                break;
                        }
                    }

                    if (Utility.Input.CheckInput(InputType.KeyboardFire1, false) || Utility.Input.CheckInput(InputType.GamePadFireA, false) || Utility.Input.CheckInput(InputType.Spacebar, false) || Utility.Input.CheckInput(InputType.Enter, false))
                    {
                        // Confirm: row 0 resumes play; row 3 starts a tear-close transition whose
                        // callback sets _quit, which the Menu block below acts on. Rows 1 and 2
                        // respond to Left and Right only.
                        switch (_cursorY)
                        {
                            case 0:
                                _gameState = GameState.Normal;
                                SoundHelper.PlaySound(SoundHelper.SFX.Land);
                                break;
                            case 3:
                                Main.StartScreenTransition(Main.TransitionType.TearClose, new Main.TransitionEnded(() => { _quit = true; }));
                                SoundHelper.PlaySound(SoundHelper.SFX.Land);
                                break;
                        }
                    }
                }

                // Game-over countdown from 250: the song starts at 210, the popup slides in once
                // the counter is below 200 (which is also when Draw shows it), and at 1 a fade
                // starts whose callback sets _gameOver. The world keeps running meanwhile because
                // the gameplay block runs in Dead too.
                if (_gameState == GameState.Dead)
                {
                    if (_gameStateCounter > 0)
                    {
                        if (_gameStateCounter == 210)
                        {
                            SoundHelper.PlaySong(SoundHelper.Music.GameOver);
                        }

                        if (_gameStateCounter == 1)
                        {
                            Main.StartScreenTransition(Main.TransitionType.FadeOut, new Main.TransitionEnded(() => { _gameOver = true; }));
                        }

                        _gameStateCounter--;

                        if (_gameStateCounter < 200 && _popupOffset > 0)
                        {
                            _popupOffset -= 2;
                        }
                    }
                }

                if (_gameState == GameState.Menu)
                {
                    // _quit comes from the QUIT row. With a test map loaded and a start module
                    // other than the title, the module returns Exit; otherwise it returns to the
                    // title. Both stop the ambient sounds and the song first.
                    if (_quit)
                    {
                        if (MapHelper.TestModeMap != string.Empty && Main.StartModule != Modules.Title)
                        {
                            SoundHelper.StopAllAmbientSounds();
                            SoundHelper.StopSong();
                            result = ModuleAction.Exit;
                        }
                        else
                        {
                            SoundHelper.StopAllAmbientSounds();
                            SoundHelper.StopSong();
                            result = ModuleAction.Goto;
                            TargetModule = Modules.Title;
                        }
                    }

                    // The cursor jitter falls by 15% per frame and snaps to 0 below 1: from 8 it
                    // reaches 0 after 13 frames.
                    if (_cursorWobble > 0)
                    {
                        _cursorWobble = _cursorWobble * 0.85F;

                        if (_cursorWobble < 1)
                        {
                            _cursorWobble = 0;
                        }
                    }

                    // The arrows' sway phase wraps at 2π so the float stays small.
                    _cursorWave += 0.1F;

                    if (_cursorWave > MathHelper.TwoPi)
                    {
                        _cursorWave -= MathHelper.TwoPi;
                    }

                    // Menu popup slide: from 20 pixels it reaches 0 in 10 frames.
                    if (_popupOffset > 0)
                    {
                        _popupOffset -= 2;
                    }
                }

                // Gameplay block, run in Normal and in Dead, so the player keeps moving and
                // baddies keep coming while the game-over popup shows. It reads input, steps the
                // physics, then resolves bullets, ropes, bubbles, shooters, baddies, player
                // contacts, animation, scrolling, particles and map controls, in that order.
                if (_gameState == GameState.Normal || _gameState == GameState.Dead)
                {
                    // Input per player state, giving _ax and _ay or a state change. Dead,
                    // LandingCrouch and Escaped take no input here.
                    switch (_playerState)
                    {
                        case PlayerState.Standing:
                        case PlayerState.Walking:
                            // Left wins over Right when both are held. 4 is the walking
                            // acceleration; the body's MaxSpeedX of 4 caps the speed.
                            if (Utility.Input.CheckInput(InputType.KeyboardLeft) || Utility.Input.CheckInput(InputType.GamePadLeft))
                            {
                                _ax = -4;
                            }
                            else if (Utility.Input.CheckInput(InputType.KeyboardRight) || Utility.Input.CheckInput(InputType.GamePadRight))
                            {
                                _ax = 4;
                            }

                            // Up or FireA starts a 7-frame crouch; the Crouching case launches the
                            // jump when it reaches 0. The horizontal input is kept as
                            // _speedAtJumping, so a running jump keeps its direction.
                            if (Utility.Input.CheckInput(InputType.KeyboardUp) || Utility.Input.CheckInput(InputType.GamePadFireA))
                            {
                                SetPlayerState(PlayerState.Crouching, 7);
                                _speedAtJumping = _ax;
                                _jumpSpeed = JUMP_SPEED_MEDIUM;
                            }

                            // Down is checked after Up, so with both held the player ducks instead
                            // of crouching to jump.
                            if (Utility.Input.CheckInput(InputType.KeyboardDown) || Utility.Input.CheckInput(InputType.GamePadDown))
                            {
                                SetPlayerState(PlayerState.Ducking, 0);
                            }

                            // On a bubble the body gets a steady upward push of 1, capped at 1.5
                            // by its MaxSpeedY, and pickups are not offered.
                            if (_currentBubble != null)
                            {
                                _ay = -1;
                            }
                            else
                            {
                                // FireB picks up or cycles the pockets. It acts even with nothing
                                // to pick up when a pocket is filled: PickupObject then shifts the
                                // pockets along and drops the item in slot 2.
                                if (Utility.Input.CheckInput(InputType.KeyboardFire2, false) || Utility.Input.CheckInput(InputType.GamePadFireB, false))
                                {
                                    PhysicsBody collectable = GetOverlappingCollectable();

                                    if (collectable != null || _pockets[0] != null || _pockets[1] != null || _pockets[2] != null)
                                    {
                                        PickupObject(collectable);

                                        if (collectable != null)
                                        {
                                            for (int i = 0; i < 8; i++)
                                            {
                                                // Eight sparks start at random spots over the item,
                                                // each with 0-4 frames of random delay.
                                                Particle particle = new Particle((int)collectable.X + Utility.GetRandomInt(5, 35), (int)collectable.Y + Utility.GetRandomInt(30, 40), Particle.ParticleTypes.PickupSpark);
                                                particle.Delay = Utility.GetRandomInt(0, 4);
                                                _spawnerParticles.Add(particle);
                                            }
                                        }

                                        SoundHelper.PlaySound(SoundHelper.SFX.Pickup);

                                        // The pocket HUD shakes after each pickup or cycle,
                                        // decaying in the gameplay block.
                                        _pocketWobble = 4;
                                        _pocketWobbleAngle = 0;
                                    }
                                }
                            }

                            break;
                        // Ducking allows turning without moving. Releasing Down sets the counter
                        // to 2; the animation switch then plays the stand-up animation and returns
                        // to Standing when it completes.
                        case PlayerState.Ducking:
                            if (Utility.Input.CheckInput(InputType.KeyboardLeft) || Utility.Input.CheckInput(InputType.GamePadLeft))
                            {
                                _playerSprite.Facing = Sprite.SpriteFacing.Left;
                            }
                            else if (Utility.Input.CheckInput(InputType.KeyboardRight) || Utility.Input.CheckInput(InputType.GamePadRight))
                            {
                                _playerSprite.Facing = Sprite.SpriteFacing.Right;
                            }

                            if (Utility.Input.CheckInput(InputType.KeyboardDown) == false && Utility.Input.CheckInput(InputType.GamePadDown) == false)
                            {
                                _playerStateCounter = 2;
                            }

                            // Same bubble push and pickup handling as in Standing and Walking.
                            if (_currentBubble != null)
                            {
                                _ay = -1;
                            }
                            else
                            {
                                if (Utility.Input.CheckInput(InputType.KeyboardFire2, false) || Utility.Input.CheckInput(InputType.GamePadFireB, false))
                                {
                                    PhysicsBody collectable = GetOverlappingCollectable();

                                    if (collectable != null || _pockets[0] != null || _pockets[1] != null || _pockets[2] != null)
                                    {
                                        PickupObject(collectable);

                                        if (collectable != null)
                                        {
                                            for (int i = 0; i < 8; i++)
                                            {
                                                Particle particle = new Particle((int)collectable.X + Utility.GetRandomInt(5, 35), (int)collectable.Y + Utility.GetRandomInt(30, 40), Particle.ParticleTypes.PickupSpark);
                                                particle.Delay = Utility.GetRandomInt(0, 4);
                                                _spawnerParticles.Add(particle);
                                            }
                                        }

                                        SoundHelper.PlaySound(SoundHelper.SFX.Pickup);

                                        _pocketWobble = 4;
                                        _pocketWobbleAngle = 0;
                                    }
                                }
                            }

                            break;
                        // The crouch counts down from its starting value of 7 and launches on
                        // reaching 0.
                        case PlayerState.Crouching:
                            _playerStateCounter -= 1;

                            if (_playerStateCounter == 0)
                            {
                                // A small jump set up by an edge or a bubble becomes a normal jump
                                // if Up or FireA is held on the launch frame.
                                if (_jumpSpeed == JUMP_SPEED_SMALL)
                                {
                                    if (Utility.Input.CheckInput(InputType.KeyboardUp) || Utility.Input.CheckInput(InputType.GamePadFireA))
                                    {
                                        _jumpSpeed = JUMP_SPEED_MEDIUM;
                                    }
                                }

                                // Jumping off a bubble restores platform collision, gravity and
                                // the fall limit of 12. With the head against something it tumbles
                                // off instead of jumping, and bubble boarding is blocked for 20
                                // frames.
                                if (_currentBubble != null)
                                {
                                    _currentBubble = null;
                                    _physics.RemoveCollisionExclusion("PLAYER", "PLATFORM");
                                    _playerBody.GravityAware = true;
                                    _playerBody.MaxSpeedY = 12;

                                    if (_playerBody.CollideUp == true)
                                    {
                                        _bubbleFallTimer = 20;

                                        SetPlayerState(PlayerState.Tumbling, 0);
                                        SoundHelper.PlaySound(SoundHelper.SFX.Jump);
                                    }
                                    else
                                    {
                                        _ay = _jumpSpeed;
                                        _ax = _speedAtJumping;
                                        SetPlayerState(PlayerState.Jumping, 0);
                                        SoundHelper.PlaySound(SoundHelper.SFX.Jump);
                                    }
                                }
                                else
                                {
                                    _ay = _jumpSpeed;
                                    _ax = _speedAtJumping;
                                    SetPlayerState(PlayerState.Jumping, 0);
                                    SoundHelper.PlaySound(SoundHelper.SFX.Jump);
                                }
                            }
                            else if (_currentBubble != null)
                            {
                                _ay = -1;
                            }
                            break;
                        // In the air the captured horizontal acceleration is reapplied every
                        // frame; input has no effect until the player lands, grabs a rope or
                        // boards a bubble.
                        case PlayerState.Jumping:
                        case PlayerState.Tumbling:
                        case PlayerState.FlyingOffRope:
                            _ax = _speedAtJumping;
                            break;
                        // On a rope the body gets no acceleration of its own. It is pinned to the
                        // rope's last node after the rope update, and input acts on the rope
                        // instead.
                        case PlayerState.OnRope:
                            _ax = _ay = 0;

                            if (Utility.Input.CheckInput(InputType.KeyboardLeft) || Utility.Input.CheckInput(InputType.GamePadLeft))
                            {
                                // Left and Right push the last node sideways, which swings the
                                // rope.
                                _currentRope.Nodes[_currentRope.Nodes.Count - 1].AccX = -1;
                            }

                            if (Utility.Input.CheckInput(InputType.KeyboardRight) || Utility.Input.CheckInput(InputType.GamePadRight))
                            {
                                _currentRope.Nodes[_currentRope.Nodes.Count - 1].AccX = 1;
                            }

                            // Up shortens every segment by 2 divided by the node count per frame,
                            // so the change is spread over the rope: with 8 nodes each segment
                            // loses 0.25. Climbing stops once the segment length is 10 or less.
                            if (Utility.Input.CheckInput(InputType.KeyboardUp) || Utility.Input.CheckInput(InputType.GamePadUp))
                            {
                                if (_currentRope.NodeLength > 10)
                                {
                                    _currentRope.NodeLength -= (2F / _currentRope.Nodes.Count);
                                }
                            }

                            // Down lengthens the segments by the same per-frame step.
                            if (Utility.Input.CheckInput(InputType.KeyboardDown) || Utility.Input.CheckInput(InputType.GamePadDown))
                            {
                                _currentRope.NodeLength += (2F / _currentRope.Nodes.Count);
                            }

                            // FireB lets go. _ropeSettleTimer is 30 on a grab, counts down each
                            // frame and is zeroed whenever FireB is up, so only a press held since
                            // the grab is delayed; a fresh press lets go at once.
                            if (Utility.Input.CheckInput(InputType.KeyboardFire2) || Utility.Input.CheckInput(InputType.GamePadFireB))
                            {
                                if (_ropeSettleTimer == 0)
                                {
                                    SetPlayerState(PlayerState.FlyingOffRope, 0);
                                    _playerBody.GravityAware = true;
                                    // Launch speed is twice the last node's movement in its last
                                    // step, X minus OldX. Example: a node moving 3 pixels per
                                    // frame gives a speed of 6, a MaxSpeedX of 6 and an upward
                                    // SpeedY of -3. The limit is capped at 10, and below 2 there
                                    // is no upward kick.
                                    _speedAtJumping = (_currentRope.Nodes[_currentRope.Nodes.Count - 1].X - _currentRope.Nodes[_currentRope.Nodes.Count - 1].OldX) * 2;
                                    _playerBody.MaxSpeedX = Math.Abs(_speedAtJumping);
                                    _fallStartDepth = _depth;


                                    if (_playerBody.MaxSpeedX > 10)
                                    {
                                        _playerBody.MaxSpeedX = 10;
                                    }

                                    if (_playerBody.MaxSpeedX >= 2)
                                    {
                                        _playerBody.SpeedY = -(_playerBody.MaxSpeedX / 2);
                                    }
                                    else
                                    {
                                        _playerBody.SpeedY = 0;
                                    }

                                    // The rope end goes back to a light mass and the 10-frame fall
                                    // timer keeps this rope from being caught again at once; the
                                    // fall is measured from the depth at release.
                                    _currentRope.SetEndMass(3);
                                    _ropeFallTimer = 10;
                                    _currentRope = null;
                                    _ropeSettleTimer = 0;
                                }
                            }
                            else
                            {
                                _ropeSettleTimer = 0;
                            }
                            break;
                    }

                    // Firing needs a weapon and a finished cooldown and is refused while tumbling
                    // or dead; it works on foot, ducking, on ropes, on bubbles and in the air.
                    if (_playerState != PlayerState.Tumbling && _playerState != PlayerState.Dead && _currentWeapon != WeaponType.None && _bulletDelay == 0)
                    {
                        if (Utility.Input.CheckInput(InputType.KeyboardFire1) || Utility.Input.CheckInput(InputType.ShoulderLeft) || Utility.Input.CheckInput(InputType.ShoulderRight))
                        {
                            FireBullet();
                        }
                    }

                    // Acceleration is applied before the physics step, so everything below sees
                    // positions and collision flags from this frame's step.
                    _playerBody.Accelerate(_ax, _ay);

                    _physics.Update();
                    // The super bullet and firing timers tick once per physics step.
                    if (_superBulletCounter > 0)
                    { 
                        _superBulletCounter--;
                    }
                    if (_bulletDelay > 0)
                    {
                        _bulletDelay--;
                    }

                    // Bullets come next. Removals are gathered in a list and applied after the
                    // loop because _bullets can't change while it is being enumerated.
                    _bulletHitList.Clear();

                    List<Sprite> removeBullets = new List<Sprite>();

                    foreach (Sprite sprite in _bullets)
                    {
                        if (sprite.Body != null)
                        {
                            // The 24x24 bullet sprite sits 16 pixels up and left of its 16x16
                            // body.
                            sprite.Update(Vector2.Zero);
                            sprite.X = sprite.Body.X - 16;
                            sprite.Y = sprite.Body.Y - 16;

                            // Torch bullets, marked through Data by FireBullet, leave a flame
                            // particle each frame. For fast bullets it is placed behind, on the
                            // side away from the facing.
                            if (sprite.Data == "BulletHitParticle2")
                            {
                                if (Math.Abs(sprite.Body.SpeedX) < 3)
                                {
                                    _generalParticles.Add(new Particle((int)sprite.X + Utility.GetRandomInt(10, 20), (int)sprite.Y + Utility.GetRandomInt(25, 30), Particle.ParticleTypes.FlameTrail));
                                }
                                else
                                {
                                    int flameX = sprite.Facing == Sprite.SpriteFacing.Left ? (int)sprite.X + 14 : (int)sprite.X - 12;

                                    _generalParticles.Add(new Particle(flameX + Utility.GetRandomInt(12, 20), (int)sprite.Y + Utility.GetRandomInt(12, 20), Particle.ParticleTypes.FlameTrail));
                                }
                            }

                            // Only slow bullets, the lobs fired while ducking, take their frame
                            // from vertical speed; fast ones keep the frame FireBullet gave them.
                            // Bow: frame 1 while rising, then one frame per unit of falling speed
                            // up to 8. Knife: bands 2 wide from below -6 to 6 and over; SpeedY -3
                            // gives frame 3.
                            if (Math.Abs(sprite.Body.SpeedX) < 3)
                            {
                                switch (sprite.CurrentAnimation.ID)
                                {
                                    case "BULLET_BOW":
                                        if (sprite.Body.SpeedY < 0)
                                        {
                                            sprite.CurrentAnimation.FrameIndex = 1;
                                        }
                                        else
                                        {
                                            if (sprite.Body.SpeedY < 2)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 2;
                                            }
                                            else if (sprite.Body.SpeedY < 3)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 3;
                                            }
                                            else if (sprite.Body.SpeedY < 4)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 4;
                                            }
                                            else if (sprite.Body.SpeedY < 5)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 5;
                                            }
                                            else if (sprite.Body.SpeedY < 6)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 6;
                                            }
                                            else if (sprite.Body.SpeedY < 7)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 7;
                                            }
                                            else
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 8;
                                            }
                                        }
                                        break;
                                    case "BULLET_KNIFE":
                                        if (sprite.Body.SpeedY < -6)
                                        {
                                            sprite.CurrentAnimation.FrameIndex = 1;
                                        }
                                        else
                                        {
                                            if (sprite.Body.SpeedY < -4)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 2;
                                            }
                                            else if (sprite.Body.SpeedY < -2)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 3;
                                            }
                                            else if (sprite.Body.SpeedY < 0)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 4;
                                            }
                                            else if (sprite.Body.SpeedY < 2)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 5;
                                            }
                                            else if (sprite.Body.SpeedY < 4)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 6;
                                            }
                                            else if (sprite.Body.SpeedY < 6)
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 7;
                                            }
                                            else
                                            {
                                                sprite.CurrentAnimation.FrameIndex = 8;
                                            }
                                        }
                                        break;
                                }
                            }

                            // Floor hit: Bounce bullets, the horizontal shots, ricochet and fly
                            // on; Grip bullets, the lobs, burst and are removed. The particle side
                            // follows the direction of travel.
                            if (sprite.Body.CollideDown)
                            {
                                if (sprite.Body.DownCollisionBehaviour == CollisionBehaviour.Bounce)
                                {
                                    if (sprite.Body.SpeedX > 0)
                                    {
                                        for (int p = 0; p < 7; p++)
                                        {
                                            _generalParticles.Add(new Particle((int)sprite.X + Utility.GetRandomInt(8, 16), (int)sprite.Y + 28, Particle.ParticleTypes.BulletRicochetFloorRight));
                                        }
                                    }
                                    else
                                    {
                                        for (int p = 0; p < 7; p++)
                                        {
                                            _generalParticles.Add(new Particle((int)sprite.X + Utility.GetRandomInt(18, 26), (int)sprite.Y + 28, Particle.ParticleTypes.BulletRicochetFloorLeft));
                                        }
                                    }

                                    SoundHelper.PlaySound(SoundHelper.SFX.BulletRicochet);
                                }
                                else
                                {
                                    for (int p = 0; p < 7; p++)
                                    {
                                        // Hit particles get the bullet's Data, so torch and other
                                        // bullets can burst differently.
                                        _generalParticles.Add(new Particle((int)sprite.X + Utility.GetRandomInt(4, 20), (int)sprite.Y + 24, Particle.ParticleTypes.BulletHitDown, sprite.Data));
                                    }

                                    removeBullets.Add(sprite);

                                    SoundHelper.PlaySound(SoundHelper.SFX.BulletHit);
                                }
                            }

                            // A ceiling hit doesn't remove the bullet: slow ones burst visually
                            // and fast ones ricochet, and the physics step decides where it goes
                            // next.
                            if (sprite.Body.CollideUp)
                            {
                                if (Math.Abs(sprite.Body.SpeedX) < 3)
                                {
                                    for (int p = 0; p < 7; p++)
                                    {
                                        _generalParticles.Add(new Particle((int)sprite.X + Utility.GetRandomInt(10, 18), (int)sprite.Y + 8, Particle.ParticleTypes.BulletHitCeiling, sprite.Data));
                                    }
                                }
                                else if (sprite.Body.SpeedX > 0)
                                {
                                    for (int p = 0; p < 7; p++)
                                    {
                                        _generalParticles.Add(new Particle((int)sprite.X + Utility.GetRandomInt(8, 16), (int)sprite.Y + 8, Particle.ParticleTypes.BulletRicochetCeilingRight));
                                    }
                                }
                                else
                                {
                                    for (int p = 0; p < 7; p++)
                                    {
                                        _generalParticles.Add(new Particle((int)sprite.X + Utility.GetRandomInt(18, 26), (int)sprite.Y + 8, Particle.ParticleTypes.BulletRicochetCeilingLeft));
                                    }
                                }

                                SoundHelper.PlaySound(SoundHelper.SFX.BulletRicochet);
                            }

                            // A wall hit on either side removes the bullet.
                            if (sprite.Body.CollideLeft)
                            {
                                for (int p = 0; p < 7; p++)
                                {
                                    _generalParticles.Add(new Particle((int)sprite.X + 8, (int)sprite.Y + Utility.GetRandomInt(8, 16), Particle.ParticleTypes.BulletHitLeft, sprite.Data));
                                }

                                removeBullets.Add(sprite);

                                SoundHelper.PlaySound(SoundHelper.SFX.BulletHit);
                            }

                            if (sprite.Body.CollideRight)
                            {
                                for (int p = 0; p < 7; p++)
                                {
                                    _generalParticles.Add(new Particle((int)sprite.X + 24, (int)sprite.Y + Utility.GetRandomInt(8, 16), Particle.ParticleTypes.BulletHitRight, sprite.Data));
                                }

                                removeBullets.Add(sprite);

                                SoundHelper.PlaySound(SoundHelper.SFX.BulletHit);
                            }

                            // Bullets that leave the screen are removed.
                            if(sprite.IsOnScreen == false)
                            {
                                removeBullets.Add(sprite);
                            }

                            // Only the first BADDIE or GUARDIAN contact in the list counts, and
                            // either removes the bullet. A baddie hit is recorded for the baddie
                            // loop below instead of being handled here.
                            foreach (string entityID in sprite.Body.CollideList)
                            {
                                if (entityID.StartsWith("BADDIE"))
                                {
                                    _bulletHitList.Add(entityID);
                                    removeBullets.Add(sprite);
                                    break;
                                }
                                else if (entityID.StartsWith("GUARDIAN"))
                                {
                                    GameEntity entity = MapHelper.CurrentMap.Guardians.GetByID(entityID);

                                    if (entity != null)
                                    {
                                        // A guardian dies only to its matching weapon: type 1 to
                                        // the knife, 2 to the bow, 3 to the torch. Other bullets
                                        // vanish without affecting it.
                                        if (((entity.Type == "1" && _currentWeapon == WeaponType.Knife) || (entity.Type == "2" && _currentWeapon == WeaponType.Bow) || (entity.Type == "3" && _currentWeapon == WeaponType.Torch)))
                                        {
                                            // The guardian's body and sprite go, and dropping it
                                            // from the map's guardian list stops SetupMapObjects
                                            // from creating it again after a later door
                                            // transition.
                                            _physics.RemoveEntity(_physics.EntityList.GetByID(entityID));
                                            Sprite guardianSprite = SpriteHelper.Sprites.GetByID(entityID);
                                            guardianSprite.IsDead = true;
                                            MapHelper.CurrentMap.Guardians.RemoveByID(entity.ID);

                                            // Death effects: 20 large explosions with 0-8 frames
                                            // of random delay, 20 small ones staggered 2 frames
                                            // apart (delays 2 to 40), and 30 death particles,
                                            // followed by a 30-frame screen shake.
                                            for (int p = 0; p < 20; p++)
                                            {
                                                Particle particle = new Particle((int)guardianSprite.X + Utility.GetRandomInt(0, 48), (int)guardianSprite.Y + Utility.GetRandomInt(0, 48), Particle.ParticleTypes.ExplosionLarge);
                                                particle.Delay = Utility.GetRandomInt(0, 8);
                                                _generalParticles.Add(particle);
                                            }

                                            for (int p = 0; p < 20; p++)
                                            {
                                                Particle particle = new Particle((int)guardianSprite.X + Utility.GetRandomInt(-16, 48), (int)guardianSprite.Y + Utility.GetRandomInt(-16, 48), Particle.ParticleTypes.ExplosionSmall);
                                                particle.Delay = 2 + (p * 2);
                                                _generalParticles.Add(particle);
                                            }

                                            for (int p = 0; p < 30; p++)
                                            {
                                                Particle particle = new Particle((int)guardianSprite.X + Utility.GetRandomInt(16, 48), (int)guardianSprite.Y + Utility.GetRandomInt(0, 56), Particle.ParticleTypes.GuardianDeath);
                                                _generalParticles.Add(particle);
                                            }

                                            SoundHelper.PlaySound(SoundHelper.SFX.GuardianDeath);

                                            Main.StartDrawShake(30, 0.4F);
                                        }
                                    }

                                    removeBullets.Add(sprite);
                                    break;
                                }
                            }
                        }
                    }

                    // Each removed bullet leaves the physics world and the list, and its sprite is
                    // marked dead so the sprite helper can drop it.
                    foreach (Sprite sprite in removeBullets)
                    {
                        _physics.RemoveEntity(sprite.Body);
                        _bullets.Remove(sprite);
                        sprite.Body = null;
                        sprite.IsDead = true;
                    }

                    // Ropes not being held grow back by 0.2 per frame toward their starting
                    // segment length after being climbed.
                    foreach (Rope rope in _ropes)
                    {
                        if (rope != _currentRope)
                        {
                            if (rope.NodeLength < rope.InitialNodeLength)
                            {
                                rope.NodeLength += 0.2F;
                            }
                        }
                    }

                    // The rope step comes after the physics step, so the pinning below uses this
                    // frame's rope end.
                    _ropes.Update();

                    // Holding a rope: if the body at its pinned spot overlaps any entity, it goes
                    // back to the last clear spot and drops off tumbling, with the rope's swing as
                    // horizontal speed and a speed limit of 4. Otherwise the spot is recorded and
                    // the body is pinned to the last node, 8 pixels left so the 16-pixel body is
                    // centred on it.
                    if (_playerState == PlayerState.OnRope)
                    {
                        List<string> playerRopeCollide = _physics.IntersectingEntities(_playerBody, 0, 0).GetIDList();

                        if (playerRopeCollide.Count > 0)
                        {
                            _playerBody.X = _ropeLastGoodX;
                            _playerBody.Y = _ropeLastGoodY;
                            SetPlayerState(PlayerState.Tumbling, 0);
                            _playerBody.GravityAware = true;
                            _fallStartDepth = _depth;
                            _speedAtJumping = (_currentRope.Nodes[_currentRope.Nodes.Count - 1].X - _currentRope.Nodes[_currentRope.Nodes.Count - 1].OldX) * 2;
                            _playerBody.MaxSpeedX = 4;
                            _currentRope.SetEndMass(3);
                            _ropeFallTimer = 10;
                            _ax = 0;
                            _ay = 0;
                            _currentRope = null;
                            _ropeSettleTimer = 0;

                            SoundHelper.PlaySound(SoundHelper.SFX.Land);
                        }
                        else
                        {
                            _ropeLastGoodX = _playerBody.X;
                            _ropeLastGoodY = _playerBody.Y;
                            _playerBody.X = _currentRope.Nodes[_currentRope.Nodes.Count - 1].X - 8;
                            _playerBody.Y = _currentRope.Nodes[_currentRope.Nodes.Count - 1].Y;
                        }
                    }

                    // Grabbing is checked only in the air and not within 10 frames of letting go.
                    // The first rope whose nodes the body touches is taken, and the loop stops
                    // there.
                    if (_ropeFallTimer > 0)
                    {
                        _ropeFallTimer--;
                    }
                    else if (_playerState == PlayerState.FlyingOffRope || _playerState == PlayerState.Tumbling || _playerState == PlayerState.Jumping)
                    {
                        foreach (Rope rope in _ropes)
                        {
                            int collideNode = rope.GetBodyIntersectNode(_physics, _playerBody);

                            if (collideNode > -1 && _playerState != PlayerState.OnRope)
                            {
                                // A grab drops any bubble, turns gravity off and clears fall
                                // measurement, so a long fall that ends on a rope does no damage.
                                // The end mass rises to 20 while held and goes back to 3 on
                                // release.
                                _currentBubble = null;
                                _physics.RemoveCollisionExclusion("PLAYER", "PLATFORM");
                                _playerBody.MaxSpeedY = 12;
                                SetPlayerState(PlayerState.OnRope, 0);
                                _playerBody.GravityAware = false;
                                _fallStartDepth = -1;
                                rope.SetEndMass(20);

                                // The rope end jumps to the body, to its right edge when moving
                                // right.
                                if (_playerBody.SpeedX > 0)
                                {
                                    rope.MoveEnd(_playerBody.X + 16, _playerBody.Y);
                                }
                                else
                                {
                                    rope.MoveEnd(_playerBody.X, _playerBody.Y);
                                }

                                // The end starts with 75% of the body's horizontal speed, clamped
                                // to ±6: SpeedX 10 gives 7.5, clamped to 6.
                                float initialSpeed = _playerBody.SpeedX * 0.75f;

                                if (initialSpeed < -6)
                                {
                                    initialSpeed = -6;
                                }

                                if (initialSpeed > 6)
                                {
                                    initialSpeed = 6;
                                }

                                rope.Nodes[rope.NodeCount - 1].X += initialSpeed;
                                _currentRope = rope;
                                // The settle timer starts here; see the FireB handling in the
                                // OnRope case.
                                _ropeSettleTimer = 30;

                                SoundHelper.PlaySound(SoundHelper.SFX.Rope);

                                break;
                            }
                        }
                    }

                    if (_ropeSettleTimer > 0)
                    {
                        _ropeSettleTimer--;
                    }

                    // MapHelper returns the spawn points that fire this frame and the distance to
                    // the closest active spawner. Each spawn point adds a rising bubble, and its
                    // sound gets louder the closer it is: 100 minus a tenth of the distance, so
                    // 400 pixels away plays at 60, and nothing plays from 1000 on.
                    float closestBubbleSpawner = 0;
                    List<Vector2> bubbleSpawnList = MapHelper.RefreshActiveBubbleSpawners(_playerBody.X, _playerBody.Y, out closestBubbleSpawner);

                    if (bubbleSpawnList != null && bubbleSpawnList.Count > 0)
                    {
                        foreach (Vector2 spawn in bubbleSpawnList)
                        {
                            _bubbleIDCounter++;
                            
                            // The bubble sprite is placed 24 pixels up and left of the spawn
                            // point, on Layer3, with a running ID.
                            Sprite sprite = SpriteHelper.Add("BUBBLE", "", GraphicsHelper.GraphicsSheet.Sprite24x24, (int)spawn.X - 24, (int)spawn.Y - 24, "BUBBLE_DEFAULT");
                            sprite.ID = "Bubble" + _bubbleIDCounter.ToString("00");
                            sprite.Layer = Sprite.SpriteLayer.Layer3;
                            _bubbles.Add(sprite);

                            // Distance is measured from the middle of the player's 16x48 body.
                            float distanceFromSound = GeometryHelper.DistanceBetweenPoints(_playerBody.X + 8, _playerBody.Y + 24, spawn.X, spawn.Y);

                            if (distanceFromSound >= 0 && distanceFromSound < 1000)
                            {
                                int soundIntensity = 100 - ((int)distanceFromSound / 10);
                                SoundHelper.PlaySound(SoundHelper.SFX.BubblesAppear, soundIntensity, 0, false);
                            }
                        }
                    }

                    // Random bubbling from the nearest spawner at 75% of the distance-based
                    // volume: 400 pixels gives 60, then 45. One of six sounds is picked at random.
                    if (closestBubbleSpawner > 0 && closestBubbleSpawner < 1000 && Utility.GetRandomInt(0, 60) == 0)
                    {
                        int soundIntensity = 100 - ((int)closestBubbleSpawner / 10);
                        soundIntensity = (int)(soundIntensity * 0.75F);
                        int type = Utility.GetRandomInt(1, 6);

                        switch (type)
                        {
                            case 1:
                                SoundHelper.PlaySound(SoundHelper.SFX.Bubbles1, soundIntensity, 0, false);
                                break;
                            case 2:
                                SoundHelper.PlaySound(SoundHelper.SFX.Bubbles2, soundIntensity, 0, false);
                                break;
                            case 3:
                                SoundHelper.PlaySound(SoundHelper.SFX.Bubbles3, soundIntensity, 0, false);
                                break;
                            case 4:
                                SoundHelper.PlaySound(SoundHelper.SFX.Bubbles4, soundIntensity, 0, false);
                                break;
                            case 5:
                                SoundHelper.PlaySound(SoundHelper.SFX.Bubbles5, soundIntensity, 0, false);
                                break;
                            case 6:
                                SoundHelper.PlaySound(SoundHelper.SFX.Bubbles6, soundIntensity, 0, false);
                                break;
                        }
                    }

                    // On-screen spawners now and then throw crater particles up above themselves.
                    foreach (ActiveBubbleSpawner activeBubbleSpawner in MapHelper.ActiveBubbleSpawners)
                    {
                        if (activeBubbleSpawner.IsOnScreen && Utility.GetRandomInt(0, 15) == 0)
                        {
                            _spawnerParticles.Add(new Particle(Utility.GetRandomInt((int)activeBubbleSpawner.X - 24, (int)activeBubbleSpawner.X + 8), (int)activeBubbleSpawner.Y - 32, Particle.ParticleTypes.BubbleCrater));
                        }
                    }

                    SpriteList removeBubbleList = new SpriteList();

                    // Bubbles rise 1.5 pixels per frame and burst when a point near their top
                    // enters a WALL body, leaving a burst sprite; the sound and particles play
                    // only when the bubble is on screen. Burst bubbles are removed after the loop.
                    foreach (Sprite bubble in _bubbles)
                    {
                        bubble.Y -= 1.5F;

                        if (_physics.IsEntityAtPoint("WALL", (int)bubble.X + 20, (int)bubble.Y + 1))
                        {
                            removeBubbleList.Add(bubble);
                            bubble.IsDead = true;

                            SpriteHelper.Add("BURST" + bubble.ID, "", GraphicsHelper.GraphicsSheet.Sprite24x24, (int)bubble.X, (int)bubble.Y, "BUBBLE_BURST");

                            if (bubble.IsOnScreen)
                            {
                                SoundHelper.PlaySound(SoundHelper.SFX.Pop);

                                for (int p = 0; p < 5; p++)
                                {
                                    _generalParticles.Add(new Particle((int)bubble.X + 16, (int)bubble.Y + 16, Particle.ParticleTypes.BubbleBurst));
                                }
                            }
                        }
                        else
                        {
                            // Boarding needs no block timer, no bubble already being ridden, and a
                            // state other than rope, dead or ducking. The test point is the middle
                            // of the body's bottom edge, which must fall inside a 28x15 box within
                            // the bubble.
                            if (_bubbleFallTimer == 0 && _currentBubble == null && _playerState != PlayerState.OnRope && _playerState != PlayerState.Dead && _playerState != PlayerState.Ducking)
                            {
                                if (Utility.PointInArea((int)_playerBody.X + 8, (int)_playerBody.Y + 48, (int)bubble.X + 10, (int)bubble.Y + 11, 28, 15))
                                {
                                    // The body moves to 37 pixels above the bubble only when
                                    // ValidateEntityMove accepts that spot; otherwise the bubble
                                    // passes by.
                                    if (_physics.ValidateEntityMove(_playerBody, (int)_playerBody.X, (int)bubble.Y - 37))
                                    {
                                        _currentBubble = bubble;
                                        // While riding, platforms are passed through, gravity is
                                        // off and the vertical limit of 1.5 matches the bubble's
                                        // rise. Fall measurement resets, so landing on a bubble
                                        // ends a fall without damage.
                                        _physics.AddCollisionExclusion("PLAYER", "PLATFORM");
                                        _playerBody.GravityAware = false;
                                        _playerBody.Y = _currentBubble.Y - 37;
                                        _playerBody.MaxSpeedY = 1.5F;

                                        _playerBody.SpeedY = 0;
                                        _speedAtJumping = 0;
                                        _fallStartDepth = -1;
                                        SetPlayerState(PlayerState.Standing, 0);
                                        SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STAND");

                                        SoundHelper.PlaySound(SoundHelper.SFX.Land);

                                        // Five splash particles across the bubble, 4 pixels apart.
                                        for (int p = 12; p <= 28; p += 4)
                                        {
                                            _generalParticles.Add(new Particle((int)_currentBubble.X + p, (int)_currentBubble.Y + Utility.GetRandomInt(0, 8), Particle.ParticleTypes.BubbleSplash));
                                        }
                                    }
                                }

                            }
                        }
                    }

                    foreach (Sprite sprite in removeBubbleList)
                    {
                        _bubbles.Remove(sprite);
                    }

                    if (_bubbleFallTimer > 0)
                    {
                        _bubbleFallTimer--;
                    }

                    // Leaving a bubble happens when it has burst, the head hits something, or the
                    // feet leave its box. A standing or ducking player with no horizontal speed
                    // drops off tumbling; otherwise a 7-frame crouch leads to a small jump and the
                    // Crouching case clears the bubble at launch. Nothing happens while already
                    // crouching.
                    if (_currentBubble != null)
                    {
                        if (_currentBubble.IsDead || _playerBody.CollideUp || Utility.PointInArea((int)_playerBody.X + 8, (int)_playerBody.Y + 48, (int)_currentBubble.X + 10, (int)_currentBubble.Y + 11, 28, 15) == false)
                        {
                            if (_playerState != PlayerState.Crouching)
                            {
                                if (_playerState == PlayerState.Standing || _playerState == PlayerState.Ducking)
                                {
                                    if (_playerBody.SpeedX == 0)
                                    {
                                        _currentBubble = null;
                                        _physics.RemoveCollisionExclusion("PLAYER", "PLATFORM");

                                        if (_playerState == PlayerState.Ducking)
                                        {
                                            // A ducking body first moves down by its collision
                                            // offset, which the end of the previous frame set to
                                            // 24.
                                            _playerBody.Y += _playerBody.CollisionOffsetY;
                                        }

                                        _playerBody.GravityAware = true;
                                        _playerBody.MaxSpeedY = 12;
                                        SetPlayerState(PlayerState.Tumbling, 0);

                                        SoundHelper.PlaySound(SoundHelper.SFX.Jump);
                                    }
                                    else
                                    {
                                        SetPlayerState(PlayerState.Crouching, 7);
                                        _speedAtJumping = _ax;
                                        _jumpSpeed = JUMP_SPEED_SMALL;
                                    }
                                }
                                else
                                {
                                    SetPlayerState(PlayerState.Crouching, 7);
                                    _speedAtJumping = _ax;
                                    _jumpSpeed = JUMP_SPEED_SMALL;
                                }

                                // Either way, boarding is blocked for 20 frames.
                                _bubbleFallTimer = 20;
                            }
                        }
                    }

                    // Shooters count down each frame. At 0 or below the counter restarts at
                    // 250-350; at 1 the projectile fires; at 65, 64 frames before the shot, a
                    // sound plays if the shooter is in view; below 50 dust puffs appear on its
                    // firing side.
                    foreach (GameEntity shooter in MapHelper.CurrentMap.Shooters)
                    {
                        shooter.Counter -= 1;

                        if (shooter.Counter <= 0)
                        {
                            shooter.Counter = Utility.GetRandomInt(250, 350);
                        }
                        else if (shooter.Counter == 1)
                        {
                            AddShooterProjectile((int)shooter.Position.X, (int)shooter.Position.Y, shooter.Type);

                            // The lookup is indexed by shooter index. An entry stays null if no
                            // scenery animation is linked to that shooter, and then none restarts.
                            _shooterSpriteLookup[shooter.Index]?.CurrentAnimation.Restart();
                        }
                        else if (shooter.Counter == 65)
                        {
                            if (MapHelper.IsPointInView(shooter.Position))
                            {
                                SoundHelper.PlaySound(SoundHelper.SFX.Shooter);
                            }
                        }
                        else if (shooter.Counter < 50 && MapHelper.IsPointInView(shooter.Position))
                        {
                            if(Utility.GetRandomInt(0, 5) == 0)
                            {
                                if (shooter.Type == "SHOOTERLEFT")
                                {
                                    _generalParticles.Add(new Particle((int)shooter.Position.X - 12, (int)shooter.Position.Y, Particle.ParticleTypes.LandingDust));
                                }
                                else
                                {
                                    _generalParticles.Add(new Particle((int)shooter.Position.X + 12, (int)shooter.Position.Y, Particle.ParticleTypes.LandingDust));
                                }
                            }                            
                        }
                    }

                    // Spawning: once the delay reaches 0, AddBaddie is tried each frame while
                    // below the limit. A failed try leaves the delay at 0, so it retries next
                    // frame.
                    List<Sprite> removeBaddies = new List<Sprite>();

                    if (_baddieDelay == 0)
                    {
                        if(_baddies.Count < _baddieMax)
                        {
                            AddBaddie();
                        }
                    }
                    else
                    {
                        _baddieDelay--;
                    }

                    // Each baddie is killed, despawned, stopped by a wall, or moved with its
                    // sprite synced to its body.
                    foreach (Sprite baddie in _baddies)
                    {
                        if (baddie.Body != null)
                        {
                            // A bullet hit from this frame or an IsDead flag, set on projectiles
                            // that touch the player, kills the baddie. The death effect is chosen
                            // from the type number AddBaddie stored in Data; types not listed get
                            // none.
                            if (_bulletHitList.Contains(baddie.ID) || baddie.IsDead)
                            {
                                removeBaddies.Add(baddie);

                                if (baddie.Data != string.Empty)
                                {
                                    int baddieType = int.Parse(baddie.Data);

                                    switch (baddieType)
                                    {
                                        case 1:
                                        case 2:
                                        case 3:
                                            _generalParticles.Add(new Particle((int)baddie.X, (int)baddie.Y, Particle.ParticleTypes.ExplosionLarge));

                                            for (int p = 0; p < 4; p++)
                                            {
                                                Particle particle = new Particle((int)baddie.X + Utility.GetRandomInt(-16, 16), (int)baddie.Y + Utility.GetRandomInt(-16, 16), Particle.ParticleTypes.ExplosionSmall);
                                                particle.Delay = 2 + (p * 2);
                                                _generalParticles.Add(particle);
                                            }

                                            // Types 1-3 also throw a head piece and 10 body pieces
                                            // that carry the type number, plus 4 plain death
                                            // particles.
                                            _baddieParticles.Add(new Particle((int)baddie.X + 2, (int)baddie.Y - 10, Particle.ParticleTypes.DeathJellyFishHead, baddieType.ToString()));

                                            for (int p = 0; p < 4; p++)
                                            {
                                                _baddieParticles.Add(new Particle((int)baddie.X + Utility.GetRandomInt(10, 22), (int)baddie.Y + Utility.GetRandomInt(10, 22), Particle.ParticleTypes.DeathParticle, ""));
                                            }

                                            for (int p = 0; p < 10; p++)
                                            {
                                                _baddieParticles.Add(new Particle((int)baddie.X + Utility.GetRandomInt(10, 22), (int)baddie.Y + Utility.GetRandomInt(10, 22), Particle.ParticleTypes.DeathJellyFish, baddieType.ToString()));
                                            }

                                            SoundHelper.PlaySound(SoundHelper.SFX.Hit3, 60, Utility.GetRandomFloat(0, 0.1F), false);

                                            break;
                                        case 4:
                                        case 5:
                                        case 6:
                                        case 7:
                                            _generalParticles.Add(new Particle((int)baddie.X, (int)baddie.Y, Particle.ParticleTypes.ExplosionLarge));

                                            for (int p = 0; p < 4; p++)
                                            {
                                                Particle particle = new Particle((int)baddie.X + Utility.GetRandomInt(-16, 16), (int)baddie.Y + Utility.GetRandomInt(-16, 16), Particle.ParticleTypes.ExplosionSmall);
                                                particle.Delay = 2 + (p * 2);
                                                _generalParticles.Add(particle);
                                            }

                                            for (int p = 0; p < 10; p++)
                                            {
                                                _baddieParticles.Add(new Particle((int)baddie.X + Utility.GetRandomInt(10, 22), (int)baddie.Y + Utility.GetRandomInt(10, 22), Particle.ParticleTypes.DeathParticle, ""));
                                            }

                                            for (int p = 0; p < 5; p++)
                                            {
                                                // Spinner pieces carry the type minus 3, so types
                                                // 4-7 give 1 to 4.
                                                _baddieParticles.Add(new Particle((int)baddie.X + Utility.GetRandomInt(10, 22), (int)baddie.Y + Utility.GetRandomInt(10, 22), Particle.ParticleTypes.DeathSpinner, "" + (baddieType - 3)));
                                            }

                                            SoundHelper.PlaySound(SoundHelper.SFX.Hit1, 60, Utility.GetRandomFloat(-0.5F, 0.5F), false);

                                            break;
                                        case 9:
                                        case 10:
                                        case 11:
                                            _generalParticles.Add(new Particle((int)baddie.X, (int)baddie.Y, Particle.ParticleTypes.ExplosionSmall));
                                            // The first loop steps by 1 radian, giving 7 particles
                                            // at angles 0 to 6; the second steps by 0.5, giving
                                            // 13. Each starts 8 pixels from the centre and carries
                                            // its angle as text.
                                            for (float i = 0; i < MathHelper.TwoPi; i++)
                                            {
                                                _baddieParticles.Add(new Particle((int)baddie.X + 16 + (int)(Math.Cos(i) * 8), (int)baddie.Y + 16 + (int)(Math.Sin(i) * 8), Particle.ParticleTypes.DeathBlob2, i.ToString()));
                                            }

                                            for (float i = 0; i < MathHelper.TwoPi; i += 0.5F)
                                            {
                                                _baddieParticles.Add(new Particle((int)baddie.X + 16 + (int)(Math.Cos(i) * 8), (int)baddie.Y + 16 + (int)(Math.Sin(i) * 8), Particle.ParticleTypes.DeathBlob, i.ToString()));
                                            }

                                            SoundHelper.PlaySound(SoundHelper.SFX.Hit2, 60, Utility.GetRandomFloat(0, 0.5F), false);

                                            break;
                                        case 13:
                                        case 14:
                                        case 15:
                                        case 16:
                                            _generalParticles.Add(new Particle((int)baddie.X, (int)baddie.Y, Particle.ParticleTypes.ExplosionSmall));

                                            // 13 ghost pieces at half-radian steps round the
                                            // centre, then the eyes.
                                            for (float i = 0; i < MathHelper.TwoPi; i += 0.5F)
                                            {
                                                _baddieParticles.Add(new Particle((int)baddie.X + 16 + (int)(Math.Cos(i) * 8), (int)baddie.Y + 16 + (int)(Math.Sin(i) * 8), Particle.ParticleTypes.DeathGhost, i.ToString()));
                                            }

                                            _baddieParticles.Add(new Particle((int)baddie.X + 8, (int)baddie.Y + 8, Particle.ParticleTypes.DeathGhostEyes, ""));

                                            SoundHelper.PlaySound(SoundHelper.SFX.Hit5, 60, Utility.GetRandomFloat(0, 0.1F), false);

                                            break;
                                        case 17:
                                        case 18:
                                            _generalParticles.Add(new Particle((int)baddie.X, (int)baddie.Y, Particle.ParticleTypes.ExplosionLarge));

                                            for (int p = 0; p < 4; p++)
                                            {
                                                Particle particle = new Particle((int)baddie.X + Utility.GetRandomInt(-16, 16), (int)baddie.Y + Utility.GetRandomInt(-16, 16), Particle.ParticleTypes.ExplosionSmall);
                                                particle.Delay = 2 + (p * 2);
                                                _generalParticles.Add(particle);
                                            }

                                            for (int p = 0; p < 20; p++)
                                            {
                                                _baddieParticles.Add(new Particle((int)baddie.X + Utility.GetRandomInt(10, 22), (int)baddie.Y + Utility.GetRandomInt(10, 22), Particle.ParticleTypes.DeathSpark, ""));
                                            }

                                            SoundHelper.PlaySound(SoundHelper.SFX.Hit4, 60, Utility.GetRandomFloat(-0.2F, 0.2F), false);

                                            break;
                                    }
                                }
                            }
                            else if (baddie.X < MapHelper.OffsetX - 300 || baddie.X > MapHelper.OffsetX + GraphicsHelper.BufferWidth + 300 || baddie.Y < MapHelper.OffsetY - 300 || baddie.Y > MapHelper.OffsetY + GraphicsHelper.BufferHeight + 300)
                            {
                                removeBaddies.Add(baddie);
                            }
                            else if (baddie.MovementType == Sprite.SpriteMovementType.ProjectileLeft && baddie.Body.CollideLeft)
                            {
                                for (int p = 0; p < 5; p++)
                                {
                                    _generalParticles.Add(new Particle((int)baddie.X + 8, (int)baddie.Y + Utility.GetRandomInt(8, 16), Particle.ParticleTypes.ProjectileHitLeft));
                                }

                                removeBaddies.Add(baddie);

                                SoundHelper.PlaySound(SoundHelper.SFX.BulletHit);
                            }
                            else if (baddie.MovementType == Sprite.SpriteMovementType.ProjectileRight && baddie.Body.CollideRight)
                            {
                                for (int p = 0; p < 5; p++)
                                {
                                    _generalParticles.Add(new Particle((int)baddie.X + 32, (int)baddie.Y + Utility.GetRandomInt(8, 16), Particle.ParticleTypes.ProjectileHitRight));
                                }

                                removeBaddies.Add(baddie);

                                SoundHelper.PlaySound(SoundHelper.SFX.BulletHit);
                            }
                            else
                            {
                                // The sprite follows the body, offset by the definition's
                                // BodyOffset.
                                baddie.X = baddie.Body.X - baddie.BodyOffset.X;
                                baddie.Y = baddie.Body.Y - baddie.BodyOffset.Y;

                                switch (baddie.CurrentAnimation.ID)
                                {
                                    case "BaddieProjectileDefault":
                                        // The projectile trail drops a particle on frames where
                                        // its body X is even.
                                        if ((int)baddie.Body.X % 2 == 0)
                                        {
                                            _baddieParticles.Add(new Particle((int)baddie.Body.X + 4, (int)baddie.Body.Y - 3, Particle.ParticleTypes.ArrowTrail, ""));
                                        }
                                        break;
                                    case "Baddie_LargeOrangeSpinner":
                                    case "Baddie_SmallOrangeSpinner":
                                        if (Utility.GetRandomInt(0, 10) == 0)
                                        {
                                            // Sparks appear between 14 pixels up and left of the
                                            // body's centre and the centre itself.
                                            int X = (int)baddie.Body.X + baddie.Body.Width / 2 - 14 + Utility.GetRandomInt(0, 14);
                                            int Y = (int)baddie.Body.Y + baddie.Body.Height / 2 - 14 + Utility.GetRandomInt(0, 14);

                                            _baddieParticles.Add(new Particle(X, Y, Particle.ParticleTypes.BaddieSpark2, "4"));
                                        }
                                        break;
                                    case "Baddie_LargeBlueSpinner":
                                    case "Baddie_SmallBlueSpinner":
                                        if (Utility.GetRandomInt(0, 10) == 0)
                                        {
                                            int X = (int)baddie.Body.X + baddie.Body.Width / 2 - 14 + Utility.GetRandomInt(0, 14);
                                            int Y = (int)baddie.Body.Y + baddie.Body.Height / 2 - 14 + Utility.GetRandomInt(0, 14);

                                            _baddieParticles.Add(new Particle(X, Y, Particle.ParticleTypes.BaddieSpark2, "5"));
                                        }
                                        break;
                                    case "Baddie_LargeSpark":
                                    case "Baddie_SmallSpark":
                                        if (Utility.GetRandomInt(0, 10) == 0)
                                        {
                                            int X = (int)baddie.Body.X + baddie.Body.Width / 2 - 14 + Utility.GetRandomInt(0, 14);
                                            int Y = (int)baddie.Body.Y + baddie.Body.Height / 2 - 14 + Utility.GetRandomInt(0, 14);

                                            _baddieParticles.Add(new Particle(X, Y, Particle.ParticleTypes.BaddieSpark1));
                                        }
                                        break;
                                }
                            }
                        }
                    }

                    foreach (Sprite sprite in removeBaddies)
                    {
                        _physics.RemoveEntity(sprite.Body);
                        _baddies.Remove(sprite);
                        sprite.Body = null;
                        sprite.IsDead = true;
                    }

                    // Landing is resolved only for airborne states and only when the physics step
                    // reported contacts. A FLOOR body is preferred; a PLATFORM is used when there
                    // is none.
                    if (_playerBody.CollideList.Count > 0)
                    {
                        if (_playerState == PlayerState.Jumping || _playerState == PlayerState.Tumbling || _playerState == PlayerState.FlyingOffRope)
                        {
                            bool doFloorCalc = false;
                            PhysicsBodyList list = _physics.GetEntityList(_playerBody.CollideList);
                            PhysicsBody floor = list.GetByIDWildcard("FLOOR");

                            if (floor == null)
                            {
                                floor = list.GetByIDWildcard("PLATFORM");
                            }

                            if (floor != null)
                            {
                                if (_playerBody.CollideDown == true)
                                {
                                    // On a floor landing, a body more than 8 pixels past an edge
                                    // is pulled back so it stands at most half off. Example: a
                                    // floor at X 100 and 64 wide moves bodies left of 92 to 92 and
                                    // bodies right of 157 to 156.
                                    if (_playerBody.X < floor.X - 8 || _playerBody.X > floor.X + floor.Width - 7)
                                    {
                                        if (_playerBody.X < floor.X)
                                        {
                                            _playerBody.X = floor.X - 8;
                                        }
                                        else
                                        {
                                            _playerBody.X = floor.X + floor.Width - 8;
                                        }
                                    }

                                    doFloorCalc = true;
                                }

                                if (doFloorCalc == false)
                                {
                                    // A side contact whose feet are no more than 5 pixels below
                                    // the floor's top counts as landing on its ledge and snaps the
                                    // body to the nearer edge.
                                    if (_playerBody.CollideLeft == true || _playerBody.CollideRight == true)
                                    {
                                        if (_playerBody.Y + _playerBody.Height <= floor.Y + 5)
                                        {
                                            if (_playerBody.X < floor.X)
                                            {
                                                _playerBody.X = floor.X - 8;
                                            }
                                            else
                                            {
                                                _playerBody.X = floor.X + floor.Width - 8;
                                            }

                                            doFloorCalc = true;
                                        }
                                    }
                                }
                            }

                            // The body stops and is set on top of the floor. Fall damage uses rows
                            // fallen: over 41 kills unless invincible, and over 35, 29 and 23 give
                            // heavy, medium and light landings. Example: a fall from depth 100 to
                            // 131 is 31 rows, a medium landing.
                            if (doFloorCalc)
                            {
                                _playerBody.SpeedX = 0;
                                _playerBody.SpeedY = 0;
                                _playerBody.Y = floor.Y - _playerBody.Height;

                                if (_fallStartDepth > -1 && _depth - _fallStartDepth > 41 && _invincible == 0)
                                {
                                    // The Dead player state lasts 200 frames. Lives count down to
                                    // 0 first and the game ends only on a fatal landing at 0
                                    // lives, so starting with 3 lives allows three recoveries.
                                    SetPlayerState(PlayerState.Dead, 200);

                                    if (_lives > 0)
                                    {
                                        _lives--;
                                    }
                                    else
                                    {
                                        _gameState = GameState.Dead;
                                        _gameStateCounter = 250;
                                        _popupOffset = 20;
                                    }

                                    SpriteHelper.SetAnimation(_playerSprite, "PLAYER_DEAD");
                                    SoundHelper.PlaySound(SoundHelper.SFX.DieSplat);

                                    // Two rows of 9 dust particles across the landing spot, with a
                                    // 10-frame shake.
                                    for (int p = -15; p <= 17; p += 4)
                                    {
                                        _generalParticles.Add(new Particle((int)_playerBody.X + p, (int)_playerBody.Y + 42, Particle.ParticleTypes.LandingDust));
                                        _generalParticles.Add(new Particle((int)_playerBody.X + p, (int)_playerBody.Y + 44, Particle.ParticleTypes.LandingDust));
                                    }

                                    Main.StartDrawShake(10, 0.2F);
                                }
                                else if (_fallStartDepth > -1 && _depth - _fallStartDepth > 35)
                                {
                                    SetPlayerState(PlayerState.LandingCrouch, 0);
                                    SpriteHelper.SetAnimation(_playerSprite, "PLAYER_LANDING_CROUCH_HEAVY");
                                    Main.StartDrawShake(8, 0.2F);

                                    AddLandingParticles(2);

                                }
                                else if (_fallStartDepth > -1 && _depth - _fallStartDepth > 29)
                                {
                                    SetPlayerState(PlayerState.LandingCrouch, 0);
                                    SpriteHelper.SetAnimation(_playerSprite, "PLAYER_LANDING_CROUCH_MEDIUM");
                                    Main.StartDrawShake(6, 0.2F);

                                    AddLandingParticles(2);
                                }
                                else if (_fallStartDepth > -1 && _depth - _fallStartDepth > 23)
                                {
                                    SetPlayerState(PlayerState.LandingCrouch, 0);
                                    SpriteHelper.SetAnimation(_playerSprite, "PLAYER_LANDING_CROUCH_LIGHT");
                                    Main.StartDrawShake(4, 0.2F);

                                    AddLandingParticles(1);
                                }
                                else
                                {
                                    SetPlayerState(PlayerState.Standing, 0);
                                    SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STAND");

                                    AddLandingParticles(0);
                                }

                                // The fall measurement ends with any landing, and a new one starts
                                // on the next downward movement.
                                _fallStartDepth = -1;

                                SoundHelper.PlaySound(SoundHelper.SFX.Land);
                            }
                            else
                            {
                                // No landing: a side hit reverses the air speed, and any contact
                                // knocks the player into a tumble with bubble boarding blocked for
                                // 20 frames.
                                if (_playerBody.CollideLeft == true || _playerBody.CollideRight == true)
                                {
                                    _speedAtJumping = -_speedAtJumping;
                                }

                                SetPlayerState(PlayerState.Tumbling, 0);
                                SoundHelper.PlaySound(SoundHelper.SFX.Land);
                                _bubbleFallTimer = 20;
                            }
                        }

                    }

                    // Walking off an edge: when nothing is under the two middle foot points and no
                    // bubble is being ridden, a 7-frame crouch leads to a jump. It is large when a
                    // FLOOR body is under either outer foot column, small otherwise.
                    if (_playerState == PlayerState.Standing || _playerState == PlayerState.Walking || _playerState == PlayerState.Ducking)
                    {
                        if (_currentBubble == null && IsEntityAtFeet() == false)
                        {
                            PhysicsBody entityLeft = _physics.GetEntityAtPoint((int)_playerBody.X, (int)_playerBody.Y + _playerBody.Height + 1);
                            PhysicsBody entityRight = _physics.GetEntityAtPoint((int)_playerBody.X + 15, (int)_playerBody.Y + _playerBody.Height + 1);

                            bool fallOffFloor = (entityLeft != null && entityLeft.ID.StartsWith("FLOOR")) || (entityRight != null && entityRight.ID.StartsWith("FLOOR"));

                            SetPlayerState(PlayerState.Crouching, 7);
                            _speedAtJumping = _ax;
                            _jumpSpeed = (fallOffFloor ? JUMP_SPEED_LARGE : JUMP_SPEED_SMALL);
                        }
                    }

                    if (_baddieCollideDelay > 0)
                    {
                        _baddieCollideDelay--;
                    }

                    bool doorHit = false;

                    // Per-contact handling of the physics step's intersections: doors, baddies,
                    // gems, lives, super bullets, plants and guardians.
                    foreach (string collidedEntityID in _playerBody.IntersectList)
                    {
                        if (collidedEntityID.StartsWith("DOOR"))
                        {
                            doorHit = true;

                            DoorHitResult hitDoorResult = ProcessDoorHit(collidedEntityID);

                            // Exit leaves for the Complete module; the loop still handles the
                            // remaining contacts.
                            if (hitDoorResult == DoorHitResult.Exit)
                            {
                                SoundHelper.StopAllAmbientSounds();
                                SoundHelper.StopSong();
                                result = ModuleAction.Goto;
                                TargetModule = Modules.Complete;
                            }
                            else if (hitDoorResult == DoorHitResult.UnlockAndPass)
                            {
                                SoundHelper.PlaySound(SoundHelper.SFX.DoorUnlock);
                                break;
                            }
                            else if (hitDoorResult == DoorHitResult.Pass)
                            {
                                SoundHelper.PlaySound(SoundHelper.SFX.Door);
                                break;
                            }
                        }

                        // Baddie contact costs no life: it gives a speed of 4 away from the baddie
                        // (with a small hop when on foot), drops any bubble or rope, and starts a
                        // tumble. Projectiles that touch the player are marked dead and removed in
                        // the next frame's baddie pass.
                        if (_invincible == 0 && _playerState != PlayerState.Dead)
                        {
                            if (_baddieCollideDelay == 0 && collidedEntityID.StartsWith("BADDIE"))
                            {
                                PhysicsBody entityHit = _physics.EntityList.GetByID(collidedEntityID);

                                if (entityHit != null)
                                {
                                    if (entityHit.X < _playerBody.X)
                                    {
                                        _playerBody.SpeedX = 4;
                                    }
                                    else
                                    {
                                        _playerBody.SpeedX = -4;
                                    }

                                    if (_playerState == PlayerState.Standing || _playerState == PlayerState.Walking || _playerState == PlayerState.Ducking)
                                    {
                                        _playerBody.SpeedY = Utility.GetRandomFloat(-2F, -1F);
                                    }

                                    _playerBody.GravityAware = true;

                                    if (_currentBubble != null)
                                    {
                                        _bubbleFallTimer = 20;
                                        _currentBubble = null;
                                        _physics.RemoveCollisionExclusion("PLAYER", "PLATFORM");
                                        _playerBody.GravityAware = true;
                                        _playerBody.MaxSpeedY = 12;
                                    }

                                    if (_currentRope != null)
                                    {
                                        _currentRope.SetEndMass(3);
                                        _ropeFallTimer = 10;
                                        _currentRope = null;
                                        _ropeSettleTimer = 0;
                                    }

                                    SetPlayerState(PlayerState.Tumbling, 0);
                                    _speedAtJumping = _playerBody.SpeedX;
                                    _baddieCollideDelay = 5;

                                    SoundHelper.PlaySound(SoundHelper.SFX.BulletRicochet);

                                    Sprite baddieSprite = _baddies.GetByID(entityHit.ID);

                                    if (baddieSprite != null)
                                    {
                                        if (baddieSprite.MovementType == Sprite.SpriteMovementType.ProjectileLeft || baddieSprite.MovementType == Sprite.SpriteMovementType.ProjectileRight)
                                        {
                                            baddieSprite.IsDead = true;
                                        }
                                    }
                                }
                            }
                        }

                        // The sprite is looked up before removal for the particle position. Taking
                        // the gem out of the map's list keeps it gone after a door transition. A
                        // gem gives 600 frames of invincibility.
                        if (collidedEntityID.StartsWith("GEM"))
                        {
                            Sprite sprite = SpriteHelper.Sprites.GetByID(collidedEntityID);

                            SpriteHelper.Remove(collidedEntityID);
                            MapHelper.CurrentMap.Gems.RemoveByID(collidedEntityID);
                            _physics.RemoveEntity(collidedEntityID);
                            _invincible = 600;

                            SoundHelper.PlaySound(SoundHelper.SFX.Gem);

                            for (int p = 0; p < 6; p++)
                            {
                                _generalParticles.Add(new Particle((int)sprite.X + Utility.GetRandomInt(8, 24), (int)sprite.Y + Utility.GetRandomInt(16, 24), Particle.ParticleTypes.Gem));
                            }
                        }

                        // An extra life; hearts go out in 8 directions at π/4 steps.
                        if (collidedEntityID.StartsWith("LIFE"))
                        {
                            Sprite sprite = SpriteHelper.Sprites.GetByID(collidedEntityID);

                            SpriteHelper.Remove(collidedEntityID);
                            MapHelper.CurrentMap.Lives.RemoveByID(collidedEntityID);
                            _physics.RemoveEntity(collidedEntityID);
                            _lives++;

                            SoundHelper.PlaySound(SoundHelper.SFX.ExtraLife);

                            for (float p = 0; p < MathHelper.TwoPi; p += MathHelper.PiOver4)
                            {
                                _generalParticles.Add(new Particle((int)sprite.X + 16, (int)sprite.Y + 20, Particle.ParticleTypes.Heart, p.ToString()));
                            }
                        }

                        // A super bullet gives 900 frames of fast fire, shown by the bullet bar.
                        if (collidedEntityID.StartsWith("SUPERBULLET"))
                        {
                            Sprite sprite = SpriteHelper.Sprites.GetByID(collidedEntityID);

                            SpriteHelper.Remove(collidedEntityID);
                            MapHelper.CurrentMap.SuperBullets.RemoveByID(collidedEntityID);
                            _physics.RemoveEntity(collidedEntityID);
                            _superBulletCounter = 900;

                            SoundHelper.PlaySound(SoundHelper.SFX.ExtraLife);

                            for (float p = 0; p < MathHelper.TwoPi; p += MathHelper.PiOver4)
                            {
                                _generalParticles.Add(new Particle((int)sprite.X + 16, (int)sprite.Y + 20, Particle.ParticleTypes.Lightning, p.ToString()));
                            }
                        }

                        // Plants act only when the player is not invincible, throwing it up with
                        // SpeedY -10 to -7 into a tumble; they don't clear a bubble or a rope.
                        if (_invincible == 0 && collidedEntityID.StartsWith("PLANT"))
                        {
                            PhysicsBody entityHit = _physics.EntityList.GetByID(collidedEntityID);

                            if (entityHit != null)
                            {
                                if (entityHit.X < _playerBody.X)
                                {
                                    _playerBody.SpeedX = 4;
                                }
                                else
                                {
                                    _playerBody.SpeedX = -4;
                                }

                                _playerBody.SpeedY = Utility.GetRandomFloat(-10F, -7F);
                                _playerBody.GravityAware = true;

                                SetPlayerState(PlayerState.Tumbling, 0);
                                _speedAtJumping = _playerBody.SpeedX;

                                SoundHelper.PlaySound(SoundHelper.SFX.PlantHit);
                            }
                        }

                        // Guardians knock back even during invincibility, with a stronger upward
                        // speed of -14 to -10.
                        if (collidedEntityID.StartsWith("GUARDIAN"))
                        {
                            PhysicsBody entityHit = _physics.EntityList.GetByID(collidedEntityID);

                            if (entityHit != null)
                            {
                                if (entityHit.X < _playerBody.X)
                                {
                                    _playerBody.SpeedX = 4;
                                }
                                else
                                {
                                    _playerBody.SpeedX = -4;
                                }

                                _playerBody.SpeedY = Utility.GetRandomFloat(-14F, -10F);
                                _playerBody.GravityAware = true;

                                SetPlayerState(PlayerState.Tumbling, 0);
                                _speedAtJumping = _playerBody.SpeedX;

                                SoundHelper.PlaySound(SoundHelper.SFX.BulletRicochet);
                            }
                        }
                    }

                    // The locked message and sound fire on the second consecutive frame of door
                    // contact, so they appear once per touch; the count resets when contact ends.
                    if (doorHit)
                    {
                        _doorHitCounter++;

                        if (_doorHitCounter == 2)
                        {
                            _generalParticles.Add(new Particle((int)_playerBody.X - 24, (int)_playerBody.Y - 16, Particle.ParticleTypes.Locked, string.Empty));

                            SoundHelper.PlaySound(SoundHelper.SFX.DoorLocked);
                        }
                    }
                    else
                    {
                        _doorHitCounter = 0;
                    }

                    // A fall starts being measured on the first frame of downward speed while none
                    // is running.
                    if (_fallStartDepth == -1 && _playerBody.SpeedY > 0)
                    {
                        _fallStartDepth = _depth;
                    }

                    // Animations and speed limits per state, after contacts have settled the state
                    // for this frame.
                    switch (_playerState)
                    {
                        case PlayerState.Standing:
                            // First frame after entering Standing: the breathing animation once
                            // after arriving from another state, the plain stand otherwise.
                            if (_playerStateCounter == 0)
                            {
                                if (_haveBreathed)
                                {
                                    SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STAND");
                                }
                                else
                                {
                                    SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STAND_BREATHING");
                                    _haveBreathed = true;
                                }
                                
                            }

                            if (_playerBody.SpeedX != 0)
                            {
                                SetPlayerState(PlayerState.Walking, 0);
                            }
                            else
                            {
                                if (_currentBubble == null)
                                {
                                    // After more than 100 idle frames, on the first animation
                                    // frame and at random, a wait animation plays. When it
                                    // completes, the counter restarts, so the next one is at least
                                    // 100 frames away.
                                    if (_playerSprite.CurrentAnimation.ID == "PLAYER_STAND")
                                    {
                                        if (_playerStateCounter > 100 && _playerSprite.CurrentAnimation.FrameIndex == 0 && Utility.GetRandomInt(0, 30) == 0)
                                        {
                                            SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STAND_WAIT" + Utility.GetRandomInt(1, 3));
                                        }
                                    }
                                    else
                                    {
                                        if (_playerSprite.CurrentAnimation.Complete)
                                        {
                                            _playerStateCounter = 0;
                                            SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STAND");
                                        }
                                    }
                                }

                                // Standing puts back the walking speed limit, which rope flight
                                // may have raised.
                                _playerBody.MaxSpeedX = 4;
                            }

                            _playerStateCounter++;
                            break;
                        case PlayerState.Ducking:
                            // Ducking phases: 0 starts the duck animation, 1 holds it, 2 (set when
                            // Down is released) plays the stand-up animation and returns to
                            // Standing when it completes.
                            if (_playerStateCounter == 0)
                            {
                                SpriteHelper.SetAnimation(_playerSprite, "PLAYER_DUCK");
                                _playerStateCounter = 1;
                            }
                            else if (_playerStateCounter == 2)
                            {
                                SpriteHelper.SetAnimation(_playerSprite, "PLAYER_DUCK_STAND");

                                if (_playerSprite.CurrentAnimation.Complete)
                                {
                                    SetPlayerState(PlayerState.Standing, 0);
                                }
                            }

                            break;
                        case PlayerState.Dead:
                            // Recovery from a fatal landing counts down from 200 unless the game
                            // is over: at 40 the stand-up animation starts, and at 0 the player
                            // stands.
                            if (_gameState != GameState.Dead)
                            {
                                if (_playerStateCounter > 0)
                                {
                                    _playerStateCounter--;

                                    if (_playerStateCounter == 40)
                                    {
                                        SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STANDING_UP");
                                    }
                                }
                                else
                                {
                                    SetPlayerState(PlayerState.Standing, 0);
                                    SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STAND");
                                }
                            }
                            break;
                        case PlayerState.LandingCrouch:
                            if (_playerSprite.CurrentAnimation.Complete)
                            {
                                SetPlayerState(PlayerState.Standing, 0);
                                SpriteHelper.SetAnimation(_playerSprite, "PLAYER_STAND");
                            }
                            break;
                        case PlayerState.Walking:
                            if (_playerBody.SpeedX == 0)
                            {
                                SetPlayerState(PlayerState.Standing, 0);
                            }
                            else
                            {
                                SpriteHelper.SetAnimation(_playerSprite, "PLAYER_WALK");
                                _playerBody.MaxSpeedX = 4;

                                // Steps sound on frames 1 and 8 of a 14-frame cycle.
                                _walkSound++;

                                if (_walkSound == 1)
                                {
                                    SoundHelper.PlaySound(SoundHelper.SFX.Step1);
                                }

                                if (_walkSound == 8)
                                {
                                    SoundHelper.PlaySound(SoundHelper.SFX.Step2);
                                }

                                if (_walkSound == 14)
                                {
                                    _walkSound = 0;
                                }
                            }
                            break;
                        case PlayerState.Crouching:
                            SpriteHelper.SetAnimation(_playerSprite, "PLAYER_CROUCH");
                            _playerBody.MaxSpeedX = 4;
                            break;
                        case PlayerState.Jumping:
                            // Fast rising shows the second flight frame. Once the fall speed
                            // reaches the body's limit, the jump turns into a tumble.
                            if(_playerBody.SpeedY < -5.5F)
                            {
                                SpriteHelper.SetAnimation(_playerSprite, "PLAYER_FLY2");
                            }
                            else
                            {
                                SpriteHelper.SetAnimation(_playerSprite, "PLAYER_FLY1");
                            }
                            
                            _playerBody.MaxSpeedX = 4;

                            if (_playerBody.SpeedY == _playerBody.MaxSpeedY)
                            {
                                SetPlayerState(PlayerState.Tumbling, 0);
                            }

                            break;
                        case PlayerState.Tumbling:
                            SpriteHelper.SetAnimation(_playerSprite, "PLAYER_TUMBLE");
                            _playerBody.MaxSpeedX = 4;

                            // Counts frames in which the body hasn't moved while tumbling; past 4,
                            // FreeTrappedTumble nudges it each such frame.
                            if (_playerBody.X == _playerBody.LastX && _playerBody.Y == _playerBody.LastY)
                            {
                                _tumbleTimeout++;

                                if (_tumbleTimeout > 4)
                                {
                                    FreeTrappedTumble();
                                }
                            }
                            break;
                        case PlayerState.OnRope:
                            SpriteHelper.SetAnimation(_playerSprite, "PLAYER_ROPE");
                            _playerBody.MaxSpeedX = 12;
                            break;
                        case PlayerState.FlyingOffRope:
                            if (_playerBody.SpeedY < -5.5F)
                            {
                                SpriteHelper.SetAnimation(_playerSprite, "PLAYER_FLY2");
                            }
                            else
                            {
                                SpriteHelper.SetAnimation(_playerSprite, "PLAYER_FLY1");
                            }
                            
                            // As with jumping, reaching the fall limit turns the flight into a
                            // tumble, here with no horizontal drive.
                            if (_playerBody.SpeedY == _playerBody.MaxSpeedY)
                            {
                                SetPlayerState(PlayerState.Tumbling, 0);
                                _speedAtJumping = 0;
                            }
                            
                            break;
                    }

                    // Facing follows horizontal speed and is kept when it is 0.
                    if (_playerBody.SpeedX < 0)
                    {
                        _playerSprite.Facing = Sprite.SpriteFacing.Left;
                    }
                    else if (_playerBody.SpeedX > 0)
                    {
                        _playerSprite.Facing = Sprite.SpriteFacing.Right;
                    }

                    _playerSprite.X = _playerBody.X - 40;
                    _playerSprite.Y = _playerBody.Y - 14;

                    if (_invincible > 0)
                    {
                        _invincible--;
                    }

                    // On a rope the frame comes from the rope's angle and swing direction. The
                    // angle is the absolute direction from the end node to the anchor, 0 to 180
                    // degrees. Facing right and swinging right at 90 degrees gives frame 2; frames
                    // 0-4 and 5-9 serve the two swing directions, mirrored by facing.
                    if (_currentRope != null)
                    {
                        float speedX = _currentRope.Nodes[_currentRope.NodeCount - 1].X - _currentRope.Nodes[_currentRope.NodeCount - 1].OldX;

                        double angle = Math.Abs(Math.Atan2(_currentRope.AnchorY - _currentRope.Nodes[_currentRope.NodeCount - 1].Y, (_currentRope.AnchorX) - _currentRope.Nodes[_currentRope.NodeCount - 1].X) * 180.0 / Math.PI);

                        int frame = 0;

                        if (_playerSprite.Facing == Sprite.SpriteFacing.Left)
                        {
                            if (speedX > 0)
                            {
                                if (angle < 60)
                                {
                                    frame = 0;
                                }
                                else if (angle < 80)
                                {
                                    frame = 1;
                                }
                                else if (angle < 100)
                                {
                                    frame = 2;
                                }
                                else if (angle < 120)
                                {
                                    frame = 3;
                                }
                                else
                                {
                                    frame = 4;
                                }
                            }
                            else
                            {
                                if (angle < 60)
                                {
                                    frame = 9;
                                }
                                else if (angle < 80)
                                {
                                    frame = 8;
                                }
                                else if (angle < 100)
                                {
                                    frame = 7;
                                }
                                else if (angle < 120)
                                {
                                    frame = 6;
                                }
                                else
                                {
                                    frame = 5;
                                }
                            }
                        }
                        else
                        {
                            if (speedX > 0)
                            {
                                if (angle < 60)
                                {
                                    frame = 4;
                                }
                                else if (angle < 80)
                                {
                                    frame = 3;
                                }
                                else if (angle < 100)
                                {
                                    frame = 2;
                                }
                                else if (angle < 120)
                                {
                                    frame = 1;
                                }
                                else
                                {
                                    frame = 0;
                                }
                            }
                            else
                            {
                                if (angle < 60)
                                {
                                    frame = 5;
                                }
                                else if (angle < 80)
                                {
                                    frame = 6;
                                }
                                else if (angle < 100)
                                {
                                    frame = 7;
                                }
                                else if (angle < 120)
                                {
                                    frame = 8;
                                }
                                else
                                {
                                    frame = 9;
                                }
                            }
                        }

                        _playerSprite.CurrentAnimation.SetFrameIndex(frame);
                    }

                    // Sprites are drawn relative to the map offset; the player sprite is updated
                    // against its body.
                    SpriteHelper.OffsetX = -MapHelper.OffsetX;
                    SpriteHelper.OffsetY = -MapHelper.OffsetY;
                    SpriteHelper.Update(_playerSprite, _playerBody);

                    // When the guardian's animation completes, a random one of its numbered
                    // animations may start.
                    if (_guardian != null && _guardian.CurrentAnimation.Complete)
                    {
                        if (Utility.GetRandomInt(0, 25) == 0)
                        {
                            string backupAnimationID = _guardian.Type + "_" + Utility.GetRandomInt(1, 8);
                            
                            SpriteHelper.SetAnimation(_guardian, backupAnimationID, true);
                        }
                    }

                    // Scroll box: 200 by 150 pixels around the low-res buffer size. If that leaves
                    // less than 150 on the low side, it becomes the full buffer less 150 on each
                    // side; if either box is no wider than the 48-pixel sprite, it becomes a
                    // 48-pixel box at the buffer's centre.
                    _minSpriteScreenX = GraphicsHelper.LoResBufferWidth - 100;
                    _maxSpriteScreenX = GraphicsHelper.LoResBufferWidth + 100;
                    _minSpriteScreenY = GraphicsHelper.LoResBufferHeight - 75;
                    _maxSpriteScreenY = GraphicsHelper.LoResBufferHeight + 75;

                    if (_minSpriteScreenX < 150)
                    {
                        _minSpriteScreenX = 150;
                        _maxSpriteScreenX = GraphicsHelper.BufferWidth - 150;
                    }

                    if (_minSpriteScreenY < 150)
                    {
                        _minSpriteScreenY = 150;
                        _maxSpriteScreenY = GraphicsHelper.BufferHeight - 150;
                    }

                    if ((_minSpriteScreenX + 48) >= _maxSpriteScreenX)
                    {
                        _minSpriteScreenX = GraphicsHelper.BufferWidth / 2 - 24;
                        _maxSpriteScreenX = GraphicsHelper.BufferWidth / 2 + 24;
                    }

                    if ((_minSpriteScreenY + 48) >= _maxSpriteScreenY)
                    {
                        _minSpriteScreenY = GraphicsHelper.BufferHeight / 2 - 24;
                        _maxSpriteScreenY = GraphicsHelper.BufferHeight / 2 + 24;
                    }

                    // Scrolls just enough to bring the 48x48 sprite back inside the box. Example:
                    // a right edge at 520 against a box edge of 500 scrolls 20 pixels right.
                    int moveX = 0;
                    int moveY = 0;

                    if (_playerSprite.ScreenX + 48 > _maxSpriteScreenX)
                    {
                        moveX = _playerSprite.ScreenX + 48 - _maxSpriteScreenX;
                    }
                    else if (_playerSprite.ScreenX < _minSpriteScreenX)
                    {
                        moveX = _playerSprite.ScreenX - _minSpriteScreenX;
                    }

                    if (_playerSprite.ScreenY + 48 > _maxSpriteScreenY)
                    {
                        moveY = _playerSprite.ScreenY + 48 - _maxSpriteScreenY;
                    }
                    else if (_playerSprite.ScreenY < _minSpriteScreenY)
                    {
                        moveY = _playerSprite.ScreenY - _minSpriteScreenY;
                    }

                    // After scrolling, sprite screen coordinates are refreshed so this frame is
                    // drawn with the new offset.
                    if (moveX != 0 || moveY != 0)
                    {
                        MapHelper.MoveOffset(moveX, moveY);
                        SpriteHelper.OffsetX = -MapHelper.OffsetX;
                        SpriteHelper.OffsetY = -MapHelper.OffsetY;
                        SpriteHelper.RefreshScreenCoordinates();
                    }

                    // Depth uses the sprite's map Y after this frame's movement, in 16-pixel rows.
                    _depth = (int)(MapHelper.CurrentMap.Depth + (_playerSprite.Y / 16));

                    // Above depth 20, escape particles now and then appear in the Escape area.
                    if (_depth < 20 && _escapeAreaControl != null)
                    {
                        if (Utility.GetRandomInt(0, 5) == 0)
                        {
                            Particle particle = new Particle(Utility.GetRandomInt(_escapeAreaControl.Location.X, _escapeAreaControl.Location.X + _escapeAreaControl.Location.Width - 32), Utility.GetRandomInt(_escapeAreaControl.Location.Y, _escapeAreaControl.Location.Y + _escapeAreaControl.Location.Height), Particle.ParticleTypes.Escape);
                            _dustParticles.Add(particle);
                        }
                    }

                    // A new map starts with an empty dust list. It is filled to one less than the
                    // limit at full opacity over the view and its margins so the screen isn't
                    // bare, and the top-up below adds the last one.
                    if (_dustParticles.Count == 0)
                    {
                        for (int i = 0; i < MapHelper.CurrentMap.AirParticleLimit - 1; i++)
                        {
                            int particleX = Utility.GetRandomInt(MapHelper.OffsetX - 128, MapHelper.OffsetX + MapHelper.TileTexture_Layer1.Width - 40 + 128);
                            int particleY = Utility.GetRandomInt(MapHelper.OffsetY - 64, MapHelper.OffsetY + MapHelper.TileTexture_Layer1.Height - 40 + 64);

                            Particle particle = new Particle(particleX, particleY, MapHelper.CurrentMap.AirParticleType);
                            particle.Opacity = particle.OpacityMax;
                            _dustParticles.Add(particle);
                        }
                    }

                    // Top-up: Count grows inside the loop while i grows too, so each frame adds
                    // about half the shortfall. Example: limit 100 with 90 present adds 5. New
                    // particles outside the view start at full opacity.
                    if (_dustParticles.Count < MapHelper.CurrentMap.AirParticleLimit)
                    {
                        for (int i = 0; i < MapHelper.CurrentMap.AirParticleLimit - _dustParticles.Count; i++)
                        {
                            int particleX = Utility.GetRandomInt(MapHelper.OffsetX - 128, MapHelper.OffsetX + MapHelper.TileTexture_Layer1.Width - 40 + 128);
                            int particleY = Utility.GetRandomInt(MapHelper.OffsetY - 64, MapHelper.OffsetY + MapHelper.TileTexture_Layer1.Height - 40 + 64);

                            Particle particle = new Particle(particleX, particleY, MapHelper.CurrentMap.AirParticleType);

                            if (MapHelper.IsPointInView(particle.Position, 250, 50) == false)
                            {
                                particle.Opacity = particle.OpacityMax;
                            }

                            _dustParticles.Add(particle);
                        }
                    }

                    _dustParticles.Update(false);
                    _generalParticles.Update(false);
                    _spawnerParticles.Update(false);
                    _baddieParticles.Update(false);

                    // Map controls under the player set spawning and ambient sounds. Enemy sets
                    // the spawn limit, delay and types; the swarm sound plays when the limit
                    // changes to above 8.
                    foreach (MapControl mapControl in MapHelper.GetMapControlObjects((int)_playerBody.X, (int)_playerBody.Y, _playerBody.Width, _playerBody.Height))
                    {
                        switch (mapControl.ControlType)
                        {
                            case "Enemy":
                                _baddieMax = mapControl.EnemyCount;
                                _baddieDelayMax = mapControl.EnemyDelay;
                                _baddieTypes = Utility.CommaSeparatedIntsToList(mapControl.EnemyTypes);

                                if (_lastBaddieMax != _baddieMax)
                                {
                                    if (_baddieMax > 8)
                                    {
                                        SoundHelper.PlaySound(SoundHelper.SFX.EnemySwarm);
                                    }
                                }

                                _lastBaddieMax = _baddieMax;

                                break;
                            case "AmbientSound":
                                _ambientSoundTypes = Utility.CommaSeparatedStringsToList(mapControl.SoundTypes);
                                break;
                        }
                    }

                    // Help messages: the first Message control within its proximity of the player
                    // starts a message and is taken out of the map's control list so it doesn't
                    // fire again.
                    if (ConfigHelper.HelpText)
                    {
                        if (_onScreenMessage == null)
                        {
                            MapControl controlHit = null;

                            foreach (MapControl mapControl in MapHelper.CurrentMap.MapControlObjects)
                            {
                                if (mapControl.ControlType == "Message")
                                {
                                    if (GeometryHelper.DistanceBetweenRectangles(_playerBody.ToRectangle(), mapControl.Location) < mapControl.MessageProximity)
                                    {
                                        _onScreenMessage = mapControl.Message;
                                        _onScreenMessageDuration = mapControl.MessageDuration * 60;
                                        _onScreenMessageCounter = 0;
                                        _onScreenMessageX = mapControl.Location.X;
                                        _onScreenMessageY = mapControl.Location.Y;

                                        controlHit = mapControl;
                                        break;
                                    }
                                }
                            }

                            if (controlHit != null)
                            {
                                MapHelper.CurrentMap.MapControlObjects.Remove(controlHit);
                            }
                        }
                        else
                        {
                            // After 100 frames, a message whose anchor has left the view is cut
                            // short to its fade-out; it is cleared 30 frames after its duration.
                            if (_onScreenMessageCounter > 100 && _onScreenMessageCounter < _onScreenMessageDuration)
                            {
                                if (MapHelper.IsPointInView(new Vector2(_onScreenMessageX, _onScreenMessageY), -100, -100) == false)
                                {
                                    _onScreenMessageCounter = _onScreenMessageDuration;
                                }
                            }

                            if (_onScreenMessageCounter >= _onScreenMessageDuration + 30)
                            {
                                _onScreenMessage = null;
                                _onScreenMessageCounter = 0;
                            }
                        }
                    }

                    // The counter runs while a message is shown, including the 30-frame fade.
                    if (_onScreenMessage != null)
                    {
                        _onScreenMessageCounter++;
                    }

                    // The pocket wobble fades out over 20 frames from its starting amplitude of 4.
                    if (_pocketWobble > 0)
                    {
                        _pocketWobbleAngle += 0.4F;

                        _pocketWobble -= 0.2F;

                        if (_pocketWobble < 0.2F)
                        {
                            _pocketWobble = 0;
                        }
                    }

                    // Ducking lowers the top of the collision box by 24 pixels. It is set at the
                    // end of the frame, so it applies from the next physics step.
                    _playerBody.CollisionOffsetY = _playerState == PlayerState.Ducking ? 24 : 0;
                }

                // Ambient sounds run even while the menu is open. A new one starts when none is
                // playing (-1) or the latest has passed the threshold, which is then re-rolled
                // between 45 and 65.
                if (_ambientSoundTypes.Count > 0)
                {
                    int progress = SoundHelper.AmbientSounds.GetLatestSoundProgress();

                    if (progress == -1 || progress > _ambientSoundNext)
                    {
                        SoundHelper.PlayAmbientSound("Ambient" + _ambientSoundTypes[(Utility.GetRandomInt(0, _ambientSoundTypes.Count - 1))]);
                        _ambientSoundNext = Utility.GetRandomInt(45, 65);
                    }

                    SoundHelper.UpdateAmbientSounds();                   
                }                
            }

            // The clock text stops changing once the escape begins. Example: 3725 seconds gives 1
            // hour, 2 minutes and 5 seconds, shown as 01:02:05.
            if (_gameComplete == 0)
            {
                int seconds = (int)(Utility.GameTimerMilliseconds / 1000);
                TimeInSeconds = seconds;
                int hour = seconds / 3600;
                int minute = (seconds - (hour * 3600)) / 60;
                seconds = seconds - (hour * 3600) - (minute * 60);
                TimeString = string.Format("{0}:{1}:{2}", hour.ToString("00"), minute.ToString("00"), seconds.ToString("00"));
            }

            return result;
        }

        /// <summary>
        /// Draws back to front: optional background and dust, Layer1, help text, Layer2 and Layer3
        /// with ropes, spawner and baddie particles, Layer4 with the custom blend, general
        /// particles, then debug overlays, status bars and HUD, and last the menu or game-over
        /// popup.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Nothing is drawn for the first frames after start and after each door transition.
            if (_drawDelay > 0)
            {
                _drawDelay--;
                return;
            }

            if (ConfigHelper.DrawBackground)
            {
                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

                // Map textures are drawn 16 pixels up and left of the buffer origin.
                GraphicsHelper.Draw(MapHelper.TileTexture_Background1, new Vector2(-16, -16), _backgroundDrawColour);

                GraphicsHelper.MainSpriteBatch.End();

                _dustParticles.Draw(_mainDrawColour, false);
            }

            GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

            GraphicsHelper.Draw(MapHelper.TileTexture_Layer1, new Vector2(-16, -16), _mainDrawColour);
            SpriteHelper.Draw(0, 0, Sprite.SpriteLayer.Layer1, _mainDrawColour);

            GraphicsHelper.MainSpriteBatch.End();

            GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

            if (_onScreenMessage != null)
            {
                if (_onScreenMessageCounter < _onScreenMessageDuration)
                {
                    for (int i = 0; i < _onScreenMessage.Length; i++)
                    {
                        if (_onScreenMessageCounter > (i * 10))
                        {
                            int offsetIndex = _onScreenMessageCounter - (i * 10);

                            if (offsetIndex > 20)
                            {
                                offsetIndex = 20;
                            }

                            GraphicsHelper.DrawTextOutlined(Font.Standard, _onScreenMessageX - MapHelper.OffsetX, _onScreenMessageY - MapHelper.OffsetY + (i * 24) - _onScreenMessageOffset[offsetIndex], _onScreenMessage[i], GraphicsHelper.Alignment.Left, _textColour * (offsetIndex / 20F), Color.Black * (offsetIndex / 20F));
                        }
                    }
                }
                else
                {
                    // Fade-out over the 30 frames after the duration: 15 frames in, opacity is
                    // 0.5.
                    float opacity = ((float)(_onScreenMessageDuration + 30) - (float)_onScreenMessageCounter) / 30;

                    for (int i = 0; i < _onScreenMessage.Length; i++)
                    {
                        GraphicsHelper.DrawTextOutlined(Font.Standard, _onScreenMessageX - MapHelper.OffsetX, _onScreenMessageY - MapHelper.OffsetY + (i * 24), _onScreenMessage[i], GraphicsHelper.Alignment.Left, _textColour * opacity, Color.Black * opacity);
                    }
                }
            }

            GraphicsHelper.MainSpriteBatch.End();

            GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

            GraphicsHelper.Draw(MapHelper.TileTexture_Layer2, new Vector2(-16, -16), _mainDrawColour);
            SpriteHelper.Draw(0, 0, Sprite.SpriteLayer.Layer2, _mainDrawColour);

            GraphicsHelper.Draw(MapHelper.TileTexture_Layer3, new Vector2(-16, -16), _mainDrawColour);
            SpriteHelper.Draw(0, 0, Sprite.SpriteLayer.Layer3, _mainDrawColour);

            _ropes.Draw(MapHelper.OffsetX, MapHelper.OffsetY, _ropeColour);

            GraphicsHelper.MainSpriteBatch.End();

            _spawnerParticles.Draw(_mainDrawColour, false);
            _baddieParticles.Draw(_mainDrawColour, false);

            // Layer4 holds the player and baddies and is drawn with _spriteBlender.
            GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, _spriteBlender, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
            GraphicsHelper.Draw(MapHelper.TileTexture_Layer4, new Vector2(-16, -16), _mainDrawColour);
            SpriteHelper.Draw(0, 0, Sprite.SpriteLayer.Layer4, _mainDrawColour);

            GraphicsHelper.MainSpriteBatch.End();

            _generalParticles.Draw(_mainDrawColour, false);

            GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

            // Body outlines take the ducking collision offset into account.
            if (_drawPhysics)
            {
                foreach (PhysicsBody body in _physics.EntityList)
                {                    
                    GraphicsHelper.DrawRectangle(new Rectangle((int)body.X - MapHelper.OffsetX, (int)body.Y + body.CollisionOffsetY - MapHelper.OffsetY, body.Width, body.Height - body.CollisionOffsetY), false, new Color(body.RenderColor.R, body.RenderColor.G, body.RenderColor.B));
                    GraphicsHelper.DrawText(Font.Clean, (int)body.X - MapHelper.OffsetX, (int)body.Y - MapHelper.OffsetY - 18, body.ID, GraphicsHelper.Alignment.Left, Color.White, 1);
                }
            }

            // Status bars sit beside the player sprite; the bullet bar moves 6 pixels up when the
            // gem bar is also shown.
            int statusBarY = 8;

            if (_invincible > 0)
            {
                // Gem bar width in pixels: 600 frames gives 26, shrinking by 1 every 24 frames.
                int width = (_invincible / 24) + 1;

                GraphicsHelper.DrawRectangle(_playerSprite.ScreenX + 35 - ((_playerSprite.Facing == Sprite.SpriteFacing.Left) ? 2 : 0), _playerSprite.ScreenY + statusBarY, width + 2, 5, true, Color.Black);
                GraphicsHelper.DrawRectangle(_playerSprite.ScreenX + 36 - ((_playerSprite.Facing == Sprite.SpriteFacing.Left) ? 2 : 0), _playerSprite.ScreenY + statusBarY + 1, width, 3, true, _gemBarColour);

                statusBarY -= 6;
            }

            if(_superBulletCounter > 0)
            {
                // Bullet bar width: 900 frames gives 26, shrinking by 1 every 36 frames.
                int remainingBullets = (_superBulletCounter / 36) + 1;

                GraphicsHelper.DrawRectangle(_playerSprite.ScreenX + 35 - ((_playerSprite.Facing == Sprite.SpriteFacing.Left) ? 2 : 0), _playerSprite.ScreenY + statusBarY, remainingBullets + 2, 5, true, Color.Black);
                GraphicsHelper.DrawRectangle(_playerSprite.ScreenX + 36 - ((_playerSprite.Facing == Sprite.SpriteFacing.Left) ? 2 : 0), _playerSprite.ScreenY + statusBarY + 1, remainingBullets, 3, true, _bulletBarColour);
            }

            if (_drawMapInfo)
            {
                GraphicsHelper.DrawRectangle(new Rectangle(0, 0, 150, 600), true, Color.Black * 0.75F);
                GraphicsHelper.DrawText(Font.CleanSmall, 5, 50, MapHelper.GetDiagnosticInformation(), GraphicsHelper.Alignment.Left, Color.Yellow, 2);
            }

            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.HUDIconLives, 5, 5, 1, _hudColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.HUDIconDepth, 55, 5, 1, _hudColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.HUDIconTimer, 128, 5, 1, _hudColour);

            GraphicsHelper.DrawTextOutlined(Font.Game, 48, 24, _lives.ToString("00"), GraphicsHelper.Alignment.Left, _textColour, Color.Black);
            // A negative depth is shown as 0.
            GraphicsHelper.DrawTextOutlined(Font.Game, 166, 24, (_depth >= 0 ? _depth : 0).ToString("0000"), GraphicsHelper.Alignment.Left, _textColour, Color.Black);
            GraphicsHelper.DrawTextOutlined(Font.Game, 308, 24, TimeString, GraphicsHelper.Alignment.Left, _textColour, Color.Black);

            if (_highScore != string.Empty)
            {
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.HUDIconTrophy, 220, 5, 1, _hudColour);
                GraphicsHelper.DrawTextOutlined(Font.Game, 492, 24, _highScore, GraphicsHelper.Alignment.Left, _textColour, Color.Black);
            }

            // Pocket icons and the items in them bob with the pickup wobble, each with its own
            // sine phase.
            if (MapHelper.CurrentMapSet.PocketsEnabled)
            {
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.HUDIconPocket1, GraphicsHelper.LoResBufferWidth - 125, 3 + (int)(Math.Sin(_pocketWobbleAngle) * _pocketWobble), 1, _hudColour);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.HUDIconPocket2, GraphicsHelper.LoResBufferWidth - 85, 3 + (int)(Math.Sin((double)_pocketWobbleAngle + 2) * _pocketWobble), 1, _hudColour);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.HUDIconPocket3, GraphicsHelper.LoResBufferWidth - 45, 3 + (int)(Math.Sin((double)_pocketWobbleAngle + 4) * _pocketWobble), 1, _hudColour);

                for (int p = 0; p < 3; p++)
                {
                    if (_pockets[p] != null)
                    {
                        SpriteHelper.DrawSprite(_pockets[p], GraphicsHelper.BufferWidth - 234 + (p * 80), 14 + (int)(Math.Sin((double)_pocketWobbleAngle + 6 + (p * 2)) * _pocketWobble), _hudColour);
                    }
                }
            }

            GraphicsHelper.MainSpriteBatch.End();

            // Pause popup: the highlighted row uses the active text colour. Misc graphics here
            // take halved popup coordinates, as in DrawPopupBorder, while text uses full ones.
            if (_gameState == GameState.Menu)
            {
                int popUpX = GraphicsHelper.BufferWidth / 2 - 250;
                int popUpY = GraphicsHelper.BufferHeight / 2 - 150 + _popupOffset;

                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

                DrawPopupBorder(popUpX, popUpY);
                GraphicsHelper.DrawText(Font.Game, popUpX + 250, popUpY + 80, "CONTINUE", GraphicsHelper.Alignment.Centre, _cursorY == 0 ? _textColour : _textInactiveColour, 1);
                GraphicsHelper.DrawText(Font.Game, popUpX + 250, popUpY + 120, $"SOUND < {ConfigHelper.SoundVolume}% >", GraphicsHelper.Alignment.Centre, _cursorY == 1 ? _textColour : _textInactiveColour, 1);
                GraphicsHelper.DrawText(Font.Game, popUpX + 250, popUpY + 160, $"AMBIENT < {ConfigHelper.AmbientVolume}% >", GraphicsHelper.Alignment.Centre, _cursorY == 2 ? _textColour : _textInactiveColour, 1);
                GraphicsHelper.DrawText(Font.Game, popUpX + 250, popUpY + 200, "QUIT", GraphicsHelper.Alignment.Centre, _cursorY == 3 ? _textColour : _textInactiveColour, 1);

                // The arrows sway 3 pixels with _cursorWave, move 20 per row and jitter by up to
                // _cursorWobble after a move.
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowLeft, (int)(GraphicsHelper.LoResBufferWidth / 2 - (Math.Sin(_cursorWave) * 3) - 90), popUpY / 2 + 34 + (int)((_cursorY * 20) + Utility.GetRandomFloat(-_cursorWobble, _cursorWobble)), 1, _menuBorderColour);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuArrowRight, (int)(GraphicsHelper.LoResBufferWidth / 2 + (Math.Sin(_cursorWave) * 3) + 66), popUpY / 2 + 34 + (int)((_cursorY * 20) + Utility.GetRandomFloat(-_cursorWobble, _cursorWobble)), 1, _menuBorderColour);

                GraphicsHelper.MainSpriteBatch.End();
            }

            // The game-over popup appears once the countdown is below 200, sliding in with
            // _popupOffset.
            if (_gameState == GameState.Dead && _gameStateCounter < 200)
            {
                int popUpX = GraphicsHelper.BufferWidth / 2 - 250;
                int popUpY = GraphicsHelper.BufferHeight / 2 - 150 + _popupOffset;

                GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);

                DrawPopupBorder(popUpX, popUpY);

                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.Skull, GraphicsHelper.LoResBufferWidth / 2 - 32, popUpY / 2 + 45, 1, _menuBorderColour);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.Skull, GraphicsHelper.LoResBufferWidth / 2 - 12, popUpY / 2 + 45, 1, _menuBorderColour);
                GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.Skull, GraphicsHelper.LoResBufferWidth / 2 + 8, popUpY / 2 + 45, 1, _menuBorderColour);

                GraphicsHelper.DrawText(Font.Game, popUpX + 250, popUpY + 160, "GAME OVER", GraphicsHelper.Alignment.Centre, _textColour, 1);

                GraphicsHelper.MainSpriteBatch.End();
            }
        }

        /// <summary>
        /// Nudges a stuck tumbling body one step per call through a cycle around its position: down
        /// d, up 2d, down d and right d, left 2d, right d, ending where it began, after which d
        /// grows by 4. With d = 1 the next cycle uses 5.
        /// </summary>
        private void FreeTrappedTumble()
        {
            switch (_tumbleTimeoutDirection)
            {
                case 0:
                    _playerBody.Y += _tumbleTimeoutDistance;
                    _tumbleTimeoutDirection++;
                    break;
                case 1:
                    _playerBody.Y -= _tumbleTimeoutDistance;
                    _playerBody.Y -= _tumbleTimeoutDistance;
                    _tumbleTimeoutDirection++;
                    break;
                case 2:
                    _playerBody.Y += _tumbleTimeoutDistance;
                    _playerBody.X += _tumbleTimeoutDistance;
                    _tumbleTimeoutDirection++;
                    break;
                case 3:
                    _playerBody.X -= _tumbleTimeoutDistance;
                    _playerBody.X -= _tumbleTimeoutDistance;
                    _tumbleTimeoutDirection++;
                    break;
                case 4:
                    _playerBody.X += _tumbleTimeoutDistance;
                    _tumbleTimeoutDirection = 0;
                    _tumbleTimeoutDistance += 4;
                    break;
            }
        }

        /// <summary>
        /// Dims the screen, draws a 480x280 black frame with a fill inset by 2 pixels, then places
        /// the border pieces in halved coordinates over a 250 by 150 area.
        /// </summary>
        private void DrawPopupBorder(int x, int y)
        {
            GraphicsHelper.DrawMiscGraphicTiled(GraphicsHelper.MiscGraphic.BackgroundFade, Color.White);

            GraphicsHelper.DrawRectangle(x + 10, y + 9, 480, 280, true, Color.Black);
            GraphicsHelper.DrawRectangle(x + 12, y + 11, 476, 276, true, _menuPatternHighlightColour);

            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderHorizontal, x / 2 + 48, y / 2 + 4, 1, _menuBorderColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderHorizontal, x / 2 + 48, y / 2 + 150 - 11, 1, _menuBorderColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderVertical, x / 2 + 4, y / 2 + 48, 1, _menuBorderColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderVertical, x / 2 + 250 - 11, y / 2 + 48, 1, _menuBorderColour);

            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderTL_1, x / 2, y / 2, 1, _menuBorderColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderTL_2, x / 2, y / 2 + 16, 1, _menuBorderColour);

            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderTR_1, x / 2 + 250 - 56, y / 2, 1, _menuBorderColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderTR_2, x / 2 + 250 - 16, y / 2 + 16, 1, _menuBorderColour);

            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderBL_1, x / 2, y / 2 + 150 - 16, 1, _menuBorderColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderBL_2, x / 2, y / 2 + 150 - 56, 1, _menuBorderColour);

            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderBR_1, x / 2 + 250 - 56, y / 2 + 150 - 16, 1, _menuBorderColour);
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.PopupMenuBorderBR_2, x / 2 + 250 - 16, y / 2 + 150 - 56, 1, _menuBorderColour);
        }

        /// <summary>
        /// Dust under the feet on landing. Below depth 600 it is cave dust in two rows whatever the
        /// intensity; elsewhere 2 gives both rows, 1 the lower row and 0 none. Each row has 5
        /// particles at X offsets from -7 to 9.
        /// </summary>
        private void AddLandingParticles(int intensity)
        {
            bool isCave = false;

            if (_depth > 600)
            {
                isCave = true;
            }

            if (isCave)
            {
                for (int p = -7; p <= 9; p += 4)
                {
                    _generalParticles.Add(new Particle((int)_playerBody.X + p, (int)_playerBody.Y + 40, Particle.ParticleTypes.LandingDustCaves));
                    _generalParticles.Add(new Particle((int)_playerBody.X + p, (int)_playerBody.Y + 44, Particle.ParticleTypes.LandingDustCaves));
                }
            }
            else
            {
                for (int p = -7; p <= 9; p += 4)
                {
                    if (intensity == 2)
                    {
                        _generalParticles.Add(new Particle((int)_playerBody.X + p, (int)_playerBody.Y + 40, Particle.ParticleTypes.LandingDust));
                    }

                    if (intensity > 0)
                    {
                        _generalParticles.Add(new Particle((int)_playerBody.X + p, (int)_playerBody.Y + 44, Particle.ParticleTypes.LandingDust));
                    }
                }
            }


        }

        /// <summary>
        /// Entering Standing from another state arms the breathing animation, and entering Tumbling
        /// from another state resets the trapped-tumble nudges. The counter is set to the given
        /// value on every call.
        /// </summary>
        private void SetPlayerState(PlayerState newState, int stateCounter)
        {
            if (_playerState != PlayerState.Standing && newState == PlayerState.Standing)
            {
                _haveBreathed = false;
            }

            if (newState == PlayerState.Tumbling && _playerState != PlayerState.Tumbling)
            {
                _tumbleTimeout = 0;
                _tumbleTimeoutDirection = 0;
                _tumbleTimeoutDistance = 1;
            }

            _playerState = newState;
            _playerStateCounter = stateCounter;
        }

        /// <summary>
        /// Door bodies are named DOOR plus the door's ID, so the prefix is stripped to find it. A
        /// destination of Exit ends the level; otherwise the door opens unless it needs an object
        /// that no pocket holds.
        /// </summary>
        private DoorHitResult ProcessDoorHit(string doorEntityID)
        {
            DoorHitResult returnValue = DoorHitResult.Locked;

            Door door = MapHelper.CurrentMap.Doors.GetByID(doorEntityID.Replace("DOOR", ""));

            if (door.DestinationMap == "Exit")
            {
                returnValue = DoorHitResult.Exit;
            }
            else
            {
                bool doorOpen = true;
                bool doorUnlocked = false;

                if (door.UnlockObject != string.Empty)
                {
                    // Unlocking clears the requirement on the door and its tiles for good; the key
                    // stays in its pocket.
                    if (IsObjectHeld(door.UnlockObject))
                    {
                        door.UnlockObject = string.Empty;

                        doorUnlocked = true;

                        MapHelper.CurrentMap.ClearDoorTiles(door.Location.X, door.Location.Y);
                    }
                    else
                    {
                        doorOpen = false;
                    }
                }

                if (doorOpen)
                {
                    // Rope lengths are saved before switching, so a rope lengthened here is at
                    // least that long on return.
                    StoreRopeLengths();

                    // Switching resets the player and the per-map state: fall and rope state,
                    // bubble, 4 blank draw frames, a 100-frame spawn wait, fresh particle lists
                    // and no message. SetupMapObjects then clears all sprites and bodies, so
                    // SetupPlayer must come after it to recreate the player at the arrival point,
                    // keeping the facing.
                    Vector2 newPosition = MapHelper.SwitchMapDoor(door.DestinationMap, door.DestinationDoor);
                    _playerBody.X = newPosition.X;
                    _playerBody.Y = newPosition.Y;
                    _playerBody.SpeedX = 0;
                    _playerBody.SpeedY = 0;
                    SetPlayerState(PlayerState.Standing, 0);
                    _fallStartDepth = -1;
                    _currentBubble = null;
                    _physics.RemoveCollisionExclusion("PLAYER", "PLATFORM");
                    _currentRope = null;
                    _ropeSettleTimer = 0;
                    _drawDelay = 4;
                    _baddieDelay = 100;
                    _dustParticles = new ParticleList();
                    _generalParticles = new ParticleList();
                    _spawnerParticles = new ParticleList();
                    _baddieParticles = new ParticleList();
                    _onScreenMessage = null;
                    _onScreenMessageCounter = 0;
                    MapHelper.ForceFullRender();
                    // Sound triggers are reset here so the guardian triggers added by
                    // SetupMapObjects don't build up across maps.
                    SpriteHelper.ResetSoundTriggers();
                    SetupMapObjects();
                    SetupPlayer((int)newPosition.X, (int)newPosition.Y, _playerSprite.Facing);

                    if (doorUnlocked)
                    {
                        returnValue = DoorHitResult.UnlockAndPass;
                    }
                    else
                    {
                        returnValue = DoorHitResult.Pass;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Creates the player sprite and its 16x48 body, 40 and 14 pixels in from the sprite's
        /// corner, with grip on landing and speed limits of 4 and 12.
        /// </summary>
        private void SetupPlayer(int startX, int startY, Sprite.SpriteFacing facing)
        {
            _playerSprite = SpriteHelper.Add("PLAYER", "PLAYER", GraphicsHelper.GraphicsSheet.Sprite48x32, startX - 40, startY - 14, "PLAYER_STAND");
            _playerSprite.Facing = facing;
            _playerSprite.Layer = Sprite.SpriteLayer.Layer4;

            _playerBody = new PhysicsBody("PLAYERBODY", _playerSprite.X + 40, _playerSprite.Y + 14, 16, 48);
            _playerBody.RenderColor = System.Drawing.Color.Yellow;
            _playerBody.GravityAware = true;
            _playerBody.DownCollisionBehaviour = CollisionBehaviour.Grip;
            _playerBody.MaxSpeedX = 4;
            _playerBody.MaxSpeedY = 12;
            _playerBody.Decelleration = 4;
            _playerBody.CollisionCategory = "PLAYER";
            _physics.AddEntity(_playerBody);
        }

        /// <summary>
        /// Rebuilds the sprites and bodies for the current map after clearing both lists. Body ID
        /// prefixes are read elsewhere: FLOOR and PLATFORM by landing, WALL by bubble bursts, DOOR
        /// by ProcessDoorHit and PLANT by contact handling.
        /// </summary>
        private void SetupMapObjects()
        {
            SpriteHelper.Sprites.Clear();
            _physics.EntityList.Clear();

            _ropes = new RopeList();
            _bubbles = new SpriteList();
            _bullets = new SpriteList();
            _baddies = new SpriteList();

            _shooterSpriteLookup = new List<Sprite>();

            // With map tinting on, everything takes the map's foreground tint and the background
            // its background tint; otherwise colours come from the colour settings.
            if (GraphicsHelper.UseMapTint)
            {
                _hudColour = MapHelper.CurrentMap.ForegroundTintColour;
                _textColour = MapHelper.CurrentMap.ForegroundTintColour;
                _textInactiveColour = MapHelper.CurrentMap.ForegroundTintColour;
                _ropeColour = MapHelper.CurrentMap.ForegroundTintColour;
                _gemBarColour = MapHelper.CurrentMap.ForegroundTintColour;
                _bulletBarColour = MapHelper.CurrentMap.ForegroundTintColour;

                _menuPatternHighlightColour = Color.Black;
                _menuBorderColour = MapHelper.CurrentMap.ForegroundTintColour;

                _mainDrawColour = MapHelper.CurrentMap.ForegroundTintColour;
                _backgroundDrawColour = MapHelper.CurrentMap.BackgroundTintColour;
            }
            else
            {
                _hudColour = Color.White;
                _textColour = GraphicsHelper.GetColourSetting(ColourSetting.MenuText);
                _textInactiveColour = GraphicsHelper.GetColourSetting(ColourSetting.MenuTextInactive);
                _ropeColour = GraphicsHelper.GetColourSetting(ColourSetting.RopeColour);
                _gemBarColour = GraphicsHelper.GetColourSetting(ColourSetting.GemBarColour);
                _bulletBarColour = GraphicsHelper.GetColourSetting(ColourSetting.BulletBarColour);

                _menuPatternHighlightColour = GraphicsHelper.GetColourSetting(ColourSetting.MenuPatternHighlight);
                _menuBorderColour = Color.White;

                _mainDrawColour = Color.White;
                _backgroundDrawColour = Color.White;
            }

            // Each anchor's Z holds its default length, raised to any longer length cached for it.
            foreach (Vector3 ropePosition in MapHelper.CurrentMap.RopeAnchors)
            {
                int ropeLength = GetRopeLength(MapHelper.CurrentMap.ID, (int)ropePosition.X, (int)ropePosition.Y, (int)ropePosition.Z);
                Rope rope = new Rope((int)ropePosition.X, (int)ropePosition.Y, 7, ropeLength);
                _ropes.Add(rope);
            }

            // Gems cycle through four looks, GEM1 to GEM4.
            int gemType = 1;

            foreach (GameEntity gemPosition in MapHelper.CurrentMap.Gems)
            {
                // Gem, life and super bullet bodies are non-solid, so they are picked up by
                // overlap rather than blocking.
                PhysicsBody body = new PhysicsBody(gemPosition.ID, gemPosition.Position.X, gemPosition.Position.Y - 4, 32, 36);
                body.RenderColor = System.Drawing.Color.Cyan;
                body.Solid = false;
                _physics.AddEntity(body);

                SpriteHelper.Add(body.ID, "GEM", GraphicsHelper.GraphicsSheet.Sprite24x24, new Vector2(gemPosition.Position.X - 8, gemPosition.Position.Y - 14), "GEM" + gemType, null).Bobbing = true;

                gemType++;

                if (gemType == 5)
                {
                    gemType = 1;
                }
            }

            foreach (GameEntity lifePosition in MapHelper.CurrentMap.Lives)
            {
                PhysicsBody body = new PhysicsBody(lifePosition.ID, lifePosition.Position.X + 2, lifePosition.Position.Y - 4, 28, 36);
                body.RenderColor = System.Drawing.Color.Cyan;
                body.Solid = false;
                _physics.AddEntity(body);

                SpriteHelper.Add(body.ID, "LIFE", GraphicsHelper.GraphicsSheet.Sprite24x24, new Vector2(lifePosition.Position.X - 8, lifePosition.Position.Y - 14), "LIFE", null).Bobbing = true;
            }

            foreach (GameEntity superBullet in MapHelper.CurrentMap.SuperBullets)
            {
                PhysicsBody body = new PhysicsBody(superBullet.ID, superBullet.Position.X + 2, superBullet.Position.Y - 4, 28, 36);
                body.RenderColor = System.Drawing.Color.Cyan;
                body.Solid = false;
                _physics.AddEntity(body);

                SpriteHelper.Add(body.ID, "SUPERBULLET", GraphicsHelper.GraphicsSheet.Sprite24x24, new Vector2(superBullet.Position.X - 8, superBullet.Position.Y - 14), "SUPERBULLET", null).Bobbing = true;
            }

            _plantIDCount = 0;

            foreach (Vector3 plant in MapHelper.CurrentMap.Plants)
            {
                PhysicsBody body = new PhysicsBody("PLANT" + _plantIDCount.ToString(), plant.X + 16, plant.Y + 32, 32, 32);
                body.RenderColor = System.Drawing.Color.Green;
                body.Solid = false;
                _physics.AddEntity(body);
                _plantIDCount++;
            }

            _guardian = null;

            // A type 3 guardian's body sits 14 pixels further right. Sound triggers keyed to the
            // guardian's sprite type are added for each guardian type.
            foreach (GameEntity guardian in MapHelper.CurrentMap.Guardians)
            {
                int bodyOffsetX = (guardian.Type == "3") ? 14 : 0;

                PhysicsBody body = new PhysicsBody(guardian.ID, guardian.Position.X + 10 + bodyOffsetX, guardian.Position.Y, 60, 80);
                body.RenderColor = System.Drawing.Color.Green;
                body.CollisionCategory = "GUARDIAN";
                _physics.AddEntity(body);

                _guardian = SpriteHelper.Add(body.ID, "GUARDIAN" + guardian.Type, GraphicsHelper.GraphicsSheet.Sprite40x40, new Vector2(guardian.Position.X, guardian.Position.Y), "GUARDIAN" + guardian.Type + "_1");

                switch (guardian.Type)
                {
                    case "1":
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 6, SoundHelper.SFX.Roar));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 1, SoundHelper.SFX.StatueMove));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 3, SoundHelper.SFX.StatueMove));
                        break;
                    case "2":
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 1, SoundHelper.SFX.GuardianSurprise));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 4, SoundHelper.SFX.GuardianMove));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 5, SoundHelper.SFX.GuardianMove));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 6, SoundHelper.SFX.GuardianYawn));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 10, SoundHelper.SFX.GuardianGrunt));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 12, SoundHelper.SFX.GuardianMove));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 13, SoundHelper.SFX.GuardianMove));
                        break;
                    case "3":
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 3, SoundHelper.SFX.StickBang));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 12, SoundHelper.SFX.StickBang));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 7, SoundHelper.SFX.Bone1));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 1, SoundHelper.SFX.Bone2));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 2, SoundHelper.SFX.Bone2));
                        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN" + guardian.Type, 6, SoundHelper.SFX.Bone2));
                        break;
                }
            }

            int floorIndex = 0;

            foreach (Rectangle floorPosition in MapHelper.CurrentMap.FloorObjects)
            {
                PhysicsBody body = new PhysicsBody("FLOOR" + floorIndex, floorPosition.X, floorPosition.Y, floorPosition.Width, floorPosition.Height);
                body.RenderColor = System.Drawing.Color.Yellow;
                _physics.AddEntity(body);
                floorIndex++;
            }

            int wallIndex = 0;

            foreach (Rectangle wallPosition in MapHelper.CurrentMap.WallObjects)
            {
                PhysicsBody body = new PhysicsBody("WALL" + wallIndex, wallPosition.X, wallPosition.Y, wallPosition.Width, wallPosition.Height);
                body.RenderColor = System.Drawing.Color.Cyan;
                _physics.AddEntity(body);
                wallIndex++;
            }

            int platformIndex = 0;

            foreach (Rectangle platformPosition in MapHelper.CurrentMap.PlatformObjects)
            {
                PhysicsBody body = new PhysicsBody("PLATFORM" + platformIndex, platformPosition.X, platformPosition.Y, platformPosition.Width, platformPosition.Height);
                body.RenderColor = System.Drawing.Color.White;
                body.CollisionCategory = "PLATFORM";
                _physics.AddEntity(body);
                platformIndex++;
            }

            // Door bodies are non-solid 8-pixel strips, 12 pixels in from the door's left edge.
            foreach (Door door in MapHelper.CurrentMap.Doors)
            {
                PhysicsBody body = new PhysicsBody("DOOR" + door.ID, door.Location.X + 12, door.Location.Y, 8, door.Location.Height);
                body.RenderColor = System.Drawing.Color.Red;
                body.Solid = false;
                _physics.AddEntity(body);
            }

            _bubbles = new SpriteList();

            _escapeAreaControl = MapHelper.CurrentMap.MapControlObjects.GetByControlType("Escape");

            foreach (GameEntity collectable in MapHelper.CurrentMap.Collectables)
            {
                AddCollectable(collectable.ID, collectable.Type, collectable.Position, false);
            }

            // The lookup gets one null slot per shooter first, so scenery animations can fill
            // slots by shooter index.
            for (int p = 0; p < MapHelper.CurrentMap.Shooters.Count; p++)
            {
                _shooterSpriteLookup.Add(null);
            }

            foreach (SceneryAnimation scenery in MapHelper.CurrentMap.SceneryAnimations)
            {
                AnimationDefinition animationDef = AnimationHelper.GetByTypeID(scenery.TypeID);

                Sprite sprite = SpriteHelper.Add("SceneryAnimation", "SCENERYANIMATION", animationDef.Sheet, scenery.Position, animationDef.TypeID, animationDef);
                sprite.Layer = scenery.Layer;

                GameEntity shooter = MapHelper.CurrentMap.GetShooterFromAnimationID(scenery.ID);

                if (shooter != null)
                {
                    _shooterSpriteLookup[shooter.Index] = sprite;
                }
            }
        }

        /// <summary>
        /// Returns the cached length for this map and anchor, but not less than the default:
        /// default 8 with 5 cached gives 8.
        /// </summary>
        private int GetRopeLength(string mapID, int rx, int ry, int defaultLength)
        {
            int returnValue = defaultLength;

            string key = mapID + "_" + rx + "_" + ry;

            if (_ropeLengthCache != null && _ropeLengthCache.ContainsKey(key))
            {
                returnValue = _ropeLengthCache[key];

                if (returnValue < defaultLength)
                {
                    returnValue = defaultLength;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// NodeLength is truncated to an int when stored.
        /// </summary>
        private void StoreRopeLengths()
        {
            foreach (Rope rope in _ropes)
            {
                SetRopeLength(MapHelper.CurrentMap.ID, rope.AnchorX, rope.AnchorY, (int)rope.NodeLength);
            }
        }

        /// <summary>
        /// Adds or overwrites the length under a key of map ID and anchor position.
        /// </summary>
        private void SetRopeLength(string mapID, int rx, int ry, int length)
        {
            if (_ropeLengthCache == null)
            {
                _ropeLengthCache = new Dictionary<string, int>();
            }

            string key = mapID + "_" + rx + "_" + ry;

            if (_ropeLengthCache.ContainsKey(key))
            {
                _ropeLengthCache[key] = length;
            }
            else
            {
                _ropeLengthCache.Add(key, length);
            }
        }

        /// <summary>
        /// True when something is at either of the two middle pixels one row below the body.
        /// </summary>
        private bool IsEntityAtFeet()
        {
            return _physics.GetEntityAtPoint((int)_playerBody.X + 7, (int)_playerBody.Y + _playerBody.Height + 1) != null || _physics.GetEntityAtPoint((int)_playerBody.X + 8, (int)_playerBody.Y + _playerBody.Height + 1) != null;
        }

        /// <summary>
        /// First collectable body among the player's intersections, or null.
        /// </summary>
        private PhysicsBody GetOverlappingCollectable()
        {
            PhysicsBody body = null;

            foreach (string entityId in _playerBody.IntersectList)
            {
                PhysicsBody surroundingBody = _physics.EntityList.GetByID(entityId);

                if (surroundingBody != null)
                {
                    if (surroundingBody.Collectable)
                    {
                        body = surroundingBody;
                        break;
                    }
                }
            }

            return body;
        }

        /// <summary>
        /// Pushes a new item into slot 0 and shifts the others along; a filled slot 2 is first
        /// dropped back into the map 12 pixels left of the body. With no item, the shift leaves
        /// slot 0 empty. The weapon becomes the first weapon item found from slot 0: pockets
        /// [empty, BOW, KNIFE] give Bow.
        /// </summary>
        private void PickupObject(PhysicsBody collectable)
        {
            if (_pockets[2] != null)
            {
                AddCollectable(_pockets[2].ID, _pockets[2].Type, new Vector2((int)_playerBody.X - 12, (int)_playerBody.Y), true);
            }

            Sprite replaceSprite = null;

            if (collectable != null)
            {
                string id = collectable.ID;
                // The item leaves the map's list and the world but keeps its sprite in the pocket,
                // which the HUD draws.
                MapHelper.CurrentMap.Collectables.RemoveByID(id);

                replaceSprite = SpriteHelper.Sprites.GetByID(id);
                SpriteHelper.Remove(replaceSprite);

                _physics.RemoveEntity(collectable);
            }

            _pockets[2] = _pockets[1];
            _pockets[1] = _pockets[0];
            _pockets[0] = replaceSprite;

            _currentWeapon = WeaponType.None;

            for (int p = 0; p < 3 && _currentWeapon == WeaponType.None; p++)
            {
                if (_pockets[p] != null)
                {
                    switch (_pockets[p].Type)
                    {
                        case "CATAPULT":
                            _currentWeapon = WeaponType.Catapult;
                            break;
                        case "BOW":
                            _currentWeapon = WeaponType.Bow;
                            break;
                        case "TORCH":
                            _currentWeapon = WeaponType.Torch;
                            break;
                        case "KNIFE":
                            _currentWeapon = WeaponType.Knife;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// True when a pocket holds an item of that type.
        /// </summary>
        private bool IsObjectHeld(string objectType)
        {
            bool returnValue = false;

            for (int p = 0; p < 3 && returnValue == false; p++)
            {
                if (_pockets[p] != null)
                {
                    returnValue = _pockets[p].Type == objectType;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Ducking lobs: horizontal speed 0.5-3 in the facing direction and upward speed 9-14,
        /// gripping on landing so it bursts there. Standing shots fly at 12 with a random upward
        /// speed of 0-8 and bounce off floors.
        /// </summary>
        private void FireBullet()
        {
            float startX;
            float startY;
            float speedX;
            float speedY;
            CollisionBehaviour collisionBehaviour;

            if (_playerState == PlayerState.Ducking)
            {
                if (_playerSprite.Facing == Sprite.SpriteFacing.Left)
                {
                    speedX = Utility.GetRandomFloat(-3F, -0.5F);
                }
                else
                {
                    speedX = Utility.GetRandomFloat(0.5F, 3F);
                }

                startX = (int)_playerBody.X + speedX * 2;
                startY = (int)_playerBody.Y + 12;
                speedY = Utility.GetRandomFloat(-14F, -9F);
                collisionBehaviour = CollisionBehaviour.Grip;
            }
            else
            {
                if (_playerSprite.Facing == Sprite.SpriteFacing.Left)
                {
                    startX = (int)_playerBody.X - 16;
                    speedX = -12;
                }
                else
                {
                    // Shots start just outside the body on the facing side.
                    startX = (int)_playerBody.X + _playerBody.Width;
                    speedX = 12;
                }

                startY = (int)_playerBody.Y + 12;
                speedY = Utility.GetRandomFloat(-8F, 0F);
                collisionBehaviour = CollisionBehaviour.Bounce;
            }

            PhysicsBody body = new PhysicsBody();
            body.ID = "BULLET" + _bulletIDCount.ToString();
            body.X = startX;
            body.Y = startY;
            body.Width = 16;
            body.Height = 16;
            body.MaxSpeedX = 12;
            body.MaxSpeedY = 12;
            body.SpeedX = speedX;
            body.SpeedY = speedY;
            body.DownCollisionBehaviour = collisionBehaviour;
            body.CollisionCategory = "BULLET";

            _physics.AddEntity(body);

            string animationID = string.Empty;

            switch (_currentWeapon)
            {
                case WeaponType.Catapult:
                    animationID = "BULLET_CATAPULT";
                    break;
                case WeaponType.Bow:
                    animationID = "BULLET_BOW";
                    break;
                case WeaponType.Torch:
                    animationID = "BULLET_TORCH";
                    break;
                case WeaponType.Knife:
                    animationID = "BULLET_KNIFE";
                    break;
            }

            Sprite sprite = SpriteHelper.Add("BULLET", "", GraphicsHelper.GraphicsSheet.Sprite24x24, (int)startX - 16, (int)startY - 16, animationID);
            sprite.Body = body;
            sprite.Facing = _playerSprite.Facing;
            // Data marks torch bullets for the flame trail and is passed on to the hit particles.
            sprite.Data = (_currentWeapon == WeaponType.Torch) ? "BulletHitParticle2" : "BulletHitParticle1";

            // Starting frame: 1 for slow lobs, 4 for fast shots.
            if (Math.Abs(body.SpeedX) < 3)
            {
                sprite.CurrentAnimation.FrameIndex = 1;
            }
            else
            {
                sprite.CurrentAnimation.FrameIndex = 4;
            }

            _bullets.Add(sprite);
            
            // Cooldown: 3-5 frames during a super bullet, 14-18 otherwise.
            if(_superBulletCounter > 0)
            {
                _bulletDelay = Utility.GetRandomInt(3, 5);
            }
            else
            {
                _bulletDelay = Utility.GetRandomInt(14, 18);
            }

            _bulletIDCount++;
        }

        /// <summary>
        /// Tries to spawn one baddie just outside a random side of the view: left, right, above or
        /// below.
        /// </summary>
        private void AddBaddie()
        {
            int side = Utility.GetRandomInt(0, 3);
            Vector2 startPosition = Vector2.Zero;
            int loc = Utility.GetRandomInt(0, 3);

            switch (loc)
            {
                case 0:
                    startPosition = new Vector2(MapHelper.OffsetX - 48, MapHelper.OffsetY + Utility.GetRandomInt(0, GraphicsHelper.BufferHeight - 48));
                    break;
                case 1:
                    startPosition = new Vector2(MapHelper.OffsetX + 12 + GraphicsHelper.BufferWidth, MapHelper.OffsetY + Utility.GetRandomInt(0, GraphicsHelper.BufferHeight - 48));
                    break;
                case 2:
                    startPosition = new Vector2(MapHelper.OffsetX + Utility.GetRandomInt(0, GraphicsHelper.BufferWidth - 48), MapHelper.OffsetY - 48);
                    break;
                case 3:
                    startPosition = new Vector2(MapHelper.OffsetX + Utility.GetRandomInt(0, GraphicsHelper.BufferWidth - 48), MapHelper.OffsetY + GraphicsHelper.BufferHeight + 12);
                    break;
            }

            // A baddie spawns only inside the map and where a 48x48 area is empty; otherwise
            // nothing changes and the delay stays at 0 for a retry next frame.
            if (startPosition.X > 0 && startPosition.X < MapHelper.CurrentMap.WidthInPixels && startPosition.Y > 0 && startPosition.Y < MapHelper.CurrentMap.HeightInPixels && _physics.IsEntityInRectangle((int)startPosition.X, (int)startPosition.Y, 48, 48) == false)
            {
                // The type comes from the current list, and its definition gives body size,
                // offset, movement and behaviour.
                int type = _baddieTypes[Utility.GetRandomInt(0, _baddieTypes.Count - 1)];

                BaddieDefinition baddieDefinition = _baddieDefinitions.GetByType(type);

                PhysicsBody body = new PhysicsBody();
                body.ID = "BADDIE" + _baddieIDCount.ToString();
                body.X = startPosition.X;
                body.Y = startPosition.Y;
                body.Width = (int)baddieDefinition.BodySize.X;
                body.Height = (int)baddieDefinition.BodySize.Y;
                body.GravityAware = false;
                body.DownCollisionBehaviour = CollisionBehaviour.Slide;
                body.CollisionCategory = "BADDIE";
                body.RenderColor = System.Drawing.Color.White;
                _physics.AddEntity(body);

                AnimationDefinition animationDefinition = AnimationHelper.GetByTypeID(baddieDefinition.AnimationType);

                // The sprite takes the body's ID, which bullet hits and contacts report, so the
                // baddie loop and _baddies.GetByID find it. Data holds the type number for the
                // death effects.
                Sprite sprite = SpriteHelper.Add(body.ID, "BADDIE", GraphicsHelper.GraphicsSheet.Sprite24x24, (int)startPosition.X, (int)startPosition.Y, "", animationDefinition);
                sprite.MovementType = baddieDefinition.MovementType;
                sprite.Body = body;
                sprite.BodyOffset = new Vector2(baddieDefinition.BodyOffset.X, baddieDefinition.BodyOffset.Y);
                sprite.Layer = Sprite.SpriteLayer.Layer4;
                sprite.SpeedMin = baddieDefinition.SpeedMin;
                sprite.SpeedMax = baddieDefinition.SpeedMax;
                sprite.CanPause = baddieDefinition.CanPause;
                sprite.CanDash = baddieDefinition.CanDash;
                sprite.CanFollow = baddieDefinition.CanFollow;
                sprite.Data = baddieDefinition.Type.ToString();

                _baddies.Add(sprite);

                // The spawn delay restarts only after a successful spawn.
                _baddieDelay = _baddieDelayMax;
                _baddieIDCount++;
            }
        }

        /// <summary>
        /// Fires a projectile from a shooter's side: a 24x8 body whose BADDIE ID makes contacts
        /// treat it as a baddie, in the ARROW category.
        /// </summary>
        private void AddShooterProjectile(int x, int y, string type)
        {
            int side = Utility.GetRandomInt(0, 3);
            Vector2 startPosition = Vector2.Zero;
            Sprite.SpriteMovementType movementType = Sprite.SpriteMovementType.None;
            Sprite.SpriteFacing facing = Sprite.SpriteFacing.Left;

            if (type == "SHOOTERLEFT")
            {
                startPosition = new Vector2(x - 24, y + 4);
                movementType = Sprite.SpriteMovementType.ProjectileLeft;
                facing = Sprite.SpriteFacing.Left;
            }
            else
            {
                startPosition = new Vector2(x + 16, y + 4);
                movementType = Sprite.SpriteMovementType.ProjectileRight;
                facing = Sprite.SpriteFacing.Right;
            }

            PhysicsBody body = new PhysicsBody();
            body.ID = "BADDIE" + _baddieIDCount.ToString();
            body.X = startPosition.X;
            body.Y = startPosition.Y;
            body.Width = 24;
            body.Height = 8;
            body.GravityAware = false;
            body.DownCollisionBehaviour = CollisionBehaviour.Slide;
            body.CollisionCategory = "ARROW";
            body.RenderColor = System.Drawing.Color.White;
            _physics.AddEntity(body);

            AnimationDefinition animationDefinition = AnimationHelper.GetByTypeID("BaddieProjectileDefault");

            Sprite sprite = SpriteHelper.Add(body.ID, "BADDIE", GraphicsHelper.GraphicsSheet.Sprite24x24, (int)startPosition.X, (int)startPosition.Y, "", animationDefinition);
            sprite.MovementType = movementType;
            sprite.Body = body;
            sprite.BodyOffset = new Vector2(13, 19);
            sprite.Layer = Sprite.SpriteLayer.Layer4;
            sprite.Facing = facing;

            _baddies.Add(sprite);

            _baddieIDCount++;
        }

        /// <summary>
        /// Creates a bobbing sprite and a 48x48 non-solid collectable body with the same ID. An
        /// item dropped from a pocket is also added back to the map's list so it stays there after
        /// a door transition.
        /// </summary>
        private void AddCollectable(string id, string type, Vector2 position, bool fromPocket)
        {
            SpriteHelper.Add(id, type, GraphicsHelper.GraphicsSheet.Sprite24x24, position, type, null).Bobbing = true;

            // The constructor's first argument is replaced by id straight after, so body and
            // sprite share an ID.
            PhysicsBody body = new PhysicsBody(type, position.X, position.Y, 48, 48);
            body.ID = id;
            body.Solid = false;
            body.Collectable = true;

            _physics.AddEntity(body);

            if (fromPocket)
            {
                MapHelper.CurrentMap.Collectables.Add(new GameEntity(id, new Vector2(position.X, position.Y), 0, 0, type));
            }
        }

        /// <summary>
        /// Saves the current back buffer as a PNG in the screenshot folder.
        /// </summary>
        private void Screenshot()
        {
            string folder = FileHelper.GetScreenshotFolder();

            int width = GraphicsHelper.BackBuffer.Width;
            int height = GraphicsHelper.BackBuffer.Height;

            // Copies the back buffer into a new render target so it can be saved as a PNG. The
            // name comes from the date and the time to the millisecond, so each screenshot keeps
            // its own file.
            RenderTarget2D rt = GraphicsHelper.CreateRenderTarget(width, height);

            GraphicsHelper.SetRenderTarget(rt);

            GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
            GraphicsHelper.Draw(GraphicsHelper.BackBuffer, new Rectangle(0, 0, width, height), new Rectangle(0, 0, width, height), Color.White);
            GraphicsHelper.MainSpriteBatch.End();

            // Drawing returns to the back buffer before the copy is encoded.
            GraphicsHelper.SetRenderTarget(null);

            using (MemoryStream stream = new MemoryStream())
            {
                // The PNG is encoded into memory and then written in one call.
                rt.SaveAsPng(stream, width, height);

                stream.Position = 0;
                byte[] bytes = stream.ToArray();
                string filename = string.Format("Screenshot{0:yyyyMMddHHmmssfff}.png", System.DateTime.Now);
                File.WriteAllBytes(Path.Combine(folder, filename), bytes);
            }

            // The render target is disposed once the file is written.
            rt.Dispose();
        }
    }
}
