using Microsoft.Xna.Framework;

namespace Undrium.Objects;

/// <summary>
/// Represents a physics node in a rope
/// </summary>
public class RopeNode
{
    /// <summary>
    /// The node position
    /// </summary>
    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>
    /// The past position of the node
    /// </summary>
    public float OldX { get; set; }
    public float OldY { get; set; }

    /// <summary>
    /// The acceleration of the node
    /// </summary>
    public float AccX { get; set; }
    public float AccY { get; set; }

    /// <summary>
    /// The mass of the node
    /// </summary>
    public float Mass { get; set; }
}
