/*
 * Converts objects to and from XML text with XmlSerializer, with string, file and Type-based
 * variants. Every method falls back to the shared gb2312 encoding in dfencoding when passed a null
 * encoding. All serialization goes through XmlSerializeInternal, which writes indented XML to a
 * caller-supplied stream. XmlSerializeToFile and the XmlDeserializeFromFile overloads wrap the
 * stream and string methods with file handling. The file readers return default or null instead of
 * throwing when the file is missing or empty.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;


namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// Xml文件操作类
    /// </summary>
    public static class XmlUtil
    {
        /// <summary>
        /// Fallback for every method whose encoding argument is null; it is created once, when the
        /// class is first used.
        /// </summary>
        private static Encoding dfencoding = Encoding.GetEncoding("gb2312");//汉字转码格式

        /// <summary>把对象序列化到Stream</summary>
        /// <param name="stream">输出流</param>
        /// <param name="o">被序列化对象</param>
        /// <param name="encoding">编码方式</param>
        private static void XmlSerializeInternal(Stream stream, object o, Encoding encoding)
        {
            // The object must be non-null because its runtime type is needed to build the
            // serializer.
            if (o == null)
                throw new ArgumentNullException("o");
            if (encoding == null)
                encoding = dfencoding;

            // Uses the runtime type, not the declared type, so a derived object is written with
            // its own members.
            XmlSerializer serializer = new XmlSerializer(o.GetType());
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                NewLineChars = Environment.NewLine,
                Encoding = encoding,
                IndentChars = "    ",//缩进字符
            };

            // XmlWriter.Create leaves the underlying stream open by default. That is why
            // XmlSerialize can rewind and read the same MemoryStream after the writer is closed.
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                serializer.Serialize(writer, o);
                // Closing flushes buffered output into the stream before it is read or disposed.
                writer.Close();
            }
        }

        /// <summary>把object(可序列化对象)序列化为xml字符串</summary>
        /// <param name="o">要序列化的object</param>
        /// <param name="encoding">要使用的编码方式</param>
        /// <returns>包含序列化后的xml内容的字符串</returns>
        public static string XmlSerialize(object o, Encoding encoding)
        {
            if (encoding == null)
                encoding = dfencoding;
            using (MemoryStream stream = new MemoryStream())
            {
                XmlSerializeInternal(stream, o, encoding);
                // Without rewinding, the position sits at the end after writing, and ReadToEnd
                // would return an empty string.
                stream.Position = 0;

                // Decodes with the same encoding the writer used, so the declared and actual
                // encodings of the text agree.
                using (StreamReader reader = new StreamReader(stream, encoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>把对象序列化为一个xml文件</summary>
        /// <param name="o">要序列化的对象</param>
        /// <param name="path">输出xml文件路径</param>
        /// <param name="header">如果非空，写在xml文件开始的内容。一个比较好的例子：
        /// <![CDATA[
        /// <?xml version="1.0" encoding="gb2312"?>
        /// <Config xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema'>
        ///  （…………在这里原先的文件内容…………）
        /// </Config>]]>
        /// </param>
        /// <param name="encoding">要使用的编码方式</param>
        public static void XmlSerializeToFile(object o, string path, string header, Encoding encoding)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            // The header is only used when the target file does not exist yet.
            header = string.IsNullOrEmpty(header) ? @"<?xml version='1.0' encoding='gb2312'?>
                                <Config xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema'>
                                </Config>" : header;
            if (!File.Exists(path))
            {
                XmlDocument xdoc = new XmlDocument();
                // A null resolver keeps LoadXml from fetching external resources referenced in the
                // header.
                xdoc.XmlResolver = null;
                xdoc.LoadXml(header);
                Uri ur = new Uri(path, UriKind.RelativeOrAbsolute);
                string dir = Path.GetDirectoryName(path);
                // A bare file name yields an empty directory, so no directory is created in that
                // case.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                xdoc.Save(path);
            }
            // FileMode.Create truncates any existing file, so the serialized object replaces the
            // entire file content, including a header written just above.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                XmlSerializeInternal(stream, o, encoding);
            }
        }

        /// <summary>把xml字符串反序列化为指定类型的对象</summary>
        /// <param name="s">包含对象信息的xml字符串</param>
        /// <param name="encoding">要使用的编码方式</param>
        /// <returns>返回转换出的类型对象</returns>
        public static T XmlDeserialize<T>(string s, Encoding encoding)
        {
            // Null and empty strings are both rejected, because an empty document cannot be
            // deserialized.
            if (string.IsNullOrEmpty(s))
                throw new ArgumentNullException("s");
            if (encoding == null)
                encoding = dfencoding;

            XmlSerializer mySerializer = new XmlSerializer(typeof(T));
            // The text is encoded to bytes and decoded back with the same encoding. Characters the
            // encoding cannot represent are lost in the round trip.
            using (MemoryStream ms = new MemoryStream(encoding.GetBytes(s)))
            {
                using (StreamReader sr = new StreamReader(ms, encoding))
                {
                    return (T)mySerializer.Deserialize(sr);
                }
            }
        }

        /// <summary>把xml字符串反序列化为指定类型的对象</summary>
        /// <param name="s">包含对象信息的xml字符串</param>
        /// <param name="encoding">要使用的编码方式</param>
        /// <returns>返回转换出的类型对象</returns>
        public static object XmlDeserialize(Type t, string s, Encoding encoding)
        {
            if (string.IsNullOrEmpty(s))
                throw new ArgumentNullException("s");
            if (encoding == null)
                encoding = dfencoding;

            // Same steps as the generic overload, but the type is chosen at run time and the
            // caller must cast the result.
            XmlSerializer mySerializer = new XmlSerializer(t);
            using (MemoryStream ms = new MemoryStream(encoding.GetBytes(s)))
            {
                using (StreamReader sr = new StreamReader(ms, encoding))
                {
                    return mySerializer.Deserialize(sr);
                }
            }
        }

        /// <summary>
        /// 通过文件路径反序列化
        /// </summary>
        /// <param name="path"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static T XmlDeserializeFromFile<T>(string path, Encoding encoding)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            // A missing file is not an error here: it yields default(T), which is null for
            // reference types and the zero value for value types.
            if (!File.Exists(path))
            {
                return default(T);
            }

            if (encoding == null)
                encoding = dfencoding;

            string xml = File.ReadAllText(path, encoding);
            // An empty file is also treated as "no data" rather than being passed to the
            // deserializer.
            if (string.IsNullOrEmpty(xml)) return default(T);
            return XmlDeserialize<T>(xml, encoding);
        }

        /// <summary>
        /// 通过文件路径反序列化
        /// </summary>
        /// <param name="path"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static object XmlDeserializeFromFile(Type t, string path, Encoding encoding, Func<string, string> beforeDese = null)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            if (!File.Exists(path))
            {
                return null;
            }

            if (encoding == null)
                encoding = dfencoding;

            string xml = File.ReadAllText(path, encoding);
            if (string.IsNullOrEmpty(xml)) return null;
            // The optional hook receives the raw file text after the empty check and returns the
            // text that is actually parsed, letting the caller rewrite it first.
            if (beforeDese != null) xml = beforeDese(xml);
            return XmlDeserialize(t, xml, encoding);
        }
    }
}
