using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using CyleNia.XML;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// Contains a row of data (methods and data to return a snapshot for a row).
    /// </summary>
    public class RowData
    {
        /// <summary>
        /// Keys may be any object. Cache entries written by GetAsDouble and GetAsInt share this
        /// dictionary with the source values, so the cache keys must not collide with data keys.
        /// </summary>
        public Dictionary<object, object> Data = new Dictionary<object, object>();


        /// <summary>
        /// A constructor to be used by other classes.
        /// </summary>
        public RowData()
        {
        }

        private bool _isRecent = false;

        public object GetAsObject(object key)
        {
            if (Data.TryGetValue(key, out object value))
            {
                return value;
            }
            return null;
        }
        public DateTime? GetAsDateTime(object key)
        {
            if (Data.TryGetValue(key, out object value))
            {
                if (value is DateTime dt)
                {
                    return dt;
                }
                return null;
            }
            return null;
        }
        public bool? GetAsBool(object key)
        {
            if (Data.TryGetValue(key, out object value))
            {
                if (value is bool flag)
                {
                    return flag;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Look up a value in the Data field for a given key, and then try to return it in string form.
        /// 
        /// This takes care of things like allowing either an integer or a floating point number to
        /// match a string.
        /// </summary>
        /// <param name="StringKey">The key to find in the Data field.</param>
        /// <param name="ifNotFound">What to return if the key is not present.</param>
        /// <returns>The found value in string form, or default.</returns>
        public string GetAsString(object StringKey, string ifNotFound = "")
        {
            if (Data.TryGetValue(StringKey, out object result))
            {
                // Doubles use the invariant culture so the text does not change with the user's
                // locale; other types use their own ToString.
                if (result is double d)
                {
                    return ServerFormats.ToString(d);
                }
                if (result != null)
                {
                    return result.ToString();
                }
                return ifNotFound;
            }
            return ifNotFound;
        }

        /// <summary>
        /// Check for a Color and return it if found.
        /// </summary>
        /// <param name="stringKey"></param>
        /// <param name="defaultColor"></param>
        /// <returns></returns>
        public Color GetAsColor(object stringKey, Color defaultColor)
        {
            Color result = defaultColor;

            if (Data.TryGetValue(stringKey, out object value))
            {
                if (value is Color c)
                {
                    result = c;
                }
            }

            return result;
        }

        /// <summary>
        /// Look up a value in the Data field and return it as a double, or the default if it can't be converted.
        /// </summary>
        /// <param name="StringKey">The key to find in the Data field.</param>
        /// <param name="defaultValue">What to return if the key is not present.</param>
        /// <returns>The found value or default.</returns>
        public double GetAsDouble(object StringKey, double defaultValue)
        {
            // set some defaults
            double result = defaultValue;

            // Check for the key, that was sent down.
            if (Data.TryGetValue(StringKey, out object value))
            {
                // Decimals convert directly; any other type is parsed from its invariant text. A
                // value that will not parse leaves the default in place.
                if (value != null)
                {
                    if (value is double d)
                    {
                        result = d;
                    }
                    else if (value is decimal m)
                    {
                        result = (double)m;
                    }
                    else if (ServerFormats.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out double val))
                    {
                        result = val;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// This function helps us understand if we have data in our internal cache.
        /// </summary>
        /// <param name="StringKey">The key to find in the Data field.</param>
        /// <param name="CacheKey">The key to find in the Data field, this is for our internal caching system.</param>
        /// <returns>The found value, or null if it can't be converted.</returns>
        public double? GetAsDouble(object StringKey, object CacheKey)
        {
            if (CacheKey != null && Data.TryGetValue(CacheKey, out object value))
            {
                // A cache hit returns the stored result, including a cached null for a failed
                // parse. The cast throws if the cache key holds a value that is not a double.
                return (double?)value;
            }
            else
            {
                double? result = null;
                if (Data.TryGetValue(StringKey, out value))
                {
                    if (value != null)
                    {
                        if (ServerFormats.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out double val))
                        {
                            result = val;
                        }
                    }
                }
                if (CacheKey != null)
                {
                    // Failures are cached too, so a bad source value is parsed only once.
                    Data[CacheKey] = result;
                }
                return result;
            }
        }

        /// <summary>
        /// This function helps us understand if we have data in our internal cache.
        /// </summary>
        /// <param name="StringKey">The key to find in the Data field.</param>
        /// <param name="CacheKey">The key to find in the Data field, this is for our internal caching system.</param>
        /// <param name="defaultValue">What to return if the key is not present.</param>
        /// <returns>The found value or default.</returns>
        public double GetAsDouble(object StringKey, object CacheKey, double defaultValue)
        {
            return GetAsDouble(StringKey, CacheKey) ?? defaultValue;
        }

        /// <summary>
        /// This function helps us understand if we have data in our internal cache.
        /// </summary>
        /// <param name="StringKey">The key to find in the Data field.</param>
        /// <param name="CacheKey">The key to find in the Data field, this is for our internal caching system.</param>
        /// <returns>The found value, or null if it can't be converted.</returns>
        public int? GetAsInt(object StringKey, object CacheKey)
        {
            if (CacheKey != null && Data.TryGetValue(CacheKey, out object value))
            {
                // The cast throws if the cache key holds a value that is not an int, for example
                // one cached by GetAsDouble under the same key.
                return (int?)value;
            }
            else
            {
                int? result = null;
                if (Data.TryGetValue(StringKey, out value))
                {
                    if (value != null)
                    {
                        if (ServerFormats.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out int val))
                        {
                            result = val;
                        }
                    }
                }
                if (CacheKey != null)
                {
                    Data[CacheKey] = result;
                }
                return result;
            }
        }

        /// <summary>
        /// This function helps us understand if we have data in our internal cache.
        /// </summary>
        /// <param name="StringKey">The key to find in the Data field.</param>
        /// <param name="CacheKey">The key to find in the Data field, this is for our internal caching system.</param>
        /// <param name="defaultValue">What to return if the key is not present.</param>
        /// <returns>The found value or default.</returns>
        public int GetAsInt(object StringKey, object CacheKey, int defaultValue)
        {
            return GetAsInt(StringKey, CacheKey) ?? defaultValue;
        }

        /// <summary>
        /// Create a string representation (mostly) for sending this data over the wire
        /// or to the log file.
        /// </summary>
        /// <returns>A string we can send somewhere else.</returns>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder("RowData(");
            bool first = true;
            foreach (KeyValuePair<object, object> pair in Data)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    result.Append("; ");
                }
                if (!(pair.Key is string))
                {
                    result.Append('[');
                    result.Append(pair.Key.GetType().Name);
                    result.Append(']');
                }
                result.Append(pair.Key.ToString());
                result.Append(" => ");
                if (pair.Value == null)
                {
                    result.Append("null");
                }
                else
                {
                    if (!(pair.Value is string))
                    {
                        result.Append('[');
                        result.Append(pair.Value.GetType().Name);
                        result.Append(']');
                    }
                    result.Append(pair.Value.ToString());
                }
            }
            result.Append(')');
            return result.ToString();
        }

        /// <summary>
        /// Do a shallow copy of this row.
        /// </summary>
        /// <returns>A new row with the same content as the old one.</returns>
        public RowData Clone()
        {
            RowData result = new RowData();
            bool isOk = false;
            // Retries until one enumeration finishes without throwing, for example when another
            // thread modifies Data during the copy. While Data keeps changing this loop does not
            // end.
            while (!isOk)
            {
                try
                {
                    // A fresh row on each attempt keeps entries from a failed pass out of the
                    // result.
                    result = new RowData();
                    foreach (KeyValuePair<object, object> pair in Data)
                    {
                        result.Data.Add(pair.Key, pair.Value);
                    }
                    isOk = true;
                }
                catch
                {
                    // try again
                    isOk = false;
                }
            }
            return result;
        }

        public void setRecent(bool r)
        {
            _isRecent = r;
        }

        public bool isRecent()
        {
            return _isRecent;
        }

        private bool _isVisible = true;
        int _id;

        public bool IsVisible()
        {
            return _isVisible;
        }

        public void setVisible(bool value)
        {
            _isVisible = value;
        }

        public int getId()
        {
            return _id;
        }

        public void setId(int value)
        {
            _id = value;
        }
    }
}
