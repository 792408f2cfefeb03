/*
 * Declares delegate types and a hook interface for module lifecycle events. Paired Before and
 * After hooks cover data load, change, delete, state change, audit state change, context menu and
 * file upload. Each hook receives the module or menu button involved, and most also receive the
 * BaseResponse of the operation. Before hooks get that response as well. App_Start and App_End use
 * the standard event-handler signature.
 */
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Enums;
using System;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    /// <summary>
    /// Delegate signatures mirror the hook methods declared below.
    /// </summary>
    public delegate void ModuleDataLoadHandler(ModuleBase module);
    public delegate void ModuleDataChangeHandler(ModuleBase module, ActionType aType, BaseResponse response);
    /// <summary>
    /// Its signature is identical to ModuleDataChangeHandler, so the two are interchangeable only
    /// by explicit conversion.
    /// </summary>
    public delegate void ModuleStateChangeHandler(ModuleBase module, ActionType aType, BaseResponse response);
    public delegate void ModuleAuditStateChangeHandler(ModuleBase module, BillStateEn stateEn, BaseResponse response);
    public delegate void ModuleContextMenuHandler(SysPoPupMenuBtn btn, BaseResponse response);

    /// <summary>
    /// Delete hooks reuse the change-hook signature, including ActionType.
    /// </summary>
    public interface IModuleEvent
    {


        #region 功能模块事件



        void BeforeModuleDataLoad(ModuleBase module);

        void BeforeModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response);

        void AfterModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response);

        void BeforeModuleDataDelete(ModuleBase module, ActionType aType, BaseResponse response);

        void AfterModuleDataDelete(ModuleBase module, ActionType aType, BaseResponse response);

        void BeforeModuleStateChange(ModuleBase module, ActionType aType, BaseResponse response);

        void AfterModuleStateChange(ModuleBase module, ActionType aType, BaseResponse response);


        void BeforeModuleAuditStateChange(ModuleBase module, BillStateEn stateEn, BaseResponse response);

        void AfterModuleAuditStateChange(ModuleBase module, BillStateEn stateEn, BaseResponse response);

        void BeforeModuleContextMenu(SysPoPupMenuBtn btn, BaseResponse response);
        void AfterModuleContextMenu(SysPoPupMenuBtn btn, BaseResponse response);

        /// <summary>
        /// Upload hooks receive the FileUtil.PathInfo of the file instead of a module.
        /// </summary>
        void BeforeUploadFile(Talsanix.Web.Core.Util.FileUtil.PathInfo info, BaseResponse response);

        void AfterUploadFile(Talsanix.Web.Core.Util.FileUtil.PathInfo info, BaseResponse response);

        void OnModuleDetail(ModuleBase module);


        #endregion


        #region 自定义接口事件

        /// <summary>
        /// Uses the sender and EventArgs signature of a standard .NET event handler.
        /// </summary>
        void App_Start(Object sender, EventArgs e);

        void App_End(Object sender, EventArgs e);

        #endregion



    }
}
