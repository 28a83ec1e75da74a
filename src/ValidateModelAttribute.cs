/*
 * Optionally runs an entity validator, named by a type string, against the incoming request and
 * turns its results into model state errors. The validator is created fresh on each request, and
 * the check it runs depends on the HTTP method: POST and PUT have their own checks, while GET and
 * DELETE share one. Afterwards, any invalid model state ends the request with a 400 response,
 * whether the errors came from the validator or from model binding.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Helps to validate the entity being created on the client side
    /// </summary>
    public class ValidateModelAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// private member
        /// </summary>
        private string validatorModel;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="type"></param>
        public ValidateModelAttribute(string type)
        {
            this.validatorModel = type;
        }

        /// <summary>
        /// In the event of failures we are creating an error response
        /// </summary>
        /// <param name="actionContext">context of the current action</param>
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            IEnumerable<EntityValidationResponse> validationResponse = null;
            if (!string.IsNullOrWhiteSpace(this.validatorModel))
            {
                // The type name is resolved with Type.GetType, and Activator.CreateInstance needs
                // a public parameterless constructor on that type.
                IEntityValidator validatorModelObj = Activator.CreateInstance(Type.GetType(this.validatorModel)) as IEntityValidator;

                if (actionContext.Request.Method == HttpMethod.Post)
                {
                    validationResponse = validatorModelObj.PostValidate(actionContext);
                }
                else if (actionContext.Request.Method == HttpMethod.Put)
                {
                    validationResponse = validatorModelObj.PutValidate(actionContext);
                }
                else if (actionContext.Request.Method == HttpMethod.Get 
                    | actionContext.Request.Method == HttpMethod.Delete)
                {
                    // Any other method leaves validationResponse null, so only errors already in
                    // model state can fail such a request.
                    validationResponse = validatorModelObj.GetValidate(actionContext);
                }
            }

            if (validationResponse != null)
            {
                foreach (EntityValidationResponse item in validationResponse)
                {
                    ModelState modelState = new ModelState();
                    modelState.Errors.Add(item.ErrorMessage);
                    // Removing the key first stops Add from failing on a duplicate key, and the
                    // validator's message replaces any earlier errors for that property.
                    actionContext.ModelState.Remove(item.PropertyName);
                    actionContext.ModelState.Add(new KeyValuePair<string, ModelState>(item.PropertyName, modelState));                    
                }
            }

            if (actionContext.ModelState.Count > 0)
            {
                if (!actionContext.ModelState.IsValid)
                {
                    // Setting Response stops the action from running, and the client gets the
                    // model state errors in the body.
                    actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, actionContext.ModelState);
                }
            }
        }
    }
}
