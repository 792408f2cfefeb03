/*
 * Discovers, once per application domain, every concrete class that implements IModuleEvent and
 * has a public parameterless constructor, and creates one instance of each. It then forwards
 * module data, state, audit, context-menu, upload, detail and application events to all of them in
 * discovery order. Each Call* method wraps one interface method in a lambda and hands it to Call,
 * which isolates handler failures by logging them. Discovery runs inside the private constructor,
 * triggered by the first read of Instance, so handler types in assemblies loaded after that are
 * never seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Compilation;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 模块事件分发：在已加载的程序集中查找所有模块事件处理类(IModuleEvent 的非抽象实现，如 ModuleEventBase 的子类)，
    /// 模块数据变化、审核、右键菜单、上传文件时依次通知它们。
    /// </summary>
    public class ModuleEventImpl
    {
        /// <summary>
        /// Lazy builds the instance once even when several threads read Instance at the same time,
        /// so the assembly scan runs a single time.
        /// </summary>
        private static readonly Lazy<ModuleEventImpl> _instance = new Lazy<ModuleEventImpl>(() => new ModuleEventImpl());

        /// <summary>
        /// 全局唯一的事件分发器
        /// </summary>
        public static ModuleEventImpl Instance => _instance.Value;

        /// <summary>
        /// 已注册的事件处理类
        /// </summary>
        public IList<IModuleEvent> Handlers { get; }

        private ModuleEventImpl()
        {
            // The handler list is fixed here for the life of the application domain; the same
            // handler objects serve every later event.
            Handlers = FindHandlers();
        }

        /// <summary>
        /// 查找事件处理类：站点 bin 下引用的程序集和当前应用域已加载的程序集
        /// </summary>
        private IList<IModuleEvent> FindHandlers()
        {
            // The scan starts from the assemblies the domain has already loaded.
            var assemblies = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            //站点应用域(有虚拟路径)中再取 bin 下引用的程序集；不在站点中时不碰 System.Web 的宿主(Mono 下会换掉当前的配置)
            if (AppDomain.CurrentDomain.GetData(".appVPath") != null)
            {
                // Inside a site, assemblies referenced from bin may not be loaded yet, so
                // BuildManager is asked for them. If that fails, the error is logged and the scan
                // goes on with the loaded assemblies.
                try
                {
                    assemblies.AddRange(BuildManager.GetReferencedAssemblies().Cast<Assembly>());
                }
                catch (Exception ex)
                {
                    LoggerHandler.Error(this, "读取站点程序集失败:" + ex.Message, ex);
                }
            }

            var handlers = new List<IModuleEvent>();
            // An assembly found both ways is scanned once, so its handlers are not created twice.
            foreach (var assembly in assemblies.Distinct())
            {
                // Assemblies emitted at run time are skipped.
                if (assembly.IsDynamic) continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // When some types fail to load, the exception still lists the loaded ones,
                    // with nulls for the failures. The nulls are dropped so the rest of the
                    // assembly can still be scanned.
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                {
                    // GetConstructor with Type.EmptyTypes finds only a public parameterless
                    // constructor, which is the one Activator.CreateInstance below needs.
                    if (!type.IsClass || type.IsAbstract || !typeof(IModuleEvent).IsAssignableFrom(type)
                        || type.GetConstructor(Type.EmptyTypes) == null)
                        continue;
                    try
                    {
                        // A constructor that throws only loses that handler. The failure is logged
                        // and the scan goes on.
                        handlers.Add((IModuleEvent)Activator.CreateInstance(type));
                        LoggerHandler.Info(this, "注册模块事件处理类:" + type.FullName);
                    }
                    catch (Exception ex)
                    {
                        LoggerHandler.Error(this, "模块事件处理类" + type.FullName + "创建失败:" + ex.Message, ex);
                    }
                }
            }
            return handlers;
        }

        /// <summary>
        /// 逐个通知处理类，单个处理类出错只记日志，不影响业务操作
        /// </summary>
        private void Call(string eventName, Action<IModuleEvent> action)
        {
            // Handlers run one after another in discovery order. An exception is logged with the
            // event and handler names and the loop moves to the next handler, so no handler
            // exception reaches the caller.
            foreach (var handler in Handlers)
            {
                try
                {
                    action(handler);
                }
                catch (Exception ex)
                {
                    LoggerHandler.Error(this, string.Format("模块事件{0}在{1}中执行失败:{2}", eventName, handler.GetType().FullName, ex.Message), ex);
                }
            }
        }

        #region 功能模块事件

        public void CallBeforeModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response = null)
        {
            Call(nameof(IModuleEvent.BeforeModuleDataChange), h => h.BeforeModuleDataChange(module, aType, response));
        }

        public void CallAfterModuleDataChange(ModuleBase module, ActionType aType, BaseResponse response)
        {
            Call(nameof(IModuleEvent.AfterModuleDataChange), h => h.AfterModuleDataChange(module, aType, response));
        }

        public void CallBeforeModuleDataDelete(ModuleBase module, BaseResponse response)
        {
            // Delete events always pass ActionType.Delete, whatever the caller was doing.
            Call(nameof(IModuleEvent.BeforeModuleDataDelete), h => h.BeforeModuleDataDelete(module, ActionType.Delete, response));
        }

        public void CallAfterModuleDataDelete(ModuleBase module, BaseResponse response)
        {
            Call(nameof(IModuleEvent.AfterModuleDataDelete), h => h.AfterModuleDataDelete(module, ActionType.Delete, response));
        }

        public void CallBeforeModuleStateChange(ModuleBase module, ActionType aType, BaseResponse response = null)
        {
            Call(nameof(IModuleEvent.BeforeModuleStateChange), h => h.BeforeModuleStateChange(module, aType, response));
        }

        public void CallAfterModuleStateChange(ModuleBase module, ActionType aType, BaseResponse response)
        {
            Call(nameof(IModuleEvent.AfterModuleStateChange), h => h.AfterModuleStateChange(module, aType, response));
        }

        public void CallBeforeModuleAuditStateChange(ModuleBase module, BillStateEn stateEn, BaseResponse response)
        {
            Call(nameof(IModuleEvent.BeforeModuleAuditStateChange), h => h.BeforeModuleAuditStateChange(module, stateEn, response));
        }

        public void CallAfterModuleAuditStateChange(ModuleBase module, BillStateEn stateEn, BaseResponse response)
        {
            Call(nameof(IModuleEvent.AfterModuleAuditStateChange), h => h.AfterModuleAuditStateChange(module, stateEn, response));
        }

        public void CallBeforeModuleContextMenu(SysPoPupMenuBtn btn, BaseResponse response)
        {
            Call(nameof(IModuleEvent.BeforeModuleContextMenu), h => h.BeforeModuleContextMenu(btn, response));
        }

        public void CallAfterModuleContextMenu(SysPoPupMenuBtn btn, BaseResponse response)
        {
            Call(nameof(IModuleEvent.AfterModuleContextMenu), h => h.AfterModuleContextMenu(btn, response));
        }

        public void CallBeforeUploadFile(FileUtil.PathInfo info, BaseResponse response)
        {
            Call(nameof(IModuleEvent.BeforeUploadFile), h => h.BeforeUploadFile(info, response));
        }

        public void CallAfterUploadFile(FileUtil.PathInfo info, BaseResponse response)
        {
            Call(nameof(IModuleEvent.AfterUploadFile), h => h.AfterUploadFile(info, response));
        }

        /// <summary>
        /// 模块详情加载完成（response 为详情结果，其 other 即模块）
        /// </summary>
        public void CallOnModuleDetail(ModuleBase module, BaseResponse response)
        {
            // If module is null, the module is taken from response.other. When that is absent or
            // not a ModuleBase, handlers receive null.
            Call(nameof(IModuleEvent.OnModuleDetail), h => h.OnModuleDetail(module ?? response?.other as ModuleBase));
        }

        #endregion

        #region 应用程序事件

        /// <summary>
        /// 应用程序启动时调用（Global.asax Application_Start）
        /// </summary>
        public void App_Start(object sender, EventArgs e)
        {
            // Application start and end are forwarded in the same way, with exceptions logged per
            // handler.
            Call(nameof(IModuleEvent.App_Start), h => h.App_Start(sender, e));
        }

        /// <summary>
        /// 应用程序结束时调用（Global.asax Application_End）
        /// </summary>
        public void App_End(object sender, EventArgs e)
        {
            Call(nameof(IModuleEvent.App_End), h => h.App_End(sender, e));
        }

        #endregion
    }
}
