/*
 * Converts between objects and JSON text with Newtonsoft.Json, and turns parsed JSON into plain
 * Hashtable, ArrayList and scalar values. Encode installs process-wide JsonConvert defaults on its
 * first call: nulls skipped, the DateTimeFormat pattern, a depth limit and loop skipping. Those
 * defaults therefore reach later JsonConvert calls, including both Decode overloads, only after
 * Encode has run once. Decode parses untyped JSON and walks the result with toObject. ToHashtable
 * gives a similar flattening as an extension on an existing JObject, through ConvertJToken and
 * ConvertJArray.
 */
using System;
using System.Collections;
using Newtonsoft.Json;

namespace Talsanix.Web.Core.Util
{
    public static class JSON
    {
        /// <summary>
        /// Set once the JsonConvert defaults have been installed, so later calls return at once.
        /// </summary>
        static bool defaultSetting = false;
        private static void DefaultSetting()
        {
            if (defaultSetting) return;
            defaultSetting = true;
            JsonSerializerSettings setting = new JsonSerializerSettings();
            setting.NullValueHandling = NullValueHandling.Ignore;
            setting.DateFormatString = DateTimeFormat;
            setting.MaxDepth = 32 * 2;
            setting.TypeNameHandling = TypeNameHandling.None;
            setting.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            // The lambda hands back the same settings instance on every call, so every later
            // serialization shares one settings object.
            JsonConvert.DefaultSettings = () =>
            {
                return setting;
            };
        }
        /// <summary>
        /// Read only when the defaults are installed, so changing it after the first Encode no
        /// longer affects serialization.
        /// </summary>
        public static string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public static string Encode(object o)
        {
            DefaultSetting();
            // Null input, and any object whose ToString gives "null", yields null rather than JSON
            // text.
            if (o == null || o.ToString() == "null")
                return null;
            else if (o != null && (o.GetType() == typeof(String) || o.GetType() == typeof(string)))
            {
                return o.ToString();
            }
            return JsonConvert.SerializeObject(o);
        }

        public static object Decode(string json)
        {
            // Empty or null input returns an empty string, not null.
            if (string.IsNullOrEmpty(json))
                return "";

            object jo = JsonConvert.DeserializeObject(json);
            if (jo == null)
                return null;
            // A JSON string literal may itself hold JSON, so it is parsed once more; if that parse
            // fails, the plain string is kept.
            if (jo.GetType() == typeof(string) || jo.GetType() == typeof(String))
            {
                try
                {
                    jo = JsonConvert.DeserializeObject(jo.ToString());
                }
                catch (JsonException)
                {
                }
            }
            object o = toObject(jo);
            return o;
        }

        public static object Decode(String json, Type type)
        {
            // Typed deserialization is handed straight to JsonConvert, with no special handling of
            // empty input.
            return JsonConvert.DeserializeObject(json, type);
        }

        private static object toObject(object o)
        {
            if (o == null) return null;
            if (o.GetType() == typeof(String))
            {
                string temp = o.ToString();
                // A string shaped like yyyy-MM-ddTHH:mm:ss becomes a DateTime: 19 characters, with
                // '-' at index 4, 'T' at 10 and ':' at 13. Other strings stay strings.
                if (temp.Length == 19
                    && temp[10] == 'T'
                    && temp[4] == '-'
                    && temp[13] == ':')
                {
                    o = Convert.ToDateTime(o);
                }
            }
            else if (o is Newtonsoft.Json.Linq.JObject)
            {
                Newtonsoft.Json.Linq.JObject jo = o as Newtonsoft.Json.Linq.JObject;
                var h = new Hashtable();
                foreach (var item in jo)
                {
                    h[item.Key] = toObject(item.Value);
                }
                o = h;
            }
            else if (o is System.Collections.IList)
            {
                // Copies the items into a new ArrayList and converts each element in place, so
                // JArray elements become Hashtables, lists or scalars.
                ArrayList temp = new ArrayList();
                temp.AddRange(o as System.Collections.IList);
                for (int i = 0, j = temp.Count; i < j; i++)
                {
                    temp[i] = toObject(temp[i]);
                }
                o = temp;
            }
            else if (typeof(Newtonsoft.Json.Linq.JValue) == o.GetType())
            {
                // Unwraps the JValue and converts its inner value, so string values still get the
                // date check.
                Newtonsoft.Json.Linq.JValue v = (Newtonsoft.Json.Linq.JValue)o;
                o = toObject(v.Value);
            }
            return o;
        }


        public static Hashtable ToHashtable(this Newtonsoft.Json.Linq.JObject jObject)
        {
            Hashtable obj = new Hashtable();
            // A null JObject gives an empty Hashtable rather than null.
            if (jObject == null)
            {
                return obj;
            }
            foreach (Newtonsoft.Json.Linq.JProperty jp in jObject.Properties())
            {
                var name = jp.Name;
                object value = ConvertJToken(jp.Value);
                obj[name] = value;
            }
            return obj;
        }
        private static object ConvertJToken(Newtonsoft.Json.Linq.JToken token)
        {
            switch (token.Type)
            {
                case Newtonsoft.Json.Linq.JTokenType.Object:
                    return ((Newtonsoft.Json.Linq.JObject)token).ToHashtable();
                case Newtonsoft.Json.Linq.JTokenType.Array:
                    return ConvertJArray((Newtonsoft.Json.Linq.JArray)token);
                case Newtonsoft.Json.Linq.JTokenType.Bytes:
                case Newtonsoft.Json.Linq.JTokenType.Boolean:
                case Newtonsoft.Json.Linq.JTokenType.Date:
                case Newtonsoft.Json.Linq.JTokenType.Float:
                case Newtonsoft.Json.Linq.JTokenType.Guid:
                case Newtonsoft.Json.Linq.JTokenType.Integer:
                case Newtonsoft.Json.Linq.JTokenType.String:
                case Newtonsoft.Json.Linq.JTokenType.TimeSpan:
                case Newtonsoft.Json.Linq.JTokenType.Uri:
                    return ((Newtonsoft.Json.Linq.JValue)token).Value;
                case Newtonsoft.Json.Linq.JTokenType.Null:
                    return null;
                // Remaining token types, such as comments or raw tokens, are kept as their JSON
                // text.
                default:
                    return token.ToString();
            }
        }
        private static ArrayList ConvertJArray(Newtonsoft.Json.Linq.JArray jArray)
        {
            ArrayList items = new ArrayList();
            foreach (Newtonsoft.Json.Linq.JToken atoken in jArray)
            {
                items.Add(ConvertJToken(atoken));
            }
            return items;
        }
    }
}
