/*
 * Serves UEditor's server requests for configuration, uploads and file listings, and only for
 * logged-in users. Each action method does no work itself; it only builds a handler and stores it
 * in the action field. WriteRespose, which overrides the base response step, then runs that
 * handler's Process to write the reply. Upload actions fill an UploadConfig from the UEditor
 * config keys for their kind of file, and listing actions pass a folder to list and its allowed
 * extensions.
 */
using Talsanix.Web.Core.Attributes;
using Talsanix.Web.Core.BLL.Impl.UEditor;
using System.Web;

namespace Talsanix.Web.Core.Api.UEditor
{
    [RequestCheck(CheckLogin = true)]
    public class UEditorAjaxApi : BaseHandler
    {

        /// <summary>
        /// Set by whichever action method ran; while it is null, the base response is written
        /// instead.
        /// </summary>
        private Handler action;

        [RequestCheck(CheckLogin = true)]
        public void config()
        {
            action = new ConfigHandler(context);
        }
        public void uploadimage()
        {
            // Image, file and video uploads differ only in the config key prefix used for allowed
            // extensions, path format, size limit and form field name.
            action = new UploadHandler(context, new UploadConfig()
            {
                AllowExtensions = Config.GetStringList("imageAllowFiles"),
                PathFormat = Config.GetString("imagePathFormat"),
                SizeLimit = Config.GetInt("imageMaxSize"),
                UploadFieldName = Config.GetString("imageFieldName"),
            });
        }

        public void uploadfile()
        {
            action = new UploadHandler(context, new UploadConfig()
            {
                AllowExtensions = Config.GetStringList("fileAllowFiles"),
                PathFormat = Config.GetString("filePathFormat"),
                SizeLimit = Config.GetInt("fileMaxSize"),
                UploadFieldName = Config.GetString("fileFieldName"),
            });
        }

        public void uploadscrawl()
        {
            // Scrawl uploads are marked as base64 content with the fixed file name scrawl.png, and
            // .png is the only allowed extension.
            action = new UploadHandler(context, new UploadConfig()
            {
                AllowExtensions = new string[] { ".png" },
                PathFormat = Config.GetString("scrawlPathFormat"),
                SizeLimit = Config.GetInt("scrawlMaxSize"),
                UploadFieldName = Config.GetString("scrawlFieldName"),
                Base64 = true,
                Base64Filename = "scrawl.png"
            });
        }

        public void uploadvideo()
        {
            action = new UploadHandler(context, new UploadConfig()
            {
                AllowExtensions = Config.GetStringList("videoAllowFiles"),
                PathFormat = Config.GetString("videoPathFormat"),
                SizeLimit = Config.GetInt("videoMaxSize"),
                UploadFieldName = Config.GetString("videoFieldName"),
            });
        }

        public void listimage()
        {
            // Image and file listings differ only in the config keys for the folder to list and
            // the extensions to include.
            action = new ListFileManager(context, Config.GetString("imageManagerListPath"), Config.GetStringList("imageManagerAllowFiles"));
        }

        public void listfile()
        {
            action = new ListFileManager(context, Config.GetString("fileManagerListPath"), Config.GetStringList("fileManagerAllowFiles"));
        }

        protected override void WriteRespose()
        {
            // When an action has chosen a handler, that handler writes the reply, and the base
            // response object is not sent.
            if (action != null)
                action.Process();
            else
                base.WriteRespose();
        }
    }
}
