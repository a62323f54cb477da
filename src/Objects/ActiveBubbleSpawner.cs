using Microsoft.Xna.Framework;

namespace Undrium.Objects
{
  /// <summary>
  /// A bubble spawner near enough to the player to be releasing bubbles. Index is its position in
  /// the map's spawner list.
  /// </summary>
  public class ActiveBubbleSpawner
  {
    /// <summary>
    /// Updates between two bubbles from the same spawner.
    /// </summary>
    private const int SPAWN_INTERVAL = 120;

    public int Index { get; private set; }
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>
    /// Counts down once per Refresh; the spawner releases a bubble on the refresh that brings it
    /// to 0, and the next refresh starts the count again.
    /// </summary>
    public int Timer { get; private set; } = SPAWN_INTERVAL;
    public bool IsOnScreen { get; set; }

    public ActiveBubbleSpawner(int index, Vector2 position)
    {
      Index = index;
      X = position.X;
      Y = position.Y;
    }

    public void Refresh()
    {
      Timer = Timer == 0 ? SPAWN_INTERVAL : Timer - 1;
    }
  }
}
