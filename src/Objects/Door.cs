/*
 * Stores each door's area, the map and door it leads to, the side to spawn on and the object that
 * unlocks it, plus a list to find, remove and summarise doors by ID.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Undrium.Objects
{
  public class DoorList : List<Door>
  {
    /// <summary>
    /// Returns the first door whose ID matches exactly, or null.
    /// </summary>
    public Door GetByID(string doorID)
    {
      Door doorResult = null;
      foreach (var item in this)
      {
        if (item.ID == doorID)
        {
          doorResult = item;
          break;
        }
      }

      return doorResult;
    }

    /// <summary>
    /// Removes every door with that ID, not just the first.
    /// </summary>
    public void RemoveByID(string id)
    {
      RemoveAll(item => item.ID == id);
    }

    /// <summary>
    /// Builds one newline-ended line per door. An empty list gives an empty string.
    /// </summary>
    public string GetSummary()
    {
      string result = string.Empty;
      foreach (var item in this)
      {
        result += $"{item.ID} goes to map {item.DestinationMap} door {item.DestinationDoor}. Unlock object = {item.UnlockObject}\n";
      }

      return result;
    }
  }

  public class Door
  {
    public string ID { get; set; } = string.Empty;
    public Rectangle Location { get; set; }
    public string DestinationMap { get; set; } = string.Empty;
    public string DestinationDoor { get; set; } = string.Empty;
    public string SpawnSide { get; set; } = string.Empty;
    public string UnlockObject { get; set; } = string.Empty;

    public Door(string id, Rectangle location, string destinationMap, string destinationDoor, string spawnSide, string unlockObject)
    {
      ID = id;
      Location = location;
      DestinationMap = destinationMap;
      DestinationDoor = destinationDoor;
      SpawnSide = spawnSide;
      UnlockObject = unlockObject;
    }
  }
}
