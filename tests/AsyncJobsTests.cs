/*
 * Checks that ExecuteAsynchronous reports its end by posting a message to the handle it is given,
 * and that Cancel, GetExecutionPlan and the Language property behave as asserted. There is no real
 * window: the plain numbers 101 to 103 serve as handles, and WaitForMessage polls the thread's
 * queue with PeekMessage until something arrives for that handle. A slow recursive query keeps a
 * run going long enough to see the Executing state and to interrupt it. Each test opens its own
 * TestDatabase inside a using block.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Obbetec.Data.GarveDex;
using Xunit;

namespace Obbetec.Data.Tests
{
    /// <summary>Asynchronous runs posted to a window, Cancel, the execution plan and the language.</summary>
    public class AsyncJobsTests
    {
        /// <summary>
        /// The field order and types must match the native MSG layout that PeekMessage writes into;
        /// reordering or removing a field breaks the marshaling of the out parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public UIntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int x, y;
            public uint lPrivate;
        }

        [DllImport("user32.dll")]
        static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);

        /// <summary>
        /// The recursive CTE counts from 1 up to the placeholder, so one number sets both the
        /// result and the run time; with 1000000 the single row's total is 1000000.
        /// </summary>
        const string Slow = "WITH RECURSIVE r(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM r WHERE n < {0}) SELECT count(*) AS total FROM r";

        /// <summary>Plays the window: waits for the next message posted to hwnd, doing whileWaiting meanwhile.</summary>
        static int WaitForMessage(int hwnd, Action whileWaiting = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            MSG msg;
            // A min and max of 0 accept any message type, and the last argument 1 removes the
            // message it returns, so a later wait on the same handle does not see it again.
            while (!PeekMessage(out msg, (IntPtr)hwnd, 0, 0, 1))
            {
                // The 60-second limit turns a message that never arrives into a failing assertion
                // instead of a hung test.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "no message reached the window");
                // whileWaiting runs once per poll, about every 10 ms; CancelInterruptsTheRun uses
                // it to keep calling Cancel while the query runs.
                if (whileWaiting != null)
                    whileWaiting();
                Thread.Sleep(10);
            }
            return (int)msg.message;
        }

        [Fact]
        public void AsynchronousQueryPostsDone()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                c.ChangeDatabase("elsewhere");
                // The connection is first moved to another database; the leading "use main" in the
                // text must switch it back, which the check on c.Database confirms after the run.
                ObbetecCommand cmd = new ObbetecCommand("use main " + string.Format(Slow, 1000000), c);
                ObbetecDataReader reader = cmd.ExecuteAsynchronous(101);
                // The state is asserted twice: Executing as soon as the call returns, and Open
                // again only after the done message has been received.
                Assert.Equal(ConnectionState.Executing, c.State);
                Assert.Equal(ObbetecCommand.WM_ASYNC_EXECUTE_DONE, WaitForMessage(101));
                Assert.Equal(ConnectionState.Open, c.State);
                Assert.Equal("main", c.Database);
                Assert.True(reader.Read());
                Assert.Equal(1000000L, reader.GetInt64(0));
                // After a successful run AsyncErrorMessage is expected to be an empty string, not
                // null.
                Assert.Equal(string.Empty, cmd.AsyncErrorMessage);
            }
        }

        [Fact]
        public void AsynchronousErrors()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                ObbetecCommand cmd = new ObbetecCommand("SELECT * FROM missing", c);
                cmd.ExecuteAsynchronous(102);
                Assert.Equal(ObbetecCommand.WM_ASYNC_EXECUTE_ERROR, WaitForMessage(102));
                Assert.Contains("no such table", cmd.AsyncErrorMessage);
                Assert.Equal(ConnectionState.Open, c.State);
                // Empty command text and a connection that was never opened must both throw
                // InvalidOperationException straight away, before anything is posted.
                Assert.Throws<InvalidOperationException>(() => new ObbetecCommand("", c).ExecuteAsynchronous(102));
                Assert.Throws<InvalidOperationException>(() => new ObbetecCommand("SELECT 1", new ObbetecConnection()).ExecuteAsynchronous(102));
            }
        }

        [Fact]
        public void CancelInterruptsTheRun()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                ObbetecCommand cmd = new ObbetecCommand(string.Format(Slow, 500000000), c);
                // Cancel is called once before the run starts and again on every poll; the
                // 500000000-row count keeps the query busy long enough to be interrupted.
                cmd.Cancel();
                cmd.ExecuteAsynchronous(103);
                Assert.Equal(ObbetecCommand.WM_ASYNC_EXECUTE_ERROR, WaitForMessage(103, cmd.Cancel));
                Assert.Contains("interrupt", cmd.AsyncErrorMessage);
                // After the interrupted run the same connection must still answer an ordinary
                // query.
                Assert.Equal(1L, TestDatabase.Scalar(c, "SELECT 1"));
            }
        }

        [Fact]
        public void ExecutionPlan()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                TestDatabase.Run(c, "CREATE TABLE a (id INTEGER PRIMARY KEY, v int); CREATE TABLE b (a_id int, w int)");
                // With the filter on b.w, the plan is expected to scan b and look up a through its
                // INTEGER PRIMARY KEY.
                string plan = c.GetExecutionPlan("SELECT * FROM a JOIN b ON b.a_id = a.id WHERE b.w = 1");
                Assert.Contains("SCAN b", plan);
                Assert.Contains("SEARCH a", plan);
                // An unknown table gives ServerException, while planning on a closed connection
                // gives InvalidOperationException.
                Assert.Throws<ServerException>(() => c.GetExecutionPlan("SELECT * FROM nowhere"));
                c.Close();
                Assert.Throws<InvalidOperationException>(() => c.GetExecutionPlan("SELECT 1"));
            }
        }

        [Fact]
        public void Language()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ObbetecConnection c = db.Open();
                c.Language = ConnectionLanguage.DQL;
                Assert.Equal(ConnectionLanguage.DQL, c.Language);
                // In DQL mode a plain SELECT fails with a ServerException whose message names DQL;
                // switching back to SQL restores normal queries.
                Assert.Contains("DQL", Assert.Throws<ServerException>(() => TestDatabase.Scalar(c, "SELECT 1")).Message);
                c.Language = ConnectionLanguage.SQL;
                Assert.Equal(1L, TestDatabase.Scalar(c, "SELECT 1"));
                c.Close();
                Assert.Throws<InvalidOperationException>(() => c.Language = ConnectionLanguage.SQL);
            }
        }
    }
}
