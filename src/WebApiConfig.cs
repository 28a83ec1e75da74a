using System.Web.Http;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Formatter;
using ElleLix.Historian.Extensions;
using ElleLix.Historian.OData.V1;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Registers the Historian/v1 OData service: the model of every controller's entity set, the route,
    /// the message handlers and the OData formatters.
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// Name of the OData route.
        /// </summary>
        public const string RouteName = "HistorianV1";

        /// <summary>
        /// Prefix of the OData route.
        /// </summary>
        public const string RoutePrefix = "Historian/v1";

        /// <summary>
        /// Registers the service on the configuration.
        /// </summary>
        /// <param name="config">The configuration of the server.</param>
        public static void Register(HttpConfiguration config)
        {
            var modelBuilder = new ODataModelBuilder();
            ProcessValuesController.ConfigureEntity(modelBuilder);
            SummaryController.ConfigureEntity(modelBuilder);
            AnalogSummaryController.ConfigureEntity(modelBuilder);
            StateSummaryController.ConfigureEntity(modelBuilder);
            TagSearchController.ConfigureEntity(modelBuilder);
            TagSuggestController.ConfigureEntity(modelBuilder);
            TagGroupsController.ConfigureEntity(modelBuilder);
            TagPropertyValuesController.ConfigureEntity(modelBuilder);
            SystemParametersController.ConfigureEntity(modelBuilder);
            DataSubscriptionsController.ConfigureEntity(modelBuilder);
            ProvisionTenantController.ConfigureEntity(modelBuilder);

            config.MapODataServiceRoute(RouteName, RoutePrefix, modelBuilder.GetEdmModel());
            config.MessageHandlers.Add(new ODataFormatQueryHandler());
            config.MessageHandlers.Add(new MessageFilterHandler());
            config.Formatters.InsertRange(0, ODataMediaTypeFormatters.Create(new ProcessODataSerializerProvider()));
        }
    }
}
