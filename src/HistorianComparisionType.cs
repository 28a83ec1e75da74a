namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Enumerated type defining historian IN predicate comparison types
    /// </summary>
    public enum HistorianComparisionType
    {
        /// <summary>
        /// The value matches the criteria.
        /// </summary>
        Equal = 0,

        /// <summary>
        /// The value does not match the criteria.
        /// </summary>
        NotEqual = 1,

        /// <summary>
        /// The value is less than the criterion value.
        /// </summary>
        LessThan = 2,

        /// <summary>
        /// The value is not less than the criterion value.
        /// </summary>
        NotLessThan = 3,

        /// <summary>
        /// The value is greater than the criterion value.
        /// </summary>
        GreaterThan = 4,

        /// <summary>
        /// The value is not greater than the criterion value.
        /// </summary>
        NotGreaterThan = 5,

        /// <summary>
        /// The value is less than or equal to the criterion value.
        /// </summary>
        LessThanEqual = 6,

        /// <summary>
        /// The value is not less than or equal to the criterion value.
        /// </summary>
        NotLessThanEqual = 7,

        /// <summary>
        /// The value is greater than or equal to the criterion value.
        /// </summary>
        GreaterThanEqual = 8,

        /// <summary>
        /// The value is not greater than or equal to the criterion value.
        /// </summary>
        NotGreaterThanEqual = 9,

        /// <summary>
        /// The value begins with the criterion value.
        /// </summary>
        Begins = 10,

        /// <summary>
        /// The value does not begin with the criterion value.
        /// </summary>
        NotBegins = 11,

        /// <summary>
        /// The value contains the criterion value.
        /// </summary>
        Contains = 12,

        /// <summary>
        /// The value does not contain the criterion value.
        /// </summary>
        NotContains = 13,

        /// <summary>
        /// The value exists.
        /// </summary>
        Exists = 14,

        /// <summary>
        /// The value does not exist.
        /// </summary>
        NotExists = 15,

        /// <summary>
        /// The value ends with the criterion value.
        /// </summary>
        EndWith = 16,

        /// <summary>
        /// The value does not end with the criterion value.
        /// </summary>
        NotEndWith = 17
    }
}
