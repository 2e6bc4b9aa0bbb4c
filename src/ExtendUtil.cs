namespace CommonUtil
{
    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class ExtendUtil
    {
        /// <summary>
        /// 转为单行文本(换行替换为空格)
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ToSingular(string text)
        {
            return text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
