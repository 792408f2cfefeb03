/*
 * Turns a JSON label design into a print job. Compile decodes and checks the design: the printer
 * marker and target, exactly one panel, and a positive panel size. It then compiles every print
 * element once per data context, giving one page per context. CompileElement maps each element
 * type, converts its point-based geometry to millimetres and checks that it fits the panel. For
 * text and code elements it fills in a value through ResolveElementValue and TryResolvePath, which
 * walk dotted and indexed paths in the context. Problems collect in the shared result's Errors and
 * Warnings lists instead of throwing, and any recorded error withholds the job.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 标签机控制台模板编译器。
    /// </summary>
    public static class AppLabelTemplateCompiler
    {
        /// <summary>
        /// Millimetres per point (25.4 / 72). Element geometry in options is read as points, while
        /// the panel width and height are used as millimetres without conversion.
        /// </summary>
        private const double PointToMillimetre = 0.35277777777777775;

        /// <summary>
        /// Tokenises paths such as items[2].name: group 1 captures a name segment between dots and
        /// brackets, and group 2 captures the digits of an index. Dots themselves are never
        /// captured, so that example yields items, [2] and name.
        /// </summary>
        private static readonly Regex PathTokenRegex = new Regex(
            @"([^\.\[\]]+)|\[(\d+)\]",
            RegexOptions.Compiled);

        /// <summary>
        /// Sets result.Job only when no error was recorded. Design-level failures return at once,
        /// while element errors are gathered across every page and element before the final check.
        /// </summary>
        public static AppLabelCompileResult Compile(
            string content,
            IList<Hashtable> dataContexts,
            int templateId,
            string title,
            int publishedVersion,
            int printCount,
            bool validateBindings)
        {
            AppLabelCompileResult result = new AppLabelCompileResult();
            // Null means the content was blank, could not be parsed, or is not a JSON object.
            IDictionary design = DecodeObject(content, result.Errors);
            if (design == null)
            {
                return result;
            }

            if (!string.Equals(GetString(design, "__ywPrinter"), "hiprint", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GetString(design, "target"), "mobileLabel", StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add("模板必须是 target=mobileLabel 的 Hiprint 模板");
                return result;
            }

            IDictionary template = AsDictionary(GetValue(design, "template"));
            // Zero panels and several panels are both rejected; only a single panel is compiled.
            IList panels = AsList(template == null ? null : GetValue(template, "panels"));
            if (panels == null || panels.Count != 1)
            {
                result.Errors.Add("手机标签模板必须且只能包含一个面板");
                return result;
            }

            IDictionary panel = AsDictionary(panels[0]);
            if (panel == null)
            {
                result.Errors.Add("模板面板格式无效");
                return result;
            }

            double pageWidth = GetDouble(panel, "width", 0);
            double pageHeight = GetDouble(panel, "height", 0);
            if (pageWidth <= 0 || pageHeight <= 0)
            {
                result.Errors.Add("标签纸张宽高必须大于 0 毫米");
                return result;
            }

            IList elements = AsList(GetValue(panel, "printElements"));
            // A panel without printElements still produces pages, each with an empty element list.
            if (elements == null) elements = new ArrayList();

            IList<Hashtable> contexts = dataContexts;
            // With no contexts, one empty context is used so that a single page is still produced;
            // bound fields then fail to resolve and are reported per validateBindings.
            if (contexts == null || contexts.Count == 0)
            {
                contexts = new List<Hashtable> { new Hashtable(StringComparer.OrdinalIgnoreCase) };
            }

            ArrayList pages = new ArrayList();
            for (int pageIndex = 0; pageIndex < contexts.Count; pageIndex++)
            {
                // A null entry becomes an empty context, so the page count always equals the
                // context count.
                Hashtable context = contexts[pageIndex] ?? new Hashtable(StringComparer.OrdinalIgnoreCase);
                ArrayList pageElements = new ArrayList();
                for (int i = 0; i < elements.Count; i++)
                {
                    IDictionary source = AsDictionary(elements[i]);
                    // The element index restarts for every page, so an element that fails adds the
                    // same error once per context. Failures never stop the loop.
                    Hashtable compiled = CompileElement(source, context, pageWidth, pageHeight,
                        validateBindings, i, result);
                    if (compiled != null) pageElements.Add(compiled);
                }

                Hashtable page = NewDictionary();
                page["title"] = title ?? string.Empty;
                page["widthMm"] = Round(pageWidth);
                page["heightMm"] = Round(pageHeight);
                page["orientation"] = GetOrientation(panel);
                // Copies are clamped to 1..99; for example, 0 becomes 1 and 150 becomes 99.
                page["copies"] = Math.Max(1, Math.Min(99, printCount));
                page["elements"] = pageElements;
                pages.Add(page);
            }

            if (result.Errors.Count > 0) return result;

            Hashtable job = NewDictionary();
            job["protocol"] = "ls-label/1";
            job["printerType"] = 0;
            job["templateId"] = templateId;
            job["templateVersion"] = publishedVersion;
            job["pages"] = pages;
            // This stores the result's own warnings list, so the job and the result share it.
            job["warnings"] = result.Warnings;
            result.Job = job;
            return result;
        }

        /// <summary>
        /// Returns null when the element is dropped. Invalid or unsupported elements record an
        /// error, while an empty barcode or QR value only records a warning.
        /// </summary>
        private static Hashtable CompileElement(
            IDictionary element,
            Hashtable context,
            double pageWidth,
            double pageHeight,
            bool validateBindings,
            int elementIndex,
            AppLabelCompileResult result)
        {
            if (element == null)
            {
                result.Errors.Add("第 " + (elementIndex + 1) + " 个元素格式无效");
                return null;
            }

            IDictionary options = AsDictionary(GetValue(element, "options")) ?? NewDictionary();
            string type = NormalizeElementType(element);
            string mapped;
            // Only these types are accepted, and the three text variants all collapse to text.
            switch (type)
            {
                case "text":
                case "longtext":
                case "customtext":
                    mapped = "text";
                    break;
                case "barcode":
                    mapped = "barcode";
                    break;
                case "qrcode":
                    mapped = "qrcode";
                    break;
                case "hline":
                    mapped = "hline";
                    break;
                case "vline":
                    mapped = "vline";
                    break;
                case "rect":
                    mapped = "rect";
                    break;
                default:
                    result.Errors.Add("第 " + (elementIndex + 1) + " 个元素类型不受手机标签支持: " + (type ?? "unknown"));
                    return null;
            }

            // The formatter check applies to customtext only; the other text types keep any
            // formatter option without complaint.
            if (type == "customtext" && HasExecutableFormatter(options))
            {
                result.Errors.Add("自定义文本不允许使用 JavaScript formatter");
                return null;
            }
            if (type == "barcode" && !IsCode128(options))
            {
                result.Errors.Add("手机标签首期仅支持 Code128 条码");
                return null;
            }

            // Example: left = 100 pt gives 35.2777… mm, stored as 35.278 after rounding.
            double x = GetDouble(options, "left", 0) * PointToMillimetre;
            double y = GetDouble(options, "top", 0) * PointToMillimetre;
            double width = GetDouble(options, "width", 0) * PointToMillimetre;
            double height = GetDouble(options, "height", 0) * PointToMillimetre;
            // Lines often have no extent on their thin axis. A 0.2 mm default lets them pass the
            // positive-size check below.
            if (mapped == "hline" && height <= 0) height = 0.2;
            if (mapped == "vline" && width <= 0) width = 0.2;
            // The 0.2 mm tolerance allows a slight overrun at the right and bottom edges. On a 40
            // mm wide label, an element ending at 40.15 mm passes, but one ending at 40.3 mm is
            // rejected. Negative positions are never allowed.
            if (width <= 0 || height <= 0 || x < 0 || y < 0 || (x + width) > pageWidth + 0.2 || (y + height) > pageHeight + 0.2)
            {
                result.Errors.Add("第 " + (elementIndex + 1) + " 个元素超出标签边界或尺寸无效");
                return null;
            }

            Hashtable compiled = NewDictionary();
            compiled["type"] = mapped;
            compiled["xMm"] = Round(x);
            compiled["yMm"] = Round(y);
            compiled["widthMm"] = Round(width);
            compiled["heightMm"] = Round(height);
            // Rotation is reduced to either 0 or 90.
            compiled["rotate"] = NormalizeRotation(GetInt(options, "rotate", 0));

            if (mapped == "text" || mapped == "barcode" || mapped == "qrcode")
            {
                // The value is resolved against the current page's context, so the same element
                // can print different text on each page.
                string value = ResolveElementValue(options, context, validateBindings, elementIndex, result);
                // Text may be empty, but a blank code value drops the element with only a warning
                // so the job can still be built. Prefix or suffix text counts as content here.
                if ((mapped == "barcode" || mapped == "qrcode") && string.IsNullOrWhiteSpace(value))
                {
                    result.Warnings.Add("第 " + (elementIndex + 1) + " 个码值为空，已跳过");
                    return null;
                }
                compiled["value"] = value ?? string.Empty;
            }

            if (mapped == "text")
            {
                compiled["fontFamily"] = "宋体";
                compiled["fontSizePt"] = Round(GetDouble(options, "fontSize", 12));
                compiled["alignHorizontal"] = NormalizeHorizontalAlign(GetValue(options, "textAlign"));
                compiled["alignVertical"] = NormalizeVerticalAlign(GetValue(options, "textContentVerticalAlign"));
                compiled["bold"] = IsBold(options);
                compiled["italic"] = ContainsStyle(options, "fontStyle", "italic");
                compiled["underline"] = ContainsStyle(options, "textDecoration", "underline");
            }
            else if (mapped == "barcode")
            {
                compiled["format"] = "CODE128";
                // The human-readable code text is shown unless showCode is explicitly set to
                // something other than 1 or true.
                compiled["showText"] = GetBool(options, "showCode", true);
                compiled["fontSizePt"] = Round(GetDouble(options, "fontSize", 8));
            }
            else if (mapped == "rect" || mapped == "hline" || mapped == "vline")
            {
                // The border width is converted from points with a 0.2 mm floor. The default of
                // 0.2 pt (about 0.071 mm) becomes 0.2, while 1 pt stays 0.353.
                compiled["lineWidthMm"] = Round(Math.Max(0.2, GetDouble(options, "borderWidth", 0.2) * PointToMillimetre));
            }
            return compiled;
        }

        /// <summary>
        /// A bound field is looked up in the context. A missing path becomes an error under
        /// validateBindings and a warning otherwise, and yields empty text. A path found with a
        /// null value gives empty text silently. Without a binding, the first non-empty of text,
        /// title and testData is used. Prefix and suffix wrap the text in every case, even when it
        /// is empty.
        /// </summary>
        private static string ResolveElementValue(IDictionary options,
            Hashtable context,
            bool validateBindings,
            int elementIndex,
            AppLabelCompileResult result)
        {
            string path = GetString(options, "field");
            string text;
            if (!string.IsNullOrWhiteSpace(path))
            {
                object value;
                bool found = TryResolvePath(context, path, out value);
                if (!found)
                {
                    string message = "第 " + (elementIndex + 1) + " 个元素绑定字段不存在: " + path;
                    if (validateBindings) result.Errors.Add(message);
                    else result.Warnings.Add(message);
                    text = string.Empty;
                }
                else
                {
                    text = ConvertToText(value);
                }
            }
            else
            {
                text = FirstNonEmpty(
                    GetString(options, "text"),
                    GetString(options, "title"),
                    GetString(options, "testData"));
            }

            string prefix = GetString(options, "prefix");
            string suffix = GetString(options, "suffix");
            return prefix + text + suffix;
        }

        /// <summary>
        /// Walks from root one token at a time. Index tokens need a list and an in-range index, and
        /// name tokens need a dictionary holding the key, matched case-insensitively. Failure
        /// during the walk resets value to null and returns false, and a path ending on a null
        /// value still returns true. For {items:[{name:"A"}]}, items[0].name gives A and
        /// items[1].name fails. A blank or token-less path returns false with value still set to
        /// root.
        /// </summary>
        public static bool TryResolvePath(object root, string path, out object value)
        {
            value = root;
            if (string.IsNullOrWhiteSpace(path)) return false;
            MatchCollection matches = PathTokenRegex.Matches(path);
            if (matches.Count == 0) return false;
            foreach (Match match in matches)
            {
                if (match.Groups[2].Success)
                {
                    IList list = AsList(value);
                    int index;
                    // Digit runs too long for an int fail TryParse and are treated as out of
                    // range.
                    if (list == null || !int.TryParse(match.Groups[2].Value, out index)
                        || index < 0 || index >= list.Count)
                    {
                        value = null;
                        return false;
                    }
                    value = list[index];
                    continue;
                }

                IDictionary dictionary = AsDictionary(value);
                string key = match.Groups[1].Value;
                object next;
                if (dictionary == null || !TryGetValue(dictionary, key, out next))
                {
                    value = null;
                    return false;
                }
                value = next;
            }
            return true;
        }

        private static IDictionary DecodeObject(string content, ArrayList errors)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                errors.Add("模板内容不能为空");
                return null;
            }
            try
            {
                // Parse exceptions are caught below and turned into an error message carrying the
                // exception text.
                return AsDictionary(JSON.Decode(content));
            }
            catch (Exception ex)
            {
                errors.Add("模板 JSON 无效: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks for the type in printElementType.type, then type, then the last segment of tid
        /// after a dot or hyphen. Underscores are removed and the result is lowercased, so
        /// "long_text" becomes "longtext" and a tid such as "module.barcode" becomes "barcode".
        /// </summary>
        private static string NormalizeElementType(IDictionary element)
        {
            IDictionary printElementType = AsDictionary(GetValue(element, "printElementType"));
            string type = GetString(printElementType, "type");
            if (string.IsNullOrEmpty(type)) type = GetString(element, "type");
            if (string.IsNullOrEmpty(type))
            {
                type = GetString(element, "tid");
                // GetString never returns null, so LastIndexOf is safe. The length check keeps the
                // whole tid when it ends with a separator.
                int index = Math.Max(type.LastIndexOf('.'), type.LastIndexOf('-'));
                if (index >= 0 && index < type.Length - 1) type = type.Substring(index + 1);
            }
            return (type ?? string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// A missing barcodeType counts as Code128. Otherwise any type containing 128 once hyphens
        /// are removed passes, so "code-128" and "CODE128A" both qualify.
        /// </summary>
        private static bool IsCode128(IDictionary options)
        {
            string type = GetString(options, "barcodeType");
            if (string.IsNullOrWhiteSpace(type)) return true;
            return type.Replace("-", string.Empty).IndexOf("128", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool HasExecutableFormatter(IDictionary options)
        {
            return !string.IsNullOrWhiteSpace(GetString(options, "formatter"))
                || !string.IsNullOrWhiteSpace(GetString(options, "formatterName"));
        }

        private static int GetOrientation(IDictionary panel)
        {
            string orient = GetString(panel, "orient");
            int number;
            // Numeric 2 or 90, or any text containing "landscape", gives 90. Everything else,
            // including an empty value, gives 0.
            if (int.TryParse(orient, out number) && (number == 2 || number == 90)) return 90;
            return orient.IndexOf("landscape", StringComparison.OrdinalIgnoreCase) >= 0 ? 90 : 0;
        }

        private static int NormalizeRotation(int rotate)
        {
            // Normalises into 0..359 first, so -270 and 450 both become 90, while 180 and 270
            // become 0.
            rotate %= 360;
            if (rotate < 0) rotate += 360;
            return rotate == 90 ? 90 : 0;
        }

        /// <summary>
        /// Accepts numeric codes or names, and anything unrecognised, including empty, falls back
        /// to 0.
        /// </summary>
        private static int NormalizeHorizontalAlign(object value)
        {
            string align = ConvertToText(value).ToLowerInvariant();
            if (align == "1" || align == "center") return 1;
            if (align == "2" || align == "right") return 2;
            return 0;
        }

        private static int NormalizeVerticalAlign(object value)
        {
            string align = ConvertToText(value).ToLowerInvariant();
            // Both "middle" and "center" map to 1.
            if (align == "1" || align == "middle" || align == "center") return 1;
            if (align == "2" || align == "bottom") return 2;
            return 0;
        }

        private static bool IsBold(IDictionary options)
        {
            string weight = GetString(options, "fontWeight");
            int numeric;
            // True for "bold" in any case or a numeric weight of at least 600; 700 is bold and 500
            // is not.
            return weight.Equals("bold", StringComparison.OrdinalIgnoreCase)
                || (int.TryParse(weight, out numeric) && numeric >= 600);
        }

        private static bool ContainsStyle(IDictionary options, string key, string expected)
        {
            // Case-insensitive substring match, so a value such as "underline line-through" still
            // counts as underlined.
            return GetString(options, key).IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ConvertToText(object value)
        {
            // Null and DBNull become empty text, which is why the Get* helpers never return null.
            // Numbers are formatted with the invariant culture, so decimals keep a dot.
            if (value == null || value == DBNull.Value) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values) if (!string.IsNullOrEmpty(value)) return value;
            return string.Empty;
        }

        private static Hashtable NewDictionary()
        {
            return new Hashtable(StringComparer.OrdinalIgnoreCase);
        }

        private static IDictionary AsDictionary(object value)
        {
            return value as IDictionary;
        }

        private static IList AsList(object value)
        {
            return value as IList;
        }

        private static object GetValue(IDictionary dict, string key)
        {
            object value;
            return dict != null && TryGetValue(dict, key, out value) ? value : null;
        }

        /// <summary>
        /// Tries the exact key first, then scans the entries comparing the keys' string forms
        /// case-insensitively. When several keys differ only by case, the first one met in
        /// enumeration order wins.
        /// </summary>
        private static bool TryGetValue(IDictionary dict, string key, out object value)
        {
            value = null;
            if (dict == null) return false;
            if (dict.Contains(key))
            {
                value = dict[key];
                return true;
            }
            foreach (DictionaryEntry item in dict)
            {
                if (string.Equals(Convert.ToString(item.Key), key, StringComparison.OrdinalIgnoreCase))
                {
                    value = item.Value;
                    return true;
                }
            }
            return false;
        }

        private static string GetString(IDictionary dict, string key)
        {
            return ConvertToText(GetValue(dict, key));
        }

        private static int GetInt(IDictionary dict, string key, int defaultValue)
        {
            int value;
            // Only whole-number text parses, so a value such as 90.5 falls back to the default.
            return int.TryParse(GetString(dict, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value : defaultValue;
        }

        private static double GetDouble(IDictionary dict, string key, double defaultValue)
        {
            object raw = GetValue(dict, key);
            if (raw == null) return defaultValue;
            try
            {
                // Numbers and invariant-format numeric strings convert directly. A conversion that
                // throws falls through to a current-culture parse, and if that also fails the
                // default is used.
                return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                double value;
                return double.TryParse(ConvertToText(raw), NumberStyles.Any, CultureInfo.CurrentCulture, out value)
                    ? value : defaultValue;
            }
        }

        private static bool GetBool(IDictionary dict, string key, bool defaultValue)
        {
            string text = GetString(dict, key);
            // Empty means the default. Only "1" or "true" in any case are true, so any other text,
            // such as "yes", is false.
            if (string.IsNullOrEmpty(text)) return defaultValue;
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static double Round(double value)
        {
            // Rounds to three decimals, with exact midpoints rounded away from zero.
            return Math.Round(value, 3, MidpointRounding.AwayFromZero);
        }
    }
}
