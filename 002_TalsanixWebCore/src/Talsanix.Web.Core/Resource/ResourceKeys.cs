/*
 * Holds the application's Chinese user-facing texts as static strings: prompts, confirmations,
 * progress notes, success and failure notices, validation messages and audit-log templates.
 * Entries with {0}, {1} and so on are composite format strings, meant for string.Format with at
 * least as many arguments as the highest index plus one. Embedded \r\n puts a line break inside
 * one dialog text. Most fields are static readonly and are set once when the type initialises. The
 * last two are plain static and can be reassigned. A few entries are identifiers or masks rather
 * than messages.
 */
namespace Talsanix.Web.Core.Resource
{
    /// <summary>
    /// As a static class it cannot be instantiated, so callers read members directly, as in
    /// ResourceKeys.SaveSuccess.
    /// </summary>
    public static class ResourceKeys
    {
        /// <summary>
        /// Prompt for the user's QQ number. OpenQQError is its matching failure text.
        /// </summary>
        public static readonly string QQTip = "请输入您的QQ号码";
        public static readonly string SystemTip = "系统提示";

        /// <summary>
        /// Tells the user an exception occurred and that clicking OK reports it.
        /// ExceptionSaveSuccess and ExceptionSaveFault are the two outcome texts for that report.
        /// </summary>
        public static readonly string SystemErrorTip = "系统异常,点击确定上报错误.";
        public static readonly string UnKownErrorTip = "未知错误.";
        public static readonly string OpenQQError = "打开QQ失败";
        public static readonly string BrowserTip = "请输入您要打开网址";
        /// <summary>
        /// Code, Name and Remark are bare captions (code, name, remark) with no punctuation, unlike
        /// the sentence-style messages around them.
        /// </summary>
        public static readonly string Code = "编码";
        public static readonly string Name = "名称";
        public static readonly string Remark = "备注";

        /// <summary>
        /// Database connection setup texts: server unreachable, database address missing, database
        /// name missing, then connect failed and connect succeeded.
        /// </summary>
        public static readonly string UnConnectServer = "无法连接服务器,请检查配置";
        public static readonly string ServerNameIsNull = "请输入数据库地址";
        public static readonly string ServerDBIsNull = "请输入数据库名称";
        public static readonly string ConnectFault = "连接失败，请确认配置是否正确";
        public static readonly string ConnectSuccess = "连接成功";
        /// <summary>
        /// Integrity and expiry notices. Only CheckDateExpireByDayFault takes an argument, the days
        /// left: string.Format with 7 gives "检测到软件还有7天到期.".
        /// </summary>
        public static readonly string CheckDataFault = "检测到数据已损坏.请联系工程师";
        public static readonly string CheckDateExpireFault = "检测到软件已到期.";
        public static readonly string CheckDateExpireByDayFault = "检测到软件还有{0}天到期.";
        /// <summary>
        /// Failure texts for a dynamic link library that cannot be found or fails to initialise.
        /// </summary>
        public static readonly string DyncmicDllNotFount = "动态链接库未找到.";
        public static readonly string DyncmicDllInitFault = "动态链接库初始化失败.";
        /// <summary>
        /// IsExit is a yes/no exit confirmation. ExitSysteming ends in "..." as a progress note
        /// shown while exiting.
        /// </summary>
        public static readonly string IsExit = "确定退出系统?";
        public static readonly string ExitSysteming = "正在安全退出中...";


        /// <summary>
        /// Account-book (帐套) server address either not configured or configured wrongly, followed
        /// by two progress notes.
        /// </summary>
        public static readonly string UnSetServerAddress = "检测到帐套未配置服务器地址";
        public static readonly string ServerAddressFault = "检测到帐套配置地址错误";
        public static readonly string DataLoading = "数据加载中...";
        public static readonly string ServerConnecting = "正在连接服务器...";

        /// <summary>
        /// Ends with a full-width colon and no space, so text appended to it reads straight after
        /// the label.
        /// </summary>
        public static readonly string CurrentAccountBook = "当前帐套：";
        /// <summary>
        /// Login validation texts for an empty user, user name, password, new password and
        /// confirmation password.
        /// </summary>
        public static readonly string UserIDNotNull = "用户不能为空";
        public static readonly string UserNameNotNull = "请输入用户名";
        public static readonly string PasswordNotNull = "请输入密码";
        public static readonly string NewPasswordNotNull = "请输入新密码";
        public static readonly string ComfirmPasswordNotNull = "请输入确认密码";
        /// <summary>
        /// Wrong credentials. AlreadyLogin asks whether to force a login when the same user is
        /// already signed in.
        /// </summary>
        public static readonly string NameOrPasswordError = "用户名或密码不正确.";
        public static readonly string AlreadyLogin = "已经有该用户登陆，是否强制登录.";
        public static readonly string Logining = "正在登录中...";
        public static readonly string AutoUpdating = "正在检测自动升级...";
        public static readonly string LoginFault = "登录失败.";
        /// <summary>
        /// Invalid MAC address, and the MAC address record table not found.
        /// </summary>
        public static readonly string UnKownMacAddress = "无效Mac地址.";
        public static readonly string UnKownMacAddressTable = "未找到Mac地址记录表.";
        public static readonly string UserLogin = "用户登录";

