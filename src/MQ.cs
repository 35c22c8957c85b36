/*
 * Pumps at most one Windows message for the calling thread. GetMessage blocks until a message
 * arrives, while PeekMessage returns at once when the queue is empty. Flatten calls PeekMessage
 * around each short wait, so this thread's queue keeps being serviced during a conversion.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfNET.PdfFlattening
{
    class MQ
    {
        [DllImport("user32.dll")]
        static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);

        [DllImport("user32.dll")]
        static extern int DispatchMessage(ref MSG msg);

        [DllImport("user32.dll")]
        static extern int TranslateMessage(ref MSG msg);

        [DllImport("user32.dll")]
        static extern int PeekMessage(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);

        public struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Fields follow the native MSG order, which the default sequential layout of a struct
        /// preserves for marshaling.
        /// </summary>
        public struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public POINT pt;
        }

        public static void GetMessage()
        {
            MSG msg = new MSG();

            int res = GetMessage(out msg, IntPtr.Zero, 0, 0);

            // GetMessage returns -1 on error and 0 for a quit message. Only a positive result is
            // translated and dispatched.
            if (res > 0)
            {
                TranslateMessage(ref msg);

                DispatchMessage(ref msg);
            }
        }

        public static void PeekMessage()
        {
            MSG msg = new MSG();

            // The last argument asks for the message to be removed, so it is not seen again on the
            // next call.
            int res = PeekMessage(out msg, IntPtr.Zero, 0, 0, 1);

            if (res > 0)
            {
                TranslateMessage(ref msg);

                DispatchMessage(ref msg);
            }
        }


    }
}
