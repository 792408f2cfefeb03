using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities
{
    /// <summary>
    /// 单据状态表
    /// </summary>
    public class BillStateEn
    {
        /// <summary>
        /// 业务GUI
        /// </summary>
        public string billid { get; set; }

        /// <summary>
        /// 单据状态 -1 不存在 0 填制 1 处理中 2 已确认 3 已完成 9 已关闭
        /// </summary>
        public int billstate { get; set; }

        /// <summary>
        /// 单据类型  1 单据 2 步骤 4 明细
        /// </summary>
        [JsonIgnore]
        public int BillType { get; set; }


        /// <summary>
        /// 步骤编号
        /// </summary>
        public int StepId { get; set; }

        /// <summary>
        /// 业务步骤生成的码
        /// </summary>
        [JsonIgnore]
        public string StepCode { get; set; }

        int _selectConfirmFlag = 0;
        /// <summary>
        /// 要求选择下步骤 0-正常下步骤 1-弹窗选择下步骤[弹窗])
        /// </summary>
        public int selectConfirmFlag
        {
            get { return _selectConfirmFlag; }
            set { _selectConfirmFlag = value; }
        }

        /// <summary>
        /// 本步骤下步骤参见CONFIG_STEP_STRU记录
        /// </summary>
        [JsonIgnore]
        public string NextStepCode { get; set; }
        /// <summary>
        /// 可选的下一步骤代码集合
        /// </summary>
        public string nextSelectStepCode { get; set; }
        /// <summary>
        /// 可选的下一步骤代码名称集合
        /// </summary>
        public string nextSelectStepOper { get; set; }

        /// <summary>
        /// 本步骤回退步骤编码。空值为_MDI.EXE,0值为前一步骤，步骤ID的字符型
        /// </summary>
        [JsonIgnore]
        public string BackStepCode { get; set; }

        /// <summary>
        /// 当前步骤是否已经确认处理过，为假无法回退修改
        /// </summary>
        [JsonIgnore]
        public bool ViewAble { get; set; }
        /// <summary>
        /// 当前步骤是否正在处理
        /// </summary>
        [JsonIgnore]
        public bool OperAble { get; set; }

        /// <summary>
        /// 流程业务是否已经跳出过了,已处理结束的---方向，正向、逆向正向双向、逆向反向双向
        /// </summary>
        public string Direction { get; set; }

        /// <summary>
        /// 操作日志
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 签章
        /// </summary>
        public string AuditSignature { get; set; }
        /// <summary>
        /// 逆向
        /// </summary>
        public bool IsBack { get; set; }

        /// <summary>
        /// 当前步骤操作是否异常全部执行完了这个步骤行
        /// </summary>
        public bool Canceled { get; set; }

        /// <summary>
        /// 单据明细执行异常，false未完成，true已完成
        /// </summary>
        public bool Finished { get; set; }
        /// <summary>
        /// 步骤是否要结束
        /// </summary>
        public bool StepClosed { get; set; }
        /// <summary>
        /// 是否要求备注
        /// </summary>
        public string comfirmOpers { get; set; }

        /// <summary>
        /// 是否需要审核/弃审/完成,存储审核/弃审/完成备注(默认为空值)
        /// </summary>
        public int comfirmFlag { get; set; }
    }
}
