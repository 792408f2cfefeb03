/*
 * Keeps a per-object cache from names to values that subclasses read through GetVal and write
 * through SetVal.
 */
using Talsanix.Web.Core.Util;
using System.Collections.Generic;

namespace Talsanix.WebErp.Core.Entities
{
    public class PropertyBase
    {
        Dictionary<string, object> properties = new Dictionary<string, object>();
        protected virtual object GetVal(string name, object defautVal = null)
        {
            if (properties.ContainsKey(name))
            {
                var val = properties[name];
                if (val != null)
                {
                    return val;
                }
            }

            // A missing or null entry is replaced by the default, so a null default is tried again
            // on the next call.
            properties[name] = defautVal;
            return defautVal;
        }
        protected virtual void SetVal(string name, object val)
        {
            properties[name] = val;
        }
    }
}
