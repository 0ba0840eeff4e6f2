/*
 * Serial port settings for a barcode scanner, converted to and from an XML string so they can be
 * stored as one text setting. Each property is written as an element with a short name (Po, B, Pa
 * and so on), so any stored XML depends on those names staying the same. Parity, StopBits and
 * Handshake are kept as plain ints.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace AldeLin.Barcode
{
    public class SerialSettings
    {
        [XmlElement( ElementName = "Po")]
        public string PortName { get; set; }
        [XmlElement(ElementName = "B")]
        public int BaudRate { get; set; }
        [XmlElement(ElementName = "Pa")]
        public int Parity { get; set; }
        [XmlElement(ElementName = "Da")]
        public int DataBits { get; set; } // 5, 6, 7, 8
        [XmlElement(ElementName = "S")]
        public int StopBits { get; set; }
        [XmlElement(ElementName = "H")]
        public int Handshake { get; set; } // None, XOnXOff, RequestToSend, RequestToSendXOnXOff
        [XmlElement(ElementName = "Dt")]
        public bool DtrEnable { get; set; }
        [XmlElement(ElementName = "Rt")]
        public bool RtsEnable { get; set; }

        public static string ToXML(SerialSettings settings)
        {
            if (settings == null)
                return null;
            StringWriter stringWriter = new StringWriter();
            // The serializer is built from the runtime type, so an instance of a subclass is
            // written with its own members.
            XmlSerializer xmlSerializer = new XmlSerializer(settings.GetType());
            xmlSerializer.Serialize(stringWriter, settings);
            return stringWriter.ToString();
        }
        public static SerialSettings LoadFromXMLString(string xmlText)
        {
            if (String.IsNullOrEmpty(xmlText))
                return null;
            StringReader stringReader = new StringReader(xmlText);
            // With Prohibit, the reader throws on any input that carries a DTD instead of
            // processing it.
            XmlReader xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(SerialSettings));
            return xmlSerializer.Deserialize(xmlReader) as SerialSettings;
        }
    }
}
