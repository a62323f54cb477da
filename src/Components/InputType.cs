/*
 * Names logical inputs by source: keyboard directions and two fire keys, gamepad directions and
 * four face buttons, cursor keys and shoulders, plus Start, Back, MenuBack, Spacebar and Enter.
 */
using Undrium.Components;

namespace Undrium.Components
{
    public enum InputType
    {
        None,
        Start,
        Back,
        MenuBack,
        KeyboardUp,
        KeyboardDown,
        KeyboardLeft,
        KeyboardRight,
        KeyboardFire1,
        KeyboardFire2,
        GamePadUp,
        GamePadDown,
        GamePadLeft,
        GamePadRight,
        GamePadFireA,
        GamePadFireB,
        GamePadFireX,
        GamePadFireY,
        Spacebar,
        Enter,
        CursorUp,
        CursorDown,
        CursorLeft,
        CursorRight,
        ShoulderLeft,
        ShoulderRight,
   }
}
