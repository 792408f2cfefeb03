using Common.Logging;
using Talsanix.Web.Core.Util;

namespace Talsanix.Web.Core.Log
{
}
