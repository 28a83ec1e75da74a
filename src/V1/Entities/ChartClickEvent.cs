/*
 * Converts chart click records between the OData entity and the Models type in both directions,
 * copying User, FavoriteId, FQN and Time field for field. A null input on either side yields an
 * empty object rather than null.
 */
using System;
using System.Web;

namespace ElleLix.Historian.OData.V1.Entities
{
    public class ChartClickEvent
    {
        public string User { get; set; }
        public string FavoriteId { get; set; }
        public string FQN { get; set; }
        public DateTime Time { get; set; }

        public static ChartClickEvent FromModel(Models.ChartClickEvent model)
        {
            // A null model gives an entity whose strings are null and whose Time stays at
            // default(DateTime), which is DateTime.MinValue.
            if (model == null)
                return new ChartClickEvent();

            return new ChartClickEvent()
            {
                FavoriteId = model.FavoriteId,
                FQN = model.FQN,
                Time = model.Time,
                User = model.User
            };
        }

        public static Models.ChartClickEvent GetModelFromEntity(ChartClickEvent entity)
        {
            if (entity == null)
                return new Models.ChartClickEvent();

            return new Models.ChartClickEvent()
            {
                FavoriteId = entity.FavoriteId,
                FQN = entity.FQN,
                Time = entity.Time,
                User = entity.User
            };
        }
    }
}
