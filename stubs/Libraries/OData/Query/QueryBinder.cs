// Stand-in for the LINQ binding of System.Web.Http.OData (Web API OData v3), which no registry serves here:
// turns the semantic tree of $filter and $orderby into LINQ expressions over an IQueryable, and applies
// $skip and $top. Written from the documented behaviour of the query options.
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Data.Edm;
using Microsoft.Data.OData;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;

namespace System.Web.Http.OData.Query
{
    /// <summary>Applies parsed query options to an IQueryable through Queryable's methods.</summary>
    internal static class QueryBinder
    {
        /// <summary>Applies Where with the filter's expression.</summary>
        public static IQueryable Where(IQueryable query, FilterClause filter)
        {
            ParameterExpression it = Expression.Parameter(query.ElementType, "$it");
            Expression body = Bind(filter.Expression, it);
            if (body.Type == typeof(bool?))
            {
                body = Expression.Equal(body, Expression.Constant(true, typeof(bool?)));
            }

            return Call(query, "Where", new[] { query.ElementType }, Expression.Quote(Expression.Lambda(body, it)));
        }

        /// <summary>Applies OrderBy (then ThenBy) for each item of the clause.</summary>
        public static IQueryable OrderBy(IQueryable query, OrderByClause clause)
        {
            string method = "OrderBy";
            for (; clause != null; clause = clause.ThenBy)
            {
                ParameterExpression it = Expression.Parameter(query.ElementType, "$it");
                Expression body = Bind(clause.Expression, it);
                string name = method + (clause.Direction == OrderByDirection.Descending ? "Descending" : string.Empty);
                query = Call(query, name, new[] { query.ElementType, body.Type }, Expression.Quote(Expression.Lambda(body, it)));
                method = "ThenBy";
            }

            return query;
        }

        /// <summary>Applies Skip.</summary>
        public static IQueryable Skip(IQueryable query, int count)
        {
            return Call(query, "Skip", new[] { query.ElementType }, Expression.Constant(count));
        }

        /// <summary>Applies Take.</summary>
        public static IQueryable Take(IQueryable query, int count)
        {
            return Call(query, "Take", new[] { query.ElementType }, Expression.Constant(count));
        }

        private static IQueryable Call(IQueryable query, string method, Type[] typeArguments, Expression argument)
        {
            return query.Provider.CreateQuery(Expression.Call(typeof(Queryable), method, typeArguments, query.Expression, argument));
        }

        private static Expression Bind(SingleValueNode node, ParameterExpression it)
        {
            try
            {
                switch (node.Kind)
                {
                    case QueryNodeKind.Constant:
                        {
                            object value = ((ConstantNode)node).Value;
                            return Expression.Constant(value, value == null ? typeof(object) : value.GetType());
                        }

                    case QueryNodeKind.Convert:
                        {
                            var convert = (ConvertNode)node;
                            Expression source = Bind(convert.Source, it);
                            Type type = ((IEdmSchemaType)convert.TypeReference.Definition).ClrType;
                            if (convert.TypeReference.IsNullable && type.IsValueType)
                            {
                                type = typeof(Nullable<>).MakeGenericType(type);
                            }

                            return source.Type == type ? source : Expression.Convert(source, type);
                        }

                    case QueryNodeKind.SingleValuePropertyAccess:
                        {
                            var property = ((SingleValuePropertyAccessNode)node).Property;
                            return Expression.Property(it, property.ClrProperty.DeclaringType.IsAssignableFrom(it.Type) ? property.ClrProperty : it.Type.GetProperty(property.Name));
                        }

                    case QueryNodeKind.UnaryOperator:
                        {
                            var unary = (UnaryOperatorNode)node;
                            Expression operand = Bind(unary.Operand, it);
                            return unary.OperatorKind == UnaryOperatorKind.Not ? Expression.Not(operand) : Expression.Negate(operand);
                        }

                    // Every node kind not handled above lands here and is cast to a binary
                    // operator node, so a function call such as startswith, substringof or
                    // tolower, or an any/all lambda, fails with an InvalidCastException in this
                    // stub; that exception is not among those turned into an ODataException below.
                    // Web API OData binds those node kinds into LINQ expressions.
                    default:
                        return BindBinary((BinaryOperatorNode)node, it);
                }
            }
            catch (InvalidOperationException ex) when (!(ex is ODataException))
            {
                throw new ODataException(ex.Message, ex);
            }
            catch (ArgumentException ex)
            {
                throw new ODataException(ex.Message, ex);
            }
        }

