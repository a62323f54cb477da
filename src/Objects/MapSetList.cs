/*
 * List of map sets looked up by Name. Get returns the first set with that name, or null when there
 * is none.
 */
using System.Collections.Generic;

namespace Undrium.Objects
{
    public class MapSetList : List<MapSet>
    {
        public MapSet Get(string name)
        {
            return this.Find(item => item.Name == name);
        }
        /// <summary>
        /// Returns the position of the first set with the name, or 0 when none matches. A name that
        /// is not found therefore gives the same result as a match on the first entry.
        /// </summary>
        public int GetIndexFromName(string name)
        {
            int result = 0;
            int index = 0;
            foreach (MapSet mapSet in this)
            {
                if (mapSet.Name == name)
                {
                    result = index;
                    break;
                }
                index++;
            }
            return result;
        }
    }
}
