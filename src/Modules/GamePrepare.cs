/*
 * Runs the step between picking a map and playing it. On its first update it loads animations,
 * sprites and the map set named in Title.MapSelection, and applies that map set's style; after
 * that it shows a waiting message and moves to GameLoop on the 250th update. _counter and
 * _errorState form a small state machine that Update and Draw share: 0 is normal loading, 1 marks
 * a failure found on this pass, and 2 shows two error lines until a key or button is pressed or
 * the counter reaches 300, then goes back to Title. Initialise must run first so the content
 * manager is stored.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Undrium.Components;
using static Undrium.Components.Utility;

namespace Undrium.Modules;

/// <summary>Load in and prepare all the things we need for the game</summary>
public class GamePrepare : ModuleBase
{
    private ContentManager _content = null!;
    private int _counter;
    /// <summary>
    /// 0 while loading normally, 1 for the single pass on which a load failure is found, and 2
    /// while the error text is on screen.
    /// </summary>
    private int _errorState;
    private string _errorMessage1 = string.Empty;
    private string _errorMessage2 = string.Empty;
    private bool _versionOK = true;

    public override void Initialise(ContentManager content)
    {
        _content = content;
        SoundHelper.PlaySong(SoundHelper.Music.StartGame);

        base.Initialise(content);
    }

    public override ModuleAction Update(GameTime gameTime)
    {
        var action = ModuleAction.Continue;
        // Get input
        Input.RefreshState();

        // Error display. The counter was set to 100 when the error was found, so with no input the
        // return to Title comes after 200 more updates.
        if (_errorState == 2)
        {
            // Any back, confirm or fire input on keyboard or pad ends the error display early.
            if (Input.CheckInput(InputType.Back, false) || Input.CheckInput(InputType.MenuBack, false) || Input.CheckInput(InputType.Enter, false) || Input.CheckInput(InputType.Spacebar, false) ||
                Input.CheckInput(InputType.KeyboardFire1, false) || Input.CheckInput(InputType.KeyboardFire2, false) || Input.CheckInput(InputType.GamePadFireA, false) || Input.CheckInput(InputType.GamePadFireB, false) ||
                Input.CheckInput(InputType.GamePadFireX, false) || Input.CheckInput(InputType.GamePadFireY, false))
            {
                SoundHelper.PlaySound(SoundHelper.SFX.Land);
                SoundHelper.StopSong();
                action = ModuleAction.Goto;
                TargetModule = Modules.Title;
            }

            _counter++;
            if (_counter == 300)
            {
                SoundHelper.StopSong();
                action = ModuleAction.Goto;
                TargetModule = Modules.Title;
            }
        }
        else
        {
            _counter++;
            // All loading happens on the very first update, so Draw has already shown the waiting
            // text at least once.
            if (_counter == 1)
            {
                AnimationHelper.Initialise(_content);
                SpriteHelper.Initialise();

                try
                {
                    // A false result means the map set needs a newer game version. CurrentMapSet
                    // is still read afterwards to show the required version.
                    if (!MapHelper.InitialiseMapSelection(_content, Title.MapSelection, false))
                    {
                        _errorState = 1;
                        _errorMessage1 = $"THIS MAP IS FOR UNDRIUM VERSION {MapHelper.CurrentMapSet.MinVersion}";
                        _errorMessage2 = $"YOU ARE ON VERSION {Utility.SoftwareVersion}";
                        // Jumping to 100 keeps the counter away from the 250 mark that would
                        // otherwise start the game.
                        _counter = 100;
                    }
                    else
                    {
                        // An empty Style keeps the current style. Otherwise the map set's style
                        // replaces the configured one and the graphics are refreshed to match.
                        if (MapHelper.CurrentMapSet.Style != string.Empty)
                        {
                            ConfigHelper.Style = MapHelper.CurrentMapSet.Style;
                            GraphicsHelper.RefreshStyle();
                        }
                    }
                }

                catch (Exception e)
                {
                    // Any exception while reading the map leads to the same error display. The
                    // full details go only to the error report.
                    _errorState = 1;
                    _errorMessage1 = "ERROR READING MAP";
                    _errorMessage2 = "SEE LOG FILE FOR MORE DETAILS";
                    _counter = 100;
                    Program.ReportError(e.Message, e.ToString());
                }
            }

            // State 1 lasts for only this pass, so the reject sound plays once before the display
            // switches to state 2.
            if (_errorState == 1)
            {
                _errorState = 2;
                SoundHelper.PlaySound(SoundHelper.SFX.Reject);
            }

            // This is reached only when there was no error, since an error moves the counter past
            // 250.
            if (_counter == 250)
            {
                SoundHelper.StopSong();
                action = ModuleAction.Goto;
                TargetModule = Modules.GameLoop;
            }
        }

        return action;
    }

    public override void Draw(GameTime gameTime)
    {
        GraphicsHelper.MainSpriteBatch.Begin();
        if (_errorState == 2)
        {
            GraphicsHelper.DrawTextLoRes(Font.Game, GraphicsHelper.LoResBufferWidth / 2, GraphicsHelper.LoResBufferHeight / 2 - 12, _errorMessage1, GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText));
            GraphicsHelper.DrawTextLoRes(Font.Game, GraphicsHelper.LoResBufferWidth / 2, GraphicsHelper.LoResBufferHeight / 2 + 12, _errorMessage2, GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText));
        }
        else
        {
            GraphicsHelper.DrawTextLoRes(Font.Game, GraphicsHelper.LoResBufferWidth / 2, GraphicsHelper.LoResBufferHeight / 2, "GETTING THINGS READY...", GraphicsHelper.Alignment.Centre, GraphicsHelper.GetColourSetting(ColourSetting.MenuText));
        }
        GraphicsHelper.MainSpriteBatch.End();
    }
}
