/*
 * Converts between .xls workbooks and in-memory data using NPOI's HSSF format. ExportExcelMs
 * writes a header row from each column's "text" and then one row per data Hashtable, looked up by
 * each column's "dataIndex". It returns a rewound MemoryStream, which ExportExcel turns into a
 * byte array. ReadExcel goes the other way, loading the first sheet of a file into a string-valued
 * DataTable whose columns come from the sheet's first row.
 */
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;

namespace Talsanix.WebErp.Core.Util
{
    /// <summary>
    /// Excel操作
    /// </summary>
    public class ExcelUtil
    {
        /// <summary>
        /// columns holds Hashtables with "text" and "dataIndex" keys, and data holds Hashtables
        /// keyed by those dataIndex values; column order fixes the cell position in every row.
        /// </summary>
        public static MemoryStream ExportExcelMs(ArrayList columns, ArrayList data)
        {
            IWorkbook workbook = new HSSFWorkbook();
            ISheet sheet = workbook.CreateSheet();
            IRow Row = sheet.CreateRow(0);
            int i = 0;
            int r = 1;
            foreach (Hashtable item in columns)
            {
                ICell HeadCell = Row.CreateCell(i);
                String text = item["text"]?.ToString() ?? "";
                HeadCell.SetCellValue(text);
                i++;
            }


            if (data != null && data.Count > 0)
            {
                foreach (Hashtable tD in data)
                {
                    i = 0;
                    IRow dataRow = sheet.CreateRow(r);
                    foreach (Hashtable item in columns)
                    {
                        // Skipped cells still advance i so later values stay under their headers;
                        // for example, if column 1 is "bmp", column 2's value still lands in cell
                        // 2.
                        if (string.IsNullOrEmpty(item["dataIndex"]?.ToString() ?? "") || tD[item["dataIndex"]] == null || (item["dataIndex"]?.ToString() + "").ToLower() == "bmp")
                        {
                            i++;
                            continue;
                        }
                        String value = tD[item["dataIndex"]].ToString();
                        dataRow.CreateCell(i).SetCellValue(value);
                        i++;
                    }
                    r++;
                }
            }
            MemoryStream xlsStream = new MemoryStream();
            workbook.Write(xlsStream);
            xlsStream.Flush();
            // Rewinding lets callers read the stream from the start without seeking first.
            xlsStream.Position = 0;
            workbook = null;
            return xlsStream;
        }
        public static Byte[] ExportExcel(ArrayList columns, ArrayList data)
        {
            // ToArray copies the whole buffer regardless of the stream's Position.
            return ExportExcelMs(columns, data).ToArray();
        }

        public static System.Data.DataTable ReadExcel(String filePath)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                HSSFWorkbook workbook = new HSSFWorkbook(fs);
                HSSFSheet sheet = (HSSFSheet)workbook.GetSheetAt(0);
                NPOI.HSSF.UserModel.HSSFRow headerRow = (NPOI.HSSF.UserModel.HSSFRow)sheet.GetRow(0);
                // LastCellNum is one past the last cell index, so a header in cells 0 to 2 gives 3
                // columns.
                int cellCount = headerRow.LastCellNum;

                for (int j = 0; j < cellCount; j++)
                {
                    System.Data.DataColumn column = new System.Data.DataColumn(headerRow.GetCell(j)?.ToString() ?? "");
                    if (dt.Columns.Contains(column.ColumnName))
                    {
                        // A repeated header name is cleared so Add assigns a generated default
                        // name instead of throwing on the duplicate.
                        column.ColumnName = "";
                    }
                    dt.Columns.Add(column);
                }
                int rowCount = sheet.LastRowNum + 1;

                // Reading starts just after the first row, which is taken as the header.
                for (int i = (sheet.FirstRowNum + 1); i < rowCount; i++)
                {
                    NPOI.HSSF.UserModel.HSSFRow row = (NPOI.HSSF.UserModel.HSSFRow)sheet.GetRow(i);
                    if (row == null)
                    {
                        continue;
                    }
                    System.Data.DataRow dataRow = null;

                    // The DataRow is created on the first non-empty cell, so rows whose cells are
                    // all empty are never added.
                    bool flag = true;
                    for (int j = row.FirstCellNum; j < cellCount; j++)
                    {
                        NPOI.SS.UserModel.ICell cell = row.GetCell(j);
                        if (cell != null && !string.IsNullOrEmpty(cell.ToString()))
                        {
                            if (flag)
                            {
                                dataRow = dt.NewRow();
                                flag = false;
                            }
                            // Values go into the column at header position j as their cell text,
                            // so every column holds strings.
                            dataRow[j] = cell.ToString();
                        }



                    }
                    if (dataRow != null)
                    {
                        dt.Rows.Add(dataRow);
                    }
                }
                workbook = null;
                sheet = null;

            }
            return dt;
        }
    }
}
