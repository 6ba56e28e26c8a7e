/*
 * Receives instrument readings over a USB serial device, a user-picked RS-232 port or a BLE
 * dongle, and types each one into the focused window by clipboard paste and SendKeys. A mode
 * switch calls needToDisconnectOtherMode; the disconnect handler it triggers raises
 * previousModeDisconnected, and connectCurrentMode then opens the mode held in ccm. BLE steps are
 * handed to BLEDongle_manager.runMethodInSeparateThread and resume in its event handlers. Every
 * receive path ends in enqueueDataForTx, which fills a mutex-guarded queue that pasteTimer drains
 * through checkIfDataToPaste into pasteData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using System.Drawing;
using System.Text;
using System.Globalization;
using System.Collections;
using Microsoft.Win32;

namespace SollaBex
{
    public class frmSollaBex : Form
    {
        // mutex to secure access to list valueQueue
        private static Queue<string> valuesQueue = new Queue<string>();
        /// <summary>
        /// Static, so one lock covers every Enqueue, Clear and read of valuesQueue, whether it
        /// comes from serial DataReceived threads, timer threads or the UI thread.
        /// </summary>
        private static Mutex queueMutex = new Mutex();
        /// <summary>
        /// Guards writes to the pasting flag in pasteData; checkIfDataToPaste reads that flag while
        /// holding queueMutex only.
        /// </summary>
        private static Mutex pasteMutex = new Mutex();

        // USB managing
        USBClassLibrary.USBClass USB_manager;
        USBClassLibrary.USBClass.DeviceProperties USBDeviceProperties;
        /// <summary>
        /// Set true by connect_USB only when USBPort ends up open, and false by disconnect_USB;
        /// needToDisconnectOtherMode and disconnect check it first, before the RS and BLE flags.
        /// </summary>
        bool USB_communicationOK = false; // allow (or not) to connect for data tranfer

        // RS232 managing
        bool Serial_communicationOK = false; // allow (or not) to connect for data tranfer

        // BLE managing
        bool DongleBLE_communicationOK = false; // allow (or not) to connect for BLE specific communication
        /// <summary>
        /// True only from BLE_deviceConnected until a remote disconnect or dongle loss;
        /// BLE_tryToConnect starts scanning only while it is false. DongleBLE_communicationOK
        /// instead tracks the local dongle port and is the BLE flag used when tearing modes down.
        /// </summary>
        bool BLE_communicationOK = false; // allow (or not) to connect for data tranfer
        /// <summary>
        /// Set after the first firmware and dongle check in BLE_tryToConnect so later connections
        /// skip it; cleared only in USBPort_USBDeviceRemoved when the dongle disappears, so a newly
        /// plugged dongle is checked again.
        /// </summary>
        bool BLE_firmwareChecked = false;

        // Other:
        bool BLEPort_closed = true;
        /// <summary>
        /// True while the rx_on image is shown; enqueueDataForTx sets it and OnLEDTimerTimeout
        /// clears it, so each image swap is posted only once per change.
        /// </summary>
        bool greenLedDisplaied = false;
        /// <summary>
        /// True while pasteTimer runs; checkIfDataToPaste clears it when it stops the timer on an
        /// empty queue, so the next enqueueDataForTx restarts the timer.
        /// </summary>
        bool dataTimerStarted = false;
        /// <summary>
        /// True while pasteData is working; checkIfDataToPaste leaves the queue untouched while it
        /// is set, so values gathered meanwhile go out in the next paste.
        /// </summary>
        bool pasting = false;
        /// <summary>
        /// While true, updateLabelsAndCombobox reselects the port already in use; the
        /// SelectedIndexChanged raised by that reselection sees the flag and does not reconnect.
        /// updateLabelsAndCombobox clears it afterwards.
        /// </summary>
        bool onlyRefreshList = false;
        /// <summary>
        /// While true, pasteData shows data in lbRetroCmdDataReceived instead of pasting, and
        /// BLE_newValue keeps the value untrimmed.
        /// </summary>
        bool retroCmdMode = false;
        bool directRetroCmdEnabled = false;
        bool frmClosing = false;
        /// <summary>
        /// Set on Suspend and cleared on Resume; while set, teardown handlers do not raise
        /// previousModeDisconnected, so nothing reconnects while the machine is going to sleep.
        /// </summary>
        bool systemEnteringSleepMode = false;
        
        // serial port managing
        SerialPort serialPort;
        SerialPort BLEPort;
        SerialPort USBPort;
        /// <summary>
        /// Set by connect_RS right after sending "ID?"; the next complete RS reply goes to the
        /// instrument ID label instead of the paste queue, and the flag is cleared.
        /// </summary>
        bool serialPort_AskID = false;
        string metrologyValue = "";
        string serialPortInUse = "";
        /// <summary>
        /// Accumulates ReadExisting chunks until the last character is '\r', '\n' or '\0';
        /// checkRS_value empties it after each complete value.
        /// </summary>
        string serialData = "";

        // USB managing
        BLE_manager BLEDongle_manager;
        USBdevicesPlugged myUSB_devices;

        /// <summary>
        /// Each event has exactly one handler, wired in the constructor. Raising through the On...
        /// methods runs that handler synchronously on the raising thread, which is often a serial,
        /// timer or BLE-manager thread.
        /// </summary>
        private event EventHandler connectionChoosen;
        private event EventHandler disconnectUSB;
        private event EventHandler disconnectRS;
        private event EventHandler disconnectBLE;
        private event EventHandler previousModeDisconnected;
        private event EventHandler newValueRS;

        private const UInt32 STDeviceVID = 0x0483; // VID to for STM device
        private const UInt32 STDevicePID = 0x5740; // PID for STM device
        private const UInt32 E3VID = 0x0525; // VID fir E3 device
        private const UInt32 E3PID = 0xA4A7; // PID for E3 device
        private const UInt32 BGdongleVID = 0x2458; // VID for dongle
        private const UInt32 BGdonglePID = 0x0001; // PID for dongle
        /// <summary>
        /// Compared with the trimmed, space-free RS reply to "ID?"; a match shows "unknown ID"
        /// instead of the reply text.
        /// </summary>
        private const string E3_noRemoteCMD_answer = "ERR";

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, which is why every handler
        /// for these timers reaches controls through BeginInvoke.
        /// </summary>
        private System.Timers.Timer LED_Timer;
        private System.Timers.Timer pasteTimer;
        private System.Timers.Timer waitingTimer;
        private const int LED_timer_interval = 400;
        /// <summary>
        /// pasteTimer starts at 15 ms so the first value is pasted almost at once; pasteData
        /// switches the interval to this value on its first run, and nothing sets it back.
        /// </summary>
        private const int pastingTimer_interval = 350;
        private const int WaitingLabelRefresh_interval = 330;
        /// <summary>
        /// Upper bound in milliseconds for each busy-wait loop in disconnect_BLE (two loops) and in
        /// frmSollaBex_FormClosing.
        /// </summary>
        private const int ResponseTimeout = 6000;
        /// <summary>
        /// Cycles 0 to 3 in displayLabel_BLE_state to give the waiting message zero to three dots.
        /// </summary>
        private int dotCounter = 0;
        private string waitingBaseMessage = "";

        // Serial port parameters
        private devicesPlugged connectedDevices = devicesPlugged.none; // to track devices plugged
        /// <summary>
        /// Appended to every outgoing command and used as the RS port's NewLine; a received RS
        /// chunk ending with it completes a value.
        /// </summary>
        private const char endOfCommand = '\r';
        /// <summary>
        /// The mode the user last selected. The radio handlers set it before the old mode is torn
        /// down, so connectCurrentMode, run at the end of the teardown chain, knows what to open.
        /// </summary>
        private currentCommunicationMode ccm = currentCommunicationMode.none;

        // Windows message ID for devices changes detection.
        const int WM_DEVICECHANGE = 0x219; // 0x219 (537 in decimal)

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox imgTransfer;
        private System.Windows.Forms.ComboBox cbPortRS;
        private System.Windows.Forms.Label lbVersion;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.RadioButton rbUSB;
        private System.Windows.Forms.RadioButton rbRS;
        private System.Windows.Forms.GroupBox gpConnections;
        private System.Windows.Forms.RadioButton rbBLE;
        private System.Windows.Forms.Label lbUSBPort;
        private System.Windows.Forms.Label lbBLEPort;
        private System.Windows.Forms.Button bCreateVCP;
        private System.Windows.Forms.Button bDeleteVCP;
        private System.Windows.Forms.Label lbVCPName;
        private System.Windows.Forms.Label lbVCPName2;
        private System.Windows.Forms.TableLayoutPanel tbVCP;
        private System.Windows.Forms.GroupBox gpVCP;
        private System.Windows.Forms.Button bRetroCmdDisplay;
        private System.Windows.Forms.TextBox tbRetroCmd;
        private System.Windows.Forms.Label lbRetroCmd;
        private System.Windows.Forms.Label lbRetroCmd_result;
        private System.Windows.Forms.Label lbRetroCmdDataReceived;
        private System.Windows.Forms.Label lbInstrumentID;
        private System.Windows.Forms.Label lbInstrumentIDValue;
        private System.Windows.Forms.GroupBox gpSendDirectCmd;
        private System.Windows.Forms.TableLayoutPanel tbSendCmdDirectly;
        private System.Windows.Forms.TableLayoutPanel tbInstruID;
        private System.Windows.Forms.TableLayoutPanel tbRetroCmdChoice;
        private System.Windows.Forms.RadioButton rbUseVCP;
        private System.Windows.Forms.RadioButton rbUseDirectCmd;
        private System.Windows.Forms.TableLayoutPanel layout_bottomInfos;
        private System.Windows.Forms.Label lbState_title;
        private System.Windows.Forms.Label lbState_value;
        private System.Windows.Forms.TableLayoutPanel tbBLEState;
        private System.Windows.Forms.TableLayoutPanel global_Layout;

        /// <summary>
        /// 
        /// </summary>
        public frmSollaBex()
        {
            // Runs first because the rest of the constructor sets properties on the controls it
            // creates.
            InitializeComponent();
            this.Text = "SollaBex";

            // USB manager initialisation:
            USB_manager = new USBClassLibrary.USBClass();
            USBDeviceProperties = new USBClassLibrary.USBClass.DeviceProperties();

            // USBClass reports plug and unplug through these handlers once WndProc forwards
            // WM_DEVICECHANGE messages to ProcessWindowsMessage.
            USB_manager.USBDeviceAttached += new USBClassLibrary.USBClass.USBDeviceEventHandler(USBPort_USBDeviceAttached);
            USB_manager.USBDeviceRemoved += new USBClassLibrary.USBClass.USBDeviceEventHandler(USBPort_USBDeviceRemoved);

            // subscribe to USB device changes:
            USB_manager.RegisterForDeviceChange(true, this);

            // Only creates and configures USBPort; its PortName is set later by chooseConnection
            // or USB_tryToConnect from the detected device.
            createUSBPort();

            // initialisation of serialPort (RS232):
            serialPort = new SerialPort();
            // RS-232 link settings: 4800 baud, 7 data bits, even parity, one stop bit, no
            // handshake, with RTS and DTR raised once the port is used.
            serialPort.BaudRate = 4800;
            serialPort.Parity = Parity.Even;
            serialPort.DataBits = 7;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;
            serialPort.NewLine = endOfCommand.ToString();
            serialPort.ReadTimeout = 2000;
            serialPort.WriteTimeout = 300;
            serialPort.RtsEnable = true;
            serialPort.DtrEnable = true;

            // BLEPort gets its PortName only when a dongle is found; createBLEPort is also called
            // again to replace the object after an error or dongle removal.
            createBLEPort();

            // BLE manager initialisation:
            BLEDongle_manager = new BLE_manager();
            BLEDongle_manager.BLE_initialise();
            // The BLE connection is a chain of these events: openPortFinished leads to RTS/DTR
            // configuration, BLE_portConfigured to the dongle test, dongleTested to scanning,
            // metrologyServiceFound to a connect request, connectedEvent to identification,
            // TDT_selfIdentified to the instrument ID request, and newValue delivers readings.
            BLEDongle_manager.newValue += new System.EventHandler<NewValueEventArgs>(BLE_newValue);
            BLEDongle_manager.connectedEvent += new System.EventHandler(BLE_deviceConnected);
            BLEDongle_manager.disconnectedEvent += new System.EventHandler(BLE_remoteDeviceDisconnected);
            BLEDongle_manager.metrologyServiceFound += new System.EventHandler<BtAddressToConnect>(BLE_connectableAddressFound);
            BLEDongle_manager.dongleTested += new System.EventHandler(BLE_dongleTested);
            BLEDongle_manager.closePortFinished += new System.EventHandler(BLE_tryToClosePortFinished);
            BLEDongle_manager.BLE_portConfigured += new System.EventHandler(BLE_portConfigured); 
            BLEDongle_manager.openPortFinished += new System.EventHandler(BLE_tryToOpenPortFinished);
            BLEDongle_manager.testingDongleFailed += new System.EventHandler(BLE_testingDongleFailed);
            BLEDongle_manager.openingPortFailed += new System.EventHandler(BLE_openingPortFailed);
            BLEDongle_manager.closingPortFailed += new System.EventHandler(BLE_closingPortFailed);
            BLEDongle_manager.configuringPortFailed += new System.EventHandler(BLE_configurationFailed);
            BLEDongle_manager.TDT_selfIdentified += new System.EventHandler(BLE_selfIdentifyingDone);
            BLEDongle_manager.askingInstrumentID_timeout += new System.EventHandler(BLE_InstrumentID_timeout);

            // Internal events that link teardown to setup: each disconnect handler ends by raising
            // previousModeDisconnected, which runs connectCurrentMode; newValueRS runs
            // checkRS_value on the serial thread.
            connectionChoosen += new System.EventHandler(connectToDevice);
            disconnectUSB += new System.EventHandler(disconnect_USB);
            disconnectBLE += new System.EventHandler(disconnect_BLE);
            disconnectRS += new System.EventHandler(disconnect_RS);
            previousModeDisconnected += new System.EventHandler(connectCurrentMode);
            newValueRS += new System.EventHandler(checkRS_value);

            // to watch if pc goes to sleep mode:
            SystemEvents.PowerModeChanged += OnPowerChange;

            myUSB_devices = new USBdevicesPlugged();

            // Device detection is deferred to Shown so the window handle exists when the
            // BeginInvoke calls inside those methods run.
            this.Shown += new EventHandler(FrmSollaBex_Shown);

            Icon = Properties.Resources.app;
            rbUSB.BackColor = Color.LightGray;
            rbRS.BackColor = Color.LightGray;
            rbBLE.BackColor = Color.LightGray;
            // Mode-specific controls start hidden; updateGUI shows the ones that match ccm when a
            // radio button is selected.
            lbBLEPort.Visible = false;
            cbPortRS.Visible = false;
            lbUSBPort.Visible = false;
            tbBLEState.Visible = false;
            tbInstruID.Visible = false;
            bRetroCmdDisplay.Visible = false;
            tbRetroCmdChoice.Visible = false;
            gpVCP.Visible = false;
            gpSendDirectCmd.Visible = false;
            bRetroCmdDisplay.Enabled = false; // until someting is really connected

            // timer to control LEDs bliking:
            LED_Timer = new System.Timers.Timer(LED_timer_interval);
            LED_Timer.Elapsed += OnLEDTimerTimeout;
            // Single-shot: each Start yields one Elapsed, after which OnLEDTimerTimeout swaps in
            // rx_off.
            LED_Timer.AutoReset = false;

            pasteTimer = new System.Timers.Timer(15);
            pasteTimer.Elapsed += checkIfDataToPaste;
            // Repeats until checkIfDataToPaste finds the queue empty and stops it.
            pasteTimer.AutoReset = true;

            // label to announce state of BLE:
            waitingTimer = new System.Timers.Timer(WaitingLabelRefresh_interval);
            waitingTimer.Elapsed += new ElapsedEventHandler(displayLabel_BLE_state);
            // Repeats every 330 ms to animate lbState_value until stopStateMessage stops it.
            waitingTimer.AutoReset = true;

            // tool tip for program version
            ToolTip toolTip = new ToolTip();
            toolTip.AutoPopDelay = 5000;
            toolTip.InitialDelay = 500;
            toolTip.ReshowDelay = 1000;
            toolTip.SetToolTip(this.lbVersion, "Standard version");

            this.Refresh();
        }

        /// <summary>
        /// 
        /// </summary>
        private void BLE_tryToOpenPortFinished(object sender, EventArgs e)
        {
            // Also called directly by BLE_OpenPort when the port is already open. If the port is
            // not open nothing happens here; tryToOpenBLEPort's catch has already reset the flags
            // and shown a message.
            if(BLEPort.IsOpen) 
            {
                BLEPort_closed = false;
                DongleBLE_communicationOK = true; 
                BLEDongle_manager.setCriticalAction(CriticalAction.ConfigureBle);
                BLEDongle_manager.runMethodInSeparateThread(this.configureBLE_TRS_DTR);
            }
        }

        /// <summary>
        /// The BLE failure handlers share one pattern: mark the dongle link down and the port
        /// closed, and, if the user has meanwhile chosen another mode, raise
        /// previousModeDisconnected so that mode connects now that BLE is no longer holding things
        /// up; skipped while the form is closing.
        /// </summary>
        private void BLE_testingDongleFailed(object sender, EventArgs e) 
        {
            DongleBLE_communicationOK = false;
            BLEPort_closed = true;

            if (ccm != currentCommunicationMode.BLE)
            {
                if (!frmClosing) { OnpreviousModeDisconnected(new EventArgs()); }
            }
            MessageBox.Show(String.Format(@"The dongle BLE doesn't respond correctly.
                                            Reconnect it and retry. If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void BLE_openingPortFailed(object sender, EventArgs e) 
        {
            DongleBLE_communicationOK = false;
            BLEPort_closed = true;
            if (ccm != currentCommunicationMode.BLE) 
            {
                if (!frmClosing) { OnpreviousModeDisconnected(new EventArgs()); }
            }
            MessageBox.Show(String.Format(@"The BLE port takes too long for opening.
                                            Reconnect it and retry. If problem persists, contact support"),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void BLE_selfIdentifyingDone(object sender, EventArgs e)
        {
            // Asks for the instrument ID once the identification step finishes; the answer comes
            // back through BLE_newValue while the asking state is set, or BLE_InstrumentID_timeout
            // fires.
            BLEDongle_manager.BLE_getInstrumentID();
        }

        private void BLE_InstrumentID_timeout(object sender, EventArgs e)
        {
            // Raised from the BLE manager, so the label is updated on the UI thread.
            this.BeginInvoke((Action)(() =>
            {
                lbInstrumentIDValue.Text = "unknown ID";
            }));
        }

        private void BLE_configurationFailed(object sender, EventArgs e) 
        {
            DongleBLE_communicationOK = false;
            BLEPort_closed = true;
            if (ccm != currentCommunicationMode.BLE)
            {
                if (!frmClosing) { OnpreviousModeDisconnected(new EventArgs()); }
            }
            MessageBox.Show(String.Format(@"The BLE port cannot be configured correctly.
                                            Reconnect it and retry. If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void BLE_closingPortFailed(object sender, EventArgs e) 
        {
            DongleBLE_communicationOK = false;
            BLEPort_closed = true;
            if (ccm != currentCommunicationMode.BLE)
            {
                if (!frmClosing) { OnpreviousModeDisconnected(new EventArgs()); }
            }
            MessageBox.Show(String.Format(@"The BLE port didn't close correctly.
                                            The dongle may be stuck. Try to plug it again.
                                            If problem persists, the dongle should be changed."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void BLE_portConfigured(object sender, EventArgs e) 
        {
            // If the user left BLE while the port was being configured, the port is closed
            // instead; BLE_tryToClosePortFinished then raises previousModeDisconnected so the
            // chosen mode connects.
            if (ccm != currentCommunicationMode.BLE)
            {
                BLEDongle_manager.setCriticalAction(CriticalAction.ClosePort);
                BLEDongle_manager.runMethodInSeparateThread(this.tryToCloseBLEPort);
            }
            else 
            {
                if (BLEPort != null)
                {
                    if (BLEPort.IsOpen)
                    {
                        // The manager gets the open port and its DataReceived handler before any
                        // test traffic; DiscardInBuffer drops bytes received before that. A dongle
                        // whose hello test already passed skips testDongleBLE and goes straight to
                        // dongleBLE_tested.
                        BLEDongle_manager.defineSerialPort(BLEPort);
                        BLEPort.DataReceived += new SerialDataReceivedEventHandler(BLEDongle_manager.BLEPort_DataReceived);
                        BLEPort.DiscardInBuffer();
                        if (BLEDongle_manager.getHelloTestResult())
                        {
                            dongleBLE_tested(null, new EventArgs());
                        }
                        else
                            testDongleBLE();
                    }
                }
            }
        }

        private void BLE_tryToClosePortFinished(object sender, EventArgs e) 
        {
            // Last step of every BLE teardown. BLEPort_closed is what frmSollaBex_FormClosing
            // waits for; previousModeDisconnected is skipped while closing or going to sleep.
            BLEPort_closed = true;
            DongleBLE_communicationOK = false;
            BLEDongle_manager.cancelSerialPort();
            if (!frmClosing && !systemEnteringSleepMode)
            {
                OnpreviousModeDisconnected(new EventArgs());
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void connectToDevice(object sender, EventArgs e)
        {
            // connectedDevices comes from chooseConnection. Where a radio button is already
            // checked, its connect step is called directly, because setting Checked to a value it
            // already has raises no CheckedChanged; otherwise checking it raises the handler,
            // which connects.
            switch (connectedDevices)
            {
                case devicesPlugged.none:

                    // Nothing is plugged, so focus goes to rbUSB and no connection is attempted.
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke((Action)(() =>
                        {
                            rbUSB.Focus();
                        }));
                    }
                    else
                    {
                        rbUSB.Focus();
                    }
                    break;

                case devicesPlugged.USB: // only USB compatible device is plugged

                    if (!lbUSBPort.Visible)
                    {
                        if (this.InvokeRequired)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                lbUSBPort.Visible = true;
                            }));
                        }
                        else
                        {
                            lbUSBPort.Visible = true;
                        }
                    }
                    if (rbUSB.Checked)
                    {
                        ccm = currentCommunicationMode.USB;
                        connect_USB();
                    }
                    else
                    {
                        if (this.InvokeRequired)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                rbUSB.Checked = true;
                                rbUSB.Focus();
                            }));
                        }
                        else
                        {
                            rbUSB.Checked = true;
                            rbUSB.Focus();
                        }
                    }
                    break;

                case devicesPlugged.BLE: // only BLE compatible device is plugged

                    if (!rbBLE.Checked)
                    {
                        if (this.InvokeRequired)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                rbBLE.Checked = true;
                                rbBLE.Focus();
                            }));
                        }
                        else
                        {
                            rbBLE.Checked = true;
                            rbBLE.Focus();
                        }
                    }
                    else 
                    {
                        // rbBLE is already checked, so its handler is called directly to run the
                        // BLE connect sequence.
                        rbBLE_CheckedChanged(null, new EventArgs());
                    }
          
                    break;

                case devicesPlugged.both: // both device types are plugged

                    // With both kinds plugged, USB wins when rbUSB is checked and BLE is only
                    // recorded when rbBLE is checked; with rbRS checked neither branch runs and
                    // nothing connects here.
                    if (rbUSB.Checked)
                    {
                        connectedDevices = devicesPlugged.USB;
                        if (!lbUSBPort.Visible)
                        {
                            if (this.InvokeRequired)
                            {
                                this.BeginInvoke((Action)(() =>
                                {
                                    lbUSBPort.Visible = true;
                                }));
                            }
                            else
                            {
                                lbUSBPort.Visible = true;
                            }
                        }                   
                        ccm = currentCommunicationMode.USB;
                        connect_USB();
                    }
                    if (rbBLE.Checked)
                    {
                        connectedDevices = devicesPlugged.BLE;
                    }
                    break;
            }
        }

        /// <summary>
        /// 
        /// </summary>

        protected virtual void OnconnectToDevice(EventArgs e)
        {
            // The On... methods raise their event only when a handler is attached; the constructor
            // attaches one to each.
            if (connectionChoosen != null)
                connectionChoosen(this, e);
        }

        protected virtual void OnnewValuRS(EventArgs e)
        {
            if (newValueRS != null)
                newValueRS(this, e);
        }

        protected virtual void OndisconnectUSB(EventArgs e)
        {
            if (disconnectUSB != null)
                disconnectUSB(this, e);
        }

        protected virtual void OndisconnectRS(EventArgs e)
        {
            if (disconnectRS != null)
                disconnectRS(this, e);
        }

        protected virtual void OndisconnectBLE(EventArgs e)
        {

            if (disconnectBLE != null)
                disconnectBLE(this, e);
        }

        protected virtual void OnpreviousModeDisconnected(EventArgs e)
        {
            if (previousModeDisconnected != null)
                previousModeDisconnected(this, e);
        }

        /// <summary>
        /// 
        /// </summary>
        private void connectCurrentMode(object sender, EventArgs e)
        {
            // Handler for previousModeDisconnected, also called directly on resume from sleep. It
            // opens whatever ccm names now, so the last radio choice made during a teardown wins.
            if (frmClosing) 
            {
                return;  // return if the form is closing
            }
            
            this.BeginInvoke((Action)(() =>
            {
                reEnableButtons();
            }));
                switch (ccm)
                {
                    case currentCommunicationMode.USB:
                        
                        if (this.InvokeRequired)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                USB_tryToConnect();
                            }));
                        }
                        else
                        {
                            USB_tryToConnect();
                        }
                        break;

                    case currentCommunicationMode.RS:

                        // RS reconnects only when not already up; RS_tryToConnect is always posted
                        // to the UI thread because it fills and selects cbPortRS.
                        if (!Serial_communicationOK)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                RS_tryToConnect();
                            }));
                        }
                        break;

                    case currentCommunicationMode.BLE:

                        // BLE reconnects only when the manager reports an official dongle;
                        // otherwise the state label keeps whatever was last shown.
                        if (BLEDongle_manager.isDongleOfficial())
                        {
                            establishDongleConnection();
                        }
                       
                        break;
                    case currentCommunicationMode.none:
                        break;
                }
        }

        /// <summary>
        /// 
        /// </summary>
        /// 

        private void configureBLE_TRS_DTR() 
        {
            // Runs through runMethodInSeparateThread under CriticalAction.ConfigureBle, after
            // BLE_tryToOpenPortFinished has confirmed the port is open.
            try
            {
                BLEPort.RtsEnable = true;
                BLEPort.DtrEnable = true;
            }
            catch (Exception) 
            {
                MessageBox.Show(String.Format(@"An error occurs while configuring dongle BLE. 
                    Try to reconnect. If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void tryToOpenBLEPort() 
        {
            // Runs through runMethodInSeparateThread under CriticalAction.OpenPort; on failure the
            // flags are reset here, before any handler sees them.
            try
            {
                BLEPort.Open();
            }
            catch (Exception) 
            {
                // error management
                DongleBLE_communicationOK = false;
                BLEPort_closed = true;
                MessageBox.Show(String.Format(@"An error occurs while trying to open BLE port.
                          Try to reconnect. If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BLE_OpenPort()
        {
            // The dongle flag is refreshed once before giving up, because
            // checkUSBDeviceConnections only ever sets flags to true.
            if (!myUSB_devices.isBLED112plugged)
            {
                checkUSBDeviceConnections();
                if (!myUSB_devices.isBLED112plugged)
                {
                    stopStateMessage("no dongle BLE");
                    return;
                }
            }
            
            // PortName is assigned only while the port is closed, since SerialPort does not allow
            // changing it on an open port.
            if (!BLEPort.IsOpen)
            {
                BLEPort.PortName = myUSB_devices.BLED112_portName;
                rbBLE.BackColor = Color.LightGray;

                BLEDongle_manager.setCriticalAction(CriticalAction.OpenPort);
                BLEDongle_manager.runMethodInSeparateThread(this.tryToOpenBLEPort); 
            }
            else
                BLE_tryToOpenPortFinished(null, new EventArgs());
        }

        private void dongleBLE_tested(object sender, EventArgs e)
        {
            // Reached from BLE_portConfigured when an earlier hello test already passed; the
            // result is read again here, and a failed result closes the port on a worker thread.
            if (BLEDongle_manager.getHelloTestResult())
            {
                BLE_tryToConnect(); 
            }
            else
            {
                MessageBox.Show(String.Format(@"The dongle BLE doesn't respond correctly.
                                                Reconnect it and retry. If problem persists, call support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                BLEDongle_manager.setCriticalAction(CriticalAction.ClosePort);
                BLEDongle_manager.runMethodInSeparateThread(this.tryToCloseBLEPort);
            }
        }

        private void prepareDongleBLEToConnect() 
        {
            // Checks presence, then official status, before starting the "dongle connection"
            // animation and opening the port; each failure leaves a short state message instead.
            if (myUSB_devices.isBLED112plugged)
            {
                if (BLEDongle_manager.isDongleOfficial())
                {
                    // preparing next BLE procedure to be allowed
                    BLEDongle_manager.BLE_allowProcedureAgain();

                    waitingBaseMessage = "dongle connection";
                    waitingTimer.Start(); // for BLE state labels indicating waiting messages
                    BLE_OpenPort();
                }
                else
                {
                    stopStateMessage("unofficial Prisania dongle");
                }
            }
            else
            {
                stopStateMessage("no dongle BLE");
            }
        }

        private void tryToCloseBLEPort() 
        {
           // Taking BLE_manager.readDataMutex keeps Close from running while that mutex is held
           // elsewhere; the finally block removes the DataReceived handler and releases the mutex
           // even when Close throws.
           BLE_manager.readDataMutex.WaitOne();
            try
            {
                 BLEPort.Close();
            }
            catch
            {
                MessageBox.Show(String.Format(@"The BLE port didn't close correctly.
                                                The dongle may be stuck. Try to plug it again.
                                                If problem persists, the dongle should be changed."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally 
            {
                DongleBLE_communicationOK = false;
                BLEPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(BLEDongle_manager.BLEPort_DataReceived); 
                BLE_manager.readDataMutex.ReleaseMutex();
            }
        }

        private void establishDongleConnection() 
        {
            // Called from connectCurrentMode after another mode has closed; unlike
            // prepareDongleBLEToConnect it relies on the caller's official-dongle check, and
            // BLE_OpenPort still checks presence.
            if (frmClosing)  // if the system is closing return
                return;

            // preparing next BLE procedure to be allowed
            BLEDongle_manager.BLE_allowProcedureAgain();

            stopStateMessage("other mode closed.");
            
            waitingBaseMessage = "dongle connection";
            waitingTimer.Start(); // for BLE state labels indicating waiting messages
            BLE_OpenPort();
        }

        private void testDongleBLE() 
        {
            // The manager's test runs on a worker thread; success comes back through dongleTested,
            // failure through testingDongleFailed.
            BLEDongle_manager.setCriticalAction(CriticalAction.TestDongle);
            BLEDongle_manager.runMethodInSeparateThread(BLEDongle_manager.testDongleBLE);
        }

        private void BLE_dongleTested(object sender, EventArgs e) 
        {
            // The dongle answered its test, so the local link is marked up and the input buffer
            // cleared before scanning; while closing, nothing further is started.
            DongleBLE_communicationOK = true;
            BLEPort.DiscardInBuffer();
            
            if (frmClosing)  // stop in case the app is closing
                return;

            BLE_tryToConnect();
        }

        // event raised from BLE thread => need to cross it to UI thread:
        public void BLE_connectableAddressFound(object sender, BtAddressToConnect e)
        {
            // The address arrives on a BLE thread and is passed to BLE_metrologyFound on the UI
            // thread, which sends the direct connect request.
            BeginInvoke(new BT_metrologyConnectableDeviceFound(BLE_metrologyFound), e.BtConnectableAddress);
        }

        /// <summary>
        /// handler method use to update the UI
        /// </summary>
        private delegate void BT_metrologyConnectableDeviceFound(byte[] addr);

        public void BLE_remoteDeviceDisconnected(object sender, EventArgs e)
        {
            // Clears the instrument display; when BLE is still selected and the machine is not
            // suspending, scanning restarts so the next instrument can connect.
            BLE_communicationOK = false;
            this.BeginInvoke((Action)(() =>
            {
                lbInstrumentIDValue.Text = "no instrument connected";
                bRetroCmdDisplay.Enabled = false;
                rbBLE.BackColor = Color.LightGray;
                lbRetroCmdDataReceived.Text = "";
            }));

            if (!frmClosing)
            {
                if (rbBLE.Checked && !systemEnteringSleepMode)
                {
                    waitingBaseMessage = "scanning";
                    this.BeginInvoke((Action)(() =>
                    {
                        waitingTimer.Start();
                    }));

                    // restart scanning asynchronously:
                    AsyncCallback restartScanning = new AsyncCallback((IAsyncResult r) =>
                    {
                        BLEDongle_manager.startScanning();
                    });
                    AsyncCallback scanningRestarted = new AsyncCallback((IAsyncResult syncState) =>
                    {
                        if (syncState.IsCompleted)
                        {
                            Console.WriteLine("TDT BLE_remoteDeviceDisconnected restart scanning is complete, changed to state: " + syncState);
                        }
                    });
                    // Invoking the AsyncCallback asynchronously runs startScanning on a
                    // thread-pool thread; scanningRestarted only logs when that call completes.
                    restartScanning.BeginInvoke(null, scanningRestarted, this);
                }
            }
        }

        public void disconnect_BLE(object sender, EventArgs e)
        {
            BLEDongle_manager.BLE_stopCurrentProcedure();
            
            // Remote command mode is left as it is during suspend, so it is still set after
            // resume.
            if (retroCmdMode && !systemEnteringSleepMode)
            {
                retroCmdMode = false;
            }

            if (BLEPort != null)
            {
                // A closed port is reopened so the disconnect command can be sent; if it stays
                // closed, previousModeDisconnected is raised directly.
                if (!BLEPort.IsOpen)
                {
                    try
                    {
                        BLEPort.Open();
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(String.Format(@"An error occurs while trying to disconnect BLE.
                              If problem persists, contact support."),
                                                    "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                if (BLEPort.IsOpen)
                {
                    waitingBaseMessage = "disconnecting";
                    this.BeginInvoke((Action)(() =>
                    {
                        waitingTimer.Start();
                    }));

                    BLEDongle_manager.BLE_disconnect();
                    stopStateMessage("disconnected");

                    var stopWatch = System.Diagnostics.Stopwatch.StartNew();
                    // Polls every 20 ms for the end of the GAP procedure, then for dongle state 0,
                    // each for up to ResponseTimeout, so this can block its caller for about 12
                    // seconds before the close is started.
                    while (!BLEDongle_manager.gapEndProcedureFinished() && stopWatch.ElapsedMilliseconds < ResponseTimeout) // in function actually plugged device
                    {
                        Thread.Sleep(20);
                    }

                    // let some time to diconnect itself:
                    stopWatch.Restart();
                    while (BLEDongle_manager.getDongleState() != 0 && stopWatch.ElapsedMilliseconds < ResponseTimeout)
                    {
                        Thread.Sleep(20);
                    }

                    BLEDongle_manager.setCriticalAction(CriticalAction.ClosePort);
                    BLEDongle_manager.runMethodInSeparateThread(this.tryToCloseBLEPort);
                }
                else
                {
                    if (!frmClosing) { OnpreviousModeDisconnected(new EventArgs()); }
                }
            }
        }

        public void BLE_tryToConnect()
        {
            // Precondition: the dongle port must be open and tested; otherwise the call does
            // nothing.
            if (!DongleBLE_communicationOK)
            {
                return;
            }

            if (!BLE_firmwareChecked)
            {
                // Firmware and official status are checked once per dongle; a failed check shows
                // the error, marks the check done and calls disconnect, so the rejected dongle is
                // not tried again until it is replugged.
                BLEDongle_manager.readLocalAttributeValue();
                if (!BLEDongle_manager.isFirmwareOK() || !BLEDongle_manager.isDongleOfficial())  
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        lbBLEPort.BackColor = Color.LightSalmon;
                    }));
                    stopStateMessage("no PRISANIA dongle");

                    // Repeats the box until it returns OK, so the message has to be acknowledged
                    // before the teardown runs.
                    while (MessageBox.Show(String.Format(@"This is not an official PRISANIA dongle."),
                                                        "PRISANIA wireless", MessageBoxButtons.OK, MessageBoxIcon.Error) != DialogResult.OK)
                    { }


                    BLE_firmwareChecked = true;
                    disconnect();
                    return;
                }
                else 
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        lbBLEPort.BackColor = Color.LightGray;
                    }));
                }
                BLE_firmwareChecked = true; // avoid to check again with other metrologies in case of multi connection
                
            }

            BLEDongle_manager.BLE_GAPsetMode();

            this.BeginInvoke((Action)(() =>
            {
                reEnableButtons();
            }));

            // Scanning starts only when no instrument is connected yet; BLE_allowProcedureAgain
            // comes first so the manager accepts the new scan.
            if ((!BLE_communicationOK) && (DongleBLE_communicationOK))
            {
                waitingBaseMessage = "scanning";
                this.BeginInvoke((Action)(() =>
                {
                    waitingTimer.Start();
                }));

                // preparing next BLE procedure to be allowed
                BLEDongle_manager.BLE_allowProcedureAgain();

                BLEDongle_manager.startScanning();
            }
           
        }

        private void stopStateMessage(string message) 
        {
            // Stops the dot animation before writing the final text.
            waitingTimer.Stop();
            this.BeginInvoke((Action)(() =>
            {
                lbState_value.Text = message;
            }));
        }

        public void BLE_deviceConnected(object sender, EventArgs e)
        {
            this.BeginInvoke((Action)(() =>
            {
                rbBLE.BackColor = Color.LightGreen;
                bRetroCmdDisplay.Enabled = true;
            }));
            stopStateMessage("connected");
            // Identification is requested only after the link flag is set; its completion
            // continues in BLE_selfIdentifyingDone.
            BLE_communicationOK = true;
            BLEDongle_manager.BLE_identifyTDT(); // we identify TDT application as central device
        }

        public void BLE_metrologyFound(byte[] new_addr)
        {
            BLEDongle_manager.BLE_sendConnectDirectRequest(new_addr);
        }

        /// <summary>
        /// Called when the dongle disappears: every BLE flag is reset, the manager state goes to 0
        /// and BLEPort is replaced by a fresh, unconfigured object for the next dongle.
        /// </summary>
        private void BLEDongle_disconnected() // after BLED112 faillure
        {
            DongleBLE_communicationOK = false;
            BLE_communicationOK = false;
            BLEPort_closed = true;
            BLEDongle_manager.updateState(0);
            BLEPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(BLEDongle_manager.BLEPort_DataReceived);
            createBLEPort();
            this.BeginInvoke((Action)(() =>
            {
                rbBLE.BackColor = Color.LightGray;
                lbBLEPort.Text = "";
                lbState_value.Text = "disconnected";
                lbInstrumentIDValue.Text = "no instrument connected";
            }));
        }

        

        private void FrmSollaBex_Shown(object sender, EventArgs e)
        {
            // Order matters: detection fills myUSB_devices, chooseConnection sets port names and
            // connectedDevices and raises connectionChoosen, and only then are labels and the RS
            // list filled.
            checkUSBDeviceConnections();
            chooseConnection();
            updateLabelsAndCombobox();
        }

        private void hideBLE_groups()
        {
            if (tbBLEState.Visible)
                tbBLEState.Visible = false;
            // Unchecking rbUseVCP raises rbUseVCP_CheckedChanged, whose else branch sets
            // directRetroCmdEnabled and shows gpSendDirectCmd.
            if (rbUseVCP.Checked)
            {
                rbUseVCP.Checked = false;
                rbUseDirectCmd.Checked = true;
            }
            tbRetroCmdChoice.Visible = false;
            
        }

        /// <summary>
        /// disconnect starts the BLE port close on a worker thread, which sets BLEPort_closed in
        /// BLE_tryToClosePortFinished. This loop blocks the UI thread until then, or until the
        /// response timeout has passed, so closing waits for the dongle. If the port was never
        /// opened, BLEPort_closed is already true and the loop exits at once.
        /// </summary>
        private void frmSollaBex_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Set first so that handlers triggered by disconnect see the form closing and do not
            // start a new connection.
            frmClosing = true;
            
            disconnect();
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();
            while (!BLEPort_closed && stopWatch.ElapsedMilliseconds < ResponseTimeout)  
            {
                Thread.Sleep(30); // to be sure that closePort has finished
            }           
        }

        public void BLE_newValue(object sender, NewValueEventArgs e)
        {
            metrologyValue = e.InstrumentValue;
            if (!retroCmdMode) 
            {
                // Outside remote command mode, NULs, spaces and line breaks are trimmed from both
                // ends; in that mode the raw reply is kept for the result label.
                metrologyValue = metrologyValue.Trim(new Char[] { '\0', ' ', '\r', '\n' });
            }

            if (BLEDongle_manager.BLE_getInstrumentIDaskingState())
            {
                BLEDongle_manager.BLE_resetInstrumentIDaskingState();
                BLEDongle_manager.stopAskingInstrumentID_timer();
                // Copied to a local so the posted lambda shows this reply even if metrologyValue
                // changes before the UI thread runs it; the ID reply is never pasted.
                string instrumentID = metrologyValue;

                this.BeginInvoke((Action)(() =>
                {
                    lbInstrumentIDValue.Text = instrumentID;
                }));

                return;
            }
            

            enqueueDataForTx(metrologyValue);
        }

        /// <summary>
        /// Send message to Serial Port configured
        /// </summary>
        /// <param name="data">string data</param>
        private void serialPort_SendData(string data)
        {
            if (serialPort.Equals(null))
                return;
            // Writes only to an open port; a write is bounded by the 300 ms WriteTimeout, and
            // exceptions of other types are caught without further action.
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Write(data);
                }
                catch (Exception fail)
                {
                    // A write timeout, I/O or access error closes the port and clears the
                    // instrument labels.
                    if (fail is TimeoutException || fail is System.IO.IOException || fail is UnauthorizedAccessException)
                    {
                        serialPort.Close();
                        this.BeginInvoke((Action)(() =>
                        {
                            lbInstrumentIDValue.Text = "no instrument connected";
                            lbRetroCmdDataReceived.Text = "";
                        }));
                    }
                }
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the serial port's event thread. Example: chunks "12.5" then "0\r" give
            // serialData "12.50\r", whose last character ends the value and raises newValueRS, so
            // checkRS_value runs on this same thread.
            if (serialPort.IsOpen && serialPort.BytesToRead > 0)
            {
                try
                {
                    serialData += serialPort.ReadExisting();
                }
                catch (Exception)
                {
                    MessageBox.Show(String.Format(@"An error occurs while readingto data on serial port (RS232).
                              Try to reconnect. If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    disconnect();
                    // A failed read also cancels a pending ID request so a later reply is not
                    // taken for the ID.
                    if (serialPort_AskID)
                        serialPort_AskID = false;    
                    return;
                }

                if ((serialData.Last() == endOfCommand)|| (serialData.Last() == '\n') || (serialData.Last() == '\0') )
                {
                    OnnewValuRS(new EventArgs());
                }
            }
        }

        private void checkRS_value(object sender, EventArgs e)
        {
            // Trims both ends, then removes every inner space: " 12 .5\r" becomes "12 .5", then
            // "12.5".
            string RSdata = serialData.Trim(new Char[] { '\0', ' ', '\r', '\n' });
            List<char> lc = RSdata.ToList();
            lc.RemoveAll(c => c == ' ');
            RSdata = new string(lc.ToArray());

            if (serialPort_AskID)
            {
                if (RSdata.Equals(E3_noRemoteCMD_answer))
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        lbInstrumentIDValue.Text = "unknown ID";
                    }));
                }
                else 
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        lbInstrumentIDValue.Text = RSdata;
                    }));
                }

                serialPort_AskID = false;
                this.BeginInvoke((Action)(() =>
                {
                    // The RS button turns green only once the ID exchange has finished, whatever
                    // the reply was.
                    rbRS.BackColor = Color.LightGreen;
                    reEnableButtons();
                }));
            }
            else 
            {
                enqueueDataForTx(RSdata);
            }       
            // Emptied after each value so the next chunk starts a new one.
            serialData = "";
        }

        private void disconnect_USB(object sender, EventArgs e)
        {
            try
            {
                // The handler is removed before closing so no read races the Close; if anything
                // throws, the catch still closes an open port.
                USBPort.DataReceived -= new SerialDataReceivedEventHandler(USBPort_DataReceived);
                if (USBPort.IsOpen)
                {
                    USBPort.Close();
                }
            }
            catch
            {
                if (USBPort.IsOpen)
                {
                    USBPort.Close();
                }
            }
           
            USB_communicationOK = false;

            this.BeginInvoke((Action)(() =>
            {
                rbUSB.BackColor = Color.LightGray;
            }));
            // Skipped while closing or suspending so no new mode is opened.
            if (!frmClosing && !systemEnteringSleepMode) { OnpreviousModeDisconnected(new EventArgs()); }
        }

        private void connect_RS()
        {
            this.BeginInvoke((Action)(() =>
            {
                rbRS.BackColor = Color.LightGray;
                lbInstrumentIDValue.Text = "no instrument connected";
            }));
            Serial_communicationOK = false;

            // An open port is closed first so a new PortName can be applied; an empty
            // serialPortInUse stops here with the port closed and the flag false.
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Close();
                }
                catch (Exception)
                {
                    MessageBox.Show(String.Format(@"An error occurs while trying to close RS communication mode.
                                     Try another port. If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            if (!serialPort.IsOpen)
            {
                if (serialPortInUse.Equals(""))
                {
                    return;
                }
                serialPort.PortName = serialPortInUse;
                try
                {
                    serialPort.Open();
                }
                catch (Exception)
                {
                    MessageBox.Show(String.Format(@"An error occurs while trying to connect to RS232.
                                          Try to reconnect. If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // The DataReceived handler is attached before "ID?" is sent, so the reply is caught
            // and routed by serialPort_AskID.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
            Serial_communicationOK = true;

            // ask the instrument for its ID:
            serialPort_AskID = true;
            serialPort_SendData("ID?" + endOfCommand);
        }

        private void disconnect_RS(object sender, EventArgs e)
        {

            // Removed before closing so no DataReceived event runs against a closing port.
            serialPort.DataReceived -= new SerialDataReceivedEventHandler(SerialPort_DataReceived);
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Close();
                }
                catch (Exception)
                {
                    MessageBox.Show(String.Format(@"An error occurs while trying to close RS232 port.
                           If problem persists, contact support"),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            Serial_communicationOK = false;

            this.BeginInvoke((Action)(() =>
            {
                rbRS.BackColor = Color.LightGray;
                lbInstrumentIDValue.Text = "no instrument connected";
                reEnableButtons();
            }));
            if (!frmClosing && !systemEnteringSleepMode)
            {
                OnpreviousModeDisconnected(new EventArgs());
                // The RS list is refreshed after the next mode has started, so ports it has just
                // claimed are filtered out.
                updateLabelsAndCombobox();
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool needToDisconnectOtherMode()
        {
                // to make a (delegate)new disconnect event must be activated even if not any device need to be disconnected
                queueMutex.WaitOne();
                // Clears pending values so readings from the old mode are not pasted after the
                // switch.
                valuesQueue.Clear();
                queueMutex.ReleaseMutex();

            if (frmClosing)
            {
                return false;
            }
       
            // Only the first active mode, in the order USB, RS, dongle, is torn down. True tells
            // the caller to stop: the disconnect handler ends by raising previousModeDisconnected,
            // which connects the mode in ccm. While closing it returns false.
            if (USB_communicationOK)
            {
                OndisconnectUSB(new EventArgs());
                return true; // if the serial port is already open tell the caller;
            }
            else if (Serial_communicationOK)
            {
                OndisconnectRS(new EventArgs());
                return true; // if the serial port is already open tell the caller;
            }
            else if (DongleBLE_communicationOK)
            {
                OndisconnectBLE(new EventArgs());
                return true;
            }
            else return false;
        }

        private void disconnect()
        {
                // to make a (delegate)new disconnect event must be activated even if not any device need to be disconnected
                queueMutex.WaitOne();
                valuesQueue.Clear();
                queueMutex.ReleaseMutex();

            // Unlike needToDisconnectOtherMode, BLE teardown here calls disconnect_BLE
            // synchronously and then also clears the BLE display.
            if (USB_communicationOK)
            {
                OndisconnectUSB(new EventArgs());
            }
            else if (Serial_communicationOK)
            {
                OndisconnectRS(new EventArgs());
            }
            else if (DongleBLE_communicationOK)
            {
                disconnect_BLE(null, new EventArgs());
                this.BLEPort.DataReceived -= new SerialDataReceivedEventHandler(BLEDongle_manager.BLEPort_DataReceived);

                this.BeginInvoke((Action)(() =>
                {
                    rbBLE.BackColor = Color.LightGray;
                    lbInstrumentIDValue.Text = "no instrument connected";
                }));
                stopStateMessage("disconnected");
            }
            
        }


        private void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    // The flag is cleared before reconnecting so the mode in ccm opens normally.
                    systemEnteringSleepMode = false;
                    connectCurrentMode(null, new EventArgs());
                    break;

                case PowerModes.Suspend:
                    // Set before disconnect so teardown handlers skip previousModeDisconnected and
                    // nothing reconnects during suspend.
                    systemEnteringSleepMode = true;
                    disconnect();
                    break;
            }
        }

        /// <summary>
        /// Fires when a device is plugged or removed from the USB bus.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Listen for Windows messages.
            if (m.Msg == WM_DEVICECHANGE)
            {
                // Notifies the USB device manager, which fires any corresponding events.
                USB_manager.ProcessWindowsMessage(ref m);
            }
            // Every message, device change or not, still goes to the base WndProc.
            base.WndProc(ref m);

        }

        private void checkUSBDeviceConnections()
        {
            // Each query reuses USBDeviceProperties, so the COM port is copied out right after
            // each hit. Flags are only ever set to true here; USBPort_USBDeviceRemoved clears
            // them.
            if (USBClassLibrary.USBClass.GetUSBDevice(STDeviceVID, STDevicePID, ref USBDeviceProperties, true))
            {
                myUSB_devices.isE1plugged = true;
                myUSB_devices.E1_portName = USBDeviceProperties.COMPort;
            }
            if (USBClassLibrary.USBClass.GetUSBDevice(E3VID, E3PID, ref USBDeviceProperties, true))
            {
                myUSB_devices.isE3plugged = true;
                myUSB_devices.E3_portName = USBDeviceProperties.COMPort;
            }
            if (USBClassLibrary.USBClass.GetUSBDevice(BGdongleVID, BGdonglePID, ref USBDeviceProperties, true))
            {
                myUSB_devices.isBLED112plugged = true;
                myUSB_devices.BLED112_portName = USBDeviceProperties.COMPort;
            }
        }

        private void chooseConnection()
        {
            // E1 is preferred over E3 for USBPort when both are present; a dongle alongside either
            // makes connectedDevices "both".
            if (myUSB_devices.isE1plugged || myUSB_devices.isE3plugged) // at least E1 or E3 is plugged
            {
                if (!USBPort.IsOpen)
                {
                    if (myUSB_devices.isE1plugged)
                    {
                        USBPort.PortName = myUSB_devices.E1_portName;
                    }
                    else
                        USBPort.PortName = myUSB_devices.E3_portName;
                }
                connectedDevices = devicesPlugged.USB;
                if (myUSB_devices.isBLED112plugged)
                {
                    if (!BLEPort.IsOpen)
                    {
                        BLEPort.PortName = myUSB_devices.BLED112_portName;
                    }
                    connectedDevices = devicesPlugged.both;
                }
            }
            else if (myUSB_devices.isBLED112plugged)
            {
                if (!BLEPort.IsOpen)
                {
                    BLEPort.PortName = myUSB_devices.BLED112_portName;
                }
                connectedDevices = devicesPlugged.BLE;
            }
            else
            {
                connectedDevices = devicesPlugged.none;
            }
            // event means that one non null device connection was plugged
            OnconnectToDevice(new EventArgs());
        }

        /// <summary>
        /// USB link: 115200 baud, 8 data bits, no parity, UTF-8 text, 300 ms read and write
        /// timeouts.
        /// </summary>
        private void createUSBPort() 
        {
            USBPort = new SerialPort();
            USBPort.BaudRate = 115200;
            USBPort.DataBits = 8;
            USBPort.Parity = Parity.None;
            USBPort.ReadTimeout = 300;
            USBPort.WriteTimeout = 300;
            USBPort.Encoding = Encoding.UTF8;
        }

        private void createBLEPort() 
        {
            // initialisation of serial Port (USB):
            BLEPort = new SerialPort();
            BLEPort.BaudRate = 115200;
            BLEPort.Parity = Parity.None;
            BLEPort.DataBits = 8;
            BLEPort.StopBits = StopBits.One;
            BLEPort.Handshake = Handshake.None;
            BLEPort.Encoding = System.Text.Encoding.UTF8;
            BLEPort.ReadTimeout = 1000;
            BLEPort.WriteTimeout = 1000;
            // Each new BLEPort object gets its own error handler, so a replaced port keeps the
            // recovery path.
            BLEPort.ErrorReceived += new SerialErrorReceivedEventHandler(BLEPort_errorCatched);
        }


        /// <summary>
        /// After a serial error, the old BLEPort is closed, with the handler added to it in
        /// BLE_portConfigured, and a new BLEPort object is created.
        /// </summary>
        private void BLEPort_errorCatched(object sender, SerialErrorReceivedEventArgs e)
        {
            BLEPort.DataReceived -= new SerialDataReceivedEventHandler(BLEDongle_manager.BLEPort_DataReceived);
            // Close errors are ignored because the object is replaced on the next line either way.
            try { BLEPort.Close(); } catch (Exception) { }
            createBLEPort(); // create a new one
        }
        

        private void USBPort_USBDeviceAttached(object sender, USBClassLibrary.USBClass.USBDeviceEventArgs e)
        {
            // A full rescan and connection choice happen only when no device is flagged and RS is
            // not in use; with RS connected the list is refreshed and keeps the current port
            // selected.
            if (!myUSB_devices.isAnyDevicePlugged() && !Serial_communicationOK)
            {
                checkUSBDeviceConnections();
                updateLabelsAndCombobox();
                chooseConnection();
            }
            if (Serial_communicationOK)
            {
                onlyRefreshList = true;
                updateLabelsAndCombobox();
            }
        }

        private void USBPort_USBDeviceRemoved(object sender, USBClassLibrary.USBClass.USBDeviceEventArgs e)
        {
            if (myUSB_devices.isE1plugged)
            {
                // Each flagged device is queried again; one still found stays flagged, one gone
                // clears its label and, if USB is connected, tears USB down.
                myUSB_devices.isE1plugged = USBClassLibrary.USBClass.GetUSBDevice(STDeviceVID, STDevicePID, ref USBDeviceProperties, true);
                if (!myUSB_devices.isE1plugged)
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        lbUSBPort.Text = "";
                    }));
                    if (USB_communicationOK)
                    {
                        OndisconnectUSB(new EventArgs());
                    }
                }
            }

            if (myUSB_devices.isE3plugged)
            {
                myUSB_devices.isE3plugged = USBClassLibrary.USBClass.GetUSBDevice(E3VID, E3PID, ref USBDeviceProperties, true);
                if (!myUSB_devices.isE3plugged)
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        lbUSBPort.Text = "";
                    }));
                    if (USB_communicationOK)
                    {
                        OndisconnectUSB(new EventArgs());
                    }
                }
            }

            if (myUSB_devices.isBLED112plugged)
            {
                if (!USBClassLibrary.USBClass.GetUSBDevice(BGdongleVID, BGdonglePID, ref USBDeviceProperties, true))
                {
                    myUSB_devices.isBLED112plugged = false;

                    // a new dongle will have to be checked:
                    BLE_firmwareChecked = false;
                    BLEDongle_manager.BLE_dongleRemoved();
                    BLEDongle_disconnected();
                }
            }

            if (Serial_communicationOK)
            {
                if (cbPortRS.SelectedItem != null)
                {
                    // If the selected RS port still exists the list is refreshed with it
                    // reselected; if it vanished, the connection is torn down.
                    if (SerialPort.GetPortNames().Contains(cbPortRS.SelectedItem.ToString()))
                    {
                        onlyRefreshList = true;
                        updateLabelsAndCombobox();
                    }
                    else disconnect();
                }
            }
        }


        private void cbPortRS_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores reselection done by updateLabelsAndCombobox in refresh mode and the null
            // selection; a real choice opens that port.
            if (!onlyRefreshList && cbPortRS.SelectedItem != null)
            {
                serialPortInUse = cbPortRS.SelectedItem.ToString();
                connect_RS();
            }
        }

        private void updateLabelsAndCombobox()
        {
            if (myUSB_devices.isE1plugged || myUSB_devices.isE3plugged)  // at least E1 or E3 is plugged
            {
                this.BeginInvoke((Action)(() =>
                {
                    lbUSBPort.Text = USBPort.PortName;
                }));
            }
            else
            {
                this.BeginInvoke((Action)(() =>
                {
                    lbUSBPort.Text = "";
                }));
            }

            if (myUSB_devices.isBLED112plugged)
            {
                this.BeginInvoke((Action)(() =>
                {
                    lbBLEPort.Text = myUSB_devices.BLED112_portName;

                }));
            }
            else
            {
                this.BeginInvoke((Action)(() =>
                {
                    lbBLEPort.Text = "";
                }));
            }

            cbPortRS.Items.Clear();
            // Lists COM ports other than the USB devices', the dongle's and the one named in
            // lbVCPName2. Example: COM1, COM4 (E1) and COM7 (dongle) give a list of just COM1.
            foreach (string portName in SerialPort.GetPortNames())
            {
                if ((portName.StartsWith("COM")))
                {
                    if (!((portName == myUSB_devices.E1_portName) || (portName == myUSB_devices.E3_portName) ||
                        (portName == myUSB_devices.BLED112_portName) || (portName == lbVCPName2.Text)))
                    {
                        if (!this.cbPortRS.Items.Contains(portName))
                        {
                            this.cbPortRS.Items.Add(portName);
                        }
                    }
                }
            }

            if (onlyRefreshList)
            {
                if (serialPortInUse.Equals(""))
                {
                    if (cbPortRS.Items.Count > 0)
                    {
                        cbPortRS.SelectedIndex = 0;
                    }
                }
                else
                {
                    // IndexOf returns -1 when the port in use is gone, which clears the selection.
                    cbPortRS.SelectedIndex = cbPortRS.Items.IndexOf(serialPortInUse);
                }
                onlyRefreshList = false;
            }
        }

        private void connect_USB()
        {
            if(!myUSB_devices.isE1plugged && !myUSB_devices.isE3plugged)
            {
                return;
            }
            try
            {
                // On an already open port, stale input is dropped and the handler removed; the
                // finally block adds it back, so the port ends with a single subscription.
                if (USBPort.IsOpen)
                {
                    if (USBPort.BytesToRead > 0)
                    {
                        USBPort.DiscardInBuffer();
                    }
                    USBPort.DataReceived -= new SerialDataReceivedEventHandler(USBPort_DataReceived);
                }
                else
                {
                    USBPort.Open();
                }
               
            }
            catch (Exception)
            {
                if (USBPort.IsOpen)
                {
                    USBPort.Close();
                }
                MessageBox.Show(String.Format(@"An error occurs while trying to connect to USB.
                      Try to reconnect. If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The outcome is decided only by IsOpen, so both success and a failed open set the
                // colour, the flag and re-enable the buttons.
                if (USBPort.IsOpen)
                {
                    USBPort.DataReceived += new SerialDataReceivedEventHandler(USBPort_DataReceived);
                    this.BeginInvoke((Action)(() =>
                    {
                        rbUSB.BackColor = Color.LightGreen;
                    }));
                    USB_communicationOK = true;
                }
                else
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        rbUSB.BackColor = Color.LightGray;
                    }));
                    USB_communicationOK = false;
                }
                this.BeginInvoke((Action)(() =>
                {
                    reEnableButtons();
                }));
            }
        }

        private void USBPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (USBPort.IsOpen)
            {
                string data = "";

                try
                {
                    if (USBPort.BytesToRead > 0)
                    {
                        data = USBPort.ReadExisting();
                    }
                }
                catch (Exception fail)
                {
                    // A read timeout is shown in the label and data stays empty; any other error
                    // shows a message and disconnects.
                    if (fail is TimeoutException)
                    {
                        this.BeginInvoke((Action)(() =>
                        {
                            lbRetroCmdDataReceived.Text = "Timeout";
                        }));
                    }
                    else
                    {
                        MessageBox.Show(String.Format(@"An error occurs while reading data on USB. Try to reconnect.
                            If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        disconnect();
                        return;
                    }
                }
                // An empty string enqueues nothing but still lights the LED and starts the timers.
                enqueueDataForTx(data);
            }
        }

        private void enqueueDataForTx(string data)
        {
            byte[] buff = new byte[2];
            buff[0] = 0xEF;
            buff[1] = 0xBF;
            // The string decoded from the two bytes in buff is replaced with a degree sign before
            // the values are split.
            string utf8Degre = System.Text.Encoding.UTF8.GetString(buff);
            data = data.Replace(utf8Degre, "°");

            string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Every '.' becomes the current culture's decimal separator, e.g. "12.5" becomes
            // "12,5" where the separator is a comma.
            data = data.Replace(".", decimalSeparator);

            // Example: "1,2\r\n3,4\r" yields "1,2" and "3,4", each queued with "\r\n", so one
            // value is one queue entry.
            List<string> toParse = (data.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)).ToList();

            foreach (string val in toParse)
            {
                if (!val.Equals(""))
                {
                    queueMutex.WaitOne();
                    valuesQueue.Enqueue(val + "\r\n");
                    queueMutex.ReleaseMutex();
                }
            }

            // The rx_on image is posted only on the first value after the LED went off.
            if (!greenLedDisplaied)
            {
                this.BeginInvoke(new PictureBoxChange(FuncPictureBoxChange), Properties.Resources.rx_on); // can be called from any thred (invoke dispatched with UI thread)
                greenLedDisplaied = true;
            }

            if (!dataTimerStarted)
            {
                dataTimerStarted = true;
                pasteTimer.Start();
            }

            // reset time to turn off LED:
            LED_Timer.Start();
        }


        delegate void PictureBoxChange(Image img);
        delegate void newBTaddressReady(byte[] addr);

        private void OnLEDTimerTimeout(Object source, ElapsedEventArgs e)
        {
            // Runs on a timer thread, so the image swap is posted to the UI thread.
            if (greenLedDisplaied)
            {
                this.BeginInvoke(new PictureBoxChange(FuncPictureBoxChange), Properties.Resources.rx_off); // can be called from any thred (invoke dispatched with UI thread)
                greenLedDisplaied = false;
            }
        }

        private void FuncPictureBoxChange(Image img)
        {
            try
            {
                imgTransfer.Image = img;
            }
            catch (Exception)
            {
                MessageBox.Show(String.Format(@"An error occurs while loading image, try to restart program.
                      If problem persists, contact support"),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        delegate void pasteNewData(string data, int queueCount);

        // the method used as callback
        void pasteData(string data, int numberOfValues)
        {
            // Runs on the UI thread, posted by checkIfDataToPaste, which is where Clipboard and
            // SendKeys are called.
            pasteMutex.WaitOne();
            pasting = true;
            pasteMutex.ReleaseMutex();

            pasteTimer.Interval = pastingTimer_interval;
            if (retroCmdMode)
            {
                if (directRetroCmdEnabled)
                {
                    this.BeginInvoke((Action)(() =>
                    {
                        lbRetroCmdDataReceived.Text = data;
                    }));
                }
                pasteMutex.WaitOne();
                pasting = false;
                pasteMutex.ReleaseMutex();
                return;
            }
            try
            {
                // ';' becomes a tab so separated fields land in adjacent cells; after Ctrl+V, Down
                // is sent once per value. Example: two queued values give one paste and then two
                // Down presses.
                Clipboard.SetText(data.Replace(';', '\t'));
                Thread.Sleep(50);
                SendKeys.SendWait("^v");
                for (int i = 0; i < numberOfValues; i++)
                {
                    SendKeys.SendWait("{DOWN}");
                }
            }
            catch (Exception)
            {
                MessageBox.Show(String.Format(@"An error occurs while pasting data (too much data?). Data may be lost, retry.
                      If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                pasteMutex.WaitOne();
                pasting = false;
                pasteMutex.ReleaseMutex();
            }
        }

        private void checkIfDataToPaste(Object source, ElapsedEventArgs e)
        {
            // queueMutex is held for the whole tick. Values are joined in arrival order and the
            // queue cleared only when no paste is running; otherwise they wait for a later tick.
            // An empty queue stops the timer.
            queueMutex.WaitOne();
            try
            {
                LED_Timer.Interval = LED_timer_interval;
                int queueCount = valuesQueue.Count;
                if (queueCount > 0)
                {
                    if (!pasting)
                    {
                        string allData = "";
                        foreach (string val in valuesQueue)
                        {
                            allData += val;
                        }
                        valuesQueue.Clear();
                        // queueCount, the number of values joined, becomes the number of Down
                        // presses in pasteData.
                        this.BeginInvoke(new pasteNewData(pasteData), allData, queueCount);
                    }
                }
                else
                {
                    pasteTimer.Stop();
                    dataTimerStarted = false;
                }
            }
            catch (Exception)
            {
                MessageBox.Show(String.Format(@"An error occurs while checking data to paste. Data may be lost, retry.
                      If problem persists, contact support."),
                                                "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                queueMutex.ReleaseMutex();
            }
        }

        private void temporarilyDisableButtons(currentCommunicationMode m) 
        {
            // Disables the two other mode buttons so the user cannot switch again while this mode
            // is set up; reEnableButtons restores them.
            switch (m)
            {
                case currentCommunicationMode.USB:
                    rbBLE.Enabled = false;
                    rbRS.Enabled = false;
                    break;
                case currentCommunicationMode.RS:
                    rbUSB.Enabled = false;
                    rbBLE.Enabled = false;
                    break;
                case currentCommunicationMode.BLE:
                    rbUSB.Enabled = false;
                    rbRS.Enabled = false;
                    break;
                case currentCommunicationMode.none:
                    break;
            }
            bRetroCmdDisplay.Enabled = false;
        }

        private void reEnableButtons() 
        {
            rbUSB.Enabled = true;
            rbBLE.Enabled = true;
            rbRS.Enabled = true;
            // The remote command button is enabled only once some mode has been chosen.
            if (ccm != currentCommunicationMode.none)
            {
                bRetroCmdDisplay.Enabled = true;
            }
        }

        private void showRetroCmdControls() 
        {
            if (!tbInstruID.Visible)
                tbInstruID.Visible = true;
            
            if (!bRetroCmdDisplay.Visible)
               bRetroCmdDisplay.Visible = true;

            if (ccm != currentCommunicationMode.RS)
            {
                 tbRetroCmdChoice.Visible = false;
            }
            else 
            {
                tbRetroCmdChoice.Visible = false;
            }

            // Both flags follow the visibility of gpSendDirectCmd, so an open command panel keeps
            // remote command mode on.
            retroCmdMode = gpSendDirectCmd.Visible;
            directRetroCmdEnabled = gpSendDirectCmd.Visible;
        }

        private void hideRetroCmdControls() 
        {
            if (tbInstruID.Visible)
                tbInstruID.Visible = false;

            if (bRetroCmdDisplay.Visible)
                bRetroCmdDisplay.Visible = false;

            if (tbRetroCmdChoice.Visible)
                tbRetroCmdChoice.Visible = false;

            if (gpSendDirectCmd.Visible)
                gpSendDirectCmd.Visible = false;

            if (gpVCP.Visible)
                gpVCP.Visible = false;

            // Hiding the controls also turns remote command mode off, so data is pasted again.
            retroCmdMode = false;
            directRetroCmdEnabled = false;
        }

        private void updateGUI()
        {
            // Only BLE shows the state table and skips hideBLE_groups; USB hides the remote
            // command controls as well.
            switch (ccm)
            {
                case currentCommunicationMode.USB:
                    lbUSBPort.Visible = true;
                    cbPortRS.Visible = false;
                    lbBLEPort.Visible = false;
                    hideBLE_groups();
                    hideRetroCmdControls();
                    break;

                case currentCommunicationMode.RS:
                    lbUSBPort.Visible = false;
                    cbPortRS.Visible = true;
                    lbBLEPort.Visible = false;
                    hideBLE_groups();
                    showRetroCmdControls();
                    break;

                case currentCommunicationMode.BLE:
                    lbUSBPort.Visible = false;
                    cbPortRS.Visible = false;
                    lbBLEPort.Visible = true;
                    showRetroCmdControls();
                    if (!tbBLEState.Visible)
                    {
                        tbBLEState.Visible = true;
                    }
                    break;

                case currentCommunicationMode.none:
                    lbUSBPort.Visible = false;
                    cbPortRS.Visible = false;
                    lbBLEPort.Visible = false;
                    hideBLE_groups();
                    break;
                default:
                    Console.WriteLine("TDT updateGui default case reached. STRANGE");
                    break;
            }
        }

        private void RS_tryToConnect()
        {

            updateLabelsAndCombobox();
            // updateLabelsAndCombobox clears the items, and with onlyRefreshList false, selecting
            // index 0 runs cbPortRS_SelectedIndexChanged, which opens the first listed port.
            onlyRefreshList = false;
            if (cbPortRS.Items.Count > 0)
            {
                cbPortRS.SelectedIndex = 0;
            }
        }

        private void USB_tryToConnect()
        {
            // A port created earlier is reused; the device flags are refreshed only if neither
            // device is flagged.
            if (USBPort == null)
            {
                createUSBPort();
            }
            if (!myUSB_devices.isE1plugged && !myUSB_devices.isE3plugged)
            {
                checkUSBDeviceConnections();
            }

            if (myUSB_devices.isE1plugged || myUSB_devices.isE3plugged)
            {
                if (!USBPort.IsOpen)
                {
                    if (myUSB_devices.isE1plugged)
                    {
                        USBPort.PortName = myUSB_devices.E1_portName;
                    }
                    else
                        USBPort.PortName = myUSB_devices.E3_portName;
                }
                connect_USB();

                if (!lbUSBPort.Visible)
                {
                    lbUSBPort.Visible = true;
                }
                updateLabelsAndCombobox();

            }
        }

        private void rbUSB_CheckedChanged(object sender, EventArgs e)
        {
            // ccm is set before the old mode is torn down; when needToDisconnectOtherMode returns
            // true, the connection happens later through connectCurrentMode, otherwise right here.
            if (rbUSB.Checked)
            {
                ccm = currentCommunicationMode.USB;
                temporarilyDisableButtons(ccm);
                updateGUI();
                if (needToDisconnectOtherMode())
                    return;
                reEnableButtons();
                stopStateMessage("stopped");
                USB_tryToConnect();
            }
        }

        private void rbRS_CheckedChanged(object sender, EventArgs e)
        {

            if (rbRS.Checked)
            {
                ccm = currentCommunicationMode.RS;
                temporarilyDisableButtons(ccm);
                lbRetroCmdDataReceived.Text = "";
                stopStateMessage("stopped");
                updateGUI();
                if (needToDisconnectOtherMode())
                    return;
                reEnableButtons();
                RS_tryToConnect();
            }
        }
        
        private void rbBLE_CheckedChanged(object sender, EventArgs e)
        {

            if (rbBLE.Checked)
            {
                ccm = currentCommunicationMode.BLE;
                temporarilyDisableButtons(ccm);
                lbRetroCmdDataReceived.Text = "";

                // The "closing other mode" animation starts before teardown and runs until
                // stopStateMessage replaces it.
                waitingBaseMessage = "closing other mode";
                updateGUI();
                waitingTimer.Start();

                // preparing next BLE procedure to be allowed
                BLEDongle_manager.BLE_allowProcedureAgain();

                if (needToDisconnectOtherMode())
                    return;
                stopStateMessage("searching dongle");
                reEnableButtons();

                // With no flagged dongle, one rescan is made before giving up with "no dongle
                // BLE".
                if (!myUSB_devices.isBLED112plugged)
                {
                    checkUSBDeviceConnections();
                    if (!myUSB_devices.isBLED112plugged)
                    {
                        stopStateMessage("no dongle BLE");
                        return;
                    }
                }             
                prepareDongleBLEToConnect(); 
            }
        }
       
        private void bCreateVCP_Click(object sender, EventArgs e)
        {
        }

        private void bDeleteVCP_Click(object sender, EventArgs e)
        {
        }

        private void bRetroCmdDisplay_Click(object sender, EventArgs e)
        {
            // Toggles the command panel; retroCmdMode then follows its visibility, which decides
            // whether received data is pasted.
            if (gpSendDirectCmd.Visible)
            {
                gpSendDirectCmd.Visible = false;
                retroCmdMode = false;
                directRetroCmdEnabled = false;
            }
            else
            {
                gpSendDirectCmd.Visible = true;
                retroCmdMode = true;
                directRetroCmdEnabled = true;
            }
           retroCmdMode = gpSendDirectCmd.Visible;
        }

        private void tbRetroCmd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter sends the typed text plus '\r' over the current mode; in USB mode the
                // command is not sent. Marking the key handled and suppressed stops the TextBox
                // from processing Enter.
                string cmd = tbRetroCmd.Text;
                cmd += endOfCommand;
                switch (ccm)
                {
                    case currentCommunicationMode.BLE:
                        BLEDongle_manager.retroCommands(cmd);
                        break;
                    case currentCommunicationMode.RS:
                        serialPort_SendData(cmd);
                        break;
                    case currentCommunicationMode.USB:
                        break;
                }

                this.BeginInvoke((Action)(() =>
                {
                    tbRetroCmd.Text = "";
                }));
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void rbUseVCP_CheckedChanged(object sender, EventArgs e)
        {
            // Choosing the COM-port option shows gpVCP and turns off direct result display; the
            // other choice shows the direct command panel again.
            if (rbUseVCP.Checked)
            {
                directRetroCmdEnabled = false;
                
                if (!gpVCP.Visible)
                    gpVCP.Visible = true;
                
                if (gpSendDirectCmd.Visible)
                    gpSendDirectCmd.Visible = false;
            }
            else 
            {
                directRetroCmdEnabled = true;

                if (!gpSendDirectCmd.Visible)
                    gpSendDirectCmd.Visible = true;
                
                if (gpVCP.Visible)
                    gpVCP.Visible = false;
            }
        }

        private void bRetroCmdDisplay_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void bRetroCmdDisplay_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Marking Enter as an input key while the button has focus sends it to
            // bRetroCmdDisplay_KeyDown, which marks it handled and suppressed.
            if (e.KeyCode == Keys.Enter)
            {
                if (bRetroCmdDisplay.Focused)
                {
                    e.IsInputKey = true;
                }
            }
        }

        private void displayLabel_BLE_state(Object source, ElapsedEventArgs e)
        {
            // Example with base "scanning": successive ticks show "scanning", "scanning .",
            // "scanning . .", "scanning . . .", then the counter wraps to zero.
            String BLEstate_message = waitingBaseMessage;
            if (dotCounter > 3)
            {
                dotCounter = 0;
            }
            for (int i = 0; i < dotCounter; i++)
            {
                BLEstate_message += " .";
            }
            dotCounter++;
            this.BeginInvoke((Action)(() =>
            {
                lbState_value.Text = BLEstate_message;
            }));
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the components container when there is one, then lets the base form release
            // the controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out every control and wires their events. rbUSB.Checked is set before
        /// its CheckedChanged handler is attached, so no connection starts here; rbUseDirectCmd
        /// starts checked.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSollaBex));
            this.imgTransfer = new System.Windows.Forms.PictureBox();
            this.cbPortRS = new System.Windows.Forms.ComboBox();
            this.lbVersion = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.rbUSB = new System.Windows.Forms.RadioButton();
            this.rbRS = new System.Windows.Forms.RadioButton();
            this.gpConnections = new System.Windows.Forms.GroupBox();
            this.rbBLE = new System.Windows.Forms.RadioButton();
            this.lbUSBPort = new System.Windows.Forms.Label();
            this.lbBLEPort = new System.Windows.Forms.Label();
            this.bCreateVCP = new System.Windows.Forms.Button();
            this.bDeleteVCP = new System.Windows.Forms.Button();
            this.lbVCPName = new System.Windows.Forms.Label();
            this.lbVCPName2 = new System.Windows.Forms.Label();
            this.tbVCP = new System.Windows.Forms.TableLayoutPanel();
            this.tbRetroCmd = new System.Windows.Forms.TextBox();
            this.lbRetroCmd = new System.Windows.Forms.Label();
            this.lbRetroCmd_result = new System.Windows.Forms.Label();
            this.lbRetroCmdDataReceived = new System.Windows.Forms.Label();
            this.gpVCP = new System.Windows.Forms.GroupBox();
            this.bRetroCmdDisplay = new System.Windows.Forms.Button();
            this.lbInstrumentID = new System.Windows.Forms.Label();
            this.lbInstrumentIDValue = new System.Windows.Forms.Label();
            this.gpSendDirectCmd = new System.Windows.Forms.GroupBox();
            this.tbSendCmdDirectly = new System.Windows.Forms.TableLayoutPanel();
            this.tbInstruID = new System.Windows.Forms.TableLayoutPanel();
            this.lbState_title = new System.Windows.Forms.Label();
            this.lbState_value = new System.Windows.Forms.Label();
            this.tbRetroCmdChoice = new System.Windows.Forms.TableLayoutPanel();
            this.rbUseVCP = new System.Windows.Forms.RadioButton();
            this.rbUseDirectCmd = new System.Windows.Forms.RadioButton();
            this.layout_bottomInfos = new System.Windows.Forms.TableLayoutPanel();
            this.tbBLEState = new System.Windows.Forms.TableLayoutPanel();
            this.global_Layout = new System.Windows.Forms.TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.imgTransfer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.gpConnections.SuspendLayout();
            this.tbVCP.SuspendLayout();
            this.gpVCP.SuspendLayout();
            this.gpSendDirectCmd.SuspendLayout();
            this.tbSendCmdDirectly.SuspendLayout();
            this.tbInstruID.SuspendLayout();
            this.tbRetroCmdChoice.SuspendLayout();
            this.layout_bottomInfos.SuspendLayout();
            this.tbBLEState.SuspendLayout();
            this.global_Layout.SuspendLayout();
            this.SuspendLayout();
            // 
            // imgTransfer
            // 
            this.imgTransfer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.imgTransfer.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.imgTransfer.Image = global::SollaBex.Properties.Resources.rx_off;
            this.imgTransfer.Location = new System.Drawing.Point(206, 3);
            this.imgTransfer.Name = "imgTransfer";
            this.imgTransfer.Size = new System.Drawing.Size(38, 26);
            this.imgTransfer.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.imgTransfer.TabIndex = 32;
            this.imgTransfer.TabStop = false;
            // 
            // cbPortRS
            // 
            this.cbPortRS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbPortRS.FormattingEnabled = true;
            this.cbPortRS.Location = new System.Drawing.Point(101, 80);
            this.cbPortRS.Name = "cbPortRS";
            this.cbPortRS.Size = new System.Drawing.Size(72, 21);
            this.cbPortRS.TabIndex = 1;
            this.cbPortRS.SelectedIndexChanged += new System.EventHandler(this.cbPortRS_SelectedIndexChanged);
            // 
            // lbVersion
            // 
            this.lbVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbVersion.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lbVersion.Location = new System.Drawing.Point(38, 0);
            this.lbVersion.Name = "lbVersion";
            this.lbVersion.Size = new System.Drawing.Size(162, 32);
            this.lbVersion.TabIndex = 3;
            this.lbVersion.Text = "SollaBex v2.5";
            this.lbVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.InitialImage")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(35, 32);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 37;
            this.pictureBox1.TabStop = false;
            // 
            // rbUSB
            // 
            this.rbUSB.Appearance = System.Windows.Forms.Appearance.Button;
            this.rbUSB.AutoSize = true;
            this.rbUSB.Checked = true;
            this.rbUSB.Cursor = System.Windows.Forms.Cursors.Default;
            this.rbUSB.FlatAppearance.BorderSize = 3;
            this.rbUSB.FlatAppearance.CheckedBackColor = System.Drawing.Color.Transparent;
            this.rbUSB.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rbUSB.Location = new System.Drawing.Point(4, 18);
            this.rbUSB.Name = "rbUSB";
            this.rbUSB.Padding = new System.Windows.Forms.Padding(11, 0, 12, 0);
            this.rbUSB.Size = new System.Drawing.Size(72, 27);
            this.rbUSB.TabIndex = 0;
            this.rbUSB.TabStop = true;
            this.rbUSB.Text = "USB";
            this.rbUSB.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.rbUSB.UseVisualStyleBackColor = true;
            this.rbUSB.CheckedChanged += new System.EventHandler(this.rbUSB_CheckedChanged);
            // 
            // rbRS
            // 
            this.rbRS.Appearance = System.Windows.Forms.Appearance.Button;
            this.rbRS.AutoSize = true;
            this.rbRS.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rbRS.Location = new System.Drawing.Point(82, 18);
            this.rbRS.Name = "rbRS";
            this.rbRS.Size = new System.Drawing.Size(72, 27);
            this.rbRS.TabIndex = 1;
            this.rbRS.TabStop = true;
            this.rbRS.Text = "RS-232";
            this.rbRS.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.rbRS.UseVisualStyleBackColor = true;
            this.rbRS.CheckedChanged += new System.EventHandler(this.rbRS_CheckedChanged);
            // 
            // gpConnections
            // 
            this.gpConnections.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.gpConnections.Controls.Add(this.rbBLE);
            this.gpConnections.Controls.Add(this.rbRS);
            this.gpConnections.Controls.Add(this.rbUSB);
            this.gpConnections.Location = new System.Drawing.Point(19, 12);
            this.gpConnections.Name = "gpConnections";
            this.gpConnections.Size = new System.Drawing.Size(237, 56);
            this.gpConnections.TabIndex = 0;
            this.gpConnections.TabStop = false;
            this.gpConnections.Text = "Connection";
            // 
            // rbBLE
            // 
            this.rbBLE.Appearance = System.Windows.Forms.Appearance.Button;
            this.rbBLE.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("rbBLE.BackgroundImage")));
            this.rbBLE.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.rbBLE.Cursor = System.Windows.Forms.Cursors.Default;
            this.rbBLE.FlatAppearance.BorderSize = 3;
            this.rbBLE.FlatAppearance.CheckedBackColor = System.Drawing.Color.Transparent;
            this.rbBLE.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rbBLE.Location = new System.Drawing.Point(160, 18);
            this.rbBLE.Name = "rbBLE";
            this.rbBLE.Padding = new System.Windows.Forms.Padding(11, 0, 12, 0);
            this.rbBLE.Size = new System.Drawing.Size(72, 27);
            this.rbBLE.TabIndex = 2;
            this.rbBLE.TabStop = true;
            this.rbBLE.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.rbBLE.UseVisualStyleBackColor = true;
            this.rbBLE.CheckedChanged += new System.EventHandler(this.rbBLE_CheckedChanged);
            // 
            // lbUSBPort
            // 
            this.lbUSBPort.BackColor = System.Drawing.SystemColors.ControlLight;
            this.lbUSBPort.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbUSBPort.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lbUSBPort.Location = new System.Drawing.Point(23, 80);
            this.lbUSBPort.Name = "lbUSBPort";
            this.lbUSBPort.Size = new System.Drawing.Size(72, 21);
            this.lbUSBPort.TabIndex = 0;
            this.lbUSBPort.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbBLEPort
            // 
            this.lbBLEPort.BackColor = System.Drawing.SystemColors.ControlLight;
            this.lbBLEPort.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbBLEPort.Location = new System.Drawing.Point(179, 80);
            this.lbBLEPort.Name = "lbBLEPort";
            this.lbBLEPort.Size = new System.Drawing.Size(72, 21);
            this.lbBLEPort.TabIndex = 2;
            this.lbBLEPort.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // bCreateVCP
            // 
            this.bCreateVCP.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbVCP.SetColumnSpan(this.bCreateVCP, 2);
            this.bCreateVCP.Location = new System.Drawing.Point(3, 3);
            this.bCreateVCP.Name = "bCreateVCP";
            this.bCreateVCP.Size = new System.Drawing.Size(126, 25);
            this.bCreateVCP.TabIndex = 0;
            this.bCreateVCP.Text = "create ";
            this.bCreateVCP.UseVisualStyleBackColor = true;
            this.bCreateVCP.Click += new System.EventHandler(this.bCreateVCP_Click);
            // 
            // bDeleteVCP
            // 
            this.bDeleteVCP.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbVCP.SetColumnSpan(this.bDeleteVCP, 2);
            this.bDeleteVCP.Enabled = false;
            this.bDeleteVCP.Location = new System.Drawing.Point(137, 3);
            this.bDeleteVCP.Name = "bDeleteVCP";
            this.bDeleteVCP.Size = new System.Drawing.Size(97, 25);
            this.bDeleteVCP.TabIndex = 1;
            this.bDeleteVCP.Text = "delete";
            this.bDeleteVCP.UseVisualStyleBackColor = true;
            this.bDeleteVCP.Click += new System.EventHandler(this.bDeleteVCP_Click);
            // 
            // lbVCPName
            // 
            this.lbVCPName.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbVCP.SetColumnSpan(this.lbVCPName, 3);
            this.lbVCPName.Location = new System.Drawing.Point(3, 31);
            this.lbVCPName.Name = "lbVCPName";
            this.lbVCPName.Size = new System.Drawing.Size(156, 31);
            this.lbVCPName.TabIndex = 48;
            this.lbVCPName.Text = "Communication port:";
            this.lbVCPName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbVCPName2
            // 
            this.lbVCPName2.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbVCPName2.Location = new System.Drawing.Point(168, 31);
            this.lbVCPName2.Name = "lbVCPName2";
            this.lbVCPName2.Size = new System.Drawing.Size(67, 31);
            this.lbVCPName2.TabIndex = 49;
            this.lbVCPName2.Text = "none";
            this.lbVCPName2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tbVCP
            // 
            this.tbVCP.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbVCP.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tbVCP.ColumnCount = 4;
            this.tbVCP.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 43.47826F));
            this.tbVCP.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 13.04348F));
            this.tbVCP.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 13.04348F));
            this.tbVCP.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30.43478F));
            this.tbVCP.Controls.Add(this.lbVCPName2, 3, 1);
            this.tbVCP.Controls.Add(this.bCreateVCP, 0, 0);
            this.tbVCP.Controls.Add(this.lbVCPName, 0, 1);
            this.tbVCP.Controls.Add(this.bDeleteVCP, 2, 0);
            this.tbVCP.Location = new System.Drawing.Point(3, 16);
            this.tbVCP.Name = "tbVCP";
            this.tbVCP.RowCount = 2;
            this.tbVCP.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tbVCP.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tbVCP.Size = new System.Drawing.Size(238, 62);
            this.tbVCP.TabIndex = 53;
            // 
            // tbRetroCmd
            // 
            this.tbRetroCmd.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbRetroCmd.Location = new System.Drawing.Point(63, 5);
            this.tbRetroCmd.Name = "tbRetroCmd";
            this.tbRetroCmd.Size = new System.Drawing.Size(173, 20);
            this.tbRetroCmd.TabIndex = 0;
            this.tbRetroCmd.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbRetroCmd_KeyDown);
            // 
            // lbRetroCmd
            // 
            this.lbRetroCmd.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbRetroCmd.Location = new System.Drawing.Point(3, 0);
            this.lbRetroCmd.Name = "lbRetroCmd";
            this.lbRetroCmd.Size = new System.Drawing.Size(53, 31);
            this.lbRetroCmd.TabIndex = 52;
            this.lbRetroCmd.Text = "Cmd:";
            this.lbRetroCmd.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbRetroCmd_result
            // 
            this.lbRetroCmd_result.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbRetroCmd_result.Location = new System.Drawing.Point(3, 31);
            this.lbRetroCmd_result.Name = "lbRetroCmd_result";
            this.lbRetroCmd_result.Size = new System.Drawing.Size(53, 33);
            this.lbRetroCmd_result.TabIndex = 54;
            this.lbRetroCmd_result.Text = "Result:";
            this.lbRetroCmd_result.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbRetroCmdDataReceived
            // 
            this.lbRetroCmdDataReceived.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbRetroCmdDataReceived.Location = new System.Drawing.Point(63, 32);
            this.lbRetroCmdDataReceived.Name = "lbRetroCmdDataReceived";
            this.lbRetroCmdDataReceived.Size = new System.Drawing.Size(173, 31);
            this.lbRetroCmdDataReceived.TabIndex = 55;
            this.lbRetroCmdDataReceived.Text = "--";
            this.lbRetroCmdDataReceived.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // gpVCP
            // 
            this.gpVCP.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.gpVCP.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.gpVCP.Controls.Add(this.tbVCP);
            this.gpVCP.Location = new System.Drawing.Point(3, 151);
            this.gpVCP.Name = "gpVCP";
            this.gpVCP.Size = new System.Drawing.Size(247, 84);
            this.gpVCP.TabIndex = 5;
            this.gpVCP.TabStop = false;
            this.gpVCP.Text = "Virtual COM port";
            // 
            // bRetroCmdDisplay
            // 
            this.bRetroCmdDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.bRetroCmdDisplay.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.bRetroCmdDisplay.Location = new System.Drawing.Point(3, 77);
            this.bRetroCmdDisplay.Name = "bRetroCmdDisplay";
            this.bRetroCmdDisplay.Size = new System.Drawing.Size(247, 31);
            this.bRetroCmdDisplay.TabIndex = 3;
            this.bRetroCmdDisplay.Text = "Remote commands";
            this.bRetroCmdDisplay.UseVisualStyleBackColor = true;
            this.bRetroCmdDisplay.Click += new System.EventHandler(this.bRetroCmdDisplay_Click);
            this.bRetroCmdDisplay.KeyDown += new System.Windows.Forms.KeyEventHandler(this.bRetroCmdDisplay_KeyDown);
            this.bRetroCmdDisplay.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.bRetroCmdDisplay_PreviewKeyDown);
            // 
            // lbInstrumentID
            // 
            this.lbInstrumentID.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbInstrumentID.Location = new System.Drawing.Point(3, 5);
            this.lbInstrumentID.Name = "lbInstrumentID";
            this.lbInstrumentID.Size = new System.Drawing.Size(79, 21);
            this.lbInstrumentID.TabIndex = 61;
            this.lbInstrumentID.Text = "Instrument ID:";
            this.lbInstrumentID.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbInstrumentIDValue
            // 
            this.lbInstrumentIDValue.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbInstrumentIDValue.Location = new System.Drawing.Point(89, 5);
            this.lbInstrumentIDValue.Name = "lbInstrumentIDValue";
            this.lbInstrumentIDValue.Size = new System.Drawing.Size(153, 21);
            this.lbInstrumentIDValue.TabIndex = 62;
            this.lbInstrumentIDValue.Text = "No instrument connected";
            this.lbInstrumentIDValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // gpSendDirectCmd
            // 
            this.gpSendDirectCmd.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.gpSendDirectCmd.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.gpSendDirectCmd.Controls.Add(this.tbSendCmdDirectly);
            this.gpSendDirectCmd.Location = new System.Drawing.Point(3, 241);
            this.gpSendDirectCmd.Name = "gpSendDirectCmd";
            this.gpSendDirectCmd.Size = new System.Drawing.Size(247, 84);
            this.gpSendDirectCmd.TabIndex = 6;
            this.gpSendDirectCmd.TabStop = false;
            this.gpSendDirectCmd.Text = "Send commands directly";
            // 
            // tbSendCmdDirectly
            // 
            this.tbSendCmdDirectly.ColumnCount = 2;
            this.tbSendCmdDirectly.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tbSendCmdDirectly.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 75F));
            this.tbSendCmdDirectly.Controls.Add(this.lbRetroCmd, 0, 0);
            this.tbSendCmdDirectly.Controls.Add(this.tbRetroCmd, 1, 0);
            this.tbSendCmdDirectly.Controls.Add(this.lbRetroCmd_result, 0, 1);
            this.tbSendCmdDirectly.Controls.Add(this.lbRetroCmdDataReceived, 1, 1);
            this.tbSendCmdDirectly.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbSendCmdDirectly.Location = new System.Drawing.Point(3, 16);
            this.tbSendCmdDirectly.Name = "tbSendCmdDirectly";
            this.tbSendCmdDirectly.RowCount = 2;
            this.tbSendCmdDirectly.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tbSendCmdDirectly.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tbSendCmdDirectly.Size = new System.Drawing.Size(241, 65);
            this.tbSendCmdDirectly.TabIndex = 0;
            // 
            // tbInstruID
            // 
            this.tbInstruID.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbInstruID.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tbInstruID.ColumnCount = 2;
            this.tbInstruID.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 35F));
            this.tbInstruID.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 65F));
            this.tbInstruID.Controls.Add(this.lbInstrumentID, 0, 0);
            this.tbInstruID.Controls.Add(this.lbInstrumentIDValue, 1, 0);
            this.tbInstruID.Location = new System.Drawing.Point(3, 40);
            this.tbInstruID.Name = "tbInstruID";
            this.tbInstruID.RowCount = 1;
            this.tbInstruID.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tbInstruID.Size = new System.Drawing.Size(247, 31);
            this.tbInstruID.TabIndex = 66;
            // 
            // lbState_title
            // 
            this.lbState_title.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbState_title.Location = new System.Drawing.Point(3, 0);
            this.lbState_title.Name = "lbState_title";
            this.lbState_title.Size = new System.Drawing.Size(78, 31);
            this.lbState_title.TabIndex = 63;
            this.lbState_title.Text = "State:";
            this.lbState_title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbState_value
            // 
            this.lbState_value.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lbState_value.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbState_value.Location = new System.Drawing.Point(90, 0);
            this.lbState_value.Name = "lbState_value";
            this.lbState_value.Size = new System.Drawing.Size(152, 31);
            this.lbState_value.TabIndex = 64;
            this.lbState_value.Text = "Disconnected";
            this.lbState_value.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbRetroCmdChoice
            // 
            this.tbRetroCmdChoice.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbRetroCmdChoice.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tbRetroCmdChoice.ColumnCount = 2;
            this.tbRetroCmdChoice.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tbRetroCmdChoice.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tbRetroCmdChoice.Controls.Add(this.rbUseVCP, 0, 0);
            this.tbRetroCmdChoice.Controls.Add(this.rbUseDirectCmd, 1, 0);
            this.tbRetroCmdChoice.Location = new System.Drawing.Point(3, 114);
            this.tbRetroCmdChoice.Name = "tbRetroCmdChoice";
            this.tbRetroCmdChoice.RowCount = 1;
            this.tbRetroCmdChoice.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tbRetroCmdChoice.Size = new System.Drawing.Size(247, 31);
            this.tbRetroCmdChoice.TabIndex = 4;
            // 
            // rbUseVCP
            // 
            this.rbUseVCP.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.rbUseVCP.Location = new System.Drawing.Point(3, 5);
            this.rbUseVCP.Name = "rbUseVCP";
            this.rbUseVCP.Size = new System.Drawing.Size(116, 20);
            this.rbUseVCP.TabIndex = 0;
            this.rbUseVCP.Text = "Open COM port";
            this.rbUseVCP.UseVisualStyleBackColor = true;
            this.rbUseVCP.CheckedChanged += new System.EventHandler(this.rbUseVCP_CheckedChanged);
            // 
            // rbUseDirectCmd
            // 
            this.rbUseDirectCmd.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.rbUseDirectCmd.Checked = true;
            this.rbUseDirectCmd.Location = new System.Drawing.Point(125, 5);
            this.rbUseDirectCmd.Name = "rbUseDirectCmd";
            this.rbUseDirectCmd.Size = new System.Drawing.Size(116, 20);
            this.rbUseDirectCmd.TabIndex = 1;
            this.rbUseDirectCmd.TabStop = true;
            this.rbUseDirectCmd.Text = "Send direct cmd";
            this.rbUseDirectCmd.UseVisualStyleBackColor = true;
            // 
            // layout_bottomInfos
            // 
            this.layout_bottomInfos.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.layout_bottomInfos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.layout_bottomInfos.ColumnCount = 3;
            this.layout_bottomInfos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 14.19558F));
            this.layout_bottomInfos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 67.82334F));
            this.layout_bottomInfos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 17.66562F));
            this.layout_bottomInfos.Controls.Add(this.pictureBox1, 0, 0);
            this.layout_bottomInfos.Controls.Add(this.lbVersion, 1, 0);
            this.layout_bottomInfos.Controls.Add(this.imgTransfer, 2, 0);
            this.layout_bottomInfos.Location = new System.Drawing.Point(3, 331);
            this.layout_bottomInfos.Name = "layout_bottomInfos";
            this.layout_bottomInfos.RowCount = 1;
            this.layout_bottomInfos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.layout_bottomInfos.Size = new System.Drawing.Size(247, 32);
            this.layout_bottomInfos.TabIndex = 67;
            // 
            // tbBLEState
            // 
            this.tbBLEState.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbBLEState.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tbBLEState.ColumnCount = 2;
            this.tbBLEState.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 35F));
            this.tbBLEState.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 65F));
            this.tbBLEState.Controls.Add(this.lbState_title, 0, 0);
            this.tbBLEState.Controls.Add(this.lbState_value, 1, 0);
            this.tbBLEState.Location = new System.Drawing.Point(3, 3);
            this.tbBLEState.Name = "tbBLEState";
            this.tbBLEState.RowCount = 1;
            this.tbBLEState.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tbBLEState.Size = new System.Drawing.Size(247, 31);
            this.tbBLEState.TabIndex = 68;
            // 
            // global_Layout
            // 
            this.global_Layout.AutoSize = true;
            this.global_Layout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.global_Layout.ColumnCount = 1;
            this.global_Layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.global_Layout.Controls.Add(this.bRetroCmdDisplay, 0, 2);
            this.global_Layout.Controls.Add(this.gpSendDirectCmd, 0, 5);
            this.global_Layout.Controls.Add(this.layout_bottomInfos, 0, 7);
            this.global_Layout.Controls.Add(this.tbBLEState, 0, 0);
            this.global_Layout.Controls.Add(this.tbRetroCmdChoice, 0, 3);
            this.global_Layout.Controls.Add(this.tbInstruID, 0, 1);
            this.global_Layout.Controls.Add(this.gpVCP, 0, 4);
            this.global_Layout.Location = new System.Drawing.Point(12, 110);
            this.global_Layout.Name = "global_Layout";
            this.global_Layout.RowCount = 8;
            this.global_Layout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.global_Layout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.global_Layout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.global_Layout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.global_Layout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.global_Layout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.global_Layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.global_Layout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.global_Layout.Size = new System.Drawing.Size(253, 366);
            this.global_Layout.TabIndex = 71;
            // 
            // frmSollaBex
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new System.Drawing.Size(278, 480);
            this.Controls.Add(this.global_Layout);
            this.Controls.Add(this.cbPortRS);
            this.Controls.Add(this.gpConnections);
            this.Controls.Add(this.lbUSBPort);
            this.Controls.Add(this.lbBLEPort);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "frmSollaBex";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmSollaBex_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.imgTransfer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.gpConnections.ResumeLayout(false);
            this.gpConnections.PerformLayout();
            this.tbVCP.ResumeLayout(false);
            this.gpVCP.ResumeLayout(false);
            this.gpSendDirectCmd.ResumeLayout(false);
            this.tbSendCmdDirectly.ResumeLayout(false);
            this.tbSendCmdDirectly.PerformLayout();
            this.tbInstruID.ResumeLayout(false);
            this.tbRetroCmdChoice.ResumeLayout(false);
            this.layout_bottomInfos.ResumeLayout(false);
            this.tbBLEState.ResumeLayout(false);
            this.global_Layout.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
