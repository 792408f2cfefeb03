<%@ WebHandler Language="C#" Class="Talsanix.WebErp.Core.Api.ModuleAjaxApi" %>
