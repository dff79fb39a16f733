/*
 * Provides one shared logger that writes every entry to standard error as the log type name, a
 * colon and the exception message. HandleError is HandleLog with the ERROR type.
 */
using System;

namespace DRAVALIN.Diagnostics
{
    public enum LOG_TYPE
    {
        ERROR,
        WARNING
    }

    public class UtException : Exception
    {
        public UtException(string aMessage) : base(aMessage)
        {
        }
    }

    public class UtLogHandler
    {
        #region 變數

        private static readonly UtLogHandler m_Instance = new UtLogHandler();

        #endregion

        #region 方法

        /// <summary>
        /// 共用的記錄器
        /// </summary>
        public static UtLogHandler Instance()
        {
            return m_Instance;
        }

        public void HandleError(UtException aException, object aSender)
        {
            HandleLog(LOG_TYPE.ERROR, aException, aSender);
        }

        /// <summary>
        /// 寫一行記錄到標準錯誤輸出
        /// </summary>
        public void HandleLog(LOG_TYPE aType, UtException aException, object aSender)
        {
            // The enum prints by name, so a WARNING entry starts with "WARNING: ". Console.Error
            // is read on each call, so it follows Console.SetError.
            Console.Error.WriteLine(aType + ": " + aException.Message);
        }

        #endregion
    }
}