        /// <summary>
        /// Password-change outcomes: unknown user, mismatched entries, success and wrong old
        /// password.
        /// </summary>
        public static readonly string UserNotFound = "用户不存在";
        public static readonly string PasswordInconformity = "输入的密码不一致";
        public static readonly string PasswordUpdateSuccess = "密码修改成功";
        public static readonly string OldPasswordFault = "旧密码不正确";
        public static readonly string SubSystemUnEnabled = "子系统不可用";
        /// <summary>
        /// Load failures for the top menu, left menu, shortcut gallery and modules.
        /// </summary>
        public static readonly string LoadTopMenusFault = "顶部菜单加载失败.";
        public static readonly string LoadLeftMenusFault = "加载左侧菜单失败.";
        public static readonly string LoadGallerysFault = "加载快捷通道失败.";
        public static readonly string LoadMenusFault = "加载模块失败.";


        /// <summary>
        /// Permission-denied message, ending in a full-width exclamation mark.
        /// </summary>
        public static readonly string UnPurview = "您无权操作此功能！";
        /// <summary>
        /// {0} is a module name shown in square brackets: with "销售" the text reads
        /// "[销售]模块正在建设中,请稍后...". NotFoundMenu also brackets its {0}.
        /// </summary>
        public static readonly string MenuBuilding = "[{0}]模块正在建设中,请稍后...";
        public static readonly string NotFoundMenu = "未找到对应模块[{0}]";
        public static readonly string NotSettingTableName = "未配置保存数据表.";
        public static readonly string LoginModuleName = "登录模块";
        public static readonly string ConfigServerName = "配置地址";

        /// <summary>
        /// Configuration gaps: no query condition, empty module code, and a template without a
        /// table name.
        /// </summary>
        public static readonly string UnSetSearchSql = "未配置查询条件";
        public static readonly string MenuCodeIsNotNull = "模块编号不能为空";
        public static readonly string MenuTableNameIsNull = "检测到模版未设置表名";
        public static readonly string UnUpdateData = "未发现需要保存的数据";
        /// <summary>
        /// Shown when data fails the configured condition for update, add or delete respectively.
        /// </summary>
        public static readonly string DisUpdateCond = "不满足修改条件,无法修改数据.";
        public static readonly string DisAddCond = "不满足添加条件,无法添加数据.";
        public static readonly string DisDeleteCond = "不满足删除条件,无法删除数据.";

        public static readonly string DataChanged = "数据已修改是否保存?";
        public static readonly string DataSaving = "数据保存中...";
        public static readonly string Handing = "数据处理中...";
        public static readonly string SaveSuccess = "数据保存成功";
        public static readonly string SaveFault = "数据保存失败";
        /// <summary>
        /// {0} is the number of selected rows to be changed. SaveAllRecordTip is the no-argument
        /// form for every record.
        /// </summary>
        public static readonly string SaveSelectRecordTip = "确定修改选中{0}条数据?";

        public static readonly string UpdateRecorded = "请先修改数据再保存";
        public static readonly string SaveAllRecordTip = "确定修改所有记录数据?";

        public static readonly string UnSaveData = "请先保存数据.";
        public static readonly string MenuNotFound = "模块不存在";
        public static readonly string OpenMenuConfirm = "确定打开[{0}]模块?";
        /// <summary>
        /// Captions for module kinds: base archive, base archive approval, report, bill and bill
        /// approval.
        /// </summary>
        public static readonly string BaseModule = "基础档案";
        public static readonly string BaseModuleAudit = "基础档案审批";
        public static readonly string BaseReport = "报表";
        public static readonly string BillModule = "单据";
        public static readonly string BillModuleAudit = "单据审批";

