/*
 * Exposes data subscriptions as an OData entity set for the caller's tenant, with actions to list,
 * read by key, register and delete. Each action resolves the tenant from the current user and
 * scopes its repository or task work to that tenant. Reads go straight to a repository from
 * RepositoryFactory with a 30-second cancellation budget. Writes are delegated to tasks from
 * TaskFactory, whose result status is mapped to an HTTP outcome. Caught exceptions are passed to
 * CommonUtil.CommonExceptionHandler, and what it returns is thrown.
 */
#region using..
using ElleLix.Historian.Models.DataSubscriptionManagement;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.Tasks;
using ElleLix.Historian.Tasks.DataSubscription;
using Microsoft.Data.OData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Query;
using System.Web.Http.OData.Routing;
#endregion

namespace ElleLix.Historian.OData.V1
{
	public class DataSubscriptionsController : ODataControllerBase
	{
		#region Configure settings
		/// <summary>
		/// Registers the DataSubscriptions entity set with DataSubscriptionId as its key while the
		/// OData model is built.
		/// </summary>
		public static void ConfigureEntity(ODataModelBuilder modelBuilder)
		{
			var entityType = modelBuilder.EntitySet<DataSubscription>("DataSubscriptions").EntityType;
			entityType.HasKey(e => e.DataSubscriptionId);
		}
		#endregion Configure settings

		#region Web API Methods
		/// <summary>
		/// Get the set of data subscriptions for the current account.
		/// </summary>
		[EnableQuery(
					MaxNodeCount = 1000,
					AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Select |
										  AllowedQueryOptions.Top | AllowedQueryOptions.Format,
					AllowedLogicalOperators = AllowedLogicalOperators.Or |
											  AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
					AllowedArithmeticOperators = AllowedArithmeticOperators.None
				)]
		public async Task<IEnumerable<DataSubscription>> Get(ODataQueryOptions opts)
		{
			try
			{
				var tenant = await GetTenantAsync(this.User);
				if (tenant == null)
				{
					throw new HttpResponseException(HttpStatusCode.BadRequest);
					return new DataSubscription[] { };
				}

				// Top and skip are read from the query options before fetching, then applied in
				// memory to the full tenant list below. For example, skip 10 and top 5 return
				// items 11 to 15.
				var top = CommonUtil.PreValidateTop(opts);
				var skip = CommonUtil.PreValidateSkip(opts);

				var repository = await this.RepositoryFactory.GetDataSubscriptionRepositoryAsync();
				// A missing repository yields an empty set rather than an error.
				if (repository == null)
				{
					return new DataSubscription[] { };
				}

				// CancelAfter(30000) cancels the token after 30 seconds, which bounds the
				// repository call that receives it. The source is disposed when the method exits.
				using var cancellationTokenSource = new CancellationTokenSource();
				cancellationTokenSource.CancelAfter(30000);

				var queryParameter = new DataSubscriptionQueryParameter()
				{
					TenantId = tenant.TenantId.ToString(),
					SubscriptionCancellationToken = cancellationTokenSource.Token
				};

				var dataSubscriptionList = await repository.GetAllForTenantAsync(queryParameter);

				// ToArray runs the skip, take and conversion before the method returns, so the
				// token source is disposed only after this work is done. Each model is converted
				// together with the tenant.
				return dataSubscriptionList.Skip(skip).Take(top).Select<Models.DataSubscription, DataSubscription>(
					ds => DataSubscription.FromModel(tenant, ds)).ToArray();
			}
			catch (Exception ex)
			{
				throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving data Subscriptions");
			}
		}

		/// <summary>
		/// Get data subscription with the provided data subscription key for current account.
		/// </summary>
		public async Task<IHttpActionResult> Get([FromODataUri] string key)
		{
			try
			{
				var tenant = await GetTenantAsync(this.User);
				if (tenant == null)
				{
					return Unauthorized();
				}

				var repository = await this.RepositoryFactory.GetDataSubscriptionRepositoryAsync();
				if (null == repository)
				{
					return NotFound();
				}

				using var cancellationTokenSource = new CancellationTokenSource();
				cancellationTokenSource.CancelAfter(30000);

				var dataSubscription = await repository.GetDataSubscriptionByIdAsync(tenant.TenantId.ToString(), key,
					cancellationTokenSource.Token);
				if (dataSubscription == null)
				{
					return NotFound();
				}

				// The lookup is already given the tenant id, but a record whose tenant differs is
				// still reported as not found rather than returned.
				if (dataSubscription.TenantId != tenant.TenantId)
				{
					return NotFound();
				}

				return Ok(DataSubscription.FromModel(tenant, dataSubscription));
			}
			catch (Exception ex)
			{
				throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving data Subscriptions by key");
			}
		}

