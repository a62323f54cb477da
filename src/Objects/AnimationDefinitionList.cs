using System.Collections.Generic;

namespace Undrium.Objects
{
  public class AnimationDefinitionList : List<AnimationDefinition>
  {
    public AnimationDefinition GetByTypeID(string typeID)
    {
      // Returns the first definition with that type ID, or null if none matches.
      return Find(item => item.TypeID == typeID);
    }

    public AnimationDefinition GetByTriggerTileIndex(int index)
    {
      // A TriggerTileIndex of -1 means the definition has no trigger tile, so an empty tile (-1)
      // never matches it.
      return Find(item => item.TriggerTileIndex != -1 && item.TriggerTileIndex == index);
    }
  }
}
