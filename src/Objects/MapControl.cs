/*
 * Holds the settings of one control zone read by Map: a rectangle in doubled map coordinates,
 * enemy, message and sound settings kept as read, and message lines split on '#', with Message
 * left null when the map gives no message.
 */
using Microsoft.Xna.Framework;

namespace Undrium.Objects
{
    public class MapControl
    {
        public Rectangle Location { get; set; }
        public string ControlType { get; set; } = string.Empty;
        public int EnemyCount { get; set; }
        public int EnemyDelay { get; set; }
        public string EnemyTypes { get; set; } = string.Empty;
        public string[] Message { get; set; }
        public int MessageDuration { get; set; }
        public int MessageProximity { get; set; }
        public string SoundTypes { get; set; } = string.Empty;
    }
}
