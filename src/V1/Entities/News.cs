/*
 * Builds the OData News entity from a model, copying Id and passing Properties through only when
 * it holds entries.
 */
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;

namespace ElleLix.Historian.OData.V1.Entities
{
    public class News
    {
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
        
        public IDictionary<string, object> Properties { get; set; }

        public static News FromModel(Models.News model)
        {

            if (model == null)
                return new News();

            News entity = new News()
            {
                Id = model.Id,
            };

            // A null or empty dictionary leaves Properties null; a null Id is also left out of
            // serialized JSON because of the attribute on Id.
            if (model.Properties != null && model.Properties.Count > 0)
            {
                entity.Properties = model.Properties;
            }

            return entity;
        }
    }
}
