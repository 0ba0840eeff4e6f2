/*
 * Reads deleted-record entries from a SOAP body into DeletedCard objects holding the key, the
 * object ID and a list of primary-key values. Record_ID text such as "No.: 10000" is cut after the
 * first ": " and split into separate key values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.WebService.Parser
{
    // EXAMPLE
    //<Faults>
    //	<XMLDeletedRecords>
    //		<AldeLinDeletion>
    //			<Key>CUSTOMER;10000</Key>
    //			<Object_ID>18</Object_ID>
    //			<Record_ID>No.: 10000</Record_ID>
    //		</AldeLinDeletion>
    //		<AldeLinDeletion>
    //			<Key>CUSTOMER;20000</Key>
    //			<Object_ID>18</Object_ID>
    //			<Record_ID>No.: 20000</Record_ID>
    //		</AldeLinDeletion>
    //	</XMLDeletedRecords>
    //</Faults>

    public class DeletedCardsParser
    {
        private const string TAG_DC_KEY = "Key";
        private const string TAG_DC_OBJECT_ID = "Object_ID";
        private const string TAG_DC_KEYS = "Record_ID";
        public const string TAG_DC_PAGE = "AldeLinDeletion";

        /// <summary>
        /// Any failure after the body is read is rethrown as InvalidSOAPException, while a body
        /// that fails to parse throws from ParseBody directly.
        /// </summary>
        public AldeLin.Model.Configuration.DeletedCard[] Parse(string soap)
        {
            var deletedcards = new List<DeletedCard>();

            XElement body = ParserBase.ParseBody(soap);

            try
            {
                foreach (XElement item in ParserBase.GetResultElements(TAG_DC_PAGE, body))
                {
                    DeletedCard deletedcard = ParseDeletedCard(item);

                    if (deletedcards != null)
                    {
                        deletedcards.Add(deletedcard);
                    }
                }
                return deletedcards.ToArray();
            }
            catch (Exception ex)
            {
                throw new InvalidSOAPException(ex);
            }
        }

        private static DeletedCard ParseDeletedCard(XElement item)
        {
            string xmlNamespace = ParserBase.GetPageXMLNamespace(TAG_DC_PAGE);

            var deletedCard = new DeletedCard
            {
                Key        = (string)item.Element(XName.Get(TAG_DC_KEY, xmlNamespace)),
                ObjectId   = (string)item.Element(XName.Get(TAG_DC_OBJECT_ID, xmlNamespace)),
                Keys       = new List<string>()
            };

            // A missing Record_ID leaves Keys empty rather than null.
            if (item.Element(XName.Get(TAG_DC_KEYS, xmlNamespace)) == null)
            {
                return deletedCard;
            }

            string value = (string)item.Element(XName.Get(TAG_DC_KEYS, xmlNamespace));

            // Text starting with "#" is split at "#_#", and other text at commas.
            string del      = value.StartsWith("#") ? "#_#" : ",";
            int startIndex  = value.IndexOf(": ");
            // Text without ": " also leaves Keys empty.
            if (startIndex < 0)
            {
                return deletedCard;
            }

            // For the example "No.: 10000" the text after ": " is "10000", giving Keys ["10000"];
            // each part is trimmed, so "A, B" gives "A" and "B".
            string[] source = StringHelper.Split(value.Substring(startIndex + 2), del, false);
            foreach (string item2 in source)
            {
                string key = item2.Trim();
                deletedCard.Keys.Add(key);
            }

            return deletedCard;
        }    
    }
}
