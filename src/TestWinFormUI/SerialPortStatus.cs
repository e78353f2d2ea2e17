/*
 * Three connection states that MainForm switches on when the serial port reports a change.
 */
using System.IO.Ports;

namespace TestWinFormUI
{
    public enum SerialPortStatus
    {
        Connected,
        Disconnected,
        Error
    }
}
