/*
 * Plays the startup splash. An update counter shows two logos in turn, with a door sound at the
 * start of each, and then moves to the title screen. Back exits, and a test-mode map skips
 * straight to game preparation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Undrium.Components;
using static Undrium.Components.Utility;

namespace Undrium.Modules;

/// <summary>Start module, loads content needed before anything else</summary>
public class Load : ModuleBase
{
    private int _counter;

    public override void Initialise(ContentManager content)
    {
        base.Initialise(content);
    }

    public override ModuleAction Update(GameTime gameTime)
    {
        var action = ModuleAction.Continue;
        // Get input
        Input.RefreshState();

        // Back leads to Exit. A later assignment in this same update, such as the test-mode jump,
        // takes its place.
        if (Input.CheckInput(InputType.Back, false))
        {
            action = ModuleAction.Exit;
            SoundHelper.PlaySound(SoundHelper.SFX.Land);
        }

        // A test-mode map bypasses the splash and the title screen. On the first update it stores
        // the map as the title selection and jumps to GamePrepare.
        if (MapHelper.TestModeMap != string.Empty)
        {
            Title.MapSelection = MapHelper.TestModeMap;
            TargetModule = Modules.GamePrepare;
            action = ModuleAction.Goto;
        }

        _counter++;
        if (_counter == 250)
        {
            TargetModule = Modules.Title;
            action = ModuleAction.Goto;
        }

        // The sounds line up with the logo windows in Draw: update 50 comes just before the first
        // logo (51–129), and 150 just before the second (151–229).
        if (_counter == 50 || _counter == 150)
        {
            SoundHelper.PlaySound(SoundHelper.SFX.Door);
        }

        return action;
    }

    public override void Draw(GameTime gameTime)
    {
        // Begin draw
        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
        GraphicsHelper.Clear(Color.Black);
        // Gaps in the counter (up to 50, 130–150 and 230 onward) leave a black screen between
        // logos. The logo is placed in low-res buffer coordinates, while its caption uses full
        // buffer coordinates.
        if (_counter > 150 && _counter < 230)
        {
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.MonogameLogo, GraphicsHelper.LoResBufferWidth / 2 - 24, GraphicsHelper.LoResBufferHeight / 2 - 34, 1f, Color.White);
            GraphicsHelper.DrawText(Font.Clean, GraphicsHelper.BufferWidth / 2, GraphicsHelper.BufferHeight / 2 + 36, "MONOGAME", GraphicsHelper.Alignment.Centre);
        }
        else if (_counter > 50 && _counter < 130)
        {
            GraphicsHelper.DrawMiscGraphic(GraphicsHelper.MiscGraphic.SelreLixLogo, GraphicsHelper.LoResBufferWidth / 2 - 40, GraphicsHelper.LoResBufferHeight / 2 - 20, 1f, Color.White);
        }

        GraphicsHelper.MainSpriteBatch.End();
        // End draw
    }
}
