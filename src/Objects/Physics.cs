namespace Undrium.Objects;

/// <summary>
/// Manages a collection of physics bodies and performs movement and collision updates on them
/// </summary>
public class Physics
{
    /// <summary>
    /// The list of physics entities in the simulation
    /// </summary>
    public PhysicsBodyList EntityList { get; set; }

    /// <summary>
    /// The amount of speed added each update to gravity aware entities that are not resting on another entity
    /// </summary>
    public float Gravity { get; set; }

    /// <summary>
    /// The pairs of collision categories that do not collide with each other
    /// </summary>
    private List<string> _collisionExclusions = new List<string>();

    /// <summary>
    /// Initialise a new physics object
    /// </summary>
    public Physics()
    {
        EntityList = new PhysicsBodyList();
    }

    /// <summary>
    /// Adds an entity to the simulation
    /// </summary>
    /// <param name="newEntity">The entity to add</param>
    public void AddEntity(PhysicsBody newEntity)
    {
        // Entity IDs must be unique
        if(GetEntityByID(newEntity.ID) != null)
            throw new Exception("Entity '" + newEntity.ID + "' already exists");

        // Only AddEntity checks for duplicate IDs; adding straight to EntityList skips that check,
        // and GetByID then returns whichever match comes first.
        EntityList.Add(newEntity);
    }

    /// <summary>
    /// Removes an entity from the simulation by its ID
    /// </summary>
    /// <param name="entityID">The ID of the entity to remove</param>
    public void RemoveEntity(string entityID)
    {
        // If no entity has this ID, nothing is removed and no error is raised.
        PhysicsBody? entity = EntityList.GetByID(entityID);
        if(entity != null)
            EntityList.Remove(entity);
    }

    /// <summary>
    /// Removes an entity from the simulation
    /// </summary>
    /// <param name="entity">The entity to remove</param>
    public void RemoveEntity(PhysicsBody entity)
    {
        EntityList.Remove(entity);
    }

    /// <summary>
    /// Stops entities of two collision categories from colliding with each other
    /// </summary>
    /// <param name="category1">The first collision category</param>
    /// <param name="category2">The second collision category</param>
    public void AddCollisionExclusion(string category1, string category2)
    {
        // Exclusions are stored as "first:second" text. A category name that contains ':' can
        // therefore match a different pair.
        string exclusion = category1 + ":" + category2;
        string reverse = category2 + ":" + category1;
        // Both orders are stored, so the lookup works whichever entity is tested first. The
        // Contains checks keep repeated calls from adding duplicates.
        if(!_collisionExclusions.Contains(exclusion))
            _collisionExclusions.Add(exclusion);
        if(!_collisionExclusions.Contains(reverse))
            _collisionExclusions.Add(reverse);
    }

    /// <summary>
    /// Allows entities of two collision categories to collide with each other again
    /// </summary>
    /// <param name="category1">The first collision category</param>
    /// <param name="category2">The second collision category</param>
    public void RemoveCollisionExclusion(string category1, string category2)
    {
        // Both orders are removed to match the two entries that AddCollisionExclusion stores.
        _collisionExclusions.Remove(category1 + ":" + category2);
        _collisionExclusions.Remove(category2 + ":" + category1);
    }

    /// <summary>
    /// Gets the collision exclusions as text, one per line
    /// </summary>
    /// <returns>The collision exclusion list</returns>
    public string GetCollisionExclusions()
    {
        string text = string.Empty;
        foreach(string exclusion in _collisionExclusions)
            text = text + exclusion + "\n";

        return text;
    }