		/// <summary>
		/// Registers a new data subscription for the current account.
		/// </summary>
		/// <param name="entity">data subscription information</param>
		public async Task<IHttpActionResult> Post([FromBody] DataSubscription entity)
		{
			// The stopwatch times the whole action, because the finally block records the elapsed
			// time on every exit, including failures and the conflict path.
			Stopwatch taskWatch = new Stopwatch();
			taskWatch.Start();

			try
			{
				var tenant = await this.GetTenantAsync(this.User);

				if (tenant == null)
				{
					return Unauthorized();
				}

				// The null-conditional check covers both a null body and a blank name, and both
				// end in the common exception handler.
				if (string.IsNullOrWhiteSpace(entity?.DataSubscriptionName))
					throw new ArgumentException("Key (DataSubscription name) is empty or null");

				// The tenant is overwritten from the caller, so a tenant id sent in the body is
				// not used.
				entity.TenantId = tenant.TenantId;

				var dataSubscription = DataSubscription.ToModel(entity);

				var task = await this.TaskFactory.GetRegisterDataSubscriptionTaskAsync(this.User, dataSubscription);

				// Get the result of registerDataSubscriptionResult
				RegisterDataSubscriptionResult registerDataSubscriptionResult = await task.ExecuteAsync();

				// An existing registration maps to 409 Conflict. Any other non-success status
				// becomes a generic exception carrying the task's message.
				if (registerDataSubscriptionResult.Status == RegisterDataSubscriptionStatus.RegisteredAlready)
					return Conflict();

				if (registerDataSubscriptionResult.Status != RegisterDataSubscriptionStatus.Success)
				{
					// Throw an exception as other statuses are considered unsuccessful
					throw new Exception(registerDataSubscriptionResult.Message);
				}

				// The 201 Created body is built from the model returned by the task, not from the
				// posted entity.
				entity = DataSubscription.FromModel(tenant, registerDataSubscriptionResult.DataSubscription);
				return Created(entity);
			}
			catch (Exception ex)
			{
				throw CommonUtil.CommonExceptionHandler(ex, "Error registering data Subscriptions");
			}
			finally
			{
				HistorianPerformanceCounter.RecordDataSubscriptionCreationTime(taskWatch.Elapsed);
			}
		}

		/// <summary>
		/// Deletes the data subscription with the provided key
		/// </summary>
		public async Task<IHttpActionResult> Delete([FromODataUri] string key)
		{
			try
			{
				if (string.IsNullOrEmpty(key))
					throw new ArgumentException("Key (DataSubscription id) is empty or null");

				var task = await this.TaskFactory.GetDeleteDataSubscriptionTaskAsync(this.User, key);

				// The tenant here comes from the delete task rather than from GetTenantAsync. A
				// missing task or tenant, or a disabled tenant, is raised as an exception and goes
				// to the common handler.
				if (task == null || task.Tenant == null)
				{
					throw new Exception("Invalid Tenant Id");
				}

				if (task.Tenant.Disabled)
				{
					throw new Exception("Tenant is disabled");
				}

				DeleteDataSubscriptionResult deleteDataSubscriptionResult = await task.ExecuteAsync();

				if (deleteDataSubscriptionResult.Status != DeleteDataSubscriptionStatus.Success)
				{
					throw new Exception(deleteDataSubscriptionResult.Message);
				}

				// The HTTP status comes from the task result rather than a fixed code, and the
				// body is a plain-text confirmation naming the key.
				var response = new HttpResponseMessage(deleteDataSubscriptionResult.StatusCode);

				response.Content = new StringContent("Data subscription " + key + " deleted successfully");

				return ResponseMessage(response);
			}
			catch (Exception ex)
			{
				throw CommonUtil.CommonExceptionHandler(ex, $"Error deleting data subscription: {key}");
			}
		}
		#endregion Web API Methods
	}
}
