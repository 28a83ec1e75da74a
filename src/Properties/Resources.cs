namespace ElleLix.Historian.OData.Properties
{
    /// <summary>
    /// The texts of the service's messages, and the registry path of the time zones.
    /// </summary>
    public static class Resources
    {
        /// <summary>Message for a resolution that is not a non-negative number.</summary>
        public const string InvalidResolution = "Invalid Resolution: it must be a non-negative number of milliseconds.";

        /// <summary>Message for a time deadband that is not an integer.</summary>
        public const string InvalidTimeDeadBand = "Invalid TimeDeadband: it must be an integer number of milliseconds.";

        /// <summary>Message for a value deadband that is not a number.</summary>
        public const string InvalidValueDeadBand = "Invalid ValueDeadband: it must be a number (percent).";

        /// <summary>Message for a duration that is not a positive integer.</summary>
        public const string InvalidDurationHours = "Invalid DurationHours: it must be a positive integer number of hours.";

        /// <summary>Message for a query timeout out of range.</summary>
        public const string InvalidQueryTimeout = "Invalid QueryTimeout: it must be 0 or from 5000 to 100000 milliseconds.";

        /// <summary>Message for an unknown data version.</summary>
        public const string InvalidDataVersion = "Invalid Version: valid values are Latest or Original.";

        /// <summary>The registry key (under HKEY_LOCAL_MACHINE) of the time zones.</summary>
        public const string TimeZoneRegistryPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones\";
    }
}