    /// <summary>
    /// Moves all movable entities according to their speeds and resolves collisions
    /// </summary>
    public void Update()
    {
        // Entities are moved one at a time in list order. An entity moved later sees the new
        // positions of those moved before it in the same update.
        foreach(PhysicsBody entity in EntityList)
        {
            // An entity whose MaxSpeedX and MaxSpeedY are both zero is skipped completely. Its
            // collision flags and lists then keep the values from the last update in which it
            // moved.
            if(!entity.CanMove())
                continue;

            // Reset the state of the entity for this update
            entity.LastX = entity.X;
            // These flags and lists are replaced on every update, so they only describe the most
            // recent move.
            entity.LastY = entity.Y;
            entity.CollideUp = false;
            entity.CollideDown = false;
            entity.CollideLeft = false;
            entity.CollideRight = false;
            entity.IntersectList = new List<string>();
            entity.CollideList = new List<string>();
            entity.OnOtherEntity = false;

            // Check whether the entity is resting on another entity
            PhysicsBodyList below;
            if(entity.GravityAware)
            {
                // A one-pixel probe below the entity checks whether it is already supported before
                // gravity is added.
                below = IntersectingEntities(entity, 0, 1);
                if(below.Count > 0)
                    entity.OnOtherEntity = true;
            }

            // Apply gravity
            if(entity.OnOtherEntity)
            {
                // A supported entity keeps any upward speed, so it can still jump. Downward speed
                // is cancelled so it does not sink.
                if(entity.SpeedY > 0)
                    entity.SpeedY = 0;
            }
            else if(entity.GravityAware)
                entity.SpeedY += Gravity;

            // Decelerate vertically when not affected by gravity
            if(!entity.GravityAware && !entity.AcceleratingY)
            {
                // Speeds within 0.25 of zero are snapped to zero after deceleration, so a body
                // does not creep or flip sign. For example, 1.2 with a deceleration of 1 gives
                // 0.2, which becomes 0.
                if(entity.SpeedY > 0)
                {
                    entity.SpeedY -= entity.Decelleration;
                    if(entity.SpeedY <= 0.25F)
                        entity.SpeedY = 0;
                }
                if(entity.SpeedY < 0)
                {
                    entity.SpeedY += entity.Decelleration;
                    if(entity.SpeedY >= -0.25F)
                        entity.SpeedY = 0;
                }
            }

            // Decelerate horizontally
            if(!entity.AcceleratingX)
            {
                // This runs only when Accelerate did not set AcceleratingX during the last update,
                // because that flag is cleared after each move.
                if(entity.SpeedX > 0)
                {
                    entity.SpeedX -= entity.Decelleration;
                    if(entity.SpeedX <= 0.25F)
                        entity.SpeedX = 0;
                }
                if(entity.SpeedX < 0)
                {
                    entity.SpeedX += entity.Decelleration;
                    if(entity.SpeedX >= -0.25F)
                        entity.SpeedX = 0;
                }
            }

            // Clamp the speeds
            if(entity.MaxSpeedX != 0)
            {
                // Here a MaxSpeed of zero means that axis is not clamped. Accelerate, by contrast,
                // clamps to zero on that axis.
                if(entity.SpeedX > entity.MaxSpeedX)
                    entity.SpeedX = entity.MaxSpeedX;
                if(entity.SpeedX < -entity.MaxSpeedX)
                    entity.SpeedX = -entity.MaxSpeedX;
            }
            if(entity.MaxSpeedY != 0)
            {
                if(entity.SpeedY > entity.MaxSpeedY)
                    entity.SpeedY = entity.MaxSpeedY;
                if(entity.SpeedY < -entity.MaxSpeedY)
                    entity.SpeedY = -entity.MaxSpeedY;
            }

            // Calculate the step moves
            if(entity.SpeedX != 0 || entity.SpeedY != 0)
            {
                // Each step moves at most one pixel along the faster axis. For example, a speed of
                // (3.5, -1) gives 4 steps of (0.875, -0.25).
                if(Math.Abs(entity.SpeedX) > Math.Abs(entity.SpeedY))
                    entity.StepCount = (int)Math.Ceiling(Math.Abs(entity.SpeedX));
                else
                    entity.StepCount = (int)Math.Ceiling(Math.Abs(entity.SpeedY));
                // StepCount is at least 1 here because one of the speeds is nonzero, so these
                // divisions cannot divide by zero.
                entity.StepMoveX = entity.SpeedX / entity.StepCount;
                entity.StepMoveY = entity.SpeedY / entity.StepCount;
            }
            else
            {
                entity.StepCount = 0;
                entity.StepMoveX = 0;
                entity.StepMoveY = 0;
            }

            // Move the entity step by step
            for(int step = 0; step < entity.StepCount; step++)
            {
                entity.X += entity.StepMoveX;
                entity.Y += entity.StepMoveY;
                // After each sub-step the entity's position is tested for overlap with solid,
                // non-excluded bodies.
                PhysicsBodyList hits = IntersectingEntities(entity, 0, 0);
                if(hits.Count > 0)
                {
                    // Undo the step and work out which directions are blocked
                    entity.AppendCollisions(hits.GetIDList());
                    // The step is undone before probing, so each one-pixel probe tests the
                    // direction of travel from a position that is known to be clear.
                    entity.X -= entity.StepMoveX;
                    entity.Y -= entity.StepMoveY;

                    // Down, up, right and left are each probed only in the direction the speed
                    // points, so resting contact on the other sides is not flagged.
                    if(entity.SpeedY > 0 && IntersectingEntities(entity, 0, 1).Count > 0)
                    {
                        switch(entity.DownCollisionBehaviour)
                        {
                            case CollisionBehaviour.Grip:
                                entity.SpeedX = 0;
                                entity.StepMoveX = 0;
                                break;
                            case CollisionBehaviour.Slide:
                                entity.SpeedY = 0;
                                entity.StepMoveY = 0;
                                break;
                            case CollisionBehaviour.Bounce:
                                // A bounce always leaves upward at a speed of at least 4. For
                                // example, landing at 2.5 gives -4, and landing at 7 gives -7.
                                entity.SpeedY = entity.SpeedY < 4 ? -4 : -entity.SpeedY;
                                entity.StepMoveY = 0;
                                break;
                        }
                        entity.CollideDown = true;
                    }
                    if(entity.SpeedY < 0 && IntersectingEntities(entity, 0, -1).Count > 0)
                    {
                        entity.SpeedY = 0;
                        entity.StepMoveY = 0;
                        entity.CollideUp = true;
                    }
                    if(entity.SpeedX > 0 && IntersectingEntities(entity, 1, 0).Count > 0)
                    {
                        entity.SpeedX = 0;
                        entity.StepMoveX = 0;
                        entity.CollideRight = true;
                    }
                    if(entity.SpeedX < 0 && IntersectingEntities(entity, -1, 0).Count > 0)
                    {
                        entity.SpeedX = 0;
                        entity.StepMoveX = 0;
                        entity.CollideLeft = true;
                    }

                    // Redo the step with the blocked directions removed
                    entity.X += entity.StepMoveX;
                    entity.Y += entity.StepMoveY;

                    // A diagonal step that meets a solid only at its corner is missed by the
                    // one-axis probes, so its horizontal part is dropped.
                    if(IntersectingEntities(entity, 0, 0).Count > 0)
                    {
                        entity.X -= entity.StepMoveX;
                        entity.SpeedX = 0;
                        entity.StepMoveX = 0;
                    }
                }
            }
            // Acceleration flags last only one update. Accelerate has to be called again before
            // the next update to avoid deceleration.
            entity.AcceleratingX = false;
            entity.AcceleratingY = false;

            // Check whether the entity has landed on another entity
            if(entity.GravityAware)
            {
                // After the final step the entity may rest on a surface that was never hit during
                // a step, so support is checked again here.
                below = IntersectingEntities(entity, 0, 1);
                if(below.Count > 0)
                {
                    entity.OnOtherEntity = true;
                    entity.AppendCollisions(below.GetIDList());
                    entity.CollideDown = true;
                    switch(entity.DownCollisionBehaviour)
                    {
                        case CollisionBehaviour.Grip:
                        case CollisionBehaviour.Slide:
                            if(entity.SpeedY > 0)
                                entity.SpeedY = 0;
                            break;
                        case CollisionBehaviour.Bounce:
                            // An entity that the step loop has already bounced in this update
                            // leaves upward, so it keeps that rebound.
                            if(entity.SpeedY >= 0)
                                entity.SpeedY = entity.SpeedY < 4 ? -4 : -entity.SpeedY;
                            break;
                    }
                }
                else
                    entity.OnOtherEntity = false;
            }

            // Intersections include non-solid and excluded bodies, and ignore the collision
            // category.
            entity.AppendIntersections(AllIntersectingEntities(entity).GetIDList());
        }
    }

