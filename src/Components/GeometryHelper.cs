/*
 * Static 2D helpers for hit tests, overlap, angles and distances, working on
 * Microsoft.Xna.Framework Vector2 and Rectangle values.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Undrium.Components
{
    public static class GeometryHelper
    {
        public static bool PointInCircle(Vector2 circleCentre, float circleRadius, Vector2 point)
        {
            return Vector2.Distance(circleCentre, point) <= circleRadius;
        }

        // Determines if a rectangle contains a point
        public static bool PointInRectangle(Rectangle r, Int32 x, Int32 y)
        {
            // Left and top edges count as inside, right and bottom edges do not. For a 10x10
            // rectangle at 0,0, x = 10 is outside.
            return x >= r.X && x < r.X + r.Width
                && y >= r.Y && y < r.Y + r.Height;
        }

        // Determines if a rectangle intersects another
        public static bool RectangleInRectangle(Int32 x1, Int32 y1, Int32 width1, Int32 height1, Int32 x2, Int32 y2, Int32 width2, Int32 height2)
        {
            Rectangle rect1 = new Rectangle(x1, y1, width1, height1);
            // Intersects uses strict comparisons, so rectangles that only share an edge do not
            // count.
            return rect1.Intersects(new Rectangle(x2, y2, width2, height2));
        }

        // Returns the intersection of two rectangles
        public static Rectangle RectangleIntersect(Int32 x1, Int32 y1, Int32 width1, Int32 height1, Int32 x2, Int32 y2, Int32 width2, Int32 height2)
        {
            Rectangle rect1 = new Rectangle(x1, y1, width1, height1);
            Rectangle rect2 = new Rectangle(x2, y2, width2, height2);
            return Rectangle.Intersect(rect1, rect2);
        }

        // Returns the area of the intersection of two rectangles
        public static Int32 RectangleIntersectArea(Int32 x1, Int32 y1, Int32 width1, Int32 height1, Int32 x2, Int32 y2, Int32 width2, Int32 height2)
        {
            Rectangle intersection = RectangleIntersect(x1, y1, width1, height1, x2, y2, width2, height2);
            // Rectangle.Intersect returns an empty rectangle when there is no overlap, so the area
            // is then 0.
            return (intersection.Width * intersection.Height);
        }

        // Returns the angle between two points
        public static float AngleBetweenPoints(Vector2 point1, Vector2 point2)
        {
            // The result is in degrees from 0 up to 360. A point2 along +Y from point1 gives 0,
            // along -X gives 90, along -Y gives 180, and along +X gives 270. The branches shift
            // the Atan2 range of -180 to 180 onto that scale.
            float angle = (float)Math.Atan2(point2.Y - point1.Y, point2.X - point1.X);
            angle *= (180 / (float)Math.PI);
            if ((angle >= 0) && (angle < 90)) angle += 270;
            else if ((angle >= 90) && (angle <= 180)) angle -= 90;
            else angle += 270;
            return angle;
        }

        public static float AngleBetweenPointsInRadians(Vector2 point1, Vector2 point2)
        {
            // Negating the offset and adding pi gives the direction from point1 to point2, just
            // above 0 up to 2 pi. A point2 along +X gives 2 pi, not 0.
            return (float)Math.Atan2(point1.Y - point2.Y, point1.X - point2.X) + (float)Math.PI;
        }

        // Returns the distance between rectangles
        public static float DistanceBetweenRectangles(Rectangle r1, Rectangle r2)
        {
            // Measures from centre to centre, not the gap between edges. Centres use integer
            // division, so a width of 5 puts the centre 2 from the left.
            return (DistanceBetweenPoints(r1.X + (r1.Width / 2), r1.Y + (r1.Height / 2), r2.X + (r2.Width / 2), r2.Y + (r2.Height / 2)));
        }

        // Returns the distance between two points
        public static float DistanceBetweenPoints(Vector2 point1, Vector2 point2)
        {
            return DistanceBetweenPoints(point1.X, point1.Y, point2.X, point2.Y);
        }

        // Returns the distance between two points
        public static float DistanceBetweenPoints(float x1, float y1, float x2, float y2)
        {
            float deltX = x1 - x2;
            float deltY = y1 - y2;
            return (float)Math.Sqrt(Math.Pow(deltX, 2) + Math.Pow(deltY, 2));
        }
    }
}
