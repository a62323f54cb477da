/*
 * Builds one static list of animation definitions from Data/Animations.xml. It then serves lookups
 * by type ID or trigger tile index and turns definitions into Animation objects. Initialise must
 * run before any lookup or creation call, because the shared list field stays null until then.
 */
using Microsoft.Xna.Framework.Content;
using System;
using System.Xml;
using Undrium.Objects;

namespace Undrium.Components
{
    public static class AnimationHelper
    {
        /// <summary>
        /// Shared by every lookup. It is null until Initialise runs and is not replaced afterwards.
        /// </summary>
        private static AnimationDefinitionList _animationDefinitionList;

        public static void Initialise(ContentManager content)
        {
            // Only the first call loads. Repeat calls return without rereading the XML, so later
            // changes to the file are not seen.
            if (_animationDefinitionList == null)
            {
                // Create list
                _animationDefinitionList = new AnimationDefinitionList();

                // Load animation definitions XML
                XmlDocument animationDefinitionsXml = XmlHelper.GetXmlDocument("Data/Animations.xml");

                // Get animations
                XmlNodeList animationNodes = animationDefinitionsXml.SelectNodes("//Animation");

                // Add animations to definition list
                foreach (XmlNode node in animationNodes) _animationDefinitionList.Add(new AnimationDefinition(node));
            }
        }

        public static AnimationDefinition GetByTypeID(string typeID)
        {
            return _animationDefinitionList.GetByTypeID(typeID);
        }

        public static AnimationDefinition GetByTriggerTileIndex(int index)
        {
            return _animationDefinitionList.GetByTriggerTileIndex(index);
        }

        /// <summary>
        /// Returns null when no definition matches the ID, rather than passing null on to the
        /// overload below.
        /// </summary>
        public static Animation CreateAnimationFromDefinition(string typeID)
        {
            Animation animation = null;
            AnimationDefinition animationDefinition = GetByTypeID(typeID);
            if (animationDefinition != null)
            {
                animation = CreateAnimationFromDefinition(animationDefinition);
            }

            return animation;
        }

        public static Animation CreateAnimationFromDefinition(AnimationDefinition animDef)
        {
            Animation animation = new Animation() { ID = animDef.TypeID };
            // The float vectors are cast to int, which truncates, so a position of 16.7 becomes
            // 16.
            animation.CreateFrameSet((int)animDef.FramePosition.X, (int)animDef.FramePosition.Y, (int)animDef.FrameSize.X, (int)animDef.FrameSize.Y, animDef.FrameCount, animDef.FrameDirection);
            animation.AnimationFrames = animDef.AnimationSequence;
            animation.Type = animDef.AnimationType;
            animation.Speed = animDef.AnimationSpeed;
            animation.RandomRepeatRateMin = animDef.RandomRepeatRateMin;
            animation.RandomRepeatRateMax = animDef.RandomRepeatRateMax;
            return animation;
        }
    }
}
