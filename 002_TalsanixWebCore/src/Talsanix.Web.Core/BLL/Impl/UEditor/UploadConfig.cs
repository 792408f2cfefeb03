namespace Talsanix.Web.Core.BLL.Impl.UEditor
{
    /// <summary>
    /// 一种上传 (图片、文件、涂鸦、视频) 的规则
    /// </summary>
    public class UploadConfig
    {
        /// <summary>允许的扩展名 (带点, 如 .png)</summary>
        public string[] AllowExtensions { get; set; }
        /// <summary>保存路径格式 (相对网站根目录, 不含扩展名), 如 /WebUpload/ueditor/image/{yyyy}{mm}{dd}/{time}{rand:6}</summary>
        public string PathFormat { get; set; }
        /// <summary>大小上限 (字节)</summary>
        public int SizeLimit { get; set; }
        /// <summary>上传的表单字段名</summary>
        public string UploadFieldName { get; set; }
        /// <summary>是否以 base64 文本上传 (涂鸦)</summary>
        public bool Base64 { get; set; }
        /// <summary>base64 上传时的原文件名</summary>
        public string Base64Filename { get; set; }
    }
}
