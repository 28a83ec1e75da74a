// Stand-in for the old T-SQL DOM of Microsoft.Data.Schema.ScriptDom (+ .Sql), which no registry serves here.
// Only the members that the project calls (QueryHelper, SQLParser); written from those callers. The tree is built
// by TSql100Parser from the tree of the served Microsoft.SqlServer.TransactSql.ScriptDom (see TSql100Parser.cs).
using System.Collections.Generic;

namespace Microsoft.Data.Schema.ScriptDom
{
    /// <summary>
    /// An error met while parsing a script.
    /// </summary>
    public class ParseError
    {
        /// <summary>
        /// Gets the line of the error (1-based).
        /// </summary>
        public int Line { get; internal set; }

        /// <summary>
        /// Gets the column of the error (1-based).
        /// </summary>
        public int Column { get; internal set; }

        /// <summary>
        /// Gets the message of the error.
        /// </summary>
        public string Message { get; internal set; }
    }
}

namespace Microsoft.Data.Schema.ScriptDom.Sql
{
    /// <summary>
    /// A token of the parsed script.
    /// </summary>
    public class TSqlParserToken
    {
        /// <summary>
        /// Gets the text of the token as written in the script.
        /// </summary>
        public string Text { get; internal set; }
    }

    /// <summary>
    /// A node of the parsed script; it spans the tokens FirstTokenIndex..LastTokenIndex of ScriptTokenStream.
    /// </summary>
    public class TSqlFragment
    {
        /// <summary>
        /// Gets the index of the node's first token in the script token stream.
        /// </summary>
        public int FirstTokenIndex { get; internal set; }

        /// <summary>
        /// Gets the index of the node's last token in the script token stream.
        /// </summary>
        public int LastTokenIndex { get; internal set; }

        /// <summary>
        /// Gets the tokens of the whole script (shared by all nodes of one parse).
        /// </summary>
        public IList<TSqlParserToken> ScriptTokenStream { get; internal set; }
    }

    /// <summary>
    /// A parsed script.
    /// </summary>
    public class TSqlScript : TSqlFragment
    {
        /// <summary>
        /// Gets the batches of the script.
        /// </summary>
        public IList<TSqlBatch> Batches { get; } = new List<TSqlBatch>();
    }

    /// <summary>
    /// A batch of statements.
    /// </summary>
    public class TSqlBatch : TSqlFragment
    {
        /// <summary>
        /// Gets the statements of the batch.
        /// </summary>
        public IList<TSqlStatement> Statements { get; } = new List<TSqlStatement>();
    }

    /// <summary>
    /// A statement; the statements that are not SELECT, INSERT, UPDATE or DELETE are of this type itself.
    /// </summary>
    public class TSqlStatement : TSqlFragment
    {
    }

    /// <summary>
    /// A SELECT statement.
    /// </summary>
    public class SelectStatement : TSqlStatement
    {
        /// <summary>
        /// Gets the query of the statement.
        /// </summary>
        public QueryExpression QueryExpression { get; internal set; }
    }

    /// <summary>
    /// An INSERT statement.
    /// </summary>
    public class InsertStatement : TSqlStatement
    {
    }

    /// <summary>
    /// An UPDATE statement.
    /// </summary>
    public class UpdateStatement : TSqlStatement
    {
    }

    /// <summary>
    /// A DELETE statement.
    /// </summary>
    public class DeleteStatement : TSqlStatement
    {
    }

    /// <summary>
    /// A query; the queries that are not a plain query specification (UNION, ...) are of this type itself.
    /// </summary>
    public class QueryExpression : TSqlFragment
    {
    }

    /// <summary>
    /// A query specification: SELECT [TOP ...] select list [FROM ...] [WHERE ...].
    /// </summary>
    public class QuerySpecification : QueryExpression
    {
        /// <summary>
        /// Gets the select list: an expression for each element (a <see cref="Column"/> with no identifiers for <c>*</c>).
        /// </summary>
        public IList<TSqlFragment> SelectElements { get; } = new List<TSqlFragment>();

        /// <summary>
        /// Gets the TOP clause, or null.
        /// </summary>
        public TopRowFilter TopRowFilter { get; internal set; }

        /// <summary>
        /// Gets the WHERE clause, or null.
        /// </summary>
        public WhereClause WhereClause { get; internal set; }
    }

    /// <summary>
    /// A TOP clause.
    /// </summary>
    public class TopRowFilter : TSqlFragment
    {
        /// <summary>
        /// Gets the number of rows (parentheses unwrapped).
        /// </summary>
        public Expression Expression { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the number is a percentage (TOP n PERCENT).
        /// </summary>
        public bool Percent { get; internal set; }
    }

