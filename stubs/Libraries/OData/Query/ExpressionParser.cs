// Stand-in for the URI expression parser of Microsoft.Data.OData (ODataLib v3), which no registry serves here:
// turns the text of $filter and $orderby (OData v3 syntax) into the semantic tree, resolving the property names
// through the element type of the model. Written from the OData v3 URI conventions and from the callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Edm;
using Microsoft.Data.OData.Query.SemanticAst;

namespace Microsoft.Data.OData.Query
{
    /// <summary>Parses $filter and $orderby expressions over the properties of one element type.</summary>
    internal class ExpressionParser
    {
        private static readonly Dictionary<string, BinaryOperatorKind> ComparisonOperators = new Dictionary<string, BinaryOperatorKind>
        {
            { "eq", BinaryOperatorKind.Equal }, { "ne", BinaryOperatorKind.NotEqual },
            { "gt", BinaryOperatorKind.GreaterThan }, { "ge", BinaryOperatorKind.GreaterThanOrEqual },
            { "lt", BinaryOperatorKind.LessThan }, { "le", BinaryOperatorKind.LessThanOrEqual }
        };

        private static readonly Dictionary<string, BinaryOperatorKind> AdditiveOperators = new Dictionary<string, BinaryOperatorKind>
        {
            { "add", BinaryOperatorKind.Add }, { "sub", BinaryOperatorKind.Subtract }
        };

        private static readonly Dictionary<string, BinaryOperatorKind> MultiplicativeOperators = new Dictionary<string, BinaryOperatorKind>
        {
            { "mul", BinaryOperatorKind.Multiply }, { "div", BinaryOperatorKind.Divide }, { "mod", BinaryOperatorKind.Modulo }
        };

        /// <summary>The numeric types from the narrowest to the widest.</summary>
        private static readonly Type[] NumericTypes =
        {
            typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        private readonly string text;

        private readonly IEdmStructuredType elementType;

        private int position;

        private TokenKind tokenKind;

        private int tokenStart;

        private string tokenText;

        private object tokenValue;

        private ExpressionParser(string text, IEdmStructuredType elementType)
        {
            this.text = text ?? string.Empty;
            this.elementType = elementType;
            this.NextToken();
        }

        private enum TokenKind
        {
            End,
            Identifier,
            Literal,
            OpenParen,
            CloseParen,
            Comma,
            Minus
        }

        /// <summary>Parses a $filter; the expression must be boolean.</summary>
        public static FilterClause ParseFilter(string text, IEdmStructuredType elementType)
        {
            var parser = new ExpressionParser(text, elementType);
            SingleValueNode expression = parser.ParseExpression();
            parser.ExpectEnd();

            Type type = GetClrType(expression);
            if (type != typeof(bool) && type != typeof(bool?))
            {
                throw new ODataException("The $filter expression must evaluate to a single boolean value.");
            }

            return new FilterClause(expression);
        }

        /// <summary>Parses an $orderby: expressions separated by commas, each optionally followed by asc or desc.</summary>
        public static OrderByClause ParseOrderBy(string text, IEdmStructuredType elementType)
        {
            var parser = new ExpressionParser(text, elementType);
            var items = new List<Tuple<SingleValueNode, OrderByDirection>>();

            while (true)
            {
                SingleValueNode expression = parser.ParseExpression();
                OrderByDirection direction = OrderByDirection.Ascending;

                if (parser.IsKeyword("asc"))
                {
                    parser.NextToken();
                }
                else if (parser.IsKeyword("desc"))
                {
                    direction = OrderByDirection.Descending;
                    parser.NextToken();
                }

                items.Add(Tuple.Create(expression, direction));

                if (parser.tokenKind != TokenKind.Comma)
                {
                    break;
                }

                parser.NextToken();
            }

            parser.ExpectEnd();

            OrderByClause clause = null;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                clause = new OrderByClause(clause, items[i].Item1, items[i].Item2);
            }

            return clause;
        }

        /// <summary>Gets the CLR type of a node's value, or null when unknown (the null literal).</summary>
        internal static Type GetClrType(SingleValueNode node)
        {
            var property = node as SingleValuePropertyAccessNode;
            if (property != null)
            {
                return property.Property.ClrProperty.PropertyType;
            }

            var constant = node as ConstantNode;
            if (constant != null)
            {
                return constant.Value == null ? null : constant.Value.GetType();
            }

            var convert = node as ConvertNode;
            if (convert != null)
            {
                var schemaType = convert.TypeReference.Definition as IEdmSchemaType;
                return schemaType != null ? schemaType.ClrType : GetClrType(convert.Source);
            }

            var binary = node as BinaryOperatorNode;
            if (binary != null)
            {
                return binary.OperatorKind >= BinaryOperatorKind.Add ? GetClrType(binary.Left) ?? GetClrType(binary.Right) : typeof(bool);
            }

            var unary = (UnaryOperatorNode)node;
            return unary.OperatorKind == UnaryOperatorKind.Not ? typeof(bool) : GetClrType(unary.Operand);
        }