        /// <summary>
        /// {0} is a field caption. With Name as the argument it yields "[名称] 不能为空".
        /// </summary>
        public static readonly string NullField = "[{0}] 不能为空";
        /// <summary>
        /// Tree-selection checks: a category node is required, and it must be a last-level node.
        /// </summary>
        public static readonly string SelectedNodeIsNull = "请选择左侧分类节点.";
        public static readonly string SelectedNodeContainNode = "请选择左侧分类最后一级节点.";
        public static readonly string CreateBillNoFault = "生成编号失败.";
        public static readonly string SelectedMenuIsNull = "请选择一个模块";
        public static readonly string UpdateSuccess = "修改成功.";
        public static readonly string UpdateFault = "修改失败.请联系实施人员.";
        public static readonly string LeftGridUnSelectRow = "请选择左侧一条记录再添加";

        public static readonly string OpenModuleFault = "打开模版失败";
        public static readonly string SetRightMenuCondFault = "菜单条件配置错误.";
        public static readonly string OpenBrowerFault = "打开网页失败.";
        /// <summary>
        /// {0} is the right-click menu caption. The text asks the user to cancel multi-selection
        /// because that menu allows one record only.
        /// </summary>
        public static readonly string ExecRightMenuOnlyOne = "[{0}] 菜单只允许选择一条记录操作.请取消多选.";
        public static readonly string SelectRowIsNull = "请选择一行记录操作.";
        public static readonly string SelectRowMoreThanOne = "只能选择一条记录操作.";
        public static readonly string UnDeletePriview = "没有删除权限,无法删除.";
        public static readonly string SelectDeleteRows = "请选择需要删除的记录.";
        public static readonly string DataNotFount = "数据被删除,请刷新后重试.";
        /// <summary>
        /// Each of these confirmations takes the selected record count as {0}, for delete, submit,
        /// withdraw, audit, reject, void and un-void.
        /// </summary>
        public static readonly string DeleteRows = "确定要删除选中{0}条记录?";
        public static readonly string ApplyRows = "确定要提交选中{0}条记录?";
        public static readonly string ApplyBackRows = "确定要撤回选中{0}条记录?";
        public static readonly string AuditRows = "确定要审核选中{0}条记录?";
        public static readonly string AuditBackRows = "确定要驳回选中{0}条记录?";
        public static readonly string CancelRows = "确定要作废选中{0}条记录?";
        public static readonly string CancelBackRows = "确定要取消作废选中{0}条记录?";
        /// <summary>
        /// Prompts for approval comments and for rejection comments.
        /// </summary>
        public static readonly string AuditPrompt = "请输入审批意见:";
        public static readonly string AuditBackPrompt = "请输入驳回意见:";
        public static readonly string DeleteSuccess = "删除记录成功.";
        public static readonly string DeleteFault = "删除记录失败.";
        public static readonly string OperFault = "操作失败.";
        public static readonly string OperSuccess = "操作成功.";

        /// <summary>
        /// Two-line text for a yes/no dialog. Its second line maps Yes to the current page and No
        /// to all data.
        /// </summary>
        public static readonly string ExportCurrPageDataTip = "是否导出当页数据?\r\n(是:当页数据;否:所有数据)";
        public static readonly string ExportSuccess = "导出成功.";
        public static readonly string ExportFault = "导出失败.";
        public static readonly string ImportSuccess = "导入成功.";
        public static readonly string ImportFault = "导入失败.";
        /// <summary>
        /// Import guard for when the grid holds no rows to import.
        /// </summary>
        public static readonly string NotFountGridData = "没有数据需要导入.";

        /// <summary>
        /// {0} is the node name. Dragging is refused for any node that is not a last-level node.
        /// </summary>
        public static readonly string UnLastTreeNode = "[{0}]不是末级节点,不能拖拽.";
        public static readonly string DragSelectNode = "确定将所选数据移动到[{0}]节点?";
        public static readonly string DragSelectRow = "您确定要拖动选中记录?";
        /// <summary>
        /// {0} is the count of records that were dragged successfully, and in DragFaultCount the
        /// count that failed.
        /// </summary>
        public static readonly string DragSuccessCount = "拖动成功[{0}]条记录.";
        public static readonly string DragFaultCount = "拖动失败[{0}]条记录.";
        public static readonly string DeleteLastTotalRow = "请删除最后一行统计行.";

        /// <summary>
        /// {0} is a file name. The message asks the user to close the file first.
        /// </summary>
        public static readonly string UseingFile = "文件[{0}]处于打开状态,请先关闭.";

        /// <summary>
        /// Scheme-name validation. ExistsMenuName takes the module name as {0} with no separating
        /// space.
        /// </summary>
        public static readonly string InputProjectName = "请输入方案名称";
        public static readonly string ExistsProjectName = "方案名称重复";
        public static readonly string ExistsMenuName = "{0}模块已存在";
        

        public static readonly string ContentNotNull = "请填写内容.";

