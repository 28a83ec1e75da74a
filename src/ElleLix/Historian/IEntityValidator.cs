using System.Collections.Generic;
using System.Web.Http.Controllers;

namespace ElleLix.Historian
{
    /// <summary>
    /// An interface that forms the contract for validating models being sent.
    /// </summary>
    public interface IEntityValidator
    {
        /// <summary>
        /// Supports validating on POST method.
        /// </summary>
        /// <param name="actionContext">HTTP Context for pre-processing.</param>
        /// <returns>Collection of error messages.</returns>
        IEnumerable<EntityValidationResponse> PostValidate(HttpActionContext actionContext);

        /// <summary>
        /// Supports validating on PUT method.
        /// </summary>
        /// <param name="actionContext">HTTP Context for pre-processing.</param>
        /// <returns>Collection of error messages.</returns>
        IEnumerable<EntityValidationResponse> PutValidate(HttpActionContext actionContext);

        /// <summary>
        /// Supports validating on GET with in parameters
        /// </summary>
        /// <param name="actionContext">HTTP Context for pre-processing.</param>
        /// <returns>Collection of error messages.</returns>
        IEnumerable<EntityValidationResponse> GetValidate(HttpActionContext actionContext);
    }
}
