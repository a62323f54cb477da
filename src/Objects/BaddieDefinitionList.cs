/*
 * Loads every Baddie element from Data/Baddies.xml when the list is built, and lets callers look
 * one up by its numeric type.
 */
using System.Collections.Generic;
using System.Xml;
using static Undrium.Components.XmlHelper;

namespace Undrium.Objects
{
  public class BaddieDefinitionList : List<BaddieDefinition>
  {
    public BaddieDefinitionList()
    {
      Initialise();
    }

    /// <summary>
    /// Returns the first definition with that type, or null when none matches.
    /// </summary>
    public BaddieDefinition GetByType(int type)
    {
      return Find(item => item.Type == type);
    }

    private void Initialise()
    {
      var xmlDoc = GetXmlDocument("Data/Baddies.xml");
      foreach (XmlNode xmlDataNode in xmlDoc.SelectNodes("//Baddie"))
      {
        Add(new BaddieDefinition(xmlDataNode));
      }
    }
  }
}
