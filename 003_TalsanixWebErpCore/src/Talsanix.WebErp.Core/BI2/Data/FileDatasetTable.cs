using System.Collections.Generic;
using System.Data;

namespace Talsanix.WebErp.Core.BI2.Data
{
    // 文件数据集（CSV/XLS）解析结果：Rows 的列名与 Fields[i].Name（C001…）一致，
    // 由 DataCatalogRepository.ImportFilePending 建表 P_BI2_F_* 并批量写入。
    public sealed class FileDatasetTable
    {
        public IList<FileDatasetField> Fields { get; set; }
        public DataTable Rows { get; set; }
    }

    // Type 取值：number / datetime / boolean / string（见 DataCatalogRepository.SqlType）。
    public sealed class FileDatasetField
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public bool Nullable { get; set; }
    }
}
