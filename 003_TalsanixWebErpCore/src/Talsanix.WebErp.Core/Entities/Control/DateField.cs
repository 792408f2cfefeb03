/*
 * A date input field whose format, default value and limits are shaped for the client. value is
 * rendered with the format property, and dateType marks formats that include hours.
 */
using System;
using System.Data;
using Talsanix.Web.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class DateField : Field
    {
        public DateField(DataRow row) : base(row)
        {
            defaultXtype = "fields.Date";
        }

        private string _format;

        /// <summary>
        /// An empty format falls back to yyyy-MM-dd. DD is rewritten to dd, so YYYY-MM-DD becomes
        /// YYYY-MM-dd.
        /// </summary>
        public override string format
        {
            get => string.IsNullOrEmpty(_format) ? "yyyy-MM-dd" : (_format ?? "").Replace("DD", "dd");
            set => _format = value;
        }

        public override object value
        {
            get
            {
                var f = format;
                // A default source starting with {#p_ and no default value is returned untouched
                // as a placeholder.
                if ((defaultsource ?? "").StartsWith("{#p_") && string.IsNullOrEmpty(defaultval?.ToString() ?? ""))
                {
                    return defaultsource;
                }

                // With neither a default source nor a default value, the field has no value.
                if (string.IsNullOrEmpty(defaultsource ?? "") && string.IsNullOrEmpty(defaultval?.ToString() ?? "")
                )
                    return null;

                // When defaultval does not parse, including when it is empty but defaultsource is
                // set, the current time is used.
                var _value = DateTime.TryParse(defaultval?.ToString() ?? "", out DateTime dt);

                if (!_value)
                    dt = DateTime.Now;
                return dt.ToString(f);
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object min => LimitMinValue;

        /// <summary>
        /// Only returned when LimitMaxValue parses as a date; min is passed through without that
        /// check.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object max
        {
            get
            {
                if (string.IsNullOrEmpty(LimitMaxValue?.ToString() ?? ""))
                    return null;
                if (DateTime.TryParse(LimitMaxValue?.ToString() ?? "", out DateTime dt))
                {
                    return LimitMaxValue;
                }

                return null;
            }
        }

        /// <summary>
        /// The check is case-insensitive, so yyyy-MM-dd HH:mm gives datetime, while a format
        /// without hours gives null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object dateType => (format ?? "").ToLower().IndexOf("hh") > -1 ? "datetime" : null;
    }
}
