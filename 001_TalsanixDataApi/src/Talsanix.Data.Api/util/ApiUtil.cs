/*
 * Fills `{name}`-style placeholders in template strings from a Hashtable, a DataRow or a JObject,
 * and pulls single values out of regex, XML and JSON responses. It also merges and parses URL
 * query strings. All methods are static and keep no shared state. The three placeholder methods
 * share one loop: each token from PublicUtil.GetParamValue has its braces stripped to form a
 * lookup key. Every occurrence of that token is then replaced, and tokens whose key is not found
 * are left in the text.
 */
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Talsanix.Data.Api.util
{
    public static class ApiUtil
    {
        /// <summary>
        /// oldStr is used as a regular expression, not literal text, and only its first match is
        /// replaced; a pattern with no match returns the input unchanged.
        /// </summary>
        public static string Replace(string stringStr, string oldStr, string newStr)
        {
            Regex re = new Regex(oldStr);

            stringStr = re.Replace(stringStr, newStr, 1);

            return stringStr;
        }

        /// <summary>
        /// 根据哈希表值单个替换字符串的对应值
        /// </summary>
        /// <param name="defaultValue"></param>
        /// <param name="hashtable"></param>
        /// <returns></returns>
        public static string ReplaceHashtableValue(string defaultValue, Hashtable hashtable)
        {
            if (!string.IsNullOrWhiteSpace(defaultValue) && hashtable != null)
            {

                var urlArr = PublicUtil.GetParamValue(defaultValue);

                foreach (var url in urlArr)
                {
                    // The key is lowercased before lookup, so the Hashtable's keys must be stored
                    // in lowercase unless it was built with a case-insensitive comparer.
                    var key = url.Replace("}", "").Replace("{", "").ToLower();

                    if (hashtable.ContainsKey(key))
                    {
                        // A key that is present with a null value still removes the placeholder,
                        // replacing it with an empty string.
                        var key_value = hashtable[key]?.ToString() ?? "";

                        defaultValue = defaultValue.Replace(url, key_value);
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// 根据登陆对setting进行替换
        /// </summary>
        /// <param name="defaultValue"></param>
        /// <param name="row"></param>
        /// <returns></returns>
        public static string ReplaceRowValue(string defaultValue, DataRow row)
        {
            if (!string.IsNullOrWhiteSpace(defaultValue) && row != null)
            {

                var urlArr = PublicUtil.GetParamValue(defaultValue);

                foreach (var url in urlArr)
                {
                    var key = url.Replace("}", "").Replace("{", "").ToLower();

                    if (row.Table.Columns.Contains(key))
                    {
                        // A DBNull cell converts to an empty string, so the placeholder is removed
                        // rather than kept.
                        var key_value = row.Table.Columns.Contains(key) ? row[key]?.ToString() ?? "" : "";

                        defaultValue = defaultValue.Replace(url, key_value);
                    }
                }
            }

            return defaultValue;
        }


        /// <summary>
        /// 获取响应正则表达式的匹配值
        /// </summary>
        /// <param name="regexStr">接口响应内提取符号的正则表达式</param>
        /// <param name="ReturnStr">接口响应值内容字符串</param>
        /// <returns></returns>
        public static string GetRegexValueStr(string regexStr, string ReturnStr)
        {
            // The first match is returned; when nothing matches, Match.Value is an empty string.
            var m = Regex.Match(ReturnStr, regexStr);

            return m.Value;
        }


        /// <summary>
        /// 获取XML值
        /// </summary>
        /// <param name="name"></param>
        /// <param name="resultStr"></param>
        /// <returns></returns>
        public static string GetXmlValueStr(string name, string resultStr)
        {
            // "{data.item.code}" becomes ["data", "item", "code"]: every segment but the last
            // names a child element, and the last names an attribute.
            string[] nameArr = name.Replace("{", "").Replace("}", "").Split('.');

            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched
            // while it loads.
            doc.XmlResolver = null;
            //加载Xml文件  
            doc.LoadXml(resultStr);

            XmlElement element = doc.DocumentElement;

            //遍历所有子节点  
            if (element.ChildNodes.Count > 0)
            {
                // The root element is not part of the path; the first segment is matched against
                // the root's children. For example, on `<r><data><item code="7"/></data></r>` the
                // path "data.item.code" returns "7". A single-segment path reads an attribute of
                // the root itself.
                for (int i = 0; i < nameArr.Count(); i++)
                {
                    if (i + 1 != nameArr.Count())
                    {
                        XmlNodeList nodeList = element.ChildNodes; //获取第二层节点
                        bool found = false;
                        // Only the first child with a matching name is followed, and a missing
                        // segment ends the walk with an empty string.
                        foreach (XmlElement el in nodeList)
                        {
                            if (el.Name.Equals(nameArr[i]))
                            {
                                element = el;
                                found = true;
                                break;
                            }
                        }
                        if (!found) return "";
                    }
                    else
                    {
                        return element.Attributes[nameArr[i]]?.Value ?? "";
                    }
                }
            }
            else
            {
                return element.Value;
            }

            return "";
        }


        /// <summary>
        /// 根据Json值批量替换字符串的对应值
        /// </summary>
        /// <param name="jObject"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string ReplaceJsonValue(JObject jObject, string defaultValue)
        {
            if (!string.IsNullOrWhiteSpace(defaultValue) && jObject != null)
            {
                var urlArr = PublicUtil.GetParamValue(defaultValue);

                foreach (var url in urlArr)
                {
                    // Unlike the Hashtable and DataRow versions, the key is not lowercased, so the
                    // JSON path is case-sensitive.
                    var key = url.Replace("}", "").Replace("{", "");
                    var resultValue = GetJSONValue(jObject, key);
                    
                    // A path that selects nothing yields null, so its placeholder stays in the
                    // text.
                    if (resultValue != null)
                    {
                        defaultValue = defaultValue.Replace(url, resultValue != null ? resultValue.ToString() : "");
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// 通过Json路径获取指定节点值【不包括首节点】
        /// </summary>
        /// <param name="json"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static object GetJSONValue(JObject json, string name)
        {
            if (json == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            // A name that was only braces, such as "{}", becomes empty here and returns the whole
            // object serialized as a string instead of a token.
            name = name.Replace("{", "").Replace("}", "");

            if (string.IsNullOrEmpty(name))
            {
                return json.ToString();
            }

            // SelectToken with its default arguments returns null, rather than throwing, when the
            // path matches nothing.
            JToken token = json.SelectToken(name);

            return token;
        }


        /// <summary>
        /// 设置请求地址里的问号Url参数，相同则保留自定义参数，而非问号参数
        /// </summary>
        /// <param name="url"></param>
        /// <param name="queryPms"></param>
        /// <returns></returns>
        public static string SetUrlQueryStr(string url, Hashtable queryPms)
        {
            if (queryPms != null && queryPms.Count > 0)
            {
                // The caller's table is copied, so adding the URL's own parameters does not change
                // it.
                var querycp= new Hashtable(queryPms);

                // Appending "?" makes sure element 1 exists even when the URL has no query. Any
                // text after a second "?" is not read.
                var urlArr = (url + "?").Split('?');

                if (!string.IsNullOrEmpty(urlArr[1]))
                {
                    foreach (var item in urlArr[1].Split('&'))
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            // A bare "flag" becomes "flag=" with an empty value. Splitting into at
                            // most two parts keeps any further "=" inside the value.
                            var keyvalueArr = (item.Contains("=") ? item : item + "=").Split(new[] { '=' }, 2);

                            // A parameter already supplied by the caller wins over the one in the
                            // URL. For example, "p?a=1&b=2" with {a: "9"} yields a=9 and b=2.
                            if (!querycp.ContainsKey(keyvalueArr[0]))
                            {
                                querycp[keyvalueArr[0]] = keyvalueArr[1].Trim();
                            }
                        }
                    }
                }

                var newUrlPms = new StringBuilder();

                foreach (DictionaryEntry item in querycp)
                {
                    // Values are written as they are, each followed by "&". The output keeps a
                    // trailing "&", and the parameter order follows the Hashtable, not the
                    // original URL.
                    newUrlPms.Append(string.Format("{0}={1}&", item.Key, item.Value));
                }

                url = string.Format("{0}?{1}", urlArr[0], newUrlPms);
            }

            return url;
        }

        /// <summary>
        /// Url请求问号参数生成哈希表
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static Hashtable QueryStrToHashe(string url)
        {
            var urlArr = (url + "?").Split('?');

            var newQuerypms = new Hashtable();
            if (!string.IsNullOrEmpty(urlArr[1]))
            {
                foreach (var item in urlArr[1].Split('&'))
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        var keyvalueArr = (item.Contains("=") ? item : item + "=").Split(new[] { '=' }, 2);

                        // When a key repeats, the first occurrence is kept. Values are trimmed but
                        // keys are not.
                        if (!newQuerypms.ContainsKey(keyvalueArr[0]))
                        {
                            newQuerypms[keyvalueArr[0]] = keyvalueArr[1].Trim();
                        }
                    }
                }
            }

            return newQuerypms;
        }

    }
}
