/*
 * List of control zones whose lookup returns the first zone with the given ControlType, or null
 * when none matches.
 */
using System.Collections.Generic;

namespace Undrium.Objects
{
    public class MapControlList : List<MapControl>
    {
        public MapControl GetByControlType(string controlType)
        {
            return this.Find(item => item.ControlType == controlType);
        }
    }
}
