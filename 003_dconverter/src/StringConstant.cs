namespace d_converter
{
    /// <summary>
    /// 字符串常量
    /// </summary>
    public static class StringConstant
    {
        /// <summary>
        /// 产品名
        /// </summary>
        public const string ProductName = "DrabeliaConverter";

        /// <summary>
        /// 日志文件夹
        /// </summary>
        public const string LogFolder = "Log";

        /// <summary>
        /// 用户应用程序数据
        /// </summary>
        public const string AppData = "%AppData%";

    }
}
