/*
 * Tests Card objects built from a three-field sales-line page with a two-field key, filled from a
 * DataItem through Data.CreateCard. They check that a versioned record key is cut down to its
 * record id, so two versions of one record compare and hash alike. They check that key filters and
 * keys keep the stored values after an edit, and that a clone can be edited without touching its
 * source. They also check that an empty required field holds back AreAllRequiredItemsFilled.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Model;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.Model.Configuration;
using Xunit;

namespace AldeLin.Tests
{
    using Card = AldeLin.Card.Card;

    public class CardTests
    {
        // Page and fields built as SchemaHandler does; the record as DataParser and Data.CreateCard make it.
        private static Card CreateCard(string key, string documentNo, string lineNo, string description)
        {
            var page = new Page(new AldeLinPage { Name = "Sales_Line", TypeName = "Card" });
            foreach (var field in new[]
            {
                new Field { Name = "Document_No", Type = FieldType.Code, IsKeyField = true, AllRelations = new Dictionary<int, Relation>() },
                new Field { Name = "Line_No", Type = FieldType.Integer, IsKeyField = true, AllRelations = new Dictionary<int, Relation>() },
                new Field { Name = "Description", Type = FieldType.Text, IsVisible = true, IsRequiredForInsert = true, AllRelations = new Dictionary<int, Relation>() },
            })
            {
                // Index is set to the count before AddField, so the fields get 0, 1 and 2, the
                // positions the values are written to below.
                field.Index = page.Fields.Count;
                page.AddField(field);
            }
            var dataItem = new DataItem(key, page.Fields.Count);
            dataItem.Values[0] = documentNo;
            dataItem.Values[1] = lineNo;
            dataItem.Values[2] = description;
            return new Data().CreateCard(dataItem, page, page, null, false, false);
        }

        [Fact]
        public void RemoveVersionFromKey_KeepsOnlyTheRecordIdOfAVersionedKey()
        {
            const string recordId = "24;GwAAAAJ7/0MAMAAwADAAMQ==";
            // The appended version part is cut off, leaving recordId; a key with no such part
            // comes back unchanged.
            Assert.Equal(recordId, Card.RemoveVersionFromKey(recordId + "8;16542760;"));
            Assert.Equal("Customer;C0001", Card.RemoveVersionFromKey("Customer;C0001"));

            var before = CreateCard(recordId + "8;16542760;", "SO1001", "10000", "Bolt");
            var after = CreateCard(recordId + "8;16542799;", "SO1001", "10000", "Bolt");
            // The two keys differ only in the version part, so equal UnifiedCardIds and hashes
            // show that the version plays no part in a card's identity.
            Assert.True(before.UnifiedCardId == after.UnifiedCardId);
            Assert.Equal(before.UnifiedCardId.GetHashCode(), after.UnifiedCardId.GetHashCode());
        }

        [Fact]
        public void GetFilters_GivesTheStoredTwoFieldKey()
        {
            var card = CreateCard("K1", "SO1001", "10000", "Bolt");
            card.GetCardItemByField("Line_No").SetTextReal("20000");

            var filters = card.GetFilters();

            Assert.Equal(new[] { "Document_No", "Line_No" }, filters.Select(f => f.Field.Name));
            // Line_No was edited to 20000, yet the filter and GetKeys still give 10000, the value
            // the record was stored with.
            Assert.Equal(new[] { "SO1001", "10000" }, filters.Select(f => f.FieldValue.GetReal()));
            Assert.Equal(new[] { "SO1001", "10000" }, card.GetKeys());
        }

        [Fact]
        public void Clone_EditsDoNotReachTheSourceCard()
        {
            var card = CreateCard("K1", "SO1001", "10000", "Bolt");
            var clone = card.Clone();

            clone.GetCardItemByField("Description").SetTextReal("Nut");
            clone.ReplaceKey("K2");

            // Checking the value, the modified list and the key shows that the clone shares
            // neither its items nor its key with the source.
            Assert.Equal("Bolt", card.GetCardItemByField("Description").ValueModified.GetReal());
            Assert.Empty(card.GetModifiedItems());
            Assert.Equal("K1", card.Key);
        }

        [Fact]
        public void AreAllRequiredItemsFilled_FalseWhileARequiredItemIsEmpty()
        {
            var card = CreateCard("", "SO1001", "10000", "");
            Assert.False(card.AreAllRequiredItemsFilled(true));

            card.GetCardItemByField("Description").SetTextReal("Bolt");
            Assert.True(card.AreAllRequiredItemsFilled(true));
        }
    }
}
