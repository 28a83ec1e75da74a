/*
 * Maps data subscriptions between the OData entity and the Models type. Going out, the enum
 * DataType becomes its name string. Coming in, the string is parsed back case-insensitively, and
 * the Id is recomputed from name and tenant instead of being read from the entity.
 */
using System;
using System.Web;

namespace ElleLix.Historian.OData.V1.Entities
{
    public class DataSubscription
    {
        public Guid DataSubscriptionId { get; set; }
        public string DataSubscriptionName { get; set; }
        public Guid TenantId { get; set; }
        public string EndPoint { get; set; }
        public string DataType { get; set; }
        public string Filter { get; set; }
        public bool Disabled { get; set; }
        public bool OrderedDelivery { get; set; }

        public static DataSubscription FromModel(Models.Tenant tenant, Models.DataSubscription model)
        {

            return new DataSubscription()
            {
                DataSubscriptionId = model.Id,
                DataSubscriptionName = model.Name,
                EndPoint = model.Endpoint,
                Filter = model.Filter,
                DataType = model.DataType.ToString(),
                TenantId = model.TenantId,
                Disabled = model.Disabled,
                OrderedDelivery = model.OrderedDelivery
            };
        }

        public static Models.DataSubscription ToModel(DataSubscription entity)
        {

            Models.DataSubscription model = new Models.DataSubscription()
            {
                Name = entity.DataSubscriptionName,
                TenantId = entity.TenantId,
                Filter = entity.Filter,
                Endpoint = entity.EndPoint,
                Disabled = entity.Disabled,
                OrderedDelivery = entity.OrderedDelivery
            };

            Models.DataSubscriptionType dataSubscriptionType;
            // The parse is case-insensitive, so "valuechange" matches; null, empty or unrecognized
            // text falls back to ValueChange instead of failing.
            if (!Enum.TryParse(entity.DataType, true, out dataSubscriptionType))
            {
                dataSubscriptionType = Models.DataSubscriptionType.ValueChange;
            }
            model.DataType = dataSubscriptionType;
            // The Id is always derived here and DataSubscriptionId on the entity is never read.
            // Name and the hyphenated "D" form of TenantId are upper-cased, so names that differ
            // only in case, such as "Alerts" and "ALERTS" in one tenant, give Generate the same
            // input string.
            model.Id = Models.DataSubscriptionManagement.DeterministicGuid.Generate(model.Name.ToUpperInvariant() + model.TenantId.ToString("D").ToUpperInvariant());
            return model;
        }
    }
}
