/*
 * Builds config paths under the program directory; for example, name "host" and ext "conf" give
 * BaseDirectory/Config/host.conf.
 */
using System.IO;

namespace Core.Utils
{
    /// <summary>
    /// 常量
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// 配置文件路径：程序目录下的Config/{name}.{ext}
        /// </summary>
        public static string GetConfigFilePath(string name, string ext)
        {
            return Path.Combine(AppContext.BaseDirectory, "Config", $"{name}.{ext}");
        }
    }
}
