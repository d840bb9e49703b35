/*
 * Joins the relative path onto the directory and builds a BuildFileSet from it, which scans that
 * folder right away.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BuildFileSets;

namespace WELVANO.BuildReportSDK.MiniGame
{
    /// <summary>
    /// 辅助方法
    /// </summary>
    public class MiniGameHelper
    {
        /// <summary>
        /// 获取跟游戏数据相关的统计信息
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static BuildFileSet CreateBuildFileSet(string directory, string relativePath)
        {
            // If relativePath is rooted, Path.Combine returns it unchanged and directory is
            // dropped.
            string fullDataPath = Path.Combine(directory, relativePath);
            return new BuildFileSet(fullDataPath);
        }
    }
}