        /// <summary>
        /// Two-line message naming the Prints directory as the place where print templates are
        /// expected.
        /// </summary>
        public static readonly string NotFoundPrintFile = "未找到打印模版.\r\n请将打印文件拷贝到Prints目录下.";
        public static readonly string BillRecordRepeat = "发现单据编号重复,是否重新生成.";
        public static readonly string DisSatisfyPrintCond = "不满足打印条件,无法打印.";
        public static readonly string BillDetailIsNotNull = "请选择单据明细.";

        /// <summary>
        /// {0} is the bill identifier in brackets. ForcedFail appends its {0} straight after the
        /// exclamation mark.
        /// </summary>
        public static readonly string ForcedReturnBill = "确定强制返退[{0}]单据?";
        public static readonly string ForcedReturnRow = "是否强制返退该数据?";
        public static readonly string ForcedSuccess = "返退成功!";
        public static readonly string ForcedFail = "返退失败!{0}";
        

        /// <summary>
        /// Submit and withdraw confirmations. BillNotSavedAndNotPrint offers to save the bill first
        /// when printing an unsaved one.
        /// </summary>
        public static readonly string BillApply = "是否提交单据?";
        public static readonly string BillApplyBack = "是否撤回提交的单据?";
        public static readonly string BillNotSavedAndNotPrint = "单据未保存,是否保存后打印.";
        public static readonly string ApplySuccess = "提交成功.";
        public static readonly string ApplyFault = "提交失败.";
        public static readonly string ApplyBackSuccess = "撤回成功.";
        public static readonly string ApplyBackFault = "撤回失败";
        public static readonly string CancelSuccess = "作废成功.";
        public static readonly string CancelFault = "作废失败.";

        //取消作废
        public static readonly string CancelBackSuccess = "取消作废成功.";
        public static readonly string CancelBackFault = "取消作废失败.";

        public static readonly string NotReturnData = "没有选择需要返退的数据";

        public static readonly string NotPrimaryKey = "未设置关键字段";

        /// <summary>
        /// {0} is the last refresh time, written after a full-width colon.
        /// </summary>
        public static readonly string BeforeRefreshTime = "上次刷新时间：{0}";

        /// <summary>
        /// {0} is the record count: 25 gives "共25条记录".
        /// </summary>
        public static readonly string RowCountRecond = "共{0}条记录";

        public static readonly string DataFlag = "数据标识{0}";
        /// <summary>
        /// Workflow configuration errors: bad module config, flow type not set, and flow steps
        /// misconfigured.
        /// </summary>
        public static readonly string ModuleConfigError = "模块配置不正确";
        public static readonly string NotSetFlowType = "未设置流转类别";
        public static readonly string FlowStepConfigError = "没有正确配置流转步骤";

        public static readonly string ConfirmSuccess = "确认成功";
        public static readonly string ConfirmFail = "确认失败";
        public static readonly string ConfirmIsAudit = "确定审核该单据?";

        public static readonly string AuditSuccess = "审核成功";
        public static readonly string AuditFail = "审核失败";

        /// <summary>
        /// Confirmations and outcomes for rejecting, voiding and un-voiding a bill, plus a notice
        /// that no bill was found for reverse audit.
        /// </summary>
        public static readonly string ConfimAuditFailAndReturnBill = "确定驳回单据?";
        public static readonly string ConfimCancelBill = "确定作废单据?";
        public static readonly string ConfimCancelBackBill = "确定取消作废单据?";
        public static readonly string AuditBackSuccess = "驳回成功";
        public static readonly string AuditBackFail = "驳回失败";
        public static readonly string NoFindAntiauditBill = "没找到需要反审核的单据";

        public static readonly string CloseSuccess = "关闭成功";
        public static readonly string CloseFail = "关闭失败";

        /// <summary>
        /// {0} is the employee who cannot be deleted.
        /// </summary>
        public static readonly string UnableToDeleteUser = "无法删除[{0}]员工";
        public static readonly string IfCloseAudit = "退出是否审批?";
        public static readonly string SelectReturnStep = "请选择返退步骤.";
        public static readonly string InputReturnAdvice = "请输入返退意见.";

        public static readonly string InputRepeatData = "系统检测到录入信息重复,请检查.";
        public static readonly string SelectTreeNodeIsNull = "请先选中需要添加的根节点.";
        /// <summary>
        /// The text states a limit of 99 child nodes; nothing in this class enforces that count.
        /// </summary>
        public static readonly string ChildTreeNodeFlowOver = "子节点最多为99个.";
        public static readonly string UnableToDeleteFirstNode = "不能删除根节点.";
        public static readonly string UnableToDeleteContainerChildsNode = "选中的分类不是最底层分类,不能删除.";
        public static readonly string UnableSelectedNode = "请选择分类节点.";
        public static readonly string UnableSelectedLastNode = "请选择末级节点.";

