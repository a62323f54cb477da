using Microsoft.Xna.Framework;

namespace Undrium.Objects;

/// <summary>
/// Represents a collection of <see cref="Sprite"/> objects.
/// </summary>
/// <remarks>This class is used to manage and manipulate multiple <see cref="Sprite"/> instances.</remarks>
public class SpriteList : List<Sprite>
{
    /// <summary>
    /// Gets a specified sprite from the object list
    /// </summary>
    /// <param name="id">The ID of the object to get</param>
    /// <returns>The sprite object corresponding to the specified ID</returns>
    public Sprite? GetByID(string id)
    {
        // Find the selected sprite
        Sprite? found = null;
        // The first sprite with this ID is returned, or null if there is none.
        foreach(Sprite sprite in this)
            if(sprite.ID == id)
            {
                found = sprite;
                break;
            }

        return found;
    }

    /// <summary>
    /// This method has no body, so calling it draws nothing.
    /// </summary>
    public void Draw()
    {
    }
}