    /// <summary>
    /// Searches a horizontal line of points for an entity whose ID starts with the search string
    /// </summary>
    /// <param name="searchString">The start of the entity ID to search for</param>
    /// <param name="startX">The first X position of the line</param>
    /// <param name="endX">The last X position of the line</param>
    /// <param name="y">The Y position of the line</param>
    /// <returns>True if a matching entity was found on the line</returns>
    public bool HorizontalRangeSearch(string searchString, int startX, int endX, int y)
    {
        // The break only exits the inner x loop. The outer loop keeps scanning the other entities
        // even after a match.
        bool found = false;
        // Both ends of the line are included. If startX is greater than endX, no points are tested
        // and the result is false.
        foreach(PhysicsBody entity in EntityList)
            if(entity.ID.StartsWith(searchString))
                for(int x = startX; x <= endX; x++)
                    if(PointInEntity(entity, x, y))
                    {
                        found = true;
                        break;
                    }

        return found;
    }

    /// <summary>
    /// Searches a vertical line of points for an entity whose ID starts with the search string
    /// </summary>
    /// <param name="searchString">The start of the entity ID to search for</param>
    /// <param name="startY">The first Y position of the line</param>
    /// <param name="endY">The last Y position of the line</param>
    /// <param name="x">The X position of the line</param>
    /// <returns>True if a matching entity was found on the line</returns>
    public bool VerticalRangeSearch(string searchString, int startY, int endY, int x)
    {
        // The break only leaves the inner y loop. The outer loop keeps testing the remaining
        // entities.
        bool found = false;
        foreach(PhysicsBody entity in EntityList)
            if(entity.ID.StartsWith(searchString))
                for(int y = startY; y <= endY; y++)
                    if(PointInEntity(entity, x, y))
                    {
                        found = true;
                        break;
                    }

        return found;
    }

