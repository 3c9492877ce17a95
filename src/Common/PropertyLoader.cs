using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LandeRen.Foundation.Common
{
    /// <summary>
    /// Reads the properties a service is configured with: the values it was given, or, when it was
    /// given none, the process's environment variables of the same names.
    /// </summary>
    public class PropertyLoader
    {
        private readonly IDictionary<String, String> properties;

        public PropertyLoader() : this(null) { }

        public PropertyLoader(IDictionary<String, String> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// Gets the property, or the default value when it is not set or empty.
        /// </summary>
        public String getProperty(String key, String defaultValue)
        {
            String value = null;
            if (properties == null)
            {
                value = Environment.GetEnvironmentVariable(key);
            }
            else
            {
                properties.TryGetValue(key, out value);
            }
            return String.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// Gets the property converted by the parser, or the default value when it is not set.
        /// </summary>
        public T GetProperty<TParser, T>(String key, T defaultValue) where TParser : TypeConverter, new()
        {
            String value = getProperty(key, null);
            return value == null ? defaultValue : (T)new TParser().ConvertFromInvariantString(value);
        }
    }

    /// <summary>
    /// Parses an int property.
    /// </summary>
    public class Int32Parser : Int32Converter { }
}