        private static Expression BindBinary(BinaryOperatorNode node, ParameterExpression it)
        {
            Expression left = Bind(node.Left, it);
            Expression right = Bind(node.Right, it);
            Unify(ref left, ref right);

            if (left.Type == typeof(string) && node.OperatorKind >= BinaryOperatorKind.GreaterThan && node.OperatorKind <= BinaryOperatorKind.LessThanOrEqual)
            {
                // strings are ordered by ordinal comparison
                left = Expression.Call(typeof(string).GetMethod("CompareOrdinal", new[] { typeof(string), typeof(string) }), left, right);
                right = Expression.Constant(0);
            }

            switch (node.OperatorKind)
            {
                case BinaryOperatorKind.Or:
                    return Expression.OrElse(left, right);
                case BinaryOperatorKind.And:
                    return Expression.AndAlso(left, right);
                case BinaryOperatorKind.Equal:
                    return Expression.Equal(left, right);
                case BinaryOperatorKind.NotEqual:
                    return Expression.NotEqual(left, right);
                case BinaryOperatorKind.GreaterThan:
                    return Expression.GreaterThan(left, right);
                case BinaryOperatorKind.GreaterThanOrEqual:
                    return Expression.GreaterThanOrEqual(left, right);
                case BinaryOperatorKind.LessThan:
                    return Expression.LessThan(left, right);
                case BinaryOperatorKind.LessThanOrEqual:
                    return Expression.LessThanOrEqual(left, right);
                case BinaryOperatorKind.Add:
                    return Expression.Add(left, right);
                case BinaryOperatorKind.Subtract:
                    return Expression.Subtract(left, right);
                case BinaryOperatorKind.Multiply:
                    return Expression.Multiply(left, right);
                case BinaryOperatorKind.Divide:
                    return Expression.Divide(left, right);
                default:
                    return Expression.Modulo(left, right);
            }
        }

        /// <summary>Brings both operands to one type: null takes the other's (nullable) type, numbers widen, values lift.</summary>
        private static void Unify(ref Expression left, ref Expression right)
        {
            if (IsNull(left) || IsNull(right))
            {
                Expression other = IsNull(left) ? right : left;
                Type type = MakeNullable(other.Type);
                left = IsNull(left) ? Expression.Constant(null, type) : Expression.Convert(left, type);
                right = IsNull(right) ? Expression.Constant(null, type) : Expression.Convert(right, type);
                return;
            }

            Type leftType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
            Type rightType = Nullable.GetUnderlyingType(right.Type) ?? right.Type;
            Type target = leftType;

            int leftRank = ExpressionParser.GetNumericRank(leftType);
            int rightRank = ExpressionParser.GetNumericRank(rightType);
            if (leftRank >= 0 && rightRank >= 0 && leftRank != rightRank)
            {
                target = leftRank > rightRank ? leftType : rightType;
            }
            else if (leftType != rightType)
            {
                return;
            }

            if (Nullable.GetUnderlyingType(left.Type) != null || Nullable.GetUnderlyingType(right.Type) != null)
            {
                target = MakeNullable(target);
            }

            left = left.Type == target ? left : Expression.Convert(left, target);
            right = right.Type == target ? right : Expression.Convert(right, target);
        }

        private static bool IsNull(Expression expression)
        {
            var constant = expression as ConstantExpression;
            return constant != null && constant.Value == null;
        }

        private static Type MakeNullable(Type type)
        {
            return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? typeof(Nullable<>).MakeGenericType(type) : type;
        }
    }
}
