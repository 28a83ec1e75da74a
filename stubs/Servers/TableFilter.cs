// Stand-in for the filter evaluation of the historian's table and metadata services (the tenant table, the tag
// and group stores, the runtime database): the filters the callers pass, `Prop eq 'value'` joined by `and` / `or`
// (`and` binds tighter; `''` is a quote inside a value), evaluated against the properties of the rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// Evaluates table filters such as "Source eq 'x' and TagName eq 'y'".
    /// </summary>
    public static class TableFilter
    {
        /// <summary>
        /// Keeps the rows that match a filter.
        /// </summary>
        /// <typeparam name="T">Type of the rows.</typeparam>
        /// <param name="rows">The rows.</param>
        /// <param name="filter">The filter; null or blank keeps all rows.</param>
        /// <param name="comparison">How values are compared.</param>
        /// <param name="resolve">Gives the reader of a property by name; null: <see cref="PropertyReader{T}"/>.</param>
        /// <returns>The rows that match.</returns>
        /// <exception cref="ArgumentException">The filter is not of the supported form or names an unknown property.</exception>
        public static IEnumerable<T> Apply<T>(IEnumerable<T> rows, string filter, StringComparison comparison, Func<string, Func<T, string>> resolve = null)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return rows;
            }

            resolve = resolve ?? PropertyReader<T>;
            var alternatives = Parse(filter)
                .Select(all => all.Select(c => new { Read = resolve(c.Key), c.Value }).ToList())
                .ToList();
            return rows.Where(row => alternatives.Any(all => all.All(c => string.Equals(c.Read(row), c.Value, comparison)))).ToList();
        }

        /// <summary>
        /// Gives the reader of a public property of the rows, as invariant text.
        /// </summary>
        /// <typeparam name="T">Type of the rows.</typeparam>
        /// <param name="name">The name of the property.</param>
        /// <returns>The reader; it gives an empty text for a null value.</returns>
        /// <exception cref="ArgumentException">The rows have no such property.</exception>
        public static Func<T, string> PropertyReader<T>(string name)
        {
            PropertyInfo info = typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (info == null)
            {
                throw new ArgumentException("Unknown property in filter: " + name);
            }

            return row => Convert.ToString(info.GetValue(row), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses a filter into alternatives (joined by or) of conditions (joined by and).
        /// </summary>
        private static List<List<KeyValuePair<string, string>>> Parse(string filter)
        {
            List<string> tokens = Tokenize(filter);
            var alternatives = new List<List<KeyValuePair<string, string>>> { new List<KeyValuePair<string, string>>() };
            int i = 0;
            while (true)
            {
                if (i + 2 >= tokens.Count || !IsName(tokens[i]) || tokens[i + 1] != "eq" || tokens[i + 2][0] != '\'')
                {
                    throw new ArgumentException("Unsupported filter: " + filter);
                }

                alternatives.Last().Add(new KeyValuePair<string, string>(tokens[i], tokens[i + 2].Substring(1)));
                i += 3;
                if (i == tokens.Count)
                {
                    return alternatives;
                }

                if (tokens[i] == "or")
                {
                    alternatives.Add(new List<KeyValuePair<string, string>>());
                }
                else if (tokens[i] != "and")
                {
                    throw new ArgumentException("Unsupported filter: " + filter);
                }

                i++;
            }
        }

        /// <summary>
        /// Splits a filter into words and string literals; a literal is kept as a quote followed by its text.
        /// </summary>
        private static List<string> Tokenize(string filter)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < filter.Length)
            {
                char c = filter[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'')
                {
                    var text = new StringBuilder("'");
                    i++;
                    while (true)
                    {
                        if (i == filter.Length)
                        {
                            throw new ArgumentException("Unterminated string in filter: " + filter);
                        }

                        if (filter[i] == '\'')
                        {
                            if (i + 1 < filter.Length && filter[i + 1] == '\'')
                            {
                                text.Append('\'');
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        text.Append(filter[i]);
                        i++;
                    }

                    tokens.Add(text.ToString());
                }
                else
                {
                    int start = i;
                    while (i < filter.Length && !char.IsWhiteSpace(filter[i]) && filter[i] != '\'')
                    {
                        i++;
                    }

                    tokens.Add(filter.Substring(start, i - start));
                }
            }

            return tokens;
        }

        /// <summary>
        /// Tells whether a token is a property name.
        /// </summary>
        private static bool IsName(string token)
        {
            return (char.IsLetter(token[0]) || token[0] == '_') && token.All(c => char.IsLetterOrDigit(c) || c == '_');
        }
    }
}
