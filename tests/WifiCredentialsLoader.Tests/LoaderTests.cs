/*
 * These end-to-end tests run a WinForms MainForm and SerialPortManager against a simulated Puck
 * board connected through a socat pseudo-terminal pair. Each form test runs on its own STA thread.
 * Every wait pumps that thread's message loop, so the form's timers and serial events keep firing
 * while a test blocks. The Board reads each line the program sends and answers as firmware would.
 * Tests check the status label, the Start/Stop caption, and how long resends take. The assembly
 * attribute runs the tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TestWinFormUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WifiCredentialsLoader.Tests
{
    /// <summary>
    /// Plays the Puck board on the far end of a socat pseudo-terminal pair. Waiting pumps the
    /// form's messages, so the status timer keeps ticking.
    /// </summary>
    sealed class Board : IDisposable
    {
        /// <summary>
        /// A random temporary directory holds the two pty links and is deleted with everything in
        /// it on Dispose.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Process socat;
        readonly SerialPort port;
        readonly StringBuilder received = new StringBuilder();

        public string AppPath => Path.Combine(dir, "app");

        public Board()
        {
            Directory.CreateDirectory(dir);
            // socat makes two linked raw pseudo-terminals with echo off, exposed as symlinks "app"
            // and "board". Bytes written to one come out of the other. The program opens the app
            // end and the Board opens the board end.
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={AppPath} pty,raw,echo=0,link={dir}/board") { UseShellExecute = false })!;
            // The links exist only once socat has set up the terminals. The constructor waits up
            // to 5 s for both and fails the test if they never appear.
            Assert.True(LoaderTests.PumpUntil(() => File.Exists(AppPath) && File.Exists(dir + "/board"), 5000));
            port = new SerialPort(dir + "/board", 19200) { NewLine = "\r\n" };
            port.Open();
        }

        /// <summary>The next line the program sends, or null when none comes within timeoutMs.</summary>
        public string? Line(int timeoutMs = 2000)
        {
            string? line = null;
            // Each poll moves any waiting bytes into received and takes the first CRLF-terminated
            // line. Anything after it stays buffered for the next call. For example,
            // "OK\r\nsave\r\n" returns "OK" and leaves "save\r\n".
            LoaderTests.PumpUntil(() =>
            {
                if (port.BytesToRead > 0)
                    received.Append(port.ReadExisting());
                var text = received.ToString();
                var end = text.IndexOf("\r\n", StringComparison.Ordinal);
                if (end < 0)
                    return false;
                line = text.Substring(0, end);
                // end + 2 removes the CRLF as well as the line text.
                received.Remove(0, end + 2);
                return true;
            }, timeoutMs);
            return line;
        }

        /// <summary>
        /// A CRLF is added after each line, and all the lines go out in a single write so they
        /// reach the program together.
        /// </summary>
        public void Send(params string[] lines) => Write(string.Concat(lines.Select(l => l + "\r\n")));

        public void Write(string text) => port.Write(text);

        public void WriteBytes(params byte[] bytes) => port.Write(bytes, 0, bytes.Length);

        /// <summary>
        /// The port is closed before socat is killed, and the directory holding the links is
        /// deleted only after socat has exited.
        /// </summary>
        public void Dispose()
        {
            port.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    public class LoaderTests
    {
        const string Prompt = "!#PuckSetupCli#!";
        const string Awaiting = "Awaiting connection...";

        /// <summary>
        /// The condition is checked before any pumping, so one that is already true returns at
        /// once. Between checks, DoEvents runs pending timer ticks and invokes, then the thread
        /// sleeps 5 ms. With a condition of () =&gt; false, this is simply a wait that keeps the
        /// message loop running.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int timeoutMs)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>
        /// The search includes nested containers, and Single throws unless exactly one control has
        /// the name.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        static string Status(Form form) => Find<Label>(form, "labelStateInfo").Text;

        static string Caption(Form form) => Find<Button>(form, "buttonStart").Text;

        /// <summary>
        /// On failure, the message shows the last status seen next to the expected one.
        /// </summary>
        static void AssertStatus(Form form, string expected) =>
            Assert.True(PumpUntil(() => Status(form) == expected, 2000), $"status '{Status(form)}', not '{expected}'");

        /// <summary>Runs body on a UI thread of its own with a shown MainForm.</summary>
        static void WithForm(Action<MainForm> body)
        {
            // An exception on the UI thread is kept here and rethrown on the test thread with its
            // original stack trace, so the test fails with it.
            Exception? error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new MainForm())
                    {
                        form.Show();
                        body(form);
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // WinForms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Runs body with the form connected to a board, as a user choosing its port and pressing Start,
        /// and stops the connection before the board goes.
        /// </summary>
        static void WithBoard(Action<MainForm, Board> body) => WithForm(form =>
        {
            using (var board = new Board())
            {
                var comboBox = Find<ComboBox>(form, "comboBoxComPort");
                // The pty path is not among the listed ports, so it is added to the box before it
                // can be selected.
                comboBox.Items.Add(board.AppPath);
                comboBox.SelectedItem = board.AppPath;
                Find<TextBox>(form, "textBoxSsid").Text = "Home";
                Find<TextBox>(form, "textBoxPassword").Text = "secret";
                Find<Button>(form, "buttonStart").PerformClick();
                try
                {
                    body(form, board);
                }
                finally
                {
                    // The Start button is clicked only while it reads "Stop", so a test that
                    // already stopped does not start a new connection. The extra 100 ms of pumping
                    // lets pending events run before the board goes.
                    if (Caption(form) == "Stop")
                        Find<Button>(form, "buttonStart").PerformClick();
                    PumpUntil(() => Caption(form) == "Start", 2000);
                    PumpUntil(() => false, 100);
                }
            }
        });

        static void Exchange(Board board, string expected, params string[] replies)
        {
            Assert.Equal(expected, board.Line());
            board.Send(replies);
        }

        static void ProgramBoard(MainForm form, Board board)
        {
            Exchange(board, Prompt, "OK");
            AssertStatus(form, "Programming SSID and password...");
            Assert.Equal("set SSID Home", board.Line());
            // The echoed SSID command arrives in two writes 50 ms apart. Programming continues
            // only if the program joins the pieces into one reply.
            board.Write("set SS");
            Thread.Sleep(50);
            board.Write("ID Home\r\nOK\r\n");
            // Each reply echoes the command and then sends OK. After save, the program goes back
            // to sending the prompt.
            Exchange(board, "set PWD secret", "set PWD secret", "OK");
            Exchange(board, "save", "save", "OK");
            Assert.Equal(Prompt, board.Line());
            AssertStatus(form, "Puck programmed. Connect another one.");
        }

        [Fact]
        public void StartListsPortsWithLastSelectedAndAwaitsConnection() => WithForm(form =>
        {
            var comboBox = Find<ComboBox>(form, "comboBoxComPort");
            // A separate manager with no-op callbacks supplies the expected list. The form is
            // expected to select the last port in it.
            var ports = new SerialPortManager(_ => { }, (_, _) => { }).GetAvailablePorts();
            Assert.Equal(ports, comboBox.Items.Cast<string>());
            Assert.Equal(ports.Length - 1, comboBox.SelectedIndex);
            AssertStatus(form, Awaiting);
        });

        [Fact]
        public void ProgramsSsidPasswordAndSaveThenPolls() => WithBoard((form, board) =>
        {
            ProgramBoard(form, board);
            Assert.Equal("Stop", Caption(form));
        });

        [Fact]
        public void PollsProgrammedBoardUntilSilentThenProgramsTheNext() => WithBoard((form, board) =>
        {
            ProgramBoard(form, board);
            // After the programmed board's reply, the next two prompts go unanswered. The status
            // then returns to Awaiting.
            board.Send("Unknown command: " + Prompt, "ERR");
            Assert.Equal(Prompt, board.Line());
            Assert.Equal(Prompt, board.Line());
            var stopwatch = Stopwatch.StartNew();
            AssertStatus(form, Awaiting);
            Exchange(board, Prompt, "ERR");
            // The next prompt comes 0.4–1.5 s after that, and an ERR reply to it starts
            // programming again with the SSID.
            Assert.InRange(stopwatch.ElapsedMilliseconds, 400, 1500);
            Assert.Equal("set SSID Home", board.Line());
        });

        [Fact]
        public void LostReplyResendsThePrompt() => WithBoard((form, board) =>
        {
            Exchange(board, Prompt, "OK");
            Assert.Equal("set SSID Home", board.Line());
            // The SSID command gets no reply, so the program sends the prompt again within 0.4–1.5
            // s.
            var stopwatch = Stopwatch.StartNew();
            Assert.Equal(Prompt, board.Line());
            Assert.InRange(stopwatch.ElapsedMilliseconds, 400, 1500);
        });

        [Fact]
        public void PppTrafficHoldsThePromptUntilTenSecondsAfterTheLast() => WithBoard((form, board) =>
        {
            // Trace output is captured so the test can count the "Reply timeout" messages.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            Assert.Equal(Prompt, board.Line());
            // The same four bytes are sent eight times, each followed by 250 ms with no line from
            // the program, for about 2 s of traffic.
            for (var i = 0; i < 8; i++)
            {
                board.WriteBytes(0x7E, 0xFF, 0x80, 0xC0);
                Assert.Null(board.Line(250));
            }
            AssertStatus(form, "Puck in PPP mode. Please reconnect it.");
            var stopwatch = Stopwatch.StartNew();
            // The prompt returns only about ten seconds after the last bytes, hence the 12 s wait
            // and the 9–10.5 s range.
            Assert.Equal(Prompt, board.Line(12000));
            Assert.InRange(stopwatch.ElapsedMilliseconds, 9000, 10500);
            Trace.Listeners.Remove(listener);
            // The prompt's reply deadline passed in PPP mode: its timeout is dispatched once, not on every tick.
            Assert.Single(Regex.Matches(log.ToString(), "Reply timeout"));
        });

        [Fact]
        public void StopClosesThePortAndSendsNothingMore() => WithBoard((form, board) =>
        {
            Assert.Equal(Prompt, board.Line());
            Find<Button>(form, "buttonStart").PerformClick();
            Assert.True(PumpUntil(() => Caption(form) == "Start", 2000));
            // No line may arrive during the second after Stop.
            Assert.Null(board.Line(1000));
        });

        [Fact]
        public void ConnectReturnsTrueWhileTheConnectionRuns()
        {
            using (var board = new Board())
            {
                var manager = new SerialPortManager(_ => { }, (_, _) => { });
                var connect = manager.ConnectAsync(board.AppPath);
                // Wait bounds the test to 2 s, and the result must be true.
                Assert.True(connect.Wait(2000) && connect.Result);
                manager.Disconnect();
            }
        }

        [Fact]
        public async Task FailedConnectionReportsErrorThenDisconnected()
        {
            var statuses = new System.Collections.Generic.List<(SerialPortStatus, string?)>();
            var manager = new SerialPortManager(_ => { }, (status, message) => statuses.Add((status, message)));
            // A path with no port behind it makes ConnectAsync return false. The status callback
            // fires exactly twice, in order: Error with a "Connection Failed:" message, then
            // Disconnected with a null message.
            Assert.False(await manager.ConnectAsync("/nonexistent/port"));
            Assert.Equal(2, statuses.Count);
            Assert.Equal(SerialPortStatus.Error, statuses[0].Item1);
            Assert.StartsWith("Connection Failed:", statuses[0].Item2);
            Assert.Equal((SerialPortStatus.Disconnected, null), statuses[1]);
        }
    }
}
