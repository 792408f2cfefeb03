namespace Talsanix.WebErp.Core.Entities.Enums
{
    public class CusGridColumnPrefix
    {
        /// <summary>
        /// 基础资料左表
        /// </summary>
        public static string BaseLeftGridView = "BaseLeftGridView_";
        /// <summary>
        /// 基础资料主表
        /// </summary>
        public static string BaseMainGridView = "BaseMainGridView_";
        /// <summary>
        /// 基础资料右表
        /// </summary>
        public static string BaseRightGridView = "BaseRightGridView_";
        /// <summary>
        /// 基础资料明细表
        /// </summary>
        public static string BaseDetailGridView = "BaseDetailGridView_";
        /// <summary>
        /// 审批基础资料主表
        /// </summary>
        public static string BaseAuditMainGridView = "BaseAuditMainGridView_"; 

        /// <summary>
        /// 下推左表
        /// </summary>
            
        public static string BillSourceGridView = "BillLeftGridView_";
        /// <summary>
        /// 下推弹出明细
        /// </summary>
        public static string BillDetailGridView = "BillDetailGridView_";
        /// <summary>
        /// 下推右表
        /// </summary>
        public static string BillSourceDetailGridView = "BillSourceDetailGridView_";
        /// <summary>
        /// 下推右表附件
        /// </summary>
        public static string BillSourceDetailAttachGridView = "BillSourceDetailAttachGridView_";
        /// <summary>
        /// 审批主表
        /// </summary>
        public static string AuditMainGridView = "AuditMainGridView_";
        /// <summary>
        /// 审批弹出明细
        /// </summary>
        public static string AuditPopupDetailGridView = "AuditPopupDetailGridView_";
        /// <summary>
        /// 审批弹出基本信息
        /// </summary>
        public static string AuditPopupBasicInfoGridView = "AuditPopupBasicInfoGridView_";
        /// <summary>
        /// 审批弹出附件
        /// </summary>
        public static string AuditPopupAttachGridView = "AuditPopupAttachGridView_";
        /// <summary>
        /// 执行状态主表
        /// </summary>
        public static string AuditOverMainGridView = "AuditOverMainGridView_";
        /// <summary>
        /// 执行状态明细弹出窗口
        /// </summary>
        public static string AuditOverDetailGridView = "AuditOverDetailGridView_";
        /// <summary>
        /// 辅助资料-附件
        /// </summary>
        public static string AttachGridView = "AttachGridView_";
        /// <summary>
        /// 辅助资料-单据影像
        /// </summary>
        public static string BillInfoGridView = "BillInfoGridView_";

    }
}
