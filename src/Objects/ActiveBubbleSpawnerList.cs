/*
 * Holds active spawners and finds or removes them by their index in the map's spawner list.
 */
using System.Collections.Generic;

namespace Undrium.Objects
{
  public class ActiveBubbleSpawnerList : List<ActiveBubbleSpawner>
  {
    public bool ContainsIndex(int index)
    {
      return Exists(item => item.Index == index);
    }

    public void RemoveByIndex(int index)
    {
      RemoveAll(item => item.Index == index);
    }
  }
}
