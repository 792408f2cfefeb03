/*
 * Base for control descriptors serialized to JSON: xtype falls back to defaultXtype ("box") until
 * a value is set, and User is built lazily.
 */
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class Base
    {
        private string _xtype;
        protected string defaultXtype = "box";
        public virtual string xtype
        {
            // Subclasses change the fallback by setting defaultXtype; assigning null to xtype
            // brings the fallback back.
            get { return _xtype ?? (defaultXtype); }
            set { _xtype = value; }
        }

        private LoginUserInfo _user;
        [JsonIgnore]
        protected LoginUserInfo User
        {
            get
            {
                if (_user == null)
                {
                    // Built on first read only; later reads, or a value assigned through the
                    // setter, reuse the cached user.
                    _user = new BaseImpl().user;
                }
                return _user;
            }
            set { _user = value; }
        }
    }
}
