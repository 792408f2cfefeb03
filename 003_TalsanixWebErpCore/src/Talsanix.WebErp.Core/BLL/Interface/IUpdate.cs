/*
 * Declares a single update check that returns a bool.
 */
using System.Data.Common;
using Talsanix.WebErp.Core.Entities;
using Talsanix.Data.ADO.Abstract;
using System.IO.Compression;
using System.IO.Pipes;
using ICSharpCode.SharpZipLib.Tar;

using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Entities;
using ICSharpCode.SharpZipLib.GZip;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    public interface IUpdate
    {
        bool CheckUpdate();
    }
}
