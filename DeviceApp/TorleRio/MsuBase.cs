/*
 * Defines default device operations for subclasses to override. Open and close return 0, reads
 * return null, writes return true, port detection returns -1 and connection detection returns
 * false. DumpDebug lets subclasses log raw bytes as hex.
 */
namespace TorleRio
{
    using System;
    using log4net;

    public class MsuBase
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MsuBase));
        protected readonly object lockObj = new object();

        public virtual int OpenMsu(string printerName, string comport) { return (0); }
        public virtual int CloseMsu() { return (0); }
        public virtual string MS_Read() { return (null); }
        public virtual bool MS_Write(string msrString) { return (true); }
        public virtual int autoDetectComPort() { return -1; }
        public virtual bool detectConnected() { return (false); }

        #region Tool Function

        /// <summary>
        /// Copies the first len bytes and logs them as dash-separated hex: 02 3B with len 2 logs
        /// "tag: 2:02-3B". A len larger than buff makes BlockCopy throw.
        /// </summary>
        protected static void DumpDebug(string msgtype, byte[] buff, int len)
        {
            byte[] buffer = new byte[len];
            Buffer.BlockCopy(buff, 0, buffer, 0, len);
            string hex = BitConverter.ToString(buffer);
            logger.Debug(msgtype + ": " + len + ":" + hex);
        }
        #endregion
    }
}
