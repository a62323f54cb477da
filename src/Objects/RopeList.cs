using Microsoft.Xna.Framework;

namespace Undrium.Objects;

/// <summary>
/// Represents a collection of <see cref="Rope"/> objects.
/// </summary>
/// <remarks>This class is used to manage and manipulate multiple <see cref="Rope"/> instances.</remarks>
public class RopeList : List<Rope>
{
    /// <summary>
    /// Performs physics calculations for the rope to update the node positions
    /// </summary> 
    public void Update()
    {
        // Perform verlet calculations with time step
        foreach(Rope rope in this)
            rope.Update();
    }

    /// <summary>
    /// Render the rope on the screen using XNA rendering
    /// </summary>
    /// <param name="offsetX">The pixel offset X position in the world</param>
    /// <param name="offsetY">The pixel offset Y position in the world</param>
    public void Draw(int offsetX, int offsetY, Microsoft.Xna.Framework.Color colour)
    {
        // Draw the rope nodes
        foreach(Rope rope in this)
            rope.Draw(offsetX, offsetY, colour);
    }
}
