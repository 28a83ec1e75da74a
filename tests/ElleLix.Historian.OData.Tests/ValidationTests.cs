/*
 * Tests ValidateModelAttribute directly, without routing. Each test builds an HttpActionContext
 * whose request has its own HttpConfiguration, sets an optional "body" argument and calls
 * OnActionExecuting with a validator's full type name. It then checks that the response is either
 * still null or a 400 whose HttpError model state has exactly the expected key.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using ElleLix.Historian.OData.V1.Entities;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    /// <summary>
    /// The checks of request bodies: <see cref="ValidateModelAttribute"/> with the data query and tenant validators.
    /// </summary>
    public class ValidationTests
    {
        /// <summary>
        /// Validators are named by full type name, as strings passed to the attribute.
        /// </summary>
        private const string DataQueryValidator = "ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator";

        private const string TenantValidator = "ElleLix.Historian.OData.ModelValidators.ProvisionTenantModelValidator";

        [Theory]
        [InlineData("A", "2020-01-01T00:00:00Z", "2020-01-02T00:00:00Z", null, null)]
        [InlineData("A", null, null, "Daily", null)]
        [InlineData(null, "2020-01-01T00:00:00Z", null, null, "FQN")]
        [InlineData("A", "2020-01-02T00:00:00Z", "2020-01-01T00:00:00Z", null, "StartDateTime")]
        [InlineData("A", null, null, null, "StartDateTime")]
        public void DataQueryNeedsTagsAndATimeRangeThatDoesNotEndBeforeItStarts(string fqn, string start, string end, string predefined, string invalidProperty)
        {
            // When fqn is given, "B" is put in front of it, which yields a two-tag array. A null
            // fqn yields a null array, and the expected key is then "FQN". The expected key is
            // StartDateTime both when the end comes before the start and when there is neither a
            // time range nor a predefined summary.
            var body = new DataQueryParameter
            {
                FQN = fqn == null ? null : new[] { "B", fqn },
                StartDateTime = start == null ? (DateTimeOffset?)null : DateTimeOffset.Parse(start),
                EndDateTime = end == null ? (DateTimeOffset?)null : DateTimeOffset.Parse(end),
                PredefinedSummary = predefined,
            };

            AssertResponse(Validate(DataQueryValidator, HttpMethod.Post, body), invalidProperty);
        }

        [Theory]
        [InlineData("POST", "7d1c4f0e-0000-4000-8000-000000000001", "Plant A", null)]
        [InlineData("POST", "00000000-0000-0000-0000-000000000000", "Plant A", "TenantId")]
        [InlineData("POST", "7d1c4f0e-0000-4000-8000-000000000001", " ", "TenantName")]
        [InlineData("POST", "7d1c4f0e-0000-4000-8000-000000000001", "A name of forty-one characters, one more.", "TenantName")]
        [InlineData("PUT", "00000000-0000-0000-0000-000000000000", null, null)]
        public void TenantNeedsAnIdAndANameOfAtMostFortyCharactersWhenPosted(string method, string tenantId, string name, string invalidProperty)
        {
            // The long-name row has 41 characters and fails on TenantName. The PUT row expects no
            // response even though its name is null.
            var body = new Tenant { TenantId = Guid.Parse(tenantId), TenantName = name };

            AssertResponse(Validate(TenantValidator, new HttpMethod(method), body), invalidProperty);
        }

        [Fact]
        public void MissingBodyOrBindingErrorGives400()
        {
            // With no body argument, the error is keyed by the action parameter name. Delete with
            // no body gets no response at all.
            AssertResponse(Validate(DataQueryValidator, HttpMethod.Post, null), "dataQueryParameter");
            AssertResponse(Validate(TenantValidator, HttpMethod.Put, null), "tenantEntity");
            Assert.Null(Validate(TenantValidator, HttpMethod.Delete, null).Response);

            HttpActionContext context = Context(HttpMethod.Post, new Tenant { TenantId = Guid.NewGuid(), TenantName = "Plant A" });
            // A binding error already in model state gives a 400 keyed by that entry, even though
            // the body itself would pass.
            context.ModelState.AddModelError("tenantEntity.TenantOperation", "Not a tenant operation.");
            new ValidateModelAttribute(TenantValidator).OnActionExecuting(context);
            AssertResponse(context, "tenantEntity.TenantOperation");
        }

        private static HttpActionContext Validate(string validator, HttpMethod method, object body)
        {
            HttpActionContext context = Context(method, body);
            new ValidateModelAttribute(validator).OnActionExecuting(context);
            return context;
        }

        private static HttpActionContext Context(HttpMethod method, object body)
        {
            var request = new HttpRequestMessage(method, "http://localhost/Historian/v1/Set");
            request.SetConfiguration(new HttpConfiguration());
            var context = new HttpActionContext { ControllerContext = new HttpControllerContext { Request = request } };
            if (body != null)
            {
                // A null body adds no argument, which is the missing-body case.
                context.ActionArguments["body"] = body;
            }

            return context;
        }

        private static void AssertResponse(HttpActionContext context, string invalidProperty)
        {
            if (invalidProperty == null)
            {
                Assert.Null(context.Response);
                return;
            }

            Assert.Equal(HttpStatusCode.BadRequest, context.Response.StatusCode);
            // The cast throws if the content is not an ObjectContent holding an HttpError.
            var error = (HttpError)((ObjectContent)context.Response.Content).Value;
            // Comparing the keys as a sequence requires exactly one key, so any extra invalid
            // property fails the test.
            Assert.Equal(new[] { invalidProperty }, error.ModelState.Keys);
        }
    }
}
