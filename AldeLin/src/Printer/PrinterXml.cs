using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace AldeLin.Printer
{
  /// <summary>
  /// Represents the printer configuration XML.
  /// </summary>
  [XmlRoot( "PrintersRoot", IsNullable = false )]
  public class PrinterXml
  {
    /// <summary>
    /// Gets or sets the printers.
    /// </summary>
    /// <value>
    /// The printers.
    /// </value>
    [XmlArrayAttribute( "Printers", IsNullable = false )]
    [XmlArrayItem( typeof( PrinterSetting ), ElementName = "Printer" )]
    public List<PrinterSetting> Printers { get; set; }

    /// <summary>
    /// Writes to a stream.
    /// </summary>
    public void WriteTo(Stream stream)
    {
      XmlSerializer serializer = new XmlSerializer( typeof( PrinterXml ) );
      // Character checking is off on both write and read, so any characters in names pass through
      // unchecked. Both sides must keep the same setting.
      serializer.Serialize( XmlWriter.Create( stream, new XmlWriterSettings { CheckCharacters = false } ), this );
    }

    public static PrinterXml ReadFrom(Stream stream)
    {
      var serializer = new XmlSerializer(typeof(PrinterXml));
      // A zero-length stream would fail here, which is why Load checks the length first.
      return (PrinterXml)serializer.Deserialize(XmlReader.Create(stream, new XmlReaderSettings { CheckCharacters = false }));
    }
  }
}
