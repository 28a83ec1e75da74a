/*
 * Exposes tenant lifecycle operations: provisioning, status queries, deletion, disabling and
 * renaming. Post checks that automatic provisioning is enabled and that no tenant is already
 * provisioned, being provisioned or marked for deletion. It then writes a tenant record in the
 * Provisioning state with default limits and runs the provisioning task. Delete and the Disable
 * operation of Put do not change data directly: they send a TenantManagementRequest through
 * TenantManagementRequestNotification and answer 202 when the send succeeds. Failures are logged
 * with a new GUID errorId that also appears in the 500 response, so a response can be matched to
 * its log entry.
 */
using ElleLix.Historian.Management;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.ModelValidators;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;
using Microsoft.Data.Edm;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using System.Web.Http.Results;
using System.Security.Claims;
using System.Linq;

namespace ElleLix.Historian.OData.V1
{
    public class ProvisionTenantController : ODataControllerBase
    {
        /// <summary>
        /// Name of the request header read by ReadPermanentDeleteHeaderInfo.
        /// </summary>
        private const string PermanentDeleteTenant = "X-PermanentDelete-Tenant";
        /// <summary>
        /// Upper bound on tenant name length, checked by the UpdateName operation of Put.
        /// </summary>
        private const int TenantNameLength = 40;

        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            modelBuilder.EntitySet<Tenant>("ProvisionTenant").EntityType.HasKey(tenant => tenant.TenantId);
        }

        [ValidateModel("ElleLix.Historian.OData.ModelValidators.ProvisionTenantModelValidator")]
        public async Task<IHttpActionResult> Post([FromBody] Historian.OData.V1.Entities.Tenant tenantEntity)
        {
            // The model is converted before the try block so the catch can log its TenantId.
            var tenantModel = ElleLix.Historian.OData.V1.Entities.Tenant.ToModel(tenantEntity);

            try
            {
                var task = TaskFactory.GetProvisionTenantTask(tenantModel);
                if (!task.AutoTenantProvisionEnabled())
                {
                    // If automatic provisioning is switched off, the request gets 403 with an
                    // OData error body and nothing is written.
                    return this.ResponseMessage(Request.CreateErrorResponse(
                        HttpStatusCode.Forbidden,
                        new Microsoft.Data.OData.ODataError
                        {
                            ErrorCode = HttpStatusCode.Forbidden.ToString(),
                            Message = "Tenant provisioning is disabled"
                        }));
                }
                // A null status is treated as a tenant with no existing provisioning.
                var tenantStatus = await task.GetTenantStatus();
                if (tenantStatus != null)
                {
                    if (tenantStatus.Status == Models.TenantStatus.Provisioned ||
                        tenantStatus.Status == Models.TenantStatus.Provisioning)
                    {
                        // A tenant that is already provisioned, or still being provisioned, gets
                        // 409.
                        return Conflict();
                    }
                }

                // Any other existing status, apart from MarkedForDeletion, falls through and
                // provisioning runs again.
                if (tenantStatus != null && tenantStatus.Status == Models.TenantStatus.MarkedForDeletion)
                {
                    return BadRequest("Tenant marked for deletion");
                }

                // The record is stored in the Provisioning state before the task runs.
                tenantModel.Status = new Models.TenantCreationStatus
                {
                    Status = Models.TenantStatus.Provisioning
                };

                // add entry to default grouping with group Id -1
                tenantModel.TenantGroupId = -1;

                // default tag count limits
                tenantModel.TagCountLimt =  5000;
                // Default limits: 5000 tags, 25000 history tags and 5000 auto-summarized tags.
                tenantModel.HistoryTagCountLimt = 25000;
                tenantModel.AutoSummarizationTagCountLimt = 5000;
                tenantModel.EventStorage = new Models.EventConfiguration();

                // The tenant record is created before provisioning starts.
                await RepositoryFactory.GetTenantRepository().CreateAsync(tenantModel);
                // The result is awaited, so the request does not return until ExecuteAsync
                // finishes or throws.
                await Task.Run(async () => await task.ExecuteAsync());
            }
            catch (Exception ex)
            {
                // The full exception goes only to the log. The response carries just the errorId
                // and tenant id.
                var errorId = Guid.NewGuid();
                ElleLixEventSource.Log.Error(
                    string.Format("Error in provisioning tenant, errorId:{0}, tenantId: {1}\r\nMessage:{2}", errorId, tenantModel.TenantId, ex));
                
                return InternalServerError(new Exception(string.Format("Error in provisioning tenant, errorId:{0}, tenantId: {1}", errorId, tenantModel.TenantId)));
            }

            // 202 is returned only after the record is created and the task completes.
            var response = new HttpResponseMessage(HttpStatusCode.Accepted);
            return this.ResponseMessage(response);
        }

