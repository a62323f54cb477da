using Microsoft.Xna.Framework;
using Undrium.Components;

namespace Undrium.Objects;

/// <summary>
/// Defines a rope and its nodes
/// </summary>
public class Rope
{
    // Defines to control update
    private const float ROPE_TIME_STEP = 0.2F;
    private const float ROPE_GRAVITY = 10.0F;
    /// <summary>
    /// Each update runs this many passes over the constraints. Fewer passes let the segments
    /// stretch more.
    /// </summary>
    private const float NUM_ROPE_ITERATIONS = 2F; // lower value increases update speed but looser rope

    /// <summary>
    /// The number of nodes in the rope
    /// </summary>
    public int NodeCount { get; private set; }

    /// <summary>
    /// The X position of the anchor point
    /// </summary>
    public int AnchorX { get; set; }

    /// <summary>
    /// The Y position of the anchor point
    /// </summary>
    public int AnchorY { get; set; }

    /// <summary>
    /// The physics nodes that make up the rope
    /// </summary>
    public List<RopeNode> Nodes { get; set; }

    /// <summary>
    /// The collection of node constraints describing the length of the rope
    /// </summary>
    public List<RopeConstraint> Constraints { get; set; }

    /// <summary>
    /// The initial node length between each node
    /// </summary>
    public float NodeLength { get; set; }

    /// <summary>
    /// The initial setting of the node length
    /// </summary>
    public float InitialNodeLength { get; set; }

    /// <summary>
    /// Initialises a new rope with the specified properties
    /// </summary>
    /// <param name="anchorX">The rope anchor world position</param>
    /// <param name="anchorY">The rope anchor world position</param>
    /// <param name="nodeCount">The number of rope nodes</param>
    /// <param name="nodeLength">The length of each node</param>
    public Rope(int anchorX, int anchorY, int nodeCount, int nodeLength)
    {
        // Set the anchor position
        AnchorX = anchorX;
        AnchorY = anchorY;
        NodeCount = nodeCount;

        // Initialise the rope
        Nodes = new List<RopeNode>();
        Constraints = new List<RopeConstraint>();
        NodeLength = nodeLength;
        InitialNodeLength = nodeLength;

        // Create the nodes with the specified settings
        for(int iNode = 0; iNode < NodeCount; iNode++)
        {
            RopeNode node = new RopeNode();
            node.X = anchorX;
            // Nodes start in a straight vertical line below the anchor, spaced NodeLength apart.
            node.Y = anchorY + (iNode * NodeLength);
            node.OldX = node.X;
            node.OldY = node.Y;
            node.AccX = 0;
            node.AccY = 0;
            node.Mass = ROPE_GRAVITY;

            Nodes.Add(node);
        }
        // Give the final node mass to offset the centripetal force
        Nodes[NodeCount - 1].Mass = ROPE_GRAVITY;

        // Create constraints between the nodes
        for(int iNode = 0; iNode < NodeCount - 1; iNode++)
        {
            RopeConstraint constraint = new RopeConstraint();
            constraint.Node1 = iNode;
            constraint.Node2 = iNode + 1;
            // The per-constraint Length is stored, but SatisfyConstraints uses the rope-wide
            // NodeLength instead.
            constraint.Length = NodeLength;

            Constraints.Add(constraint);
        }
    }

    /// <summary>
    /// Convert the entity to a string representation
    /// </summary>
    /// <returns>The entity in string format</returns>
    public override string ToString()
    {
        // Output the rope position and length
        string text = string.Empty;
        text += $"Position: {AnchorX}, {AnchorY}\n";
        text += $"Node length: {NodeLength}\n";

        // Also output the nodes and their states
        for(int iNode = 0; iNode < Nodes.Count; iNode++)
            text += $"{Nodes[iNode].X}, {Nodes[iNode].Y} : {Nodes[iNode].X - Nodes[iNode].OldX}\n";

        return text;
    }

    /// <summary>
    /// Performs physics calculations for the rope to update the node positions
    /// </summary> 
    public void Update()
    {
        // Calculate the node positions for update using Verlet
        float x, y, x2, y2, oldx, oldy, accx, accy;
        for(int iNode = 0; iNode < NodeCount; iNode++)
        {
            // Current node position
            x = Nodes[iNode].X;
            y = Nodes[iNode].Y;

            // Store old positions
            x2 = x;
            y2 = y;

            oldx = Nodes[iNode].OldX;
            oldy = Nodes[iNode].OldY;
            accx = Nodes[iNode].AccX;
            accy = Nodes[iNode].AccY;

            // Perform Verlet
            Nodes[iNode].X = x + x - oldx + accx * ROPE_TIME_STEP * ROPE_TIME_STEP;
            Nodes[iNode].Y = y + y - oldy + accy * ROPE_TIME_STEP * ROPE_TIME_STEP;
            Nodes[iNode].OldX = x2;
            Nodes[iNode].OldY = y2;
        }

        SatisfyConstraints();

        // Refix the first node in place, after the constraints have moved it
        Nodes[0].X = AnchorX;
        Nodes[0].Y = AnchorY;

        // Reset accelerations as we do not wish to continuously apply gravity
        for(int iNode = 0; iNode < NodeCount; iNode++)
        {
            Nodes[iNode].AccX = 0;
            // AccY is set to gravity for the next update. On the very first update the
            // acceleration is zero, because the constructor sets AccY to 0.
            Nodes[iNode].AccY = ROPE_GRAVITY;
        }
    }

