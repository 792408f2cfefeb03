<%@ WebHandler Language="C#" Class="Talsanix.Web.Core.Api.BaiduDituApi" %>
