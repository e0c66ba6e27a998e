/*
 * Wraps log4net and fetches the logger for the given type on each call. Exceptions go to Error as
 * their message only, text and memory use go to Info, and byte or double arrays go to Debug as one
 * line.
 */
using System;

using log4net;

namespace BlueCAL1S.Protocol
{
    public static class LogHelper
    {
        private const bool SWITCHER = true;

        #region Exception
        public static void WriteLog(Type t, Exception ex)
        {
            ILog log = LogManager.GetLogger(t);
            log.Error(ex.Message);
        }
        #endregion

        #region Memory状态信息
        public static void LogMemory(Type t)
        {
            ILog log = LogManager.GetLogger(t);
            // Passing false reads the current total without forcing a collection.
            log.Info(string.Format("Total memory: {0} bytes", GC.GetTotalMemory(false)));
        }
        #endregion

        #region Info
        public static void WriteLog(Type t, string msg)
        {
            ILog log = LogManager.GetLogger(t);
            log.Info(msg);
        }
        #endregion

        #region Byte数组
        public static void WriteLog(Type t, byte[] data)
        {
            string s = string.Empty;
            for (int i = 0; i < data.Length; i++)
                s += string.Format("{0:X2} ", data[i]);
            ILog log = LogManager.GetLogger(t);
            log.Debug(s);
        }
        #endregion

        #region Double数组
        public static void WriteLog(Type t, double[] data)
        {
            string s = string.Empty;
            // Each value is followed by '+', e.g. 1.5 and 2 give "1.5+2+".
            for (int i = 0; i < data.Length; i++)
                s += string.Format("{0}+", data[i]);
            ILog log = LogManager.GetLogger(t);
            log.Debug(s);
        }
        #endregion
    }
}
