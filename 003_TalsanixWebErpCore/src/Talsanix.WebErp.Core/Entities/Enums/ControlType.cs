/*
 * Identifies each built-in control kind by a fixed integer. Through System.ComponentModel's
 * DescriptionAttribute, it gives most members a Chinese display label. Every value is set
 * explicitly, so declaration order is free, but changing a number changes which member an existing
 * integer casts back to. Many members come in Value/Text pairs on adjacent numbers that share one
 * Description, so the label alone cannot tell a pair apart. Several unrelated members also reuse a
 * label, and some carry no Description at all, so an attribute lookup on those finds nothing.
 */
using System.ComponentModel;

namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// 内置控件的标识
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// 标签控件
        /// </summary>
        [Description("文本")]
        LabText = 0,
        /// <summary>
        /// 给隐藏的值用的
        /// </summary>
        LabComboxValue = 1,
        /// <summary>
        /// 下拉框
        /// </summary>
        [Description("选择-单选")]
        LabComboxText = 2,
        /// <summary>
        /// LabCheckComboxValue (21) and LabCheckComboxText (22) both carry the label 树下拉控件, the
        /// same pairing used for 13/14 and 18/19.
        /// </summary>
        [Description("树下拉控件")]
        LabCheckComboxValue = 21,   //SF专用
        [Description("树下拉控件")]
        LabCheckComboxText = 22,   //SF专用

        /// <summary>
        /// Numbering drops back to 3 here after the 21/22 pair, so source order does not follow
        /// numeric order, and Enum.GetValues returns members sorted by value, not as written.
        /// </summary>
        [Description("选择")]
        LabTreeType = 3,
        [Description("日期控件")]
        LabDate = 4,
        /// <summary>
        /// These date and time variants, 44 up to 444444, have no Description, unlike LabDate
        /// above. The underlying type is int, so even the largest member in the enum, 2444444,
        /// fits.
        /// </summary>
        LabDateTime = 44,           //SF专用
        LabDateTimeShort = 444,       //SF专用
        LabTime = 4444,
        LabShortTime = 44444,
        LabYearTime = 444444,
        /// <summary>
        /// The label 引用-单选 is shared by five members (5, 6, 15, 16 and 174), so mapping that label
        /// back to a single member is ambiguous.
        /// </summary>
        [Description("引用-单选")]
        LabAutoCompleteValue = 5,  //SF专用
        [Description("引用-单选")]
        LabAutoCompleteText = 6,   //SF专用
        [Description("数字")]
        LabTextInt = 7,
        [Description("密码")]
        LabPassword = 8,
        [Description("多行文本")]
        LabRemark = 9,
        [Description("多行文本")]
        LabMemoEdit = 20,           //SF专用,等同于LabRemark
        [Description("网址")]
        LabWWW = 10,
        [Description("QQ号")]
        LabQQ = 11,
        [Description("手机号")]
        LabPhone = 12,
        [Description("座机号")]
        LabVPhone = 200,
        [Description("多选值")]
        LabMultiSelectValue = 13,   //SF专用
        [Description("多选文本")]
        LabMultiSelectText = 14,    //SF专用
        [Description("引用-单选")]
        LabAutoCompleteValueParam = 15,   //SF专用
        [Description("引用-单选")]
        LabAutoCompleteTextParam = 16,   //SF专用
        [Description("是/否")]
        LabCheckBox = 17,                //SF专用

        [Description("选择-多选")]
        LabComboxCheckListValue = 18,
        [Description("选择-多选")]
        LabComboxCheckListText = 19,
        /// <summary>
        /// Values 23 and 24 carry no Description, so a label lookup finds none for them.
        /// </summary>
        LabComboxInputParam = 23,
        LabCheckDateEx = 24,
        [Description("检索多选值")]
        LabCheckAutoSeacherValue = 25,  //SF专用
        [Description("检索多选文本")]
        LabCheckAutoSeacherText = 26,   //SF专用
        [Description("计算项")]
        LabCalcText = 27,
        [Description("多选模块-值")]
        LabMultiSelectValueParam = 33,   //SF专用
        [Description("多选模块-文本")]
        LabMultiSelectTextParam = 34,    //SF专用
        [Description("选择-单选")]
        LabComboxValueParam = 35,   //SF专用
        [Description("选择-单选")]
        LabComboxTextParam = 36,    //SF专用
        [Description("选项卡编辑")]
        LabRichEdit = 37,
        [Description("模块查询-单选-返回ID")]
        LabSmartQueryReturnID = 38,               //弃用
        [Description("模块查询-单选-返回Name")]
        LabSmartQueryReturnName = 39,             //弃用
        [Description("模块查询-单选-返回ID-带参数")]
        LabSmartQueryReturnIDWithParam = 40,      //弃用
        [Description("模块查询-单选-返回Name-带参数")]
        LabSmartQueryReturnNameWithParam = 41,    //弃用

        /// <summary>
        /// Values 96 to 112 have no Description, and 108 is skipped. Casting 108 to ControlType
        /// gives an unnamed value for which Enum.IsDefined returns false.
        /// </summary>
        LabProgress = 96,
        LabMap = 97,
        LabOSacn = 98,
        LabPic = 99,
        LabPicEx = 100,
        LabTSacn = 101,
        LabWinBtnsValue = 102,
        LabWinBtnsText = 103,
        LabWinMultiBtnsValue = 104,
        LabWinMultiBtnsText = 105,
        LabRadioGroupValue = 106,
        LabRadioGroupText = 107,
        LabWinGridValue = 109,
        LabWinGridText = 110,
        LabWinMultiGridValue = 111,
        LabWinMultiGridText = 112,

        /// <summary>
        /// 42 and 43 are declared here, after the 96–112 block, although by value they follow 41.
        /// </summary>
        [Description("模块带值-单选")]
        LabModuleSelectValues = 42,  //弃用(取代LabModuleSelectValue,LabModuleSelectText,LabModuleSelectValueExtend,以及LabModuleSelectText,LabModuleSelectText,LabModuleSelectTextExtend,)
        [Description("模块带值-多选")]
        LabModuleMultiSelectValues = 43,    //弃用（取代LabModuleMultiSelectValue,LabModuleMultiSelectText,LabModuleMultiSelectNext）

        /// <summary>
        /// 115 follows 112 in value, and 113 and 114 are not defined.
        /// </summary>
        [Description("金额")]
        LabMoney = 115,


        [Description("多选模块-值")]
        LabComboxModuleValueParam = 116,   //SF专用
        [Description("多选模块-文本")]
        LabComboxModuleTextParam = 117,    //SF专用
        /// <summary>
        /// Within 118–125, each Value member is one less than its Text partner, and the Param
        /// variants follow the plain ones. The multi-select tree members 132–139 reuse the same
        /// pattern.
        /// </summary>
        [Description("树下拉-全-值")]
        LabComTreeboxValue = 118,
        [Description("树下拉-全-文本")]
        LabComTreeboxText = 119,
        [Description("树下拉-全-值")]
        LabComTreeboxValueParam = 120,
        [Description("树下拉-全-文本")]
        LabComTreeboxTextParam = 121,
        [Description("树下拉-叶子-值")]
        LabComTreeboxLeafValue = 122,
        [Description("树下拉-叶子-文本")]
        LabComTreeboxLeafText = 123,
        [Description("树下拉-叶子-值")]
        LabComTreeboxLeafValueParam = 124,
        [Description("树下拉-叶子-文本")]
        LabComTreeboxLeafTextParam = 125,

        [Description("单选值")]
        LabComStarValueParam = 126,   //SF专用
        [Description("单选文本")]
        LabComStarTextParam = 127,    //SF专用
        [Description("手写签名")]
        LabSignature = 128,

        /// <summary>
        /// 联合批注的备注
        /// </summary>
        [Description("备注")]
        LabJointRemark = 129,
        /// <summary>
        /// 多选控件值
        /// </summary>
        [Description("cklist值")]
        CheckboxGroupValue = 130,
        /// <summary>
        /// 多选控件文本
        /// </summary>
        [Description("ckgroup文本")]
        CheckboxGroupText = 131,
        /// <summary>
        /// 树下拉叶子节点-值
        /// </summary>
        [Description("多选树叶子值")]
        LabMultiComTreeboxLeafValue = 132,
        /// <summary>
        /// 树下拉叶子节点-文本
        /// </summary>
        [Description("多选树叶子文本")]
        LabMultiComTreeboxLeafText = 133,
        /// <summary>
        /// 树下拉叶子节点-值
        /// </summary>
        [Description("多选树叶子参数值")]
        LabMultiComTreeboxLeafValueParam = 134,
        /// <summary>
        /// 树下拉叶子节点-文本
        /// </summary>
        [Description("多选树叶子参数文本")]
        LabMultiComTreeboxLeafTextParam = 135,
        /// <summary>
        /// 树下拉-全-值
        /// </summary>
        [Description("多选树全值")]
        LabMultiComTreeboxValue = 136,
        /// <summary>
        /// 树下拉-全-文本
        /// </summary>
        [Description("多选树全文本")]
        LabMultiComTreeboxText = 137,
        /// <summary>
        /// 树下拉-全-值
        /// </summary>
        [Description("多选树全参数值")]
        LabMultiComTreeboxValueParam = 138,
        /// <summary>
        /// 树下拉-全-文本
        /// </summary>
        [Description("多选树全参数文本")]
        LabMultiComTreeboxTextParam = 139,
        /// <summary>
        /// API结果文本
        /// </summary>
        [Description("API结果文本")]
        ApiLabText = 140,

        //选择模块后带出的多选值
        [Description("多选模块-值")]
        LabModuleMultiSelectValue = 160,   //SF专用
        /// <summary>
        /// 161 repeats the label 多选模块-文本 already used by 34 and 117.
        /// </summary>
        [Description("多选模块-文本")]
        LabModuleMultiSelectText = 161,    //SF专用

        [Description("超级链接")]
        LabLink = 164,         //请使用LabWWW代替

        [Description("超级链接-带模块")]
        LabModuleLink = 165,

        //选择模块后带出的单选值
        [Description("带模块-单选值")]
        LabModuleSelectValue = 171,   //SF专用
        [Description("带模块-单选文本")]
        LabModuleSelectText = 172,    //SF专用

        //选择模块后带出的单选值
        [Description("带模块-单选扩展")]
        LabModuleSelectValueExtend = 173,   //T3专用

        //模块输入框
        [Description("引用-单选")]
        LabAutoCompleteValueExtend = 174,  //SF专用
        /// <summary>
        /// 170 is declared after 174, another place where source order and value order differ.
        /// </summary>
        [Description("图纸比例")]
        LabEleScale = 170,         //特定业务设计

        /// <summary>
        /// 244 shares the label 是/否 with LabCheckBox (17).
        /// </summary>
        [Description("是/否")]
        LabCheckDateTimeEx = 244,          //SF专用

        //日期时间
        [Description("日期时间")]
        LabCheckDateTimeShort = 2444,
        /// <summary>
        /// LabCheckTime (24444) and LabCheckShortTime (244444) share the label 时间.
        /// </summary>
        [Description("时间")]
        LabCheckTime = 24444,
        [Description("时间")]
        LabCheckShortTime = 244444,
        [Description("年月")]
        LabLabYearTime = 2444444,

    }
}
