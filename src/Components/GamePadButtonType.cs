/*
 * Lists gamepad buttons (start, back, four directions, four face buttons, two shoulders) plus
 * None.
 */
using Undrium.Components;

namespace Undrium.Components
{
    public enum GamePadButtonType
    {
        None,
        Start,
        Back,
        Up,
        Down,
        Left,
        Right,
        A,
        B,
        X,
        Y,
        ShoulderLeft,
        ShoulderRight,
    }

}
