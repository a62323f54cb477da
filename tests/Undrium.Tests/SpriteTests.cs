/*
 * Checks how the static SpriteHelper switches animations, drops dead sprites, fires sound
 * triggers, moves following and projectile sprites, and maps world positions to screen positions.
 * Each test builds its sprites from a state reset by SpriteHelper.Initialise and moves time
 * forward by calling SpriteHelper.Update with the player sprite and a body. Tests with a Physics
 * instance call physics.Update after each sprite update, so sprite movement is applied to the
 * linked bodies.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Undrium.Components;
using Undrium.Objects;
using Xunit;

namespace Undrium.Tests;

/// <summary>
/// Uses the animations the game loaded from Data/Animations.xml.
/// </summary>
[Collection("Game")]
public class SpriteTests
{
    public SpriteTests(GameFixture game)
    {
        // xUnit builds a new instance for every fact, so this runs before each test and sprites
        // from earlier tests do not carry over.
        SpriteHelper.Initialise();
    }

    /// <summary>
    /// Registers a gravity-free 32x32 body with the given physics, then adds a jellyfish sprite
    /// under the body's ID. The sprite is linked to the body, so sprite movement acts on that body.
    /// </summary>
    private static Sprite AddBaddie(float x, float y, Physics physics)
    {
        var body = new PhysicsBody("BADDIE0", x, y, 32, 32) { GravityAware = false, CollisionCategory = "BADDIE" };
        physics.AddEntity(body);
        Sprite sprite = SpriteHelper.Add(body.ID, "BADDIE", GraphicsHelper.GraphicsSheet.Sprite24x24, (int)x, (int)y, "", AnimationHelper.GetByTypeID("Baddie_Jellyfish"));
        sprite.Body = body;
        return sprite;
    }

    [Fact]
    public void SettingTheSameAnimationKeepsItPlayingUnlessARestartIsAsked()
    {
        Sprite sprite = SpriteHelper.Add("PLAYER", "PLAYER", GraphicsHelper.GraphicsSheet.Sprite48x32, 0, 0, "PLAYER_STAND");
        // Kept so the later checks can compare object identity rather than the animation ID.
        Animation standing = sprite.CurrentAnimation;

        // Setting the animation that is already playing, without the restart flag, leaves the same
        // Animation instance in place.
        SpriteHelper.SetAnimation(sprite, "PLAYER_STAND");
        Assert.Same(standing, sprite.CurrentAnimation);

        // With restart set to true, a new instance replaces the old one even though the ID is the
        // same.
        SpriteHelper.SetAnimation(sprite, "PLAYER_STAND", true);
        Assert.NotSame(standing, sprite.CurrentAnimation);

        SpriteHelper.SetAnimation(sprite, "PLAYER_WALK");
        Assert.Equal("PLAYER_WALK", sprite.CurrentAnimation.ID);
    }

    [Fact]
    public void ASpriteWhoseAnimationDiesIsRemovedAfterItEnds()
    {
        Sprite player = SpriteHelper.Add("PLAYER", "PLAYER", GraphicsHelper.GraphicsSheet.Sprite48x32, 0, 0, "PLAYER_STAND");
        Sprite burst = SpriteHelper.Add("BURST", "", GraphicsHelper.GraphicsSheet.Sprite24x24, 0, 0, "BUBBLE_BURST");

        // Update is given only the player, yet the burst is expected to end and leave Sprites. So
        // one call advances every sprite in the list.
        for (int i = 0; i < 30; i++)
        {
            SpriteHelper.Update(player, new PhysicsBody());
        }

        Assert.True(burst.IsDead);
        Assert.DoesNotContain(burst, SpriteHelper.Sprites);
        Assert.Contains(player, SpriteHelper.Sprites);
    }

    [Fact]
    public void ASoundTriggerPlaysWhenASpriteOfItsTypeReachesItsFrame()
    {
        // PlaySound records when each effect last played, for its repeat limiter
        var lastPlayed = (Dictionary<SoundHelper.SFX, int>)typeof(SoundHelper).GetField("_repeatCounter", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Zeroed so that any later play changes the value to Main.UpTime. The check after 17
        // updates then shows that nothing has played yet.
        lastPlayed[SoundHelper.SFX.StatueMove] = 0;
        // The trigger keys on the sprite type GUARDIAN1 and frame 3. The guardian below is added
        // with that type.
        SpriteHelper.SoundTriggers.Add(new SpriteSoundTrigger("GUARDIAN1", 3, SoundHelper.SFX.StatueMove));
        Sprite player = SpriteHelper.Add("PLAYER", "PLAYER", GraphicsHelper.GraphicsSheet.Sprite48x32, 0, 0, "PLAYER_STAND");
        Sprite guardian = SpriteHelper.Add("GUARDIAN1", "GUARDIAN1", GraphicsHelper.GraphicsSheet.Sprite40x40, 0, 0, "GUARDIAN1_1");

        // GUARDIAN1_1 steps every 6 updates, so it reaches frame 3 on the 18th
        for (int i = 0; i < 17; i++)
        {
            SpriteHelper.Update(player, new PhysicsBody());
        }

        // After 17 updates, 17 / 6 leaves the guardian on frame 2, so the trigger has not fired.
        Assert.Equal(0, lastPlayed[SoundHelper.SFX.StatueMove]);
        SpriteHelper.Update(player, new PhysicsBody());
        Assert.Equal(3, guardian.CurrentAnimation.FrameIndex);
        Assert.Equal(Main.UpTime, lastPlayed[SoundHelper.SFX.StatueMove]);
    }

    [Fact]
    public void AFollowingBaddieDriftsTowardThePlayer()
    {
        var physics = new Physics();
        Sprite player = SpriteHelper.Add("PLAYER", "PLAYER", GraphicsHelper.GraphicsSheet.Sprite48x32, 0, 0, "PLAYER_STAND");
        // This body, not the player sprite at 0,0, is what Update is given. So the baddie should
        // close on 600,300.
        var playerBody = new PhysicsBody("PLAYERBODY", 600, 300, 16, 48);
        Sprite baddie = AddBaddie(100, 100, physics);
        baddie.MovementType = Sprite.SpriteMovementType.Drift;
        baddie.SpeedMin = 1;
        baddie.SpeedMax = 1;
        baddie.CanFollow = true;
        // From 100,100 to 600,300 this is sqrt(500² + 200²), about 538.5.
        float startDistance = Vector2.Distance(new Vector2(baddie.Body.X, baddie.Body.Y), new Vector2(600, 300));

        for (int i = 0; i < 120; i++)
        {
            SpriteHelper.Update(player, playerBody);
            physics.Update();
        }

        float distance = Vector2.Distance(new Vector2(baddie.Body.X, baddie.Body.Y), new Vector2(600, 300));
        // The baddie must cut the distance by more than 80 over 120 updates. The message prints
        // both distances if it fails.
        Assert.True(distance < startDistance - 80, $"{startDistance} -> {distance}");
    }

    [Fact]
    public void AnArrowFliesStraightUntilItHitsAWall()
    {
        var physics = new Physics();
        // The wall covers x 0 to 32 and y 0 to 400, so it lies across the arrow's row at y = 100.
        physics.AddEntity(new PhysicsBody("WALL0", 0, 0, 32, 400));
        Sprite player = SpriteHelper.Add("PLAYER", "PLAYER", GraphicsHelper.GraphicsSheet.Sprite48x32, 0, 0, "PLAYER_STAND");
        Sprite arrow = AddBaddie(200, 100, physics);
        arrow.MovementType = Sprite.SpriteMovementType.ProjectileLeft;

        // The loop stops as soon as the body reports a left collision, with at most 40 steps.
        for (int i = 0; i < 40 && !arrow.Body.CollideLeft; i++)
        {
            SpriteHelper.Update(player, new PhysicsBody());
            physics.Update();
        }

        Assert.True(arrow.Body.CollideLeft);
        // The arrow rests flush against the wall's right edge at 0 + 32. Because gravity is off, Y
        // stays at its starting 100.
        Assert.Equal(32, arrow.Body.X);
        Assert.Equal(100, arrow.Body.Y);
    }

    [Fact]
    public void ScreenPositionsFollowTheMapOffset()
    {
        SpriteHelper.OffsetX = -100;
        SpriteHelper.OffsetY = -50;
        Sprite near = SpriteHelper.Add("NEAR", "GEM", GraphicsHelper.GraphicsSheet.Sprite24x24, 150, 80, "GEM1");
        Sprite far = SpriteHelper.Add("FAR", "GEM", GraphicsHelper.GraphicsSheet.Sprite24x24, 150 + GraphicsHelper.BufferWidth, 80, "GEM1");

        // ScreenX is 150 + (-100) = 50, and ScreenY is 80 + (-50) = 30.
        Assert.Equal(50, near.ScreenX);
        Assert.Equal(30, near.ScreenY);
        Assert.True(near.IsOnScreen);
        Assert.False(far.IsOnScreen);

        // With this offset, far's ScreenX is 150 + BufferWidth - 150 - BufferWidth + 48 = 48.
        // Near's ScreenX is 48 - BufferWidth, which lies off to the left.
        SpriteHelper.OffsetX = -150 - GraphicsHelper.BufferWidth + 48;
        // Changing the offset alone does not move existing sprites. Their screen positions are
        // only recomputed here.
        SpriteHelper.RefreshScreenCoordinates();
        Assert.False(near.IsOnScreen);
        Assert.True(far.IsOnScreen);
        // Reinitialises the shared static helper after the offsets were changed, since other tests
        // in the Game collection use it.
        SpriteHelper.Initialise();
    }
}
