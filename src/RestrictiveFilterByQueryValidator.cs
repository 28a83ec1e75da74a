using System.Collections.Generic;
using System.Web.Http.OData.Query;
using System.Web.Http.OData.Query.Validators;
using Microsoft.Data.Edm;
using Microsoft.Data.OData.Query.SemanticAst;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// This class extends filter query validator for collecting the properties
    /// referenced by every expression in the filter query.
    /// </summary>    
    public class RestrictiveFilterByQueryValidator : FilterQueryValidator
    {
        #region Member Variables
        /// <summary>
        /// private collection of the property names referenced in the query
        /// </summary>
        private List<string> queryProperties = new List<string>();
        #endregion

        #region Helpers
        /// <summary>
        /// Adds the name of the accessed property to the query properties when it is not
        /// part of this list yet and continues with the base validation.
        /// </summary>
        /// <param name="propertyAccessNode"></param>
        /// <param name="settings"></param>
        public override void ValidateSingleValuePropertyAccessNode(SingleValuePropertyAccessNode propertyAccessNode, ODataValidationSettings settings)
        {
            if (this.queryProperties.Contains(propertyAccessNode.Property.Name) == false)
            {
                this.queryProperties.Add(propertyAccessNode.Property.Name);
            }

            base.ValidateSingleValuePropertyAccessNode(propertyAccessNode, settings);
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets and sets the configured query properties field
        /// </summary>
        internal List<string> QueryProperties
        {
            get
            {
                return this.queryProperties;
            }
            set
            {
                this.queryProperties = value;
            }
        }
        #endregion
    }
}
