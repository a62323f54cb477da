using Undrium.Objects;
using System.Drawing;
using System.Text;

namespace Undrium.Objects;

/// <summary>
/// Represents and manages the physics body component of a game object, including position, speed, collisions,
/// and special collision effects.
/// </summary>
/// <remarks>The PhysicsBody class provides properties and methods for handling movement, collision detection,
/// and physical interactions of a game object within a simulated environment. It supports features such as speed control,
/// acceleration, collision category filtering, and special collision behaviors. This class is typically used as a
/// component in a larger entity system to enable physical simulation for game objects.</remarks>
public class PhysicsBody
{
    /// <summary>
    /// The unique ID for the physics entity
    /// </summary>
    public string ID { get; set; }

    /// <summary>
    /// The world pixel coordinates of the object
    /// </summary>
    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>
    /// The last world pixel position of the physics object
    /// </summary>
    public float LastX { get; set; }
    public float LastY { get; set; }

    /// <summary>
    /// The collision height and width of the entity
    /// </summary>
    public int Height { get; set; }
    public int Width { get; set; }

    /// <summary>
    /// Whether the object participates in physics collisions
    /// </summary>
    public bool Solid { get; set; }

    /// <summary>
    /// The users's horizontal and vertical speed of the entity in pixels per second
    /// </summary>
    public float SpeedX { get; set; }
    public float SpeedY { get; set; }

    /// <summary>
    /// The maximum speed of the entity
    /// </summary>
    public float MaxSpeedX { get; set; }
    public float MaxSpeedY { get; set; }

    /// <summary>
    /// Whether the entity is accelerating or not
    /// </summary>
    public bool AcceleratingX { get; set; }
    public bool AcceleratingY { get; set; }

    /// <summary>
    /// The list of entities we have collided with
    /// </summary>
    public List<string> CollideList { get; set; }

    /// <summary>
    /// The list of entities we are inside of
    /// </summary>
    public List<string> IntersectList { get; set; }

    /// <summary>
    /// Whether the entity is over another entity or not
    /// </summary>
    public bool OnOtherEntity { get; set; }

    /// <summary>
    /// Whether we are debugging the entity or not
    /// </summary>
    public bool Debug { get; set; }

    /// <summary>
    /// The rate at which the entity decellerates when the left/right controls are released
    /// </summary>
    public float Decelleration { get; set; }

    /// <summary>
    /// Whether the entity is affected by gravity or not
    /// </summary>
    public bool GravityAware { get; set; }

    /// <summary>
    /// The number of steps to move the entity with collisions
    /// </summary>
    public int StepCount { get; set; }

    /// <summary>
    /// The number of pixels to move on each step in the physics simulation
    /// </summary>
    public float StepMoveX { get; set; }
    public float StepMoveY { get; set; }

    /// <summary>
    /// The type of sprite to render if the Sprite property is blank
    /// </summary>
    public int SpriteType { get; set; }

    /// <summary>
    /// Whether the entity is currently colliding above, below or to another entity
    /// </summary>
    public bool CollideUp { get; set; }
    public bool CollideDown { get; set; }
    public bool CollideLeft { get; set; }
    public bool CollideRight { get; set; }

    /// <summary>
    /// The colour to render the entity if no render method is specified in the Render method
    /// </summary>
    public System.Drawing.Color RenderColor { get; set; }

    /// <summary>
    /// The behaviour to employ when the entity is resting or falling onto the top of another entity
    /// </summary>
    public CollisionBehaviour DownCollisionBehaviour { get; set; }

    /// <summary>
    /// Whether the entity can be collected by the player if it is in their collection area
    /// </summary>
    public bool Collectable { get; set; }

    /// <summary>
    /// Allows collisions to be tested not exactly at the specified physics boundary position. This can help with overlaps.
    /// </summary>
    public int CollisionOffsetY { get; set; }

    /// <summary>
    /// The collision category of the physics object that can be used to identify the typr of things it can collide with
    /// </summary>
    public string CollisionCategory { get; set; } = String.Empty;

    /// <summary>
    /// Initialise a new physics body object
    /// </summary>
    public PhysicsBody()
    {
        // Initialise all values
        Initialise("", 0, 0, 0, 0);
    }

    /// <summary>
    /// Initialise a new physics body object
    /// </summary>
    /// <param name="id">The ID to identify the new physics body object</param>
    /// <param name="x">The X world pixel position of the new physics body object</param>
    /// <param name="y">The Y world pixel position of the new physics body object</param>
    /// <param name="width">The pixel width of the new physics body object</param>
    /// <param name="height">The pixel height of the new physics body object</param>
    public PhysicsBody(string id, float x, float y, int width, int height)
    {
        // Initialise all values
        Initialise(id, x, y, width, height);
    }

