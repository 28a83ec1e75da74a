namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// A system parameter of the historian.
    /// </summary>
    public class SystemParameter
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the value.</summary>
        public string Value { get; set; }

        /// <summary>
        /// Makes the entity of a system parameter.
        /// </summary>
        /// <param name="model">The system parameter.</param>
        /// <returns>The entity.</returns>
        public static SystemParameter FromModel(Models.SystemParameter model)
        {
            return new SystemParameter { Name = model.Name, Value = model.Value };
        }
    }
}