        /// <summary>
        /// 没有找到需要审核的记录
        /// </summary>
        public static readonly string NotFindAuditRecord = "没有找到需要审核的记录";


        /// <summary>
        /// Two-line message stating that parameters 1 to 3 must all be passed to the attachment
        /// module.
        /// </summary>
        public static readonly string PhotoViewArgsError = "附件模块传递参数错误.\r\n参数1-3必须传递.";
        /// <summary>
        /// {0} is a file name. The text offers a local download when preview is not supported.
        /// </summary>
        public static readonly string AttachPreviewUnSupport = "[{0}]文件不支持预览,是否下载到本地?";

        public static readonly string ConfirmSpliterBill = "确定拆分单据?";
        public static readonly string SpliterBillSuccess = "分单成功";
        /// <summary>
        /// Two placeholders: {0} goes inside parentheses and {1} follows them.
        /// string.Format(OperateFail, 500, "超时") gives "操作失败[(500)超时]".
        /// </summary>
        public static readonly string SpliterBillFail = "分单失败[({0}){1}]";
        public static readonly string OperateFail = "操作失败[({0}){1}]";
        public static readonly string FileNotFound = "文件没找到.";
        public static readonly string DownFileNotNull = "文件下载地址不能为空.";
        public static readonly string DeleteFileTip = "附件删除后不可恢复,确定删除?";
        /// <summary>
        /// {0} is the count of selected attachments to lock, and in UnLockFileTip the count to
        /// unlock.
        /// </summary>
        public static readonly string LockFileTip = "确定要锁定选中{0}条附件?";
        public static readonly string UnLockFileTip = "确定要解锁选中{0}条附件?";
        /// <summary>
        /// {0} is placed mid-sentence, so the argument is the list of attachments that failed the
        /// delete, lock or unlock condition.
        /// </summary>
        public static readonly string NotDeleteFilesTip = "如下附件{0}不满足条件无法删除.";
        public static readonly string NotLockFilesTip = "如下附件{0}不满足条件无法锁定.";
        public static readonly string NotUnLockFilesTip = "如下附件{0}不满足条件无法解锁.";
        /// <summary>
        /// Setup messages asking for the attachment module and its primary key to be configured.
        /// </summary>
        public static readonly string AttachmenuCodeIsNull = "请联系实施人员,配置附件模块.";
        public static readonly string AttachParmaryKeyIsNull = "请联系实施人员,配置附件主键.";

        /// <summary>
        /// Missing or wrong execution configuration: stored procedure, SQL statement or dynamic
        /// library.
        /// </summary>
        public static readonly string NotFoundProcName = "未配置执行存储过程,请检查配置.";
        public static readonly string NotFoundSQLName = "未配置执行SQL语句,请检查配置.";
        public static readonly string ProcNameSettingFault = "存储过程配置错误,请检查配置.";
        public static readonly string NotFoundLibrary = "未配置动态链接库,请检查配置.";

        /// <summary>
        /// Two arguments in full-width brackets, with {1} following the words for bill number.
        /// BillNoTitle is the one-argument form.
        /// </summary>
        public static readonly string BillInfoTitle = "【{0}】单据号【{1}】";

        public static readonly string SkinIsChanged = "皮肤已改变是否保存?";
        public static readonly string BillNoTitle = "[单据号：{0}]";
        public static readonly string BillMenuCodeIsNotFound = "未找到[{0}]单据配置.";

        public static readonly string BillIsNotSetting = "单据管理功能未配置,请联系开发.";
        /// <summary>
        /// A database table name, not display text. Any code that reads it is pointed at whatever
        /// table this value names.
        /// </summary>
        public static readonly string SettingTableName = "P_systemGridConfigTab";

        public static readonly string NotSettingResetColumn = "未实现保存列功能,请联系工程师.";
        public static readonly string NotFoundSettingColumnTable = "检测到未开启列保存列功能,请联系工程师.";

        /// <summary>
        /// A fragment with no final punctuation, worded as SQL Server's Chinese text for truncated
        /// string or binary data.
        /// </summary>
        public static readonly string FieldLenIsShort = "将截断字符串或二进制数据";
        public static readonly string CanUpgradeTable = "请升级数据表,后继续操作.";

        /// <summary>
        /// Column layout actions: confirm reset or save, their outcomes, and refusal to remove a
        /// mandatory column.
        /// </summary>
        public static readonly string IsResetColumn = "是否重置列?";
        public static readonly string IsSaveColumn = "是否保存列?";
        public static readonly string ResetSuccess = "重置成功";
        public static readonly string ResetFault = "重置失败";
        public static readonly string NotNullForDelete = "该列必须录入,无法删除.";

