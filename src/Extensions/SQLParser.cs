using Microsoft.Data.Schema.ScriptDom.Sql;
using System;
using System.Text;

namespace ElleLix.Historian.OData.Extensions
{
    /// <summary>
    /// SQL Parser
    /// </summary>
    /// <seealso cref="Microsoft.Data.Schema.ScriptDom.Sql.TSqlFragmentVisitor" />
    public class SQLParser : TSqlFragmentVisitor
    {
        private int selectCount;
        private int insertCount;
        private int updateCount;
        private int deleteCount;

        /// <summary>
        /// Gets the node token text.
        /// </summary>
        /// <param name="fragment">The fragment.</param>
        /// <returns>The concatenated text of the fragment's tokens.</returns>
        public static string GetNodeTokenText(TSqlFragment fragment)
        {
            var builder = new StringBuilder();
            // LastTokenIndex is inclusive, so a fragment whose first and last index match still
            // yields one token.
            for (var intIndex = fragment.FirstTokenIndex; intIndex <= fragment.LastTokenIndex; intIndex++)
            {
                builder.Append(fragment.ScriptTokenStream[intIndex].Text);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Processes the SQL columns.
        /// </summary>
        /// <param name="query">The query expression.</param>
        /// <returns>The comma-separated names of the selected columns (the OData $select); empty for SELECT *.</returns>
        public static string ProcessSQLColumns(QueryExpression query)
        {
            var specification = query as QuerySpecification;
            // A UNION or a parenthesised query is not a QuerySpecification, so it fails here.
            if (specification == null)
            {
                throw new NotSupportedException("Only a single SELECT statement is supported");
            }

            var builder = new StringBuilder();
            foreach (var element in specification.SelectElements)
            {
                // Elements that are not plain columns, such as expressions, add nothing to the
                // result.
                var column = element as Column;
                if (column == null)
                {
                    continue;
                }

                // A column with no identifiers is a wildcard such as SELECT *. Returning empty
                // here means all columns and discards any names already collected, even when other
                // elements precede it.
                if (column.Identifiers.Count == 0)
                {
                    return string.Empty;
                }

                if (builder.Length > 0)
                {
                    builder.Append(',');
                }

                // Only the last part of a multi-part name is kept, so "t.TagName" becomes
                // "TagName", which matches the flat property names that $select expects.
                builder.Append(column.Identifiers[column.Identifiers.Count - 1]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Invoked at the start of an explicit visit of a node.
        /// </summary>
        /// <param name="node">The node.</param>
        public override void ExplicitVisit(SelectStatement node)
        {
            selectCount += 1;
        }

        /// <summary>
        /// Invoked at the start of an explicit visit of a node.
        /// </summary>
        /// <param name="node">The node.</param>
        public override void ExplicitVisit(WhereClause node)
        {
            selectCount += 1;
        }

        /// <summary>
        /// Invoked at the start of an explicit visit of a node.
        /// </summary>
        /// <param name="node">The node.</param>
        public override void ExplicitVisit(InsertStatement node)
        {
            insertCount += 1;
        }

        /// <summary>
        /// Invoked at the start of an explicit visit of a node.
        /// </summary>
        /// <param name="node">The node.</param>
        public override void ExplicitVisit(UpdateStatement node)
        {
            updateCount += 1;
        }

        /// <summary>
        /// Invoked at the start of an explicit visit of a node.
        /// </summary>
        /// <param name="node">The node.</param>
        public override void ExplicitVisit(DeleteStatement node)
        {
            deleteCount += 1;
        }
    }
}
