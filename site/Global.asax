<%@ Application Language="C#" %>
<script runat="server">
    // 应用启动: 数据库升级 (UpdateImpl.CheckUpdate), 然后通知各模块事件处理类 (ModuleEventImpl -> IModuleEvent.App_Start)
    void Application_Start(object sender, EventArgs e)
    {
        new Talsanix.WebErp.Core.BLL.Impl.ADO.UpdateImpl().CheckUpdate();
        Talsanix.WebErp.Core.BLL.Impl.ModuleEventImpl.Instance.App_Start(sender, e);
    }
</script>
