/*
 * Tests DocumentOpener by opening a document that is a shell script: when started, it writes its
 * pid to "<doc>.started", and on SIGTERM it writes "<doc>.closed" and exits. Each test gets a
 * fresh instance, so the constructor builds a new folder, script and opener, and Dispose removes
 * them. The tests drive Open, Close, SetProperties and RemoveProperties. They then poll the marker
 * files, the process table under /proc, and the names gathered from DocumentClosed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

using static CMCCommon.CMCCommonDefs;


namespace DocManager.Tests
{
    /// <summary>
    /// Jobs of the document opener, each on a document of its own: a shell script
    /// that marks its start (with its pid) and, on SIGTERM, a graceful close.
    /// </summary>
    public class DocumentOpenerTests : IDisposable
    {
        /** Temporary folder of the test. */
        private string m_Folder;
        /** Document of the test. */
        private string m_File;
        /** Names raised by DocumentClosed. */
        private List<string> m_Closed = new List<string>();
        /** Opener under test. */
        private DocumentOpener m_Opener = new DocumentOpener();

        /// <summary>
        /// Writes the document, with the run bit, in a folder of its own.
        /// </summary>
        public DocumentOpenerTests()
        {
            this.m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(this.m_Folder);
            this.m_File = Path.Combine(this.m_Folder, "doc");
            // The pid goes to ".pid" and is then renamed, so ".started" only appears once its
            // content is complete. Running sleep in the background and then calling wait lets the
            // TERM trap run at once, instead of after the current sleep ends.
            File.WriteAllText(this.m_File, "#!/bin/sh\n" +
                "trap 'echo gracefully > \"$0.closed\"; exit 0' TERM\n" +
                "echo $$ > \"$0.pid\"; mv \"$0.pid\" \"$0.started\"\n" +
                "while :; do sleep 1 & wait $!; done\n");
            Run("chmod", "+x " + this.m_File);
            // DocumentClosed may be raised on another thread, so every read and write of m_Closed
            // takes its lock.
            this.m_Opener.DocumentClosed += delegate (string a_Name)
            {
                lock (this.m_Closed)
                    this.m_Closed.Add(a_Name);
            };
        }

        /// <summary>
        /// Ends the application left running and removes the folder.
        /// </summary>
        public void Dispose()
        {
            // ".started" only exists if the script ran, so this kills with SIGKILL whatever a test
            // left running before the folder goes.
            if (File.Exists(this.m_File + ".started"))
                Run("kill", "-9 " + Pid());
            Directory.Delete(this.m_Folder, true);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OpenStartsTheApplicationAndCloseClosesItGracefully(bool a_WithState)
        {
            // Runs once with an explicit Opened state and once with no properties. Both are
            // expected to start the application and close it through SIGTERM.
            if (a_WithState)
                this.m_Opener.Open(this.m_File, Properties(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_OPENED));
            else
                this.m_Opener.Open(this.m_File);
            Assert.True(WaitFor(() => File.Exists(this.m_File + ".started")));

            this.m_Opener.Close(this.m_File);
            Assert.True(WaitFor(() => File.Exists(this.m_File + ".closed")));
            Assert.Equal(new[] { this.m_File }, Closed());
        }

        /// <summary>
        /// Each row gives the expected outcome: NoSave kills without the trap and keeps the file,
        /// AllowSave closes gracefully, and Delete kills and removes the document.
        /// </summary>
        [Theory]
        [InlineData(RROBJ_DOCEXITTYPE_NAME_NOSAVE, false, true)]
        [InlineData(RROBJ_DOCEXITTYPE_NAME_ALLOWSAVE, true, true)]
        [InlineData(RROBJ_DOCEXITTYPE_NAME_DELETE, false, false)]
        public void CloseEndsTheApplicationAsItsExitTypeSays(string a_ExitType, bool a_Graceful, bool a_FileKept)
        {
            int l_Pid = Open(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_OPENED);

            this.m_Opener.Close(this.m_File, Properties(RROBJ_DOCCTRL_PROP_EXITTYPE, a_ExitType));
            // The wait covers both the process ending and the file state, since a deletion may
            // come after the process ends.
            Assert.True(WaitFor(() => !Running(l_Pid) && File.Exists(this.m_File) == a_FileKept));
            Assert.Equal(a_Graceful, File.Exists(this.m_File + ".closed"));
            Assert.Equal(new[] { this.m_File }, Closed());
        }

        [Fact]
        public void CloseLeavesADocumentThatIsNotToBeClosedRunning()
        {
            int l_Pid = Open(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_OPENED);

            // DoNotClose is expected to still raise DocumentClosed at once. After a second, the
            // process must still be alive.
            this.m_Opener.Close(this.m_File, Properties(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_DO_NOT_CLOSE));
            Assert.Equal(new[] { this.m_File }, Closed());
            Thread.Sleep(1000);
            Assert.True(Running(l_Pid));
        }

        [Fact]
        public void SetPropertiesClosesAtOnceAndTheExitIsReported()
        {
            int l_Pid = Open(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_OPENED);

            // Setting the state to Closed with NoSave is expected to end the process without the
            // trap running, so no ".closed" file appears.
            this.m_Opener.SetProperties(this.m_File, Properties(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_CLOSED,
                RROBJ_DOCCTRL_PROP_EXITTYPE, RROBJ_DOCEXITTYPE_NAME_NOSAVE));
            Assert.True(WaitFor(() => Closed().Length == 1));
            Assert.False(Running(l_Pid));
            Assert.False(File.Exists(this.m_File + ".closed"));
        }

        [Fact]
        public void RemovedExitTypeFallsBackToAGracefulClose()
        {
            Open(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_OPENED,
                RROBJ_DOCCTRL_PROP_EXITTYPE, RROBJ_DOCEXITTYPE_NAME_NOSAVE);

            // After the NoSave exit type is removed, a plain Close must run the TERM trap.
            this.m_Opener.RemoveProperties(this.m_File, Properties(RROBJ_DOCCTRL_PROP_EXITTYPE, RROBJ_DOCEXITTYPE_NAME_NOSAVE));
            this.m_Opener.Close(this.m_File);
            Assert.True(WaitFor(() => File.Exists(this.m_File + ".closed")));
        }

        [Fact]
        public void ApplicationClosedByTheUserIsReportedOnceAndLeavesSupervision()
        {
            int l_Pid = Open(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_OPENED);

            // kill with no signal sends SIGTERM, as if the user closed the application. The later
            // Close must not raise a second event, and the 500 ms sleep gives a wrong one time to
            // show up.
            Run("kill", l_Pid.ToString());
            Assert.True(WaitFor(() => Closed().Length == 1));
            this.m_Opener.Close(this.m_File);
            Thread.Sleep(500);
            Assert.Equal(new[] { this.m_File }, Closed());
        }

        [Fact]
        public void ApplicationsThatEndAtOnceAreEachReported()
        {
            // The script is overwritten to exit at once. All 50 opens use the same name, so each
            // exit must be counted even when exits overlap.
            File.WriteAllText(this.m_File, "#!/bin/sh\nexit 0\n");

            for (int i = 0; i < 50; i++)
                this.m_Opener.Open(this.m_File, Properties(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_OPENED));
            Assert.True(WaitFor(() => Closed().Length == 50));
        }

        [Fact]
        public void DocumentThatCannotStartIsNeverReported()
        {
            // Without the run bit the script cannot start. Neither the open nor the later Close
            // may raise DocumentClosed.
            Run("chmod", "-x " + this.m_File);

            this.m_Opener.Open(this.m_File, Properties(RROBJ_DOCCTRL_PROP_DOCSTATE, RROBJ_DOCSTATE_NAME_OPENED));
            Thread.Sleep(1000);
            this.m_Opener.Close(this.m_File);
            Thread.Sleep(500);
            Assert.False(File.Exists(this.m_File + ".started"));
            Assert.Empty(Closed());
        }

        /// <summary>
        /// Opens the document with <a_Pairs> as properties, waits for its start and returns its pid.
        /// </summary>
        private int Open(params string[] a_Pairs)
        {
            this.m_Opener.Open(this.m_File, Properties(a_Pairs));
            Assert.True(WaitFor(() => File.Exists(this.m_File + ".started")));
            return Pid();
        }

        /// <summary>
        /// Pid that the document's application marked at its start.
        /// </summary>
        private int Pid()
        {
            // Trim drops the newline that echo wrote after the pid.
            return int.Parse(File.ReadAllText(this.m_File + ".started").Trim());
        }

        /// <summary>
        /// Names raised by DocumentClosed so far.
        /// </summary>
        private string[] Closed()
        {
            lock (this.m_Closed)
                return this.m_Closed.ToArray();
        }

        /// <summary>
        /// Properties from key, value pairs.
        /// </summary>
        private static Dictionary<string, string> Properties(params string[] a_Pairs)
        {
            Dictionary<string, string> l_Properties = new Dictionary<string, string>();
            // Pairs are read two at a time. An odd count throws IndexOutOfRangeException, and a
            // repeated key throws from Add.
            for (int i = 0; i < a_Pairs.Length; i += 2)
                l_Properties.Add(a_Pairs[i], a_Pairs[i + 1]);
            return l_Properties;
        }

        /// <summary>
        /// True while process <a_Pid> runs.
        /// </summary>
        private static bool Running(int a_Pid)
        {
            // Relies on Linux, where each live process has a directory under /proc.
            return Directory.Exists("/proc/" + a_Pid);
        }

        /// <summary>
        /// Polls <a_Condition> for at most 20 seconds.
        /// </summary>
        private static bool WaitFor(Func<bool> a_Condition)
        {
            // At most 200 polls 100 ms apart, about 20 seconds. The final call means a condition
            // that turns true on the last wait still passes.
            for (int i = 0; i < 200 && !a_Condition(); i++)
                Thread.Sleep(100);
            return a_Condition();
        }

        /// <summary>
        /// Runs <a_Command> with <a_Arguments> and waits for it.
        /// </summary>
        private static void Run(string a_Command, string a_Arguments)
        {
            ProcessStartInfo l_Info = new ProcessStartInfo(a_Command, a_Arguments);
            // The command is started directly rather than through the shell, and the arguments are
            // split on spaces. Paths with spaces would therefore break chmod and kill.
            l_Info.UseShellExecute = false;
            Process.Start(l_Info).WaitForExit();
        }
    }
}
