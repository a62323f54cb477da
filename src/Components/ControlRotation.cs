/*
 * Lists three rotation steps: zero, forty-five and ninety degrees.
 */
using Undrium.Components;

namespace Undrium.Components
{
    public enum ControlRotation
    {
        Rotate0,
        Rotate45,
        Rotate90,
    }

}