        /// <summary>
        /// Auto-update failures: address not configured, server unreachable, update file download,
        /// update file configuration, and general update errors.
        /// </summary>
        public static readonly string UpdateAddressIsNull = "自动升级地址未配置,请检查.";
        public static readonly string ServerConnectionFault = "服务器连接失败.";

        public static readonly string DownLoadUpdateXmlFault = "下载更新文件错误.";
        public static readonly string UpdateXmlSettingFault = "升级文件配置错误.";
        public static readonly string DownLoadUpdateFileFault = "下载升级文件错误.";
        public static readonly string DownLoadFileFault = "下载附件失败.";
        public static readonly string UpdateError = "更新过程中出现错误.";

        /// <summary>
        /// 这是选中文件夹提示信息
        /// </summary>
        public static readonly string NotSelectUpLoadFolder = "请选中要上传到的文件夹";

        /// <summary>
        /// 没有选择文件提示信息
        /// </summary>
        public static readonly string NotSelectedFile = "请选择下载文件";
        /// <summary>
        /// 请选择要锁定的文件
        /// </summary>
        public static readonly string NotSelectLockFile = "请选择要锁定的文件";
        /// <summary>
        /// 没找到符合条件的文件
        /// </summary>
        public static readonly string NotFindMatchFile = "没找到符合条件的文件";

        /// <summary>
        /// 有{0}条数据锁定成功
        /// </summary>
        public static readonly string FileDataLockSuccess = "有{0}条数据锁定成功";
        /// <summary>
        /// 附件锁定失败
        /// </summary>
        public static readonly string FileLockFail = "附件锁定失败";

        /// <summary>
        /// 请选择要解除锁定的附件
        /// </summary>
        public static readonly string NotSelectUnLockFile = "请选择要解除锁定的附件";
        /// <summary>
        /// 有{0}条数据解锁成功
        /// </summary>
        public static readonly string FileDataUnLockSuccess = "有{0}条数据解锁成功";
        /// <summary>
        /// 附件解锁失败
        /// </summary>
        public static readonly string FileUnLockFail = "附件解锁失败";
        /// <summary>
        /// 请选择要删除的附件
        /// </summary>
        public static readonly string NotFindDeleteFile = "请选择要删除的附件";
        /// <summary>
        /// 没有该操作权限
        /// </summary>
        public static readonly string NotAuthorization = "没有该操作权限";
        /// <summary>
        /// 发现文件未缓存到本地.
        /// </summary>
        public static readonly string NotFoundLocalImage = "发现文件未缓存到本地.";

        //-----------------------------日程安排-------------
        /// <summary>
        /// 粘贴日程任务失败
        /// </summary>
        public static readonly string PasteAppointmentFail = "粘贴日程任务失败";
        /// <summary>
        /// 日程任务添加成功
        /// </summary>
        public static readonly string InsertAppointmentSuccess = "日程任务添加成功";
        /// <summary>
        /// 日程任务添加失败
        /// </summary>
        public static readonly string InsertAppointmentFail = "日程任务添加失败";
        /// <summary>
        /// 日程任务更改成功
        /// </summary>
        public static readonly string UpdateAppointmentSuccess = "日程任务更改成功";
        /// <summary>
        /// 日程任务更改失败
        /// </summary>
        public static readonly string UpdateAppointmentFail = "日程任务更改失败";

        /// <summary>
        /// 关联只支持图片格式.
        /// </summary>
        public static readonly string UnionFileExt = "关联只支持图片格式.";

        /// <summary>
        /// 文件已存在,是否替换?
        /// </summary>
        public static readonly string FileExists = "文件已存在,是否替换?";

        /// <summary>
        /// Navigation notices for when there is no earlier record and no later record.
        /// </summary>
        public static readonly string BeforeNotData = "前面没有数据了.";
        public static readonly string AfterNotData = "后面没有数据了.";

        /// <summary>
        /// 调用模块配置错误,请检查
        /// </summary>
        public static readonly string ExcuteMoudleFail = "调用模块配置错误,请检查";

        /// <summary>
        /// 问题上报成功,感谢您的支持.
        /// </summary>
        public static readonly string ExceptionSaveSuccess = "问题上报成功,感谢您的支持.";
        /// <summary>
        /// 问题上报失败,请稍后再试.
        /// </summary>
        public static readonly string ExceptionSaveFault = "问题上报失败,请稍后再试.";

        /// <summary>
        /// 合计:{0}  求和:{1}  平均值:{2}  最大值:{3}  最小值:{4}
        /// </summary>
        public static readonly string GridTotalDisplayText = "合计:{0}  求和:{1}  平均值:{2}  最大值:{3}  最小值:{4}";

