using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData.Query;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Tracing;
using Microsoft.Data.OData;

namespace ElleLix.Historian.OData.Helpers
{
    /// <summary>
    /// Reads $top and $skip, and turns exceptions into HTTP errors.
    /// </summary>
    public static class CommonUtil
    {
        /// <summary>
        /// The number of entities a response holds when $top is not given: the page size of the feed serializer.
        /// </summary>
        public const int DefaultPageSize = 5000;

        /// <summary>
        /// Gets the $top of the query options.
        /// </summary>
        /// <param name="opts">The query options, or null.</param>
        /// <returns>The $top; the page size when there is none.</returns>
        /// <exception cref="ArgumentException">$top is not a non-negative integer.</exception>
        public static int PreValidateTop(this ODataQueryOptions opts)
        {
            return opts == null || opts.Top == null ? DefaultPageSize : ParseNonNegative(opts.Top.RawValue, "$top");
        }

        /// <summary>
        /// Gets the $skip of the query options.
        /// </summary>
        /// <param name="opts">The query options, or null.</param>
        /// <returns>The $skip; 0 when there is none.</returns>
        /// <exception cref="ArgumentException">$skip is not a non-negative integer.</exception>
        public static int PreValidateSkip(this ODataQueryOptions opts)
        {
            return opts == null || opts.Skip == null ? 0 : ParseNonNegative(opts.Skip.RawValue, "$skip");
        }

        /// <summary>
        /// Gets the Top of a query body.
        /// </summary>
        /// <param name="parameter">The query body.</param>
        /// <returns>The Top; the page size when there is none.</returns>
        /// <exception cref="ArgumentException">Top is negative.</exception>
        public static int PreValidateTop(BaseDataQueryParameter parameter)
        {
            return parameter.Top.HasValue ? CheckNonNegative(parameter.Top.Value, "Top") : DefaultPageSize;
        }

        /// <summary>
        /// Gets the Skip of a query body.
        /// </summary>
        /// <param name="parameter">The query body.</param>
        /// <returns>The Skip; 0 when there is none.</returns>
        /// <exception cref="ArgumentException">Skip is negative.</exception>
        public static int PreValidateSkip(BaseDataQueryParameter parameter)
        {
            return parameter.Skip.HasValue ? CheckNonNegative(parameter.Skip.Value, "Skip") : 0;
        }

        /// <summary>
        /// Gives the exception to throw for an exception caught in an action: an HttpResponseException as it is;
        /// 400 for bad input (ArgumentException, ODataException, FormatException) with the message and the
        /// exception's message in the body; 500 with the message otherwise.
        /// </summary>
        /// <param name="ex">The exception caught.</param>
        /// <param name="message">What failed.</param>
        /// <returns>The exception to throw.</returns>
        public static Exception CommonExceptionHandler(Exception ex, string message)
        {
            if (ex is HttpResponseException)
            {
                return ex;
            }

            HttpResponseMessage response;
            if (ex is ArgumentException || ex is ODataException || ex is FormatException)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent(message + ": " + ex.Message) };
            }
            else
            {
                ElleLixEventSource.Log.Error(message + ": " + ex);
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(message) };
            }

            return new HttpResponseException(response);
        }

        private static int ParseNonNegative(string value, string name)
        {
            int number;
            if (!int.TryParse(value, out number))
            {
                throw new ArgumentException("Invalid " + name + " '" + value + "': it must be a non-negative integer.");
            }

            return CheckNonNegative(number, name);
        }

        private static int CheckNonNegative(int value, string name)
        {
            if (value < 0)
            {
                throw new ArgumentException("Invalid " + name + " '" + value + "': it must be a non-negative integer.");
            }

            return value;
        }
    }
}
