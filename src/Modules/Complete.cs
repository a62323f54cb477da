/*
 * Shows the game-complete screen for the map chosen on the title screen. Initialise builds a still
 * scene from that map (scenery, guardians, static baddies and the player), stores the finish time
 * if it beats the saved one and prepares a blend state. Update plays the completion song, idles
 * the sprites at random and slides the border and shutter into place. A confirm or back input, or
 * the end of the song, starts a tear-close transition whose callback arms a 60-frame countdown
 * that ends by sending control to the Title module. Draw renders nothing while that countdown
 * runs.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Undrium.Components;
using Undrium.Objects;

namespace Undrium.Modules
{
  public class Complete : ModuleBase
  {
    public override void Initialise(ContentManager content)
    {
      AnimationHelper.Initialise(content);
      SpriteHelper.Initialise();
      // Every later step reads MapHelper.CurrentMap or CurrentMapSet, so the map selection must be
      // loaded first.
      MapHelper.InitialiseMapSelection(content, Title.MapSelection, true);

      // Initialise sprites
      // n.b. Layer0, Layer1 & Layer2 are reserved for the player
      foreach (SceneryAnimation sceneryAnimation in MapHelper.CurrentMap.SceneryAnimations)
      {
        AnimationDefinition animation = AnimationHelper.GetByTypeID(sceneryAnimation.TypeID);
        // The sheet and starting animation come from the animation definition, but the layer is
        // taken from the map data on the next line.
        Sprite sprite = SpriteHelper.Add("SceneryAnimation", "SCENERYANIMATION", animation.Sheet, sceneryAnimation.Position, animation.TypeID, animation);

        sprite.Layer = sceneryAnimation.Layer;
      }

      // Initialise colours
      if (GraphicsHelper.UseMapTint)
      {
        _mainDrawColour = MapHelper.CurrentMap.ForegroundTintColour;
        _backgroundDrawColour = MapHelper.CurrentMap.BackgroundTintColour;
      }
      else
      {
        _mainDrawColour = Color.White;
        _backgroundDrawColour = Color.White;
      }

      // Guardians
      _guardians = new List<Sprite>();
      foreach (GameEntity guardian in MapHelper.CurrentMap.Guardians)
      {
        // The starting animation ends in "_1", the same suffix form that Update later picks at
        // random from 1 to 8.
        Sprite gSprite = SpriteHelper.Add("G" + guardian.Type, "GUARDIAN" + guardian.Type, GraphicsHelper.GraphicsSheet.Sprite40x40, new Vector2(guardian.Position.X, guardian.Position.Y), "GUARDIAN" + guardian.Type + "_1", null);
        // Only this list is walked by Update, so a guardian sprite missing from it would never
        // change animation.
        _guardians.Add(gSprite);
      }

      // Baddies (static only)
      _baddies = new List<Sprite>();
      BaddieDefinitionList baddieDefinitions = new BaddieDefinitionList();
      foreach (GameEntity baddie in MapHelper.CurrentMap.StaticBaddies)
      {
        // int.Parse throws if the map gives a non-numeric baddie type.
        AnimationDefinition animation = AnimationHelper.GetByTypeID(baddieDefinitions.GetByType(int.Parse(baddie.Type)).AnimationType);
        Sprite bSprite = SpriteHelper.Add("BADDIE", "BADDIE", GraphicsHelper.GraphicsSheet.Sprite24x24, new Vector2(baddie.Position.X, baddie.Position.Y), "", animation);
        // Layer4 sprites are drawn in Draw's second batch with the custom blend, before the
        // shutter stripes.
        bSprite.Layer = Sprite.SpriteLayer.Layer4;
        bSprite.Bobbing = true;
      }

      // Player
      _player = SpriteHelper.Add("PLAYER", "PLAYER", GraphicsHelper.GraphicsSheet.Sprite48x32, MapHelper.CurrentMap.StartX - 40, MapHelper.CurrentMap.StartY - 14, "PLAYER_STAND", null);
      // Layer1 sprites are drawn between tile layers 1 and 2, so the player sits in front of the
      // first tile layer only.
      _player.Layer = Sprite.SpriteLayer.Layer1;
      _player.Facing = MapHelper.CurrentMap.StartFacing;
      SpriteHelper.SetAnimation(_player, "PLAYER_STAND");

      // High score test
      int score = ScoreHelper.GetScore(MapHelper.CurrentMapSet.Name);
      // A stored score of 0 means no time is saved yet, and a lower time wins. With 300 stored, a
      // time of 250 is saved as the record, while a time of 300 is not.
      if (score == 0 || (score > 0 && GameLoop.TimeInSeconds < score))
      {
        ScoreHelper.SetScore(MapHelper.CurrentMapSet.Name, GameLoop.TimeInSeconds);
        _highScore = true;
      }

      // Library
      _spriteBlender = new BlendState()
      {
        ColorSourceBlend = Blend.SourceAlpha,
        AlphaSourceBlend = Blend.Zero,
        ColorDestinationBlend = Blend.InverseSourceAlpha,
        AlphaDestinationBlend = Blend.Zero,
        ColorBlendFunction = BlendFunction.Add,
        AlphaBlendFunction = BlendFunction.Add
      };

      // Complete setup
      base.Initialise(content);
    }

    // Attributes
    private float _shutter = 16f;
    /// <summary>
    /// Border pieces are pushed this many pixels outward and slide in as Update brings it to 0.
    /// </summary>
    private int _borderOffset = 70;
    private Color _mainDrawColour = Color.White;
    private Color _backgroundDrawColour = Color.White;
    private bool _exitGame;
    private int _exitCounter;
    /// <summary>
    /// Counts frames so that the border and shutter start moving only after 25 updates.
    /// </summary>
    private int _counter;
    private List<Sprite> _guardians;
    private List<Sprite> _baddies;
    private Sprite _player;
    /// <summary>
    /// 0 means the song has not started, 1 means it is playing, and 2 means the closing transition
    /// has been started.
    /// </summary>
    private int _songState;
    private bool _highScore;
    private BlendState _spriteBlender;

    public override ModuleAction Update(GameTime gameTime)
    {
      ModuleAction returnValue = ModuleAction.Continue;

      Utility.Input.RefreshState();
      // Any of these inputs ends the screen early, through the same callback that the end of the
      // song uses.
      if (Utility.Input.CheckInput(InputType.Back, false)
          || Utility.Input.CheckInput(InputType.MenuBack, false)
          || Utility.Input.CheckInput(InputType.GamePadFireA, false)
          || Utility.Input.CheckInput(InputType.GamePadFireB, false)
          || Utility.Input.CheckInput(InputType.GamePadFireX, false)
          || Utility.Input.CheckInput(InputType.GamePadFireY, false)
          || Utility.Input.CheckInput(InputType.KeyboardFire1, false)
          || Utility.Input.CheckInput(InputType.KeyboardFire2, false)
          || Utility.Input.CheckInput(InputType.Spacebar, false)
          || Utility.Input.CheckInput(InputType.Enter, false))
      {
        SoundHelper.PlaySound(SoundHelper.SFX.Land);
        SoundHelper.StopSong();
        // Exit happens only once this delegate has set the flag and the countdown, not at the
        // moment of the input.
        Main.StartScreenTransition(Main.TransitionType.TearClose, delegate
        {
          _exitGame = true;
          _exitCounter = 60;
        });
      }

      if (_exitGame)
      {
        // Starting from 60, Goto is returned after 59 more updates, when the counter reaches 1.
        _exitCounter--;
        if (_exitCounter == 1)
        {
          returnValue = ModuleAction.Goto;
          TargetModule = ModuleBase.Modules.Title;
        }
      }

      // Global [surpress physics - sprite has no gravity]
      SpriteHelper.Update(_player, new PhysicsBody());

      // Player updates
      if (_player.CurrentAnimation.Complete)
      {
        // Each time the current animation finishes, a small random chance swaps in a wait variant,
        // and otherwise the stand loop restarts.
        if (Utility.GetRandomInt(0, 30) == 0)
        {
          SpriteHelper.SetAnimation(_player, "PLAYER_STAND_WAIT" + Utility.GetRandomInt(1, 3));
        }
        else
        {
          SpriteHelper.SetAnimation(_player, "PLAYER_STAND");
        }
      }

      // Guardian updates
      foreach (Sprite sprite in _guardians)
      {
        // A guardian only changes animation when its current one has finished and the random roll
        // hits.
        if (sprite.CurrentAnimation.Complete)
        {
          if (Utility.GetRandomInt(0, 25) == 0)
          {
            string nextAnimation = sprite.Type + "_" + Utility.GetRandomInt(1, 8);
            SpriteHelper.SetAnimation(sprite, nextAnimation);
          }
        }
      }

      _counter++;
      if (_counter > 25)
      {
        if (_shutter > 0)
        {
          // Dropping 0.5 per frame from 16, the shutter reaches 0 after 32 frames.
          _shutter -= 0.5f;
        }
        // The step shrinks as the border closes in, and it lands exactly on 0. Traced from 70:
        // thirteen steps of 4 give 18, three steps of 3 give 9, two steps of 2 give 5, and five
        // steps of 1 give 0, for 23 frames in all.
        if (_borderOffset > 20)
        {
          _borderOffset -= 4;
        }
        else if (_borderOffset > 10)
        {
          _borderOffset -= 3;
        }
        else if (_borderOffset > 5)
        {
          _borderOffset -= 2;
        }
        else if (_borderOffset > 0)
        {
          _borderOffset--;
        }
      }

      if (_songState == 0)
      {
        // Starting the song in Update rather than Initialise means it begins on the first frame
        // the module runs.
        SoundHelper.PlaySong(SoundHelper.Music.GameComplete);
        _songState++;
      }
      else if (_songState == 1 && SoundHelper.IsSongComplete())
      {
        Main.StartScreenTransition(Main.TransitionType.TearClose, delegate
        {
          _exitGame = true;
          _exitCounter = 60;
        });
        _songState++;
      }

      return returnValue;
    }

    public override void Draw(GameTime gameTime)
    {
      // While the exit countdown is non-zero the screen is left undrawn, leaving the transition's
      // result in place.
      if (_exitCounter == 0)
      {
        // Map & border
        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone, null);
        // Left pieces sit at 4 minus the offset and right pieces at the buffer width minus their
        // size minus 4 plus the offset, so at 70 they start off to the sides.
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_1, 4 - _borderOffset, 4, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_1, GraphicsHelper.LoResBufferWidth - 48 - 4 + _borderOffset, 4, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_1, 4 - _borderOffset, GraphicsHelper.LoResBufferHeight - 48 - 4, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_1, GraphicsHelper.LoResBufferWidth - 48 - 4 + _borderOffset, GraphicsHelper.LoResBufferHeight - 48 - 4, 1, Color.White);
        int x = 52;
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_3, x - _borderOffset, 4, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_3, x - _borderOffset, GraphicsHelper.LoResBufferHeight - 16 - 4, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_3, GraphicsHelper.LoResBufferWidth - 24 - x + _borderOffset, 4, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_3, GraphicsHelper.LoResBufferWidth - 24 - x + _borderOffset, GraphicsHelper.LoResBufferHeight - 16 - 4, 1, Color.White);
        int y = 52;
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTL_5, 4 - _borderOffset, y, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderTR_5, GraphicsHelper.LoResBufferWidth - 16 - 4 + _borderOffset, y, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBL_5, 4 - _borderOffset, GraphicsHelper.LoResBufferHeight - 24 - y, 1, Color.White);
        GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MenuBorderBR_5, GraphicsHelper.LoResBufferWidth - 16 - 4 + _borderOffset, GraphicsHelper.LoResBufferHeight - 24 - y, 1, Color.White);

        // Map
        Vector2 mapOrigin = new Vector2((GraphicsHelper.BufferWidth - MapHelper.CurrentMap.WidthInPixels) / 2, (GraphicsHelper.BufferHeight - MapHelper.CurrentMap.HeightInPixels) / 2);
        Vector2 mapOffset = new Vector2(mapOrigin.X - 16, mapOrigin.Y - 16);
        if (ConfigHelper.DrawBackground)
        {
          GraphicsHelper.Draw(MapHelper.TileTexture_Background1, mapOffset, _backgroundDrawColour);
        }
        // Tile layers and sprite layers alternate, so sprites on layer N appear above tile layer N
        // and below tile layer N+1.
        GraphicsHelper.Draw(MapHelper.TileTexture_Layer1, mapOffset, _mainDrawColour);
        SpriteHelper.Draw((int)mapOrigin.X, (int)mapOrigin.Y, Sprite.SpriteLayer.Layer1, _mainDrawColour);
        GraphicsHelper.Draw(MapHelper.TileTexture_Layer2, mapOffset, _mainDrawColour);
        SpriteHelper.Draw((int)mapOrigin.X, (int)mapOrigin.Y, Sprite.SpriteLayer.Layer2, _mainDrawColour);
        GraphicsHelper.Draw(MapHelper.TileTexture_Layer3, mapOffset, _mainDrawColour);
        SpriteHelper.Draw((int)mapOrigin.X, (int)mapOrigin.Y, Sprite.SpriteLayer.Layer3, _mainDrawColour);
        GraphicsHelper.Draw(MapHelper.TileTexture_Layer4, mapOffset, _mainDrawColour);

        // Status
        GraphicsHelper.DrawText(Font.Game, (int)mapOffset.X + 170, (int)mapOffset.Y + 70, "CONGRATULATIONS", GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText), 0);
        GraphicsHelper.DrawText(Font.Game, (int)mapOffset.X + 170, (int)mapOffset.Y + 100, "YOU HAVE ESCAPED!", GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText), 0);

        if (_highScore)
        {
          GraphicsHelper.DrawText(Font.Game, (int)mapOffset.X + 568, (int)mapOffset.Y + 375, "YOUR TIME WAS", GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText), 0);
          GraphicsHelper.DrawText(Font.Game, (int)mapOffset.X + 568, (int)mapOffset.Y + 405, "* " + GameLoop.TimeString + " *", GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText), 0);
          GraphicsHelper.DrawText(Font.Game, (int)mapOffset.X + 568, (int)mapOffset.Y + 435, "NEW RECORD TIME!", GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText), 0);
        }
        else
        {
          GraphicsHelper.DrawText(Font.Game, (int)mapOffset.X + 568, (int)mapOffset.Y + 390, "YOUR TIME WAS", GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText), 0);
          GraphicsHelper.DrawText(Font.Game, (int)mapOffset.X + 568, (int)mapOffset.Y + 420, "* " + GameLoop.TimeString + " *", GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText), 0);
        }

        GraphicsHelper.MainSpriteBatch.End();

        // This blend mixes colour by source alpha in the usual way, but both alpha factors are
        // Zero, so the alpha written to the target is 0.
        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Deferred, _spriteBlender, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone, null);
        SpriteHelper.Draw((int)mapOrigin.X, (int)mapOrigin.Y, Sprite.SpriteLayer.Layer4, _mainDrawColour);
        // The map is cut into rows 16 pixels apart, starting at the map offset, and each row gets
        // a black band whose size follows the shutter.
        for (int yy = (int)mapOffset.Y; yy < MapHelper.CurrentMap.HeightInPixels + 80; yy = yy + 16)
        {
          for (int xx = 0; xx <= (int)_shutter; xx++)
          {
            // The fourth argument runs from 0 up to (int)_shutter, so the bands shrink as Update
            // lowers the shutter from 16 to 0.
            GraphicsHelper.DrawRectangle((int)mapOffset.X, yy, MapHelper.CurrentMap.WidthInPixels + 32, xx, true, Color.Black);
          }
        }
        GraphicsHelper.MainSpriteBatch.End();
      }
    }
  }
}
