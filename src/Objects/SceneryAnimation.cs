using Microsoft.Xna.Framework;
using Undrium.Objects;

namespace Undrium.Objects;

/// <summary>
/// Represents a predefined, non-interactive scenery animation on a layer to add detail and personality to game scenery
/// </summary>
public class SceneryAnimation
{
    /// <summary>
    /// The unique ID of the animation instance
    /// </summary>
    public string ID { get; set; } = string.Empty;

    /// <summary>
    /// The ID of the scenery animation type stored in the engine scenery animation library
    /// </summary>
    public string TypeID { get; set; } = string.Empty;

    /// <summary>
    /// The position of the animation
    /// </summary>
    public Microsoft.Xna.Framework.Vector2 Position { get; set; } = Vector2.Zero;

    /// <summary>
    /// The layer to draw the animation on
    /// </summary>
    public Sprite.SpriteLayer Layer { get; set; }

    /// <summary>
    /// Initialises a new scenery animation object
    /// </summary>
    /// <param name="ID">The unique instance ID</param>
    /// <param name="typeID">The ID of the scenery animation type</param>
    /// <param name="position">The position of the animation</param>
    /// <param name="layer">The layer to draw the animation on</param>
    public SceneryAnimation(string ID, string typeID, Vector2 position, Sprite.SpriteLayer layer)
    {
        // The parameter has the same name as the property, so the property is reached through
        // this.
        this.ID = ID;
        this.TypeID = typeID;
        this.Position = position;
        this.Layer = layer;
    }
}
