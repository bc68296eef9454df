/*
 * Reads two settings sources. ConfigReader parses appSettings values into typed results, and
 * ServerSettingsSection looks up (section, name) rows in the settings table on every call, with
 * nothing cached. GlobalSettings holds one shared settings collection and one ServerLogic for the
 * whole process, created when the class is first used.
 */
using System;
using System.Configuration;
using SelraNia.Server.Data;
using SelraNia.Server.Logic;

namespace SelraNia.Common.Config
{
    /// <summary>Reads the program's appSettings.</summary>
    public static class ConfigReader
    {
        public static string GetValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public static string GetValue(string key, string defaultValue)
        {
            // Only a missing key falls back here. A key present with an empty value returns "",
            // unlike the typed overloads, which treat empty as missing.
            return GetValue(key) ?? defaultValue;
        }

        public static bool GetValue(string key, bool defaultValue)
        {
            string value = GetValue(key);
            // A missing or empty value gives defaultValue, but any other text must parse, so "yes"
            // or "1" throws FormatException.
            return string.IsNullOrEmpty(value) ? defaultValue : bool.Parse(value);
        }

        public static int GetValue(string key, int defaultValue)
        {
            string value = GetValue(key);
            return string.IsNullOrEmpty(value) ? defaultValue : int.Parse(value);
        }

        public static long GetValue(string key, long defaultValue)
        {
            string value = GetValue(key);
            return string.IsNullOrEmpty(value) ? defaultValue : long.Parse(value);
        }
    }

    /// <summary>Process-wide server settings and logic objects.</summary>
    public static class GlobalSettings
    {
        public static bool IsServer { get; set; }
        public static ServerSettingsCollection ServerSettings { get; } = new ServerSettingsCollection();
        public static ServerLogic Logic { get; } = new ServerLogic();
    }

    public class ServerLogic
    {
        public DocLogic DocLogic { get; } = new DocLogic();
        public TemplateLogic TemplateLogic { get; } = new TemplateLogic();
    }

    /// <summary>Server settings: rows (section, name, value) of the settings table.</summary>
    public class ServerSettingsCollection
    {
        /// <summary>
        /// Each index access builds a new section object that holds only the section name.
        /// </summary>
        public ServerSettingsSection this[string section] { get { return new ServerSettingsSection(section); } }
    }

    public class ServerSettingsSection
    {
        private readonly string section;

        internal ServerSettingsSection(string section)
        {
            this.section = section;
        }

        public string AsString(string key, string defaultValue)
        {
            object value = Db.Scalar("select value from settings where section = @p0 and name = @p1", section, key);
            // Both a null result and DBNull map to defaultValue.
            return value == null || value is DBNull ? defaultValue : (string)value;
        }

        public int AsInt(string key, int defaultValue)
        {
            string value = AsString(key, null);
            // AsInt("Port", 25) gives 25 when the row is missing or empty, and throws
            // FormatException for non-numeric text.
            return string.IsNullOrEmpty(value) ? defaultValue : int.Parse(value);
        }
    }
}
