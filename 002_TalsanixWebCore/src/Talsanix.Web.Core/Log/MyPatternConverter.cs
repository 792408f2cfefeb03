/*
 * Adds a log4net pattern layout whose %property conversion looks each key up first as a public
 * property on the logged message object, and only then among the event's properties. MyLayout
 * registers the converter, and Convert writes one value or the whole property set.
 */
using log4net.Util;
using System;
using System.IO;
using System.Web;

namespace Talsanix.Web.Core.Log
{
    public class MyLayout : log4net.Layout.PatternLayout
    {
        public MyLayout()
        {
            // Registering under the name "property" replaces log4net's built-in converter of that
            // name, but only in patterns that use this layout.
            this.AddConverter("property", typeof(MyPatternConverter));
        }
    }

    public class MyPatternConverter : log4net.Layout.Pattern.PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, log4net.Core.LoggingEvent loggingEvent)
        {
            // A bare %property carries no option, so every event property is written out as a
            // dictionary.
            if (Option != null)
            {
                // Write the value for the specified key
                WriteObject(writer, loggingEvent.Repository, LookupProperty(Option, loggingEvent));
            }
            else
            {
                // Write all the key value pairs
                WriteDictionary(writer, loggingEvent.Repository, loggingEvent.GetProperties());
            }
        }
        private object LookupProperty(string property, log4net.Core.LoggingEvent loggingEvent)
        {
            object propertyValue = null;

            System.Reflection.PropertyInfo jsonskipprop = null;
            var t = loggingEvent.MessageObject.GetType();
            // A public instance property of the message's runtime type with exactly this name is
            // used ahead of any event property with the same key.
            jsonskipprop = t.GetProperty(property);
            if (jsonskipprop != null)
            {
                propertyValue = jsonskipprop.GetValue(loggingEvent.MessageObject, null)  ;
            }
            else {
                 propertyValue = loggingEvent.LookupProperty(property);

            }
            // For the key msg with a string message, the message itself is returned, and a null
            // result anywhere else is written as an empty string.
            if (property == "msg" && t == typeof(string))
            {
                return loggingEvent.MessageObject;
            }
            else
                return propertyValue ?? "";
        }

    }
}
