using System.Collections.Generic;

namespace Undrium.Objects
{
  public class AmbientSoundDefinitionList : List<AmbientSoundDefinition>
  {
    public AmbientSoundDefinition GetByTypeID(string typeID)
    {
      // Returns the first definition with that type ID, or null if none matches.
      return Find(item => item.TypeID == typeID);
    }
  }
}
