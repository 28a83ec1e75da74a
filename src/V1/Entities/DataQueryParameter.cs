using System.Collections.Generic;
using System.Xml.Serialization;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// Query paramater for Historian Data API
    /// </summary>
    public class BaseDataQueryParameter
    {
        ///<Summary>
        /// Top
        /// </Summary>
        public int? Top { get; set; }

        ///<Summary>
        /// Skip
        /// </Summary>
        public int? Skip { get; set; } 

        ///<summary>
        /// suppport for select clause 
        /// </summary>
        public string Select { get; set; }


    }

    /// <summary>
    /// Query paramater for Historian Data API
    /// </summary>
    public class DataQueryParameter : BaseDataQueryParameter
    {
        /// <Summary>
        /// Fully Qualified Name of a tag
        /// </Summary>
        public IEnumerable<string> FQN { get; set; }

        /// <Summary>
        /// Start time of the query
        /// </Summary>
        public System.DateTimeOffset? StartDateTime { get; set; }

        /// <Summary>
        /// End time of the query
        /// </Summary>
        public System.DateTimeOffset? EndDateTime { get; set; }

        /// <Summary>
        ///  Retrieval mode of the query
        /// </Summary>
        public string RetrievalMode { get; set; }

        /// <Summary>
        /// Resolution in milliseconds
        /// </Summary>
        public double? Resolution { get; set; }

        /// <Summary>
        /// Minimum time interval in milliseconds between two consecutive time deadband values
        /// </Summary>
        public int? TimeDeadband { get; set; }

        /// <Summary>
        /// Minimum value redundancy in percentage
        /// </Summary>
        public double? ValueDeadband { get; set; }

        /// <Summary>
        ///  Option for retrieval query: MaxPoints (default) or IncludeBounds
        /// </Summary>
        public string Option { get; set; }

        /// <Summary>
        ///  Rule for qualify query: Good (default) or LastGood
        /// </Summary>
        public string QualityRule { get; set; }

        /// <Summary>
        ///  Interpolation type for the query: LastKnown (default) or Linear
        /// </Summary>
        public string InterpolationType { get; set; }


        /// <Summary>
        ///  Version for data query
        /// </Summary>
        public string Version { get; set; }

        public string PredefinedSummary { get; set; }

        /// <Summary>
        /// Time zone for the time mapping
        /// </Summary>
        public string TimeZone { get; set; }

        public IEnumerable<string> SliceBy { get; set; }

        public IEnumerable<string> GroupBy { get; set; }
       
        public int? DurationHours { get; set; }

        public string TagFilter { get; set; }

        public uint? QueryTimeout { get; set; }

    }
}