        public async Task<IHttpActionResult> GetStatus([FromODataUri] string key)
        {
            Models.TenantCreationStatus status;

            try
            {
                Guid tenantId;

                // A key that is not a GUID is rejected with 400 before any lookup.
                if (!Guid.TryParse(key, out tenantId))
                {
                    return BadRequest("Invalid tenant id");
                }

                // The task is built from a tenant model that holds only the TenantId.
                var task = TaskFactory.GetProvisionTenantTask(new Models.Tenant() { TenantId = tenantId });
                status = await task.GetTenantStatus();
                // A null status throws when Status is read here, and the catch reports it as a
                // 500.
                ElleLixEventSource.Log.Info(string.Format("Provisioning status of TenantId: {0} is {1}", key, status.Status));
            }
            catch (Exception ex)
            {
                var errorId = Guid.NewGuid();
                ElleLixEventSource.Log.Error(
                    string.Format("Error in retrieving status of tenant provisioning, errorId:{0}\r\n{1}", errorId, ex));

                // Unlike Post, this response includes the exception message along with the
                // errorId.
                return InternalServerError(new Exception(string.Format("ErrorId: {0}, Error Message: {1}", errorId, ex.Message)));
            }

            return Ok<V1.Entities.TenantCreationStatus>(V1.Entities.TenantCreationStatus.FromModel(status));
        }

        public async Task<IHttpActionResult> Delete([FromODataUri] string key)
        {
            try
            {
                Guid tenantId;

                if (!Guid.TryParse(key, out tenantId))
                {
                    return BadRequest("Invalid tenant id");
                }

                //  Get requested tenant
                var tenantModel = await RepositoryFactory.GetTenantRepository().GetTenantAsync(tenantId);

                //  Get user's tenant
                var userTenant = ODataAsyncHelper.RunSync<Models.Tenant>(async () => await GetTenantAsync(User));

                // If either tenant is missing, the request gets 400 and no notification is sent.
                if (tenantModel == null || userTenant == null)
                {
                    ElleLixEventSource.Log.Warning("Failed to delete tenant because we couldn't find the requested tenant or user tenant");
                    return BadRequest("Tenant not found");
                }

                //  Verify tenant ID's are the same
                if (tenantModel.TenantId != userTenant?.TenantId)
                {
                    ElleLixEventSource.Log.Warning("Failed to delete tenant because tenant ids don't match");
                    return BadRequest("Invalid tenant id");
                }

                // Deletion only works through the notifier. Without one, the request fails with
                // 500.
                if (TenantManagementRequestNotification != null)
                {
                    var notification = new TenantManagementRequest
                    {
                        Operation = TenantManagementOperation.Delete,
                        TenantId = tenantModel.TenantId.ToString(),
                        Product = "WWO"
                    };

                    // A false result from NotifyAsync becomes a 500.
                    var status = await TenantManagementRequestNotification.NotifyAsync(notification, this.User);

                    if (!status)
                    {
                        return InternalServerError(new Exception("Error in deleting tenant, tenantId: " + key));
                    }
                }
                else
                {
                    return InternalServerError(new Exception("Error in deleting tenant, tenantId: " + key));
                }

                // 202 means only that the delete request was sent.
                return new StatusCodeResult(System.Net.HttpStatusCode.Accepted, this);
            }
            catch (Exception ex)
            {
                var errorId = Guid.NewGuid();

                ElleLixEventSource.Log.Error(
                    string.Format("Error in deleting tenant, errorId:{0}, tenantId: {1}\r\nMessage:{2}", errorId, key, ex));

                return InternalServerError(new Exception(string.Format("Error in deleting tenant, errorId:{0}, tenantId: {1}", errorId, key)));
            }
        }

