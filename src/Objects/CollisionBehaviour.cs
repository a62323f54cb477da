/*
 * Lists three ways to respond to a collision: slide, grip or bounce.
 */
using Undrium.Components;

namespace Undrium.Objects
{
    public enum CollisionBehaviour
    {
        Slide,
        Grip,
        Bounce,
    }

}
