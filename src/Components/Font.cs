/*
 * Lists five font choices: two clean, one standard and two game fonts.
 */
using Undrium.Components;

namespace Undrium.Components
{
    public enum Font
    {
        Clean,
        CleanSmall,
        Standard,
        Game,
        Game15
    }
}