        [ValidateModel("ElleLix.Historian.OData.ModelValidators.ProvisionTenantModelValidator")]
        public async Task<IHttpActionResult> Put([FromODataUri] string key, [FromBody] Historian.OData.V1.Entities.Tenant tenantEntity)
        {
            try
            {
                Guid tenantGuid;

                if (!Guid.TryParse(key, out tenantGuid))
                {
                    return BadRequest("Invalid tenant id");
                }

                // A missing body or a model that fails validation is rejected before the tenant
                // lookup.
                if ((tenantEntity == null) || (ModelState.IsValid == false))
                {
                    return BadRequest("Invalid tenant update request");
                }

                var repository = RepositoryFactory.GetTenantRepository();
                // Looks up the tenant whose RowKey equals the normalized GUID string.
                var tenant = repository.GetAll(
                                    string.Format("RowKey eq '{0}'", tenantGuid.ToString()),
                                    null);
                // if nothing is returned
                if (tenant.Count() == 0 || tenant.First().MarkedForDeletion)
                {
                    return BadRequest("Tenant not found");
                }

                if (ElleLix.Historian.Management.TenantManagementOperation.UpdateName == tenantEntity.TenantOperation)
                {
                    if (tenantEntity == null || string.IsNullOrEmpty(tenantEntity.TenantName))
                    {
                        return BadRequest("Tenant name cannot be empty or null");
                    }

                    // Example: a 41-character name is rejected, while one of exactly 40 characters
                    // passes.
                    if (tenantEntity.TenantName.Length > TenantNameLength)
                    {
                        return BadRequest("Tenant name cannot be more than 40 characters");
                    }

                    // duplicate checking
                    var duplicate = repository.GetAll(
                       "TenantName eq '" + BuildTenantQueryFilter(tenantEntity.TenantName) + "'",
                       null);

                    // A match is allowed only when it is this same tenant. For example, if another
                    // tenant already uses the requested name, the rename gets 400.
                    if (duplicate.Count() > 0 && !tenantGuid.Equals(duplicate.First().TenantId))
                    {
                        return BadRequest("Duplicate tenant name or tenant name in use");
                    }
                }

                // Only Disable and UpdateName act here. Any other operation passes validation and
                // returns 202 with no change.
                switch (tenantEntity.TenantOperation)
                {
                    case ElleLix.Historian.Management.TenantManagementOperation.Disable:
                        if (TenantManagementRequestNotification != null)
                        {
                            var notification = new TenantManagementRequest
                            {
                                Operation = tenantEntity.TenantOperation,
                                TenantId = tenantGuid.ToString(),
                                Product = "WWO"
                            };

                            // As in Delete, disabling is only requested through the notifier, and
                            // a false result becomes a 500.
                            var status = await TenantManagementRequestNotification.NotifyAsync(notification, this.User);

                            if (!status)
                            {
                                return InternalServerError(new Exception("Error in disable tenant, tenantId: " + key));
                            }
                        }
                        else
                        {
                            return InternalServerError(new Exception("Error in disable tenant, tenantId: " + key));
                        }

                        break;

                    case ElleLix.Historian.Management.TenantManagementOperation.UpdateName:
                        var values = new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "TenantName" , tenantEntity.TenantName }
                        };
                        // Only the TenantName value is merged into the stored record for this key,
                        // so other fields stay unchanged.
                        await repository.MergeAsync(string.Empty, key, values);
                        break;
                }

