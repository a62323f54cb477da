using Microsoft.Xna.Framework;

namespace Undrium.Objects;

/// <summary>
/// Represents a collection of <see cref="PhysicsBody"/> objects.
/// </summary>
/// <remarks>This class is used to manage and manipulate multiple <see cref="PhysicsBody"/> instances.</remarks>
public class PhysicsBodyList : List<PhysicsBody>
{
    /// <summary>
    /// Gets the list of IDs from the entities in the list
    /// </summary>
    /// <returns>The list of ID strings</returns>
    public List<string> GetIDList()
    {
        // Create the list
        List<string> list = new List<string>();
        // IDs are returned in list order, and an ID appears once for each occurrence of its body.
        foreach(PhysicsBody physicsBody in this)
            list.Add(physicsBody.ID);

        return list;
    }

    /// <summary>
    /// Gets an entity from the list by its ID
    /// </summary>
    /// <param name="id">The ID of the object to get</param>
    /// <returns>A physics body object with the specified ID or null if it could not be found</returns>
    public PhysicsBody? GetByID(string id)
    {
        // Find the entity
        PhysicsBody? found = null;
        foreach(PhysicsBody physicsBody in this)
            if(physicsBody.ID == id)
            {
                found = physicsBody;
                break;
            }

        return found;
    }

    /// <summary>
    /// Gets an entity from the list by starting with an ID
    /// </summary>
    /// <param name="idWildcard">The first part of the ID to get</param>
    /// <returns>A physics body object with the specified ID or null if it could not be found</returns>
    public PhysicsBody? GetByIDWildcard(string idWildcard)
    {
        // Find the entity
        PhysicsBody? found = null;
        foreach(PhysicsBody physicsBody in this)
            if(physicsBody.ID.StartsWith(idWildcard))
            {
                found = physicsBody;
                break;
            }

        return found;
    }
}
