using Microsoft.Xna.Framework;
using System;
using Undrium.Components;
using Undrium.Objects;

namespace Undrium;

/// <summary>
/// Something drawn on the map from a sprite sheet: the player, baddies, bullets, bubbles, pickups,
/// guardians and scenery animations. A sprite with a physics body and a movement type moves that
/// body itself in Update.
/// </summary>
public class Sprite
{
    /// <summary>
    /// Arrows fly straight at this speed, in pixels per update.
    /// </summary>
    private const float PROJECTILE_SPEED = 6F;
    /// <summary>
    /// The most a following baddie turns toward its target in one update, in radians.
    /// </summary>
    private const float FOLLOW_TURN_RATE = 0.04F;

    public enum SpriteLayer
    {
        Layer1,
        Layer2,
        Layer3,
        Layer4
    }

    public enum SpriteFacing
    {
        Left,
        Right
    }

    public enum SpriteMovementType
    {
        None,
        ProjectileLeft,
        ProjectileRight,
        Drift
    }

    private float _moveAngle;
    private float _moveSpeed;
    private int _moveTimer;

    public string ID { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public GraphicsHelper.GraphicsSheet Sheet { get; set; }
    public SpriteLayer Layer { get; set; }
    public SpriteFacing Facing { get; set; } = SpriteFacing.Right;
    public float X { get; set; }
    public float Y { get; set; }
    public int ScreenX { get; set; }
    public int ScreenY { get; set; }
    public PhysicsBody Body { get; set; }
    public Vector2 BodyOffset { get; set; } = Vector2.Zero;
    public string Data { get; set; } = string.Empty;
    public Animation CurrentAnimation { get; set; }
    public bool IsDead { get; set; }
    public bool IsOnScreen { get; set; }
    public bool Bobbing { get; set; }
    public SpriteMovementType MovementType { get; set; } = SpriteMovementType.None;
    public float SpeedMin { get; set; }
    public float SpeedMax { get; set; }
    public bool CanPause { get; set; }
    public bool CanDash { get; set; }
    public bool CanFollow { get; set; }

    /// <summary>
    /// Moves the body by the movement type. Arrows fly straight. Drifting baddies pick a speed in
    /// SpeedMin..SpeedMax and a direction every one to three seconds, or sooner when they bump
    /// into something; they may stop for a while (CanPause), burst at twice SpeedMax (CanDash),
    /// and steer toward the target, the player, as they go (CanFollow).
    /// </summary>
    public void Update(Vector2 target)
    {
        if (Body == null || IsDead)
        {
            return;
        }

        switch (MovementType)
        {
            case SpriteMovementType.ProjectileLeft:
            case SpriteMovementType.ProjectileRight:
                Body.MaxSpeedX = PROJECTILE_SPEED;
                Body.Accelerate(MovementType == SpriteMovementType.ProjectileLeft ? -PROJECTILE_SPEED : PROJECTILE_SPEED, 0);
                break;

            case SpriteMovementType.Drift:
                Vector2 centre = new Vector2(Body.X + Body.Width / 2, Body.Y + Body.Height / 2);

                if (Body.CollideLeft || Body.CollideRight || Body.CollideUp || Body.CollideDown)
                {
                    _moveTimer = 0;
                }

                if (_moveTimer > 0)
                {
                    _moveTimer--;
                }
                else
                {
                    _moveTimer = Utility.GetRandomInt(60, 180);
                    _moveSpeed = Utility.GetRandomFloat(SpeedMin, SpeedMax);
                    _moveAngle = CanFollow ? GeometryHelper.AngleBetweenPointsInRadians(centre, target) : Utility.GetRandomAngle();

                    if (CanPause && Utility.GetRandomInt(0, 3) == 0)
                    {
                        _moveSpeed = 0;
                    }
                    else if (CanDash && Utility.GetRandomInt(0, 3) == 0)
                    {
                        _moveSpeed = SpeedMax * 2;
                        _moveTimer = Utility.GetRandomInt(20, 40);
                    }
                }

                if (CanFollow)
                {
                    // Turn the shorter way round toward the target
                    float turn = MathHelper.WrapAngle(GeometryHelper.AngleBetweenPointsInRadians(centre, target) - _moveAngle);
                    _moveAngle += Math.Clamp(turn, -FOLLOW_TURN_RATE, FOLLOW_TURN_RATE);
                }

                Body.MaxSpeedX = _moveSpeed;
                Body.MaxSpeedY = _moveSpeed;
                Body.SpeedX = (float)Math.Cos(_moveAngle) * _moveSpeed;
                Body.SpeedY = (float)Math.Sin(_moveAngle) * _moveSpeed;
                Facing = Body.SpeedX < 0 ? SpriteFacing.Left : SpriteFacing.Right;
                break;
        }
    }
}
