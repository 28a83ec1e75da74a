using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Controllers;
using ElleLix.Historian.OData.V1.Entities;

namespace ElleLix.Historian.OData.ModelValidators
{
    /// <summary>
    /// Checks the body of a data query (POST ProcessValues, Summary, AnalogSummary, StateSummary): the tags and
    /// the time range.
    /// </summary>
    public class DataQueryParameterValidator : IEntityValidator
    {
        /// <summary>
        /// Checks that the body names tags and a time range whose start is not after its end.
        /// </summary>
        /// <param name="actionContext">The context of the action; the body is among its arguments.</param>
        /// <returns>What is wrong.</returns>
        public IEnumerable<EntityValidationResponse> PostValidate(HttpActionContext actionContext)
        {
            var errors = new List<EntityValidationResponse>();
            DataQueryParameter query = actionContext.ActionArguments.Values.OfType<DataQueryParameter>().FirstOrDefault();
            if (query == null)
            {
                errors.Add(new EntityValidationResponse { PropertyName = "dataQueryParameter", ErrorMessage = "The body must hold a data query." });
                return errors;
            }

            if (query.FQN == null || !query.FQN.Any() || query.FQN.Any(string.IsNullOrWhiteSpace))
            {
                errors.Add(new EntityValidationResponse { PropertyName = "FQN", ErrorMessage = "FQN must name one or more tags." });
            }

            if (query.StartDateTime.HasValue && query.EndDateTime.HasValue && query.StartDateTime.Value > query.EndDateTime.Value)
            {
                errors.Add(new EntityValidationResponse { PropertyName = "StartDateTime", ErrorMessage = "StartDateTime must not be later than EndDateTime." });
            }

            if (!query.StartDateTime.HasValue && !query.EndDateTime.HasValue && !query.DurationHours.HasValue && string.IsNullOrWhiteSpace(query.PredefinedSummary))
            {
                errors.Add(new EntityValidationResponse { PropertyName = "StartDateTime", ErrorMessage = "The time range is missing: give StartDateTime, EndDateTime or DurationHours." });
            }

            return errors;
        }

        /// <summary>
        /// Nothing to check: data queries are not put.
        /// </summary>
        /// <param name="actionContext">The context of the action.</param>
        /// <returns>No errors.</returns>
        public IEnumerable<EntityValidationResponse> PutValidate(HttpActionContext actionContext)
        {
            return Enumerable.Empty<EntityValidationResponse>();
        }

        /// <summary>
        /// Nothing to check: a GET has no body.
        /// </summary>
        /// <param name="actionContext">The context of the action.</param>
        /// <returns>No errors.</returns>
        public IEnumerable<EntityValidationResponse> GetValidate(HttpActionContext actionContext)
        {
            return Enumerable.Empty<EntityValidationResponse>();
        }
    }
}
