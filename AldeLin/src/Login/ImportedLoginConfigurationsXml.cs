/*
 * Reads imported login configurations from XML whose root is LoginConfigurations, with each
 * LoginConfiguration element becoming one list entry. ReadFrom rewinds the stream, copies its
 * bytes into memory and deserializes from that copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace AldeLin.Login
{
  [XmlRootAttribute("LoginConfigurations", IsNullable = false)]
  public class ImportedLoginConfigurationsXml
  {
    [XmlElement]
    public List<LoginConfiguration> LoginConfiguration { get; set; }

    public static ImportedLoginConfigurationsXml ReadFrom(Stream stream)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        ms.Seek(0, System.IO.SeekOrigin.Begin);
        // The stream must support seeking and Length, since it is rewound and sized before it is
        // read.
        stream.Seek(0, SeekOrigin.Begin);
        byte[] bytes = new byte[stream.Length];
        stream.Read(bytes, 0, (int)stream.Length);
        ms.Write(bytes, 0, (int)stream.Length);

        XmlSerializer serializer = new XmlSerializer(typeof(ImportedLoginConfigurationsXml));

        using (MemoryStream memstm = new MemoryStream(ms.ToArray()))
        using (XmlReader reader = XmlReader.Create(memstm, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
        {
          ImportedLoginConfigurationsXml obj = (ImportedLoginConfigurationsXml)serializer.Deserialize(reader);

          return obj;
        }

      }
    }
  }

  public class EmptyConfigurationNameException : System.Exception { }
}