    /// <summary>
    /// Accelerate the entity and enforce maximum speed value
    /// </summary>
    /// <param name="increaseX">The number of pixels per second to speed up</param>
    /// <param name="increaseY">The number of pixels per second to speed up</param>
    public void Accelerate(float increaseX, float increaseY)
    {
        SpeedX += increaseX;
        SpeedY += increaseY;
        // Adding zero on an axis clears the acceleration flag for that axis, so deceleration
        // applies to it on the next update.
        AcceleratingX = increaseX != 0;
        AcceleratingY = increaseY != 0;

        // Clamp the speeds
        if(SpeedX > MaxSpeedX)
            SpeedX = MaxSpeedX;
        if(SpeedX < -MaxSpeedX)
            SpeedX = -MaxSpeedX;
        if(SpeedY > MaxSpeedY)
            SpeedY = MaxSpeedY;
        if(SpeedY < -MaxSpeedY)
            SpeedY = -MaxSpeedY;
    }

    /// <summary>
    /// Append a list of entity IDs to the collision list
    /// </summary>
    /// <param name="entityIDList">A list of entity ID that have been collided with</param>
    public void AppendCollisions(List<string> entityIDList)
    {
        // Append colisions that do not exist
        foreach(string id in entityIDList)
            if(!CollideList.Contains(id))
                CollideList.Add(id);
    }

    /// <summary>
    /// Append a list of entity IDs to the intersection list
    /// </summary>
    /// <param name="entityIDList">A list of entity ID that have been intersected with</param>
    public void AppendIntersections(List<string> entityIDList)
    {
        // Append intersections that do not exist
        foreach(string id in entityIDList)
            if(!IntersectList.Contains(id))
                IntersectList.Add(id);
    }

    /// <summary>
    /// Whether this entity can move according to the force applied to it
    /// </summary>
    /// <returns>True if the entity can move</returns>
    public bool CanMove()
    {
        // An entity with both maximum speeds at zero is treated as fixed and is skipped by
        // Physics.Update.
        return MaxSpeedX != 0 || MaxSpeedY != 0;
    }

    /// <summary>
    /// Convert the entity to a string representation
    /// </summary>
    /// <returns>The entity in string format</returns>
    public override string ToString()
    {
        // Output the object in a more readable format
        StringBuilder text = new StringBuilder();
        text.AppendLine($"Position: {X}, {Y}");
        text.AppendLine($"Speed: {SpeedX}, {SpeedY}");
        text.AppendLine($"Step moves: {StepCount.ToString()}, {StepMoveX.ToString()}, {StepMoveY.ToString()}");
        text.AppendLine($"OnOtherEntity: {OnOtherEntity}");
        string list = "";
        foreach(string id in IntersectList)
            list += id + ", ";
        // The trailing ", " separator is removed only when at least one ID was written.
        if(list.Length > 0)
            list = list.Substring(0, list.Length - 2);
        text.AppendLine($"Interesect: {list}");
        list = "";
        foreach(string id in CollideList)
            list += id + ", ";
        if(list.Length > 0)
            list = list.Substring(0, list.Length - 2);
        text.AppendLine($"Collide: {list}");

        return text.ToString();
    }

    /// <summary>
    /// Test for an entity an intersection search string
    /// </summary>
    /// <param name="searchString">The string search pattern to identify the type of object (e.g. "Seg:" for Seg objects)</param>
    /// <returns>Whether the search string was found in the entity intersection list or not</returns>
    public bool IntersectionSearch(string searchString)
    {
        // Test for an entity in the intersection list
        bool found = false;
        foreach(string id in IntersectList)
            if(id.StartsWith(searchString))
            {
                found = true;
                break;
            }

        return found;
    }

    /// <summary>
    /// Convert an entity bounding box to a rectangle object
    /// </summary>
    /// <returns>The entity as a rectangle</returns>
    public Microsoft.Xna.Framework.Rectangle ToRectangle()
    {
        // Get a rectangle equivalent for rendering etc
        return new Microsoft.Xna.Framework.Rectangle((int)X, (int)Y, Width, Height);
    }

    /// <summary>
    /// Initialise and set default physics body property values
    /// </summary>
    /// <param name="id">The ID to identify the new physics body object</param>
    /// <param name="x">The X world pixel position of the new physics body object</param>
    /// <param name="y">The Y world pixel position of the new physics body object</param>
    /// <param name="width">The pixel width of the new physics body object</param>
    /// <param name="height">The pixel height of the new physics body object</param>
    private void Initialise(string id, float x, float y, int width, int height)
    {
        // Initialise all values
        ID = id;
        // New bodies start solid and affected by gravity, but with zero maximum speeds, so CanMove
        // is false until a maximum speed is set.
        Solid = true;
        GravityAware = true;
        X = x;
        Y = y;
        LastX = x;
        LastY = y;
        Width = width;
        Height = height;
        SpeedX = 0;
        SpeedY = 0;
        MaxSpeedX = 0;
        MaxSpeedY = 0;
        OnOtherEntity = false;
        StepMoveX = 0;
        StepMoveY = 0;
        StepCount = 0;
        Decelleration = 0;
        Debug = false;
        IntersectList = new List<string>();
        CollideList = new List<string>();
        SpriteType = 0;
        CollideUp = false;
        CollideDown = false;
        CollideLeft = false;
        CollideRight = false;
        RenderColor = System.Drawing.Color.DarkGreen;
    }
}