        /// <summary>
        /// 请先保存数据,再切换标签.
        /// </summary>
        public static readonly string BeforeSaveData = "请先保存数据,再切换标签.";
        /// <summary>
        /// 请输入单据编号.
        /// </summary>
        public static readonly string BillNoIsNull = "请输入单据编号.";
        /// <summary>
        /// 未找到单据编号[{0}]的记录.
        /// </summary>
        public static readonly string BillNoNotFound = "未找到单据编号[{0}]的记录.";
        /// <summary>
        /// 抱歉,该商品已经存在!是否继续添加?
        /// </summary>
        public static readonly string ProductIsRepet = "抱歉,该商品已经存在!是否继续添加?";
        /// <summary>
        /// 请录入关键值.
        /// </summary>
        public static readonly string KeyWordNotNull = "请录入关键值.";
        /// <summary>
        /// 没有查找到需要的数据.
        /// </summary>
        public static readonly string NotFoundKeyWord = "没有查找到需要的数据.";
        /// <summary>
        /// 确定要切换模版?
        /// 
        /// 注:切换模版会清空明细数据.
        /// </summary>
        public static readonly string ChangedTemplete = "确定要切换模版?\r\n注:切换模版会清空明细数据.";
        /// <summary>
        /// 单据表头未配置模版固定BrpId
        /// </summary>
        public static readonly string NotFountBrpID = "单据表头未配置模版固定BrpId";
        /// <summary>
        /// 您确定切换菜单[切换将关闭已打开的模块]?
        /// </summary>
        public static readonly string ChangeMenu = "您确定切换菜单[切换将关闭已打开的模块]?";
        /// <summary>
        /// 传入参数错误[模块ID：{0}]
        /// </summary>
        public static readonly string ParameterError = "传入参数错误[模块ID：{0}]";

        /// <summary>
        /// 没有找到需要录入条码的明细信息
        /// </summary>
        public static readonly string NotFindBarCodeInfo = "没有找到需要录入条码的明细信息";
        /// <summary>
        /// 应录入条码数：{0}，已录入条码数：{1}            
        /// </summary>
        public static readonly string BarCodeHintMsg = "应录入条码数：{0}，已录入条码数：{1}";
        /// <summary>
        /// 是否确认保存提交数据?
        /// </summary>
        public static readonly string IsSaveApplyData = "是否确认保存提交数据?";
        /// <summary>
        /// 录入条码数不能大于条码总数
        /// </summary>
        public static readonly string InputCountGTR = "录入条码数不能大于条码总数";
        /// <summary>
        /// 生成操作流水号失败
        /// </summary>
        public static readonly string CreateSerialNumberFail = "生成操作流水号失败";

        /// <summary>
        /// 是否替换本列下所有数据为当前单元格数据?
        /// </summary>
        public static readonly string IsChangeCurrentCellData = "是否替换本列下所有数据为当前单元格数据?";
        /// <summary>
        /// 是否确认将选择的所有条码导入?
        /// </summary>
        public static readonly string IsImportantSelectBarCode = "是否确认将选择的所有条码导入?";
        /// <summary>
        /// 条码导入完成
        /// </summary>
        public static readonly string BarCodeImportFinish = "条码导入完成";

        /// <summary>
        /// Excel and COM setup errors. NotConfigPic refers to a BMP field.
        /// </summary>
        public static readonly string ExcelArgsError = "Excel模块配置参数错误";
        public static readonly string ComRegisterFail = "Com组件注册失败";
        public static readonly string NotConfigPic = "没配置BMP字段";
        public static readonly string NotConfigExcel = "没配置Excel数据";

        /// <summary>
        /// 该模板需要注册Com组件,是否进行注册?
        /// </summary>
        public static readonly string IsRegisterComEx = "该模板需要注册Com组件,是否进行注册?";


        /// <summary>
        /// 是否替换本列下所有数据为当前单元格数据?
        /// </summary>
        public static readonly string IsReplaceAllColumn = "是否替换本列下所有数据为当前单元格数据?";

        /// <summary>
        /// 是否替换本列下所有空列为当前单元格数据?
        /// </summary>
        public static readonly string IsReplaceAllEmptyColumn = "是否替换本列下所有空列为当前单元格数据?";

        /// <summary>
        /// 是否按顺序生成本列数据?
        /// </summary>
        public static readonly string IsGenerateAllColumn = "是否按顺序生成本列数据?";

        /// <summary>
        /// 发现当前选中列为空.\r\n是否从1开始继续生成?
        /// </summary>
        public static readonly string SelectColumnValueTypeNotNumber = "发现当前选中列为空.\r\n是否从1开始继续生成?";

