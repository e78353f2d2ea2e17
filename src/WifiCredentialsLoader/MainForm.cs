/*
 * Connects the form's controls to a serial port manager and a Wi-Fi credentials loader. The
 * manager gets two callbacks. Received bytes go straight to the loader. Status changes are moved
 * onto the UI thread, where Connected starts the timer and the loader with the typed SSID and
 * password, Disconnected stops both, and Error stops the loader and shows the message. The Start
 * button either connects to the selected port or disconnects. Each timer tick drives the loader's
 * timeouts and refreshes the status label.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace WifiCredentialsLoader;
public partial class MainForm : Form
{
    private TestWinFormUI.SerialPortManager _serialPortManager;
    private WifiCredentialsLoader _wifiCredentialsLoader;

    private const string BUTTON_START_STR = "Start";
    private const string BUTTON_STOP_STR = "Stop";

    public MainForm()
    {
        InitializeComponent();

        _serialPortManager = new TestWinFormUI.SerialPortManager(
            serialPortData_Received,
            serialPortStatus_Changed
        );
        // The loader needs the manager, so it must be built second; its status callback writes the
        // label directly and is invoked from Tick on the timer.
        _wifiCredentialsLoader = new WifiCredentialsLoader(_serialPortManager, UpdateStatus);
    }

    private void UpdateStatus(string status)
    {
        labelStateInfo.Text = status;
    }

    /// <summary>
    /// Bytes are handed on without switching threads, unlike the status callback below.
    /// </summary>
    private void serialPortData_Received(byte[] data)
    {
        _wifiCredentialsLoader.HandleIncomingBytes(data);
    }

    private void serialPortStatus_Changed(
        TestWinFormUI.SerialPortStatus status,
        string message)
    {
        Console.WriteLine("Serial port status changed");
        // Invoke re-enters this method on the UI thread so that the controls and timer are touched
        // only there.
        if (InvokeRequired)
        {
            Invoke(new Action(() => serialPortStatus_Changed(status, message)));
            return;
        }

        switch (status)
        {
            case TestWinFormUI.SerialPortStatus.Connected:
                timerTick.Start();
                // SSID and password are read at connect time, so edits made while connected take
                // effect only on the next connection.
                _wifiCredentialsLoader.Start(textBoxSsid.Text, textBoxPassword.Text);
                buttonStart.Text = BUTTON_STOP_STR;
                break;

            case TestWinFormUI.SerialPortStatus.Disconnected:
                timerTick.Stop();
                _wifiCredentialsLoader.Stop();
                buttonStart.Text = BUTTON_START_STR;
                break;

            case TestWinFormUI.SerialPortStatus.Error:
                _wifiCredentialsLoader.Stop();
                MessageBox.Show(
                    message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                // Resetting the label means the next click goes through the connect branch if
                // IsConnected is false.
                buttonStart.Text = BUTTON_START_STR;
                break;
        }
    }

    private void labelComPort_Click(object sender, EventArgs e)
    {

    }

    private void labelSsid_Click(object sender, EventArgs e)
    {

    }

    private void textBoxPassword_TextChanged(object sender, EventArgs e)
    {

    }

    private void MainForm_Load(object sender, EventArgs e)
    {
        LoadSerialPorts();
        Trace.WriteLine("Started");
        // The timer runs from load onward, so the status label shows the loader's state even
        // before any port is opened.
        timerTick.Start();
    }

    private void labelState_Click(object sender, EventArgs e)
    {

    }

    private async void buttonStart_Click(object sender, EventArgs e)
    {
        if (_serialPortManager.IsConnected)
        {
            await _serialPortManager.DisconnectAsync();
            return;
        }
        else
        {
            // Only exactly empty text is rejected; whitespace-only values pass through to the
            // loader.
            if (textBoxSsid.Text == "" || textBoxPassword.Text == "")
            {
                MessageBox.Show(
                    "SSID and password cannot be empty.",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return;
            }
            // With no port selected, the click does nothing and shows no message.
            if (comboBoxComPort.SelectedItem == null)
                return;

            var portName = comboBoxComPort.SelectedItem.ToString();
            if (string.IsNullOrEmpty(portName))
                return;
            await _serialPortManager.ConnectAsync(portName);
        }
    }

    /// <summary>
    /// Rebuilds the list and preselects the last port; with no ports, nothing is selected and Start
    /// returns early.
    /// </summary>
    private void LoadSerialPorts()
    {
        comboBoxComPort.Items.Clear();
        comboBoxComPort.Items.AddRange(
                _serialPortManager.GetAvailablePorts()
                );
        if (comboBoxComPort.Items.Count > 0)
        {
            comboBoxComPort.SelectedIndex =
                comboBoxComPort.Items.Count - 1;
        }
    }

    private void buttonComPortRefresh_Click(object sender, EventArgs e)
    {
        LoadSerialPorts();
    }

    private void timerTick_Tick(object sender, EventArgs e)
    {
        // Runs every timer tick on the UI thread, which is what lets the loader's stopwatch
        // timeouts fire.
        _wifiCredentialsLoader.Tick();
        // Re-draw the state info... so it keeps up with the state...
    }


}
