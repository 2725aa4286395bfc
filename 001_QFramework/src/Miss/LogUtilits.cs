/*
 * A static logging front end that turns content into a string and writes it with
 * UnityEngine.Debug.Log, wrapped in a rich-text color tag chosen per level from a shared
 * ColorDefine. Each public method carries a [Conditional] attribute on one of the symbols declared
 * here. Calls to it are therefore removed from any caller compiled without that symbol, including
 * the evaluation of the arguments. Warnings and errors also go through Debug.Log, so Unity records
 * them as ordinary log entries and only the color shows the level.
 */
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Sirenix.OdinInspector;
using Object = UnityEngine.Object;

namespace Miss
{
    /// <summary>
    /// 这个类作为开发环境下的log输出，release中不会进行编译
    /// </summary>
    public static class LogUtilits
    {
        public const string LogDefineSymbol = "OBVITRO_LOG";
        public const string WarningDefineSymbol = "OBVITRO_WARNING_LOG";
        public const string ErrorDefineSymbol = "OBVITRO_ERROR_LOG";
        public const string DiagnosticDefineSymbol = "OBVITRO_DIAGNOSTIC_LOG";

        /// <summary>
        /// 颜色配置
        /// </summary>
        private static readonly ColorDefine m_ColorDefine = new ColorDefine();

        /// <summary>
        /// 调试一般内容
        /// [Conditional] 标签会使得release环境下不会调用这些函数，可以理解为没有调用，所以不会产生性能差异
        /// </summary>
        /// <param name="content">调试信息</param>
        [Conditional(LogDefineSymbol)]
        public static void LogMsg<T>(T content)
        {
            // Null content becomes a null string instead of throwing, and concatenation turns that
            // null into empty text between the color tags.
            LogColorStr(content == null ? null : content.ToString(), ColorType.LanSe);
        }

        /// <summary>
        /// 调试重要的日志信息
        /// </summary>
        /// <param name="content">日志内容</param>
        [Conditional(LogDefineSymbol)]
        public static void Log<T>(T content)
        {
            LogColorStr(content == null ? null : content.ToString(), ColorType.ShenLv);
        }

        /// <summary>
        /// 调试输出诊断内容
        /// </summary>
        /// <param name="content">诊断内容</param>
        [Conditional(DiagnosticDefineSymbol)]
        public static void LogDiagnostic(string content)
        {
            // Diagnostics use ColorType.None, so they skip the color lookup and are logged as
            // plain text without the leading ":  " prefix.
            LogColorStr(content, ColorType.None);
        }

        /// <summary>
        /// 调试错误类型的日志
        /// </summary>
        /// <param name="content">错误信息</param>
        [Conditional(ErrorDefineSymbol)]
        public static void LogError<T>(T content)
        {
            LogColorStr(content == null ? null : content.ToString(), ColorType.HongSe);
        }

        /// <summary>
        /// 调试警告类型的日志
        /// </summary>
        /// <param name="content">警告信息</param>
        [Conditional(WarningDefineSymbol)]
        public static void LogWarning<T>(T content)
        {
            LogColorStr(content == null ? null : content.ToString(), ColorType.HuangSe);
        }

        /// <summary>
        /// 带颜色的输出
        /// </summary>
        /// <param name="content">内容</param>
        /// <param name="type">颜色类型</param>
        private static void LogColorStr(string content, ColorType type = ColorType.None)
        {
            string log = content;
            if (type != ColorType.None)
            {
                string colorStr = m_ColorDefine[type];
                // For example, content "ok" with ColorType.HongSe becomes ":
                // <color=#FF0000>ok</color>".
                log = ":  <color=" + colorStr + ">" + content + "</color>";
            }

            Debug.Log(log);
        }
    }
}
