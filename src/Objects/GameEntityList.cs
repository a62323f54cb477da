/*
 * Lets callers find entities by ID and remove them by ID, by type, or all but one ID.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Undrium.Objects
{
  public class GameEntityList : List<GameEntity>
  {
    public GameEntity GetByID(string id)
    {
      return Find(item => item.ID == id);
    }

    public void RemoveByID(string id)
    {
      RemoveAll(item => item.ID == id);
    }

    public void RemoveByType(string type)
    {
      RemoveAll(item => item.Type == type);
    }

    public void RemoveByTypeWithIDException(string type, string idToKeep)
    {
      RemoveAll(item => item.Type == type && item.ID != idToKeep);
    }

    /// <summary>
    /// Keeps only entities whose ID equals idToKeep. Several entities with that ID all stay, and
    /// every other entity, whatever its type, is removed.
    /// </summary>
    public void RemoveWithIDException(string idToKeep)
    {
      RemoveAll(item => item.ID != idToKeep);
    }
  }
}
