/*
 * Keeps the file names of the application's loadable libraries and of its update executable as
 * static strings.
 */
namespace Talsanix.Web.Core.Resource
{
    public static class ResourceDynamic
    {
        /// <summary>
        /// These fields are not readonly, so an assignment anywhere changes the name that every
        /// later reader sees.
        /// </summary>
        public static string Attach = "Talsanix.Attach.dll";
        public static string BaseAdd = "Talsanix.BaseAdd.dll";
        public static string BaseBatchAdd = "Talsanix.BaseBatchAdd.dll";
        public static string BillLibrary = "Talsanix.BillLibrary.dll";
        public static string BaseLibrary = "Talsanix.BaseLibrary.dll";
        public static string BaseSpec = "Talsanix.BaseSpec.dll";
        public static string Purview = "Talsanix.Purview.dll";
        public static string Update = "Talsanix.Update.exe";
    }
}
