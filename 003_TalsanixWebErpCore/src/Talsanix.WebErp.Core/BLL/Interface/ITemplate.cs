/*
 * Declares template storage: saving content under a file name and listing templates as Hashtable
 * rows.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Talsanix.WebErp.Core.Entities;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
namespace Talsanix.WebErp.Core.BLL.Interface
{
    public interface ITemplate
    {
        BaseResponse Save(string fileName, string content);

        List<Hashtable> GetTplList();
    }
}
