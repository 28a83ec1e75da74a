// Stand-in for the query settings and validation of System.Web.Http.OData (Web API OData v3), which no registry
// serves here: the validation and query settings, the Allowed* flag enums and the $filter validator.
// Only the members that the project and the other stand-ins call; written from those callers.
using System.Globalization;
using Microsoft.Data.OData;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;

namespace System.Web.Http.OData.Query
{
    /// <summary>The query options that may be used.</summary>
    [Flags]
    public enum AllowedQueryOptions
    {
        None = 0x0,
        Filter = 0x1,
        Expand = 0x2,
        Select = 0x4,
        OrderBy = 0x8,
        Top = 0x10,
        Skip = 0x20,
        InlineCount = 0x40,
        Format = 0x80,
        SkipToken = 0x100,
        Supported = Filter | Expand | Select | OrderBy | Top | Skip | InlineCount | Format | SkipToken,
        All = Supported
    }

    /// <summary>The logical operators that $filter may use.</summary>
    [Flags]
    public enum AllowedLogicalOperators
    {
        None = 0x0,
        Or = 0x1,
        And = 0x2,
        Equal = 0x4,
        NotEqual = 0x8,
        GreaterThan = 0x10,
        GreaterThanOrEqual = 0x20,
        LessThan = 0x40,
        LessThanOrEqual = 0x80,
        Not = 0x100,
        All = Or | And | Equal | NotEqual | GreaterThan | GreaterThanOrEqual | LessThan | LessThanOrEqual | Not
    }

    /// <summary>The arithmetic operators that $filter may use.</summary>
    [Flags]
    public enum AllowedArithmeticOperators
    {
        None = 0x0,
        Add = 0x1,
        Subtract = 0x2,
        Multiply = 0x4,
        Divide = 0x8,
        Modulo = 0x10,
        All = Add | Subtract | Multiply | Divide | Modulo
    }

    /// <summary>The functions that $filter may use (this stand-in parses none).</summary>
    [Flags]
    public enum AllowedFunctions
    {
        /// <summary>
        /// This stub has only None and AllFunctions. Web API OData gives each function its own
        /// flag.
        /// </summary>
        None = 0x0,
        AllFunctions = ~0x0
    }

    /// <summary>What the validation of the query options allows.</summary>
    public class ODataValidationSettings
    {
        /// <summary>Initializes a new instance of the <see cref="ODataValidationSettings"/> class: all allowed, 100 nodes.</summary>
        public ODataValidationSettings()
        {
            this.AllowedQueryOptions = AllowedQueryOptions.Supported;
            this.AllowedLogicalOperators = AllowedLogicalOperators.All;
            this.AllowedArithmeticOperators = AllowedArithmeticOperators.All;
            this.AllowedFunctions = AllowedFunctions.AllFunctions;
            this.MaxNodeCount = 100;
        }

        /// <summary>Gets or sets the query options allowed.</summary>
        public AllowedQueryOptions AllowedQueryOptions { get; set; }

        /// <summary>Gets or sets the logical operators allowed in $filter.</summary>
        public AllowedLogicalOperators AllowedLogicalOperators { get; set; }

        /// <summary>Gets or sets the arithmetic operators allowed in $filter.</summary>
        public AllowedArithmeticOperators AllowedArithmeticOperators { get; set; }

        /// <summary>Gets or sets the functions allowed in $filter.</summary>
        public AllowedFunctions AllowedFunctions { get; set; }

        /// <summary>Gets or sets the largest number of nodes of the $filter tree.</summary>
        public int MaxNodeCount { get; set; }
    }

    /// <summary>How the query options are applied.</summary>
    public class ODataQuerySettings
    {
        /// <summary>Initializes a new instance of the <see cref="ODataQuerySettings"/> class.</summary>
        public ODataQuerySettings()
        {
            this.EnableConstantParameterization = true;
            this.EnsureStableOrdering = true;
        }

