/*
 * Models a relation from a field to another page and classifies it by which references are set. A
 * relation with a related page and both code and description fields is a lookup; one with a
 * related page but neither field is a flow field, which is split by the related page's type into
 * list, card or report. Operations can be fetched by type, and ToString prints the number plus the
 * matching classifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AldeLin.Model.Configuration
{
    public class Relation
    {
        public int No { get; set; }
        public Page RelatedPage { get; set; }

        public Field RelatedPgCodeField { get; set; }
        public Field RelatedPgDescField { get; set; }
        public bool SkipForJavaScript { get; set; }
        public List<Filter> Filters { get; set; }
        public List<Condition> Conditions { get; set; }
        public List<Operation> Operations { get; set; }

        public bool Disabled { get; set; }


        /// <summary>
        /// If true, tapping on field will do a lookup
        /// </summary>
        public bool IsLookup
        {
            get
            {
                // All three references must be set. A relation with only one of the two fields is
                // neither a lookup nor a flow field.
                return RelatedPage != null && RelatedPgCodeField != null && RelatedPgDescField != null;
            }
        }

        /// <summary>
        /// If set field will have different code and description
        /// </summary>
        public bool IsLookupWithDifferentVisible
        {
            get
            {
                // Compares references, not names, so two distinct Field objects with the same name
                // still count as different.
                return IsLookup && (RelatedPgCodeField != RelatedPgDescField);
            }
        }

        /// <summary>
        /// Lookup is on card if RelatedPage has it's own Related table/page
        /// </summary>
        public bool IsLookupCard
        {
            get
            {
                // RelatedPage cannot be null here, because IsLookup is evaluated first and the &&
                // short-circuits.
                return IsLookup && RelatedPage.RelatedPage != null;
            }
        }

        public bool IsFlowField
        {
            get
            {
                return RelatedPage != null && RelatedPgCodeField == null && RelatedPgDescField == null;
            }
        }

        public bool IsFlowFieldList
        {
            get
            {
                // List is the catch-all: any related page type other than Card, OfflineCard or
                // Report counts as a list.
                return IsFlowField && RelatedPage.Type != PageType.Card && RelatedPage.Type != PageType.OfflineCard && RelatedPage.Type != PageType.Report;
            }
        }

        public bool IsFlowFieldCard
        {
            get
            {
                // OfflineCard is grouped with Card, so for a flow field the list, card and report
                // properties never hold at the same time.
                return IsFlowField && (RelatedPage.Type == PageType.Card || RelatedPage.Type == PageType.OfflineCard);
            }
        }

        public bool IsFlowFieldReport
        {
            get
            {
                return IsFlowField && RelatedPage.Type == PageType.Report;
            }
        }

        public IList<Operation> GetOperationsByType(OperationType type)
        {
            // A null Operations yields a new empty list, so callers can iterate the result without
            // a null check.
            if (Operations == null)
                return new List<Operation>{};

            return Operations.Where(op => op.Type == type).ToList();
        }
        
        public IList<Operation> GetOperationsByTypes(List<OperationType> types)
        {
            if (Operations == null)
                return new List<Operation>{};

            var rs = new List<Operation>{};
            // Results are grouped in the order of the types argument, and a type listed twice
            // yields its operations twice. A null types list throws.
            foreach (var type in types)
                rs.AddRange(Operations.Where(op => op.Type == type));

            return rs;
        }

        public override string ToString()
        {
            StringBuilder b = new StringBuilder();

            b.AppendFormat(" {0}:", No);
            b.AppendLine();

            if (RelatedPage != null)
            {
                b.AppendFormat(" Rel={0},", RelatedPage.Name);
                b.AppendLine();
            }

            // Lookup card is tested before plain lookup because every lookup card is also a
            // lookup, so only the more specific label is printed.
            if (IsLookupCard)
            {
                b.AppendFormat(" IsLookupCard,");
                b.AppendLine();                
            }
            else if (IsLookup)
            {
                b.AppendFormat(" IsLookup,");
                b.AppendLine();
            }

            // The specific flow-field kinds are tested before the generic one, and only the first
            // match is printed.
            if (IsFlowFieldCard)
            {
                b.AppendFormat(" IsFlowFieldCard,");
                b.AppendLine();
            }
            else if (IsFlowFieldList)
            {
                b.AppendFormat(" IsFlowFieldList,");
                b.AppendLine();
            }
            else if (IsFlowFieldReport)
            {
                b.AppendFormat(" IsFlowFieldReport,");
                b.AppendLine();
            }
            else if (IsFlowField)
            {
                b.AppendFormat(" IsFlowField,");
                b.AppendLine();
            }

            return b.ToString();
        }
    }
}