                return new StatusCodeResult(System.Net.HttpStatusCode.Accepted, this);
            }
            catch (Exception ex)
            {
                var errorId = Guid.NewGuid();
                ElleLixEventSource.Log.Error(
                    string.Format("Error in update tenant operation {0}, errorId:{1}, tenantId: {2}\r\nMessage:{3}", tenantEntity.TenantOperation, errorId, key, ex));

                return InternalServerError(new Exception(string.Format("Error in update tenant operation {0}, errorId:{1}, tenantId: {2}", tenantEntity.TenantOperation, errorId, key)));
            }
        }

        public async Task<IHttpActionResult> GetDeleteStatus([FromODataUri] string key)
        {
            Models.TenantDeletionStatus status = null;
            try
            {
                Guid tenantId;

                if (!Guid.TryParse(key, out tenantId))
                {
                    return BadRequest("Invalid tenant id");
                }

                // The task is built with the current user and a tenant model that holds only the
                // TenantId.
                var task = TaskFactory.GetDeleteTenantTask(User, new Models.Tenant() { TenantId = tenantId });

                status = await task.GetDeleteTenantStatus();
                // A null status throws here and is reported through the catch as a 500.
                ElleLixEventSource.Log.Info(string.Format("Deleting status of TenantId: {0} is {1}", key, status.Status));
            }
            catch (Exception ex)
            {
                var errorId = Guid.NewGuid();
                ElleLixEventSource.Log.Error(
                    string.Format("Error in retrieving status of delete tenant, errorId:{0}\r\n{1}", errorId, ex));

                return InternalServerError(new Exception(string.Format("ErrorId: {0}, Error Message: {1}", errorId, ex.Message)));
            }

            return Ok<V1.Entities.TenantDeletionStatus>(V1.Entities.TenantDeletionStatus.FromModel(status));
        }

        public async Task<IHttpActionResult> GetDisableStatus([FromODataUri] string key)
        {
            Models.TenantDisableStatus status = null;
            try
            {
                Guid tenantId;

                if (!Guid.TryParse(key, out tenantId))
                {
                    return BadRequest("Invalid tenant id");
                }

                //  Get requested tenant
                var tenantModel = await RepositoryFactory.GetTenantRepository().GetTenantAsync(tenantId);

                if (tenantModel == null)
                {
                    // An unknown tenant gives status None with 200, not an error.
                    status = new Models.TenantDisableStatus
                    {
                        Status = Models.TenantStatus.None
                    };
                }
                else
                {
                    status = new Models.TenantDisableStatus
                    {
                        Status = tenantModel.Disabled ? Models.TenantStatus.Disabled : Models.TenantStatus.Enabled
                    };
                }

                ElleLixEventSource.Log.Info(string.Format("Disabling status of TenantId: {0} is {1}", key, status.Status));
            }
            catch (Exception ex)
            {
                var errorId = Guid.NewGuid();
                ElleLixEventSource.Log.Error(
                    string.Format("Error in retrieving status of disable tenant, errorId:{0}\r\n{1}", errorId, ex));

                return InternalServerError(new Exception(string.Format("ErrorId: {0}, Error Message: {1}", errorId, ex.Message)));
            }

            return Ok<V1.Entities.TenantDisableStatus>(V1.Entities.TenantDisableStatus.FromModel(status));
        }

        /// <summary>
        /// Returns true only when the header is present and its first value parses as true.
        /// bool.TryParse ignores case, so "True" gives true, while a missing header or a value such
        /// as "yes" gives false.
        /// </summary>
        private bool ReadPermanentDeleteHeaderInfo()
        {
            bool permanentDelete = false;
            if (Request.Headers.Contains(PermanentDeleteTenant))
            {
                if (!bool.TryParse(Request.Headers.GetValues(PermanentDeleteTenant).First(), out permanentDelete))
                {
                    permanentDelete = false;
                }
            }

            return permanentDelete;
        }

        /// <summary>
        /// Copies the tenant's store, limit, search and key settings into a DeletedTenant record.
        /// The record starts with delete status Provisioning and Recoverable set to true.
        /// </summary>
        private Models.DeletedTenant CreateDeletedTenantEntity(Models.Tenant tenant)
        {
            Models.DeletedTenant deletedTenant = new Models.DeletedTenant
            {
                AuthorizationCertificateThumbprint = tenant.AuthorizationCertificateThumbprint,
                AutoSummarization = tenant.AutoSummarization,
                ConfigurationStore = tenant.ConfigurationStore,
                DocumentDBCollectionName = tenant.DocumentDBCollectionName,
                EventStore = tenant.EventStore,
                AnalyticsStore = tenant.AnalyticsStore,
                RawDataStore = tenant.RawDataStore,
                MetadataStorageType = tenant.MetadataStorageType,
                MetadataStore = tenant.MetadataStore,
                RetrievalEnabled = tenant.RetrievalEnabled,
                SecuredEncryptionKey = tenant.SecuredEncryptionKey,
                Status = tenant.Status,
                StorageApiEndpoint = tenant.StorageApiEndpoint,
                TagCountLimt = tenant.TagCountLimt,
                TenantGroupId = tenant.TenantGroupId,
                TenantId = tenant.TenantId,
                TenantName = tenant.TenantName,
                ValueStore = tenant.ValueStore,
                DeleteStatus = new Models.TenantDeletionStatus { Status = Models.TenantStatus.Provisioning },
                Recoverable = true, // We assume that it is recoverable as default value, can be overridden if the header contains it
                HistoryTagCountLimt = tenant.HistoryTagCountLimt,
                AutoSummarizationTagCountLimt = tenant.AutoSummarizationTagCountLimt,
                SearchServiceName = tenant.SearchServiceName,
                SearchServiceKey = tenant.SearchServiceKey,
                SearchIndexMigrationStatus = tenant.SearchIndexMigrationStatus,
                EventStorage = tenant.EventStorage,
                TraceFlags = tenant.TraceFlags
            };

            if (ReadPermanentDeleteHeaderInfo())
            {
                // When the permanent-delete header is true, ExpiresOn is set to the current UTC
                // time. Otherwise it is left unset.
                deletedTenant.ExpiresOn = DateTimeOffset.UtcNow;
            }

            return deletedTenant;
        }

        /// <summary>
        /// Prepares a tenant name for use inside a quoted table filter literal.
        /// </summary>
        private string BuildTenantQueryFilter(string tabledataQueryFilter)
        {
            // Single quotes are doubled so the name cannot end the literal early. For example,
            // O'Neil becomes O''Neil.
            tabledataQueryFilter = tabledataQueryFilter.Replace("'", "''"); // setting escape character for single quote
            tabledataQueryFilter = tabledataQueryFilter.Replace("\\", "\\");
            return tabledataQueryFilter;
        }
    }
}
