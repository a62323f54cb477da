/*
 * Lists an axis choice, horizontal or vertical, with NotSet as default.
 */
using Undrium.Components;

namespace Undrium.Objects
{
  public enum Direction
    {
        NotSet,
        Horizontal,
        Vertical
    }
}