        /// <summary>
        /// 条件配置错误,请检查.
        /// </summary>
        public static readonly string CondtionError = "条件配置错误,请检查.";

        /// <summary>
        /// 检测到正在筛选数据,是否清除后继续?
        /// </summary>
        public static readonly string GridViewSearching = "检测到正在筛选数据,是否清除后继续?";
        /// <summary>
        /// 检测到有列正处于排序状态,是否清除排序后继续?
        /// </summary>
        public static readonly string GridViewColumnSorting = "检测到有列正处于排序状态,是否清除排序后继续?";



        /// <summary>
        /// Confirmation before generating columns.
        /// </summary>
        public static readonly string CreateColumns = "确定要生成列?";

        public static readonly string TempleteFault = "无效模版.";

        /// <summary>
        /// Asks for an employee to be selected before permissions are set.
        /// </summary>
        public static readonly string SelectOperEmpName = "请先选择要设置权限的员工.";

        public static readonly string GiveUpUpdateData = "是否保存已修改数据,再新增?";

        /// <summary>
        /// An identifier, not a message. Its value ends in upper-case ID while the field name ends
        /// in Id, so exact-case comparisons must use the value.
        /// </summary>
        public static readonly string ZalrabexId = "ZalrabexID";

        /// <summary>
        /// Despite the name, the text asks for at least 2 records for a batch update.
        /// </summary>
        public static readonly string MoreThanTwoRecord = "请至少选择2条数据进行批量修改.";
        public static readonly string DeleteBillByNo = "确定要删除单据编号[{0}]的记录?";
        public static readonly string ReferBillConfirm = "确定要参照选中单据?";

        /// <summary>
        /// Audit-log templates. {0} is the user; UserLoginSystemFault adds the login result as {1}.
        /// </summary>
        public static readonly string UserLoginSystem = "{0}进入系统";
        public static readonly string UserLoginSystemFault = "{0}尝试登录系统,登录结果:{1}";

        /// <summary>
        /// {0} is the user and {1} the module. UserOperRightRecord adds the menu caption as {1} and
        /// the result as {2}.
        /// </summary>
        public static readonly string UserInModule = "{0}进入{1}模块";
        public static readonly string UserOperRightRecord = "{0}执行[{1}]右键菜单->结果:{2}";
        /// <summary>
        /// Each record template writes user-&gt;module and then the action with {2}.
        /// string.Format(UserImportModuleRecord, "admin", "客户", 12) gives "admin-&gt;客户导入12条记录".
        /// UserExportModuleRecord uses only two arguments.
        /// </summary>
        public static readonly string UserUpdateModuleRecord = "{0}->{1}修改{2}记录";
        public static readonly string UserAddModuleRecord = "{0}->{1}增加{2}记录";
        public static readonly string UserDeleteModuleRecord = "{0}->{1}删除{2}记录";
        public static readonly string UserCancelModuleRecord = "{0}->{1}作废{2}记录";
        public static readonly string UserCancelBackModuleRecord = "{0}->{1}弃废{2}记录";
        public static readonly string UserApplyModuleRecord = "{0}->{1}提交{2}记录";
        public static readonly string UserApplyBackModuleRecord = "{0}->{1}取消提交{2}记录";
        public static readonly string UserAuditModuleRecord = "{0}->{1}审核{2}记录";
        public static readonly string UserAuditBackModuleRecord = "{0}->{1}驳回{2}记录";
        public static readonly string UserImportModuleRecord = "{0}->{1}导入{2}条记录";
        public static readonly string UserExportModuleRecord = "{0}->{1}导出数据";
        public static readonly string UserPrintModuleRecord = "{0}->{1}打印{2}记录";
        /// <summary>
        /// Paste guard: a row must be cut or copied first.
        /// </summary>
        public static readonly string BeforeCutOrCopyRow = "请先剪切、复制一行,再粘贴.";

        /// <summary>
        /// A fixed six-asterisk mask rather than a message.
        /// </summary>
        public static readonly string ReadOnlyeString = "******";

        /// <summary>
        /// Message for an invalid interface name.
        /// </summary>
        public static readonly string MethodFault = "无效接口名称.";
        /// <summary>
        /// Not readonly, so any assignment replaces this text for every later reader.
        /// OldPasswordFault carries a similar meaning.
        /// </summary>
        public static string UpdatePassWordError = "修改失败,原密码错误";

        /// <summary>
        /// Also plain static and reassignable. The text reports that scan data is not configured.
        /// </summary>
        public static string ScanSqlIsNull = "未配置扫码数据";
    }
}