    /// <summary>
    /// Gets the first entity that contains a point
    /// </summary>
    /// <param name="x">The X world pixel position</param>
    /// <param name="y">The Y world pixel position</param>
    /// <returns>The entity at the point or null if there is none</returns>
    public PhysicsBody? GetEntityAtPoint(int x, int y)
    {
        PhysicsBody? found = null;
        // This searches all entities, solid or not, and returns the first one in list order.
        foreach(PhysicsBody entity in EntityList)
            if(PointInEntity(entity, x, y))
            {
                found = entity;
                break;
            }

        return found;
    }

    /// <summary>
    /// Tests for an entity whose ID starts with the specified ID at a point
    /// </summary>
    /// <param name="id">The start of the entity ID</param>
    /// <param name="x">The X world pixel position</param>
    /// <param name="y">The Y world pixel position</param>
    /// <returns>True if a matching entity contains the point</returns>
    public bool IsEntityAtPoint(string id, int x, int y)
    {
        bool found = false;
        foreach(PhysicsBody entity in EntityList)
            if(entity.ID.StartsWith(id) && PointInEntity(entity, x, y))
            {
                found = true;
                break;
            }

        return found;
    }

    /// <summary>
    /// Tests for a solid entity overlapping a rectangle
    /// </summary>
    /// <param name="x">The X world pixel position of the rectangle</param>
    /// <param name="y">The Y world pixel position of the rectangle</param>
    /// <param name="width">The width of the rectangle</param>
    /// <param name="height">The height of the rectangle</param>
    /// <returns>True if a solid entity overlaps the rectangle</returns>
    public bool IsEntityInRectangle(int x, int y, int width, int height)
    {
        bool found = false;
        foreach(PhysicsBody entity in EntityList)
            if(entity.Solid && RectanglesIntersect(entity.X, entity.Y, entity.Width, entity.Height, x, y, width, height))
            {
                found = true;
                break;
            }

        return found;
    }

