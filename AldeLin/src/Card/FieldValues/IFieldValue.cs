/*
 * Field value contract, equatable with other field values, that converts between real, nullable
 * real, visible, editable and server-filter text and can be set from real, editable or
 * server-filter input. It can also hold an expression, kept both as processed and as original part
 * lists, with flags for operators, or-lists and between ranges.
 */
using System;
using System.Collections.Generic;
using AldeLin.Database;

namespace AldeLin.Card.FieldValues
{
    public interface IFieldValue : IEquatable<IFieldValue>
    {
        bool IsMinValue { get; }
        bool HasValue { get; }
        bool IsNull { get; }
        bool IsFilled { get; }

        bool ContainsOperator { get; }
        bool IsOrExpression { get; }
        bool IsBeetweenExpression { get; }

        SpaceRemovingType SpaceRemovingNeededDuringOperationParsing { get; }

        IList<IExpressionPart> ExpressionProcessed { get; }
        IList<IExpressionPart> ExpressionOriginal { get; }

        IFieldValue Clone();

        string GetServerFilter(bool isReport, bool isFilter);
        string GetVisible(bool withoutNewLines, bool showEmptyIsNull);
        string GetReal();
        string GetRealNullable();

        /// <summary>
        /// isFilter defaults to false, so a call that omits it sets a plain value; SetEditable has
        /// the same default.
        /// </summary>
        void SetReal(string realValue,bool isFilter = false);
        void SetServerFilter(string serverFilterValue);

        string GetEditable();
        void SetEditable(string editableValue,bool isFilter = false);

        void SetToMinValue();
    }
}