        /// <summary>Gets or sets whether constants become parameters (no effect on in-memory queries).</summary>
        public bool EnableConstantParameterization { get; set; }

        /// <summary>Gets or sets whether a query cut by $skip, $top or the page size without $orderby is ordered by key.</summary>
        public bool EnsureStableOrdering { get; set; }

        /// <summary>Gets or sets the largest number of results, or null for no limit.</summary>
        public int? PageSize { get; set; }
    }
}

namespace System.Web.Http.OData.Query.Validators
{
    /// <summary>Validates a $filter tree against the settings: operators allowed, number of nodes.</summary>
    public class FilterQueryValidator
    {
        /// <summary>Walks the tree of the filter; ODataException for a disallowed operator or too many nodes.</summary>
        public virtual void Validate(FilterQueryOption filterQueryOption, ODataValidationSettings settings)
        {
            int nodeCount = 0;
            this.ValidateNode(filterQueryOption.FilterClause.Expression, settings, ref nodeCount);
        }

        /// <summary>Called for each property accessed by the filter.</summary>
        public virtual void ValidateSingleValuePropertyAccessNode(SingleValuePropertyAccessNode propertyAccessNode, ODataValidationSettings settings)
        {
        }

        private static void ThrowNotAllowed(string kind, string name, string property)
        {
            throw new ODataException(string.Format(
                CultureInfo.InvariantCulture,
                "{0} operator '{1}' is not allowed. To allow it, set the '{2}' property on EnableQueryAttribute or QueryValidationSettings.",
                kind,
                name,
                property));
        }

        private void ValidateNode(SingleValueNode node, ODataValidationSettings settings, ref int nodeCount)
        {
            if (++nodeCount > settings.MaxNodeCount)
            {
                throw new ODataException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The node count limit of '{0}' has been exceeded. To increase the limit, set the 'MaxNodeCount' property on EnableQueryAttribute or ODataValidationSettings.",
                    settings.MaxNodeCount));
            }

            switch (node.Kind)
            {
                case QueryNodeKind.BinaryOperator:
                    {
                        var binary = (BinaryOperatorNode)node;
                        string name = binary.OperatorKind.ToString();
                        if (binary.OperatorKind < BinaryOperatorKind.Add)
                        {
                            var allowed = (AllowedLogicalOperators)Enum.Parse(typeof(AllowedLogicalOperators), name);
                            if ((settings.AllowedLogicalOperators & allowed) != allowed)
                            {
                                ThrowNotAllowed("Logical", name, "AllowedLogicalOperators");
                            }
                        }
                        else
                        {
                            var allowed = (AllowedArithmeticOperators)Enum.Parse(typeof(AllowedArithmeticOperators), name);
                            if ((settings.AllowedArithmeticOperators & allowed) != allowed)
                            {
                                ThrowNotAllowed("Arithmetic", name, "AllowedArithmeticOperators");
                            }
                        }

                        this.ValidateNode(binary.Left, settings, ref nodeCount);
                        this.ValidateNode(binary.Right, settings, ref nodeCount);
                        break;
                    }

                case QueryNodeKind.UnaryOperator:
                    {
                        var unary = (UnaryOperatorNode)node;
                        if (unary.OperatorKind == UnaryOperatorKind.Not && (settings.AllowedLogicalOperators & AllowedLogicalOperators.Not) == 0)
                        {
                            ThrowNotAllowed("Logical", "Not", "AllowedLogicalOperators");
                        }

                        this.ValidateNode(unary.Operand, settings, ref nodeCount);
                        break;
                    }

                case QueryNodeKind.Convert:
                    this.ValidateNode(((ConvertNode)node).Source, settings, ref nodeCount);
                    break;

                case QueryNodeKind.SingleValuePropertyAccess:
                    this.ValidateSingleValuePropertyAccessNode((SingleValuePropertyAccessNode)node, settings);
                    break;
            }
        }
    }
}
