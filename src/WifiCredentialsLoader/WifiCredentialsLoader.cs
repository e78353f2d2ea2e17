/*
 * Turns the serial byte stream into events for CredentialsLoaderFSM and drives its timeouts. Bytes
 * above 127 count as PPP traffic. Printable ASCII builds up a line, which is dispatched as a DO
 * event at each CR or LF. Tick, called by the form's timer, publishes a readable state description
 * and fires timeout events from three stopwatches. The reply stopwatch restarts on every send. The
 * PPP and poll stopwatches restart through their public reset methods. A mutex serialises every
 * dispatch and state read.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace WifiCredentialsLoader
{
    public class WifiCredentialsLoader
    {
        // For some reason, not all chars are getting back?? Seems to have something to do
        // with the DAPLink chip I had. With another board, the messages were coming through just fine...
        // So, if we aren't getting a response back (from running the quectel library), 
        // we timeout and go to the next state and try the next command.

        private static int TIMEOUT_REPLY_MS = 500;
        /// <summary>
        /// 10 s without a restart of the PPP stopwatch fires PPP_TRAFFIC_TIMEOUT.
        /// </summary>
        private static int TIMEOUT_PPP_INACTIVE_MS = 10000;
        private static int TIMEOUT_POLL_DELAY_MS = 100;

        /// <summary>
        /// Compared against the raw byte, so values 128 to 255 are treated as PPP data rather than
        /// text.
        /// </summary>
        private static byte ASCII_MAX = 127; //try to ignore the binary stuff that comes when in ppp mode...
        /// <summary>
        /// Control bytes below this, other than CR and LF, are dropped from the line (a tab, for
        /// example).
        /// </summary>
        private static char ASCII_FIRST_NON_CONTROL_CHAR = (char)0x20;

        /// <summary>
        /// A new Stopwatch is stopped at zero, so no timeout fires until something restarts it.
        /// </summary>
        Stopwatch stopwatchReply = new Stopwatch();
        Stopwatch stopwatchPpp = new Stopwatch();
        Stopwatch stopwatchPollDelay = new Stopwatch();

        private TestWinFormUI.SerialPortManager _portManager;
        private CredentialsLoaderFSM _stateMachine;
        private Action<string> _actionUpdateStatus;
        /// <summary>
        /// A Mutex is reentrant for its owning thread, which lets Tick hold it while calling
        /// DispatchEvent, which acquires it again.
        /// </summary>
        private Mutex fsmMutex = new Mutex();
        /// <summary>
        /// Kept across calls, so a line split over two reads is joined before dispatch.
        /// </summary>
        private string lineReceived = "";

        public WifiCredentialsLoader(
            TestWinFormUI.SerialPortManager portManager,
            Action<string> actionUpdateStatus)
        {
            _portManager = portManager;
            _stateMachine = new CredentialsLoaderFSM(this);
            _actionUpdateStatus = actionUpdateStatus;
        }

        /// <summary>
        /// Runs on whichever thread the manager delivers data on; the mutex in DispatchEvent guards
        /// the state machine.
        /// </summary>
        public void HandleIncomingBytes(byte[] recv)
        {
            foreach (var c in recv)
            {
                if (c > ASCII_MAX)
                {
                    // Each high byte dispatches its own event, so a 50-byte binary burst gives 50
                    // TRAFFIC_PPP dispatches; the pending line is left intact.
                    ProcessPppTraffic();
                }
                else if (c == '\n' || c == '\r')
                {
                    // A CRLF pair yields one line, because the second terminator finds the buffer
                    // already empty.
                    if (lineReceived.Length > 0)
                    {
                        ProcessIncomingLine(lineReceived);
                    }
                    lineReceived = String.Empty;
                }
                else if (c >= ASCII_FIRST_NON_CONTROL_CHAR)
                {
                    lineReceived += (char)c;
                }
            }
        }


        private void LogWithTime(string log)
        {
            String format = "HH:mm:ss.fffffff ";
            Trace.WriteLine(DateTime.Now.ToString(format) + log);
        }

        private void DisplayState()
        {
            LogWithTime("State machine is now in " + _stateMachine.stateId);
        }

        private void DispatchEvent(CredentialsLoaderFSM.EventId eventId, string replyText)
        {
            fsmMutex.WaitOne();
            // The reply is visible to the state machine only during this dispatch and is cleared
            // afterwards, so timeout events see an empty reply.
            _stateMachine.reply = replyText;
            _stateMachine.DispatchEvent(eventId);
            _stateMachine.reply = string.Empty;
            DisplayState();
            fsmMutex.ReleaseMutex();
        }

        private void ProcessPppTraffic()
        {
            DispatchEvent(CredentialsLoaderFSM.EventId.TRAFFIC_PPP, "");
        }

        private void ProcessIncomingLine(string lineRecv)
        {
            LogWithTime("Got back '" + lineRecv + "'");
            DispatchEvent(CredentialsLoaderFSM.EventId.DO, lineRecv);
        }


        public void SendTextOut(string outgoingText)
        {
            _portManager.SendData(System.Text.Encoding.UTF8.GetBytes(outgoingText));
            LogWithTime("Sent '" + outgoingText + "'");
            // If no line arrives, Tick fires RESPONSE_TIMEOUT once about 500 ms after this send.
            stopwatchReply.Restart();
        }

        private string GetUserFriendlyStateInfo(CredentialsLoaderFSM.StateId state)
        {
            switch (state)
            {
                case CredentialsLoaderFSM.StateId.ROOT:
                case CredentialsLoaderFSM.StateId.DISCONNECTED:
                    return "Awaiting connection...";
                case CredentialsLoaderFSM.StateId.BOARD_IN_PPP_MODE:
                    return "Puck in PPP mode. Please reconnect it.";
                case CredentialsLoaderFSM.StateId.STILL_CONNECTED_CHECK:
                case CredentialsLoaderFSM.StateId.STILL_CONNECTED_DELAY:
                    return "Puck programmed. Connect another one.";
                default:
                    return "Programming SSID and password...";
            }

        }

        public void Tick()
        {
            fsmMutex.WaitOne();
            var stateTemp = _stateMachine.stateId;
            // Released before the status callback so that updating the label does not hold the
            // lock.
            fsmMutex.ReleaseMutex();
            _actionUpdateStatus.Invoke(GetUserFriendlyStateInfo(stateTemp));
            fsmMutex.WaitOne();
            if (stopwatchPpp.ElapsedMilliseconds >= TIMEOUT_PPP_INACTIVE_MS)
            {
                // Reset stops and zeroes the stopwatch, so each timeout fires once until it is
                // restarted.
                stopwatchPpp.Reset();
                LogWithTime("PPP inactive");
                DispatchEvent(CredentialsLoaderFSM.EventId.PPP_TRAFFIC_TIMEOUT, "");
            }
            if (stopwatchReply.ElapsedMilliseconds >= TIMEOUT_REPLY_MS)
            {
                // Example: a send at 0 ms and a tick at 501 ms fires one RESPONSE_TIMEOUT; later
                // ticks read 0 ms until the next send.
                stopwatchReply.Reset();
                LogWithTime("Reply timeout.");
                DispatchEvent(CredentialsLoaderFSM.EventId.RESPONSE_TIMEOUT, "");
            }
            if (stopwatchPollDelay.ElapsedMilliseconds >= TIMEOUT_POLL_DELAY_MS)
            {
                stopwatchPollDelay.Reset();
                LogWithTime("Poll delay done...");
                DispatchEvent(CredentialsLoaderFSM.EventId.POLL_DELAY, "");
            }
            fsmMutex.ReleaseMutex();
        }

        public void ResetPppPacketTimeout()
        {
            stopwatchPpp.Restart();
        }

        public void ResetPollDelay()
        {
            stopwatchPollDelay.Restart();
        }

        public void Start(string ssid, string password)
        {
            // The credentials are stored before the state machine starts, so Start can use them.
            _stateMachine.ssidDesired = ssid;
            _stateMachine.passDesired = password;
            fsmMutex.WaitOne();
            _stateMachine.Start();
            fsmMutex.ReleaseMutex();
        }

        public void Stop()
        {
            // Stop pauses without zeroing, so elapsed time is kept until the next Restart clears
            // it.
            stopwatchPollDelay.Stop();
            stopwatchPpp.Stop();
            stopwatchReply.Stop();
        }
    }
}
