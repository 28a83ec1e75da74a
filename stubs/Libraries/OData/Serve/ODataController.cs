// Stand-in for the controllers of Web API OData v3 (System.Web.Http.OData: ODataController, FromODataUriAttribute,
// MetadataController; Microsoft.AspNet.WebApi.OData 5.x), which no registry serves here.
// Only the members that the project calls; written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http.ModelBinding;
using System.Web.Http.OData.Extensions;
using System.Web.Http.Results;
using System.Web.Http.ValueProviders;
using System.Web.Http.ValueProviders.Providers;
using Microsoft.Data.Edm;
using Microsoft.Data.OData;

namespace System.Web.Http.OData
{
    /// <summary>The base of the OData controllers.</summary>
    public abstract class ODataController : ApiController
    {
        /// <summary>201 Created with the entity.</summary>
        protected virtual IHttpActionResult Created<TEntity>(TEntity entity)
        {
            return new NegotiatedContentResult<TEntity>(HttpStatusCode.Created, entity, this);
        }
    }

    /// <summary>Binds a parameter from the route values that the OData route put there (keys, decoded).</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class FromODataUriAttribute : ModelBinderAttribute
    {
        /// <inheritdoc />
        public override IEnumerable<ValueProviderFactory> GetValueProviderFactories(HttpConfiguration configuration)
        {
            return new ValueProviderFactory[] { new RouteDataValueProviderFactory() };
        }
    }

    /// <summary>Answers the service document (empty OData path) and $metadata.</summary>
    public class MetadataController : ODataController
    {
        /// <summary>The model, written as CSDL.</summary>
        public IEdmModel GetMetadata()
        {
            return this.Request.ODataProperties().Model;
        }

        /// <summary>The entity sets, written as the service document.</summary>
        public ODataWorkspace GetServiceDocument()
        {
            return new ODataWorkspace(this.Request.ODataProperties().Model.EntitySets.Select(s => s.Name));
        }
    }
}
