/*
 * Holds a typed field value either as a single RealObject or as a parsed filter expression, and
 * converts it to and from string forms through abstract hooks that subclasses implement. The Set
 * methods feed SetRealObject. It clears any stored expression, then either converts the string
 * directly or, for filters, tries comparison, between and or parsing in that order as the subclass
 * flags allow. Each value inside an expression is a separate field value built by a Create hook.
 * The Get methods go through GetStringWithExpression, and equality and hashing compare the real
 * string form.
 */
using AldeLin.Database;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AldeLin.Card.FieldValues
{
    /// <summary>
    /// Describes a field value. Can contain an expression. For expression handling, use the generic class.
    /// </summary>
    public abstract class FieldValueBase<T> : IFieldValue, IEquatable<IFieldValue>
    {
        /// <summary>
        /// Static in a generic class, so there is one parser per closed T; SetRealObject creates it
        /// on first filter use and then reuses it.
        /// </summary>
        private static ExpressionParser __ExpressionParser;
        /// <summary>
        /// Passed to the parser and to ExpressionParser.ReplaceSpaces; TrimIfApostrophed also
        /// changes spacing in GetStringWithExpression.
        /// </summary>
        public abstract SpaceRemovingType SpaceRemovingNeededDuringOperationParsing { get; }
        /// <summary>
        /// These four flags gate each parsing stage in SetRealObject; the third argument to
        /// ParseComparison is true only when EqualsComparison is on and Comparison is off.
        /// </summary>
        protected abstract bool ComparisonOperatorParsingNeeded { get; }
        protected abstract bool EqualsComparisonOperatorParsingNeeded { get; }
        protected abstract bool BeetwenOperatorParsingNeeded { get; }
        protected abstract bool OrOperatorParsingNeeded { get; }

        /// <summary>
        /// SetRealObject resets this to default(T) whenever it stores an expression, so a parse
        /// never leaves both set.
        /// </summary>
        public virtual T RealObject { get; set; }
        
        /// <summary>
        /// False for null and for the type's minimum; for example, a TextFieldValue holding "" has
        /// IsNull false but HasValue false.
        /// </summary>
        public bool HasValue
        {
            get { return !IsNull && !this.IsMinValue; }
        }
        public abstract bool IsMinValue { get; }
        protected abstract FieldValueBase<T> CloneWithExpression(IList<IExpressionPart> expressionOriginalCloned, IList<IExpressionPart> expressionProcessedCloned);
        protected abstract FieldValueBase<T> CloneWithRealObject();
        /// <summary>
        /// The ToObject hooks parse a string into T and the ObjectTo hooks format T; they apply to
        /// RealObject or to each value part of an expression.
        /// </summary>
        public abstract T RealToObject(string realValue);
        protected abstract T EditableToObject(string editableValue, bool isFilter);
        protected abstract T ServerFilterToObject(string serverFilterValue);
        protected abstract string ObjectToRealValue(T realObject, bool returnNull);
        protected abstract string ObjectToEditable(T realObject);
        protected abstract string ObjectToVisible(T realObject, bool withoutNewLines);
        protected abstract string ObjectToServerFilter(T realObject, bool isReport, bool isFilter);
        public abstract void SetToMinValue();
        /// <summary>
        /// Create hooks build a separate field value for one value inside a filter expression.
        /// </summary>
        protected abstract FieldValueBase<T> CreateByEditable(string editableValue);
        protected abstract FieldValueBase<T> CreateByServerFilter(string serverFilterValue);
        protected abstract FieldValueBase<T> CreateByReal(string realValue);

        /// <summary>
        /// A stored expression makes this false even though RealObject is default(T) then.
        /// </summary>
        public virtual bool IsNull
        {
            get
            {
                return ExpressionOriginal == null && RealObject == null;
            }
        }

        public virtual bool IsFilled
        {
            get { return !IsNull; }
        }

        /// <summary>
        /// True exactly when ExpressionOriginal is set, which happens through the expression
        /// constructor or a successful parse in SetRealObject.
        /// </summary>
        public bool ContainsOperator
        {
            get 
            {
                return ExpressionOriginal != null;
            }
        }

        /// <summary>
        /// When true, GetVisible shows the not-available resource text for a null value unless
        /// showEmptyIsNull is set.
        /// </summary>
        public virtual bool IsNotAvailableVisibleValueEnabled
        {
            get { return true; }
        }

        /// <summary>
        /// Parts in the order written, used to rebuild strings. ExpressionProcessed restates the
        /// same filter with parameterless parts added; for values A and B joined by or, it holds
        /// [part, =, A, |, part, =, B].
        /// </summary>
        public IList<IExpressionPart> ExpressionOriginal { get; protected set; }

        public IList<IExpressionPart> ExpressionProcessed { get; protected set; }

        public bool IsOrExpression
        {
            get
            {
                if (ContainsOperator)
                {
                    return this.ExpressionOriginal.Any(ep => ep.Type == ExpressionPartType.Operator && ep.OperatorType == OperatorType.Or);
                }
                else
                {
                    return false;
                }
            }
        }

        public bool IsBeetweenExpression
        {
            get
            {
                if (ContainsOperator)
                {
                    return this.ExpressionOriginal.Any(ep => ep.Type == ExpressionPartType.Operator && ep.OperatorType == OperatorType.Between);
                }
                else
                {
                    return false;
                }
            }
        }

        public FieldValueBase()
        {
        }

        /// <summary>
        /// Stores the lists as given, without copying; Clone passes freshly built lists.
        /// </summary>
        public FieldValueBase(IList<IExpressionPart> expressionOriginal, IList<IExpressionPart> expressionProcessed)
        {
            this.ExpressionOriginal = expressionOriginal;
            this.ExpressionProcessed = expressionProcessed;
        }

        /// <summary>
        /// Calls Clone on every part of each list separately, so a part object that both lists
        /// share is cloned twice. The subclass then builds the instance; without an expression,
        /// only RealObject is carried over.
        /// </summary>
        public IFieldValue Clone()
        {
            if (this.ContainsOperator)
            {
                IList<IExpressionPart> expressionOriginalCloned = new List<IExpressionPart>();
                IList<IExpressionPart> expressionProcessedCloned = new List<IExpressionPart>();

                foreach (IExpressionPart expressionPart in this.ExpressionOriginal)
                {
                    expressionOriginalCloned.Add(expressionPart.Clone());
                }
                foreach (IExpressionPart expressionPart in this.ExpressionProcessed)
                {
                    expressionProcessedCloned.Add(expressionPart.Clone());
                }

                return CloneWithExpression(expressionOriginalCloned, expressionProcessedCloned);
            }
            else
            {
                return CloneWithRealObject();
            }
        }

        public string GetServerFilter(bool isReport, bool isFilter)
        {
            return GetStringWithExpression(realObject => ObjectToServerFilter(realObject, isReport, isFilter));
        }

        public string GetEditable()
        {
            return GetStringWithExpression(realObject => ObjectToEditable(realObject));
        }

        /// <summary>
        /// A null value, or a wrapper whose IsNull is true, never reaches ObjectToVisible. It shows
        /// the not-available text when showEmptyIsNull is false and
        /// IsNotAvailableVisibleValueEnabled is true, and an empty string otherwise.
        /// </summary>
        public string GetVisible(bool withoutNewLines, bool showEmptyIsNull)
        {
            return GetStringWithExpression(realObject => realObject == null
                                                        || (realObject is IRealObjectWrapper && ((IRealObjectWrapper)realObject).IsNull)
                                                        ? (!showEmptyIsNull && IsNotAvailableVisibleValueEnabled
                                                            ? Resources.Strings.Strings.NOT_AVAILABLE
                                                            : string.Empty)
                                                        : ObjectToVisible(realObject, withoutNewLines));
        }

        public string GetReal()
        {
            return GetStringWithExpression(realObject => ObjectToRealValue(realObject, false));
        }

        /// <summary>
        /// Unlike GetReal, passes returnNull true, so an unset value gives null rather than "",
        /// which lets equality tell the two apart.
        /// </summary>
        public string GetRealNullable()
        {
            return GetStringWithExpression(realObject => ObjectToRealValue(realObject, true));
        }

        /// <summary>
        /// Without an expression, formats RealObject. With one, walks ExpressionOriginal and joins
        /// each formatted value with the OriginalOperator text, adding a space beside an operator
        /// only where the adjacent value needs one.
        /// </summary>
        private string GetStringWithExpression(Func<T, string> stringCreatorFunc)
        {
            if (!this.ContainsOperator)
            {
                return stringCreatorFunc(RealObject);
            }
            else
            {
                ExpressionPartType? lastPartType = null;
                bool isSpaceRemovingNeeded = false;
                StringBuilder sb = new StringBuilder();
                // Every part must be an ExpressionPart<T>, as SetRealObject builds them; the
                // foreach cast throws InvalidCastException otherwise.
                foreach (ExpressionPart<T> expressionPart in this.ExpressionOriginal)
                {
                    if (expressionPart.Type == ExpressionPartType.Value)
                    {
                        string value = stringCreatorFunc(expressionPart.FieldValue.RealObject);
                        // Spacing applies in every mode except TrimIfApostrophed, and in that mode
                        // only to an apostrophe-surrounded value. For example, A and B joined by
                        // "|" give "A | B" with spacing and "A|B" without.
                        isSpaceRemovingNeeded = this.SpaceRemovingNeededDuringOperationParsing != SpaceRemovingType.TrimIfApostrophed
                                                || ExpressionParser.IsSourroundedWithApostrophes(value);

                        if (lastPartType.HasValue && lastPartType.Value == ExpressionPartType.Operator && isSpaceRemovingNeeded)
                        {
                            sb.Append(" ");
                        }
                        sb.Append(value);
                    }
                    else if (expressionPart.Type == ExpressionPartType.Operator)
                    {
                        // The preceding value decides the space before the operator; clearing the
                        // flag afterwards lets the next value decide its own leading space.
                        if (isSpaceRemovingNeeded)
                        {
                            sb.Append(" ");
                        }
                        sb.Append(expressionPart.OriginalOperator);
                        isSpaceRemovingNeeded = false;
                    }
                    else
                    {
                        // Any other part type clears the flag, so no space precedes a following
                        // operator.
                        isSpaceRemovingNeeded = false;
                    }
                    lastPartType = expressionPart.Type;
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// isFilter false converts the whole string as one value; true lets it be parsed as a
        /// filter expression.
        /// </summary>
        public void SetReal(string realValue, bool isFilter)
        {
            SetRealObject(realValue, isFilter,
                value => RealToObject(value),
                value => CreateByReal(value));
        }



        public void SetEditable(string editableValue, bool isFilter)
        {
            SetRealObject(editableValue, isFilter,
                value => EditableToObject(value, isFilter),
                value => CreateByEditable(value));
        }

        public void SetServerFilter(string serverFilterValue)
        {
            // Server filter text is always treated as a filter.
            SetRealObject(serverFilterValue, true,
                value => ServerFilterToObject(value),
                value => CreateByServerFilter(value));
        }

        /// <summary>
        /// Clears both expression lists first. For non-filters, null becomes default(T) and any
        /// other string goes to toRealObject. For filters, the comparison, between and or stages
        /// run in that order; the first that matches stores an expression and returns, and if none
        /// matches, the space-adjusted string is converted as a single value.
        /// </summary>
        private void SetRealObject(string value, bool isFilter, Func<string, T> toRealObject, Func<string, FieldValueBase<T>> createFunc)
        {
            this.ExpressionProcessed = null;
            this.ExpressionOriginal = null;

            if (!isFilter)
            {
                if (value == null)
                {
                    RealObject = default(T);
                }
                else
                {
                    RealObject = toRealObject(value);
                }
            }
            else
            {
                // Created on first filter use and then shared by every instance with the same T.
                if (__ExpressionParser == null)
                {
                    __ExpressionParser = new ExpressionParser();
                }

                if (this.ComparisonOperatorParsingNeeded || this.EqualsComparisonOperatorParsingNeeded)
                {
                    ComparisonParts comparisonParts = __ExpressionParser.ParseComparison(value, this.SpaceRemovingNeededDuringOperationParsing,
                                                                !this.ComparisonOperatorParsingNeeded && this.EqualsComparisonOperatorParsingNeeded);
                    if (comparisonParts != null)
                    {
                        // Reset because RealObject and a stored expression are not kept together.
                        RealObject = default(T);
                        // A matched comparison whose Value is null or empty is rejected with
                        // FormatException.
                        if (String.IsNullOrEmpty(comparisonParts.Value))
                        {
                            throw new FormatException();
                        }
                        else
                        {
                            try
                            {
                                this.ExpressionProcessed = new List<IExpressionPart>();
                                this.ExpressionOriginal = new List<IExpressionPart>();

                                ExpressionPart<T> originalOperatorExpressionPart = new ExpressionPart<T>(comparisonParts.Operator);
                                ExpressionPart<T> originalOperatorExpressionPartOriginal = new ExpressionPart<T>(comparisonParts.OperatorOriginal);
                                // createFunc parses the value through the subclass Create hook and
                                // can throw for bad input; the catch below clears both lists
                                // before rethrowing, so no partial expression remains.
                                ExpressionPart<T> originalValueExpressionPart = new ExpressionPart<T>(createFunc(comparisonParts.Value));
                                ExpressionPart<T> realObjectExpressionPart = new ExpressionPart<T>();

                                // ExpressionOriginal takes OperatorOriginal while
                                // ExpressionProcessed takes Operator. The value part object is
                                // shared by both lists, and ValueOperatorOrder decides whether the
                                // value comes before the operator.
                                if (comparisonParts.ValueOperatorOrder)
                                {
                                    ExpressionProcessed.Add(originalValueExpressionPart);
                                    ExpressionProcessed.Add(originalOperatorExpressionPart);
                                    ExpressionProcessed.Add(realObjectExpressionPart);

                                    ExpressionOriginal.Add(originalValueExpressionPart);
                                    ExpressionOriginal.Add(originalOperatorExpressionPartOriginal);
                                }
                                else
                                {
                                    ExpressionProcessed.Add(realObjectExpressionPart);
                                    ExpressionProcessed.Add(originalOperatorExpressionPart);
                                    ExpressionProcessed.Add(originalValueExpressionPart);

                                    ExpressionOriginal.Add(originalOperatorExpressionPartOriginal);
                                    ExpressionOriginal.Add(originalValueExpressionPart);
                                }
                            }
                            catch (Exception)
                            {
                                this.ExpressionProcessed = null;
                                this.ExpressionOriginal = null;
                                throw;
                            }
                        }
                        // Returning here skips the between and or stages once a comparison
                        // matched.
                        return;
                    }
                }

                if (this.BeetwenOperatorParsingNeeded)
                {
                    BetweenParts betweenParts = __ExpressionParser.ParseBetween(value, this.SpaceRemovingNeededDuringOperationParsing);

                    if (betweenParts != null)
                    {
                        RealObject = default(T);
                        this.ExpressionProcessed = new List<IExpressionPart>();
                        this.ExpressionOriginal = new List<IExpressionPart>();

                        try
                        {
                            ExpressionPart<T> originalMinExpressionPart = new ExpressionPart<T>(createFunc(betweenParts.MinValue));
                            ExpressionPart<T> originalMaxExpressionPart = new ExpressionPart<T>(createFunc(betweenParts.MaxValue));

                            // Restates the range as two bounds joined by And; for min 10 and max
                            // 20, this gives [part, >=, 10, And, part, <=, 20], while
                            // ExpressionOriginal keeps [10, .., 20].
                            this.ExpressionProcessed.Add(new ExpressionPart<T>());
                            this.ExpressionProcessed.Add(new ExpressionPart<T>(OperatorType.GreaterThenOrEqual));
                            this.ExpressionProcessed.Add(originalMinExpressionPart);
                            this.ExpressionProcessed.Add(new ExpressionPart<T>(OperatorType.And));
                            this.ExpressionProcessed.Add(new ExpressionPart<T>());
                            this.ExpressionProcessed.Add(new ExpressionPart<T>(OperatorType.LessThenOrEqual));
                            this.ExpressionProcessed.Add(originalMaxExpressionPart);

                            this.ExpressionOriginal.Add(originalMinExpressionPart);
                            this.ExpressionOriginal.Add(new ExpressionPart<T>(".."));
                            this.ExpressionOriginal.Add(originalMaxExpressionPart);
                        }
                        catch (Exception)
                        {
                            this.ExpressionProcessed = null;
                            this.ExpressionOriginal = null;
                            throw;
                        }
                        return;
                    }
                }

                if (this.OrOperatorParsingNeeded)
                {
                    OrOperatorParts orValues = __ExpressionParser.ParseOr(value, this.SpaceRemovingNeededDuringOperationParsing);

                    // An or match counts only when it holds at least one value.
                    if (orValues != null
                        && orValues.Values != null
                        && orValues.Values.Length > 0)
                    {
                        RealObject = default(T);
                        this.ExpressionProcessed = new List<IExpressionPart>();
                        this.ExpressionOriginal = new List<IExpressionPart>();

                        try
                        {
                            // Each value adds part, Equal and value to ExpressionProcessed, and a
                            // single "|" part object goes into both lists between values; for A, B
                            // and C, the original list is [A, |, B, |, C].
                            for (int i = 0; i < orValues.Values.Count(); i++)
                            {
                                string singleValue = orValues.Values[i];

                                ExpressionPart<T> originalExpressionPart = new ExpressionPart<T>(createFunc(singleValue));

                                this.ExpressionProcessed.Add(new ExpressionPart<T>());
                                this.ExpressionProcessed.Add(new ExpressionPart<T>(OperatorType.Equal));
                                this.ExpressionProcessed.Add(originalExpressionPart);

                                this.ExpressionOriginal.Add(originalExpressionPart);

                                if (i < orValues.Values.Count() - 1)
                                {
                                    ExpressionPart<T> orExpressionPart = new ExpressionPart<T>("|");
                                    this.ExpressionProcessed.Add(orExpressionPart);
                                    this.ExpressionOriginal.Add(orExpressionPart);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            this.ExpressionProcessed = null;
                            this.ExpressionOriginal = null;
                            throw;
                        }
                        return;
                    }
                }
                // No stage matched, or all are disabled: the string is space-adjusted using the
                // subclass mode and converted as one value.
                RealObject = toRealObject(ExpressionParser.ReplaceSpaces(value, SpaceRemovingNeededDuringOperationParsing));
            }
        }

        /// <summary>
        /// A null on either side falls to Object.Equals, so two nulls are equal and one null is
        /// not; otherwise the values compare by their real string form.
        /// </summary>
        public static bool operator ==(FieldValueBase<T> x, FieldValueBase<T> y)
        {
            if (((object)x == null) || ((object)y == null))
            {
                return Object.Equals(x, y);
            }

            if (Object.ReferenceEquals(x, y))
            {
                return true;
            }
            return IsEqual(x, y);
        }

        /// <summary>
        /// Compares GetRealNullable strings, so an unset value (null) differs from "", and a value
        /// with an expression compares by its rebuilt filter text.
        /// </summary>
        private static bool IsEqual(IFieldValue x, IFieldValue y)
        {
            string xStr = x.GetRealNullable();
            string yStr = y.GetRealNullable();

            if (xStr == null && yStr == null)
            {
                return true;
            }
            else if (xStr != null && yStr == null)
            {
                return false;
            }
            else if (xStr == null && yStr != null)
            {
                return false;
            }
            else
            {
                return xStr == yStr;
            }
        }

        public static bool operator !=(FieldValueBase<T> x, FieldValueBase<T> y)
        {
            return !(x == y);
        }

        /// <summary>
        /// Only a FieldValueBase&lt;T&gt; with the same T can be equal here; Equals(IFieldValue)
        /// below accepts any IFieldValue.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            else if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            FieldValueBase<T> other = obj as FieldValueBase<T>;
            if (other == null)
            {
                return false;
            }

            return this == other;
        }

        /// <summary>
        /// Compares across types by real string: a BooleanFieldValue holding true and a
        /// TextFieldValue holding "true" are equal here, but not through Equals(object).
        /// </summary>
        public virtual bool Equals(IFieldValue other)
        {
            if (other == null)
            {
                return false;
            }

            return IsEqual(this, other);
        }

        /// <summary>
        /// GetReal maps unset to "", so null and "" share a hash even though IsEqual keeps them
        /// apart; values that are equal still hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            string originalValue = GetReal();
            return originalValue == null ? 0 : originalValue.GetHashCode();
        }
        public override string ToString()
        {
            return GetReal();
        }
    }
}
