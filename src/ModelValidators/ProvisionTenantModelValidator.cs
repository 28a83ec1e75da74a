using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Controllers;
using ElleLix.Historian.OData.V1.Entities;

namespace ElleLix.Historian.OData.ModelValidators
{
    /// <summary>
    /// Checks the body of a tenant request (POST and PUT ProvisionTenant).
    /// </summary>
    public class ProvisionTenantModelValidator : IEntityValidator
    {
        /// <summary>
        /// The longest tenant name.
        /// </summary>
        private const int TenantNameLength = 40;

        /// <summary>
        /// Checks that the body holds a tenant with an id and a name of at most 40 characters.
        /// </summary>
        /// <param name="actionContext">The context of the action; the body is among its arguments.</param>
        /// <returns>What is wrong.</returns>
        public IEnumerable<EntityValidationResponse> PostValidate(HttpActionContext actionContext)
        {
            var errors = new List<EntityValidationResponse>();
            Tenant tenant = GetTenant(actionContext);
            if (tenant == null)
            {
                errors.Add(new EntityValidationResponse { PropertyName = "tenantEntity", ErrorMessage = "The body must hold a tenant." });
                return errors;
            }

            if (tenant.TenantId == Guid.Empty)
            {
                errors.Add(new EntityValidationResponse { PropertyName = "TenantId", ErrorMessage = "TenantId is required." });
            }

            if (string.IsNullOrWhiteSpace(tenant.TenantName))
            {
                errors.Add(new EntityValidationResponse { PropertyName = "TenantName", ErrorMessage = "TenantName is required." });
            }
            else if (tenant.TenantName.Length > TenantNameLength)
            {
                errors.Add(new EntityValidationResponse { PropertyName = "TenantName", ErrorMessage = "TenantName cannot be more than 40 characters." });
            }

            return errors;
        }

        /// <summary>
        /// Checks that the body holds a tenant (the controller checks the operation's own needs).
        /// </summary>
        /// <param name="actionContext">The context of the action; the body is among its arguments.</param>
        /// <returns>What is wrong.</returns>
        public IEnumerable<EntityValidationResponse> PutValidate(HttpActionContext actionContext)
        {
            var errors = new List<EntityValidationResponse>();
            if (GetTenant(actionContext) == null)
            {
                errors.Add(new EntityValidationResponse { PropertyName = "tenantEntity", ErrorMessage = "The body must hold a tenant." });
            }

            return errors;
        }

        /// <summary>
        /// Nothing to check: a GET or DELETE has no body.
        /// </summary>
        /// <param name="actionContext">The context of the action.</param>
        /// <returns>No errors.</returns>
        public IEnumerable<EntityValidationResponse> GetValidate(HttpActionContext actionContext)
        {
            return Enumerable.Empty<EntityValidationResponse>();
        }

        private static Tenant GetTenant(HttpActionContext actionContext)
        {
            return actionContext.ActionArguments.Values.OfType<Tenant>().FirstOrDefault();
        }
    }
}
