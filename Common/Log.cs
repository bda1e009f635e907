/*
 * Keeps one shared logger that appends each exception, under a header line with the time and
 * LogType, to a per-day file in a Log folder beside the program, locking so concurrent writers
 * don't interleave entries.
 */
using System;
using System.IO;
using System.Text;

namespace Common
{
    /// <summary>
    /// 错误日志：写入程序目录下 Log\yyyy-MM-dd.log
    /// </summary>
    public class Log
    {
        public enum LogType
        {
            UI,
            DataChange
        }

        /// <summary>
        /// The private constructor leaves GetIns as the only way in, so every caller shares this
        /// instance and its lock.
        /// </summary>
        private static readonly Log ins = new Log();
        private readonly object locker = new object();

        private Log()
        {
        }

        public static Log GetIns()
        {
            return ins;
        }

        public void WriteErrorLog(Exception ex, LogType type)
        {
            try
            {
                string strDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                if (!Directory.Exists(strDir))
                    Directory.CreateDirectory(strDir);

                StringBuilder sbMsg = new StringBuilder();
                sbMsg.AppendLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}]", DateTime.Now, type));
                sbMsg.AppendLine(ex.ToString());

                lock (locker)
                {
                    File.AppendAllText(Path.Combine(strDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), sbMsg.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // Directory or file errors reach the caller unchanged.
                throw;
            }
        }
    }
}
