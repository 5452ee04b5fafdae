/*
 * Helpers for scan results: IsNull counts whitespace-only strings as empty, and CleanCode strips
 * control characters before trimming.
 */
namespace Core.Extensions
{
    /// <summary>
    /// 字符串扩展
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// 是否为null、空或空白
        /// </summary>
        public static bool IsNull(this string? value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// 清理扫码结果：去掉控制字符（如NUL填充、换行）并去除首尾空白
        /// </summary>
        public static string CleanCode(this string code)
        {
            // Example: "AB12\0\0\r\n " becomes "AB12". A null code throws.
            return new string(code.Where(c => !char.IsControl(c)).ToArray()).Trim();
        }
    }
}
