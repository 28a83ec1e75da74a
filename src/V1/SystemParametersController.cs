/*
 * Serves the SystemParameters entity set, keyed by Name. The collection GET reads parameters from
 * a per-user repository, passing along the raw $filter text, and then pages them with $skip and
 * $top. The keyed GET looks up one parameter by name. Both obtain the repository for the caller
 * through GetPort(true) and route failures through the common exception handler.
 */
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.Repositories;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Query;

namespace ElleLix.Historian.OData.V1
{
    public class SystemParametersController : ODataControllerBase
    {
        /// <summary>
        /// Registers the SystemParameters entity set with Name as its only key.
        /// </summary>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            var systemParameters = modelBuilder.EntitySet<SystemParameter>("SystemParameters");
            var map = systemParameters.EntityType;
            map.HasKey(systemParameter => systemParameter.Name);
        }

        #region get methods

        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Top | AllowedQueryOptions.Skip | AllowedQueryOptions.Format,
        AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
        AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<SystemParameter>> Get(ODataQueryOptions opts)
        {
            //for qicklaunch we need to add impersonation to get the right sa/local port
            var winId = User.Identity as WindowsIdentity;
            // Impersonation starts only after the repository is obtained and top and skip are
            // validated, so it covers just the read. It is undone in finally. When the identity is
            // not a WindowsIdentity, winId is null and no impersonation happens.
            WindowsImpersonationContext ctx = null;
            try
            {
                ISystemParameterRepository respository =
                    await RepositoryFactory.GetSystemParameterRepositoryAsync(User, GetPort(true));

                if (respository == null)
                {
                    return new SystemParameter[0];
                }

                var top = CommonUtil.PreValidateTop(opts);
                var skip = CommonUtil.PreValidateSkip(opts);
                // The $filter text is handed to the repository unparsed; with no $filter, null is
                // passed.
                var filter = opts.Filter == null ? null : opts.Filter.RawValue;
                ctx = winId?.Impersonate();
                IEnumerable<Models.SystemParameter> queryResult;
                queryResult = respository.GetAll(filter);
                queryResult = ApplySkipAndTop(queryResult, skip, top);

                // ToArray forces enumeration before finally undoes impersonation, so any deferred
                // work in the repository result also runs as the caller.
                return queryResult.Select(SystemParameter.FromModel).ToArray();
            }

            catch (Exception ex)
            {
                //Throw an Http exception for OData
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving system parameters");
            }
            finally
            {
                if (ctx != null)
                {
                    ctx.Undo();
                }
            }
        }

        /// <summary>
        /// Keyed GET. A missing repository and an unknown name both answer 404, and this path uses
        /// no impersonation.
        /// </summary>
        public async Task<IHttpActionResult> Get([FromODataUri] string key)
        {
            try
            {
                ISystemParameterRepository respository =
                    await RepositoryFactory.GetSystemParameterRepositoryAsync(User, GetPort(true));

                if (respository == null)
                {
                    return NotFound();
                }

                Models.SystemParameter queryResult = await respository.GetSystemParameterByNameAsync(key);

                if (queryResult == null)
                {
                    return NotFound();
                }

                return Ok(SystemParameter.FromModel(queryResult));
            }
            catch (Exception ex)
            {
                //Throw an Http exception for OData
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving system parameters");
            }
        }
        #endregion
    }
}
