/*
 * Works out whether each game control is down by comparing the current keyboard and gamepad
 * snapshots with those from the previous update. RefreshState has to run once per update before
 * any check, because every query reads only the stored snapshots and never the devices themselves.
 * CheckInput maps each control through IsInputDown. Keyboard controls go through the rebindable
 * key table, and gamepad controls go through IsButtonDown, where thumbstick directions are judged
 * against a threshold derived from the sensitivity setting. SetKey changes that table in place,
 * and the next check picks up the change.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;

namespace Undrium.Components
{
    /// <summary>
    /// Reads the keyboard and the first gamepad once per update, in RefreshState, and answers the
    /// modules' input checks from that snapshot and the one before it.
    /// </summary>
    public class InputHelper
    {
        /// <summary>
        /// The snapshot that every check reads, replaced only by RefreshState.
        /// </summary>
        private KeyboardState _keyboardState;
        private KeyboardState _previousKeyboardState;
        private GamePadState _gamePadState;
        private GamePadState _previousGamePadState;

        /// <summary>
        /// The six redefinable keys, starting from the key codes saved in the settings.
        /// </summary>
        private Dictionary<InputType, Keys> _keySettings = new Dictionary<InputType, Keys>()
        {
            { InputType.KeyboardUp, (Keys)ConfigHelper.KeyboardUp },
            { InputType.KeyboardDown, (Keys)ConfigHelper.KeyboardDown },
            { InputType.KeyboardLeft, (Keys)ConfigHelper.KeyboardLeft },
            { InputType.KeyboardRight, (Keys)ConfigHelper.KeyboardRight },
            { InputType.KeyboardFire1, (Keys)ConfigHelper.KeyboardFire1 },
            { InputType.KeyboardFire2, (Keys)ConfigHelper.KeyboardFire2 },
        };

        public Keys[] PressedKeys
        {
            // These are keys held in the latest snapshot, not keys that were newly pressed on this
            // update.
            get { return _keyboardState.GetPressedKeys(); }
        }

        public void RefreshState()
        {
            // The old snapshots must be saved before the new ones are read. If the order were
            // reversed, the previous and current states would be the same, and a check with held
            // false would never return true.
            _previousKeyboardState = _keyboardState;
            _previousGamePadState = _gamePadState;

            _keyboardState = Keyboard.GetState();
            // Only the player one gamepad is read.
            _gamePadState = GamePad.GetState(PlayerIndex.One);
        }

        /// <summary>
        /// With held true the input counts for as long as it is down; with held false it counts
        /// only on the update where the press starts.
        /// </summary>
        public bool CheckInput(InputType input, bool held = true)
        {
            bool down = IsInputDown(input, _keyboardState, _gamePadState);

            // For example, if Fire1 is down now and was down on the last update, the check returns
            // false. If it was up on the last update, the check returns true.
            if (!held && IsInputDown(input, _previousKeyboardState, _previousGamePadState))
            {
                down = false;
            }

            return down;
        }

        public bool IsKeyDown(Keys key)
        {
            return _keyboardState.IsKeyDown(key);
        }

        /// <summary>
        /// Escape and Backspace leave menus, and 1 to 5 and F1 are GameLoop's debug keys, so they
        /// cannot be bound to a control.
        /// </summary>
        public bool IsKeyValid(Keys key)
        {
            // The range test relies on D1 to D5 having consecutive key codes. D0 and D6 to D9 can
            // still be bound.
            return key != Keys.None && key != Keys.Escape && key != Keys.Back && (key < Keys.D1 || key > Keys.D5) && key != Keys.F1;
        }

        public string GetKeyDescription(Keys key)
        {
            // For example, Keys.LeftShift becomes "LEFTSHIFT".
            return key.ToString().ToUpper();
        }

        public void SetKey(InputType input, Keys key)
        {
            // This does not check the key with IsKeyValid and does not reject a key already bound
            // to another control, so two controls can share one key.
            _keySettings[input] = key;
        }

        public Keys GetKeySetting(InputType input)
        {
            // The table holds only the six keyboard controls, so any other InputType throws
            // KeyNotFoundException.
            return _keySettings[input];
        }

        private bool IsInputDown(InputType input, KeyboardState keyboard, GamePadState gamePad)
        {
            switch (input)
            {
                case InputType.Back:
                    return keyboard.IsKeyDown(Keys.Escape) || IsButtonDown(GamePadButtonType.Back, gamePad);
                case InputType.MenuBack:
                    return keyboard.IsKeyDown(Keys.Escape) || keyboard.IsKeyDown(Keys.Back);
                case InputType.KeyboardUp:
                case InputType.KeyboardDown:
                case InputType.KeyboardLeft:
                case InputType.KeyboardRight:
                case InputType.KeyboardFire1:
                case InputType.KeyboardFire2:
                    // The binding is looked up at check time, so the previous snapshot is also
                    // tested against the newly bound key.
                    return keyboard.IsKeyDown(_keySettings[input]);
                case InputType.GamePadUp:
                    return IsButtonDown(GamePadButtonType.Up, gamePad);
                case InputType.GamePadDown:
                    return IsButtonDown(GamePadButtonType.Down, gamePad);
                case InputType.GamePadLeft:
                    return IsButtonDown(GamePadButtonType.Left, gamePad);
                case InputType.GamePadRight:
                    return IsButtonDown(GamePadButtonType.Right, gamePad);
                case InputType.GamePadFireA:
                    return IsButtonDown(GamePadButtonType.A, gamePad);
                case InputType.GamePadFireB:
                    return IsButtonDown(GamePadButtonType.B, gamePad);
                case InputType.GamePadFireX:
                    return IsButtonDown(GamePadButtonType.X, gamePad);
                case InputType.GamePadFireY:
                    return IsButtonDown(GamePadButtonType.Y, gamePad);
                case InputType.ShoulderLeft:
                    return IsButtonDown(GamePadButtonType.ShoulderLeft, gamePad);
                case InputType.ShoulderRight:
                    return IsButtonDown(GamePadButtonType.ShoulderRight, gamePad);
                case InputType.Spacebar:
                    return keyboard.IsKeyDown(Keys.Space);
                case InputType.Enter:
                    return keyboard.IsKeyDown(Keys.Enter);
                case InputType.CursorUp:
                    return keyboard.IsKeyDown(Keys.Up);
                case InputType.CursorDown:
                    return keyboard.IsKeyDown(Keys.Down);
                case InputType.CursorLeft:
                    return keyboard.IsKeyDown(Keys.Left);
                case InputType.CursorRight:
                    return keyboard.IsKeyDown(Keys.Right);
            }

            // An InputType not listed above is never down.
            return false;
        }

        /// <summary>
        /// Directions come from the D-pad or the left thumbstick. The higher the gamepad
        /// sensitivity (1 to 5), the less the stick has to move: from 0.85 of its travel down to
        /// 0.25.
        /// </summary>
        private bool IsButtonDown(GamePadButtonType button, GamePadState gamePad)
        {
            // For example, sensitivity 1 gives 0.85, sensitivity 3 gives 0.55 and sensitivity 5
            // gives 0.25. The stick has to pass this value, not just reach it.
            float threshold = 1.0f - (ConfigHelper.GamepadSensitivity * 0.15f);
            Vector2 stick = gamePad.ThumbSticks.Left;

            switch (button)
            {
                case GamePadButtonType.Back:
                    return gamePad.Buttons.Back == ButtonState.Pressed;
                case GamePadButtonType.Up:
                    // A diagonal stick can count as two directions at once. At sensitivity 3, a
                    // stick at (0.7, 0.7) is both Up and Right.
                    return gamePad.DPad.Up == ButtonState.Pressed || stick.Y > threshold;
                case GamePadButtonType.Down:
                    return gamePad.DPad.Down == ButtonState.Pressed || stick.Y < -threshold;
                case GamePadButtonType.Left:
                    return gamePad.DPad.Left == ButtonState.Pressed || stick.X < -threshold;
                case GamePadButtonType.Right:
                    return gamePad.DPad.Right == ButtonState.Pressed || stick.X > threshold;
                case GamePadButtonType.A:
                    return gamePad.Buttons.A == ButtonState.Pressed;
                case GamePadButtonType.B:
                    return gamePad.Buttons.B == ButtonState.Pressed;
                case GamePadButtonType.X:
                    return gamePad.Buttons.X == ButtonState.Pressed;
                case GamePadButtonType.Y:
                    return gamePad.Buttons.Y == ButtonState.Pressed;
                case GamePadButtonType.ShoulderLeft:
                    return gamePad.Buttons.LeftShoulder == ButtonState.Pressed;
                case GamePadButtonType.ShoulderRight:
                    return gamePad.Buttons.RightShoulder == ButtonState.Pressed;
            }

            // A button type not listed above is never down.
            return false;
        }
    }
}
