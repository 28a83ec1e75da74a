// Stand-in for the data held by the historian's servers (storage, tag search, tenant table, data subscription
// store, runtime database): loaded from a JSON file (stubs/data/historian.json, or the file the setting
// DataFile names), kept in memory and shared by the server stand-ins of this folder.
using System.Collections.Generic;
using System.IO;
using ElleLix.Historian.Models;
using ElleLix.Historian.Models.DataSubscriptionManagement;
using Newtonsoft.Json;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// The data of the server stand-ins.
    /// </summary>
    public class HistorianData
    {
        /// <summary>Gets or sets the tenant table.</summary>
        public List<Tenant> Tenants { get; set; } = new List<Tenant>();

        /// <summary>Gets or sets the tags.</summary>
        public List<Tag> Tags { get; set; } = new List<Tag>();

        /// <summary>Gets or sets the raw values of the tags.</summary>
        public List<DataValue> Values { get; set; } = new List<DataValue>();

        /// <summary>Gets or sets the tag groups.</summary>
        public List<TagGroup> TagGroups { get; set; } = new List<TagGroup>();

        /// <summary>Gets or sets the data sources.</summary>
        public List<DataSource> DataSources { get; set; } = new List<DataSource>();

        /// <summary>Gets or sets the system parameters of the runtime database.</summary>
        public List<SystemParameter> SystemParameters { get; set; } = new List<SystemParameter>();

        /// <summary>Gets or sets the data subscriptions.</summary>
        public List<DataSubscription> DataSubscriptions { get; set; } = new List<DataSubscription>();

        /// <summary>
        /// Loads the data from a JSON file.
        /// </summary>
        /// <param name="path">The file.</param>
        /// <returns>The data.</returns>
        public static HistorianData Load(string path)
        {
            return JsonConvert.DeserializeObject<HistorianData>(File.ReadAllText(path));
        }
    }
}