    /// <summary>
    /// Tests whether an entity could be placed at a new position without colliding
    /// </summary>
    /// <param name="entity">The entity to test</param>
    /// <param name="newX">The new X world pixel position</param>
    /// <param name="newY">The new Y world pixel position</param>
    /// <returns>True if the entity would not collide at the new position</returns>
    public bool ValidateEntityMove(PhysicsBody entity, int newX, int newY)
    {
        // Temporarily move the entity to test the new position
        float oldX = entity.X;
        // The integer position is written for the test and then the float position is put back.
        // The body's own position is therefore never changed.
        float oldY = entity.Y;
        entity.X = newX;
        entity.Y = newY;
        bool valid = IntersectingEntities(entity, 0, 0).Count == 0;
        entity.X = oldX;
        entity.Y = oldY;

        return valid;
    }

    /// <summary>
    /// Tests whether a point is inside a rectangle
    /// </summary>
    private bool PointInRectangle(float x, float y, float rx, float ry, float rw, float rh)
    {
        // The left and top edges are inside the rectangle, and the right and bottom edges are
        // outside.
        return x >= rx && x < rx + rw && y >= ry && y < ry + rh;
    }

    /// <summary>
    /// Tests whether two line segments intersect
    /// </summary>
    /// <returns>True if the line segments intersect</returns>
    public bool LinesIntersect(float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4)
    {
        bool intersects = false;
        // When the segments are parallel the denominator is zero. The float division then gives
        // infinity or NaN, and the range test returns false.
        float ua = ((x4 - x3) * (y1 - y3) - (y4 - y3) * (x1 - x3)) / ((y4 - y3) * (x2 - x1) - (x4 - x3) * (y2 - y1));
        float ub = ((x2 - x1) * (y1 - y3) - (y2 - y1) * (x1 - x3)) / ((y4 - y3) * (x2 - x1) - (x4 - x3) * (y2 - y1));
        // ua and ub are the fractions along each segment where they cross. Both must be in the
        // range 0 to 1 for the crossing to lie on both segments.
        if(ua >= 0 && ua <= 1 && ub >= 0 && ub <= 1)
            intersects = true;

        return intersects;
    }

    /// <summary>
    /// Tests whether a line segment touches a rectangle
    /// </summary>
    /// <returns>True if either end is inside the rectangle or the line crosses one of its sides</returns>
    public bool LineIntersectsRectangle(float x1, float y1, float x2, float y2, float rx, float ry, float rw, float rh)
    {
        bool intersects = false;
        // Both end points are tested first, because a segment lying entirely inside the rectangle
        // crosses none of its sides.
        if(PointInRectangle(x1, y1, rx, ry, rw, rh) ||
            PointInRectangle(x2, y2, rx, ry, rw, rh) ||
            LinesIntersect(x1, y1, x2, y2, rx, ry, rx, ry + rh) ||
            LinesIntersect(x1, y1, x2, y2, rx + rw, ry, rx + rw, ry + rh) ||
            LinesIntersect(x1, y1, x2, y2, rx, ry, rx + rw, ry) ||
            LinesIntersect(x1, y1, x2, y2, rx, ry + rh, rx + rw, ry + rh))
            intersects = true;

        return intersects;
    }

    /// <summary>
    /// Tests whether two rectangles overlap
    /// </summary>
    /// <returns>True if the rectangles overlap</returns>
    public bool RectanglesIntersect(float x1, float y1, float width1, float height1, float x2, float y2, float width2, float height2)
    {
        // Positions are truncated to integers, and each edge is the last pixel covered. For
        // example, x = 10.7 and width 4 gives pixels 10 to 13.
        int left1 = (int)x1;
        int right1 = left1 + (int)width1 - 1;
        int top1 = (int)y1;
        int bottom1 = top1 + (int)height1 - 1;
        int left2 = (int)x2;
        int right2 = left2 + (int)width2 - 1;
        int top2 = (int)y2;
        int bottom2 = top2 + (int)height2 - 1;

        return !(left1 > right2 || left2 > right1 || top1 > bottom2 || top2 > bottom1);
    }

