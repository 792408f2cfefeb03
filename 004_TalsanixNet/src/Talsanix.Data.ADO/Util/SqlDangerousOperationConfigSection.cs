/*
 * Declares the XML shape of the danger-check section: enabled and action attributes plus an
 * allowPatterns collection of add elements, each carrying one pattern. SqlDangerousOperationConfig
 * reads these values and turns each pattern into a regular expression.
 */
using System.Configuration;

namespace Talsanix.Data.ADO.Util
{
    public class SqlDangerousOperationConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("enabled", DefaultValue = true)]
        public bool Enabled
        {
            // Falls back to true when the stored value is null, matching the declared default, so
            // checking stays on when the attribute is omitted.
            get { return (bool)(this["enabled"] ?? true); }
            set { this["enabled"] = value; }
        }

        [ConfigurationProperty("action", DefaultValue = "Block")]
        public string Action
        {
            // The raw string is returned without validation; the loader treats any value other
            // than LogOnly as Block.
            get { return this["action"] == null ? "Block" : this["action"].ToString(); }
            set { this["action"] = value; }
        }

        [ConfigurationProperty("allowPatterns")]
        [ConfigurationCollection(typeof(SqlDangerousOperationAllowPatternCollection), AddItemName = "add")]
        public SqlDangerousOperationAllowPatternCollection AllowPatterns
        {
            get { return (SqlDangerousOperationAllowPatternCollection)this["allowPatterns"]; }
            set { this["allowPatterns"] = value; }
        }
    }

    public class SqlDangerousOperationAllowPatternCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new SqlDangerousOperationAllowPatternElement();
        }

        /// <summary>
        /// Entries are keyed by their exact pattern text.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((SqlDangerousOperationAllowPatternElement)element).Pattern;
        }
    }

    /// <summary>
    /// 白名单规则: &lt;add pattern="..." /&gt;
    /// </summary>
    public class SqlDangerousOperationAllowPatternElement : ConfigurationElement
    {
        [ConfigurationProperty("pattern", IsKey = true, IsRequired = true)]
        public string Pattern
        {
            get { return (string)this["pattern"]; }
            set { this["pattern"] = value; }
        }
    }
}
