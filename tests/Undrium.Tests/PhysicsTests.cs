/*
 * Steps small Physics worlds by hand to check three things: a bounce off a floor, a diagonal step
 * against the corner of a block, and a hanging rope whose first node keeps its place.
 * AddMovingBody gives each moving body a size of 10 by 10 and a maximum speed of 12 on both axes.
 */
using Undrium.Objects;
using Xunit;

namespace Undrium.Tests;

public class PhysicsTests
{
    private static PhysicsBody AddMovingBody(Physics physics, float x, float y, float speedX, float speedY)
    {
        var body = new PhysicsBody("BODY", x, y, 10, 10) { MaxSpeedX = 12, MaxSpeedY = 12, SpeedX = speedX, SpeedY = speedY };
        physics.AddEntity(body);
        return body;
    }

    [Fact]
    public void ABouncingBodyLeavesTheFloorAtTheSpeedItLanded()
    {
        var physics = new Physics { Gravity = 0.5f };
        physics.AddEntity(new PhysicsBody("FLOOR", 0, 100, 100, 10));
        // The body's bottom starts at 94, six units above the floor at 100, and it is falling at
        // 6.5.
        PhysicsBody body = AddMovingBody(physics, 0, 84, 0, 6.5f);
        body.DownCollisionBehaviour = CollisionBehaviour.Bounce;

        physics.Update();

        Assert.True(body.CollideDown);
        // Gravity of 0.5 raises the landing speed to 6.5 + 0.5 = 7, and the bounce sends the body
        // back up at that same speed.
        Assert.Equal(-7, body.SpeedY);
    }

    [Fact]
    public void ADiagonalStepOntoACornerDoesNotEndInsideTheSolid()
    {
        var physics = new Physics();
        physics.AddEntity(new PhysicsBody("BLOCK", 19, 19, 10, 10));
        // From (9.5, 9.5) with a size of 10, a step of (1, 1) would carry the body's far corner to
        // (20.5, 20.5), inside the block that starts at (19, 19).
        PhysicsBody body = AddMovingBody(physics, 9.5f, 9.5f, 1, 1);
        body.GravityAware = false;

        physics.Update();

        Assert.Empty(physics.IntersectingEntities(body, 0, 0));
        // Y ends at 10.5, so the vertical step of 1 is kept in full while no overlap remains.
        Assert.Equal(10.5f, body.Y);
    }

    [Fact]
    public void TheRopeStaysOnItsAnchorAsItHangs()
    {
        // The first two arguments give the point that the first node must keep as the rope
        // updates.
        var rope = new Rope(100, 50, 10, 8);

        for (int i = 0; i < 5; i++)
        {
            rope.Update();
        }

        Assert.Equal(100, rope.Nodes[0].X);
        Assert.Equal(50, rope.Nodes[0].Y);
    }
}
