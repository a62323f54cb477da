using Microsoft.Xna.Framework;

namespace Undrium.Objects;

/// <summary>
/// Represents a node constraint
/// </summary>
public class RopeConstraint
{
    /// <summary>
    /// The first node reference
    /// </summary>
    public int Node1 { get; set; }

    /// <summary>
    /// The second node reference
    /// </summary>
    public int Node2 { get; set; }

    /// <summary>
    /// The length of the constrant
    /// </summary>
    public float Length { get; set; }
}
