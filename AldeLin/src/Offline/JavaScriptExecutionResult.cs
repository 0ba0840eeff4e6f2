/*
 * Maps the XML result of a script run onto objects: a Result root holding either a ChangeLogs
 * element of ChangeLog entries with a processed index, or Error text. JSExecutionResult is a plain
 * holder for the entries and indexes.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using AldeLin.Utils;

namespace AldeLin.Offline
{
    [XmlRoot("Result", IsNullable = false)]
    public class JavaScriptExecutionResultXml
    {
        public JSChangeLogItems ChangeLogs { get; set; }
        public string Error { get; set; }


        public static JavaScriptExecutionResultXml ReadFrom(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(JavaScriptExecutionResultXml));
            // Prohibiting DTDs makes a document that contains one throw instead of being
            // processed.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit };
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                return (JavaScriptExecutionResultXml)serializer.Deserialize(reader);
            }
        }
    }

    public class JSChangeLogItems
    {
        [XmlAttribute("processedIndex")]
        public int ProcessedIndex { get; set; }

        [XmlElement("ChangeLog")]
        public JSChangeLogItem[] Items { get; set; }
    }

    public class JSChangeLogItem
    {
        [XmlAttribute("type")]
        public JSChangeLogItemTypeEnum Type { get; set; }
        /// <summary>
        /// Missing int attributes such as cardId or parentCardId deserialize as 0.
        /// </summary>
        [XmlAttribute("cardId")]
        public int OfflineCardId { get; set; } 
        [XmlAttribute("pageName")]
        public string PageName { get; set; }
        [XmlAttribute("fieldName")]
        public string FieldName { get; set; }
        /// <summary>
        /// IsNullable lets these elements carry an explicit nil, which reads back as null rather
        /// than an empty string.
        /// </summary>
        [XmlElement("OriginalValue", IsNullable = true)]
        public string OriginalValue { get; set; }
        [XmlElement("NewValue", IsNullable = true)]
        public string NewValue { get; set; }
        [XmlAttribute("parentCardId")]
        public int ParentOfflineCardId { get; set; }
        [XmlAttribute("parentNAVKey")]
        public string ParentNAVKey { get; set; }
        [XmlAttribute("parentPageName")]
        public string ParentPageName { get; set; }
        [XmlAttribute("parentFieldName")]
        public string ParentFieldName { get; set; }
        [XmlAttribute("validate")]
        public bool Validate { get; set; }
        [XmlAttribute("processedIndex")]
        public int ProcessedIndex { get; set; }
        /// <summary>
        /// Without an attribute mapping, XmlSerializer reads this from a child element named
        /// IsInitial; absent means false.
        /// </summary>
        public bool IsInitial { get; set; }
        [XmlAttribute("id")]
        public string Id { get; set; }
    }

    public class JSExecutionResult
    {
        public int ProcessedIndex { get; set; }
        public int MaxProcessedIndex { get; set; }
        /// <summary>
        /// Public field with no initializer, so it is null until assigned.
        /// </summary>
        public IList<JSChangeLogItem> ChangeLogItems;
    }
}
