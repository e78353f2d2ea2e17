/*
 * Owns one serial port at 19200 baud, 8 data bits, no parity and one stop bit, and pumps its
 * incoming bytes to a callback from a background polling task. ConnectAsync opens the port and
 * starts the reader. DisconnectAsync, Disconnect and a read failure cancel the reader and close
 * the port, and each of these reports its outcome through the status callback. SendData writes
 * straight to the open port.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace TestWinFormUI {
    public class SerialPortManager {
        private SerialPort? _serialPort;
        private CancellationTokenSource? _readingTaskCTS;

        public SerialPortManager(Action<byte[]> dataReceived, Action<SerialPortStatus, string?> connectionStatusChanged) {
            _dataReceived = dataReceived;
            _connectionStatusChanged = connectionStatusChanged;
        }

        /// <summary>
        /// Reconnecting first closes any open port, so the status callback sees Disconnected before
        /// Connected. On failure it reports Error, then Disconnected, and returns false without
        /// starting a reader.
        /// </summary>
        public async Task<bool> ConnectAsync(string portName) {
            try {
                if (_serialPort != null && _serialPort.IsOpen) {
                    await DisconnectAsync();
                }

                _serialPort = new SerialPort(portName, 19200,Parity.None, 8, StopBits.One);
                _serialPort.Open();

                _connectionStatusChanged?.Invoke(SerialPortStatus.Connected, null);
            }
            catch (Exception ex) {
                _connectionStatusChanged?.Invoke(SerialPortStatus.Error, $"Connection Failed: {ex.Message}");
                await DisconnectAsync();
                return false;
            }

            // The loop captures these locals, so a later ConnectAsync that replaces the fields
            // does not redirect a loop that is already running.
            _readingTaskCTS = new CancellationTokenSource();
            var readingTaskCTS = _readingTaskCTS;
            var serialPort = _serialPort;

            // Start reading serial port data in a background task
            _ = Task.Run(async () => {
                // When nothing is waiting, the loop sleeps 10 ms and checks again.
                while (!readingTaskCTS.Token.IsCancellationRequested) {
                    try {
                        var bytesToRead = serialPort.BytesToRead;
                        if (bytesToRead == 0) {
                            //no data yet
                            await Task.Delay(10);
                            continue;
                        }

                        // Sized to the bytes waiting at this moment; bytes arriving later are read
                        // on the next pass.
                        var readBuffer = new byte[bytesToRead];

                        var bytesReceived = 0;
                        while (bytesReceived < bytesToRead) {
                            //stream is not guaranteed to put all bytes into buffer
                            bytesReceived +=
                                await serialPort.BaseStream.ReadAsync(readBuffer, bytesReceived,
                                    bytesToRead - bytesReceived);
                        }

                        // Each call carries whatever chunk was waiting, so one text line may
                        // arrive split over several calls, or several lines may arrive in one
                        // call.
                        _dataReceived?.Invoke(readBuffer);
                    }
                    catch (Exception ex) {
                        // An exception after cancellation comes from the port being closed and
                        // ends the loop silently.
                        if (readingTaskCTS.IsCancellationRequested) {
                            break;
                        }
                        _connectionStatusChanged?.Invoke(SerialPortStatus.Error, $"Connection Failed: {ex.Message}");
                        // A read failure before a disconnect reports Error and then Disconnected before the loop ends.
                        await DisconnectAsync();
                        break;
                    }
                }
            }, _readingTaskCTS.Token);
            return true;
        }

        /// <summary>
        /// Close runs on the thread pool so the caller is not blocked; Disconnected is reported
        /// even if no port was open.
        /// </summary>
        public async Task DisconnectAsync() {
            _readingTaskCTS?.Cancel();

            if (_serialPort != null && _serialPort.IsOpen) {
                await Task.Run(() => _serialPort.Close());
                _serialPort.Dispose();
                _serialPort = null;
            }

            _connectionStatusChanged?.Invoke(SerialPortStatus.Disconnected, null);
        }

        public void Disconnect() {
            _readingTaskCTS?.Cancel();
          
            if (_serialPort != null && _serialPort.IsOpen) {
                _serialPort.Close();
                _serialPort.Dispose();
                _serialPort = null;
            }

            _connectionStatusChanged?.Invoke(SerialPortStatus.Disconnected, null);
        }
        /// <summary>
        /// With no open port, the data is dropped, a message goes to the console, and Disconnect
        /// reports Disconnected.
        /// </summary>
        public void SendData(byte[] data) {
            if (_serialPort != null && _serialPort.IsOpen) {
                _serialPort.Write(data, 0, data.Length);
            }
            else {
                Console.WriteLine("Not connected to any serial port!");
                Disconnect();
            }
        }

        public string[] GetAvailablePorts() {
            return SerialPort.GetPortNames();
        }

        public bool IsConnected =>
            _serialPort != null && _serialPort.IsOpen;

        /// <summary>
        /// Set once in the constructor from the delegates passed in.
        /// </summary>
        private event Action<byte[]> _dataReceived;
        private event Action<SerialPortStatus, string?> _connectionStatusChanged;
    }
}
