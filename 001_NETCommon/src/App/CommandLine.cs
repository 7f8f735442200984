/*
 * Parses arguments of the form /name=value once, at construction, into a map with lowercase keys.
 * The typed getters then look options up by name, ignoring case, and return the caller's default
 * when the option is missing or its text doesn't convert.
 */
using System;
using System.Collections.Generic;

namespace NETCommon.App
{
    public class CommandLine
    {
        char sep = '/';

        string[] args;
        Dictionary<string, string> values;
        
        public CommandLine(string[] args, char sep)
        {
            this.args = args;
            this.sep = sep;
            
            this.values = new Dictionary<string, string>();

            string[] parts;

            foreach (string arg in args)
            {
                // Splitting drops empty pieces and only the first two pieces are used: "/size=10"
                // gives name "size" and value "10", "/size=a=b" keeps only "a", and "/flag" gives
                // a single piece, so its value is the empty string.
                parts = arg.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length != 0)
                {
                    // Get rid of the leading separators
                    string argName = parts[0].TrimStart(new char[] { sep });
                    // A repeated name overwrites the earlier entry, so the last occurrence wins;
                    // double quotes around the value are stripped.
                    values[argName.ToLower()] = parts.Length == 1 ? "" : parts[1].Trim(new char[]{'"'});
                }
            }
        }

        public CommandLine(string[] args)
            : this(args, '/')
        {
        }

        public bool IsOptionExists(string key)
        {
            return values.ContainsKey(key.ToLower());
        }

        /// <summary>
        /// Returns the stored string when the key is present, otherwise the default object
        /// unchanged, which the typed getters then convert.
        /// </summary>
        public object GetOption(string key, object defaultValue)
        {
            string value = null;
            
            if (values.TryGetValue(key.ToLower(), out value ))
            {
                return value;
            }
            
            return defaultValue;
        }

        public string GetString(string key, string defaultValue)
        {
            try
            {
                return Convert.ToString(GetOption(key, defaultValue));
            }
            catch
            {
                return defaultValue;
            }
        }

        public int GetInt32(string key, int defaultValue)
        {
            try
            {
                return Convert.ToInt32(GetOption(key, defaultValue));
            }
            catch
            {
                return defaultValue;
            }
        }

        public DateTime GetDateTime(string key, DateTime defaultValue)
        {
            try
            {
                return Convert.ToDateTime(GetOption(key, defaultValue));
            }
            catch
            {
                return defaultValue;
            }
        }

        public Enum GetEnum(string key, Enum defaultValue)
        {
            // Parses case-insensitively into the default's enum type; unlike the other getters
            // there is no catch, so text that names no member raises from Enum.Parse instead of
            // yielding the default.
            return (Enum)Enum.Parse(defaultValue.GetType(), GetString(key, defaultValue.ToString()), true);
        }

        public float GetFloat(string key, float defaultValue)
        {
            try
            {
                return (float)(Convert.ToDouble(GetOption(key, defaultValue), System.Globalization.CultureInfo.InvariantCulture));
            }
            catch
            {
                return defaultValue;
            }
        }

        public bool GetBool(string key, bool defaultValue)
        {
            try
            {
                // A bare flag such as "/debug" stores an empty value, which Convert.ToBoolean
                // rejects, so the default comes back; use IsOptionExists to test bare flags.
                return Convert.ToBoolean(GetOption(key, defaultValue), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
