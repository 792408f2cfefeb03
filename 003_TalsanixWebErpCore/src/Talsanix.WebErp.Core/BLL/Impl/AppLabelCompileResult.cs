using System.Collections;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 手机标签模板编译结果
    /// </summary>
    public class AppLabelCompileResult
    {
        /// <summary>
        /// 错误信息(有错误即编译失败)
        /// </summary>
        public ArrayList Errors { get; } = new ArrayList();

        /// <summary>
        /// 警告信息
        /// </summary>
        public ArrayList Warnings { get; } = new ArrayList();

        /// <summary>
        /// 编译出的打印任务(ls-label/1)
        /// </summary>
        public Hashtable Job { get; set; }

        /// <summary>
        /// 是否编译成功
        /// </summary>
        public bool Success => Errors.Count == 0;
    }
}
