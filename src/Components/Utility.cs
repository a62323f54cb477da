/*
 * Provides game-wide helpers: version numbers, global content, input and timer slots, random
 * values from one shared generator, and simple parsing and hit-testing. Reading the content
 * version leaves XmlHelper's active node pointing at the Content element.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
namespace Undrium.Components
{
    public static class Utility
    {
        private const int _SOFTWARE_VERSION  = 1;
        private const int _SOFTWARE_REVISION = 1;

        public const float TWOPI = MathHelper.TwoPi;
        public const float HALFPI = MathHelper.PiOver2;

        private static Random m_random = new System.Random();
        public static ContentManager Content{get;set;}
        public static double GameTimerMilliseconds{get;set;} = 0;
        public static InputHelper Input{get;set;}
        public static int SoftwareVersion{get{return _SOFTWARE_VERSION;}}
        public static int SoftwareRevision{get{return _SOFTWARE_REVISION;}}

        public static int GetContentVersion()
        {
            XmlHelper.SetActiveNode(XmlHelper.GetXmlDocument("Content.xml").SelectSingleNode("//Content"));

            return XmlHelper.GetInt("Version");
        }

        public static int GetRandomInt(int min, int max)
        {
            // The upper bound is inclusive: GetRandomInt(1, 6) returns 1 to 6.
            return m_random.Next(min, max+1);
        }
        public static int GetRandomInt(int min, int max, int exclude)
        {
            // Retries until the draw differs from exclude, so the range must hold at least one
            // other value or the loop does not end.
            int result = exclude;
            while(result == exclude){
                result = m_random.Next(min, max+1);
            }
            return result;
        }
        public static float GetRandomFloat(float min, float max)
        {
            // NextDouble is below 1, so max itself is never returned.
            return min + (float)(m_random.NextDouble()*(max - min));

        }
        public static float GetRandomAngle(){

            return GetRandomFloat(0, MathHelper.TwoPi);
        }
        public static double GetRandomDouble(double min, double max)
        {
            return min + m_random.NextDouble() * (max - min);
        }
        public static bool GetRandomBool(){
            // Draws 0 or 1, giving true and false about equally often.
            return GetRandomInt(0,1) == 0;
        }
        public static void SetRandomSeed(int seed)
        {
            // Replacing the generator makes later draws repeat for the same seed.
            m_random = new Random(seed);
        }
       public static bool PointInArea(int x, int y, int ax, int ay, int sizeX, int sizeY)
        {
            // The area is half-open: with ax 10 and sizeX 5, x from 10 to 14 is inside.
            return x >= ax && x < ax + sizeX && y >= ay && y < ay + sizeY;
        }
        public static List<int> CommaSeparatedIntsToList(string stringList)
        {
            List<int> result = new List<int>();

            // An empty or non-numeric item makes int.Parse throw, so an empty input string fails.
            foreach (string s in stringList.Split(","))
                result.Add(int.Parse(s));

            return result;
        }
        public static List<string> CommaSeparatedStringsToList(string stringList)
        {
            List<string> result = new List<string>();

            foreach (string s in stringList.Split(","))
                result.Add(s);

            return result;
        }

    }
}