    /// <summary>
    /// A WHERE clause.
    /// </summary>
    public class WhereClause : TSqlFragment
    {
        /// <summary>
        /// Gets the condition of the clause (parentheses unwrapped).
        /// </summary>
        public Expression SearchCondition { get; internal set; }
    }

    /// <summary>
    /// An expression; the expressions that are not a binary expression, column or literal
    /// (functions, LIKE, IN, NOT, ...) are of this type itself.
    /// </summary>
    public class Expression : TSqlFragment
    {
    }

    /// <summary>
    /// A binary expression: a comparison, AND, OR, or an arithmetic or bitwise operation.
    /// </summary>
    public class BinaryExpression : Expression
    {
        /// <summary>
        /// Gets the operator.
        /// </summary>
        public BinaryExpressionType BinaryExpressionType { get; internal set; }

        /// <summary>
        /// Gets the left operand (parentheses unwrapped).
        /// </summary>
        public Expression FirstExpression { get; internal set; }

        /// <summary>
        /// Gets the right operand (parentheses unwrapped).
        /// </summary>
        public Expression SecondExpression { get; internal set; }
    }

    /// <summary>
    /// The operators of a <see cref="BinaryExpression"/>.
    /// </summary>
    public enum BinaryExpressionType
    {
        /// <summary>OR.</summary>
        Or,

        /// <summary>AND.</summary>
        And,

        /// <summary>=.</summary>
        Equals,

        /// <summary>&lt;&gt;.</summary>
        NotEqualToBrackets,

        /// <summary>!=.</summary>
        NotEqualToExclamation,

        /// <summary>&gt;.</summary>
        GreaterThan,

        /// <summary>&lt;.</summary>
        LessThan,

        /// <summary>&gt;=.</summary>
        GreaterThanOrEqual,

        /// <summary>&lt;=.</summary>
        LessThanOrEqual,

        /// <summary>!&lt;.</summary>
        NotLessThan,

        /// <summary>!&gt;.</summary>
        NotGreaterThan,

        /// <summary>*= (old outer join).</summary>
        LeftOuterJoin,

        /// <summary>=* (old outer join).</summary>
        RightOuterJoin,

        /// <summary>+.</summary>
        Add,

        /// <summary>-.</summary>
        Subtract,

        /// <summary>*.</summary>
        Multiply,

        /// <summary>/.</summary>
        Divide,

        /// <summary>%.</summary>
        Modulo,

        /// <summary>&amp;.</summary>
        BitwiseAnd,

        /// <summary>|.</summary>
        BitwiseOr,

        /// <summary>^.</summary>
        BitwiseXor,
    }

    /// <summary>
    /// A column reference; <c>*</c> has no identifiers.
    /// </summary>
    public class Column : Expression
    {
        /// <summary>
        /// Gets the parts of the column's name, unquoted (<c>History.[FQN]</c>: History, FQN).
        /// </summary>
        public IList<string> Identifiers { get; } = new List<string>();
    }

    /// <summary>
    /// A literal: a string, number, NULL, ...; its token text is the literal as written (<c>'A'</c>, <c>5</c>).
    /// </summary>
    public class Literal : Expression
    {
        /// <summary>
        /// Gets the value of the literal (a string unquoted).
        /// </summary>
        public string Value { get; internal set; }
    }

    /// <summary>
    /// A visitor of the nodes; the project overrides the visits it counts.
    /// </summary>
    public abstract class TSqlFragmentVisitor
    {
        /// <summary>
        /// Visits a SELECT statement.
        /// </summary>
        /// <param name="node">The node.</param>
        public virtual void ExplicitVisit(SelectStatement node)
        {
        }

        /// <summary>
        /// Visits a WHERE clause.
        /// </summary>
        /// <param name="node">The node.</param>
        public virtual void ExplicitVisit(WhereClause node)
        {
        }

        /// <summary>
        /// Visits an INSERT statement.
        /// </summary>
        /// <param name="node">The node.</param>
        public virtual void ExplicitVisit(InsertStatement node)
        {
        }

        /// <summary>
        /// Visits an UPDATE statement.
        /// </summary>
        /// <param name="node">The node.</param>
        public virtual void ExplicitVisit(UpdateStatement node)
        {
        }

        /// <summary>
        /// Visits a DELETE statement.
        /// </summary>
        /// <param name="node">The node.</param>
        public virtual void ExplicitVisit(DeleteStatement node)
        {
        }
    }
}
