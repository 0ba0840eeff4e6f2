/*
 * Defines the XML shape of a shortcut settings document and reads or writes it with XmlSerializer.
 * The root Shortcuts element holds four flat lists of id and key pairs, plus one list of named
 * groups. Each group carries its own Actions list. WriteTo serializes the instance into a stream
 * the caller supplies, and ReadFrom builds a new instance from one. Neither method closes or
 * rewinds the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace AldeLin.Shortcut
{
	[XmlRoot("Shortcuts", IsNullable = false)]
	public class ShortcutSettingXml
	{
		[XmlArray("Globals", IsNullable = false)]
		[XmlArrayItem(typeof(ShortcutActionXml), ElementName = "Action")]
		public List<ShortcutActionXml> Global { get; set; }	


		[XmlArray("Lists", IsNullable = false)]
		[XmlArrayItem(typeof(ShortcutActionXml), ElementName = "Action")]
		public List<ShortcutActionXml> List { get; set; }


		/// <summary>
		/// The item element name here is Card, not Action as in the Globals and Lists arrays, so
		/// Cards must contain Card elements to be read back.
		/// </summary>
		[XmlArrayItem(typeof(ShortcutActionXml), ElementName = "Card")]
		[XmlArray("Cards", IsNullable = false)]
		public List<ShortcutActionXml> Card { get; set; }


		[XmlArray("CardFields", IsNullable = false)]
		[XmlArrayItem(typeof(ShortcutActionsXml), ElementName = "CardField")]
		public List<ShortcutActionsXml> CardFields { get; set; }

		[XmlArrayItem(typeof(ShortcutActionXml), ElementName = "SynchronizationList")]
		[XmlArray("SynchronizationList", IsNullable = false)]
		public List<ShortcutActionXml> SynchronizationList { get; set; }

		/// <summary>
		/// Every list starts empty, so a new instance serializes with empty wrapper elements and
		/// callers can add items without null checks.
		/// </summary>
		public ShortcutSettingXml()
		{
			Global = new List<ShortcutActionXml>();
			List = new List<ShortcutActionXml>();
			Card = new List<ShortcutActionXml>();
			CardFields = new List<ShortcutActionsXml>();
			SynchronizationList = new List<ShortcutActionXml>();
		}

		public void WriteTo(Stream stream)
		{
			var serializer = new XmlSerializer(typeof(ShortcutSettingXml));
			serializer.Serialize(stream, this);
		}

		public static ShortcutSettingXml ReadFrom(Stream stream)
		{
			var serializer = new XmlSerializer(typeof(ShortcutSettingXml));
			return (ShortcutSettingXml)serializer.Deserialize(stream);
		}       
    }

	public class ShortcutActionXml
	{
		public string Id { get; set; }
		public int Key { get; set; }

		public ShortcutActionXml()
		{
		}
	}

	public class ShortcutActionsXml
	{
		public string Id { get; set; }

		[XmlArray("Actions", IsNullable = false)]
		[XmlArrayItem(typeof(ShortcutActionXml), ElementName = "Action")]
		public List<ShortcutActionXml> Actions { get; set; }

        public ShortcutActionsXml()
        {
            Actions = new List<ShortcutActionXml>();
        }
    }
}
