/*
 * Loads the rows for one BI node through the data layer, keeps only rows whose SpeciesNo text is
 * exactly two characters long, and turns each into a BINode built from that row plus the whole
 * table, returned in a successful BaseResponse.
 */
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using System.Collections.Generic;
using System.Linq;
using Talsanix.WebErp.Core.Entities.BI;
using System.Data;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using System.Data.Common;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public class BIImpl : OptBaseImpl, IBI
    {
        public BaseResponse GetNodeInfo(int nid) {
            BaseResponse response = new BaseResponse();
            //首先获取
            DataTable dtNode = this.dataImpl.GetBINodeInfo(nid);

            //查询节点信息，组建数值
            IList<BINode> nodes = null;
            {
                // A null SpeciesNo becomes an empty string here and is dropped; "01" passes,
                // "0101" does not.
                nodes = dtNode.AsEnumerable().Where(row=>((DataTableUtil.Get(row, "SpeciesNo") + "").Length == 2)).Select(row =>
                    new BINode(row, dtNode)
                    ).ToList();
            }
            
            response.data = nodes;
            response.success = true;
            return response;
        }
    }
}
