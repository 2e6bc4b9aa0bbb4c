/*
 * Loads appsettings.json once from the program's base directory and hands out the child sections
 * under a colon-separated path. The file is optional, so if it is missing, every lookup yields no
 * children.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace CommonUtil
{
    /// <summary>
    /// 配置(程序目录下的appsettings.json)
    /// </summary>
    public static class ConfigUtil
    {
        /// <summary>
        /// Built in the static initializer on first use of the class; with the optional flag set, a
        /// missing file does not throw.
        /// </summary>
        private static readonly IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", true)
            .Build();

        /// <summary>
        /// 获取节点下面的第一级子节点
        /// </summary>
        /// <param name="key">节点路径,如 MQConfig:Items:0</param>
        /// <returns></returns>
        public static IEnumerable<IConfigurationSection> GetChildren(string key)
        {
            // GetSection returns an empty section for an unknown path, so a missing key gives an
            // empty sequence rather than null.
            return configuration.GetSection(key).GetChildren();
        }
    }
}
