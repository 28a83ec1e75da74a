// Stand-in for the parser of the old T-SQL DOM, Microsoft.Data.Schema.ScriptDom.Sql.TSql100Parser, which no
// registry serves here. It parses with the served Microsoft.SqlServer.TransactSql.ScriptDom (SQL Server 2008
// grammar) and converts that tree into the old DOM of ScriptDom.cs, keeping token indexes and the token stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dom = Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Microsoft.Data.Schema.ScriptDom.Sql
{
    /// <summary>
    /// The T-SQL parser for SQL Server 2008.
    /// </summary>
    public class TSql100Parser
    {
        private readonly Dom.TSql100Parser parser;

        private IList<TSqlParserToken> tokens;

        /// <summary>
        /// Initializes a new instance of the <see cref="TSql100Parser"/> class.
        /// </summary>
        /// <param name="initialQuotedIdentifiers">Whether double-quoted text is an identifier (QUOTED_IDENTIFIER ON).</param>
        public TSql100Parser(bool initialQuotedIdentifiers)
        {
            this.parser = new Dom.TSql100Parser(initialQuotedIdentifiers);
        }

        /// <summary>
        /// Parses a script.
        /// </summary>
        /// <param name="input">The script.</param>
        /// <param name="errors">The errors met; empty when the script parsed.</param>
        /// <returns>The <see cref="TSqlScript"/>, or null when the script could not be parsed.</returns>
        public TSqlFragment Parse(TextReader input, out IList<ParseError> errors)
        {
            IList<Dom.ParseError> domErrors;
            var script = this.parser.Parse(input, out domErrors) as Dom.TSqlScript;
            errors = domErrors.Select(e => new ParseError { Line = e.Line, Column = e.Column, Message = e.Message }).ToList();
            if (script == null)
            {
                return null;
            }

            this.tokens = script.ScriptTokenStream.Select(t => new TSqlParserToken { Text = t.Text }).ToList();
            var result = this.Span(new TSqlScript(), script);
            foreach (var batch in script.Batches)
            {
                var newBatch = this.Span(new TSqlBatch(), batch);
                foreach (var statement in batch.Statements)
                {
                    newBatch.Statements.Add(this.ConvertStatement(statement));
                }

                result.Batches.Add(newBatch);
            }

            return result;
        }

        private T Span<T>(T target, Dom.TSqlFragment source) where T : TSqlFragment
        {
            target.FirstTokenIndex = source.FirstTokenIndex;
            target.LastTokenIndex = source.LastTokenIndex;
            target.ScriptTokenStream = this.tokens;
            return target;
        }

        private TSqlStatement ConvertStatement(Dom.TSqlStatement statement)
        {
            if (statement is Dom.SelectStatement select)
            {
                return this.Span(new SelectStatement { QueryExpression = this.ConvertQuery(select.QueryExpression) }, select);
            }

            if (statement is Dom.InsertStatement)
            {
                // In this stub, insert, update and delete statements keep only their token span,
                // with no clauses beneath them, unlike the library's parser, which fills in their
                // targets and clauses.
                return this.Span(new InsertStatement(), statement);
            }

            if (statement is Dom.UpdateStatement)
            {
                return this.Span(new UpdateStatement(), statement);
            }

            if (statement is Dom.DeleteStatement)
            {
                return this.Span(new DeleteStatement(), statement);
            }

            return this.Span(new TSqlStatement(), statement);
        }

        private QueryExpression ConvertQuery(Dom.QueryExpression query)
        {
            var specification = query as Dom.QuerySpecification;
            if (specification == null)
            {
                // Queries other than a plain query specification, such as unions, become a bare
                // QueryExpression holding only a span in this stub, unlike the library, which
                // gives their own node types.
                return this.Span(new QueryExpression(), query);
            }

            var result = this.Span(new QuerySpecification(), specification);
            foreach (var element in specification.SelectElements)
            {
                var scalar = element as Dom.SelectScalarExpression;
                result.SelectElements.Add(scalar != null ? this.ConvertExpression(scalar.Expression) : this.Span(new Column(), element));
            }

            if (specification.TopRowFilter != null)
            {
                result.TopRowFilter = this.Span(new TopRowFilter(), specification.TopRowFilter);
                result.TopRowFilter.Expression = this.ConvertExpression(specification.TopRowFilter.Expression);
                result.TopRowFilter.Percent = specification.TopRowFilter.Percent;
            }

            if (specification.WhereClause != null)
            {
                result.WhereClause = this.Span(new WhereClause(), specification.WhereClause);
                result.WhereClause.SearchCondition = this.ConvertExpression(specification.WhereClause.SearchCondition);
            }

            return result;
        }

        private Expression ConvertExpression(Dom.TSqlFragment expression)
        {
            switch (expression)
            {
                case null:
                    return null;
                case Dom.BooleanParenthesisExpression parenthesis:
                    // This stub drops parentheses and returns the inner expression, unlike the
                    // library's old DOM, which keeps a parenthesis node around it.
                    return this.ConvertExpression(parenthesis.Expression);
                case Dom.ParenthesisExpression parenthesis:
                    return this.ConvertExpression(parenthesis.Expression);
                case Dom.BooleanBinaryExpression binary:
                    return this.Binary(binary, binary.BinaryExpressionType.ToString(), binary.FirstExpression, binary.SecondExpression);
                case Dom.BooleanComparisonExpression comparison:
                    return this.Binary(comparison, comparison.ComparisonType.ToString(), comparison.FirstExpression, comparison.SecondExpression);
                case Dom.BinaryExpression binary:
                    return this.Binary(binary, binary.BinaryExpressionType.ToString(), binary.FirstExpression, binary.SecondExpression);
                case Dom.ColumnReferenceExpression column:
                    var result = this.Span(new Column(), column);
                    foreach (var identifier in column.MultiPartIdentifier?.Identifiers ?? Enumerable.Empty<Dom.Identifier>())
                    {
                        result.Identifiers.Add(identifier.Value);
                    }

                    return result;
                case Dom.Literal literal:
                    return this.Span(new Literal { Value = literal.Value }, literal);
                default:
                    // Any other expression, such as a function call, becomes a bare Expression
                    // with only its span in this stub, unlike the library, which builds the
                    // matching node type.
                    return this.Span(new Expression(), expression);
            }
        }

        // The operator names of the served DOM are those of the old one but for the two "...OrEqualTo".
        private BinaryExpression Binary(Dom.TSqlFragment source, string type, Dom.TSqlFragment first, Dom.TSqlFragment second)
        {
            var result = this.Span(new BinaryExpression(), source);
            result.BinaryExpressionType = (BinaryExpressionType)Enum.Parse(typeof(BinaryExpressionType), type.Replace("OrEqualTo", "OrEqual"));
            result.FirstExpression = this.ConvertExpression(first);
            result.SecondExpression = this.ConvertExpression(second);
            return result;
        }
    }
}
