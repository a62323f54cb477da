/*
 * Names colour slots for menu text, menu patterns, the gem and bullet bars, and the rope.
 */
using Undrium.Components;

namespace Undrium.Components
{
    public enum ColourSetting
    {
        None,
        MenuText,
        MenuTextInactive,
        MenuBackground,
        MenuPattern,
        MenuPatternShadow,
        MenuPatternHighlight,
        GemBarColour,
        BulletBarColour,
        RopeColour,

    }

}
