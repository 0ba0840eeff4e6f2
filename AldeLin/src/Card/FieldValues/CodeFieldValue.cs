/*
 * Reuses all text handling from TextFieldValue and overrides only the clone and factory methods,
 * so copies and the value parts built during filter parsing are CodeFieldValue instances.
 * CreateByServerFilter is inherited, so parts parsed from a server filter are built as
 * TextFieldValue.
 */
using AldeLin.Database;
using System.Collections.Generic;

namespace AldeLin.Card.FieldValues
{
    /// <summary>
    /// Represents a NAV Code Field in our framework
    /// </summary>
    public class CodeFieldValue : TextFieldValue
    {
        public CodeFieldValue()
            : base()
        {
        }

        public CodeFieldValue(string realObject)
            : base(realObject)
        {
        }

        public CodeFieldValue(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed)
            : base(expressionOriginal, expressionProcessed)
        {
        }

        protected override FieldValueBase<string> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned)
        {
            return new CodeFieldValue(expressionOriginalCloned, expressionProcessedCloned);
        }

        protected override FieldValueBase<string> CloneWithRealObject()
        {
            return new CodeFieldValue(RealObject);
        }

        /// <summary>
        /// Called by SetRealObject for each value in a parsed filter; isFilter false keeps that
        /// value from being parsed again.
        /// </summary>
        protected override FieldValueBase<string> CreateByEditable(string editableValue)
        {
            CodeFieldValue tfv = new CodeFieldValue();
            tfv.SetEditable(editableValue, false);
            return tfv;
        }

        protected override FieldValueBase<string> CreateByReal(string realValue)
        {
            CodeFieldValue tfv = new CodeFieldValue();
            tfv.SetReal(realValue, false);
            return tfv;
        }
    }
}
