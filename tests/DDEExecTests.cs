/*
 * Starts the ddeserver program that sits beside the tests, sends it commands through DDEExec and
 * checks them against the lines the server writes to the file named in its arguments. Each test
 * first waits for every running ddeserver to exit, because the tests count those processes by
 * name.
 */
using System;
using System.Diagnostics;
using System.IO;
using PdfNET.PdfFlattening;
using Xunit;

namespace PdfFlattening.Tests
{
    public class DDEExecTests
    {
        static readonly string Server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ddeserver");

        static void WaitForNoServer()
        {
            foreach (Process p in Process.GetProcessesByName("ddeserver"))
            {
                p.WaitForExit();
            }
        }

        [Fact]
        public void ExecSendsCommandsToTheStartedServerUntilItIsClosed()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string arguments = string.Format("Viewer Control \"{0}\"", file);

            WaitForNoServer();

            // The second instance names the same service and topic in a different case, and the
            // test expects it to reach the same running server.
            using (DDEExec dde = new DDEExec("VIEWER", "control"))
            using (DDEExec second = new DDEExec("Viewer", "Control"))
            {
                Assert.True(dde.StartApp(Server, arguments, ProcessWindowStyle.Hidden));
                dde.Connect();

                Assert.True(dde.Exec("Open", "a.pdf", "b"));
                Assert.True(dde.Exec("Close"));
                // Each command is expected to arrive as its name and comma-joined arguments in
                // brackets.
                Assert.Equal(new[] { "[Open(a.pdf,b)]", "[Close()]" }, File.ReadAllLines(file));

                Assert.True(second.StartApp(Server, arguments, ProcessWindowStyle.Hidden));
                Assert.Single(Process.GetProcessesByName("ddeserver"));

                dde.CloseApp(true);
                WaitForNoServer();

                // Once the server has exited, Exec is expected to report false.
                Assert.False(dde.Exec("Close"));
            }
        }

        [Fact]
        public void ExecReportsACommandThatTheServerCouldNotTake()
        {
            WaitForNoServer();

            using (DDEExec dde = new DDEExec("Viewer", "Control"))
            {
                // Writing to /dev/full always fails, so the server cannot record the command.
                Assert.True(dde.StartApp(Server, "Viewer Control /dev/full", ProcessWindowStyle.Hidden));
                dde.Connect();

                bool taken = dde.Exec("Open", "a.pdf");

                // Closing the server before the assertion lets the next test's wait end even if
                // the assertion fails.
                dde.CloseApp(true);
                Assert.False(taken);
            }
        }

        [Fact]
        public void ConnectWithoutServerThrows()
        {
            using (DDEExec dde = new DDEExec("Nobody", "Control"))
            {
                Assert.Throws<InvalidOperationException>(() => dde.Connect());
            }
        }
    }
}