    /// <summary>
    /// Gets the solid entities that an entity would intersect if it were moved by an offset
    /// </summary>
    /// <param name="entity">The entity to test</param>
    /// <param name="offsetX">The X offset to test at</param>
    /// <param name="offsetY">The Y offset to test at</param>
    /// <returns>The list of intersecting entities</returns>
    public PhysicsBodyList IntersectingEntities(PhysicsBody entity, int offsetX, int offsetY)
    {
        PhysicsBodyList list = new PhysicsBodyList();
        float oldX = entity.X;
        float oldY = entity.Y;
        // The offset is applied to the body's own position temporarily and is undone before
        // returning.
        entity.X += offsetX;
        entity.Y += offsetY;
        foreach(PhysicsBody other in EntityList)
            if(other != entity && other.Solid && EntitiesIntersect(entity, other) && !IsCollisionExcluded(entity.CollisionCategory, other.CollisionCategory))
                list.Add(other);
        entity.X = oldX;
        entity.Y = oldY;

        return list;
    }

    /// <summary>
    /// Gets the entities with IDs in the specified list
    /// </summary>
    /// <param name="idList">The list of IDs</param>
    /// <returns>The matching entities</returns>
    public PhysicsBodyList GetEntityList(List<string> idList)
    {
        PhysicsBodyList list = new PhysicsBodyList();
        foreach(PhysicsBody entity in EntityList)
            if(idList.Contains(entity.ID))
                list.Add(entity);

        return list;
    }

    /// <summary>
    /// Tests whether two collision categories are excluded from colliding
    /// </summary>
    private bool IsCollisionExcluded(string category1, string category2)
    {
        return _collisionExclusions.Contains(category1 + ":" + category2) || _collisionExclusions.Contains(category2 + ":" + category1);
    }

    /// <summary>
    /// Gets all entities, solid or not, that an entity intersects
    /// </summary>
    private PhysicsBodyList AllIntersectingEntities(PhysicsBody entity)
    {
        PhysicsBodyList list = new PhysicsBodyList();
        foreach(PhysicsBody other in EntityList)
            if(other != entity && EntitiesIntersect(entity, other))
                list.Add(other);

        return list;
    }

    /// <summary>
    /// Tests whether two entities overlap, allowing for their vertical collision offsets
    /// </summary>
    private bool EntitiesIntersect(PhysicsBody e1, PhysicsBody e2)
    {
        int left1 = (int)e1.X;
        int right1 = left1 + e1.Width - 1;
        // CollisionOffsetY moves the top edge down by that amount and leaves the bottom edge where
        // it was. For example, y = 100, height 20 and offset 4 gives rows 104 to 119.
        int top1 = (int)e1.Y + e1.CollisionOffsetY;
        int bottom1 = top1 + e1.Height - 1 - e1.CollisionOffsetY;
        int left2 = (int)e2.X;
        int right2 = left2 + e2.Width - 1;
        int top2 = (int)e2.Y + e2.CollisionOffsetY;
        int bottom2 = top2 + e2.Height - 1 - e2.CollisionOffsetY;

        return !(left1 > right2 || left2 > right1 || top1 > bottom2 || top2 > bottom1);
    }

    /// <summary>
    /// Tests whether a point is inside an entity
    /// </summary>
    private bool PointInEntity(PhysicsBody entity, int x, int y)
    {
        // The full height is used here, ignoring CollisionOffsetY, so point lookups can find
        // bodies in rows that collisions ignore.
        return x >= entity.X && x < entity.X + entity.Width && y >= entity.Y && y < entity.Y + entity.Height;
    }

    /// <summary>
    /// Gets an entity by its ID
    /// </summary>
    private PhysicsBody? GetEntityByID(string id)
    {
        PhysicsBody? found = null;
        foreach(PhysicsBody entity in EntityList)
            if(entity.ID == id)
            {
                found = entity;
                break;
            }

        return found;
    }
}
