/*
 * Drives another Windows program through DDE as a client. The constructor starts a DDEML instance
 * and makes string handles for the service and topic names, Connect opens a conversation, and Exec
 * sends bracketed command strings over it. StartApp finds or launches the server process by its
 * file name, and CloseApp later closes or kills it through the remembered process id. Exec only
 * works between Connect and Dispose, because it first checks the instance, both string handles and
 * the conversation handle.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace PdfNET.PdfFlattening
{
    class DDEExec : IDisposable
    {
        /// <summary>
        /// DDEML instance id; 0 means no instance. Both string handles and the conversation belong
        /// to it, so it must outlive them.
        /// </summary>
        UInt32 idInst = 0;
        IntPtr hszTopic = IntPtr.Zero;
        IntPtr hszApp = IntPtr.Zero;
        /// <summary>
        /// Stays zero until Connect succeeds, and goes back to zero after Disconnect.
        /// </summary>
        IntPtr hConv = IntPtr.Zero;
        /// <summary>
        /// Set by StartApp and read by CloseApp; 0 means there is no process to close.
        /// </summary>
        int processId;
        DDEHelper.DdeCallbackDelegate callback;

        /// <summary>
        /// Milliseconds that Exec lets DdeClientTransaction wait for the server's answer.
        /// </summary>
        public int Timeout
        {
            set;
            get;
        }

        /// <summary>
        /// Returns zero for every notification; the instance only acts as a client and does not
        /// inspect what it is sent.
        /// </summary>
        static IntPtr DdeCallback(UInt32 uType, UInt32 uFmt, IntPtr hconv, IntPtr hsz1, IntPtr hsz2,
                    IntPtr hdata, IntPtr dwData1, IntPtr dwData2)
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Exec waits up to 10 seconds for the server's answer by default.
        /// </summary>
        protected DDEExec()
        {
            Timeout = 10000;
        }

        public DDEExec(string appName, string topic)
            : this()
        {

            // The field keeps the delegate alive for as long as native code may call it.
            this.callback = new DDEHelper.DdeCallbackDelegate(DdeCallback);
            // If this fails, the constructor throws before any string handle exists, so there is
            // nothing to free.
            if (DDEHelper.DdeInitialize(out idInst, this.callback, DDEHelper.APPCMD_CLIENTONLY, 0) != DDEHelper.DMLERR_NO_ERROR)
            {
                throw new InvalidOperationException("Failed to initialize DDE.");
            }

            // Create a handle to the ApplicationName 
            this.hszApp = DDEHelper.DdeCreateStringHandle(idInst, appName, DDEHelper.CP_WINANSI);
            // Create a handle to the topic name.
            this.hszTopic = DDEHelper.DdeCreateStringHandle(idInst, topic, DDEHelper.CP_WINANSI);
        }

        /// <summary>
        /// Reuses an open conversation. Otherwise it tries 80 times, sleeping 100 ms after each
        /// miss, so a server that is still starting gets about 8 seconds to appear before this
        /// throws.
        /// </summary>
        void InternalConnect()
        {
            if (this.hConv != IntPtr.Zero) return;

            int count = 80;
            while (count-- > 0)
            {
                this.hConv = DDEHelper.DdeConnect(idInst, hszApp, hszTopic, IntPtr.Zero);
                Console.WriteLine("Count: {0}, {1}, {2}", count, hConv, idInst);

                if (this.hConv != IntPtr.Zero)
                {
                    break;
                }

                Thread.Sleep(100);
            }
            if (this.hConv == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to connect to the DDE server.");
            }
        }

        public void Connect()
        {
            InternalConnect();
        }

        /// <summary>
        /// Safe to call repeatedly. A later Connect opens a fresh conversation because hConv is
        /// reset.
        /// </summary>
        public void Disconnect()
        {
            if (this.hConv != IntPtr.Zero)
            {
                DDEHelper.DdeDisconnect(this.hConv);
                this.hConv = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Both string handles are freed while idInst is still valid, and DdeUninitialize runs
        /// last. Every field is zeroed, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.hszTopic != IntPtr.Zero)
            {
                DDEHelper.DdeFreeStringHandle(idInst, this.hszTopic);
                this.hszTopic = IntPtr.Zero;
            }
            if (this.hszApp != IntPtr.Zero)
            {
                DDEHelper.DdeFreeStringHandle(idInst, this.hszApp);
                this.hszApp = IntPtr.Zero;
            }

            Disconnect();

            if (this.idInst != 0)
            {
                DDEHelper.DdeUninitialize(this.idInst);
                this.idInst = 0;
            }

        }

        /// <summary>
        /// Builds "[command(a,b)]"; with no args this gives "[command()]". Arguments are joined as
        /// they are, with no quoting added. Returns false when the server reports failure, and when
        /// an exception is logged.
        /// </summary>
        public bool Exec(string command, params string[] args)
        {
            try
            {
                // Calling Exec before Connect or after Dispose hits this throw, which the catch
                // below turns into a false return.
                if (idInst == 0 || hszTopic == IntPtr.Zero
                    || hszApp == IntPtr.Zero || hConv == IntPtr.Zero)
                {
                    Console.WriteLine("!");
                    throw new ObjectDisposedException("DDEExec");
                }

                // Worked trace: command "X" with args {"1"} gives "[X(" then "[X(1," and finally
                // "[X(1)]".
                string cmd = @"[" + command + "(";

                if (args != null && args.Length > 0)
                {
                    foreach (string s in args)
                    {
                        cmd += s + ",";
                    }
                }
                // Drops only the trailing comma left by the loop.
                cmd = (cmd.EndsWith(",") ? cmd.Remove(cmd.Length - 1) : cmd) + @")]";


                // Encoding.ASCII replaces any character outside ASCII with '?', so the server only
                // ever receives 7-bit text.
                byte[] pData = Encoding.ASCII.GetBytes(cmd);
                UInt32 cbData = (UInt32)pData.Length;

                Console.WriteLine("Exec: 1");

                if (pData == null)
                {
                    Console.WriteLine("pData==null");
                }

                UInt32 dwResult = 0;

                // An execute transaction carries no item name, so hszItem is zero. The call blocks
                // for at most Timeout milliseconds.
                IntPtr res = DDEHelper.DdeClientTransaction(pData, cbData, hConv, IntPtr.Zero, DDEHelper.CF_TEXT, DDEHelper.XTYP_EXECUTE, (uint)this.Timeout, out dwResult);

                Console.WriteLine("Exec: 2");

                // A zero result covers a rejected command, a timeout and any other transaction
                // failure alike.
                if (res == IntPtr.Zero)
                {
                    Console.WriteLine("Exec: 3");


                    return false;
                }
                else
                {
                    Console.WriteLine("Exec: 4");
                    // A non-zero result is handed back to DDEML before true is returned.
                    DDEHelper.DdeFreeDataHandle(res);
                    Console.WriteLine("Exec: 5");
                    return true;
                }

            }
            catch (Exception exc)
            {
                Console.WriteLine("exec exc.: " + exc.Message + "\r\n" + exc.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// If a process with the same name is already running, its id is adopted and nothing new is
        /// started. For example, "C:\x\App.exe" is matched as "App", and only the first match is
        /// kept.
        /// </summary>
        public bool StartApp(string path, string arguments, ProcessWindowStyle windowStyle)
        {
            try
            {
                string appName = Path.GetFileNameWithoutExtension(path);

                Process[] pp = Process.GetProcessesByName(appName);

                if (pp.Length > 0)
                {
                    this.processId = pp[0].Id;
                    foreach (Process p in pp) p.Dispose();
                    return true;
                }
                else
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo = new ProcessStartInfo(path, arguments);
                        p.StartInfo.WindowStyle = windowStyle;
                        p.StartInfo.ErrorDialog = false;

                        if (p.Start())
                        {
                            this.processId = p.Id;
                            try
                            {
                                // Waits at most 2 seconds for the new process to become idle.
                                // WaitForInputIdle throws for a process without a message loop;
                                // that is only logged, and the start still counts as success.
                                p.WaitForInputIdle(2000);
                            }
                            catch (Exception exc)
                            {
                                Console.WriteLine("2: " + exc.Message);
                            }

                            Console.WriteLine("Started");

                            return true;
                        }
                        else
                        {
                            this.processId = 0;
                            return false;
                        }
                    }
                }



            }
            catch (Exception exc)
            {
                Console.WriteLine("1: " + exc.Message);

                this.processId = 0;
                return false;
            }
        }

        /// <summary>
        /// With force it kills the process; without force it only asks the main window to close. If
        /// the process has already exited, GetProcessById throws and the empty catch turns the call
        /// into a no-op.
        /// </summary>
        public void CloseApp(bool force)
        {
            if (processId == 0) return;

            Process p = null;

            try
            {
                p = Process.GetProcessById(processId);

                if (p != null)
                {
                    if (force)
                    {
                        try
                        {
                            p.Kill();
                        }
                        catch { }
                    }
                    else
                    {
                        try
                        {
                            p.CloseMainWindow();
                        }
                        catch { }
                    }
                }
            }
            catch { }
            finally
            {
                if (p != null) try { p.Dispose(); }
                    catch { }
            }
        }
    }
}