    /// <summary>
    /// Detect if the rope intersects the provided physics body
    /// </summary>
    /// <param name="physics">The physics object to perform collision checks with</param>
    /// <param name="body">The body to perform intersection tests with</param>
    /// <returns>The index of the first node whose line intersects the body, or -1 if there is none</returns>
    public int GetBodyIntersectNode(Physics physics, PhysicsBody body)
    {
        // Cycle each pair of nodes foor an intersection
        int intersectNode = -1;
        // Only the first segment that touches the body is reported. The loop condition stops the
        // search there.
        for(int id = 0; id < Nodes.Count - 1 && intersectNode == -1; id++)
            // Find if either the rectangle intersects the line
            if(physics.LineIntersectsRectangle(Nodes[id].X, Nodes[id].Y, Nodes[id + 1].X, Nodes[id + 1].Y, body.X, body.Y, body.Width, body.Height)
                )
                // Rectangle overlaps the node line
                intersectNode = id;
        
        return intersectNode;
    }

    /// <summary>
    /// Sets the end point of the rope to have mass to offset the centripetal forces
    /// </summary>
    /// <param name="mass">The amount of mass to apply</param>
    public void SetEndMass(float mass)
    {
        Nodes[NodeCount - 1].Mass = mass;
    }

    /// <summary>
    /// Moves the end of the rope to a new position
    /// </summary>
    /// <param name="newEndX">The new world position of the end of the rope</param>
    /// <param name="newEndY">The new world position of the end of the rope</param>
    public void MoveEnd(float newEndX, float newEndY)
    {
        // Calculate the positions of each node laid out linearly from the anchor to the new end position
        float moveX = AnchorX;
        float moveY = AnchorY;

        // Calculate the step move
        float stepX = (newEndX - AnchorX) / (NodeCount - 1);
        float stepY = (newEndY - AnchorY) / (NodeCount - 1);
        for(int id = 0; id < NodeCount; id++)
        {
            Nodes[id].X = moveX;
            Nodes[id].Y = moveY;
            // Old positions are set equal to the new ones, so the nodes carry no velocity after
            // the move.
            Nodes[id].OldX = moveX;
            Nodes[id].OldY = moveY;
            moveX += stepX;
            moveY += stepY;
        }

        // Recalculate the node length
        Microsoft.Xna.Framework.Vector2 v1 = new Microsoft.Xna.Framework.Vector2(Nodes[0].X, Nodes[0].Y);
        Microsoft.Xna.Framework.Vector2 v2 = new Microsoft.Xna.Framework.Vector2(Nodes[NodeCount - 1].X, Nodes[NodeCount - 1].Y);
        float distance = Microsoft.Xna.Framework.Vector2.Distance(v1, v2);
        // The length is the straight-line distance divided by the number of segments. For example,
        // 5 nodes spread over 80 pixels gives 20.
        NodeLength = distance / (NodeCount - 1);
    }

    /// <summary>
    /// Render the rope on the screen using XNA rendering
    /// </summary>
    /// <param name="offsetX">The pixel offset X position in the world</param>
    /// <param name="offsetY">The pixel offset Y position in the world</param>
    public void Draw(int offsetX, int offsetY, Color colour)
    {
        for(int id = 0; id < NodeCount - 1; id++)
        {
            // Draw a line between the nodes
            GraphicsHelper.DrawLine(
                new Vector2(Nodes[id].X - offsetX, Nodes[id].Y - offsetY),
                new Vector2(Nodes[id + 1].X - offsetX, Nodes[id + 1].Y - offsetY),
                Color.Black, 5);
            GraphicsHelper.DrawLine(
                new Vector2(Nodes[id].X - offsetX, Nodes[id].Y - offsetY),
                new Vector2(Nodes[id + 1].X - offsetX, Nodes[id + 1].Y - offsetY),
                colour, 3);
        }
    }

    /// <summary>
    /// Processes the rope constraints
    /// </summary>
    private void SatisfyConstraints()
    {
        // Calculate constraints on the rope
        float xa, ya, far, diff, m, m1, m2;
        for(int nRepeats = 0; nRepeats < NUM_ROPE_ITERATIONS; nRepeats++)
            for(int id = 0; id < NodeCount - 1; id++)
            {
                // Find distance between nodes
                xa = Nodes[Constraints[id].Node2].X - Nodes[Constraints[id].Node1].X;
                ya = Nodes[Constraints[id].Node2].Y - Nodes[Constraints[id].Node1].Y;
                far = (float)System.Math.Sqrt(xa * xa + ya * ya);

                // Calculate constraint difference
                diff = (far - NodeLength) / far;

                // Calculate mass factors
                m = Nodes[Constraints[id].Node1].Mass + Nodes[Constraints[id].Node2].Mass;
                m1 = Nodes[Constraints[id].Node1].Mass / m;
                m2 = Nodes[Constraints[id].Node2].Mass / m;

                // Update nodes to apply constraints
                Nodes[Constraints[id].Node1].X += xa * m2 * diff;
                Nodes[Constraints[id].Node1].Y += ya * m2 * diff;
                Nodes[Constraints[id].Node2].X -= xa * m1 * diff;
                Nodes[Constraints[id].Node2].Y -= ya * m1 * diff;
            }
    }
}
