/*
 * Declares the user32 DDEML client functions, their delegate and constants for DDEExec. DDEExec
 * calls them in the order initialize, create string handles, connect, execute transactions, then
 * free the data, disconnect, free the string handles and uninitialize.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfNET.PdfFlattening
{
    class DDEHelper
    {
        public const UInt32 APPCMD_CLIENTONLY = 0x10;
        public const int CP_WINANSI = 1004;
        public const int CP_WINUNICODE = 1200;
        public const UInt32 DMLERR_NO_ERROR = 0;
        public const UInt32 CF_TEXT = 0x00000001;
        public const UInt32 XTYP_EXECUTE = 0x4050;

        [DllImport("user32.dll", SetLastError = false)]
        public static extern UInt32 DdeInitialize(out UInt32 pidInst,
            DdeCallbackDelegate pfnCallback,
            UInt32 afCmd,
            UInt32 ulRes);

        /// <summary>
        /// Matches the native DDE callback signature. An instance passed to DdeInitialize must stay
        /// referenced for as long as the DDE instance lives.
        /// </summary>
        public delegate IntPtr DdeCallbackDelegate(UInt32 uType,
            UInt32 uFmt, IntPtr hconv, IntPtr hsz1, IntPtr hsz2,
                IntPtr hdata, IntPtr dwData1, IntPtr dwData2);

        /// <summary>
        /// With no CharSet set, the string is marshaled as ANSI, which matches the CP_WINANSI code
        /// page that DDEExec passes.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr DdeCreateStringHandle(UInt32 idInst, string psz, int iCodePage);

        [DllImport("user32.dll")]
        public static extern IntPtr DdeConnect(UInt32 idInst, IntPtr hszService, IntPtr hszTopic, IntPtr pCC);

        /// <summary>
        /// The byte array is pinned and passed as a pointer for the duration of the call; cbData
        /// must equal its length.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr DdeClientTransaction(byte[] pData, UInt32 cbData, IntPtr hConv, IntPtr hszItem, UInt32 wFmt,
            UInt32 wType, UInt32 dwTimeout, out UInt32 pdwResult);

        [DllImport("user32.dll")]
        public static extern int DdeFreeDataHandle(IntPtr hData);

        [DllImport("user32.dll")]
        public static extern int DdeDisconnect(IntPtr hConv);

        [DllImport("user32.dll")]
        public static extern int DdeFreeStringHandle(UInt32 idInst, IntPtr hsz);

        [DllImport("user32.dll")]
        public static extern int DdeUninitialize(UInt32 idInst);
    }
}
