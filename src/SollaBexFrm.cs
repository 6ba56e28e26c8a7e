/*
 * Runs a window that takes measurement lines from an instrument over one of three links and passes
 * them on to whichever application has the foreground. The links are a USB serial port, an RS-232
 * serial port, and a Bluetooth LE dongle driven through BleManager. Serial lines arrive in
 * CurrentPort_DataReceived and BLE values in BleNewValue; both hand text to EnqueueDataForTx,
 * which fills a static queue under queueMutex and starts pasteTimer. Each tick of that timer runs
 * CheckIfDataToPaste, which drains the queue and marshals PasteData to the UI thread, where the
 * lines are pasted or typed through the clipboard and SendKeys. A radio-button choice goes through
 * UpdateCommunication, which closes the old link before it picks, opens and saves the new one.
 * Port, timer, USB-watcher and BLE-manager callbacks arrive on other threads, so they share the
 * boolean state fields and reach controls through BeginInvoke or Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Timers.Timer;
using SollaBex.Properties;

namespace SollaBex;

public class SollaBexFrm : Form
{
    /// <summary>
    /// Raises DeviceInserted and DeviceRemoved with a COM port name and a link type; the two
    /// handlers keep the names of usbPort and blePort in step with the hardware.
    /// </summary>
    private readonly UsbCom usbManager;
    /// <summary>
    /// Set in OpenPort once the USB port is open, and cleared when the USB port object is dropped
    /// on removal; DisconnectAll closes usbPort only while this is true.
    /// </summary>
    private bool usbCommunicationOK = false;
    /// <summary>
    /// Set after the RS port opens and the ID query is written; DisconnectAll and
    /// UsbPort_UsbDeviceRemoved only touch the RS side while it is true.
    /// </summary>
    private bool isSerialComOpened = false;
    /// <summary>
    /// Set by BleDongleFinished when the dongle port opens or the dongle test passes, and cleared
    /// on a confirmed close or on dongle removal; BleTryToConnect returns at once while it is
    /// false.
    /// </summary>
    private bool bleDongleCommunicationOK = false;
    /// <summary>
    /// True from Ble_DeviceConnected until Ble_RemoteDeviceDisconnected or dongle removal;
    /// BleTryToConnect only starts a scan while it is false, and the bond toggle only sends a bond
    /// request while it is true.
    /// </summary>
    private bool bleCommunicationOK = false;
    /// <summary>
    /// Latch so that EnqueueDataForTx switches the receive picture on only once per burst;
    /// OnLedTimerTimeout clears it when it switches the picture off.
    /// </summary>
    private bool greenLedDisplayed = false;
    /// <summary>
    /// Latch so that pasteTimer is started only once per burst; CheckIfDataToPaste clears it when
    /// it finds the queue empty and stops the timer.
    /// </summary>
    private bool dataTimerStarted = false;
    /// <summary>
    /// Written under pasteMutex and true for the whole run of PasteData; while it is set,
    /// CheckIfDataToPaste leaves the queue alone, so new lines build up into the next batch instead
    /// of being pasted in the middle of one.
    /// </summary>
    private bool pasting = false;


    /// <summary>
    /// While true, CbPortRS_SelectedIndexChanged does nothing. SetRsIndex clears it before it picks
    /// an index, so only selection changes raised while the RS list is cleared and refilled are
    /// ignored.
    /// </summary>
    private bool onlyRefreshList = false;
    /// <summary>
    /// When true, PasteData only shows incoming text in the command result label and pastes
    /// nothing, and BleNewValue keeps the surrounding NUL, space and line-end characters.
    /// </summary>
    private bool retroCmdMode = false;
    /// <summary>
    /// Inside the command mode, decides whether PasteData writes the reply into the result label;
    /// the virtual-port choice clears it.
    /// </summary>
    private bool directRetroCmdEnabled = false;
    /// <summary>
    /// Set at the start of closing so that a BLE disconnect event raised during shutdown does not
    /// start a new scan.
    /// </summary>
    private bool frmClosing = false;
    /// <summary>
    /// True between a suspend and the next resume notice; it keeps Ble_RemoteDeviceDisconnected
    /// from scanning again while the PC goes to sleep.
    /// </summary>
    private bool systemEnteringSleepMode = false;
    /// <summary>
    /// Set just before "ID?" is written on the RS port, so the next RS line is shown as the
    /// instrument ID by CheckRsData instead of being pasted.
    /// </summary>
    private bool serialPortAskId = false;

    /// <summary>
    /// Starts true, goes false once the dongle port is reported open and back to true on a
    /// confirmed close; SollaBexFrm_FormClosing polls it.
    /// </summary>
    private bool blePortClosed = true;
    /// <summary>
    /// With the next field, records which padlock picture is shown; BleChangeBondingState and
    /// Ble_ShowLockDeleteImage each leave at most one of the two true.
    /// </summary>
    private bool lockedImageDisplayed = false;
    private bool lockedWithRedcrossImageDisplayed = false;
    /// <summary>
    /// Last bonding state received through BondsUpdate; ToggleBondPb_OnClick chooses between
    /// starting a bond and erasing bonds from it.
    /// </summary>
    private bool isModuleBonded = false;
    /// <summary>
    /// Set when the user asks for a bond; the next mouse enter or leave on the padlock only clears
    /// it and skips one picture swap.
    /// </summary>
    private bool userStartEncryption = false;
    /// <summary>
    /// Set when a MAC command is sent over BLE; the next BleNewValue turns that reply into hex text
    /// and clears the flag.
    /// </summary>
    private bool formatMacAddress = false;
   


    /// <summary>
    /// Built once in the constructor and reused, so only its PortName changes between RS sessions.
    /// </summary>
    private readonly SerialPort rsPort;
    /// <summary>
    /// Replaced with a new instance by CreateUsbPort on each USB open, and set to null when its
    /// device is removed while it is not the current port.
    /// </summary>
    private SerialPort usbPort;
    /// <summary>
    /// Replaced by CreateBlePort on each BLE open and handed to bleManager, which opens and closes
    /// it.
    /// </summary>
    private SerialPort blePort;
    /// <summary>
    /// The port that OpenCurrentPort, CloseCurrentPort and CurrentPort_DataReceived work on;
    /// OpenPort reassigns it only for the USB and RS links.
    /// </summary>
    private SerialPort currentPort;


    /// <summary>
    /// Single settings window; its FormClosed handler nulls this field, so the next click builds a
    /// new one.
    /// </summary>
    private SettingsForm settingsForm;

    /// <summary>
    /// Its events are wired in the constructor and may arrive on other threads, which is why the
    /// handlers below marshal every control change.
    /// </summary>
    private readonly BleManager bleManager;

    /// <summary>
    /// These are System.Timers timers without a synchronizing object, so each Elapsed handler runs
    /// on a pool thread and must marshal UI work.
    /// </summary>
    private readonly Timer ledTimer;
    private readonly Timer pasteTimer;
    private readonly Timer waitingTimer;
    private readonly Timer displayTamponTimer;

    /// <summary>
    /// Last value received over BLE, after trimming and the optional MAC formatting in BleNewValue.
    /// </summary>
    private string metrologyValue="";
    /// <summary>
    /// Base text that DisplayLabelBleState animates with dots; set before waitingTimer is started.
    /// </summary>
    private string waitingBaseMessage="";

    /// <summary>
    /// ledTimer is one-shot and restarted on every enqueue, so the receive picture goes off 400 ms
    /// after the last line arrives.
    /// </summary>
    private const int ledTimerInterval = 400;
    /// <summary>
    /// Gap between paste batches; the timer is first built with 350 / 23, which is 15 ms in integer
    /// division, and PasteData sets it back to 350 ms.
    /// </summary>
    private const int pastingTimerInterval = 350;
    /// <summary>
    /// Each tick adds one dot; a full cycle of four frames takes 4 × 330 = 1320 ms.
    /// </summary>
    private const int waitingLabelRefreshInterval = 330;
    /// <summary>
    /// Upper bound in milliseconds for each busy-wait loop in DisconnectBle and
    /// SollaBexFrm_FormClosing.
    /// </summary>
    private const int responseTimeout = 6000;

    /// <summary>
    /// Lines waiting to be pasted, each ending in "\r\n"; every read or write goes through
    /// queueMutex because port, BLE and timer threads all touch it.
    /// </summary>
    private static readonly Queue<string> valuesQueue = new();
    private static readonly Mutex queueMutex = new();
    /// <summary>
    /// Guards the pasting flag between PasteData and the queue check.
    /// </summary>
    private static readonly Mutex pasteMutex = new();

    /// <summary>
    /// Number of instrument ID retries made; reset on self-identification and after giving up at
    /// 10.
    /// </summary>
    private ushort askingIdCounter = 0;
    /// <summary>
    /// Dot count for the state label, kept in the range 0 to 3 by DisplayLabelBleState.
    /// </summary>
    private int dotCounter = 0;
    /// <summary>
    /// Holds the enum's default until UpdateCommunication sets it, and decides how every open, read
    /// and display method behaves.
    /// </summary>
    private CommunicationType currentCommunication;
    /// <summary>
    /// Used as the RS port's NewLine, so ReadLine splits RS data at CR, and appended to every
    /// command sent.
    /// </summary>
    private const char CARRIAGE_RETURN = '\r';


    public SollaBexFrm()
    {
        InitializeComponent();
        Text = "SollaBex";
        //setup usb communication 
        usbManager = new UsbCom();
        // Handlers are attached before the scan is started in FrmSollaBex_Shown, so no insert or
        // removal notice is lost.
        usbManager.DeviceInserted += UsbPort_UsbDeviceInserted;
        usbManager.DeviceRemoved += UsbPort_UsbDeviceRemoved;
        CreateUsbPort();
        // An empty name leaves the port's default name, but currentPort is not null from here on,
        // which the removal and close handlers rely on.
        SetCurrentPort(usbPort, "");
        //serial port setup
        rsPort = new SerialPort
        {
            BaudRate = 4800,
            Parity = Parity.Even,
            DataBits = 7,
            StopBits = StopBits.One,
            Handshake = Handshake.None,
            NewLine = CARRIAGE_RETURN.ToString(),
            ReadTimeout = 2000,
            WriteTimeout = 300,
            RtsEnable = true,
            DtrEnable = true
        };
        //ble port setup
        CreateBlePort();

        bleManager = new BleManager();
        //configure machine
        bleManager.BleInitialize();
        // When the dongle is configured, BleTryToConnect starts scanning, provided the dongle has
        // already been marked as working.
        bleManager.ConfigureDongleFinished += BleTryToConnect;
        // A wrong dongle version only stops the state animation and shows the text; no port is
        // closed.
        bleManager.BadDongleVersion += delegate { StopStateMessage("Bad dongle version"); };
        bleManager.BleDongleFailure += BleDongleFailure;
        bleManager.BleDongleFinished += BleDongleFinished;
        bleManager.NewValue += BleNewValue;
        bleManager.ConnectedEvent += Ble_DeviceConnected;
        bleManager.DisconnectedEvent += Ble_RemoteDeviceDisconnected;
        bleManager.MetrologyServiceFound += Ble_ConnectableAddressFound;
        bleManager.TdtSelfIdentified += Ble_SelfIdentifyingDone;
        bleManager.AskingInstrumentIdTimeout += Ble_InstrumentIdTimeout;
        bleManager.DongleBadState += Ble_DongleIsInBadState;
        bleManager.FirmwareVersionReady += BleUpdateDongleVersion;
        bleManager.NewInstrumentConnected += Ble_UpdateConnection;
        bleManager.CancelBondsOnModuleIbiv += Ble_TellUserToCancelBonds;
        bleManager.BondsUpdate += BleChangeBondingState;
        bleManager.DisplayPadlock += Ble_ShowPadlock;
        bleManager.DiscoveringServices += Ble_ServiceDiscoveryStarted;

        // detect pc sleep mode
        SystemEvents.PowerModeChanged += OnPowerChange;
        //prepare gui
        Shown += FrmSollaBex_Shown;

        Icon = Resources.app;
        //serial port 
        rbUSB.BackColor = Color.LightGray;
        // All three link buttons start grey; ChangeButtonsColor turns the active one green once
        // its port is open.
        rbRS.BackColor = Color.LightGray;
        rbBLE.BackColor = Color.LightGray;


        lbBLEPort.Visible = false;
        cbPortRS.Visible = false;
        lbUSBPort.Visible = false;

        bleStateTlp.Visible = false;
        tbInstruID.Visible = false;
        bRetroCmdDisplay.Visible = false;

        tbRetroCmdChoice.Visible = false;
        gpVCP.Visible = false;
        gpSendDirectCmd.Visible = false;

        bRetroCmdDisplay.Enabled = false;
        pbDeleteBond.Enabled = false;

        // The designer checks rbUSB; clearing all three means the choice made in FrmSollaBex_Shown
        // is a real change and raises CheckedChanged.
        rbUSB.Checked = false;
        rbRS.Checked = false;
        rbBLE.Checked = false;

        cbPortRS.SelectedIndexChanged += CbPortRS_SelectedIndexChanged;
        // All three buttons share one handler, which reacts only to the button that became
        // checked.
        rbUSB.CheckedChanged += CommunicationRb_CheckedChanged;
        rbRS.CheckedChanged += CommunicationRb_CheckedChanged;
        rbBLE.CheckedChanged += CommunicationRb_CheckedChanged;

        // set events for VCP
        bCreateVCP.Click += CreateVcpBtn_OnClick;
        bDeleteVCP.Click += DeleteVcpBtn_OnClick;

        // set events fore retro command  
        tbRetroCmd.KeyDown += RetroCmdTb_KeyDown;
        bRetroCmdDisplay.Click += RetroCmdDisplayBtn_OnClick;
        bRetroCmdDisplay.KeyDown += RetroCmdDisplayBtn_KeyDown;
        bRetroCmdDisplay.PreviewKeyDown += RetroCmdDisplayBtn_PreviewKeyDown;
        // Switches between the virtual-port group and the direct command group and sets
        // directRetroCmdEnabled to match.
        rbUseVCP.CheckedChanged += UseVcpRb_CheckedChanged;
     
        // set events fore ble bonding  
        pbDeleteBond.Click += ToggleBondPb_OnClick;
        // Entering and leaving the padlock both run the same check, which swaps between the plain
        // lock and the lock with a cross.
        pbDeleteBond.MouseEnter += Ble_CheckWhichImageToDisplay;
        pbDeleteBond.MouseLeave += Ble_CheckWhichImageToDisplay;

        //settings
        settingsBtn.Click += SettingsBtn_OnClick;
        FormClosing += SollaBexFrm_FormClosing;
        Load += SollaBexFrm_Load;
        
        // One-shot, so the picture is turned off once per quiet period and not on a fixed beat.
        ledTimer = new Timer(ledTimerInterval);
        ledTimer.Elapsed += OnLedTimerTimeout;
        ledTimer.AutoReset = false;

        // Repeating; the first tick after a burst comes after 15 ms, and later ticks use the 350
        // ms set by PasteData.
        pasteTimer = new Timer(pastingTimerInterval/ 23);
        pasteTimer.Elapsed += CheckIfDataToPaste;
        pasteTimer.AutoReset = true;

        waitingTimer = new Timer(waitingLabelRefreshInterval);
        waitingTimer.Elapsed += DisplayLabelBleState;
        waitingTimer.AutoReset = true;

        // One-shot, started when the dongle goes away, to replace the state text a second later.
        displayTamponTimer = new Timer(1000);
        displayTamponTimer.Elapsed += DisplayMessage;
        displayTamponTimer.AutoReset = false;

        ToolTip tooltip = new ToolTip();
        tooltip.AutoPopDelay = 5000;
        tooltip.InitialDelay = 500;
        tooltip.ReshowDelay = 1000;
        tooltip.SetToolTip(lbVersion, "Standard version");

        Refresh();
    }

    private void SollaBexFrm_Load(object sender, EventArgs e)
    {
        Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        string configName = "";

        lbVersion.Text = $"SollaBex {configName} v{ver.Major}.{ver.Minor}";
    }

    private void FrmSollaBex_Shown(object sender, EventArgs e)
    {
        // Device scanning starts only once the window is shown, so the inserted handlers can
        // marshal to a window that has a handle.
        usbManager.StartScanForModule();
        byte lastMode = Settings.Default.LastMode;
        // Restores the last saved link; any stored value other than RS or BT, including USB, falls
        // back to USB.
        switch (lastMode)
        {
            case (byte)CommunicationType.RS:
                rbRS.Select();
                break;
            case (byte)CommunicationType.BT:
                rbBLE.Select();
                break;

            default:
                rbUSB.Select();
                break;
        }
    }

    private void SetCurrentPort(SerialPort port, string portName)
    {
        currentPort = port;
        // A blank name keeps whatever name the port already has.
        if (!string.IsNullOrWhiteSpace(portName)) currentPort.PortName = portName;
    }

    private void CreateUsbPort()
    {
        // A new 115200 baud, 8-bit, no-parity port with 300 ms read and write timeouts; the caller
        // must set PortName before opening.
        usbPort = new SerialPort
        {
            BaudRate = 115200,
            DataBits = 8,
            Parity = Parity.None,
            ReadTimeout = 300,
            WriteTimeout = 300,
            Encoding = Encoding.UTF8
        };
    }

    private void UsbPort_UsbDeviceInserted(string comPort, CommunicationType type)
    {
        if (type == CommunicationType.BT)
        {
            if (blePort == null) CreateBlePort();

            // SerialPort refuses a new PortName while open, so an open port keeps its name and
            // only the label shows the new one.
            if (!blePort.IsOpen) blePort.PortName = comPort;
            BeginInvoke(new Action(() => { lbBLEPort.Text = comPort; }));

            // If BLE is the active link, the whole switch is run again so the new dongle port is
            // opened.
            if (currentCommunication == CommunicationType.BT) UpdateCommunication(nameof(rbBLE));
        }
        else if (type == CommunicationType.USB)
        {
            if (usbPort == null) CreateUsbPort();

            if (!usbPort.IsOpen) usbPort.PortName = comPort;
            BeginInvoke(new Action(() => { lbUSBPort.Text = comPort; }));

            // Same for USB: the active link is reopened on the newly found port.
            if (currentCommunication == CommunicationType.USB) UpdateCommunication(nameof(rbUSB));
        }
    }

    private void UsbPort_UsbDeviceRemoved(string comPort, CommunicationType type)
    {
        // The port object is forgotten only when it is not the current port; the current port
        // object is kept and closed below.
        if (comPort != currentPort.PortName)
        {
            if (type == CommunicationType.BT)
            {
                // Setting blePort to null makes the next insert build a new BLE port.
                if (comPort == blePort.PortName) blePort = null;
            }
            else if (type == CommunicationType.USB && comPort == usbPort.PortName)
            {
                usbPort = null;
                usbCommunicationOK = false;
            }
        }

        // On any USB removal the current port is unsubscribed and closed, and a second close is
        // tried if unsubscribing throws.
        if (type == CommunicationType.USB)
        {
            BeginInvoke(new Action(() => { lbUSBPort.Text = ""; }));
            try
            {
                currentPort.DataReceived -= CurrentPort_DataReceived;

                if (currentPort.IsOpen) currentPort.Close();
            }
            catch (Exception)
            {
                if (currentPort.IsOpen) currentPort.Close();
            }
        }
        else if (type == CommunicationType.BT)
        {
            // The manager is told first, then the local BLE flags, labels and padlock are reset.
            bleManager.BleDongleRemoved();
            BleDongleDisconnected();
        }

        // If RS is in use and its chosen port still exists, only the list is rebuilt; if the port
        // has gone, every link is shut down.
        if (isSerialComOpened && cbPortRS.SelectedItem != null)
        {
            if (SerialPort.GetPortNames().Contains(cbPortRS.SelectedItem.ToString()))
            {
                // Set before the rebuild so that clearing the list does not reopen the RS port.
                onlyRefreshList = true;
                UpdateLabelsAndCombobox();
            }
            else
            {
                DisconnectAll();
            }
        }
    }

    private void UpdateLabelsAndCombobox()
    {
        // USB and BT only show their port name; the RS branch, also used when no link is set,
        // rebuilds the port list.
        if (currentCommunication == CommunicationType.USB)
        {
            BeginInvoke(new Action(() => { lbUSBPort.Text = usbPort.PortName; }));
        }
        else if (currentCommunication == CommunicationType.BT)
        {
            BeginInvoke(new Action(() => { lbBLEPort.Text = blePort.PortName; }));
        }
        else
        {
            cbPortRS.Items.Clear();

            // Keeps COM names not claimed by a USB or BT entry in Device.Devices, not equal to the
            // virtual-port label and not already listed; with COM3, COM5 and COM7 where COM5 is
            // the USB device, the list becomes COM3 and COM7.
            var ports = SerialPort.GetPortNames();
            foreach (var port in ports)
            {
                if (!port.StartsWith("COM")) continue;

                var dev = Device.Devices.FirstOrDefault(d => d.Port.Equals(port));
                if (dev != null && (dev.Communication == CommunicationType.USB ||
                                    dev.Communication == CommunicationType.BT)) continue;
                if (port != lbVCPName2.Text && !cbPortRS.Items.Contains(port)) cbPortRS.Items.Add(port);
            }

            // Choosing the index may raise SelectedIndexChanged, which opens the RS port.
            SetRsIndex();
        }
    }

    private void OnPowerChange(object s, PowerModeChangedEventArgs e)
    {
        // On resume only the current port object is reopened, without the RS ID query or a BLE
        // restart; on suspend every link is shut down with the sleep flag set so no scan restarts.
        switch (e.Mode)
        {
            case PowerModes.Resume:
                systemEnteringSleepMode = false;
                OpenCurrentPort();
                break;

            case PowerModes.Suspend:
                systemEnteringSleepMode = true;
                DisconnectAll();
                break;
        }
    }

    private void OpenCurrentPort()
    {
        try
        {
            // Closing first also unsubscribes DataReceived, so subscribing again in the finally
            // block does not add a second handler.
            CloseCurrentPort();
            currentPort.Open();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Failures to open are swallowed; the read handler is attached only if the port really
            // opened, and the button colour shows the outcome.
            if (currentPort.IsOpen) currentPort.DataReceived += CurrentPort_DataReceived;

            ChangeButtonsColor();
        }
    }

    private void OpenPort()
    {
        try
        {
            // The old port is closed and unsubscribed before any new port object is made.
            CloseCurrentPort();
            if (currentCommunication == CommunicationType.BT)
            {
                // For BLE a new port is given to bleManager, which opens it; the result comes back
                // later through BleDongleFinished, so nothing is subscribed here.
                CreateBlePort();
                blePort.PortName = Device.GetPort(CommunicationType.BT);
                bleManager.SetPort(blePort);
                bleManager.BleAllowProcedureAgain();
                // Starts the dot animation; StopStateMessage or Ble_UpdateConnection stops it.
                waitingBaseMessage = "dongle connection";
                waitingTimer.Start();
                bleManager.TryOpenPort();
            }

            else
            {
                if (currentCommunication == CommunicationType.USB)
                {
                    // USB gets a new port on the name Device reports; RS reuses rsPort with the
                    // name chosen in the list.
                    CreateUsbPort();
                    usbPort.PortName = Device.GetPort(CommunicationType.USB);
                    currentPort = usbPort;
                }
                else if (currentCommunication == CommunicationType.RS)
                {
                    currentPort = rsPort;
                }

                // Open errors are caught below and the finally block still runs with the port
                // closed.
                currentPort.Open();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // BLE is left out because its data comes through bleManager events and not through
            // DataReceived.
            if (currentPort.IsOpen && currentCommunication != CommunicationType.BT)
            {
                currentPort.DataReceived += CurrentPort_DataReceived;

                if (currentCommunication == CommunicationType.USB)
                {
                    usbCommunicationOK = true;
                }
                else if (currentCommunication == CommunicationType.RS)
                {
                    // The flag is set before the write because the reply can arrive on the port
                    // thread before the next line runs.
                    serialPortAskId = true;
                    SerialPort_SendData("ID?" + CARRIAGE_RETURN);
                    isSerialComOpened = true;
                }
            }

            ChangeButtonsColor();
        }
    }

    private void CloseCurrentPort()
    {
        try
        {
            if (currentPort.IsOpen)
            {
                // Unread input is dropped so stale bytes are not read after the next open; errors
                // while closing are ignored.
                if (currentPort.BytesToRead > 0) currentPort.DiscardInBuffer();

                currentPort.Close();
                currentPort.DataReceived -= CurrentPort_DataReceived;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the button of the active link can turn green, and only while currentPort is open; with
    /// no link set all three are grey.
    /// </summary>
    private void ChangeButtonsColor()
    {
        if (currentCommunication == CommunicationType.USB)
            BeginInvoke(new Action(() =>
            {
                rbUSB.BackColor = currentPort.IsOpen ? Color.LightGreen : Color.LightGray;

                rbRS.BackColor = Color.LightGray;

                rbBLE.BackColor = Color.LightGray;
            }));
        else if (currentCommunication == CommunicationType.RS)
            BeginInvoke(new Action(() =>
            {
                rbUSB.BackColor = Color.LightGray;

                rbRS.BackColor = currentPort.IsOpen ? Color.LightGreen : Color.LightGray;

                rbBLE.BackColor = Color.LightGray;
            }));
        else if (currentCommunication == CommunicationType.BT)
        {
            BeginInvoke((Action)(() =>
            {
                rbUSB.BackColor = Color.LightGray;
                rbRS.BackColor = Color.LightGray;
                rbBLE.BackColor = currentPort.IsOpen ? Color.LightGreen : Color.LightGray;
            }));
        }
        else
            BeginInvoke(new Action(() =>
            {
                rbUSB.BackColor = Color.LightGray;

                rbRS.BackColor = Color.LightGray;

                rbBLE.BackColor = Color.LightGray;
            }));
    }

    private string? CheckRsData(string data)
    {
        // Trims NUL, space, CR and LF at both ends and then removes every inner space, so " 12 .5
        // \r" becomes "12.5".
        var rSdata = data.Trim('\0', ' ', '\r', '\n');
        var rsDataList = rSdata.ToList();
        rsDataList.RemoveAll(c => c == ' ');
        rSdata = new string(rsDataList.ToArray());
        // While an ID answer is expected, the line becomes the ID label ("ERR" shows "unknown
        // ID"), the RS button turns green, the buttons are re-enabled and an empty string is
        // returned, so nothing is queued.
        if (serialPortAskId)
        {
            if (rSdata.Equals("ERR"))
                BeginInvoke(new Action(() => { instrumentIdValueLbl.Text = "unknown ID"; }));
            else
                BeginInvoke(new Action(() => { instrumentIdValueLbl.Text = rSdata; }));
            serialPortAskId = false;
            BeginInvoke(new Action(() => { rbRS.BackColor = Color.LightGreen;
                ReEnableButtons();}));
            return string.Empty;
        }

        return rSdata;
    }

    private void Disconnect(SerialPort? port, CommunicationType communication)
    {
        try
        {
            // For BLE the manager is asked to close first, then the handler is removed and the
            // port closed.
            if (communication == CommunicationType.BT)
            {
                bleManager.TryClosingPort();
            }

            port.DataReceived -= CurrentPort_DataReceived;
            if (port.IsOpen) port.Close();
        }
        catch (Exception)
        {
            if (port.IsOpen) port.Close();
        }
        // After an RS disconnect the ID label is reset and the port list rebuilt on the UI thread.
        if (communication == CommunicationType.RS)
        {
            BeginInvoke(new Action(() =>
            {
                instrumentIdValueLbl.Text = "no instrument connected";
                ReEnableButtons();
                UpdateLabelsAndCombobox();
            }));

        }

        ChangeButtonsColor();
    }

    private void DisconnectAll()
    {
        // Waiting lines are dropped first so nothing from the old link is pasted after the
        // disconnect.
        queueMutex.WaitOne();
        valuesQueue.Clear();
        queueMutex.ReleaseMutex();

        if (usbCommunicationOK) Disconnect(usbPort, CommunicationType.USB);
        if (isSerialComOpened) Disconnect(rsPort, CommunicationType.RS);
        // DisconnectBle blocks this thread for up to two waits of 6000 ms, so up to about 12 s,
        // before the labels are reset.
        if (bleDongleCommunicationOK)
        {
            DisconnectBle();
            BeginInvoke(new Action(() =>
            {
                rbBLE.BackColor = Color.LightGray;
                instrumentIdValueLbl.Text = "no instrument connected";
            }));
            
            StopStateMessage("disconnected");
        }
    }

    private void CreateBlePort()
    {
        // 115200 baud, 8 data bits, no parity, one stop bit, with one-second timeouts; a new
        // instance is made on each BLE open.
        blePort = new SerialPort
        {
            BaudRate = 115200,
            Parity = Parity.None,
            DataBits = 8,
            StopBits = StopBits.One,
            Handshake = Handshake.None,
            Encoding = Encoding.UTF8,
            ReadTimeout = 1000,
            WriteTimeout = 1000
        };
        // Serial error events arrive on the port's event thread and each one shows a message box.
        blePort.ErrorReceived += BlePort_ErrorCaught;
    }

    private void BlePort_ErrorCaught(object sender, SerialErrorReceivedEventArgs e)
    {
        MessageBox.Show("An error was received from the Bluetooth port. Error type = " + e.EventType);
    }

    private void Ble_ServiceDiscoveryStarted(object sender, EventArgs e)
    {
        waitingBaseMessage = "discovering services";
        // The timer start is marshalled to the UI thread, and the label then shows "discovering
        // services" with dots.
        BeginInvoke(new Action(() => { waitingTimer.Start(); }));
    }

    private void BleDongleFinished(CriticalAction action)
    {
        switch (action)
        {
            case CriticalAction.OpenPort:
                // An open is only counted when the port really reports open; a passed dongle test
                // marks the dongle as working on its own.
                if (blePort.IsOpen)
                {
                    blePortClosed = false;
                    bleDongleCommunicationOK = true;
                }

                break;

            case CriticalAction.ConfigureBle:
                break;

            case CriticalAction.TestDongle:
                bleDongleCommunicationOK = true;
                break;

            case CriticalAction.ClosePort:
                // This confirmed close is what SollaBexFrm_FormClosing waits for.
                blePortClosed = true;
                bleDongleCommunicationOK = false;
                break;
        }
    }

    private void DisplayLabelBleState(object source, ElapsedEventArgs e)
    {
        var message = waitingBaseMessage;
        // dotCounter runs 0, 1, 2, 3 and is reset at 4 before use, giving "", " .", " . ." and " .
        // . ." in turn.
        if (dotCounter > 3) dotCounter = 0;
        for (var i = 0; i < dotCounter; i++)
        {
            message += " .";
        }

        dotCounter++;
        BeginInvoke(new Action(() => { lbState_value.Text = message; }));
    }

    private void BleDongleFailure(CriticalAction failedAction)
    {
        var message = string.Empty;


        // Each failed step has its own message; any other value shows an empty message box.
        if (failedAction == CriticalAction.TestDongle)
            message = "The BLE port takes too long for opening. Reconnect it and retry." +
                      "If problem persists, contact support. Potential bad dongle version.";
        else if (failedAction == CriticalAction.OpenPort)
            message = "The dongle BLE doesn't respond correctly. Reconnect it and retry. " +
                      "If problem persists, contact support.";
        else if (failedAction == CriticalAction.ClosePort)
            message = "The BLE port didn't close correctly. The dongle may be stuck." +
                      "Try to plug it again. If problem persists, the dongle should be changed.";
        else if (failedAction == CriticalAction.ConfigureBle)
            message = "The BLE port cannot be configured correctly. " +
                      "Reconnect it and retry. If problem persists, contact support.";

        MessageBox.Show(message, "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private void BleUpdateDongleVersion(object? sender, EventArgs e)
    {
        BeginInvoke(new Action(() => { lblVersionValue.Text = bleManager.BleGetDongleVersion(); }));
    }

    private void Ble_TellUserToCancelBonds(object sender, EventArgs e)
    {
        var res = MessageBox.Show("The module on instrument is encrypted. The dongle is not.\nCancel bonds on module IBIV to allow new connection.", "SollaBex");
        if (res == DialogResult.OK)
        {
            // After the user confirms, the connect attempt is started again.
            BleTryToConnect(new object(), new EventArgs());
        }
        else
        {
            ReEnableButtons();
        }
    }

    private void Ble_UpdateConnection(object? sender, EventArgs e)
    {
        // Stops the dot animation before the state is set to "connected".
        waitingTimer.Stop();

        BeginInvoke(new Action(() => { lbState_value.Text = "connected"; }));
    }

    private void Ble_SelfIdentifyingDone(object? sender, EventArgs e)
    {
        // The retry count restarts, and the calling thread waits 2 s before the first ID request.
        askingIdCounter = 0;
        Thread.Sleep(2000);
        bleManager.BleGetInstrumentId();
        BeginInvoke(new Action(() => { instrumentIdValueLbl.Text = "asking ID"; }));
    }

    private void Ble_InstrumentIdTimeout(object? sender, EventArgs e)
    {
        // Counter values 0 to 9 each send another request, so there are 10 retries after the
        // first; once the counter reaches 10 the label shows "unknown ID" and the counter
        // restarts.
        if (askingIdCounter >= 10)
        {
            BeginInvoke(new Action(() => { instrumentIdValueLbl.Text = "unknown ID"; }));
            askingIdCounter = 0;
        }
        else
        {
            bleManager.BleGetInstrumentId();
            var message = "asking ID";
            // Dots follow the counter modulo 4: counter 5 gives " .", and counters 0, 4 and 8 give
            // none.
            switch (askingIdCounter % 4)
            {
                case 1:
                    message += " .";
                    break;
                case 2:
                    message += " ..";
                    break;
                case 3:
                    message += " ...";
                    break;
            }

            BeginInvoke(new Action(() => { instrumentIdValueLbl.Text = message; }));
            askingIdCounter++;
        }
    }

    private void Ble_DongleIsInBadState(object? sender, EventArgs e)
    {
        MessageBox.Show("The dongle seems to be busy all the time. Reconnect it and retry. If problem persists, contact support.", "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private void Ble_CheckWhichImageToDisplay(object sender, EventArgs e)
    {
        // The first mouse event after a bond request is only used to clear the flag.
        if (userStartEncryption)
        {
            userStartEncryption = false;
            return;
        }
        // Lock becomes lock-with-cross; lock-with-cross goes back to the plain lock; with the
        // unlocked picture nothing changes.
        if (lockedImageDisplayed)
            Ble_ShowLockDeleteImage();
        else if (lockedWithRedcrossImageDisplayed)
            BleChangeBondingState(true);
    }

    private void Ble_ShowLockDeleteImage()
    {
        lockedWithRedcrossImageDisplayed = true;
        lockedImageDisplayed = false;
        BeginInvoke(new Action(() => ChangeImageBonds(Resources.lock_black_32_redcross)));
    }

    private void BleChangeBondingState(bool hasBonds)
    {
        // Records the bond state and clears the cross flag, so the next hover starts from the
        // plain lock or the open lock.
        isModuleBonded = hasBonds;
        lockedImageDisplayed = hasBonds;
        lockedWithRedcrossImageDisplayed = false;
        BeginInvoke(new Action(() => ChangeImageBonds(hasBonds ? Resources.lock_black_32 : Resources.unlock_black_32)));
    }

    private delegate void BtMetrologyConnectableDeviceFound(byte[] addr, string deviceName);

    public void Ble_ConnectableAddressFound(object? sender, BtAddressToConnect e)
    {
        // Marshals to the UI thread, so the connect request in Ble_MetrologyFound is sent from
        // there.
        BeginInvoke(new BtMetrologyConnectableDeviceFound(Ble_MetrologyFound), e.BtConnectableAddress, e.DevName);
    }
    public void Ble_RemoteDeviceDisconnected(object? sender, EventArgs e)
    {
        // The link flag is cleared at once; the controls are reset later on the UI thread.
        bleCommunicationOK = false;
        BeginInvoke(new Action(() =>
        {
            instrumentIdValueLbl.Text = "no instrument connected";
            bRetroCmdDisplay.Enabled = false;
            rbBLE.BackColor = Color.LightGray;
            lbRetroCmdDataReceived.Text = "";
        }));
        // relaunch scanning
        if (!frmClosing && rbBLE.Checked && !systemEnteringSleepMode)
        {
            waitingBaseMessage = "scanning";
            BeginInvoke(new Action(() =>
            {
                waitingTimer.Start();
            }));
            AsyncCallback callback = delegate { };
            AsyncCallback tryToConnectToBle = delegate
            {
                bleManager.StartScanning();
            };
            // StartScanning runs through the delegate's BeginInvoke, so this handler does not wait
            // for it.
            tryToConnectToBle.BeginInvoke(null, callback, this);
        }
    }
    /// <summary>
    /// The BLE port is opened if needed so the disconnect can be sent to the dongle. The calling
    /// thread then blocks, polling every 20 ms, until the GAP procedure has ended and the dongle
    /// state is 0, each wait ending at the response timeout, before the port is closed.
    /// </summary>
    public void DisconnectBle()
    {
        // Any running manager procedure is stopped before the disconnect is sent.
        bleManager.BleStopCurrentProcedure();
        if (blePort != null)
        {
            if (!blePort.IsOpen)
            {
                try
                {
                    blePort.Open();
                }
                catch (Exception)
                {
                    MessageBox.Show(
                        $"An error occurs while trying to disconnect BLE.\r\n" +
                        $"                              If problem persists, contact support.",
                        "Attention",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            if (blePort.IsOpen)
            {
                waitingBaseMessage = "disconnecting";
                BeginInvoke(new Action(() =>
                {
                    waitingTimer.Start();
                }));
                bleManager.BleSendDisconnect();
                // The label reads "disconnected" as soon as the request is sent, before the two
                // waits below end.
                StopStateMessage("disconnected");
                var stopWatch = Stopwatch.StartNew();
                while (!bleManager.GapEndProcedureFinished() && stopWatch.ElapsedMilliseconds < responseTimeout)
                {
                    Thread.Sleep(20);
                }
                stopWatch.Restart();
                while (bleManager.GetDongleState() != 0 && stopWatch.ElapsedMilliseconds < responseTimeout)
                {
                    Thread.Sleep(20);
                }
                // The port is closed through the manager once both waits end or time out.
                bleManager.TryClosingPort();
            }
        }
    }
    public void BleTryToConnect(object? sender, EventArgs e)
    {
        // Without a working dongle there is nothing to scan with.
        if (!bleDongleCommunicationOK) return;
        BeginInvoke(new Action(() => { ReEnableButtons(); }));

        if (!bleCommunicationOK && bleDongleCommunicationOK)
        {
            waitingBaseMessage = "scanning";
            // Invoke waits until the UI thread has started the timer before scanning begins.
            Invoke(new Action(() => { waitingTimer.Start(); }));
            bleManager.BleAllowProcedureAgain();
            bleManager.StartScanning();
        }
    }

    private void StopStateMessage(string message)
    {
        // Invoke blocks the caller until the label is set; from the UI thread it runs inline.
        waitingTimer.Stop();
        Invoke(new Action(() => { lbState_value.Text = message; }));
    }

    private void ChangeImageBonds(Image img)
    {
        if (pbDeleteBond.Image != null)
        {
            // The old picture is disposed before the new one is set, so a picture passed here must
            // not be in use anywhere else.
            pbDeleteBond.Image.Dispose();
            pbDeleteBond.Image = null;
        }
        pbDeleteBond.Image = img;
        pbDeleteBond.Refresh();
    }
    public void Ble_DeviceConnected(object? sender, EventArgs? e)
    {
        // The picture is chosen on this thread and then set on the UI thread together with the
        // green button.
        lockedImageDisplayed = isModuleBonded;
        Image imageToDisplay = isModuleBonded ? Resources.lock_black_32 : Resources.unlock_black_32;
        BeginInvoke(new Action(() =>
        {
            rbBLE.BackColor = Color.LightGreen;
            bRetroCmdDisplay.Enabled = true;
            ChangeImageBonds(imageToDisplay);
        }));
        StopStateMessage("connected");
        bleCommunicationOK = true;
        // Identification is started after the link is marked up; its end is handled in
        // Ble_SelfIdentifyingDone.
        bleManager.BleIdentifyTdt();
        ReEnableButtons();
    }

    public void Ble_MetrologyFound(byte[] new_addr, string devName)
    {
        bleManager.BleSendDirectConnectRequest(new_addr);
    }

    private void Ble_HidePadlock()
    {
        BeginInvoke(new Action(() => { pbDeleteBond.Hide(); }));
    }

    private void Ble_ShowPadlock(object? sender, EventArgs e)
    {
        BeginInvoke(new Action(() => { pbDeleteBond.Show(); }));
    }

    private void DisplayMessage(object? sender, EventArgs e)
    {
        // Runs one second after BleDongleDisconnected and replaces "disconnected" with "no dongle
        // BLE".
        StopStateMessage("no dongle BLE");
    }
    #region VCP

    private void ShowRetroCmdControls()
    {
        if (!tbInstruID.Visible) tbInstruID.Visible = true;

        if (!bRetroCmdDisplay.Visible) bRetroCmdDisplay.Visible = true;

        if (currentCommunication == CommunicationType.RS)
        {
            tbRetroCmdChoice.Visible = false;
        }
        else
        {
            tbRetroCmdChoice.Visible = false;
        }

        // Both mode flags follow whether the direct command group is shown, so a group left open
        // keeps command mode on.
        retroCmdMode = gpSendDirectCmd.Visible;
        directRetroCmdEnabled = gpSendDirectCmd.Visible;
    }

    #endregion

    #region Display buttons config  

    private void BleDongleDisconnected()
    {
        // Resets every BLE flag, including the closed flag, so a pending close wait ends.
        bleDongleCommunicationOK = false;
        bleCommunicationOK = false;
        blePortClosed = true;
        waitingBaseMessage = "";
        waitingTimer.Stop();

        BeginInvoke(new Action(() =>
        {
            rbBLE.BackColor = Color.LightGray;
            lbBLEPort.Text = "";
            lbState_value.Text = "disconnected";
            instrumentIdValueLbl.Text = "no instrument connected";
            lblVersionValue.Text = "--";
        }));

        // The delayed "no dongle BLE" text and the hidden padlock follow the reset labels.
        displayTamponTimer.Start();
        Ble_HidePadlock();
    }

    private void HideBleGroups()
    {
        lblVersionDongle.Visible = false;
        lblVersionValue.Visible = false;
        if (bleStateTlp.Visible)
        {
            bleStateTlp.Visible = false;
            Ble_HidePadlock();
            pbDeleteBond.Enabled = false;
        }

        // Unchecking rbUseVCP raises UseVcpRb_CheckedChanged, which shows the direct command group
        // and sets directRetroCmdEnabled before UpdateGui goes on.
        if (rbUseVCP.Checked)
        {
            rbUseVCP.Checked = false;
            rbUseDirectCmd.Checked = true;
        }

        tbRetroCmdChoice.Visible = false;
    }

    private void HideRetroCmdControls()
    {
        if (tbInstruID.Visible) tbInstruID.Visible = false;

        if (bRetroCmdDisplay.Visible) bRetroCmdDisplay.Visible = false;

        if (tbRetroCmdChoice.Visible) tbRetroCmdChoice.Visible = false;

        if (gpSendDirectCmd.Visible) gpSendDirectCmd.Visible = false;

        if (gpVCP.Visible) gpVCP.Visible = false;
        // Leaving both flags false makes PasteData paste again instead of only showing replies.
        retroCmdMode = false;
        directRetroCmdEnabled = false;
    }

    #endregion

    #region Events

    /// <summary>
    /// Waits until the BLE close is confirmed, since BleDongleFinished sets blePortClosed from
    /// another thread, or until the response timeout has passed.
    /// </summary>
    private void SollaBexFrm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // The flag must be set before DisconnectAll so the BLE disconnect event does not start a
        // new scan.
        frmClosing = true;
        DisconnectAll();
        var stopWatch = Stopwatch.StartNew();
        while (!blePortClosed && stopWatch.ElapsedMilliseconds < responseTimeout)
        {
            Thread.Sleep(30);
        }
    }

    /*
     * BleNewValue is the method called when a new value has been received from the BLE dongle
     */
    public void BleNewValue(object? sender, NewValueEventArgs e)
    {
        metrologyValue = e.InstrumentValue;

        // Outside command mode, surrounding NUL, space, CR and LF are removed; in command mode the
        // reply is kept as received.
        if (!retroCmdMode) metrologyValue = metrologyValue.Trim('\0', ' ', '\r', '\n');

        if (formatMacAddress)
        {
            // ISO-8859-1 maps code points 0 to 255 one to one, so each character becomes its byte,
            // and the bytes are then formatted with ByteArrayToHexString.
            metrologyValue = BleManager.ByteArrayToHexString(Encoding.GetEncoding("ISO-8859-1").GetBytes(metrologyValue), true);
            formatMacAddress = false;
        }

        // While the manager reports an ID request pending, the value goes to the ID label and the
        // retry timer is stopped instead of the value being pasted.
        if (bleManager.BleGetInstrumentIdAskingState())
        {
            bleManager.BleResetInstrumentIdAskingState();
            bleManager.StopAskingInstrumentIdTimer();
            var instrumentId = metrologyValue.Trim();
            BeginInvoke(new Action(() => { instrumentIdValueLbl.Text = instrumentId; }));
        }
        else
        {
            EnqueueDataForTx(metrologyValue);
        }
    }

    private void SerialPort_SendData(string data)
    {
        // Only the RS port is written; nothing happens while it is closed.
        if ((rsPort.Equals(null)) || (!rsPort.IsOpen)) return;

        try
        {
            rsPort.Write(data);
        }
        catch (Exception exp)
        {
            // A timeout, I/O error or access error closes the RS port and resets the labels; other
            // write errors are ignored.
            if (exp is TimeoutException || exp is System.IO.IOException || exp is UnauthorizedAccessException)
            {
                rsPort.Close();
                BeginInvoke(new Action(() =>
                {
                    instrumentIdValueLbl.Text = "no instrument connected";
                    lbRetroCmdDataReceived.Text = "";
                }));
            }
        }
    }

    private void CurrentPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Runs on the port's event thread; the data is read from currentPort, not from sender.
        if (!currentPort.IsOpen) return;

        if (currentPort.BytesToRead <= 0) return;
        var data = string.Empty;
        try
        {
            // ReadLine waits up to the port's read timeout (300 ms on USB, 2000 ms on RS) for a
            // full line; any failure shows a message and shuts every link down.
            data += currentPort.ReadLine().Trim();
        }
        catch
        {
            MessageBox.Show(
                $"An error occurs while reading data on serial port (RS232). Try to reconnect. If problem persists, contact support.",
                "Attention",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            DisconnectAll();
            return;
        }

        // ReadLine has already removed the line's CR, so every RS line goes through CheckRsData.
        if (currentCommunication == CommunicationType.RS && data.Length > 0)
            data = CheckRsData(data);
        // CheckRsData clears serialPortAskId after handling an ID reply, so this branch only runs
        // for an empty RS line, or a line of another link, while an ID request is pending. The same
        // text is still queued for pasting.
        if (serialPortAskId)
        {
            serialPortAskId = false;
            BeginInvoke(new Action(() => { instrumentIdValueLbl.Text = data; }));
        }

        EnqueueDataForTx(data);
    }

    private void EnqueueDataForTx(string data)
    {
        // The text decoded from these two bytes is replaced with a degree sign.
        var utf8Degre = Encoding.UTF8.GetString(new byte[] { 0xef, 0xbf });
        data = data.Replace(utf8Degre, "°");

        var separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        // Every dot becomes the current culture's decimal separator, so "12.50" becomes "12,50"
        // where the separator is a comma; dots in other text change too.
        data = data.Replace(".", separator);
        // Splits on CR and LF and queues each non-empty piece with "\r\n"; "1.2\r\n3.4" queues two
        // lines, and an empty string queues none but still lights the picture and starts the
        // timers.
        var arr = data.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string item in arr.ToList())
        {
            if (!item.Equals(""))
            {
                queueMutex.WaitOne();
                valuesQueue.Enqueue(item + "\r\n");
                queueMutex.ReleaseMutex();
            }
        }

        if (!greenLedDisplayed)
        {
            BeginInvoke(new PictureBoxChange(FuncPictureBoxChange), Resources.rx_on);
            greenLedDisplayed = true;
        }

        if (!dataTimerStarted)
        {
            dataTimerStarted = true;
            pasteTimer.Start();
        }

        // Restarting the one-shot timer on every call pushes the picture's switch-off back to 400
        // ms after the latest line.
        ledTimer.Start();
    }

    private delegate void NewBtAddressReady(byte[] addr);

    private delegate void PasteNewData(List<string> data);

    /// <summary>
    /// Runs on the UI thread through BeginInvoke from CheckIfDataToPaste, with the batch already
    /// removed from the queue.
    /// </summary>
    private void PasteData(List<string> dataList)
    {
        pasteMutex.WaitOne();
        pasting = true;
        pasteMutex.ReleaseMutex();
        // From here on the paste timer ticks every 350 ms until the queue is found empty.
        pasteTimer.Interval = pastingTimerInterval;

        // Each item ends in "\r\n", so the join gives one line per item; validString drops only
        // the final line end before semicolons are swapped.
        var dataWithSemiColon = string.Join("", dataList);
        var validString = dataWithSemiColon.TrimEnd(CARRIAGE_RETURN, '\n');
        var dotCommaReplacedBySpace = validString.Replace(';', ' ');
        var dotCommaReplacedByTab = validString.Replace(';', '\t');

        // In command mode the reply is shown in the result label when direct commands are on, and
        // nothing is pasted.
        if (retroCmdMode)
        {
            if (directRetroCmdEnabled)
                BeginInvoke(new Action(() => { lbRetroCmdDataReceived.Text = dataWithSemiColon; }));
            pasteMutex.WaitOne();
            pasting = false;
            pasteMutex.ReleaseMutex();
            return;
        }

        try
        {
            // When this program's own window has the foreground, lines are only shown in its
            // label, never typed into itself.
            if (ApplicationIsActivated())
            {
                BeginInvoke(new Action(() => { lbRetroCmdDataReceived.Text = dataWithSemiColon; }));
            }
            else if (Settings.Default.BeforePrintAction == 0 && Settings.Default.AfterPrintAction == 0 &&
                     Settings.Default.PrintPaste)
            {
                if (IsApplicationExcel()) Clipboard.SetText(dotCommaReplacedBySpace);
                else Clipboard.SetText(dotCommaReplacedByTab);
                Thread.Sleep(50);
                SendKeys.SendWait("^v");
                for (int i = 0; i < dataList.Count; i++)
                {
                    SendKeys.SendWait("{DOWN}");
                }
                
                Thread.Sleep(100);
            }
            else
            {
                // Otherwise each item is handled alone: copied to the clipboard, then the before
                // action, a paste or typing, and the after action, with short sleeps between
                // steps.
                foreach (var valueToPaste in dataList)
                {
                    var dataToPrint = valueToPaste.TrimEnd(CARRIAGE_RETURN, '\n');

                    Clipboard.SetText(dataToPrint);
                    Thread.Sleep(50);
                    if (Settings.Default.BeforePrintAction != 0)
                    {
                        switch (Settings.Default.BeforePrintAction)
                        {
                            // Only value 1 (Insert) sends a key; other values only add the 50 ms
                            // pause.
                            case 1:
                                SendKeys.SendWait("{INSERT}");
                                break;

                            default:
                                break;
                        }

                        Thread.Sleep(50);
                    }

                    if (Settings.Default.PrintPaste)
                    {
                        // Escape follows each paste.
                        SendKeys.SendWait("^v");
                        SendKeys.SendWait("{ESC}");
                        Thread.Sleep(100);
                    }
                    else
                    {
                        // Without paste mode, text is typed: it is split on spaces if any, else on
                        // semicolons, empty pieces are dropped and Tab goes between pieces;
                        // "12;34;;5" types 12, Tab, 34, Tab, 5.
                        if (dataToPrint.Contains(' ') || dataToPrint.Contains(';'))
                        {
                            List<string> words = new List<string>();
                            if (dataToPrint.Contains(' '))
                            {
                                words = dataToPrint.Split(' ').ToList();
                            }
                            else if (dataToPrint.Contains(';'))
                            {
                                words = dataToPrint.Split(';').ToList();
                            }
                            words = words.Where((s) => !string.IsNullOrEmpty(s)).ToList();
                            for (int i = 0; i < words.Count; i++)
                            {
                                SendKeys.SendWait(EscapeSendKeys(words[i]));

                                if (i != words.Count - 1)
                                {
                                    SendKeys.SendWait("{TAB}");
                                }
                                Thread.Sleep(20);
                            }
                        }
                        else
                        {
                            SendKeys.SendWait(EscapeSendKeys(dataToPrint));
                        }
                    }

                    if (Settings.Default.AfterPrintAction != 0)
                    {
                        switch (Settings.Default.AfterPrintAction)
                        {
                            // After actions: 1 sends Down, 2 Right, 3 Enter and 4 Tab; any other
                            // non-zero value only pauses 100 ms.
                            case 1 :
                            SendKeys.SendWait("{DOWN}");
                            break;
                            case 2 :
                                SendKeys.SendWait("{RIGHT}");
                                break;
                            case 3:
                                SendKeys.SendWait("{ENTER}");
                                break;
                            case 4:
                                SendKeys.SendWait("{TAB}");
                                break;
                        }

                        Thread.Sleep(100);
                    }
                }
            }
        }
        catch (Exception)
        {
            // A clipboard or SendKeys failure stops the batch at that item and the rest of the
            // batch is not pasted.
            MessageBox.Show(
                $"An error occurs while pasting data (too much data?). Data may be lost, retry.\r\n" +
                $"                      If problem persists, contact support.",
                "Attention",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Clearing the flag in finally lets the next tick take a new batch even after a
            // failure.
            pasteMutex.WaitOne();
            pasting = false;
            pasteMutex.ReleaseMutex();
        }
    }

    private static string EscapeSendKeys(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // SendKeys treats these characters as commands, so each is wrapped in braces; "a+b"
            // becomes "a{+}b" and "(1)" becomes "{(}1{)}".
            if ("+^%~(){}[]".IndexOf(c) >= 0) sb.Append('{').Append(c).Append('}');
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Win32 calls used to find the foreground window and the process that owns it.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

    [DllImport("Kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private bool ApplicationIsActivated()
    {
        var activatedHandle = GetForegroundWindow();
        // With no foreground window the program counts as not active, so lines are pasted.
        if (activatedHandle == IntPtr.Zero) return false;

        var procId = Process.GetCurrentProcess().Id;
        GetWindowThreadProcessId(activatedHandle, out var activeProcId);
        // Compares the owner of the foreground window with this process's id.
        return activeProcId == procId;
    }

    private bool IsApplicationExcel()
    {
        IntPtr activatedHandle = GetForegroundWindow();
        if (activatedHandle == IntPtr.Zero) return false;
        GetWindowThreadProcessId(activatedHandle, out var activeProcId);
        // GetProcessById throws if the process has already gone; in PasteData that falls into its
        // error message.
        Process activeProcess = Process.GetProcessById(activeProcId);
        return activeProcess.ProcessName.Equals("excel", StringComparison.CurrentCultureIgnoreCase);
    }
    private void CheckIfDataToPaste(object source, ElapsedEventArgs e)
    {
        // The mutex is held for the whole check, so taking the snapshot and clearing the queue
        // happen as one step against concurrent enqueues.
        queueMutex.WaitOne();
        try
        {
            if (valuesQueue.Count > 0)
            {
                // While a batch is still being pasted, lines stay queued and are taken on a later
                // tick.
                if (!pasting)
                {
                    var items = valuesQueue.ToList();
                    valuesQueue.Clear();
                    BeginInvoke(new PasteNewData(PasteData), items);
                }
            }
            else
            {
                // An empty queue stops the timer and clears the latch, so the next enqueue starts
                // it again.
                pasteTimer.Stop();
                dataTimerStarted = false;
            }
        }
        catch (Exception)
        {
            MessageBox.Show(
                $"An error occurs while checking data to paste. Data may be lost, retry.\r\n" +
                $"                If problem persists, contact support.", "Attention", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            queueMutex.ReleaseMutex();
        }
    }

    private void OnLedTimerTimeout(object source, ElapsedEventArgs e)
    {
        // Turns the picture off only if it is on, and clears the latch so the next line turns it
        // on again.
        if (greenLedDisplayed)
        {
            BeginInvoke(new PictureBoxChange(FuncPictureBoxChange), Resources.rx_off);
            greenLedDisplayed = false;
        }
    }

    private delegate void PictureBoxChange(Image img);

    private void FuncPictureBoxChange(Image img)
    {
        try
        {
            // Only a failure to set the picture shows the message.
            imgTransfer.Image = img;
        }
        catch
        {
            MessageBox.Show(
                $"An error occurs while loading image, try to restart program.\r\n" +
                $"                      If problem persists, contact support",
                "Attention",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    #endregion
    #region GUI

    private void UpdateGui()
    {
        // USB shows its port label and hides the BLE and command controls; RS shows the port list
        // and the command controls; BT shows its port label, the command controls, the state row
        // and the dongle version.
        switch (currentCommunication)
        {
            case CommunicationType.USB:
                BeginInvoke(new Action(() =>
                {
                    lbUSBPort.Visible = true;
                    cbPortRS.Visible = false;
                    lbBLEPort.Visible = false;
                }));
                HideBleGroups();
                HideRetroCmdControls();
                break;

            case CommunicationType.RS:
                BeginInvoke(new Action(() =>
                {
                    lbUSBPort.Visible = false;
                    cbPortRS.Visible = true;
                    lbBLEPort.Visible = false;
                }));
                HideBleGroups();
                ShowRetroCmdControls();
                break;

            case CommunicationType.BT:
                BeginInvoke(new Action(() =>
                {
                    lbUSBPort.Visible = false;
                    cbPortRS.Visible = false;
                    lbBLEPort.Visible = true;
                }));
                ShowRetroCmdControls();
                // The state row and padlock are enabled only when the row first appears, so a row
                // that is already shown is left as it is.
                if (!bleStateTlp.Visible)
                {
                    bleStateTlp.Visible = true;
                    pbDeleteBond.Enabled = true;
                }

                if (!lblVersionDongle.Visible) lblVersionDongle.Visible = true;

                if (!lblVersionValue.Visible) lblVersionValue.Visible = true;

                break;

            // With no link, the three port controls are hidden directly and the BLE groups hidden.
            case CommunicationType.Unknown:
                lbUSBPort.Visible = false;
                cbPortRS.Visible = false;
                lbBLEPort.Visible = false;
                HideBleGroups();
                break;
        }
    }

    private void SetRsIndex()
    {
        // The flag is cleared before the index is set, so the resulting change event opens the RS
        // port.
        onlyRefreshList = false;
        var index = 0;
        if (cbPortRS.Items.Count > 0)
        {
            // Picks the saved port or index 0; with COM3 and COM7 listed and COM7 saved the index
            // is 1, and a saved COM9 gives IndexOf -1 and falls back to 0.
            index = cbPortRS.Items.IndexOf(Settings.Default.LastRsComPort);
            if (index > cbPortRS.Items.Count || index < 0) index = 0;
            cbPortRS.SelectedIndex = index;
        }
    }

    private void CommunicationRb_CheckedChanged(object? sender, EventArgs e)
    {
        var rb = (RadioButton)sender;
        // Both the button that lost its check and the one that gained it raise the event; only the
        // checked one acts.
        if (rb.Checked) UpdateCommunication(rb.Name);
    }

    private void UpdateCommunication(string com)
    {
        // The old link is closed and its buttons disabled using the old type, before
        // currentCommunication changes.
        Disconnect(currentPort, currentCommunication);
        TemporarilyDisableButtons(currentCommunication);

        try
        {
            switch (com)
            {
                case nameof(rbBLE):
                    currentCommunication = CommunicationType.BT;
                    // BLE opens only when Device knows a dongle; without one the method returns,
                    // skipping the save, while the finally block still refreshes the window.
                    if (Device.DeviceExists(CommunicationType.BT))
                    {
                        StopStateMessage("searching dongle");
                        OpenPort();
                    }
                    else
                    {
                        StopStateMessage("No BLE dongle");
                        return;
                    }
                    break;
                default:

                    switch (com)
                    {
                        case nameof(rbUSB):
                            currentCommunication = CommunicationType.USB;

                            // USB needs a known instrument; RS opens nothing here, because the
                            // port opens when the list rebuild in the finally block picks an
                            // index.
                            if (!Device.DeviceExists(CommunicationType.USB))
                            {
                                StopStateMessage("No instrument");
                                return;
                            }

                            break;
                        case nameof(rbRS):
                            currentCommunication = CommunicationType.RS;
                            break;
                    }

                    StopStateMessage("stopped");

                    break;
            }


            // The mode is saved before USB is opened, so a failed USB open still restores USB next
            // time.
            Settings.Default.LastMode = (byte)currentCommunication;
            Settings.Default.Save();
            if (currentCommunication == CommunicationType.USB) OpenPort();
        }
        finally
        {
            // Runs on every path, including the early returns, so the controls always match the
            // chosen link.
            UpdateGui();
            UpdateLabelsAndCombobox();
            ReEnableButtons();
        }
    }

    private void TemporarilyDisableButtons(CommunicationType communication)
    {
        // Disables the two buttons of the other links for the given type, and always the command
        // button; InvokeRequired decides whether to set them now or marshal.
        switch (communication)
        {
            case CommunicationType.USB:
                if (InvokeRequired)
                    BeginInvoke(new Action(() =>
                    {
                        rbBLE.Enabled = false;
                        rbRS.Enabled = false;
                    }));
                else
                {
                    rbBLE.Enabled = false;
                    rbRS.Enabled = false;
                }
                break;

            case CommunicationType.RS:
                if (InvokeRequired)
                    BeginInvoke(new Action(() =>
                    {
                        rbUSB.Enabled = false;
                        rbBLE.Enabled = false;
                    }));
                else
                {
                    rbUSB.Enabled = false;
                    rbBLE.Enabled = false;
                }
                break;

            case CommunicationType.BT:
                if(InvokeRequired)
                BeginInvoke(new Action(() =>
                {
                    rbUSB.Enabled = false;
                    rbRS.Enabled = false;
                }));
                else
                {
                    rbUSB.Enabled = false;
                    rbRS.Enabled = false;
                }
                break;
        }

        if(InvokeRequired)
        BeginInvoke(new Action(() =>
        {
            bRetroCmdDisplay.Enabled = false;
        }));
        else
        {
            bRetroCmdDisplay.Enabled = false;
        }
        
    }

    private void ReEnableButtons()
    {
        if(InvokeRequired)
            BeginInvoke(new Action(() =>
            {
                rbUSB.Enabled = true;
                rbBLE.Enabled = true;
                rbRS.Enabled = true;
            }));
        else
        {
            rbUSB.Enabled = true;
            rbBLE.Enabled = true;
            rbRS.Enabled = true;
        }

        // The command button is enabled for every link except USB.
        if (currentCommunication != CommunicationType.USB)
        {
            if(InvokeRequired)
                BeginInvoke(new Action(() =>
                {
                    bRetroCmdDisplay.Enabled = true;
                }));
            else
            {
                bRetroCmdDisplay.Enabled = true;
            }
        }
        else
        {
            if(InvokeRequired)
                BeginInvoke(new Action(() =>
                {
                    bRetroCmdDisplay.Enabled = false;
                }));
            else
            {
                bRetroCmdDisplay.Enabled = false;
            }
        }
    }

    private void CbPortRS_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Ignored while the list is rebuilt; a real choice renames and saves the RS port only if
        // the name differs, then reopens it, which sends the ID query again.
        if (!onlyRefreshList)
        {
            string portName = cbPortRS.SelectedItem.ToString();
            if (portName != rsPort.PortName)
            {
                // The port must be closed before its name can change.
                CloseCurrentPort();
                BeginInvoke(new Action(() => { instrumentIdValueLbl.Text = "unknown ID"; }));
                rsPort.PortName = portName;
                Settings.Default.LastRsComPort = portName;
                Settings.Default.Save();
            }

            OpenPort();
            
        }
    }

    #endregion

    #region Specific methods for Retro commingCommand, Virtual COM Port and bledevice

    private void CreateVcpBtn_OnClick(object? sender, EventArgs e)
    {
    }

    private void DeleteVcpBtn_OnClick(object? sender, EventArgs e)
    {
    }

    private void RetroCmdDisplayBtn_OnClick(object? sender, EventArgs e)
    {
        if (gpSendDirectCmd.Visible)
        {
            // Hide specific retroCommand groups to display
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

        // Re-syncs command mode with the group's visibility after the toggle.
        retroCmdMode = gpSendDirectCmd.Visible;
    }

    private void RetroCmdTb_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            var command = tbRetroCmd.Text.Trim();
            // These two commands are dropped and the box cleared without sending.
            if (command.Equals("CFG BT PAIR", StringComparison.InvariantCultureIgnoreCase)
                || command.Equals("CFG BT SIMPLE", StringComparison.InvariantCultureIgnoreCase))
            {
                BeginInvoke(new Action(() => { tbRetroCmd.Text = ""; }));
                return;
            }

            command = command + CARRIAGE_RETURN;
            switch (currentCommunication)
            {
                case CommunicationType.BT:
                    // Any case of "MAC" is sent in upper case and marks the reply for hex
                    // formatting in BleNewValue.
                    if (command.Equals("MAC" + CARRIAGE_RETURN, StringComparison.InvariantCultureIgnoreCase))
                    {
                        formatMacAddress = true;
                        command = "MAC" + CARRIAGE_RETURN;
                    }
                    bleManager.SendRetroCommand(command);
                    break;

                // RS commands go straight out on the port; for USB or no link nothing is sent, but
                // the box is still cleared.
                case CommunicationType.RS:
                    SerialPort_SendData(command);
                    break;
            }

            BeginInvoke(new Action(() => { tbRetroCmd.Text = ""; }));

            // Marks Enter as used so the text box does not process it further.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    private void UseVcpRb_CheckedChanged(object sender, EventArgs e)
    {
        // Choosing the virtual port hides the direct command group and stops replies from being
        // shown; the other choice does the reverse.
        if (rbUseVCP.Checked)
        {
            directRetroCmdEnabled = false;
            if (!gpVCP.Visible) gpVCP.Visible = true;

            if (gpSendDirectCmd.Visible) gpSendDirectCmd.Visible = false;
        }
        else
        {
            directRetroCmdEnabled = true;
            if (!gpSendDirectCmd.Visible) gpSendDirectCmd.Visible = true;
            if (gpVCP.Visible) gpVCP.Visible = false;
        }
    }

    private void RetroCmdDisplayBtn_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    private void RetroCmdDisplayBtn_PreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
    {
        if (e.KeyCode == Keys.Return && bRetroCmdDisplay.Focused)
        {
            // Marking Enter as an input key makes it reach RetroCmdDisplayBtn_KeyDown, which then
            // suppresses it.
            e.IsInputKey = true;
        }
    }

    private void ToggleBondPb_OnClick(object? sender, EventArgs e)
    {
        // Unbonded: switches the manager mode, sets the flag that skips one hover swap, and sends
        // a bond request only while an instrument is connected.
        if (!isModuleBonded)
        {
            bleManager.ChangeMode(true);
            userStartEncryption = true;
            if(bleCommunicationOK)
            bleManager.SendBondRequest();
        }
        else if (MessageBox.Show("Bonds will be erased. The program will send reset bonding to the instrument, too.", "SollaBex") == DialogResult.OK)
        {
            // Bonded and confirmed: reset-bond command to the instrument, a 500 ms pause, then
            // bonds erased through the manager; with no instrument connected, a disconnect and a
            // new connect attempt follow.
            bleManager.ChangeMode(false);
            bleManager.SendRetroCommand("BND RST" + CARRIAGE_RETURN);
            Thread.Sleep(500);
            bleManager.DeleteAllBonds();
            if (!bleCommunicationOK)
            {
                bleManager.BleSendDisconnect();
                BleTryToConnect(new object(), new EventArgs());
            }
        }
    }

    #endregion

    private void SettingsBtn_OnClick(object? sender, EventArgs e)
    {
        if (settingsForm == null)
        {
            settingsForm = new();
            // Nulls the field when the window closes, so the next click builds a new window
            // instead of showing a closed one.
            settingsForm.FormClosed += (s, ev) => settingsForm = null;
        }
        settingsForm.Activate();
        settingsForm.Show();
    }

    #region Designer

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer? components = null;
    private ComboBox cbPortRS;
    private Label lbVersion;
    private System.Windows.Forms.PictureBox pictureBox1;
    private RadioButton rbUSB;
    private RadioButton rbRS;
    private GroupBox gpConnections;
    private RadioButton rbBLE;
    private Label lbUSBPort;
    private Label lbBLEPort;
    private Button bCreateVCP;
    private Button bDeleteVCP;
    private Label lbVCPName;
    /// <summary>
    /// Its text is left out of the RS port list built in UpdateLabelsAndCombobox.
    /// </summary>
    private Label lbVCPName2;
    private TableLayoutPanel tbVCP;
    private GroupBox gpVCP;
    private Button bRetroCmdDisplay;
    private TextBox tbRetroCmd;
    private Label lbRetroCmd;
    private Label lbRetroCmd_result;
    private Label lbRetroCmdDataReceived;
    private Label lbInstrumentID;
    /// <summary>
    /// Shows the instrument ID or status text written from the RS, BLE and disconnect paths.
    /// </summary>
    private Label instrumentIdValueLbl;
    private GroupBox gpSendDirectCmd;
    private TableLayoutPanel tbSendCmdDirectly;
    private TableLayoutPanel tbInstruID;
    private TableLayoutPanel tbRetroCmdChoice;
    private RadioButton rbUseVCP;
    private RadioButton rbUseDirectCmd;
    private TableLayoutPanel layout_bottomInfos;
    private TableLayoutPanel global_Layout;
    private Label lblVersionDongle;
    private Label lblVersionValue;
    private ToolTip deleteBondInfo;
    private PictureBox imgTransfer;
    private Button settingsBtn;
    private TableLayoutPanel bleStateTlp;
    /// <summary>
    /// Shows the padlock picture set through ChangeImageBonds; clicks run ToggleBondPb_OnClick.
    /// </summary>
    private PictureBox pbDeleteBond;
    private Label lbState_title;
    private Label lbState_value;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        // Disposes only what the designer container holds, such as the bond tooltip; the ports,
        // timers and manager made in the constructor are not in it.
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(SollaBexFrm));
        cbPortRS = new ComboBox();
        lbVersion = new Label();
        pictureBox1 = new PictureBox();
        rbUSB = new RadioButton();
        rbRS = new RadioButton();
        gpConnections = new GroupBox();
        rbBLE = new RadioButton();
        lbUSBPort = new Label();
        lbBLEPort = new Label();
        bCreateVCP = new Button();
        bDeleteVCP = new Button();
        lbVCPName = new Label();
        lbVCPName2 = new Label();
        tbVCP = new TableLayoutPanel();
        tbRetroCmd = new TextBox();
        lbRetroCmd = new Label();
        lbRetroCmd_result = new Label();
        lbRetroCmdDataReceived = new Label();
        gpVCP = new GroupBox();
        bRetroCmdDisplay = new Button();
        lbInstrumentID = new Label();
        instrumentIdValueLbl = new Label();
        gpSendDirectCmd = new GroupBox();
        tbSendCmdDirectly = new TableLayoutPanel();
        tbInstruID = new TableLayoutPanel();
        lblVersionDongle = new Label();
        lblVersionValue = new Label();
        tbRetroCmdChoice = new TableLayoutPanel();
        rbUseVCP = new RadioButton();
        rbUseDirectCmd = new RadioButton();
        layout_bottomInfos = new TableLayoutPanel();
        imgTransfer = new PictureBox();
        global_Layout = new TableLayoutPanel();
        bleStateTlp = new TableLayoutPanel();
        pbDeleteBond = new PictureBox();
        lbState_title = new Label();
        lbState_value = new Label();
        deleteBondInfo = new ToolTip(components);
        settingsBtn = new Button();
        ((ISupportInitialize)pictureBox1).BeginInit();
        gpConnections.SuspendLayout();
        tbVCP.SuspendLayout();
        gpVCP.SuspendLayout();
        gpSendDirectCmd.SuspendLayout();
        tbSendCmdDirectly.SuspendLayout();
        tbInstruID.SuspendLayout();
        tbRetroCmdChoice.SuspendLayout();
        layout_bottomInfos.SuspendLayout();
        ((ISupportInitialize)imgTransfer).BeginInit();
        global_Layout.SuspendLayout();
        bleStateTlp.SuspendLayout();
        ((ISupportInitialize)pbDeleteBond).BeginInit();
        SuspendLayout();
        // 
        // cbPortRS
        // 
        cbPortRS.DropDownStyle = ComboBoxStyle.DropDownList;
        cbPortRS.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
        cbPortRS.FormattingEnabled = true;
        cbPortRS.Location = new Point(130, 78);
        cbPortRS.Name = "cbPortRS";
        cbPortRS.Size = new Size(72, 24);
        cbPortRS.TabIndex = 1;
        // 
        // lbVersion
        // 
        lbVersion.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lbVersion.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
        lbVersion.ForeColor = SystemColors.ControlDarkDark;
        lbVersion.Location = new Point(45, 0);
        lbVersion.Name = "lbVersion";
        lbVersion.Size = new Size(205, 32);
        lbVersion.TabIndex = 3;
        lbVersion.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // pictureBox1
        // 
        pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
        pictureBox1.InitialImage = (Image)resources.GetObject("pictureBox1.InitialImage");
        pictureBox1.Location = new Point(0, 0);
        pictureBox1.Margin = new Padding(0);
        pictureBox1.Name = "pictureBox1";
        pictureBox1.Size = new Size(42, 32);
        pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
        pictureBox1.TabIndex = 37;
        pictureBox1.TabStop = false;
        // 
        // rbUSB
        // 
        rbUSB.Appearance = Appearance.Button;
        rbUSB.AutoSize = true;
        rbUSB.Checked = true;
        rbUSB.FlatAppearance.BorderSize = 3;
        rbUSB.FlatAppearance.CheckedBackColor = Color.Transparent;
        rbUSB.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
        rbUSB.Location = new Point(4, 18);
        rbUSB.Name = "rbUSB";
        rbUSB.Padding = new Padding(11, 0, 12, 0);
        rbUSB.Size = new Size(72, 27);
        rbUSB.TabIndex = 0;
        rbUSB.TabStop = true;
        rbUSB.Text = "USB";
        rbUSB.TextAlign = ContentAlignment.MiddleCenter;
        rbUSB.UseVisualStyleBackColor = true;
        // 
        // rbRS
        // 
        rbRS.Appearance = Appearance.Button;
        rbRS.AutoSize = true;
        rbRS.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
        rbRS.Location = new Point(118, 18);
        rbRS.Name = "rbRS";
        rbRS.Size = new Size(72, 27);
        rbRS.TabIndex = 1;
        rbRS.TabStop = true;
        rbRS.Text = "RS-232";
        rbRS.TextAlign = ContentAlignment.MiddleCenter;
        rbRS.UseVisualStyleBackColor = true;
        // 
        // gpConnections
        // 
        gpConnections.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        gpConnections.Controls.Add(rbBLE);
        gpConnections.Controls.Add(rbRS);
        gpConnections.Controls.Add(rbUSB);
        gpConnections.Location = new Point(12, 12);
        gpConnections.Name = "gpConnections";
        gpConnections.Size = new Size(307, 56);
        gpConnections.TabIndex = 0;
        gpConnections.TabStop = false;
        gpConnections.Text = "Connection";
        // 
        // rbBLE
        // 
        rbBLE.Appearance = Appearance.Button;
        rbBLE.BackgroundImage = (Image)resources.GetObject("rbBLE.BackgroundImage");
        rbBLE.BackgroundImageLayout = ImageLayout.Stretch;
        rbBLE.FlatAppearance.BorderSize = 3;
        rbBLE.FlatAppearance.CheckedBackColor = Color.Transparent;
        rbBLE.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
        rbBLE.Location = new Point(231, 18);
        rbBLE.Name = "rbBLE";
        rbBLE.Padding = new Padding(11, 0, 12, 0);
        rbBLE.Size = new Size(72, 27);
        rbBLE.TabIndex = 2;
        rbBLE.TabStop = true;
        rbBLE.TextAlign = ContentAlignment.MiddleCenter;
        rbBLE.UseVisualStyleBackColor = true;
        // 
        // lbUSBPort
        // 
        lbUSBPort.BackColor = SystemColors.ControlLight;
        lbUSBPort.BorderStyle = BorderStyle.FixedSingle;
        lbUSBPort.FlatStyle = FlatStyle.Flat;
        lbUSBPort.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
        lbUSBPort.Location = new Point(16, 78);
        lbUSBPort.MaximumSize = new Size(72, 24);
        lbUSBPort.MinimumSize = new Size(72, 24);
        lbUSBPort.Name = "lbUSBPort";
        lbUSBPort.Size = new Size(72, 24);
        lbUSBPort.TabIndex = 0;
        lbUSBPort.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // lbBLEPort
        // 
        lbBLEPort.BackColor = SystemColors.ControlLight;
        lbBLEPort.BorderStyle = BorderStyle.FixedSingle;
        lbBLEPort.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
        lbBLEPort.Location = new Point(243, 78);
        lbBLEPort.MaximumSize = new Size(72, 24);
        lbBLEPort.MinimumSize = new Size(72, 24);
        lbBLEPort.Name = "lbBLEPort";
        lbBLEPort.Size = new Size(72, 24);
        lbBLEPort.TabIndex = 2;
        lbBLEPort.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // bCreateVCP
        // 
        bCreateVCP.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tbVCP.SetColumnSpan(bCreateVCP, 2);
        bCreateVCP.Dock = DockStyle.Fill;
        bCreateVCP.Location = new Point(3, 3);
        bCreateVCP.Name = "bCreateVCP";
        bCreateVCP.Size = new Size(142, 26);
        bCreateVCP.TabIndex = 0;
        bCreateVCP.Text = "create ";
        bCreateVCP.UseVisualStyleBackColor = true;
        // 
        // bDeleteVCP
        // 
        bDeleteVCP.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tbVCP.SetColumnSpan(bDeleteVCP, 2);
        bDeleteVCP.Dock = DockStyle.Fill;
        bDeleteVCP.Enabled = false;
        bDeleteVCP.Location = new Point(151, 3);
        bDeleteVCP.Name = "bDeleteVCP";
        bDeleteVCP.Size = new Size(143, 26);
        bDeleteVCP.TabIndex = 1;
        bDeleteVCP.Text = "delete";
        bDeleteVCP.UseVisualStyleBackColor = true;
        // 
        // lbVCPName
        // 
        tbVCP.SetColumnSpan(lbVCPName, 3);
        lbVCPName.Dock = DockStyle.Fill;
        lbVCPName.Location = new Point(3, 32);
        lbVCPName.MaximumSize = new Size(0, 27);
        lbVCPName.Name = "lbVCPName";
        lbVCPName.Size = new Size(159, 27);
        lbVCPName.TabIndex = 48;
        lbVCPName.Text = "Communication port:";
        lbVCPName.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // lbVCPName2
        // 
        lbVCPName2.Dock = DockStyle.Fill;
        lbVCPName2.Location = new Point(168, 32);
        lbVCPName2.MaximumSize = new Size(0, 27);
        lbVCPName2.Name = "lbVCPName2";
        lbVCPName2.Size = new Size(126, 27);
        lbVCPName2.TabIndex = 49;
        lbVCPName2.Text = "none";
        lbVCPName2.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // tbVCP
        // 
        tbVCP.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tbVCP.ColumnCount = 4;
        tbVCP.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43.47826F));
        tbVCP.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 7.01107F));
        tbVCP.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 5.904059F));
        tbVCP.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44.28044F));
        tbVCP.Controls.Add(lbVCPName2, 3, 1);
        tbVCP.Controls.Add(bCreateVCP, 0, 0);
        tbVCP.Controls.Add(lbVCPName, 0, 1);
        tbVCP.Controls.Add(bDeleteVCP, 2, 0);
        tbVCP.Dock = DockStyle.Fill;
        tbVCP.Location = new Point(3, 16);
        tbVCP.Name = "tbVCP";
        tbVCP.RowCount = 2;
        tbVCP.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tbVCP.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tbVCP.Size = new Size(297, 65);
        tbVCP.TabIndex = 53;
        // 
        // tbRetroCmd
        // 
        tbRetroCmd.Dock = DockStyle.Fill;
        tbRetroCmd.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
        tbRetroCmd.Location = new Point(55, 3);
        tbRetroCmd.Name = "tbRetroCmd";
        tbRetroCmd.Size = new Size(239, 21);
        tbRetroCmd.TabIndex = 0;
        // 
        // lbRetroCmd
        // 
        lbRetroCmd.Dock = DockStyle.Fill;
        lbRetroCmd.Location = new Point(3, 0);
        lbRetroCmd.Name = "lbRetroCmd";
        lbRetroCmd.Size = new Size(46, 31);
        lbRetroCmd.TabIndex = 52;
        lbRetroCmd.Text = "Cmd:";
        lbRetroCmd.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lbRetroCmd_result
        // 
        lbRetroCmd_result.Dock = DockStyle.Fill;
        lbRetroCmd_result.Location = new Point(3, 31);
        lbRetroCmd_result.Name = "lbRetroCmd_result";
        lbRetroCmd_result.Size = new Size(46, 36);
        lbRetroCmd_result.TabIndex = 54;
        lbRetroCmd_result.Text = "Result:";
        lbRetroCmd_result.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lbRetroCmdDataReceived
        // 
        lbRetroCmdDataReceived.AutoSize = true;
        lbRetroCmdDataReceived.Dock = DockStyle.Fill;
        lbRetroCmdDataReceived.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lbRetroCmdDataReceived.Location = new Point(55, 31);
        lbRetroCmdDataReceived.Name = "lbRetroCmdDataReceived";
        lbRetroCmdDataReceived.Size = new Size(239, 36);
        lbRetroCmdDataReceived.TabIndex = 55;
        lbRetroCmdDataReceived.Text = "--";
        lbRetroCmdDataReceived.TextAlign = ContentAlignment.MiddleRight;
        // 
        // gpVCP
        // 
        gpVCP.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        gpVCP.Controls.Add(tbVCP);
        gpVCP.Dock = DockStyle.Fill;
        gpVCP.Location = new Point(6, 182);
        gpVCP.Name = "gpVCP";
        gpVCP.Size = new Size(303, 84);
        gpVCP.TabIndex = 5;
        gpVCP.TabStop = false;
        gpVCP.Text = "Virtual COM port";
        // 
        // bRetroCmdDisplay
        // 
        bRetroCmdDisplay.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        bRetroCmdDisplay.Dock = DockStyle.Fill;
        bRetroCmdDisplay.Location = new Point(6, 108);
        bRetroCmdDisplay.Name = "bRetroCmdDisplay";
        bRetroCmdDisplay.Padding = new Padding(3);
        bRetroCmdDisplay.Size = new Size(303, 31);
        bRetroCmdDisplay.TabIndex = 3;
        bRetroCmdDisplay.Text = "Remote commands";
        bRetroCmdDisplay.UseVisualStyleBackColor = true;
        // 
        // lbInstrumentID
        // 
        lbInstrumentID.Dock = DockStyle.Fill;
        lbInstrumentID.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
        lbInstrumentID.Location = new Point(3, 0);
        lbInstrumentID.MinimumSize = new Size(0, 23);
        lbInstrumentID.Name = "lbInstrumentID";
        lbInstrumentID.Size = new Size(80, 23);
        lbInstrumentID.TabIndex = 61;
        lbInstrumentID.Text = "Instrument ID:";
        lbInstrumentID.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // instrumentIdValueLbl
        // 
        instrumentIdValueLbl.Dock = DockStyle.Fill;
        instrumentIdValueLbl.Location = new Point(89, 0);
        instrumentIdValueLbl.MinimumSize = new Size(0, 23);
        instrumentIdValueLbl.Name = "instrumentIdValueLbl";
        instrumentIdValueLbl.Size = new Size(211, 23);
        instrumentIdValueLbl.TabIndex = 62;
        instrumentIdValueLbl.Text = "No instrument connected";
        instrumentIdValueLbl.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // gpSendDirectCmd
        // 
        gpSendDirectCmd.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        gpSendDirectCmd.Controls.Add(tbSendCmdDirectly);
        gpSendDirectCmd.Dock = DockStyle.Fill;
        gpSendDirectCmd.Location = new Point(6, 272);
        gpSendDirectCmd.Name = "gpSendDirectCmd";
        gpSendDirectCmd.Size = new Size(303, 84);
        gpSendDirectCmd.TabIndex = 6;
        gpSendDirectCmd.TabStop = false;
        gpSendDirectCmd.Text = "Send commands directly";
        // 
        // tbSendCmdDirectly
        // 
        tbSendCmdDirectly.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tbSendCmdDirectly.ColumnCount = 2;
        tbSendCmdDirectly.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17.71218F));
        tbSendCmdDirectly.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 82.28783F));
        tbSendCmdDirectly.Controls.Add(lbRetroCmd, 0, 0);
        tbSendCmdDirectly.Controls.Add(tbRetroCmd, 1, 0);
        tbSendCmdDirectly.Controls.Add(lbRetroCmd_result, 0, 1);
        tbSendCmdDirectly.Controls.Add(lbRetroCmdDataReceived, 1, 1);
        tbSendCmdDirectly.Dock = DockStyle.Fill;
        tbSendCmdDirectly.Location = new Point(3, 16);
        tbSendCmdDirectly.Name = "tbSendCmdDirectly";
        tbSendCmdDirectly.RowCount = 2;
        tbSendCmdDirectly.RowStyles.Add(new RowStyle());
        tbSendCmdDirectly.RowStyles.Add(new RowStyle());
        tbSendCmdDirectly.Size = new Size(297, 65);
        tbSendCmdDirectly.TabIndex = 0;
        // 
        // tbInstruID
        // 
        tbInstruID.AutoSize = true;
        tbInstruID.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tbInstruID.ColumnCount = 2;
        tbInstruID.ColumnStyles.Add(new ColumnStyle());
        tbInstruID.ColumnStyles.Add(new ColumnStyle());
        tbInstruID.Controls.Add(lblVersionDongle, 0, 1);
        tbInstruID.Controls.Add(lbInstrumentID, 0, 0);
        tbInstruID.Controls.Add(instrumentIdValueLbl, 1, 0);
        tbInstruID.Controls.Add(lblVersionValue, 1, 1);
        tbInstruID.Dock = DockStyle.Fill;
        tbInstruID.Location = new Point(6, 56);
        tbInstruID.Name = "tbInstruID";
        tbInstruID.RowCount = 2;
        tbInstruID.RowStyles.Add(new RowStyle());
        tbInstruID.RowStyles.Add(new RowStyle());
        tbInstruID.Size = new Size(303, 46);
        tbInstruID.TabIndex = 66;
        // 
        // lblVersionDongle
        // 
        lblVersionDongle.Dock = DockStyle.Fill;
        lblVersionDongle.Location = new Point(3, 23);
        lblVersionDongle.MinimumSize = new Size(0, 23);
        lblVersionDongle.Name = "lblVersionDongle";
        lblVersionDongle.Size = new Size(80, 23);
        lblVersionDongle.TabIndex = 72;
        lblVersionDongle.Text = "Version dongle:";
        lblVersionDongle.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lblVersionValue
        // 
        lblVersionValue.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblVersionValue.AutoSize = true;
        lblVersionValue.Location = new Point(89, 23);
        lblVersionValue.MinimumSize = new Size(0, 23);
        lblVersionValue.Name = "lblVersionValue";
        lblVersionValue.Size = new Size(211, 23);
        lblVersionValue.TabIndex = 73;
        lblVersionValue.Text = "none";
        lblVersionValue.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // tbRetroCmdChoice
        // 
        tbRetroCmdChoice.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tbRetroCmdChoice.ColumnCount = 2;
        tbRetroCmdChoice.ColumnStyles.Add(new ColumnStyle());
        tbRetroCmdChoice.ColumnStyles.Add(new ColumnStyle());
        tbRetroCmdChoice.Controls.Add(rbUseVCP, 0, 0);
        tbRetroCmdChoice.Controls.Add(rbUseDirectCmd, 1, 0);
        tbRetroCmdChoice.Dock = DockStyle.Fill;
        tbRetroCmdChoice.Location = new Point(6, 145);
        tbRetroCmdChoice.Name = "tbRetroCmdChoice";
        tbRetroCmdChoice.RowCount = 1;
        tbRetroCmdChoice.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tbRetroCmdChoice.Size = new Size(303, 31);
        tbRetroCmdChoice.TabIndex = 4;
        // 
        // rbUseVCP
        // 
        rbUseVCP.Dock = DockStyle.Fill;
        rbUseVCP.Location = new Point(3, 3);
        rbUseVCP.Name = "rbUseVCP";
        rbUseVCP.Size = new Size(116, 25);
        rbUseVCP.TabIndex = 0;
        rbUseVCP.Text = "Open COM port";
        rbUseVCP.UseVisualStyleBackColor = true;
        // 
        // rbUseDirectCmd
        // 
        rbUseDirectCmd.Checked = true;
        rbUseDirectCmd.Dock = DockStyle.Fill;
        rbUseDirectCmd.Location = new Point(125, 3);
        rbUseDirectCmd.Name = "rbUseDirectCmd";
        rbUseDirectCmd.Size = new Size(175, 25);
        rbUseDirectCmd.TabIndex = 1;
        rbUseDirectCmd.TabStop = true;
        rbUseDirectCmd.Text = "Send direct cmd";
        rbUseDirectCmd.UseVisualStyleBackColor = true;
        // 
        // layout_bottomInfos
        // 
        layout_bottomInfos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        layout_bottomInfos.ColumnCount = 3;
        layout_bottomInfos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.19558F));
        layout_bottomInfos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70.0361F));
        layout_bottomInfos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15.88448F));
        layout_bottomInfos.Controls.Add(imgTransfer, 2, 0);
        layout_bottomInfos.Controls.Add(pictureBox1, 0, 0);
        layout_bottomInfos.Controls.Add(lbVersion, 1, 0);
        layout_bottomInfos.Dock = DockStyle.Fill;
        layout_bottomInfos.Location = new Point(6, 362);
        layout_bottomInfos.Name = "layout_bottomInfos";
        layout_bottomInfos.RowCount = 1;
        layout_bottomInfos.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout_bottomInfos.Size = new Size(303, 32);
        layout_bottomInfos.TabIndex = 67;
        // 
        // imgTransfer
        // 
        imgTransfer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        imgTransfer.Location = new Point(253, 0);
        imgTransfer.Margin = new Padding(0);
        imgTransfer.Name = "imgTransfer";
        imgTransfer.Size = new Size(50, 32);
        imgTransfer.SizeMode = PictureBoxSizeMode.CenterImage;
        imgTransfer.TabIndex = 72;
        imgTransfer.TabStop = false;
        // 
        // global_Layout
        // 
        global_Layout.AutoSize = true;
        global_Layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        global_Layout.ColumnCount = 1;
        global_Layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        global_Layout.Controls.Add(bRetroCmdDisplay, 0, 3);
        global_Layout.Controls.Add(gpSendDirectCmd, 0, 6);
        global_Layout.Controls.Add(layout_bottomInfos, 0, 8);
        global_Layout.Controls.Add(bleStateTlp, 0, 1);
        global_Layout.Controls.Add(tbRetroCmdChoice, 0, 4);
        global_Layout.Controls.Add(tbInstruID, 0, 2);
        global_Layout.Controls.Add(gpVCP, 0, 5);
        global_Layout.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
        global_Layout.Location = new Point(12, 117);
        global_Layout.Name = "global_Layout";
        global_Layout.Padding = new Padding(3);
        global_Layout.RowCount = 9;
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.RowStyles.Add(new RowStyle());
        global_Layout.Size = new Size(315, 400);
        global_Layout.TabIndex = 71;
        // 
        // bleStateTlp
        // 
        bleStateTlp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        bleStateTlp.ColumnCount = 3;
        bleStateTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 19.14063F));
        bleStateTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 80.85938F));
        bleStateTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 53F));
        bleStateTlp.Controls.Add(pbDeleteBond, 2, 0);
        bleStateTlp.Controls.Add(lbState_title, 0, 0);
        bleStateTlp.Controls.Add(lbState_value, 1, 0);
        bleStateTlp.Dock = DockStyle.Fill;
        bleStateTlp.Location = new Point(6, 6);
        bleStateTlp.Name = "bleStateTlp";
        bleStateTlp.RowCount = 1;
        bleStateTlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        bleStateTlp.Size = new Size(303, 44);
        bleStateTlp.TabIndex = 68;
        // 
        // pbDeleteBond
        // 
        pbDeleteBond.Anchor = AnchorStyles.None;
        pbDeleteBond.Cursor = Cursors.Hand;
        pbDeleteBond.Location = new Point(260, 6);
        pbDeleteBond.Margin = new Padding(0);
        pbDeleteBond.MaximumSize = new Size(32, 32);
        pbDeleteBond.MinimumSize = new Size(32, 32);
        pbDeleteBond.Name = "pbDeleteBond";
        pbDeleteBond.Size = new Size(32, 32);
        pbDeleteBond.SizeMode = PictureBoxSizeMode.StretchImage;
        pbDeleteBond.TabIndex = 0;
        pbDeleteBond.TabStop = false;
        deleteBondInfo.SetToolTip(pbDeleteBond, "Create or delete bonding.");
        // 
        // lbState_title
        // 
        lbState_title.Dock = DockStyle.Fill;
        lbState_title.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
        lbState_title.Location = new Point(3, 0);
        lbState_title.Name = "lbState_title";
        lbState_title.Size = new Size(41, 44);
        lbState_title.TabIndex = 63;
        lbState_title.Text = "State:";
        lbState_title.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // lbState_value
        // 
        lbState_value.Dock = DockStyle.Fill;
        lbState_value.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
        lbState_value.Location = new Point(50, 0);
        lbState_value.Name = "lbState_value";
        lbState_value.Size = new Size(196, 44);
        lbState_value.TabIndex = 64;
        lbState_value.Text = "Disconnected";
        lbState_value.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // settingsBtn
        // 
        settingsBtn.BackColor = Color.Transparent;
        settingsBtn.BackgroundImage = Resources.cog_24px;
        settingsBtn.BackgroundImageLayout = ImageLayout.Center;
        settingsBtn.Cursor = Cursors.Hand;
        settingsBtn.FlatAppearance.BorderSize = 0;
        settingsBtn.FlatStyle = FlatStyle.Flat;
        settingsBtn.Location = new Point(327, 32);
        settingsBtn.Name = "settingsBtn";
        settingsBtn.Size = new Size(25, 25);
        settingsBtn.TabIndex = 72;
        settingsBtn.UseVisualStyleBackColor = false;
        // 
        // SollaBexFrm
        // 
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackgroundImageLayout = ImageLayout.Center;
        ClientSize = new Size(364, 561);
        Controls.Add(settingsBtn);
        Controls.Add(global_Layout);
        Controls.Add(cbPortRS);
        Controls.Add(gpConnections);
        Controls.Add(lbUSBPort);
        Controls.Add(lbBLEPort);
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        KeyPreview = true;
        MaximizeBox = false;
        MinimumSize = new Size(380, 120);
        Name = "SollaBexFrm";
        Padding = new Padding(0, 0, 1, 0);
        SizeGripStyle = SizeGripStyle.Hide;
        ((ISupportInitialize)pictureBox1).EndInit();
        gpConnections.ResumeLayout(false);
        gpConnections.PerformLayout();
        tbVCP.ResumeLayout(false);
        gpVCP.ResumeLayout(false);
        gpSendDirectCmd.ResumeLayout(false);
        tbSendCmdDirectly.ResumeLayout(false);
        tbSendCmdDirectly.PerformLayout();
        tbInstruID.ResumeLayout(false);
        tbInstruID.PerformLayout();
        tbRetroCmdChoice.ResumeLayout(false);
        layout_bottomInfos.ResumeLayout(false);
        ((ISupportInitialize)imgTransfer).EndInit();
        global_Layout.ResumeLayout(false);
        global_Layout.PerformLayout();
        bleStateTlp.ResumeLayout(false);
        ((ISupportInitialize)pbDeleteBond).EndInit();
        ResumeLayout(false);
        PerformLayout();

    }
        #endregion

    #endregion
}
