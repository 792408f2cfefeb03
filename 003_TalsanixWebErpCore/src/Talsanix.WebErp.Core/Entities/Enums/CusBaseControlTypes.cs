namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 基础资料字段(p_systemwordbooktab.fieldsqltag)中的勾选类控件, 取值同 ControlType
    /// </summary>
    public enum CusBaseControlTypes
    {
        /// <summary>
        /// 按整数(0/1)存放的勾选框: 是/否
        /// </summary>
        byIntegerCheckEdit = ControlType.LabCheckBox,

        /// <summary>
        /// 按字符串(逗号分隔的值)存放的勾选列表: 选择-多选
        /// </summary>
        byStringCheckEdit = ControlType.LabComboxCheckListValue
    }
}
