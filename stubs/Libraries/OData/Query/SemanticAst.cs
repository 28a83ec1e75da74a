// Stand-in for the query part of Microsoft.Data.OData (ODataLib v3), which no registry serves here: the operator
// kinds, the order-by clause and the semantic tree of a parsed $filter (Microsoft.Data.OData.Query.SemanticAst).
// Only the members that the project and the other stand-ins call; written from those callers.
using Microsoft.Data.Edm;
using Microsoft.Data.OData.Query.SemanticAst;

namespace Microsoft.Data.OData.Query
{
    /// <summary>The binary operators of $filter.</summary>
    public enum BinaryOperatorKind
    {
        Or,
        And,
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Add,
        Subtract,
        Multiply,
        Divide,
        Modulo
    }

    /// <summary>The unary operators of $filter.</summary>
    public enum UnaryOperatorKind
    {
        Negate,
        Not
    }

    /// <summary>The kinds of query nodes.</summary>
    public enum QueryNodeKind
    {
        /// <summary>
        /// This stub has only these kinds. ODataLib also has kinds such as function calls and
        /// any/all, which never occur here.
        /// </summary>
        None,
        Constant,
        Convert,
        BinaryOperator,
        UnaryOperator,
        SingleValuePropertyAccess
    }

    /// <summary>The direction of an $orderby item.</summary>
    public enum OrderByDirection
    {
        Ascending,
        Descending
    }

    /// <summary>One item of $orderby, chained to the next one.</summary>
    public class OrderByClause
    {
        /// <summary>Initializes a new instance of the <see cref="OrderByClause"/> class.</summary>
        public OrderByClause(OrderByClause thenBy, SingleValueNode expression, OrderByDirection direction)
        {
            this.ThenBy = thenBy;
            this.Expression = expression;
            this.Direction = direction;
        }

        /// <summary>Gets the next item, or null.</summary>
        public OrderByClause ThenBy { get; private set; }

        /// <summary>Gets the expression ordered by.</summary>
        public SingleValueNode Expression { get; private set; }

        /// <summary>Gets the direction.</summary>
        public OrderByDirection Direction { get; private set; }
    }
}

namespace Microsoft.Data.OData.Query.SemanticAst
{
    /// <summary>A node of the semantic tree.</summary>
    public abstract class QueryNode
    {
        /// <summary>Gets the kind of the node.</summary>
        public abstract QueryNodeKind Kind { get; }
    }

    /// <summary>A node that stands for a single value.</summary>
    public abstract class SingleValueNode : QueryNode
    {
    }

    /// <summary>A literal value.</summary>
    public class ConstantNode : SingleValueNode
    {
        /// <summary>Initializes a new instance of the <see cref="ConstantNode"/> class.</summary>
        public ConstantNode(object value)
        {
            this.Value = value;
        }

        /// <summary>Gets the value (null for the null literal).</summary>
        public object Value { get; private set; }

        /// <inheritdoc/>
        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.Constant; }
        }
    }

    /// <summary>A conversion of a value to another type.</summary>
    public class ConvertNode : SingleValueNode
    {
        /// <summary>Initializes a new instance of the <see cref="ConvertNode"/> class.</summary>
        public ConvertNode(SingleValueNode source, IEdmTypeReference typeReference)
        {
            this.Source = source;
            this.TypeReference = typeReference;
        }

        /// <summary>Gets the converted value.</summary>
        public SingleValueNode Source { get; private set; }

        /// <summary>Gets the type converted to.</summary>
        public IEdmTypeReference TypeReference { get; private set; }

        /// <inheritdoc/>
        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.Convert; }
        }
    }

    /// <summary>A binary operator applied to two values.</summary>
    public class BinaryOperatorNode : SingleValueNode
    {
        /// <summary>Initializes a new instance of the <see cref="BinaryOperatorNode"/> class.</summary>
        public BinaryOperatorNode(BinaryOperatorKind operatorKind, SingleValueNode left, SingleValueNode right)
        {
            this.OperatorKind = operatorKind;
            this.Left = left;
            this.Right = right;
        }

        /// <summary>Gets the operator.</summary>
        public BinaryOperatorKind OperatorKind { get; private set; }

        /// <summary>Gets the left operand.</summary>
        public SingleValueNode Left { get; private set; }

        /// <summary>Gets the right operand.</summary>
        public SingleValueNode Right { get; private set; }

        /// <inheritdoc/>
        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.BinaryOperator; }
        }
    }

    /// <summary>A unary operator applied to a value.</summary>
    public class UnaryOperatorNode : SingleValueNode
    {
        /// <summary>Initializes a new instance of the <see cref="UnaryOperatorNode"/> class.</summary>
        public UnaryOperatorNode(UnaryOperatorKind operatorKind, SingleValueNode operand)
        {
            this.OperatorKind = operatorKind;
            this.Operand = operand;
        }

        /// <summary>Gets the operator.</summary>
        public UnaryOperatorKind OperatorKind { get; private set; }

        /// <summary>Gets the operand.</summary>
        public SingleValueNode Operand { get; private set; }

        /// <inheritdoc/>
        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.UnaryOperator; }
        }
    }

    /// <summary>The value of a property of the element filtered.</summary>
    public class SingleValuePropertyAccessNode : SingleValueNode
    {
        /// <summary>Initializes a new instance of the <see cref="SingleValuePropertyAccessNode"/> class.</summary>
        public SingleValuePropertyAccessNode(IEdmProperty property)
        {
            this.Property = property;
        }

        /// <summary>Gets the property.</summary>
        public IEdmProperty Property { get; private set; }

        /// <inheritdoc/>
        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.SingleValuePropertyAccess; }
        }
    }

    /// <summary>The parsed $filter.</summary>
    public class FilterClause
    {
        /// <summary>Initializes a new instance of the <see cref="FilterClause"/> class.</summary>
        public FilterClause(SingleValueNode expression)
        {
            this.Expression = expression;
        }

        /// <summary>Gets the boolean expression.</summary>
        public SingleValueNode Expression { get; private set; }
    }
}
