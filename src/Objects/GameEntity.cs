/*
 * Plain data for one object in the game: an ID, an index, a position and size, a type string, and
 * a counter that the constructor starts at zero.
 */
using Microsoft.Xna.Framework;

namespace Undrium.Objects
{
  public class GameEntity
  {
    public string ID { get; set; } = string.Empty;
    public int Index { get; set; }
    public Vector2 Position { get; set; } = Vector2.Zero;
    public int Width { get; set; }
    public int Height { get; set; }
    public string Type { get; set; } = string.Empty;
    public int Counter { get; set; }

    public GameEntity(string id, Vector2 position, int width, int height, string type)
    {
      ID = id;
      Position = position;
      Width = width;
      Height = height;
      Type = type;
      Counter = 0;
    }
  }
}
