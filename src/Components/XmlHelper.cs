/*
 * Loads XML documents from the content folder and reads typed values relative to one shared active
 * node. Callers set that node with SetActiveNode, then call the getters, each of which runs an
 * XPath query from it. Because the node is static, a later SetActiveNode changes what every caller
 * reads. A missing element gives an empty string, which the integer, boolean and float element
 * getters reject with an exception; the attribute, vector, colour and list readers fall back to
 * zero, black or empty.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Undrium.Components
{
    public static class XmlHelper
    {
        public static XmlDocument GetXmlDocument(string contentPath)
        {
            var stream = FileHelper.GetContentFileStream(contentPath);
            var xmlDoc = new XmlDocument();

            // The whole stream is read as UTF-8 text and parsed in one call; stream and reader are
            // closed before returning.
            var streamReader = new StreamReader(stream, Encoding.UTF8);
            xmlDoc.LoadXml(streamReader.ReadToEnd());
            stream.Close();
            stream.Dispose();
            streamReader.Close();
            streamReader.Dispose();

            return xmlDoc;
        }
        private static XmlNode _activeNode;

        public static bool SetActiveNode(XmlNode node)
        {
            _activeNode = node;
            // Returns false for a null node so callers can detect a missing section; getters then
            // throw until a real node is set.
            return _activeNode != null;
        }
        public static string GetString(string itemName)
        {
            string result = string.Empty;

            // The item name is an XPath relative to the active node; when nothing matches, the
            // empty string is returned.
            XmlNode node = _activeNode.SelectSingleNode(itemName);
            if(node != null)
                result = node.InnerText;

            return result;
        }
        public static string GetStringFromAttribute(string childNode, string attributeName)
        {
            string result = string.Empty;
            // An empty childNode reads the attribute from the active node itself instead of from a
            // child.
            if (childNode != string.Empty)
            {
                XmlNode node = _activeNode.SelectSingleNode(childNode);
                if (node != null && node.Attributes[attributeName] != null)
                    result = node.Attributes[attributeName].InnerText;
            }
            else
            {
                if (_activeNode.Attributes[attributeName] != null)
                    result = _activeNode.Attributes[attributeName].InnerText;
            }

            return result;
        }
        public static int GetInt(string itemName)
        {
            int result;
            string stringValue = GetString(itemName);

            // A missing element gives an empty string, which fails to parse, so absent values
            // throw rather than default to 0.
            if(!int.TryParse(GetString(itemName), out result))
                throw new System.Exception("Value " + stringValue + " is not an integer");

            return result;
        }
        public static bool GetBool(string itemName)
        {
            bool result;
            string stringValue = GetString(itemName);

            // bool.TryParse accepts true or false in any letter case.
            if(!bool.TryParse(GetString(itemName), out result))
                throw new System.Exception("Value " + stringValue + " is not a boolean");

            return result;
        }
        public static int GetIntFromAttribute(string childNode, string attributeName)
        {
            int result = 0;
            string stringValue = GetStringFromAttribute(childNode, attributeName);
            // Unlike GetInt, a missing attribute yields 0; only a present but non-numeric value
            // throws.
            if (stringValue != string.Empty)
            {
                if(!int.TryParse(stringValue, out result))
                    throw new System.Exception("Value " + stringValue + " is not an integer");
            }

            return result;
        }
        public static float GetFloat(string itemName)
        {
            float result;
            string stringValue = GetString(itemName);

            // The en-US culture fixes the decimal separator as a dot on any machine, so 1.5 parses
            // the same everywhere.
            if(!float.TryParse(GetString(itemName), System.Globalization.NumberStyles.Float, new System.Globalization.CultureInfo("en-US"), out result))
                throw new System.Exception("Value " + stringValue + " is not a floating point value");
            
            return result;
        }
        public static float GetFloatFromAttribute(string childNode, string attributeName)
        {
            float result = 0;
            string stringValue = GetStringFromAttribute(childNode, attributeName);
            if (stringValue != string.Empty)
            {
                if(!float.TryParse(stringValue, System.Globalization.NumberStyles.Float, new System.Globalization.CultureInfo("en-US"), out result))
                    throw new System.Exception("Value " + stringValue + " is not a floating point value");
            }
            return result;
        }
        public static object GetEnum(string itemName, Type enumType)
        {
            // Enum.Parse matches names case-sensitively and throws on an empty or unknown value;
            // the caller casts the returned object.
            return Enum.Parse(enumType, GetString(itemName));
        }
        public static Vector2 GetVector2(string itemName)
        {
            string stringValue = GetString(itemName);
            float x = 0, y = 0;
            // The text is split at its first space: "1.5 2" gives x from 1.5 and y from the rest,
            // whose leading space Float parsing allows; text without a space makes Substring
            // throw.
            if(stringValue != string.Empty)
            {
                x = float.Parse(stringValue.Substring(0, stringValue.IndexOf(" ")), System.Globalization.NumberStyles.Float, new System.Globalization.CultureInfo("en-US"));
                y = float.Parse(stringValue.Substring(stringValue.IndexOf(" ")), System.Globalization.NumberStyles.Float, new System.Globalization.CultureInfo("en-US"));

            }

            return new Vector2(x, y);
        }
        public static Color GetRGBColour(string itemName)
        {
            Color rgb = Color.Black;
            string[] colourParts = GetString(itemName).Split(' ');
            // Expects three space-separated integers; fewer parts leave black, and any extra parts
            // are ignored.
            if(colourParts.Length >= 3)
                rgb = new Color(int.Parse(colourParts[0]), int.Parse(colourParts[1]), int.Parse(colourParts[2]));

            return rgb; 
        }
        public static Color GetHexColour(string itemName)
        {
            Color hex = Color.Black;

            string searchString = GetString(itemName);

            // Expects exactly six hex digits as RRGGBB, so FF8000 gives red 255, green 128 and
            // blue 0; any other length, including a leading #, leaves black.
            if(searchString.Length == 6)
            {
                int red     = int.Parse(searchString.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                int green   = int.Parse(searchString.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                int blue    = int.Parse(searchString.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
    
                hex = new Color(red, green, blue);
            }
            return hex; 
        }
        public static Color GetHexColourFromAttribute(string childNode, string attributeName)
        {
            Color hex = Color.Black;

            string searchString = GetStringFromAttribute(childNode, attributeName);

            // Applies the same RRGGBB rule as GetHexColour to the attribute value.
            if(searchString.Length == 6)
            {
                int red     = int.Parse(searchString.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                int green   = int.Parse(searchString.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                int blue    = int.Parse(searchString.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
    
                hex = new Color(red, green, blue);
            }
            return hex; 
        }
        public static List<int> GetListInt(string itemName)
        {
            List<int> result = new List<int>();
            string searchString = GetString(itemName);
            if(searchString != string.Empty)
            {
                // Items are separated by single spaces; a double space produces an empty item that
                // int.Parse rejects.
                string[] items = searchString.Split(" ");
                foreach(string item in items)
                    result.Add(int.Parse(item));
            }
            return result;
        }
    }
}
