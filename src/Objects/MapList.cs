/*
 * Finds a map by comparing the given name with each map's ID, returning the first match or null.
 */
using System.Collections.Generic;

namespace Undrium.Objects
{
  public class MapList : List<Map>
  {
    public Map GetByFilename(string mapFile)
    {
      Map mapResult = null;
      foreach (var item in this)
      {
        if (item.ID == mapFile)
        {
          mapResult = item;
          break;
        }
      }

      return mapResult;
    }
  }
}
