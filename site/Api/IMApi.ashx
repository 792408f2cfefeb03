<%@ WebHandler Language="C#" Class="Talsanix.Web.Core.Api.IMApi" %>