        /// <summary>Gets the rank of a numeric type (nullable unwrapped) from narrow to wide, or -1.</summary>
        internal static int GetNumericRank(Type type)
        {
            return type == null ? -1 : Array.IndexOf(NumericTypes, Nullable.GetUnderlyingType(type) ?? type);
        }

        /// <summary>Parses the text of a datetimeoffset literal; a date without offset is UTC.</summary>
        internal static DateTimeOffset ParseDateTimeOffset(string value)
        {
            DateTimeOffset result;
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result))
            {
                throw new ODataException(string.Format(CultureInfo.InvariantCulture, "Unrecognized 'Edm.DateTimeOffset' literal '{0}'.", value));
            }

            return result;
        }

        /// <summary>Parses the text of a datetime literal; a date without offset is UTC.</summary>
        internal static DateTime ParseDateTime(string value)
        {
            DateTime result;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
            {
                throw new ODataException(string.Format(CultureInfo.InvariantCulture, "Unrecognized 'Edm.DateTime' literal '{0}'.", value));
            }

            return result;
        }

        /// <summary>Converts a constant to the type of the operand it is compared with.</summary>
        private static ConstantNode ConvertConstant(ConstantNode constant, Type target, BinaryOperatorKind kind)
        {
            Type type = Nullable.GetUnderlyingType(target) ?? target;
            object value = constant.Value;

            if (value == null || value.GetType() == type)
            {
                return constant;
            }

            int rank = GetNumericRank(value.GetType());
            if (rank >= 0 && GetNumericRank(type) >= 0 && rank > GetNumericRank(type))
            {
                // a wider constant stays as it is; the operand is widened when the expression is applied
                return constant;
            }

            try
            {
                if (type == typeof(DateTimeOffset))
                {
                    return new ConstantNode(value is DateTime
                        ? new DateTimeOffset(DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc))
                        : ParseDateTimeOffset((string)value));
                }

                if (type == typeof(DateTime))
                {
                    return new ConstantNode(value is DateTimeOffset ? ((DateTimeOffset)value).UtcDateTime : ParseDateTime((string)value));
                }

                if (type == typeof(Guid))
                {
                    return new ConstantNode(Guid.Parse((string)value));
                }

                if (type.IsEnum)
                {
                    return new ConstantNode(value is string ? Enum.Parse(type, (string)value) : Enum.ToObject(type, value));
                }

                if (value is IConvertible && (type.IsPrimitive || type == typeof(decimal)))
                {
                    return new ConstantNode(Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
            }

            throw new ODataException(string.Format(
                CultureInfo.InvariantCulture,
                "A binary operator with incompatible types was detected. Found operand types '{0}' and '{1}' for operator kind '{2}'.",
                type.Name,
                value.GetType().Name,
                kind));
        }

        private static BinaryOperatorNode MakeBinary(BinaryOperatorKind kind, SingleValueNode left, SingleValueNode right)
        {
            Type leftType = GetClrType(left);
            Type rightType = GetClrType(right);

            if (right is ConstantNode && !(left is ConstantNode) && leftType != null)
            {
                right = ConvertConstant((ConstantNode)right, leftType, kind);
            }
            else if (left is ConstantNode && !(right is ConstantNode) && rightType != null)
            {
                left = ConvertConstant((ConstantNode)left, rightType, kind);
            }

            return new BinaryOperatorNode(kind, left, right);
        }

        private SingleValueNode ParseExpression()
        {
            SingleValueNode left = this.ParseAnd();
            while (this.IsKeyword("or"))
            {
                this.NextToken();
                left = new BinaryOperatorNode(BinaryOperatorKind.Or, left, this.ParseAnd());
            }

            return left;
        }

        private SingleValueNode ParseAnd()
        {
            SingleValueNode left = this.ParseComparison();
            while (this.IsKeyword("and"))
            {
                this.NextToken();
                left = new BinaryOperatorNode(BinaryOperatorKind.And, left, this.ParseComparison());
            }

            return left;
        }

        private SingleValueNode ParseComparison()
        {
            return this.ParseBinary(ComparisonOperators, this.ParseAdditive);
        }

        private SingleValueNode ParseAdditive()
        {
            return this.ParseBinary(AdditiveOperators, this.ParseMultiplicative);
        }

        private SingleValueNode ParseMultiplicative()
        {
            return this.ParseBinary(MultiplicativeOperators, this.ParseUnary);
        }

        private SingleValueNode ParseBinary(Dictionary<string, BinaryOperatorKind> operators, Func<SingleValueNode> parseOperand)
        {
            SingleValueNode left = parseOperand();
            BinaryOperatorKind kind;
            while (this.tokenKind == TokenKind.Identifier && operators.TryGetValue(this.tokenText, out kind))
            {
                this.NextToken();
                left = MakeBinary(kind, left, parseOperand());
            }

            return left;
        }

        private SingleValueNode ParseUnary()
        {
            if (this.tokenKind == TokenKind.Minus)
            {
                this.NextToken();
                return new UnaryOperatorNode(UnaryOperatorKind.Negate, this.ParseUnary());
            }

            if (this.IsKeyword("not"))
            {
                this.NextToken();
                return new UnaryOperatorNode(UnaryOperatorKind.Not, this.ParseUnary());
            }

            return this.ParsePrimary();
        }

        private SingleValueNode ParsePrimary()
        {
            switch (this.tokenKind)
            {
                case TokenKind.OpenParen:
                    {
                        this.NextToken();
                        SingleValueNode expression = this.ParseExpression();
                        if (this.tokenKind != TokenKind.CloseParen)
                        {
                            throw this.SyntaxError();
                        }

                        this.NextToken();
                        return expression;
                    }

                case TokenKind.Literal:
                    {
                        var constant = new ConstantNode(this.tokenValue);
                        this.NextToken();
                        return constant;
                    }

                case TokenKind.Identifier:
                    {
                        string name = this.tokenText;
                        this.NextToken();
                        if (this.tokenKind == TokenKind.OpenParen)
                        {
                            // Any name followed by an open parenthesis is rejected as an unknown
                            // function. ODataLib v3 parses the built-in $filter functions, such as
                            // substringof, startswith, length, year, round, isof and cast, but
                            // this stub accepts none of them.
                            throw new ODataException(string.Format(CultureInfo.InvariantCulture, "An unknown function with name '{0}' was found.", name));
                        }

                        return new SingleValuePropertyAccessNode(this.FindProperty(name));
                    }

                default:
                    throw this.SyntaxError();
            }
        }

        private IEdmProperty FindProperty(string name)
        {
            // Only a structural property declared on the element type itself is found. NextToken
            // has no case for '/', so a path through a navigation or complex property, such as
            // A/B, gives a syntax error here. ODataLib v3 resolves such paths in $filter and
            // $orderby.
            IEdmProperty property = this.elementType == null ? null : this.elementType.FindProperty(name);
            if (property == null || property.PropertyKind != EdmPropertyKind.Structural)
            {
                throw new ODataException(string.Format(
                    CultureInfo.InvariantCulture,
                    "Could not find a property named '{0}' on type '{1}'.",
                    name,
                    this.elementType));
            }

            return property;
        }

        private bool IsKeyword(string keyword)
        {
            return this.tokenKind == TokenKind.Identifier && this.tokenText == keyword;
        }

        private void ExpectEnd()
        {
            if (this.tokenKind != TokenKind.End)
            {
                throw this.SyntaxError();
            }
        }

        private ODataException SyntaxError()
        {
            return new ODataException(string.Format(CultureInfo.InvariantCulture, "Syntax error at position {0} in '{1}'.", this.tokenStart, this.text));
        }

        private void NextToken()
        {
            while (this.position < this.text.Length && char.IsWhiteSpace(this.text[this.position]))
            {
                this.position++;
            }

            this.tokenStart = this.position;
            this.tokenValue = null;

            if (this.position == this.text.Length)
            {
                this.tokenKind = TokenKind.End;
                return;
            }

            char c = this.text[this.position];
            switch (c)
            {
                case '(':
                    this.SetPunctuation(TokenKind.OpenParen);
                    return;
                case ')':
                    this.SetPunctuation(TokenKind.CloseParen);
                    return;
                case ',':
                    this.SetPunctuation(TokenKind.Comma);
                    return;
                case '\'':
                    this.tokenKind = TokenKind.Literal;
                    this.tokenValue = this.ReadQuoted();
                    return;
            }

            if (char.IsDigit(c) || (c == '-' && this.position + 1 < this.text.Length && char.IsDigit(this.text[this.position + 1])))
            {
                this.tokenKind = TokenKind.Literal;
                this.tokenValue = this.ReadNumber();
                return;
            }

            if (c == '-')
            {
                this.SetPunctuation(TokenKind.Minus);
                return;
            }

            if (!char.IsLetter(c) && c != '_')
            {
                throw this.SyntaxError();
            }

            while (this.position < this.text.Length && (char.IsLetterOrDigit(this.text[this.position]) || this.text[this.position] == '_'))
            {
                this.position++;
            }

            this.tokenText = this.text.Substring(this.tokenStart, this.position - this.tokenStart);
            this.tokenKind = TokenKind.Literal;

            switch (this.tokenText)
            {
                case "true":
                    this.tokenValue = true;
                    return;
                case "false":
                    this.tokenValue = false;
                    return;
                case "null":
                    return;
            }

            if (this.position < this.text.Length && this.text[this.position] == '\'')
            {
                // This stub knows only the datetimeoffset, datetime and guid prefixes; every other
                // quoted prefix gives a syntax error. OData v3 also defines prefixed literals such
                // as binary'..', X'..' and time'..', which ODataLib v3 parses.
                switch (this.tokenText.ToLowerInvariant())
                {
                    case "datetimeoffset":
                        this.tokenValue = ParseDateTimeOffset(this.ReadQuoted());
                        return;
                    case "datetime":
                        this.tokenValue = ParseDateTime(this.ReadQuoted());
                        return;
                    case "guid":
                        Guid guid;
                        string guidText = this.ReadQuoted();
                        if (!Guid.TryParse(guidText, out guid))
                        {
                            throw new ODataException(string.Format(CultureInfo.InvariantCulture, "Unrecognized 'Edm.Guid' literal '{0}'.", guidText));
                        }

                        this.tokenValue = guid;
                        return;
                    default:
                        throw this.SyntaxError();
                }
            }

            this.tokenKind = TokenKind.Identifier;
        }

        private void SetPunctuation(TokenKind kind)
        {
            this.tokenKind = kind;
            this.position++;
        }

        /// <summary>Reads a quoted text at the position; two quotes stand for one.</summary>
        private string ReadQuoted()
        {
            var value = new System.Text.StringBuilder();
            this.position++;
            while (true)
            {
                if (this.position >= this.text.Length)
                {
                    throw new ODataException(string.Format(CultureInfo.InvariantCulture, "There is an unterminated string literal at position {0} in '{1}'.", this.tokenStart, this.text));
                }

                char c = this.text[this.position++];
                if (c == '\'')
                {
                    if (this.position < this.text.Length && this.text[this.position] == '\'')
                    {
                        this.position++;
                    }
                    else
                    {
                        return value.ToString();
                    }
                }

                value.Append(c);
            }
        }

        /// <summary>Reads a number: 10 (Int32, Int64 when larger), 10L, 1.5 and 1.5d (Double), 1.5m (Decimal).</summary>
        private object ReadNumber()
        {
            // This stub reads only digits, dots and one L, M or D suffix. An exponent such as 1E5
            // or 2.5e-3, or the f suffix of a Single literal such as 1.5f, is followed by a letter
            // and gives a syntax error. The OData v3 literal grammar allows both forms.
            this.position++;
            while (this.position < this.text.Length && (char.IsDigit(this.text[this.position]) || this.text[this.position] == '.'))
            {
                this.position++;
            }

            string number = this.text.Substring(this.tokenStart, this.position - this.tokenStart);
            char suffix = this.position < this.text.Length ? char.ToUpperInvariant(this.text[this.position]) : '\0';
            if (suffix == 'L' || suffix == 'M' || suffix == 'D')
            {
                this.position++;
            }

            if (this.position < this.text.Length && (char.IsLetterOrDigit(this.text[this.position]) || this.text[this.position] == '_'))
            {
                throw this.SyntaxError();
            }

            CultureInfo culture = CultureInfo.InvariantCulture;
            bool isInteger = !number.Contains('.');
            if (suffix == 'M')
            {
                decimal value;
                if (decimal.TryParse(number, NumberStyles.Number, culture, out value))
                {
                    return value;
                }
            }
            else if (suffix == 'D' || (suffix != 'L' && !isInteger))
            {
                double value;
                if (double.TryParse(number, NumberStyles.Float, culture, out value))
                {
                    return value;
                }
            }
            else if (isInteger)
            {
                int int32;
                long int64;
                if (suffix != 'L' && int.TryParse(number, NumberStyles.AllowLeadingSign, culture, out int32))
                {
                    return int32;
                }

                if (long.TryParse(number, NumberStyles.AllowLeadingSign, culture, out int64))
                {
                    return int64;
                }
            }

            throw this.SyntaxError();
        }
    }
}
