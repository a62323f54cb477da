/*
 * Loads the Caverns map selection on the game thread before each test. SpawningCalls then calls
 * MapHelper.RefreshActiveBubbleSpawners again and again with a fixed player position, and it
 * returns the call numbers on which at least one bubble was released.
 */
using Undrium.Components;
using Xunit;

namespace Undrium.Tests;

[Collection("Game")]
public class BubbleSpawnerTests
{
    private readonly GameFixture _game;

    public BubbleSpawnerTests(GameFixture game)
    {
        _game = game;
        _game.Run(() => MapHelper.InitialiseMapSelection(Utility.Content, "Caverns", false));
    }

    private static List<int> SpawningCalls(float playerX, float playerY, int calls)
    {
        var spawns = new List<int>();
        for (int call = 1; call <= calls; call++)
        {
            List<Microsoft.Xna.Framework.Vector2> released = MapHelper.RefreshActiveBubbleSpawners(playerX, playerY, out _);
            if (released.Count > 0)
            {
                spawns.Add(call);
            }
        }

        return spawns;
    }

    [Fact]
    public void ANearbySpawnerReleasesBubblesAtASteadyRhythm()
    {
        // Near (900, 500) the first release comes on call 120, and each later one follows 121
        // calls after the one before.
        Assert.Equal(new[] { 120, 241, 362 }, SpawningCalls(900, 500, 400));
    }

    [Fact]
    public void ASpawnerStopsWhenThePlayerIsFarAway()
    {
        // Fifty calls are fewer than the 120 the first release takes, so these calls near the
        // spawner come before any release.
        SpawningCalls(900, 500, 50);

        Assert.Empty(SpawningCalls(-2000, -2000, 200));
        // Once the player is far away, the spawner has also left the active list.
        Assert.Empty(MapHelper.ActiveBubbleSpawners);
    }
}
