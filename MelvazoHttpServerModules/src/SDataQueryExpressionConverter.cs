/*
 * Turns a parsed query tree into SQL condition text by recursive descent. Convert picks a handler
 * by node type, and each handler converts its children by calling Convert again before wrapping
 * the results in SQL syntax. Bare identifiers and member accesses are resolved through the
 * SDataModelConverter given to the constructor, which is the only state and is shared by every
 * call, so its RootConfigName and Configs must be filled before converting. Literals are formatted
 * in place without the model. An unresolved name or unknown function comes back as null, which
 * turns into a NullReferenceException when it sits under a binary or between node; unknown node
 * types or operators throw NotImplementedException.
 */
using System;
using System.Linq;
using System.Text;

using HttpServer.SDATA.SDataQueryLanguage;

namespace Melvazo.HttpServer.Modules
{
    /// <summary>
    /// Walks a parsed query tree and emits SQL condition text, using the model converter to resolve
    /// names.
    /// </summary>
    public class SDataQueryExpressionConverter
    {
        #region Constructors

        /// <summary>
        /// The converter is stored as given with no null check, so a null argument only shows up at
        /// the first identifier or member access, as a NullReferenceException from the call on it.
        /// </summary>
        public SDataQueryExpressionConverter(SDataModelConverter modelConverter)
        {
            ModelConverter = modelConverter;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set only in the constructor, so an instance always resolves names through the same model
        /// converter; it holds a reference, so later changes to that converter's Configs or
        /// RootConfigName affect later conversions.
        /// </summary>
        private SDataModelConverter ModelConverter
        {
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// A null expression returns null; an unknown node type throws NotImplementedException.
        /// </summary>
        public string Convert(SDataQueryExpression expression)
        {
            if (expression == null)
            {
                return null;
            }
            else if (expression is SDataQueryUnaryOperation)
            {
                // Unary, binary, between and function nodes all recurse back into Convert for
                // their operands, so the recursion depth follows the nesting depth of the query.
                return ConvertQueryUnaryOperation(expression as SDataQueryUnaryOperation);
            }
            else if (expression is SDataQueryBinaryOperation)
            {
                return ConvertQueryBinaryOperation(expression as SDataQueryBinaryOperation);
            }
            else if (expression is SDataQueryBetween)
            {
                return ConvertQueryBetween(expression as SDataQueryBetween);
            }
            else if (expression is SDataQueryFunction)
            {
                return ConvertQueryFunction(expression as SDataQueryFunction);
            }
            else if (expression is SDataQueryIdentifier)
            {
                // Identifier and member-access nodes are the only ones that consult the model
                // converter; both can yield null when no config applies or the name is neither
                // mapped nor a plain identifier.
                return ConvertQueryIdentifier(expression as SDataQueryIdentifier);
            }
            else if (expression is SDataQueryMemberAccess)
            {
                return ConvertQueryMemberAccess(expression as SDataQueryMemberAccess);
            }
            else if (expression is SDataQueryLiteralString)
            {
                // The four literal kinds are formatted here alone, without the model, each by its
                // own rule below.
                return ConvertQueryLiteralString(expression as SDataQueryLiteralString);
            }
            else if (expression is SDataQueryLiteralInteger)
            {
                return ConvertQueryLiteralInteger(expression as SDataQueryLiteralInteger);
            }
            else if (expression is SDataQueryLiteralDecimal)
            {
                return ConvertQueryLiteralDecimal(expression as SDataQueryLiteralDecimal);
            }
            else if (expression is SDataQueryLiteralDate)
            {
                return ConvertQueryLiteralDate(expression as SDataQueryLiteralDate);
            }
            else
            {
                // throw exception
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Only Not and Minus are handled; any other unary operator throws NotImplementedException.
        /// </summary>
        private string ConvertQueryUnaryOperation(SDataQueryUnaryOperation expression)
        {
            if (expression.Operator == UnaryOperator.Not) // not
            {
                // The operand is not parenthesized here; binary operands already add their own
                // brackets.
                return String.Format("NOT {0}", Convert(expression.Expression));
            }
            else if (expression.Operator == UnaryOperator.Minus) // - (signe -)
            {
                // The operand text follows a minus and a space, so the literal 5 gives "- 5" and a
                // column price gives "- price".
                return String.Format("- {0}", Convert(expression.Expression));
            }
            else
            {
                // throw exception
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Both sides are converted first so an unresolved name fails before any text is built.
        /// </summary>
        private string ConvertQueryBinaryOperation(SDataQueryBinaryOperation expression)
        {
            // Left is converted before right, so an exception thrown inside the left subtree stops
            // the conversion before the right subtree is visited.
            string left = Convert(expression.Left);
            string right = Convert(expression.Right);

            // A null side, for example an unmapped field, throws instead of emitting text such as
            // "( = 5)".
            if (left == null || right == null)
            {
                // throw exception
                throw new NullReferenceException();
            }

            if (expression.Operator == BinaryOperator.And) // and
            {
                // Every binary result is wrapped in parentheses, so nesting keeps its precedence;
                // a AND (b OR c) becomes "(a AND (b OR c))".
                return String.Format("({0} AND {1})", left, right);
            }
            else if (expression.Operator == BinaryOperator.Or) // or
            {
                return String.Format("({0} OR {1})", left, right);
            }
            else if (expression.Operator == BinaryOperator.Eq) // =
            {
                // With a config mapping price to p.Price, the query price eq 5 gives "(p.Price =
                // 5)".
                return String.Format("({0} = {1})", left, right);
            }
            else if (expression.Operator == BinaryOperator.Ge) // >=
            {
                return String.Format("({0} >= {1})", left, right);
            }
            else if (expression.Operator == BinaryOperator.Gt) // >
            {
                return String.Format("({0} > {1})", left, right);
            }
            else if (expression.Operator == BinaryOperator.Le) // <=
            {
                return String.Format("({0} <= {1})", left, right);
            }
            else if (expression.Operator == BinaryOperator.Lt) // <
            {
                return String.Format("({0} < {1})", left, right);
            }
            else if (expression.Operator == BinaryOperator.Ne) // <>
            {
                // The not-equal operator is written in the SQL form <>.
                return String.Format("({0} <> {1})", left, right);
            }
            else if (expression.Operator == BinaryOperator.Like) // like
            {
                // The right side is emitted as converted, so any wildcards come from the literal
                // itself: name like 'A%' gives "(name LIKE 'A%')".
                return String.Format("({0} LIKE {1})", left, right);
            }
            else
            {
                // throw exception
                throw new NotImplementedException();
            }
        }

        private string ConvertQueryBetween(SDataQueryBetween expression)
        {
            // Value, lower bound and upper bound are converted in that order before the null
            // check; age between 18 and 65 gives "(age BETWEEN 18 AND 65)".
            string value = Convert(expression.Expression);
            string lowerBound = Convert(expression.LowerBound);
            string upperBound = Convert(expression.UpperBound);

            // Same rule as binary operations: any null part aborts the conversion.
            if (value == null || lowerBound == null || upperBound == null)
            {
                // throw exception
                throw new NullReferenceException();
            }

            return String.Format("({0} BETWEEN {1} AND {2})", value, lowerBound, upperBound);
        }

        /// <summary>
        /// Unknown function names return null, which makes an enclosing binary or between
        /// conversion throw.
        /// </summary>
        private string ConvertQueryFunction(SDataQueryFunction expression)
        {
            // The switch compares names with exact case, so "Concat" or "UPPER" falls to the
            // default branch and yields null.
            string name = expression.Name;
            switch (name)
            {
                case "concat": // string function
                case "left":
                case "right":
                case "substring":
                case "lower":
                case "upper":
                case "replace":
                case "length":
                case "locate":
                case "lpad":
                case "rpad":
                case "trim":
                case "ascii":
                case "char":
                    // The function name is matched a second time inside each group converter,
                    // which chooses the SQL spelling and argument count.
                    return ConvertQueryStringFunction(expression);

                case "abs": // numeric function
                case "sign":
                case "round":
                case "trunc":
                case "floor":
                case "ceil":
                case "pow":
                    return ConvertQueryNumericFunction(expression);

                case "currentDate": // date function
                case "currentTime":
                case "currentTimestamp":
                case "year":
                case "month":
                case "day":
                case "hour":
                case "minute":
                case "second":
                case "millisecond":
                case "dateAdd":
                case "dateSub":
                case "timestampAdd":
                case "timestampSub":
                    return ConvertQueryDateFunction(expression);
                default:
                    return null;
            }
        }

        private string ConvertQueryStringFunction(SDataQueryFunction expression)
        {
            string name = expression.Name;
            switch (name)
            {
                case "concat":
                    StringBuilder sb = new StringBuilder();
                    // Arguments are joined with commas and the trailing comma trimmed; three
                    // arguments x, y, z give "CONCAT(x,y,z)".
                    expression.Arguments.ForEach(a => sb.Append(Convert(a) + ","));
                    // TrimEnd removes only the trailing commas, so with no arguments the result is
                    // "CONCAT()".
                    string arguments = sb.ToString().TrimEnd(new char[] { ',' });
                    return String.Format("CONCAT({0})", arguments);

                case "left":
                    // Arguments are indexed directly, so too few arguments throw
                    // ArgumentOutOfRangeException.
                    return String.Format("LEFT({0}, {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]));

                case "right":
                    return String.Format("RIGHT({0}, {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]));

                case "substring":
                    // The start position and length are written as given, with no change to their
                    // numbering.
                    return String.Format("SUBSTRING({0}, {1}, {2})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]), Convert(expression.Arguments[2]));

                case "lower":
                    return String.Format("LOWER({0})", Convert(expression.Arguments[0]));

                case "upper":
                    return String.Format("UPPER({0})", Convert(expression.Arguments[0]));

                case "replace":
                    return String.Format("REPLACE({0}, {1}, {2})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]), Convert(expression.Arguments[2]));
                case "length":
                    return String.Format("LENGTH({0})", Convert(expression.Arguments[0]));

                case "locate":
                    // Arguments are emitted in the order the query gives them.
                    return String.Format("LOCATE({0}, {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]));

                case "lpad":
                    // Exactly three arguments keep the caller's pad text; with four or more the
                    // else branch runs and only the first two are used, and fewer than two throws
                    // ArgumentOutOfRangeException.
                    if (expression.Arguments.Count == 3)
                    {
                        return String.Format("LPAD({0}, {1}, {2})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]), Convert(expression.Arguments[2]));
                    }
                    else
                    {
                        // With only two arguments, the padding character defaults to a single
                        // space.
                        return String.Format("LPAD({0}, {1}, ' ')", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]));
                    }

                case "rpad":
                    // Same argument rule as lpad: exactly three keeps the pad text, otherwise a
                    // space is used.
                    if (expression.Arguments.Count == 3)
                    {
                        return String.Format("RPAD({0}, {1}, {2})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]), Convert(expression.Arguments[2]));
                    }
                    else
                    {
                        return String.Format("RPAD({0}, {1}, ' ')", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]));
                    }

                case "trim":
                    return String.Format("TRIM({0})", Convert(expression.Arguments[0]));

                case "ascii":
                    return String.Format("ASCII({0})", Convert(expression.Arguments[0]));

                case "char":
                    return String.Format("CHAR({0})", Convert(expression.Arguments[0]));
                default:
                    return null;
            }
        }

        private string ConvertQueryNumericFunction(SDataQueryFunction expression)
        {
            string name = expression.Name;
            switch (name)
            {
                case "abs":
                    return string.Format("ABS({0})", Convert(expression.Arguments[0]));

                case "sign":
                    return string.Format("SIGN({0})", Convert(expression.Arguments[0]));

                case "round":
                    // Exactly two arguments keep the precision; three or more fall to the
                    // one-argument form and drop all but the first.
                    if (expression.Arguments.Count == 2)
                    {
                        return string.Format("ROUND({0}, {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]));
                    }
                    else
                    {
                        // With one argument no precision is passed.
                        return string.Format("ROUND({0})", Convert(expression.Arguments[0]));
                    }

                case "trunc":
                    // Same count rule as round: exactly two arguments keep the second, any other
                    // count keeps only the first.
                    if (expression.Arguments.Count == 2)
                    {
                        return string.Format("TRUNC({0}, {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]));
                    }
                    else
                    {
                        return string.Format("TRUNC({0})", Convert(expression.Arguments[0]));
                    }

                case "floor":
                    return string.Format("FLOOR({0})", Convert(expression.Arguments[0]));

                case "ceil":
                    // ceil is emitted under the name CEILING.
                    return string.Format("CEILING({0})", Convert(expression.Arguments[0]));

                case "pow":
                    // Both arguments are required: base first, then exponent, so pow(2, 3) gives
                    // "POW(2, 3)".
                    return string.Format("POW({0}, {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1]));
                default:
                    return null;
            }
        }

        private string ConvertQueryDateFunction(SDataQueryFunction expression)
        {
            string name = expression.Name;
            switch (name)
            {
                // The three current-value functions read no arguments, so any given in the query
                // are ignored.
                case "currentDate":
                    // Style 101 gives the ten characters mm/dd/yyyy.
                    return "CONVERT(VARCHAR(10),GETDATE(),101)"; // date seulement

                case "currentTime":
                    // Style 108 gives the eight characters hh:mm:ss.
                    return "CONVERT(VARCHAR(8),GETDATE(),108)"; // heure, minutes et secondes seulement

                case "currentTimestamp":
                    return "CURRENT_TIMESTAMP";

                case "year":
                    return string.Format("YEAR({0})", Convert(expression.Arguments[0]));

                case "month":
                    return string.Format("MONTH({0})", Convert(expression.Arguments[0]));

                case "day":
                    return string.Format("DAY({0})", Convert(expression.Arguments[0]));

                case "hour":
                    // Hour, minute, second and millisecond are read with DatePart and the matching
                    // unit name; year, month and day use their own one-argument functions.
                    return string.Format("DatePart(Hour, {0})", Convert(expression.Arguments[0]));

                case "minute":
                    return string.Format("DatePart(Minute, {0})", Convert(expression.Arguments[0]));

                case "second":
                    return string.Format("DatePart(Second, {0})", Convert(expression.Arguments[0]));

                case "millisecond":
                    return string.Format("DatePart(MILLISECOND, {0})", Convert(expression.Arguments[0]));

                case "dateAdd":
                    // The first argument is the day count and the second the date, as DATEADD(DAY,
                    // n, date) expects.
                    return string.Format("DATEADD(DAY, {0}, {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1])); // date time + quantité ajouté en nombre de jour

                case "dateSub":
                    // The day count is negated inside parentheses so the whole converted argument
                    // is subtracted: a count of 3 gives "DATEADD(DAY, -(3), d)".
                    return string.Format("DATEADD(DAY, -({0}), {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1])); // date time - quantité en nombre de jours

                case "timestampAdd":
                    // The count is in milliseconds, so 1500 adds one and a half seconds to the
                    // date.
                    return string.Format("DATEADD(MILLISECOND, {0}, {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1])); // date time + quantité en nombre de millisecondes

                case "timestampSub":
                    // Negated the same way as dateSub, but in milliseconds.
                    return string.Format("DATEADD(MILLISECOND, -({0}), {1})", Convert(expression.Arguments[0]), Convert(expression.Arguments[1])); // date time - quantité en nombre de millisecondes

                default:
                    return null;
            }
        }

        private string ConvertQueryMemberAccess(SDataQueryMemberAccess expression)
        {
            // Returns null when the receiver has no config, or when the member is unmapped and is
            // not a plain identifier.
            return ModelConverter.ConvertQueryMemberAccess(expression);
        }

        private string ConvertQueryIdentifier(SDataQueryIdentifier expression)
        {
            // Resolved against the root config only; returns null when RootConfigName is unset or
            // has no config.
            return ModelConverter.ConvertQueryIdentifier(expression);
        }

        private string ConvertQueryLiteralString(SDataQueryLiteralString expression)
        {
            // Single quotes are doubled so the value stays inside one literal: O'Brien becomes
            // 'O''Brien'. A null value gives ''.
            return String.Format("'{0}'", expression.Value == null ? null : expression.Value.Replace("'", "''"));
        }

        private string ConvertQueryLiteralInteger(SDataQueryLiteralInteger expression)
        {
            // Written with the current culture's default formatting.
            return String.Format("{0}", expression.Value);
        }

        private string ConvertQueryLiteralDecimal(SDataQueryLiteralDecimal expression)
        {
            // Written with a point, whatever the current culture.
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", expression.Value);
        }

        /// <summary>
        /// Only hour, minute and second decide the form; 2024-03-05 at 00:00:01 is not midnight and
        /// gives '5/3/2024 0:0:1'.
        /// </summary>
        private string ConvertQueryLiteralDate(SDataQueryLiteralDate expression)
        {
            // Midnight is treated as date only; 2024-03-05 00:00:00 becomes '5/3/2024' with no
            // zero padding.
            if (expression.Hour == 0 && expression.Minute == 0 && expression.Second == 0)
            {
                return String.Format("'{2}/{1}/{0}'", expression.Year, expression.Month, expression.Day);
            }
            else
            {
                // Fields appear in day/month/year order, then hour:minute:second with no zero
                // padding.
                return String.Format("'{2}/{1}/{0} {3}:{4}:{5}'", expression.Year, expression.Month, expression.Day, expression.Hour, expression.Minute, expression.Second);
            }
        }



        #endregion
    }
}
