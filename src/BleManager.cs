/*
 * Drives a Bluegiga BLE dongle over a serial port to find, bond with and read metrology
 * instruments. Most commands are built by BGLib and written to the port, and the caller then
 * blocks on an AutoResetEvent. The matching response handler sets that event once
 * BlePortDataReceived has fed the incoming bytes to BleDongle.Parse. Connection progress lives in
 * appState and advances through event handlers: connection status, service and attribute
 * discovery, CCC writes, then listening, where notified text is assembled into NewValue events.
 * Port opening, line setup, the hello test and configuration run as a chain of watched background
 * threads, and attribute handles persist as dongle PS keys.
 */
namespace SollaBex
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using System.Windows.Forms;
    using Bluegiga;
    using Bluegiga.BLE.Events.ATTClient;
    using Bluegiga.BLE.Events.Connection;
    using Bluegiga.BLE.Events.Flash;
    using Bluegiga.BLE.Events.GAP;
    using Bluegiga.BLE.Events.SM;
    using Bluegiga.BLE.Responses.System;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// Keeps all connection state in instance fields that serial, timer and thread-pool threads
    /// read and write. Only a few fields, such as the state value and the port read, are guarded by
    /// a lock or mutex; most are shared without one.
    /// </summary>
    public class BleManager
    {
        /// <summary>
        /// Builds command byte arrays, sends them and parses incoming bytes. Its events are
        /// subscribed in BleInitialize, so a response that arrives before that call reaches no
        /// handler here.
        /// </summary>
        public BGLib BleDongle = new BGLib();

        private readonly object disconnectLock = new object();
        /// <summary>
        /// Bounds the RTS/DTR retry loop in ConfigureBleRtsDtr; the error message appears when the
        /// failure counter reaches this value.
        /// </summary>
        private readonly int numberMaxOfTry = 10; // Try to configure port X times. The port is unstable.

        //BLE protocol defines
        public static Mutex ReadDataMutex = new Mutex();
        /// <summary>
        /// Static, so UpdateState on one instance also excludes every other instance. It guards
        /// only the write of appState; every reader takes no lock.
        /// </summary>
        private static readonly Mutex stateMutex = new Mutex();
        private readonly object logLock = new object();

        //Specific GAP and key values
        private readonly byte[] metrologyDataSendUuid = new byte[] { 0x40, 0x28, 0x05, 0x30, 0xae, 0x7d, 0x33, 0x4c, 0x0e, 0x6d, 0xaf, 0xca, 0x10, 0x50, 0xb2, 0xc1, }; //0x5010
        /// <summary>
        /// These arrays are compared with SequenceEqual against UUIDs exactly as the dongle reports
        /// them, so length and byte order must both match. The find-information handler uses the
        /// three attribute arrays, and the group-found handler uses metrologyUuidRevert.
        /// </summary>
        private readonly byte[] metrologyRemoteRequestUuid = new byte[] { 0x40, 0x28, 0x05, 0x30, 0xae, 0x7d, 0x33, 0x4c, 0x0e, 0x6d, 0xaf, 0xca, 0x12, 0x50, 0xb2, 0xc1, }; //0x5012
        private readonly byte[] metrologyRemoteResponseUuid = new byte[] { 0x40, 0x28, 0x05, 0x30, 0xae, 0x7d, 0x33, 0x4c, 0x0e, 0x6d, 0xaf, 0xca, 0x13, 0x50, 0xb2, 0xc1, }; //0x5013
        private readonly byte[] metrologyUuidRevert = new byte[] { 0x40, 0x28, 0x05, 0x30, 0xae, 0x7d, 0x33, 0x4c, 0x0e, 0x6d, 0xaf, 0xca, 0x00, 0x50, 0xb2, 0xc1, }; //0x5000
        /// <summary>
        /// Kept apart from responseReceivedSignal, so the hello test waits with its own 1 s timeout
        /// and the hello handler can never release a general command wait.
        /// </summary>
        private readonly AutoResetEvent responseHelloReceived = new AutoResetEvent(false); //For synchronisation

        /// <summary>
        /// Shared by nearly every command: each response handler calls Set and
        /// WaitForResponseTreated waits on it. An AutoResetEvent releases one waiter per Set and
        /// stays signalled when nobody waits, so an unclaimed Set lets the next wait return at
        /// once. With two commands waiting at the same time, either response can release either
        /// waiter.
        /// </summary>
        private readonly AutoResetEvent responseReceivedSignal = new AutoResetEvent(false); //For synchronisation
        /// <summary>
        /// Guards scanningFoundMetrologyService. StartScanning clears the flag under it, and
        /// GapScanResponseEvent sets the flag and raises MetrologyServiceFound inside the same
        /// lock.
        /// </summary>
        private readonly object scanLock = new object();
        /// <summary>
        /// Held only while SendRetroCommand encodes and schedules a write. The send and its
        /// response wait run later on a pool thread, outside the lock.
        /// </summary>
        private readonly object retroCommandLock = new object();
        private readonly byte[] peerMacAddress = new byte[6];                                                           //Default MAC address saved by program
        /// <summary>
        /// Filled from scan responses and connection status events. List.Contains compares byte[]
        /// by reference, so an address that arrives in a new array is appended again even when its
        /// bytes repeat an earlier one.
        /// </summary>
        private readonly List<byte[]> btAddresses = new List<byte[]>();               //Collection of MAC found during scan

        //Collection of bonds saved in BLE dongle
        private readonly List<PsKey> psKeys = new List<PsKey>();
        /// <summary>
        /// Set by ConnectionDisconnectEvent and awaited by BleSendDisconnect for up to
        /// DISCONNECT_TIMEOUT after the disconnect response. Like the other AutoResetEvents, it
        /// stays set if a disconnect arrives while nothing is waiting.
        /// </summary>
        private readonly AutoResetEvent disconnectEventReceived = new AutoResetEvent(false);
        /// <summary>
        /// Peers rebuilt from the PS dump by Ble_PsKeysReady. Only element 0 is used for
        /// reconnection, in ConnectToKnownDevice and ChooseScanMode. BlePsDump clears this list
        /// together with psKeys.
        /// </summary>
        private readonly List<PeerMetrologyDevice> listPeerDevices = new List<PeerMetrologyDevice>();
        #region Data

        /// <summary>
        /// Holds 0xff until the first connection status event supplies a handle. Every later
        /// command reuses the last value received, including after a disconnect.
        /// </summary>
        private byte bleConnectionHandle = 0xff;
        /// <summary>
        /// Names the step run by the current background thread. BleSeparateThreadFinished and
        /// BleSeparateThreadAborted read it to pick the next step or to report a failure, and they
        /// do nothing when it is None.
        /// </summary>
        private CriticalAction bleCriticalAction = CriticalAction.None;
        /// <summary>
        /// Written from the whitelist-bonds response: true only for result 0.
        /// </summary>
        private bool smWhitelistOK = true;

        /// <summary>
        /// Accumulates the characters of notified values until a carriage return completes one. It
        /// is cleared when a value is emitted and by BleSendDisconnect.
        /// </summary>
        private string metrologyValue = string.Empty;
        /// <summary>
        /// Scratch result for BleGetSystemInfosResponseEvent. It is set back to Undefined after
        /// each check, so only versionOK keeps the outcome.
        /// </summary>
        private FirmwareVersion firmwareVersionCheck = FirmwareVersion.Undefined;
        #endregion

        #region Events
        #region Connection
        /// <summary>
        /// Raised with the step whose background thread was interrupted after the watchdog check
        /// limit.
        /// </summary>
        public event Action<CriticalAction> BleDongleFailure;
        /// <summary>
        /// Raised with each background step as it ends, before the next step in the chain is
        /// started.
        /// </summary>
        public event Action<CriticalAction> BleDongleFinished;
        /// <summary>
        /// Raised by DongleBleTested when BleConfigureDongle rejects the firmware, before the
        /// blocking message box appears.
        /// </summary>
        public event Action BadDongleVersion;
        public event EventHandler ConnectedEvent;
        public event EventHandler DisconnectedEvent;
        /// <summary>
        /// Raised on a pool thread after the retro command sent by BleIdentifyTdt has received its
        /// write response.
        /// </summary>
        public event EventHandler TdtSelfIdentified;
        /// <summary>
        /// Raised from the timer thread when nothing cleared instrumentIdAsked within
        /// INSTRUMENT_ID_REQUEST_TIMEOUT after an ID? or CFG BT? request.
        /// </summary>
        public event EventHandler AskingInstrumentIdTimeout;
        /// <summary>
        /// Raised by Ble_PsKeysReady at the end of the PS dump, whether or not a peer record was
        /// found.
        /// </summary>
        public event EventHandler ConfigureDongleFinished;
        public event EventHandler ScanParametersSet;
        /// <summary>
        /// BleInitialize subscribes ScanWhitelist to this event, so raising it starts a selective
        /// connect.
        /// </summary>
        public event EventHandler SmWhitelistBonds;
        public event EventHandler DongleBadState;
        /// <summary>
        /// The private events here are raised and consumed inside this class. BleInitialize wires
        /// each one to a handler, so raising an event runs the next protocol step synchronously on
        /// the thread that raised it.
        /// </summary>
        private event EventHandler ConnectionParametersChanged;
        private event EventHandler ConnectionEncrypted;
        public event EventHandler FirmwareVersionReady;
        /// <summary>
        /// Raised from the watchdog timer thread when the background thread has ended; its handler
        /// starts the next step of the open-configure-test chain.
        /// </summary>
        private event EventHandler SeparateThreadTerminated;
        /// <summary>
        /// Raised after the watchdog has interrupted a thread that was still alive after
        /// MAX_NUMBER_OF_CHECKS checks.
        /// </summary>
        private event EventHandler SeparateThreadAborted;
        public event EventHandler NewInstrumentConnected;
        /// <summary>
        /// Public, but also wired to StopGapDiscover, so raising it after a bonding failure ends
        /// any GAP procedure in progress.
        /// </summary>
        public event EventHandler CancelBondsOnModuleIbiv;
        /// <summary>
        /// Raised on the parsing thread when the end-of-dump key arrives; Ble_PsKeysReady then
        /// rebuilds the peers and handles.
        /// </summary>
        private event EventHandler PsKeysDumped;
        private event EventHandler DisconnectAfterFailedBonding;
        private event EventHandler ConnectToDedicatedInstrument;
        /// <summary>
        /// Reports whether the dongle holds a bond. It gets true after bonding or a bonded
        /// connection, and false after a deletion or an unbonded connection.
        /// </summary>
        public event Action<bool> BondsUpdate;
        private event EventHandler SaveAttributeHandles;
        public event EventHandler DisplayPadlock;
        public event EventHandler DiscoveringServices;
        /// <summary>
        /// Raised once per scan, for the first advertisement recognised as a metrology instrument,
        /// with that instrument's address and name.
        /// </summary>
        public event EventHandler<BtAddressToConnect> MetrologyServiceFound;
        private event EventHandler DeletePrivatePsKeys;

        /// <summary>
        /// The raisers are protected virtual so a subclass can intercept each event. The ?.
        /// invocation makes raising an event with no subscriber a no-op.
        /// </summary>
        protected virtual void OnNewInstrumentConnected(EventArgs e)
        {
            NewInstrumentConnected?.Invoke(this, e);
        }
        protected virtual void OnConnectionEncrypted(EventArgs e)
        {
            ConnectionEncrypted?.Invoke(this, e);
        }

        protected virtual void OnDisconnectAfterFailedBonding(EventArgs e)
        {
            DisconnectAfterFailedBonding?.Invoke(this, e);
        }

        protected virtual void OnConnectionParametersChanged(EventArgs e)
        {
            ConnectionParametersChanged?.Invoke(this, e);
        }

        protected virtual void OnSmWhitelistBonds(EventArgs e)
        {
            SmWhitelistBonds?.Invoke(this, e);
        }

        protected virtual void OnFirmwareVersionReady(EventArgs e)
        {
            FirmwareVersionReady?.Invoke(this, e);
        }

        protected virtual void OnDiscoveringServices(EventArgs e)
        {
            DiscoveringServices?.Invoke(this, e);
        }

        protected virtual void OnDeletePrivatePS_keys(EventArgs e)
        {
            DeletePrivatePsKeys?.Invoke(this, e);
        }

        protected virtual void OnDongleBadState(EventArgs e)
        {
            DongleBadState?.Invoke(this, e);
        }
        protected virtual void OnPsKeysDumped(EventArgs e)
        {
            PsKeysDumped?.Invoke(this, e);
        }
        #endregion
        public event EventHandler<NewValueEventArgs> NewValue;
        protected virtual void OnNewValue(NewValueEventArgs e)
        {
            NewValue?.Invoke(this, e);
        }
        protected virtual void OnScanParamtersSet(EventArgs e)
        {
            ScanParametersSet?.Invoke(this, e);
        }
        protected virtual void OnSeparateThreadTerminated(EventArgs e)
        {
            SeparateThreadTerminated?.Invoke(this, e);
        }

        protected virtual void OnConnectToDedicatedInstrument(EventArgs e)
        {
            ConnectToDedicatedInstrument?.Invoke(this, e);
        }

        protected virtual void OnSeparateThreadAborted(EventArgs e)
        {
            SeparateThreadAborted?.Invoke(this, e);
        }

        protected virtual void OnSaveAttributeHandles(EventArgs e)
        {
            SaveAttributeHandles?.Invoke(this, e);
        }

        protected virtual void OnCancelBondsOnModuleIbiv(EventArgs e)
        {
            CancelBondsOnModuleIbiv?.Invoke(this, e);
        }

        protected virtual void OnTdtSelfIdentified(EventArgs e)
        {
            TdtSelfIdentified?.Invoke(this, e);
        }

        protected virtual void OnMetrologyServiceFound(BtAddressToConnect e)
        {
            MetrologyServiceFound?.Invoke(this, e);
        }

        protected virtual void OnConnectedEvent(EventArgs e)
        {
            ConnectedEvent?.Invoke(this, e);
        }

        protected virtual void OnDisconnectedEvent(EventArgs e)
        {
            DisconnectedEvent?.Invoke(this, e);
        }

        protected virtual void OnConfigureDongleFinished(EventArgs e)
        {
            ConfigureDongleFinished?.Invoke(this, e);
        }

        protected virtual void OnDisplayPadlock(EventArgs e)
        {
            DisplayPadlock?.Invoke(this, e);
        }

        protected virtual void OnAskingInstrumentIdTimeout(EventArgs e)
        {
            AskingInstrumentIdTimeout?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        ///     The gap connect.
        /// </summary>
        public enum GapConnect : byte
        {
            NonConnectable = 0x0,
            DirectConnectable = 0x1,
            UndirectConnectable = 0x2,
            ScannableNonConnectable = 0x3
        }

        /// <summary>
        ///     The gap discover.
        /// </summary>
        public enum GapDiscover : byte
        {
            NonDiscoverable = 0x0,
            LimitedDiscoverable = 0x1,
            GeneralDiscoverable = 0x2,
            Broadcast = 0x3,
            UserData = 0x4,
            EnhancedBroadcasting = 0x80
        }

        private bool keySavedOK ;
        private bool verifyHandles = false;
        private bool reconnectDirect = false;
        private bool userStartEncryption = false;
        private bool instrumentIdAsked = false;
        private bool instrumentSelfIdentify = false;
        private bool serviceDiscoveryNeeded = false;
        private bool scanningFoundMetrologyService = false;

        /// <summary>
        /// Values of appState. UpdateState is the only writer; BleSendDisconnect,
        /// BleGapEndProcedure and AttClientProcedureCompletedEvent branch on these values.
        /// </summary>
        private const ushort STATE_STANDBY = 0;  // ready
        private const ushort STATE_SCANNING = 1;  // scanning
        private const ushort STATE_CONNECTING = 2;  // connecting (direct connect)
        private const ushort STATE_FINDING_SERVICES = 3;  // finding services
        private const ushort STATE_FINDING_ATTRIBUTES = 4;// finding attributes
        private const ushort STATE_LISTENING_MEASUREMENTS = 5;  // listening for measurements
        private const ushort STATE_BONDING = 6;  //encrypting link

        // Every relative BLE response/event opcode and command data. See BLE 1.5 API reference for more details
        private const ushort CONTROLLER_IS_BUSY = 0x023A;
        /// <summary>
        /// BondingFailedEvent branches on BONDING_FAIL_EVENT and BPAIRING_KEY_MISSING. Any other
        /// bonding-failure result is only logged.
        /// </summary>
        private const ushort BONDING_FAIL_EVENT = 0x0305;
        private const ushort BPAIRING_KEY_MISSING = 0x0206;
        /// <summary>
        /// The only disconnect reason that ConnectionDisconnectEvent treats specially: it can lead
        /// to the deletion of an unconfirmed bond.
        /// </summary>
        private const ushort CONNECTION_TIMEOUT = 0x0208;

        /// <summary>
        /// Milliseconds that WaitForResponseTreated waits for a command response. When the time
        /// runs out, the caller carries on as if the response had arrived, because
        /// WaitForResponseSignal discards the status.
        /// </summary>
        private const int RESPONSE_TIMEOUT = 6000;
        private const int DISCONNECT_TIMEOUT = 3000;
        /// <summary>
        /// Interval of queryingIdTimer. AutoReset is false, so the timer fires once per Start.
        /// </summary>
        private const int INSTRUMENT_ID_REQUEST_TIMEOUT = 2000;
        /// <summary>
        /// Watchdog period for background steps. With MAX_NUMBER_OF_CHECKS at 10, a thread still
        /// alive at the tenth check, about 10 × 600 = 6000 ms after its start, is interrupted.
        /// </summary>
        private const int SEPARATE_THREAD_TIMEOUT = 600;

        private enum WaitStatus
        {
            Success,
            Timeout
        }
        /// <summary>
        /// Counts consecutive alive checks. It is reset whenever a thread is reported finished or
        /// aborted, so no count carries over from one step to the next.
        /// </summary>
        private ushort seperateThreadCheckCounter;
        private const ushort MAX_NUMBER_OF_CHECKS = 10;

        /// <summary>
        /// The most recent background thread. RunMethodInSeparateThread replaces both this thread
        /// and the timer, so only one step can be watched at a time.
        /// </summary>
        private Thread thread;
        private const byte GAP_SET_BONDABLE = 1;
        private const byte GAP_DISCOVER_LIMITED = 0x00;
        private const byte GAP_DISCOVER_GENERIC = 0x01;
        private const byte GAP_DISCOVER_OBSERVATION = 0x02;

        /// <summary>
        /// Connection status flag masks. The tests use (flags &amp; mask) == mask, so each
        /// multi-bit mask (0x03, 0x05, 0x09) matches only when every one of its bits is set.
        /// </summary>
        private const byte CONNECTION_CONNECTED = 0x01;
        private const byte CONNECTION_ENCRYPTED = 0x03;
        private const byte CONNECTION_COMPLETED = 0x05;
        private const byte CONNECTION_PARAMETERS_CHANGED = 0x09;
        private const byte MITM = 0x0; // no man in the middle
        private const byte KEY_SIZE = 7; // 7 bytes
        private const byte IO_CAPABILITIES = 0; //no input no output
        private const ushort GAP_SCAN_POLICY_NO_FILTER = 0x00;
        private const ushort GAP_SCAN_POLICY_ONLY_WL = 0x01;

        private const byte GAP_ADDRESS_TYPE_PUBLIC = 0x0;
        private const byte GAP_ADDRESS_TYPE_RANDOM = 0x1;

        // attribs per peer (see TROP_RLV_Comm_Protocol#BLE_Protocol)
        private const ushort REMOTE_RESPONSE_ATTR_HANDLE_KEY = 0x8006;
        /// <summary>
        /// PS store keys under which discovered attribute handles persist. All of them lie in the
        /// 0x8000–0x807F range that BlePsSave accepts. SaveAttributesHandles writes them,
        /// Ble_PsKeysReady reads them and DeletePrivateKeys erases them.
        /// </summary>
        private const ushort CCC_NOTIFY_ATTR_HANDLE_KEY = 0x8009;
        private const ushort DATA_SEND_ATTR_HANDLE_KEY = 0x8007;
        private const ushort CCC_INDICATE_ATTR_HANDLE_KEY = 0x800A;
        private const ushort REMOTE_REQUEST_ATTR_HANDLE_KEY = 0x8008;

        /// <summary>
        /// Handle range of the metrology service, filled by AttClientGroupFoundEvent and used for
        /// the find-information request. attHandleSearchEnd &gt; 0 is the test that the service was
        /// found.
        /// </summary>
        private ushort attHandleSearchStart;
        private ushort attHandleSearchEnd;
        /// <summary>
        /// Discovered or reloaded attribute handles, where zero means unknown. ResetHandles and
        /// BleSendDisconnect clear them, and CheckAttributesHandles needs all five to be nonzero.
        /// </summary>
        private ushort dataSendAttrHandle;
        private ushort remoteResponseAttrHandle;
        private ushort remoteRequestAttrHandle;
        private ushort cccIndicateAttrHandle;
        private ushort cccNotifyAttrHandle;
        private ushort cpfIndicateAttrHandle;
        private ushort cpfINotifyAttrHandle;
        /// <summary>
        /// Latches set when the first matching CCC descriptor is assigned to a role, so later
        /// 0x2902 descriptors are not taken for the same role.
        /// </summary>
        private bool cccIndicateAttrHandleDone;
        private bool cccNotifyAttrHandleDone;
        /// <summary>
        /// Set when the peer reports the written CCC value. WaitForAttributeResponse polls these
        /// flags and clears them.
        /// </summary>
        private bool cccNotifyAttrHandleSet;
        private bool cccIndicateAttrHandleSet;
        /// <summary>
        /// Current protocol step. It is written only through UpdateState under stateMutex and read
        /// without that mutex from many threads.
        /// </summary>
        private ushort appState;

        // BLE responses
        private bool moduleIbivBondsParamsRecorded = false;

        /// <summary>
        /// Together with moduleIbivBondsParamsRecorded, tracks a bond made in this session. It is
        /// set on encryption after SendBondRequest. In ConnectionDisconnectEvent, the pair decides
        /// whether a timeout deletes the bonds.
        /// </summary>
        private bool moduleBonded = false;

        /// <summary>
        /// Latest connection parameters from ConnectionStatusEvent, compared by
        /// VerifyConnectionParams.
        /// </summary>
        private ushort conIntervalUsed;
        private ushort conLatencyUsed;
        private ushort superTimeoutUsed;
        /// <summary>
        /// Set from the get-bonds response and zeroed after a successful delete. ChooseScanMode
        /// uses it to choose between connecting to the known device and scanning.
        /// </summary>
        private ushort numberOfBonds;
        private ushort numberOfAddressInWL;
        /// <summary>
        /// Created in BleInitialize and started by each ID or pairing-mode request.
        /// </summary>
        private Timer queryingIdTimer;
        private Timer separateThreadTimer;

        /// <summary>
        /// Assigned by SetPort and nulled by CancelSerialPort. Every sender checks
        /// serialPortDefined first rather than testing for null.
        /// </summary>
        private SerialPort blePort;
        /// <summary>
        /// Decided per advertisement by GapScanResponseEvent. Five enables bond requests on
        /// connection and makes ChangeMode send its command; Four makes ChangeMode a no-op.
        /// </summary>
        private BluetoothVersion bluetoothVersion = BluetoothVersion.Undefined;
        /// <summary>
        /// Taken from the advertising flags byte when that byte is 4 to 6; otherwise the previous
        /// value stays.
        /// </summary>
        private PairingMode pairingMode = PairingMode.Undefined;
        private ushort firmwareMajor;
        private ushort firmwareMinor;
        private ushort firmwareBuild;
        private ushort firmwarePatch;
        private int configurePortCounter;

        // flags
        private bool serialPortDefined = false;

        /// <summary>
        /// Result of the last system-info response. BleConfigureDongle stops before the bonding
        /// setup when it is false.
        /// </summary>
        private bool versionOK;
        /// <summary>
        /// True once the dongle has accepted the scan parameters. It lets StartScanning skip
        /// resending them, and BleDongleRemoved clears it.
        /// </summary>
        private bool setScanParametersOK;
        /// <summary>
        /// Polled by callers through GapEndProcedureFinished. It is false only while a GAP
        /// end-procedure command is pending.
        /// </summary>
        private bool gapEndProcedureDone;
        /// <summary>
        /// When true, public commands and most event handlers return early. BleStopCurrentProcedure
        /// and TryClosingPort set it, and only BleAllowProcedureAgain clears it.
        /// </summary>
        private bool stopCurrentProcess = false;
        /// <summary>
        /// Outcome of the last hello test. It stays unchanged when the hello command could not be
        /// sent.
        /// </summary>
        private bool dongleTestHelloOK;

        /// <summary>
        ///     Checks if is GAP procedure finished.
        /// </summary>
        /// <returns>
        ///     The <see cref="bool" />.
        /// </returns>
        public bool GapEndProcedureFinished()
        {
            return gapEndProcedureDone;
        }

        /// <summary>
        ///     The BLE stop current procedure.
        /// </summary>
        public void BleStopCurrentProcedure()
        {
            // The lock orders this write with the one in BleAllowProcedureAgain; the many readers
            // check the flag without taking it.
            lock (disconnectLock)
            {
                stopCurrentProcess = true;
            }
        }

        /// <summary>
        ///     The BLE allow new VM request.
        /// </summary>
        public void BleAllowProcedureAgain()
        {
            lock (disconnectLock)
            {
                stopCurrentProcess = false;
            }
        }

        /// <summary>
        ///     Puts the 'end procedure' command to the BLE dongle.
        ///     Puts the disconnect command to the BLE dongle.
        /// </summary>
        public void BleSendDisconnect()
        {
            // Before a link exists (connecting or scanning), only the GAP procedure is ended. From
            // service discovery onward, the link is dropped with a disconnect command.
            if (appState == STATE_CONNECTING)
            {
                BleGapEndProcedure();
            }
            else if (appState == STATE_SCANNING)
            {
                BleGapEndProcedure();
            }
            else if (appState == STATE_FINDING_SERVICES)
            {
                // Handles are cleared before disconnecting so the next connection rediscovers or
                // reloads them. The cpf handles and the Done latches are reset here too, which
                // ResetHandles does not do.
                dataSendAttrHandle = 0;
                remoteResponseAttrHandle = 0;
                remoteRequestAttrHandle = 0;
                cccIndicateAttrHandle = 0;
                cccNotifyAttrHandle = 0;
                cpfIndicateAttrHandle = 0;
                cpfINotifyAttrHandle = 0;
                cccIndicateAttrHandleDone = false;
                cccNotifyAttrHandleDone = false;
                // Marked done before the disconnect is sent, so GapEndProcedureFinished reports
                // true at once in these states.
                gapEndProcedureDone = true;
                var cmd = BleDongle.BLECommandConnectionDisconnect(bleConnectionHandle);
                WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
                // Two waits run in order: first the command response (up to 6 s), then the
                // disconnected event (up to 3 s). A timeout in either wait still lets the method
                // continue. If the send fails, nothing is awaited and metrologyValue is kept.
                if (serialPortDefined && BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("Disconnect");
                    WaitForDisconnectedEvent();
                    metrologyValue = "";
                    return;
                }
            }
            else if (appState == STATE_FINDING_ATTRIBUTES)
            {
                dataSendAttrHandle = 0;
                remoteResponseAttrHandle = 0;
                remoteRequestAttrHandle = 0;
                cccIndicateAttrHandle = 0;
                cccNotifyAttrHandle = 0;
                cpfIndicateAttrHandle = 0;
                cpfINotifyAttrHandle = 0;
                cccIndicateAttrHandleDone = false;
                cccNotifyAttrHandleDone = false;
                gapEndProcedureDone = true;
                var cmd = BleDongle.BLECommandConnectionDisconnect(bleConnectionHandle);
                WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
                if (serialPortDefined && BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("Disconnect");
                    WaitForDisconnectedEvent();
                    metrologyValue = "";
                    return;
                }
            }
            else if (appState == STATE_LISTENING_MEASUREMENTS)
            {
                dataSendAttrHandle = 0;
                remoteResponseAttrHandle = 0;
                remoteRequestAttrHandle = 0;
                cccIndicateAttrHandle = 0;
                cccNotifyAttrHandle = 0;
                cpfIndicateAttrHandle = 0;
                cpfINotifyAttrHandle = 0;
                cccIndicateAttrHandleDone = false;
                cccNotifyAttrHandleDone = false;
                gapEndProcedureDone = true;
                var cmd = BleDongle.BLECommandConnectionDisconnect(bleConnectionHandle);
                WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
                if (serialPortDefined && BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("Disconnect");
                    WaitForDisconnectedEvent();
                    metrologyValue = "";
                    return;
                }
            }
            else if (appState == STATE_BONDING)
            {
                dataSendAttrHandle = 0;
                remoteResponseAttrHandle = 0;
                remoteRequestAttrHandle = 0;
                cccIndicateAttrHandle = 0;
                cccNotifyAttrHandle = 0;
                cpfIndicateAttrHandle = 0;
                cpfINotifyAttrHandle = 0;
                cccIndicateAttrHandleDone = false;
                cccNotifyAttrHandleDone = false;
                gapEndProcedureDone = true;
                var cmd = BleDongle.BLECommandConnectionDisconnect(bleConnectionHandle);
                WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
                if (serialPortDefined && BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("Disconnect");
                    WaitForDisconnectedEvent();
                    metrologyValue = string.Empty;
                }
            }
            else if (appState == STATE_STANDBY)
            {
                // In standby nothing is connected or pending, so only the flag is set.
                gapEndProcedureDone = true;
            }
        }

        /// <summary>
        /// Writes an ASCII text command to the instrument's remote-request attribute as a write
        /// without response. Characters outside ASCII become '?' under Encoding.ASCII.
        /// remoteRequestAttrHandle must already hold a discovered or reloaded handle.
        /// </summary>
        public void SendRetroCommand(string data)
        {
            if (stopCurrentProcess) { return; }

            lock (retroCommandLock)
            {
                byte[] dataBytes = Encoding.ASCII.GetBytes(data);
                var cmd = BleDongle.BLECommandATTClientWriteCommand(bleConnectionHandle, remoteRequestAttrHandle, dataBytes);
                if (serialPortDefined)
                {
                    // Discarding pending input drops any unread bytes in the serial driver before
                    // the write. If the discard throws, a message is shown and nothing is sent.
                    try { blePort.DiscardInBuffer(); } catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("Erreur dans le module {0}({1})\r\n{2}", ex.StackTrace, ex.Message,
                            "An error occurs with BLE communication. Try to reconnect dongle."), "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // Runs on a pool thread through BeginInvoke, so the caller returns before the
                    // command is written.
                    AsyncCallback sendCallback = r =>
                    {
                        if (BleDongle.SendCommand(blePort, cmd) == 0)
                        {
                            WaitForResponseSignal("RetroCommand");
                            // Checked only after the response wait. BleIdentifyTdt sets this flag
                            // after this method returns. It is cleared here, so TdtSelfIdentified
                            // is raised at most once each time the flag is set.
                            if (instrumentSelfIdentify)
                            {
                                instrumentSelfIdentify = false;
                                OnTdtSelfIdentified(new EventArgs());
                            }
                        }
                    };
                    // EndInvoke is never called, so an exception thrown inside sendCallback is not
                    // rethrown to any caller.
                    AsyncCallback callback = syncState => { };
                    sendCallback.BeginInvoke(null, callback, null);
                }
            }
        }
        /// <summary>
        /// Reads serial port data when reception has occured. Sends data to BLE parser.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void BlePortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises this handler on a worker thread. The read happens under
            // ReadDataMutex so that ClosePort cannot close the port mid-read. The mutex is
            // released before parsing, so the handlers reached from parsing run without holding
            // it.
            if (serialPortDefined)
            {
                // A Mutex is owned per thread, so every path below must release it on this same
                // thread. An AbandonedMutexException still grants ownership, so swallowing it
                // keeps the later release valid.
                try { ReadDataMutex.WaitOne(); } catch (Exception) { }
                if (blePort.IsOpen)
                {
                    var mutexReleased = false;
                    try
                    {
                        // BytesToRead is sampled once; bytes that arrive after that wait for the
                        // next DataReceived call.
                        var bytesCount = blePort.BytesToRead;
                        var bytesBuffer = new byte[bytesCount];
                        blePort.Read(bytesBuffer, 0, bytesCount);
                        ReadDataMutex.ReleaseMutex();
                        mutexReleased = true;
                        for (var i = 0; i < bytesBuffer.Length; i++) { BleDongle.Parse(bytesBuffer[i]); }
                    }
                    catch { if (!mutexReleased) { ReadDataMutex.ReleaseMutex(); } MessageBox.Show(string.Format("An error occurs while reading data on BLE port. Some data may be lost. You should retry the measures."), "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
                else
                {
                    // The port is closed, so nothing is read, but the mutex taken above still has
                    // to be released.
                    ReadDataMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Entry point for finding an instrument. It re-arms the one-match-per-scan flag, then
        /// reaches ChooseScanMode through the ScanParametersSet event. That happens directly when
        /// the parameters were accepted earlier, and otherwise after they are sent.
        /// </summary>
        public void StartScanning()
        {
            if (stopCurrentProcess) { return; }

            if (appState != STATE_SCANNING)
            {
                lock (scanLock)
                {
                    scanningFoundMetrologyService = false;
                }
                if (setScanParametersOK)
                {
                    OnScanParamtersSet(new EventArgs());
                }
                else
                {
                    // Sent at most once per dongle insertion. BleGapSetScanParamsResponseEvent
                    // stores the acceptance in setScanParametersOK, and ChooseScanMode does
                    // nothing when the dongle rejected the parameters.
                    var cmd = BleDongle.BLECommandGAPSetScanParameters(200, 200, 1);
                    WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
                    if (serialPortDefined)
                    {
                        AsyncCallback sendCallback = r =>
                        {
                            if (BleDongle.SendCommand(blePort, cmd) == 0)
                            {
                                WaitForResponseSignal("StartScanning");
                                OnScanParamtersSet(new EventArgs());
                            }
                        };
                        AsyncCallback callback = syncState => { };
                        sendCallback.BeginInvoke(null, callback, null);
                    }
                }
            }
        }

        /// <summary>
        /// Must be called before RunMethodInSeparateThread, because the watchdog handlers read this
        /// value when the thread ends.
        /// </summary>
        public void SetCriticalAction(CriticalAction ca) { bleCriticalAction = ca; }

        /// <summary>
        /// Runs action in a separate thread
        /// </summary>
        /// <param name="action"></param>
        public void RunMethodInSeparateThread(Action action)
        {
            // The thread is a background thread, so it does not keep the process alive. A fresh
            // one-shot timer calls CheckSeparateThreadState every SEPARATE_THREAD_TIMEOUT ms,
            // re-arming itself until the thread ends or the check limit is reached.
            thread = new Thread(action.Invoke) { IsBackground = true };
            separateThreadTimer = new Timer(SEPARATE_THREAD_TIMEOUT);
            separateThreadTimer.Elapsed += CheckSeparateThreadState;
            separateThreadTimer.AutoReset = false;
            // The thread starts before the timer, so the first check comes about 600 ms after the
            // start.
            thread.Start();
            separateThreadTimer.Start();
        }

        /// <summary>
        /// Sends hello and waits up to 1 s on its own event. dongleTestHelloOK records the result
        /// for DongleBleTested and BleSeparateThreadFinished.
        /// </summary>
        public void TestDongleBle()
        {
            if (stopCurrentProcess) { return; }

            var cmd = BleDongle.BLECommandSystemHello();
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForHelloResponse();
                }
            }
        }

        /// <summary>
        /// Sets bonding and filtering mode and checks firmware version of dongle BLE
        /// </summary>
        /// <returns>Return is false if firmware version does not allow BLE proper communication</returns>
        public bool BleConfigureDongle()
        {
            // Runs synchronously, and each step can block for up to RESPONSE_TIMEOUT. The info
            // request comes first because its response sets versionOK; FirmwareVersionReady and
            // the address request still run when the version is rejected. The PS dump is last,
            // since its end marker starts Ble_PsKeysReady, which raises ConfigureDongleFinished.
            if (!serialPortDefined) { return false; }

            GetDongleInfos();
            OnFirmwareVersionReady(new EventArgs());
            BleGetSystemAddress();
            if (!versionOK)
            {
                return false;
            }

            BleSetBondable();
            BleSetSecurityParameters();

            // The bond count decides verifyHandles, which Ble_PsKeysReady uses during the dump
            // that follows, so this call must come before BlePsDump.
            BleGetBondsCommand();
            BleGapSetMode();
            BlePsDump();
            return true;
        }

        public bool GetHelloTestResult()
        {
            return dongleTestHelloOK;
        }

        /// <summary>
        ///     Registers all events to handle BLE states.
        ///     Events are specific to BGLib (producer of events) and this class (handler of events)
        /// </summary>
        public void BleInitialize()
        {
            //Bluegiga BLE communication events
            BleDongle.BLEResponseATTClientFindInformation += BleAttClientFindInformationResponseEvent;
            // Call once, before the port is opened. A repeated call adds every handler a second
            // time, so each response would be handled twice. queryingIdTimer, which
            // BleGetInstrumentId and BleGetPairingMode need, is created only here.
            BleDongle.BLEResponseATTClientAttributeWrite += BleAttClientWriteAttributeResponseEvent;
            BleDongle.BLEResponseATTClientWriteCommand += BleAttClientWriteCommandResponseEvent;
            BleDongle.BLEResponseATTClientReadByGroupType += AttClientReadGroupTypeResponseEvent;
            BleDongle.BLEResponseATTClientReadByHandle += AttClientReadByHandleResponseEvent;
            BleDongle.BLEEventATTClientGroupFound += AttClientGroupFoundEvent;
            BleDongle.BLEEventATTClientFindInformationFound += AttClientFindInformationFoundEvent;
            BleDongle.BLEEventATTClientProcedureCompleted += AttClientProcedureCompletedEvent;
            BleDongle.BLEEventATTClientAttributeValue += AttClientAttributeValueEvent;
            BleDongle.BLEResponseSystemHello += BleCommandHelloResponse;
            BleDongle.BLEResponseSystemWhitelistAppend += WhitelistAppendResponseEvent;
            BleDongle.BLEResponseSystemWhitelistRemove += WhitelistRemoveResponseEvent;
            BleDongle.BLEResponseSystemGetInfo += BleGetSystemInfosResponseEvent;
            BleDongle.BLEResponseSystemAddressGet += BleGetSystemAddressResponseEvent;

            BleDongle.BLEResponseGAPSetMode += BleGapSetModeResponseEvent;
            BleDongle.BLEResponseGAPConnectDirect += BleGapConnectDirectResponseEvent;
            BleDongle.BLEResponseGAPEndProcedure += BleGapEndProcedureResponseEvent;
            BleDongle.BLEResponseGAPSetFiltering += BleSetFilteringResponseEvent;
            BleDongle.BLEResponseGAPSetScanParameters += BleGapSetScanParamsResponseEvent;
            BleDongle.BLEResponseGAPConnectSelective += BleGapConnectSelectiveResponseEvent;
            BleDongle.BLEResponseGAPDiscover += BleGapDiscoverResponseEvent;
            BleDongle.BLEEventGAPScanResponse += GapScanResponseEvent;

            BleDongle.BLEResponseSMSetBondableMode += SetBondableModeResponseEvent;
            BleDongle.BLEResponseSMSetParameters += SetSmParametersResponseEvent;
            BleDongle.BLEResponseSMGetBonds += BleGetBondsResponseEvent;
            BleDongle.BLEResponseSMEncryptStart += EncryptStartResponseEvent;
            BleDongle.BLEResponseSMWhitelistBonds += BleSmWhitelistResponseEvent;
            BleDongle.BLEResponseSMDeleteBonding += BleDeleteAllBondsResponseEvent;
            BleDongle.BLEEventSMBondStatus += BondStatusEvent;
            BleDongle.BLEEventSMBondingFail += BondingFailedEvent;

            BleDongle.BLEResponseConnectionDisconnect += BleDisconnectResponseEvent;
            BleDongle.BLEEventConnectionDisconnected += ConnectionDisconnectEvent;
            BleDongle.BLEEventConnectionStatus += ConnectionStatusEvent;

            BleDongle.BLEResponseFlashErasePage += BlePsFlashErasePageResponseEvent;
            BleDongle.BLEResponseFlashPSDefrag += BlePsDefragResponseEvent;
            BleDongle.BLEResponseFlashPSDump += BlePsFlashDumpResponseEvent;
            BleDongle.BLEResponseFlashPSEraseAll += BleFlashEraseAllResponseEvent;
            BleDongle.BLEResponseFlashPSErase += BleFlashEraseResponseEvent;
            BleDongle.BLEResponseFlashPSLoad += BleFlashLoadResponseEvent;
            BleDongle.BLEResponseFlashPSSave += BleFlashSaveResponseEvent;
            BleDongle.BLEEventFlashPSKey += BleFlashPsKeyEvent;
            // Internal chain: each private event below runs its handler on the thread that raised
            // it. For example, the end-of-dump key leads through PsKeysDumped to Ble_PsKeysReady.
            ConnectionParametersChanged += BleConnectionParametersChanged;
            ConnectionEncrypted += BleEncryptedConnection;
            SeparateThreadTerminated += BleSeparateThreadFinished;
            SeparateThreadAborted += BleSeparateThreadAborted;
            PsKeysDumped += Ble_PsKeysReady;
            ScanParametersSet += ChooseScanMode;
            SmWhitelistBonds += ScanWhitelist;
            DisconnectAfterFailedBonding += DisconnectAfterDeletedBond;
            ConnectToDedicatedInstrument += ConnectToKnownDevice;
            CancelBondsOnModuleIbiv += StopGapDiscover;
            SaveAttributeHandles += SaveAttributesHandles;
            // AutoReset false makes the ID timer fire once per Start; each request in
            // BleGetInstrumentId or BleGetPairingMode starts it again.
            queryingIdTimer = new Timer(INSTRUMENT_ID_REQUEST_TIMEOUT);
            queryingIdTimer.Elapsed += CheckInstrumentId;
            queryingIdTimer.AutoReset = false;
        }

        /// <summary>
        /// Sends bonding request from dongle to peer instrument
        /// </summary>
        public void SendBondRequest()
        {
            // Asks the dongle to start encryption with the bonding argument set, blocking for up
            // to RESPONSE_TIMEOUT. It is called from ConnectionStatusEvent as well as from
            // outside, and the send result is not checked.
            var cmd = BleDongle.BLECommandSMEncryptStart(bleConnectionHandle, 1);
            WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
            if (serialPortDefined)
            {
                BleDongle.SendCommand(blePort, cmd);
                WaitForResponseSignal("SendBondRequest");
                // The encrypted branch of ConnectionStatusEvent reads userStartEncryption to mark
                // the new bond. serviceDiscoveryNeeded makes SaveAttributesHandles persist the
                // handles unless that branch clears it.
                userStartEncryption = true;
                serviceDiscoveryNeeded = true;
                UpdateState(STATE_BONDING);
                OnNewInstrumentConnected(new EventArgs());
            }
        }

        /// <summary>
        /// Sends deletes bonds command from dongle to peer instrument
        /// </summary>
        public void DeleteAllBonds()
        {
            // Passes 0xff as the bond handle. After the response, the stored attribute-handle keys
            // are erased and discovery is forced, so the next connection finds its handles afresh.
            var cmd = BleDongle.BLECommandSMDeleteBonding(0xff);
            WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
            if (serialPortDefined)
            {
                BleDongle.SendCommand(blePort, cmd);
                WaitForResponseSignal("DeleteAllBonds");
                DeletePrivateKeys();
                serviceDiscoveryNeeded = true;
                BondsUpdate(false);
            }
        }

        /// <summary>
        ///     Returns the status representing if the firmware version is compatible with BLE protocol
        /// </summary>
        public bool IsFirmwareOK()
        {
            return versionOK;
        }

        /// <summary>
        ///     Returns the firmware version of dongle BLE
        /// </summary>
        public string BleGetDongleVersion()
        {
            // The build number is not part of the string: major 1, minor 4 and patch 2 give
            // "1.4.2". Before any info response, or after BleDongleRemoved, the result is "0.0.0".
            return firmwareMajor + "." + firmwareMinor + "." + firmwarePatch;
        }

        /// <summary>
        ///     The BLE get dongle BLE state.
        /// </summary>
        /// <returns>The <see cref="ushort" />.</returns>
        public ushort GetDongleState()
        {
            return appState;
        }

        /// <summary>
        /// Save keys in BLE dongle through BGLib functions calls. Keys are saved in BLE dongle memory. 
        /// </summary>
        private void BlePsSave(ushort keyToSave, byte[] keyValue)
        {
            // Only keys 0x8000 to 0x807F inclusive (0x8000 + 0x7F) are written; any other key
            // returns silently. For example, 0x8006 is saved and 0x8082 is skipped.
            if (keyToSave < 0x8000 || keyToSave > (0x8000 + 0x7F))
            {
                return;
            }
            else
            {
                if (serialPortDefined)
                {
                    BleDongle.SendCommand(blePort, BleDongle.BLECommandFlashPSSave(keyToSave, keyValue));

                    WaitForResponseSignal("BlePsSave");

                    // keySavedOK is set by the save response only for result 0. Clearing it here
                    // makes the next save start from false.
                    if (keySavedOK)
                    {
                        keySavedOK = false;
                    }
                }
            }
        }

        /// <summary>
        /// Tells dongle to print its bonds to an output stream. Bonds are read as bonds are loaded in dongle.
        /// </summary>
        public void BlePsDump()
        {
            // Both lists are cleared first because key events append to psKeys and Ble_PsKeysReady
            // appends to listPeerDevices; without the clear, a second dump would duplicate
            // entries.
            psKeys.Clear();
            listPeerDevices.Clear();
            if (serialPortDefined)
            {
                // Waits only for the dump command's response. The keys themselves arrive as
                // separate flash key events, ending with key 0xffff.
                BleDongle.SendCommand(blePort, BleDongle.BLECommandFlashPSDump());
                WaitForResponseSignal("BlePsDump");
            }
        }

        /// <summary>
        ///     Resets the BLE communication state after the dongle has been removed.
        /// </summary>
        public void BleDongleRemoved()
        {
            // Returns to standby and detaches the receive handler; the try covers a null blePort.
            // Clearing setScanParametersOK makes the next StartScanning resend the parameters to
            // the new dongle.
            UpdateState(STATE_STANDBY);
            try { blePort.DataReceived -= BlePortDataReceived; } catch (Exception) { }
            firmwareBuild = 0;
            firmwareMajor = 0;
            firmwareMinor = 0;
            firmwarePatch = 0;
            setScanParametersOK = false;
        }

        private byte[] currentMacAddress;
        /// <summary>
        ///     Requests current metroBLE dongle's mac address.
        /// </summary>
        private void BleGetSystemAddress()
        {
            // The response handler stores the address in currentMacAddress before releasing the
            // wait below.
            if (stopCurrentProcess) { return; }

            var cmd = BleDongle.BLECommandSystemAddressGet();
            WriteLogFile("BleGetSystemAddress\n=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("BleGetSystemAddress");
                }
            }
        }

        /// <summary>
        /// Directly connects to peer instrument using specified MAC address supplied in parameter
        /// </summary>
        /// <param name="new_addr"></param>
        public void BleSendDirectConnectRequest(byte[] new_addr)
        {
            if (stopCurrentProcess) { return; }

            // Skipped while already connecting. It uses the random address type, and the state
            // moves to connecting after the response wait, even when that wait timed out.
            if (appState != STATE_CONNECTING)
            {
                // Same arguments as ConnectToKnownDevice except the third one, which is 0x64 here
                // and 0x20 there.
                var cmd = BleDongle.BLECommandGAPConnectDirect(new_addr, GAP_ADDRESS_TYPE_RANDOM, 0x60, 0x75, 0x64, 0);
                WriteLogFile("BleSendDirectConnectRequest\n=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
                if (serialPortDefined)
                {
                    if (BleDongle.SendCommand(blePort, cmd) == 0)
                    {
                        WaitForResponseSignal("BleSendDirectRequest");
                        UpdateState(STATE_CONNECTING);
                    }
                }
            }
        }

        /// <summary>
        /// Removed serial port connection.
        /// </summary>
        public void CancelSerialPort()
        {
            // After this, every sender skips its command and BlePortDataReceived ignores input,
            // since all of them check serialPortDefined.
            blePort = null;
            serialPortDefined = false;
        }

        public void UpdateState(ushort state)
        {
            // The mutex is held only for the assignment and must be released by this same thread.
            stateMutex.WaitOne();

            switch (state)
            {
                case STATE_STANDBY:
                    break;

                case STATE_SCANNING:
                    break;

                case STATE_CONNECTING:
                    break;

                case STATE_FINDING_SERVICES:
                    break;

                case STATE_FINDING_ATTRIBUTES:
                    break;

                case STATE_LISTENING_MEASUREMENTS:
                    break;

                case STATE_BONDING:
                    break;
            }

            appState = state;

            stateMutex.ReleaseMutex();
        }

        /// <summary>
        ///     Converts a byte[] to a string of 2 hexdecimal digits per bytes, each followed by a space. Example: [FF FF FF] is returned "ff ff ff ".
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        public static string ByteArrayToHexString(byte[] ba, bool keepOrder = true)
        {
            // With keepOrder=true the bytes are reversed twice and printed in their original order.
            // With keepOrder=false they are printed reversed. For example, {0x01, 0x02} gives "01 02
            // " or "02 01 ".
            var hex = new StringBuilder(ba.Length * 2);
            if (keepOrder)
            {
                ba = ba.Reverse().ToArray();
            }
            foreach (var b in ba.Reverse())
            {
                hex.AppendFormat("{0:x2} ", b);
            }
            return hex.ToString();
        }

        /// <summary>
        /// Iterates ID? or CFG BT? commands
        /// </summary>
        /// <returns></returns>
        public bool BleGetInstrumentIdAskingState()
        {
            return instrumentIdAsked;
        }

        /// <summary>
        /// Resets ID? or CFG BT? commands sending
        /// </summary>
        /// <returns></returns>
        public void BleResetInstrumentIdAskingState()
        {
            instrumentIdAsked = false;
        }
        
        /// <summary>
        /// Sends TDT to instrument
        /// </summary>
        public void BleIdentifyTdt()
        {
            if (stopCurrentProcess) { return; }

            //waiting for initializing attribute values
            var stopWatch = Stopwatch.StartNew();
            do
            {
                // This loop polls every 300 ms, until the CCC setup in
                // AttClientProcedureCompletedEvent marks it done or the response timeout has passed.
                Thread.Sleep(300);
            } while (!settingAttributesDone && stopWatch.ElapsedMilliseconds < RESPONSE_TIMEOUT);
            // Sent after the loop whether setup finished or the 6000 ms wait ran out.
            // SendRetroCommand's pool-thread callback reads the flag set on the next line only
            // after the write response.
            SendRetroCommand("TDT" + '\r');
            instrumentSelfIdentify = true;
        }

        /// <summary>
        /// Requests instrument ID
        /// </summary>
        public void BleGetInstrumentId()
        {
            if (stopCurrentProcess) { return; }

            // Sets the flag, starts the timer, then sends the request. If nothing clears
            // instrumentIdAsked within 2000 ms, CheckInstrumentId clears it and raises
            // AskingInstrumentIdTimeout.
            instrumentIdAsked = true;
            queryingIdTimer.Start();
            SendRetroCommand("ID?" + '\r');
        }

        public void BleGetPairingMode()
        {
            if (stopCurrentProcess) { return; }

            // Shares the flag and timer with BleGetInstrumentId, so a timeout raises the same
            // event whichever request was sent.
            instrumentIdAsked = true;
            queryingIdTimer.Start();
            SendRetroCommand("CFG BT?" + '\r');
        }

        /// <summary>
        /// Stops sending instrument ID command. Waiting for instrument response.
        /// </summary>
        /// 
        public void StopAskingInstrumentIdTimer()
        {
            // Stopping the timer before it fires suppresses the timeout event.
            // BleResetInstrumentIdAskingState has the same effect by clearing the flag that the
            // timer checks.
            queryingIdTimer.Stop();
        }

        /// <summary>
        /// Verifies acceptable connection parameters based on expected values by MTR. See TROP_RLV_Comm_Protocol for more info.
        /// </summary>
        /// <returns></returns>
        private bool VerifyConnectionParams()
        {
            // True only when the interval, latency and supervision timeout each equal these three
            // values exactly; any other combination gives false.
            if (conIntervalUsed != 0x20 || conLatencyUsed != 0x00 || superTimeoutUsed != 0x064)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops non connectable GAP state 
        /// </summary>
        private void StopGapDiscover(object sender, EventArgs e)
        {
            // Reached through CancelBondsOnModuleIbiv. In standby or listening states,
            // BleGapEndProcedure sends nothing.
            BleGapEndProcedure();
        }

        /// <summary>
        /// Stores number of bonds saved in dongle in BLE response event
        /// </summary>
        private void BleGetBondsResponseEvent(object sender, Bluegiga.BLE.Responses.SM.GetBondsEventArgs e)
        {
            // The count is stored before Set, so BleGetBondsCommand reads the new value when its
            // wait is released.
            numberOfBonds = e.bonds;
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on command. Event is part of filtering mode set => OPTIONAL
        /// </summary>
        private void BleSetFilteringResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.SetFilteringEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Delete key in BLE dongle based on hex value which key is stored in dongle's memory
        /// </summary>
        private void DeleteOnePsKey(ushort key)
        {
            // Erases one PS key and waits for the response. psKeys is not updated, so the erased
            // key stays listed until the next dump.
            var cmd = BleDongle.BLECommandFlashPSErase(key);
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("DeleteOnePsKey");
                }
            }
        }

        /// <summary>
        /// Calls delete key method to destroy all keys saved in dongle's memory
        /// </summary>
        private void DeletePrivateKeys()
        {
            // Erases only the handle keys present in the last dump; peer address records and other
            // keys are kept. A handle saved after that dump is not in psKeys and so is not erased.
            foreach (var dev in psKeys)
            {
                switch (dev.Key)
                {
                    case DATA_SEND_ATTR_HANDLE_KEY:
                        DeleteOnePsKey(DATA_SEND_ATTR_HANDLE_KEY);
                        break;

                    case REMOTE_RESPONSE_ATTR_HANDLE_KEY:
                        DeleteOnePsKey(REMOTE_RESPONSE_ATTR_HANDLE_KEY);
                        break;

                    case REMOTE_REQUEST_ATTR_HANDLE_KEY:
                        DeleteOnePsKey(REMOTE_REQUEST_ATTR_HANDLE_KEY);
                        break;

                    case CCC_INDICATE_ATTR_HANDLE_KEY:
                        DeleteOnePsKey(CCC_INDICATE_ATTR_HANDLE_KEY);
                        break;

                    case CCC_NOTIFY_ATTR_HANDLE_KEY:
                        DeleteOnePsKey(CCC_NOTIFY_ATTR_HANDLE_KEY);
                        break;
                }
            }
        }

        /// <summary>
        /// Waiting for dongle disconnect response event
        /// </summary>
        private void WaitForDisconnectedEvent()
        {
            WaitForDisconnectEventTreated();
        }

        /// <summary>
        /// Waiting for response signal
        /// </summary>
        private WaitStatus WaitForDisconnectEventTreated(int timeoutMs = DISCONNECT_TIMEOUT)
        {
            // Returns Timeout when no disconnect event arrives within timeoutMs.
            // WaitForDisconnectedEvent ignores which result it gets.
            if (!disconnectEventReceived.WaitOne(timeoutMs))
            {
                return WaitStatus.Timeout;
            }
            return WaitStatus.Success;
        }

        /// <summary>
        /// Waiting for response signal
        /// </summary>
        /// <param name="caller"></param>
        private void WaitForResponseSignal(string caller)
        {
            // caller is only a label, and the wait status is dropped. Every caller therefore
            // continues after at most RESPONSE_TIMEOUT, whether or not the response came.
            WaitForResponseTreated();
        }

        /// <summary>
        /// Waiting for hello response signal
        /// </summary>
        private void WaitForHelloResponse()
        {
            if (WaitForHelloResponseTreated() == WaitStatus.Success)
            {
                dongleTestHelloOK = true;
            }
            else
            {
                dongleTestHelloOK = false;
            }
        }

        /// <summary>
        /// Waiting for response signal
        /// </summary>
        private WaitStatus WaitForHelloResponseTreated(int timeoutMs = 1000)
        {
            if (!responseHelloReceived.WaitOne(timeoutMs))
            {
                return WaitStatus.Timeout;
            }
            return WaitStatus.Success;
        }

        /// <summary>
        /// Waiting for response signal
        /// </summary>
        private WaitStatus WaitForResponseTreated(int timeoutMs = RESPONSE_TIMEOUT)
        {
            if (!responseReceivedSignal.WaitOne(timeoutMs))
            {
                return WaitStatus.Timeout;
            }
            return WaitStatus.Success;
        }
        /// <summary>
        ///     Ble_system_address_get_response: saves current MAC address. See BLE 1.5 reference guide.
        /// </summary>
        private void BleGetSystemAddressResponseEvent(object sender, Bluegiga.BLE.Responses.System.AddressGetEventArgs e)
        {
            //Storing mac address value
            currentMacAddress = e.address;
            // Set after storing the address, so BleGetSystemAddress returns with currentMacAddress
            // filled.
            responseReceivedSignal.Set();
        }

        /// <summary>
        ///     Ble_system_get_info_response: saves infos from dongle such as firmware version. See BLE 1.5 reference guide.
        ///     If firmware is too old for BLE communication with instrument, the program asks technician to reflash dongle.
        /// </summary>
        private void BleGetSystemInfosResponseEvent(object sender, GetInfoEventArgs e)
        {
            // Starts at Ok, and each failing test overwrites the result, so the last failing test
            // names the cause. Any result other than Ok makes versionOK false. Example: firmware
            // 1.3 sets Firmware, then build 2 overwrites it with Build; versionOK is false either
            // way.
            firmwareVersionCheck = FirmwareVersion.Ok;
            firmwareMajor = e.major;
            firmwareMinor = e.minor;
            firmwareBuild = e.build;
            firmwarePatch = e.patch;
            // Major 0 fails, major 1 needs a minor of 4 or more, and major 2 or above passes
            // whatever the minor. For example, 1.4 and 2.0 pass while 1.3 fails.
            if (firmwareMajor < 1)
            {
                firmwareVersionCheck = FirmwareVersion.Firmware;
            }
            else if (firmwareMajor == 1 && firmwareMinor < 4)
            {
                firmwareVersionCheck = FirmwareVersion.Firmware;
            }
            // The build, protocol, hardware and link-layer tests apply whatever the major version
            // is, so 2.0 with build 2 still fails.
            if (firmwareBuild < 3)
            {
                firmwareVersionCheck = FirmwareVersion.Build;
            }
            if (e.protocol_version < 1)
            {
                firmwareVersionCheck = FirmwareVersion.Protocol;
            }
            if (e.hw < 3)
            {
                firmwareVersionCheck = FirmwareVersion.Hardware;
            }
            if (firmwarePatch < 0)
            {
                firmwareVersionCheck = FirmwareVersion.Patch;
            }
            if (e.ll_version < 3)
            {
                firmwareVersionCheck = FirmwareVersion.LinkLayer;
            }

            switch (firmwareVersionCheck)
            {
                case FirmwareVersion.Firmware:
                    versionOK = false;
                    break;

                case FirmwareVersion.Patch:
                    versionOK = false;
                    break;

                case FirmwareVersion.Protocol:
                    versionOK = false;
                    break;

                case FirmwareVersion.Hardware:
                    versionOK = false;
                    break;

                case FirmwareVersion.LinkLayer:
                    versionOK = false;
                    break;

                case FirmwareVersion.Build:
                    versionOK = false;
                    break;

                case FirmwareVersion.Ok:
                    versionOK = true;
                    break;

                case FirmwareVersion.Undefined:
                    versionOK = false;
                    break;

                default:
                    versionOK = false;
                    break;
            }
            // Reset before Set, so BleConfigureDongle, waiting on the signal, already sees
            // versionOK written.
            firmwareVersionCheck = FirmwareVersion.Undefined;
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Connects directly to known device based on its Mac address. These devices contains keys which means they are bonded.
        /// </summary>
        private void ConnectToKnownDevice(object sender, EventArgs e)
        {
            // Reached through ConnectToDedicatedInstrument when bonds exist. It connects to the
            // first stored peer on a pool thread and moves to connecting after the response wait.
            // With no stored peer, nothing is sent.
            if (listPeerDevices.Count > 0)
            {
                var cmd = BleDongle.BLECommandGAPConnectDirect(listPeerDevices.ElementAt(0).MacAddress, GAP_ADDRESS_TYPE_RANDOM, 0x60, 0x75, 0x20, 0);
                if (serialPortDefined)
                {
                    AsyncCallback sendCallback = r =>
                    {
                        if (BleDongle.SendCommand(blePort, cmd) == 0)
                        {
                            WaitForResponseSignal("ConnectToKnownDevice");
                            UpdateState(STATE_CONNECTING);
                        }
                    };
                    AsyncCallback callback = syncState => { };
                    sendCallback.BeginInvoke(null, callback, null);
                }
            }
        }

        /// <summary>
        /// Logs response on the GAP mode specified. Not relevant to wireless metrology here.
        /// </summary>
        private void BleGapSetModeResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.SetModeEventArgs e)
        {
            var resultString = e.result == 0x00 ? "success" : "an error occured";
            WriteLogFile(String.Format("ble_gap_setMode_response:" + Environment.NewLine +
                                       "\tresult={0}, " + Environment.NewLine, resultString));
            responseReceivedSignal.Set();
        }
        /// <summary>
        /// Sets GAP mode 
        /// </summary>
        private void BleGapSetMode()
        {
            if (stopCurrentProcess) { return; }

            // Passes GAP_DISCOVER_LIMITED (0x00) and 0 as the two mode arguments; the result is
            // only logged.
            var cmd = BleDongle.BLECommandGAPSetMode(GAP_DISCOVER_LIMITED, 0);
            WriteLogFile(string.Format("BLE_GAPsetMode" + Environment.NewLine) );
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("BleGapSetMode");
                }
            }
        }
        /// <summary>
        /// Logs response on command. Event is a response to BLE_GAPreadGroupType_Command. Event denotes discovery procedure has started.
        /// </summary>
        private void AttClientReadGroupTypeResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.ReadByGroupTypeEventArgs e)
        {
            WriteLogFile(String.Format("attClientReadGroupTypeResponseEvent " + Environment.NewLine));
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on the connection status event => Encrypts connection if bonding is already exists. Increases bonds counters if connection is confirmed.
        /// </summary>
        private void ConnectionStatusEvent(object sender, Bluegiga.BLE.Events.Connection.StatusEventArgs e)
        {
            // Raised by the dongle for each change in connection state. The address, handle and
            // parameters are recorded even when stopCurrentProcess is set; only the follow-up
            // actions are skipped.
            var connectLog = string.Format(
                        "ble_evt_connection_status: connection={0}, flags={1}, address=[ {2}],\naddress_type={3},\nconn_interval={4},\ntimeout={5},\nlatency={6},\nbonding={7}" + Environment.NewLine,
                        e.connection, e.flags, ByteArrayToHexString(e.address), e.address_type, e.conn_interval, e.timeout, e.latency, e.bonding);
            WriteLogFile(connectLog);
            if (stopCurrentProcess) { return; }

            if (!btAddresses.Contains(e.address))
            {
                btAddresses.Add(e.address);
            }
            // The handle is taken from every status event, so later commands address the latest
            // connection.
            bleConnectionHandle = e.connection;
            conIntervalUsed = e.conn_interval;
            conLatencyUsed = e.latency;
            superTimeoutUsed = e.timeout;

            // Branch order matters because the masks overlap. Flags 0x07 match the completed test
            // first. 0x0B fails the completed test, since (0x0B & 5) is 1, and takes the encrypted
            // branch. 0x09 reaches parameters-changed. 0x01 alone reaches the last branch.
            if ((e.flags & CONNECTION_COMPLETED) == CONNECTION_COMPLETED)
            {
                if (stopCurrentProcess) { return; }
                OnNewInstrumentConnected(new EventArgs());

                // A bonding value of 0xff is handled as no stored bond. A version 5 instrument
                // advertising unbonded mode is asked to bond, anything else goes straight to
                // discovery, and BondsUpdate reports false.
                if (e.bonding == 0xff)
                {
                    if (bluetoothVersion == BluetoothVersion.Five && pairingMode==PairingMode.Unbonded)
                    {
                        SendBondRequest();
                    }
                    else
                    {
                        DoServiceDiscovery();
                    }
                    BondsUpdate?.Invoke(false);
                }
                else if (e.bonding == 0)
                {
                    // Bond index 0: a version 5 peer in bonded mode is asked to encrypt with the
                    // bond. A version 5 peer in any other mode gets no follow-up here. Older peers
                    // go to discovery through ConnectionEncrypted. Other bond indexes get no
                    // follow-up.
                    if(bluetoothVersion==BluetoothVersion.Five)
                    {
                        if(pairingMode==PairingMode.Bonded)
                        {
                            SendBondRequest();
                        }
                    }
                    else 
                    {
                        OnConnectionEncrypted(new EventArgs());
                    }                    
                    BondsUpdate?.Invoke(true);
                }
                
            }
            else if ((e.flags & CONNECTION_ENCRYPTED) == CONNECTION_ENCRYPTED)
            {
                if (stopCurrentProcess) { return; }
                // userStartEncryption marks that this encryption follows SendBondRequest, so the
                // bond is recorded as new and unconfirmed. Clearing serviceDiscoveryNeeded makes
                // SaveAttributesHandles skip its PS writes on this connection.
                if (userStartEncryption)
                {
                    moduleIbivBondsParamsRecorded = false;
                    moduleBonded = true;
                    serviceDiscoveryNeeded = false;
                    userStartEncryption = false;
                    BondsUpdate?.Invoke(true);
                }
                OnConnectionEncrypted(new EventArgs());
            }
            else if (((e.flags & CONNECTION_PARAMETERS_CHANGED) == CONNECTION_PARAMETERS_CHANGED))
            {
                // Only raises the internal event, whose handler runs VerifyConnectionParams.
                OnConnectionParametersChanged(new EventArgs());
            }
            else if ((e.flags & CONNECTION_CONNECTED) == CONNECTION_CONNECTED)
            {
                if (stopCurrentProcess) { return; }
                OnConnectionEncrypted(new EventArgs());
            }
        }

        /// <summary>
        /// Logs response on command. Event is defined in BLE protocol. 
        /// Event is a response to BLE_ATTreadbyhandle_Command. 
        /// Event results in immediate response if bond does not exist.
        /// </summary>
        private void AttClientReadByHandleResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.ReadByHandleEventArgs e)
        {
            responseReceivedSignal.Set();
            WriteLogFile(string.Format("attClientReadByHandleResponseEvent: connection={0}, result={1}" + Environment.NewLine, e.connection, e.result));
        }

        /// <summary>
        /// Logs response on the connection disconnect event
        /// </summary>
        private void ConnectionDisconnectEvent(object sender, DisconnectedEventArgs e)
        {
            WriteLogFile(string.Format("ble_evt_disconnected: connection={0}, reason={1}", e.connection, "0x" + e.reason.ToString("X4")));
            // A CONNECTION_TIMEOUT disconnect of a bond made in this session, when no earlier
            // disconnect confirmed it, deletes all bonds. A disconnect with any other reason marks
            // that bond confirmed. Example: bond, then timeout, and the bonds are deleted; bond, a
            // normal disconnect, then a later timeout, and the bond is kept.
            if (e.reason == CONNECTION_TIMEOUT)
            {
                if (moduleBonded)
                {
                    if (!moduleIbivBondsParamsRecorded)
                    {
                        //The peer didn't confirm bond so we remove it to allow other instruments to talk to the dongle
                        AsyncCallback sendCallback = r =>
                        {
                            // DeleteAllBonds blocks on command responses, so it runs on a pool
                            // thread instead of the thread delivering this event.
                            DeleteAllBonds();
                        };
                        AsyncCallback callback = syncState => { };
                        sendCallback.BeginInvoke(null, callback, null);
                    }
                    moduleBonded = false;
                    BondsUpdate?.Invoke(false);
                }
            }
            else
            {
                if (moduleBonded)
                {
                    moduleIbivBondsParamsRecorded = true;
                }
            }
            // The state, the wait signal and the public event follow in that order, so a
            // BleSendDisconnect waiting on the signal already sees standby when it is released.
            UpdateState(STATE_STANDBY);
            disconnectEventReceived.Set();
            OnDisconnectedEvent(new EventArgs());
        }

        /// <summary>
        /// Logs response on group. Event generated when a group is found for which a UUID match has been set as a parameter in BLE_GAPreadGroupType when starting discovery procedure.
        /// </summary>
        private void AttClientGroupFoundEvent(object sender, GroupFoundEventArgs e)
        {
            WriteLogFile(string.Format("ble_evt_attclient_group_found: connection={0}, start={1}, end={2}, uuid=[ {3}]" + Environment.NewLine,
                e.connection, e.start, e.end, ByteArrayToHexString(e.uuid, false)));
            // The group UUID arrives little-endian, which is the byte order the
            // metrologyUuidRevert array is stored in. The log call passes keepOrder=false, so that
            // line prints the bytes in the opposite order.
            if (e.uuid.SequenceEqual(metrologyUuidRevert))
            {
                WriteLogFile(String.Format("Found attribute group for service w/UUID=TROP LONG: start={0}, end={1}", e.start, e.end) + Environment.NewLine);
                attHandleSearchStart = e.start;
                attHandleSearchEnd = e.end;
            }
        }

        /// <summary>
        /// Logs response on command event. Event is a response to BLE_GAPfindInformation_Command. Event denotes discovery procedure uses handles in order to find attributes.
        /// </summary>
        private void AttClientFindInformationFoundEvent(object sender, FindInformationFoundEventArgs e)
        {
            // Each found descriptor is matched by its UUID bytes. A 0x2902 descriptor, {0x02,
            // 0x29} in little-endian order, becomes the notify CCC if the remote response handle
            // is already known, and otherwise the indicate CCC if the data send handle is known;
            // each role latches on its first assignment. Example order data send, CCC, remote
            // response, CCC: the first CCC becomes indicate and the second becomes notify.
            var uuid = e.uuid;
            WriteLogFile(string.Format("ble_evt_attclient_find_information_found: connection={0}, chrhandle={1}, uuid=[ {2}]" + Environment.NewLine,
                                       e.connection, e.chrhandle, ByteArrayToHexString(uuid)));

            if (uuid.SequenceEqual(metrologyDataSendUuid))
            {
                WriteLogFile(String.Format("Found attribute DATA SEND w/UUID=0x5010: handle={0}", e.chrhandle) + Environment.NewLine);
                dataSendAttrHandle = e.chrhandle;
            }
            else if (uuid.SequenceEqual(metrologyRemoteRequestUuid))
            {
                WriteLogFile(String.Format("Found attribute REMOTE REQUEST w/UUID=0x5012: handle={0}", e.chrhandle) + Environment.NewLine);
                remoteRequestAttrHandle = e.chrhandle;
            }
            else if (uuid.SequenceEqual(metrologyRemoteResponseUuid))
            {
                WriteLogFile(String.Format("Found attribute REMOTE RESPONSE w/UUID=0x5013: handle={0}", e.chrhandle) + Environment.NewLine);
                remoteResponseAttrHandle = e.chrhandle;
            }
            else if (uuid.SequenceEqual(new byte[] { 0x02, 0x29 }) && remoteResponseAttrHandle > 0 && !cccNotifyAttrHandleDone)
            {
                WriteLogFile(String.Format("Found attribute NOTIFY CCC w/UUID=0x2902: handle={0}", e.chrhandle) + Environment.NewLine);
                cccNotifyAttrHandle = e.chrhandle;
                cccNotifyAttrHandleDone = true;
            }
            else if (uuid.SequenceEqual(new byte[] { 0x02, 0x29 }) && dataSendAttrHandle > 0 && !cccIndicateAttrHandleDone)
            {
                WriteLogFile(String.Format("Found attribute INDICATE CCC w/UUID=0x2902: handle={0}", e.chrhandle) + Environment.NewLine);
                cccIndicateAttrHandle = e.chrhandle;
                cccIndicateAttrHandleDone = true;
            }
        }

        private void WriteLogFile(string textToLog) 
        { 
        }

        private static void Log(string logMessage, TextWriter w)
        {
            // Write a single line
            w.Write("\r\nLog Entry : ");
            w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
            w.WriteLine("  :");
            w.WriteLine("  :{0}", logMessage);
            w.WriteLine("-------------------------------");
        }

        /// <summary>
        /// Requests bonds counter
        /// </summary>
        private void BleGetBondsCommand()
        {
            // With bonds present, the stored handles are checked during the dump (verifyHandles);
            // with none, discovery is forced. In both cases the padlock event follows the bond
            // report.
            var cmd = BleDongle.BLECommandSMGetBonds();
            if (serialPortDefined)
            {
                BleDongle.SendCommand(blePort, cmd);

                WaitForResponseSignal("BleGetBondsCommand");
                if (numberOfBonds > 0)
                {
                    verifyHandles = true;
                    BondsUpdate?.Invoke(true);
                }
                else
                {
                    serviceDiscoveryNeeded = true;
                    BondsUpdate?.Invoke(false);
                }
                OnDisplayPadlock(new EventArgs());
            }
        }

        /// <summary>
        /// Logs response on find information command.
        /// </summary>
        private void BleAttClientFindInformationResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.FindInformationEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on command event.
        /// </summary>
        private void BlePsFlashErasePageResponseEvent(object sender, Bluegiga.BLE.Responses.Flash.ErasePageEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on command event. PS defrag command iterates on GAP command.
        /// </summary>
        private void BlePsDefragResponseEvent(object sender, Bluegiga.BLE.Responses.Flash.PSDefragEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on PS dump.
        /// </summary>
        private void BlePsFlashDumpResponseEvent(object sender, Bluegiga.BLE.Responses.Flash.PSDumpEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Stores each PS key. Key 0xffff marks the end of the dump.
        /// </summary>
        private void BleFlashPsKeyEvent(object sender, Bluegiga.BLE.Events.Flash.PSKeyEventArgs e)
        {
            // Runs once per stored key during a dump. The 0xffff terminator is not stored; it
            // starts Ble_PsKeysReady synchronously on this thread.
            var devTemp = new PsKey { Key = e.key };
            if (devTemp.Key != 0xffff)
            {
                devTemp.Value = e.value;
                psKeys.Add(devTemp);
            }
            else
            {
                OnPsKeysDumped(new EventArgs());
            }
        }

        /// <summary>
        /// Logs response on PS erase all command
        /// </summary>
        private void BleFlashEraseAllResponseEvent(object sender, Bluegiga.BLE.Responses.Flash.PSEraseAllEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on PS erase command.
        /// </summary>
        private void BleFlashEraseResponseEvent(object sender, Bluegiga.BLE.Responses.Flash.PSEraseEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on PS load command. Values are loaded in dongle memory.
        /// </summary>
        private void BleFlashLoadResponseEvent(object sender, Bluegiga.BLE.Responses.Flash.PSLoadEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on PS save command => Can lead to success or failure in key save.
        /// </summary>
        private void BleFlashSaveResponseEvent(object sender, Bluegiga.BLE.Responses.Flash.PSSaveEventArgs e)
        {
            responseReceivedSignal.Set();
            if (e.result == 0)
            {
                keySavedOK = true;
            }
        }

        /// <summary>
        /// Logs response on attribute procedure completed event by iterating on BLE commands. This is a crucial method because it determines what's next to do. Several commands are called in this method.
        /// </summary>
        private void AttClientProcedureCompletedEvent(object sender, ProcedureCompletedEventArgs e)
        {
            // Each finished GATT procedure advances discovery. In the service phase it starts the
            // attribute search over the service's handle range. In the attribute phase it writes
            // both CCC descriptors once their handles are known, ending in the listening state.
            WriteLogFile(String.Format("ble_evt_attclient_procedure_completed: connection={0}, result={1}, chrhandle={2}" + Environment.NewLine,
                                       e.connection, e.result, e.chrhandle));
            if (stopCurrentProcess) { return; }

            if (appState == STATE_FINDING_SERVICES)
            {
                // attHandleSearchEnd > 0 shows that the group search found the metrology service.
                // The latches are cleared before the search so its CCC descriptors can be
                // assigned.
                if (attHandleSearchEnd > 0)
                {
                    var cmd = BleDongle.BLECommandATTClientFindInformation(e.connection, attHandleSearchStart, attHandleSearchEnd);                    
                    cccNotifyAttrHandleDone = false;
                    cccIndicateAttrHandleDone = false;
                    settingAttributesDone = false;
                    AsyncCallback sendCallback = r =>
                    {
                        if (serialPortDefined)
                        {
                            // The state changes before sending, so the procedure-completed event
                            // that ends this search is handled in the attribute phase.
                            UpdateState(STATE_FINDING_ATTRIBUTES);
                            if (BleDongle.SendCommand(blePort, cmd) == 0)
                            {
                                WaitForResponseSignal("AttClientProcedureCompletedEvent");
                            }
                        }
                    };
                    AsyncCallback callback = syncState => { };
                    sendCallback.BeginInvoke(null, callback, null);
                }
                else
                {
                    WriteLogFile("Could not find 'Metrology' service with UUID 0x5000" + Environment.NewLine);
                }
            }
            else if (appState == STATE_FINDING_ATTRIBUTES)
            {
                // Runs once per discovery: settingAttributesDone blocks a second pass from later
                // procedure-completed events, including those caused by these writes.
                if (cccNotifyAttrHandle > 0 && cccIndicateAttrHandle > 0 && !settingAttributesDone)
                {
                    // Writes {1, 0}, the little-endian CCC value 0x0001 that enables notifications
                    // in GATT. The indicate CCC below gets {2, 0}, the value 0x0002 for
                    // indications.
                    var cmd = BleDongle.BLECommandATTClientAttributeWrite(e.connection, cccNotifyAttrHandle, new byte[] { 1, 0 });
                    WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);

                    AsyncCallback sendCallback = r =>
                    {
                        if (serialPortDefined)
                        {
                            if (BleDongle.SendCommand(blePort, cmd) == 0)
                            {
                                WaitForResponseSignal("AttClientProcedureCompletedEvent");
                            }
                        }
                    };
                    AsyncCallback callback = syncState => { };
                    sendCallback.BeginInvoke(null, callback, null);

                    // Both send lambdas capture the same cmd variable, so the notify write must be
                    // picked up by its pool thread before cmd is reassigned below. This 1500 ms
                    // sleep on the event thread allows time for that.
                    Thread.Sleep(1500);
                    cmd = BleDongle.BLECommandATTClientAttributeWrite(e.connection, cccIndicateAttrHandle, new byte[] { 2, 0 });
                    WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);

                    AsyncCallback newSendCallback = q =>
                    {
                        if (serialPortDefined)
                        {
                            if (BleDongle.SendCommand(blePort, cmd) == 0)
                            {
                                WaitForResponseSignal("AttClientProcedureCompletedEvent");
                                // The listening state, handle persistence and ConnectedEvent
                                // follow only a successful send of the indicate write, after its
                                // response wait.
                                UpdateState(STATE_LISTENING_MEASUREMENTS);
                                OnSaveAttributeHandles(new EventArgs());
                                OnConnectedEvent(new EventArgs());
                            }
                        }
                    };
                    AsyncCallback newCallback = syncState => { };
                    newSendCallback.BeginInvoke(null, newCallback, null);

                    // settingAttributesDone becomes true about 2500 ms after this branch began;
                    // BleIdentifyTdt polls it before sending TDT.
                    Thread.Sleep(1000);
                    settingAttributesDone = true;
                }
                else if (appState == STATE_LISTENING_MEASUREMENTS && e.result == 0)
                {
                    OnConnectedEvent(new EventArgs());
                }
            }
        }

        private void WaitForAttributeResponse(ushort handle)
        {
            // Busy-waits without sleeping until the Set flag for the given handle is true or 5000
            // ms have passed, then clears both flags. A handle matching neither CCC keeps polling
            // until the timeout.
            var returnValue = false;
            var stopWatch = Stopwatch.StartNew();
            while (!returnValue)
            {
                if (handle == cccIndicateAttrHandle)
                {
                    returnValue = cccIndicateAttrHandleSet;
                }
                else if (handle == cccNotifyAttrHandle)
                {
                    returnValue = cccNotifyAttrHandleSet;
                }
                if (stopWatch.ElapsedMilliseconds >= 5000) { break; }//Timeout after 5s
            }
            cccIndicateAttrHandleSet = false;
            cccNotifyAttrHandleSet = false;
        }

        /// <summary>
        /// Logs response on attribute values changed on peer instrument.
        /// Event also handles setting attribute values. This is a crucial method because it determines what's next to do. Several commands are called in this method.
        /// </summary>
        private void AttClientAttributeValueEvent(object sender, AttributeValueEventArgs e)
        {
            if (stopCurrentProcess) { return; }

            WriteLogFile(String.Format(
                                       "ble_evt_attclient_attribute_value: connection={0}, atthandle={1}, type={2}, value=[ {3}]" + Environment.NewLine,
                                       e.connection, e.atthandle, e.type, ByteArrayToHexString(e.value)));
            // Values on the CCC handles are read-backs of the configuration; values on any other
            // handle are instrument text.
            if (e.atthandle == cccNotifyAttrHandle)
            {
                if (e.value.Length >= 2)
                {
                    if (e.value[0] == 0x01 && e.value[1] == 0x00)
                    {
                        cccNotifyAttrHandleSet = true;
                    }
                }
            }
            else if (e.atthandle == cccIndicateAttrHandle)
            {
                if (e.value.Length >= 2)
                {
                    if (e.value[0] == 0x02 && e.value[1] == 0x00)
                    {
                        cccIndicateAttrHandleSet = true;
                    }
                }
            }
            else
            {
                // Each byte becomes the char with the same code, 0 to 255, with no decoding. A
                // line split across notifications is joined: "12.3" followed by "4" and a carriage
                // return yields one NewValue of "12.34" with the carriage return kept. A carriage
                // return that is not the last character of a notification does not end a value.
                for (var i = 0; i < e.value.Length; i++)
                {
                    metrologyValue += ((char)e.value[i]).ToString();
                }

                //Watch for general info in BLE protocol context : '\r' = Carriage return
                if (metrologyValue.EndsWith("\r"))
                {
                    var newValueEventArgs = new NewValueEventArgs
                    {
                        InstrumentValue = metrologyValue
                    };
                    metrologyValue = string.Empty;
                    OnNewValue(newValueEventArgs);
                }
            }
        }

        /// <summary>
        /// Logs response on GAP discover.
        /// </summary>
        private void BleGapDiscoverResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.DiscoverEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on GAP direct connect.
        /// </summary>
        private void BleGapConnectDirectResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.ConnectDirectEventArgs e)
        {
            WriteLogFile(String.Format("BLE_evt_gap_connect_direct_response:" + Environment.NewLine +
                                       "\nresult={0}" + Environment.NewLine, e.result));
            responseReceivedSignal.Set();            
        }

        /// <summary>
        /// Old method of connection. Useless for now.
        /// </summary>
        private void ConnectWithoutBonding(object sender, ElapsedEventArgs e)
        {
            if (stopCurrentProcess) { return; }
            serviceDiscoveryNeeded = true;
            BondsUpdate?.Invoke(false);
            OnConnectionEncrypted(new EventArgs());
        }

        /// <summary>
        /// Verifies if every attribute is set correctly, meaning that dongle stored the map either in memory.
        /// If it needs to verify any attributes, it returns false.
        /// If attribute map is correct, it returns true.
        /// </summary>
        private bool CheckAttributesHandles()
        {
            // With bonds, the result is true only if all five handles are nonzero. A missing
            // remote request handle, for example, gives false, and Ble_PsKeysReady then forces
            // discovery. With no bonds, it erases the stored handle keys and returns true.
            var handlesAreOk = true;  //OK initialy
            if (numberOfBonds > 0) //We have a bond to verify the handles coherence
            {
                if (dataSendAttrHandle == 0) { handlesAreOk = false; }

                if (remoteResponseAttrHandle == 0) { handlesAreOk = false; }

                if ((cccIndicateAttrHandle == 0)) { handlesAreOk = false; }

                if ((cccNotifyAttrHandle == 0)) { handlesAreOk = false; }

                if ((remoteRequestAttrHandle == 0)) { handlesAreOk = false; }
            }
            else
            {
                DeletePrivateKeys();
            }
            return handlesAreOk;
        }

        /// <summary>
        /// This is a timer event method checking if instrument ID response has been sent.
        /// This condition is always checked because 2 types of device can be found. MTR ones (with firmware version which supports BLE communication) and other ones (which answer on USB or RS232 protocol).
        /// </summary>
        private void CheckInstrumentId(object source, ElapsedEventArgs e)
        {
            // Runs on a timer thread 2000 ms after the request. A cleared flag means the reply
            // arrived or the request was reset, and then nothing is raised.
            if (instrumentIdAsked)
            {
                instrumentIdAsked = false;
                OnAskingInstrumentIdTimeout(new EventArgs());
            }
        }

        private void BleSeparateThreadAborted(object sender, EventArgs e)
        {
            // Reports the failed step only when one was named; the thread has already been
            // interrupted by then.
            if (bleCriticalAction != CriticalAction.None) { BleDongleFailure(bleCriticalAction); }
        }

        /// <summary>
        /// Event method. Bonding can fails if MTR module never asked to bond.
        /// </summary>
        private void BondingFailedEvent(object sender, Bluegiga.BLE.Events.SM.BondingFailEventArgs e)
        {
            WriteLogFile(string.Format("bondingFailed, result: {0}, handle: {1}" + Environment.NewLine, e.result, e.handle));
            // A missing-key failure deletes that bond on a pool thread. It then sets
            // reconnectDirect, so the next ChooseScanMode connects straight to the stored peer,
            // and disconnects through DisconnectAfterFailedBonding. The other handled code ends
            // the current GAP procedure.
            if (e.result == BPAIRING_KEY_MISSING)
            {
                var cmd = BleDongle.BLECommandSMDeleteBonding(e.handle);

                AsyncCallback sendCallback = r =>
                {
                    if (serialPortDefined)
                    {
                        if (BleDongle.SendCommand(blePort, cmd) == 0)
                        {
                            WaitForResponseSignal("BondingFailedEvent");
                            reconnectDirect = true;
                            serviceDiscoveryNeeded = true;
                            OnDisconnectAfterFailedBonding(new EventArgs());
                        }
                    }
                };
                AsyncCallback callback = syncState => { };
                sendCallback.BeginInvoke(null, callback, null);                
            }
            else if(e.result == BONDING_FAIL_EVENT)
            {
                OnCancelBondsOnModuleIbiv(new EventArgs());
            }
        }
        /// <summary>
        /// Check current thread state. This way, we are able to know if thread is finished or started when needed.
        /// </summary>
        private void CheckSeparateThreadState(object source, ElapsedEventArgs e)
        {
            // One-shot timer callback. A null or finished thread raises terminated. A live thread
            // re-arms the timer until MAX_NUMBER_OF_CHECKS alive checks, then is interrupted and
            // aborted is raised. Interrupt takes effect only when the thread sleeps, waits or
            // joins.
            if (thread == null)
            {
                seperateThreadCheckCounter = 0;
                OnSeparateThreadTerminated(new EventArgs());
            }
            else
            {
                if (thread.IsAlive)
                {
                    seperateThreadCheckCounter++;
                    if (seperateThreadCheckCounter >= MAX_NUMBER_OF_CHECKS)
                    {
                        seperateThreadCheckCounter = 0;
                        thread.Interrupt();
                        OnSeparateThreadAborted(new EventArgs());
                    }
                    else
                    {
                        separateThreadTimer.Start();
                    }
                }
                else
                {
                    seperateThreadCheckCounter = 0;
                    OnSeparateThreadTerminated(new EventArgs());
                }
            }
        }

        /// <summary>
        /// Gets key values in memory. It stores MAC addresses, and also attribut handles.
        /// </summary>
        private void Ble_PsKeysReady(object sender, EventArgs e)
        {
            // Every key whose number modulo 256 is 130, such as 0x8082, is taken as a peer record
            // whose value is the MAC address. For each such record, all handle keys are decoded
            // again, so several peer records share one handle set.
            PeerMetrologyDevice deviceRecorded;
            for (ushort index = 0x0000; index < psKeys.Count; index++)
            {
                var remoteDeviceAddress = psKeys[index].Value;
                if (psKeys[index].Key % 256 == 130)
                {
                    deviceRecorded = new PeerMetrologyDevice { MacAddress = remoteDeviceAddress, DeviceName = "unknown", FriendlyName = "unknown" };

                    foreach (var dev in psKeys)
                    {
                        if (dev.Key == REMOTE_RESPONSE_ATTR_HANDLE_KEY)
                        {
                            // Values of up to 32 bytes are decoded from their first two bytes as a
                            // little-endian ushort; longer values leave the handle unchanged.
                            if (dev.Value.Length <= 32) { remoteResponseAttrHandle = BitConverter.ToUInt16(dev.Value, 0); }

                        }
                        else if (dev.Key == DATA_SEND_ATTR_HANDLE_KEY)
                        {
                            if (dev.Value.Length <= 32) { dataSendAttrHandle = BitConverter.ToUInt16(dev.Value, 0); }
                        }
                        else if (dev.Key == REMOTE_REQUEST_ATTR_HANDLE_KEY)
                        {
                            if (dev.Value.Length <= 32) { remoteRequestAttrHandle = BitConverter.ToUInt16(dev.Value, 0); }
                        }
                        else if (dev.Key == CCC_INDICATE_ATTR_HANDLE_KEY)
                        {
                            if (dev.Value.Length <= 32) { cccIndicateAttrHandle = BitConverter.ToUInt16(dev.Value, 0); }
                        }
                        else if (dev.Key == CCC_NOTIFY_ATTR_HANDLE_KEY)
                        {
                            if (dev.Value.Length <= 32) { cccNotifyAttrHandle = BitConverter.ToUInt16(dev.Value, 0); }
                        }
                    }
                    listPeerDevices.Add(deviceRecorded);
                    // When bonds exist, serviceDiscoveryNeeded becomes true if any handle is
                    // missing, which lets SaveAttributesHandles store the next discovered set.
                    if (verifyHandles) { serviceDiscoveryNeeded = !CheckAttributesHandles(); }
                }
            }
            // Raised even when no peer record was found, which ends the configuration chain.
            OnConfigureDongleFinished(new EventArgs());
        }

        /// <summary>
        /// Logs response on encrypt start response
        /// </summary>
        private void EncryptStartResponseEvent(object sender, Bluegiga.BLE.Responses.SM.EncryptStartEventArgs e)
        {
            responseReceivedSignal.Set();
            if (e.result == 0)
            {
                WriteLogFile(String.Format("encryptStartResponseEvent, result: {0}" + Environment.NewLine, e.result));
            }
        }

        /// <summary>
        /// Logs response on SM whitelist response
        /// </summary>
        private void BleSmWhitelistResponseEvent(object sender, Bluegiga.BLE.Responses.SM.WhitelistBondsEventArgs e)
        {
            // Any nonzero result, busy or otherwise, leaves smWhitelistOK false.
            if (e.result == 0)
            {
                WriteLogFile(String.Format("BLE_SM_WhitelistResponseEvent, result: {0}" + Environment.NewLine, e.result));
                smWhitelistOK = true;
            }
            else
            {
                switch (e.result)
                {
                    case CONTROLLER_IS_BUSY:
                        smWhitelistOK = false;
                        break;

                    default:
                        smWhitelistOK = false;
                        break;
                }
            }
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on whitelist append command
        /// </summary>
        private void WhitelistAppendResponseEvent(object sender, Bluegiga.BLE.Responses.System.WhitelistAppendEventArgs e)
        {
            WriteLogFile(String.Format("WhitelistAppendResponseEvent: result = {0}" + Environment.NewLine, e.result));
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on SM parameters.
        /// </summary>
        private void SetSmParametersResponseEvent(object sender, Bluegiga.BLE.Responses.SM.SetParametersEventArgs e)
        {
            WriteLogFile(String.Format("setSMParametersResponseEvent" + Environment.NewLine));
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on BLE status after bonding Command => MITM has a boolean dataType that can be read as: "mitm = bool(ble_evt_BLE1u_status['mitm'])";
        /// </summary>
        private void BondStatusEvent(object sender, Bluegiga.BLE.Events.SM.BondStatusEventArgs e)
        {
            WriteLogFile(String.Format("BondStatusEvent: bond = {0}, keysize={1}, MITM={2}, keys={3}" + Environment.NewLine, e.bond, e.keysize, e.mitm, e.keys));
        }

        /// <summary>
        /// Logs response on whitelist remove event => Command is never invoked.
        /// </summary>
        private void WhitelistRemoveResponseEvent(object sender, Bluegiga.BLE.Responses.System.WhitelistRemoveEventArgs e)
        {
            WriteLogFile(String.Format("whitelistRemoveResponseEvent: result = {0}" + Environment.NewLine, e.result));
            if (e.result == 0)
            {
                // ushort arithmetic is unchecked by default, so decrementing from 0 wraps to
                // 65535.
                numberOfAddressInWL--;
            }
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Set to true after the CCC writes in AttClientProcedureCompletedEvent and reset when a
        /// new attribute search starts; BleIdentifyTdt waits on it.
        /// </summary>
        private bool settingAttributesDone = false;

        /// <summary>
        /// Logs response on set bondable state.
        /// </summary>
        private void SetBondableModeResponseEvent(object sender, Bluegiga.BLE.Responses.SM.SetBondableModeEventArgs e)
        {
            WriteLogFile(String.Format("setBondableModeResponseEvent" + Environment.NewLine));
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on BLE hello command. First command that is invoked in the process.
        /// </summary>
        private void BleCommandHelloResponse(object sender, Bluegiga.BLE.Responses.System.HelloEventArgs e)
        {
            responseHelloReceived.Set();
        }

        /// <summary>
        /// Calls verification of parameters on connection parameters changed event
        /// </summary>
        private void BleConnectionParametersChanged(object sender, EventArgs e)
        {
            VerifyConnectionParams();
        }

        /// <summary>
        ///     Event: bluetooth connection established and encrypted. Launches discovery procedures.
        /// </summary>
        private void BleEncryptedConnection(object sender, EventArgs e)
        {
            
            // Reached through ConnectionEncrypted for both fresh and bonded links. Discovery
            // starts in either case, and the method returns early only when stopping.
            if (stopCurrentProcess) { return; }
            if (serviceDiscoveryNeeded)
            {
                DoServiceDiscovery();
            }
            else { DoServiceDiscovery(); }
        }
        
        /// <summary>
        /// Methods to open the serial port and configure the dongle's line.
        /// </summary>
        public void TryOpenPort()
        {
            // First link of the background chain: OpenPort, then ConfigureBleRtsDtr, then
            // TestDongleBle if the hello test has not passed, then DongleBleTested. Each step is
            // named with SetCriticalAction before its thread starts.
            SetCriticalAction(CriticalAction.OpenPort);
            RunMethodInSeparateThread(OpenPort);
        }

        private void OpenPort()
        {
            // Tries up to six times, one second apart. counter is 1 after the first try and the
            // loop continues while it is 5 or less, so the sixth try is the last. The one-second
            // sleep also follows a successful open.
            var counter = 0;
            do
            {
                counter++;
                try
                {
                    if (!blePort.IsOpen)
                    {
                        blePort.Open();
                        // Subscribed only when this call opened the port, so a port that was
                        // already open gets no handler from here.
                        blePort.DataReceived += BlePortDataReceived;
                    }
                }
                catch (Exception)
                {}
                Thread.Sleep(1000);
            } while (!blePort.IsOpen && counter <= 5);
            if (!blePort.IsOpen) { MessageBox.Show("A problem occured while trying to open communication with the dongle. Try to re-plug it.", "Communication error"); }
        }

        /// <summary>
        /// Runs on the watchdog timer thread once a step ends, and picks the next step from
        /// bleCriticalAction.
        /// </summary>
        private void BleSeparateThreadFinished(object sender, EventArgs e)
        {
            if (bleCriticalAction != CriticalAction.None)
            {
                BleDongleFinished?.Invoke(bleCriticalAction);
                switch (bleCriticalAction)
                {
                    case CriticalAction.OpenPort:
                        SetCriticalAction(CriticalAction.ConfigureBle);
                        RunMethodInSeparateThread(ConfigureBleRtsDtr);
                        break;
                    case CriticalAction.ConfigureBle:
                        // If OpenPort never opened the port, the chain ends here. Otherwise, bytes
                        // received during line setup are discarded so the hello wait starts clean.
                        if (blePort == null || !blePort.IsOpen) { return; }

                        blePort.DiscardInBuffer();
                        // A hello test that already passed on this instance skips the retest;
                        // dongleTestHelloOK is not cleared when the dongle is removed.
                        if (!GetHelloTestResult())
                        {
                            SetCriticalAction(CriticalAction.TestDongle);
                            RunMethodInSeparateThread(TestDongleBle);
                        }
                        else
                        {
                            DongleBleTested();
                        }
                        break;
                    case CriticalAction.TestDongle:
                        DongleBleTested();
                        break;
                    // Closing ends the chain by forgetting the port, so later commands are
                    // skipped.
                    case CriticalAction.ClosePort:
                        CancelSerialPort();
                        break;
                }
            }
        }
        /// <summary>
        /// Must be called before TryOpenPort; the port's own settings are used as given.
        /// </summary>
        public void SetPort(SerialPort port)
        {
            blePort = port;
            serialPortDefined = true;
        }

        /// <summary>
        /// Runs the whole configuration synchronously on the calling thread. A rejected firmware
        /// raises BadDongleVersion and shows a stop message until OK is returned. A failed hello
        /// shows a message and closes the port.
        /// </summary>
        private void DongleBleTested()
        {
            if (GetHelloTestResult())
            {
                if (!BleConfigureDongle())
                {
                    BadDongleVersion?.Invoke();
                    do
                    { }
                    while (MessageBox.Show("The version of the dongle's firmware is too old. You need to reflash it.", "PRISANIA wireless",
                            MessageBoxButtons.OK, MessageBoxIcon.Stop) != DialogResult.OK);
                }
            }
            else
            {

                MessageBox.Show(String.Format("The dongle BLE doesn't respond correctly. Reconnect it and retry. If problem persists, call support."), "Attention",
                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
                TryClosingPort();
            }
        }

        private void ConfigureBleRtsDtr()
        {
            //RTS is required to system works with BLE driver
            configurePortCounter = 0;
            // On success, continue jumps to the loop test, but finally runs first and sets the
            // counter to numberMaxOfTry, so the loop exits after one good attempt. Each failure
            // adds one and retries at once, and the message appears on the tenth failure.
            var attemptFailed = false;
            while (configurePortCounter < numberMaxOfTry)
            {
                try
                {
                    blePort.RtsEnable = true;
                    blePort.DtrEnable = true;
                    continue;
                }
                catch (Exception)
                {
                    configurePortCounter++;
                    attemptFailed = true;
                    if(configurePortCounter == numberMaxOfTry) { MessageBox.Show(String.Format("An error occurs while configuring dongle BLE. Try to reconnect. If problem persists, contact support."), "Attention",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop); }
                } 
                finally
                {
                    if (attemptFailed) { attemptFailed = false; }
                    else { configurePortCounter = numberMaxOfTry; } //Exit loop if port is configured
                }
                
            }
        }

        private void ClosePort()
        {
            // Waits until no read is in progress, since BlePortDataReceived reads under the same
            // mutex. The handler is detached and the mutex released in finally, even when Close
            // throws.
            ReadDataMutex.WaitOne();
            try
            {
                blePort?.Close();
            }
            catch
            {
                MessageBox.Show(String.Format(@"The BLE port didn't close correctly.
                                                The dongle may be stuck. Try to plug it again.
                                                If problem persists, the dongle should be changed."), "Attention",
                                           MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            finally
            {
                if (blePort != null) { blePort.DataReceived -= BlePortDataReceived; }
                ReadDataMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Logs response on BLE selective connect response,This is a selective connection response event => Meaning that connection is started.  
        /// </summary>
        private void BleGapConnectSelectiveResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.ConnectSelectiveEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on delete bonding command. Specific delete bonding command handle, not all bonds are deleted.
        /// </summary>
        private void BleDeleteAllBondsResponseEvent(object sender, Bluegiga.BLE.Responses.SM.DeleteBondingEventArgs e)
        {
            WriteLogFile(String.Format("BLEdeleteAllBondsResponseEvent, result: {0}:" + Environment.NewLine, e.result));
            responseReceivedSignal.Set();
            if (e.result == 0)
            {
                numberOfBonds = 0;
            }
        }

        /// <summary>
        /// Event method when new instrument is connected and encrypted. Attributes can be discovered.
        /// </summary>
        private void BleNewInstrumentConnected(object sender, EventArgs e)
        {
            if (stopCurrentProcess) { return; }

            var cmd = BleDongle.BLECommandATTClientReadByGroupType(bleConnectionHandle, 1, 0xffff, new byte[] { 0, 0x28 }); // groupType=0x2800
            AsyncCallback sendCallback = r =>
            {
                if (serialPortDefined)
                {
                    UpdateState(STATE_FINDING_SERVICES);
                    if (BleDongle.SendCommand(blePort, cmd) == 0)
                    {
                        WaitForResponseSignal("BleNewInstrumentConnected");
                    }
                }
            };
            AsyncCallback callback = syncState => { };
            sendCallback.BeginInvoke(null, callback, null);
        }

        /// <summary>
        /// Sets filtering mode to command. Filtering mode is totally useless here.
        /// </summary>
        private void BleGapSetFiltering(ushort scanPolicy)
        {
            var cmd = BleDongle.BLECommandGAPSetFiltering((byte)scanPolicy, GAP_ADDRESS_TYPE_PUBLIC, 1);
            WriteLogFile(String.Format("BLE_GAPSetFiltering scan policy: {0}", scanPolicy));
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("BleGapSetFiltering");
                }
            }
        }

        /// <summary>
        /// Logs response on set scan parameters command to BLE. Start scanning after.
        /// </summary>
        private void BleGapSetScanParamsResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.SetScanParametersEventArgs e)
        {
            WriteLogFile(string.Format("BLE_evt_gap_set_scan_Parameters_response:" + Environment.NewLine +
                                       "\nresult={0}" + Environment.NewLine, e.result));
            // Any nonzero result clears the flag, so ChooseScanMode then does nothing until the
            // parameters are accepted.
            setScanParametersOK = e.result == 0 ? true : false;
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Sends BLE end procedure command.
        /// </summary>
        private void BleGapEndProcedure()
        {
            // Nothing is sent in standby or listening. Otherwise gapEndProcedureDone stays false
            // until the command is sent on a pool thread and its response wait ends. A failed send
            // also marks it done but leaves the state unchanged.
            if (appState == STATE_STANDBY || appState == STATE_LISTENING_MEASUREMENTS)
            {
                gapEndProcedureDone = true;
            }
            else
            {
                var cmd = BleDongle.BLECommandGAPEndProcedure();
                WriteLogFile("=> TX (" + cmd.Length + ") [ " + ByteArrayToHexString(cmd) + "]" + Environment.NewLine);
                gapEndProcedureDone = false;
                AsyncCallback sendCallback = r =>
                {
                    if (serialPortDefined)
                    {
                        if (BleDongle.SendCommand(blePort, cmd) == 0)
                        {
                            WaitForResponseSignal("BleGapEndProcedure");
                            gapEndProcedureDone = true;
                            UpdateState(STATE_STANDBY);
                        }
                        else
                        {
                            gapEndProcedureDone = true;
                        }
                    }
                };
                AsyncCallback callback = syncState => { };

                sendCallback.BeginInvoke(null, callback, this);
            }
        }

        /// <summary>
        /// Logs response on BLE end procedure command.
        /// </summary>
        private void BleGapEndProcedureResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.EndProcedureEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Sets bonding mode
        /// </summary>
        private void BleSetBondable()
        {
            // Sends GAP_SET_BONDABLE (1); the response wait happens only when the send succeeds.
            var cmd = BleDongle.BLECommandSMSetBondableMode(GAP_SET_BONDABLE);
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("BleSetBondable");
                }
            }
        }

        /// <summary>
        /// Sets security parameters.
        /// </summary>
        private void BleSetSecurityParameters()
        {
            var cmd = BleDongle.BLECommandSMSetParameters(MITM, KEY_SIZE, IO_CAPABILITIES);

            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("BleSetSecurityParameters");
                }
            }
        }
        /// <summary>
        /// Sends reconnect request using mac address in a BT <whitelist></whitelist>
        /// </summary>
        private void ScanWhitelist(object sender, EventArgs e)
        {
            // Reached through SmWhitelistBonds. It uses the same arguments as
            // BleSendSelectiveConnectRequest but records the scanning state rather than
            // connecting.
            var cmd = BleDongle.BLECommandGAPConnectSelective(0x60, 0x75, 0x64, 0);
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("ScanWhitelist");
                    UpdateState(STATE_SCANNING);
                }
            }
        }
        /// <summary>
        /// Sends reconnect request using peer MAC address.
        /// </summary>
        public void BleSendSelectiveConnectRequest()
        {
            var cmd = BleDongle.BLECommandGAPConnectSelective(0x60, 0x75, 0x64, 0);
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("BleSendSelectiveConnectRequest");
                    UpdateState(STATE_CONNECTING);
                }
            }
        }

        /// <summary>
        /// Async callback method invokes disconnect
        /// </summary>
        private void DisconnectAfterDeletedBond(object sender, EventArgs e)
        {
            // BleSendDisconnect waits for two responses, so it runs on a pool thread rather than
            // blocking the thread that delivered the bonding failure.
            AsyncCallback sendCallback = r =>
            {
                BleSendDisconnect();
            };
            AsyncCallback callback = syncState => { };
            sendCallback.BeginInvoke(null, callback, null);
        }

        /// <summary>
        /// Saves attribute handles on PS save command within a for each
        /// </summary>
        private void SaveAttributesHandles(object sender, EventArgs e)
        {
            // Runs only after a discovery that the stored handles did not cover. Each nonzero
            // handle is saved as BitConverter's two bytes, for example 0x0025 as {0x25, 0x00} on a
            // little-endian machine, which Ble_PsKeysReady reads back with ToUInt16. Each save
            // waits up to RESPONSE_TIMEOUT.
            if (serviceDiscoveryNeeded)
            {
                if (remoteResponseAttrHandle > 0)
                {
                    BlePsSave(REMOTE_RESPONSE_ATTR_HANDLE_KEY, BitConverter.GetBytes(remoteResponseAttrHandle));
                }
                if (dataSendAttrHandle > 0)
                {
                    BlePsSave(DATA_SEND_ATTR_HANDLE_KEY, BitConverter.GetBytes(dataSendAttrHandle));
                }
                if (remoteRequestAttrHandle > 0)
                {
                    BlePsSave(REMOTE_REQUEST_ATTR_HANDLE_KEY, BitConverter.GetBytes(remoteRequestAttrHandle));
                }
                if (cccIndicateAttrHandle > 0)
                {
                    BlePsSave(CCC_INDICATE_ATTR_HANDLE_KEY, BitConverter.GetBytes(cccIndicateAttrHandle));
                }
                if (cccNotifyAttrHandle > 0)
                {
                    BlePsSave(CCC_NOTIFY_ATTR_HANDLE_KEY, BitConverter.GetBytes(cccNotifyAttrHandle));
                }
            }
        }

        /// <summary>
        /// Async method, first step to discover peer instrument
        /// </summary>
        private void DoServiceDiscovery()
        {
            // Handles are zeroed first because AttClientFindInformationFoundEvent assigns CCC
            // descriptors by whether the data send and remote response handles are already
            // nonzero. The group search spans every handle from 1 to 0xffff.
            ResetHandles();
            var cmd = BleDongle.BLECommandATTClientReadByGroupType(bleConnectionHandle, 1, 0xffff, new byte[] { 0, 0x28 }); // groupType=0x2800
            AsyncCallback sendCallback = r =>
            {
                if (serialPortDefined)
                {
                    // The state moves to STATE_FINDING_SERVICES before the command is sent, so a
                    // procedure-completed event parsed before this thread wakes from the response
                    // wait is handled under the new state.
                    UpdateState(STATE_FINDING_SERVICES);
                    if (BleDongle.SendCommand(blePort, cmd) == 0)
                    {
                        WaitForResponseSignal("DoServiceDiscovery");
                        OnDiscoveringServices(new EventArgs());
                    }
                }
            };
            AsyncCallback callback = syncState => { };
            sendCallback.BeginInvoke(null, callback, null);
        }

        /// <summary>
        /// Nullifies all handles refering to attributes of MTR protocol
        /// </summary>
        private void ResetHandles()
        {
            dataSendAttrHandle = 0;
            remoteResponseAttrHandle = 0;
            remoteRequestAttrHandle = 0;
            cccIndicateAttrHandle = 0;
            cccNotifyAttrHandle = 0;
        }

        /// <summary>
        /// Event method to choose scan mode
        /// </summary>
        private void ChooseScanMode(object sender, EventArgs e)
        {
            // Priority: first a pending direct reconnect to the first stored peer, then a connect
            // to the known device when bonds exist, and otherwise a general discovery that records
            // the scanning state after its response. When the parameters were not accepted,
            // nothing happens.
            if (setScanParametersOK)
            {
                if (reconnectDirect && listPeerDevices.Count > 0)
                {
                    BleSendDirectConnectRequest(listPeerDevices.ElementAt(0).MacAddress);
                    // reconnectDirect is cleared only after the connect request returns, and only
                    // when a stored peer exists; with an empty list the flag stays set.
                    reconnectDirect = false;
                }
                else if (numberOfBonds > 0)
                {
                    OnConnectToDedicatedInstrument(new EventArgs());
                }
                else
                {
                    var cmd = BleDongle.BLECommandGAPDiscover(GAP_DISCOVER_GENERIC);
                    if (serialPortDefined)
                    {
                        AsyncCallback sendCallback = r =>
                        {
                            if (BleDongle.SendCommand(blePort, cmd) == 0)
                            {
                                WaitForResponseSignal("ChooseScanMode");
                                UpdateState(STATE_SCANNING);
                            }
                        };
                        AsyncCallback callback = syncState => { };
                        sendCallback.BeginInvoke(null, callback, null);
                    }
                }
            }
        }

        /// <summary>
        /// Logs response on write command response event. Event tells BLE write has completed.
        /// </summary>
        private void BleAttClientWriteCommandResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.WriteCommandEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Logs response on command. Event is a response to BLE_BLECommandATTClientAttributeWrite_Command within the from_end ble_evt_attclient_procedure_completed.
        /// </summary>
        private void BleAttClientWriteAttributeResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.AttributeWriteEventArgs e)
        {
            responseReceivedSignal.Set();
        }



        /// <summary>
        /// Logs response on scan => Filtering MM with service data to know if it use a 4 or 5 version
        /// </summary>
        private void GapScanResponseEvent(object sender, Bluegiga.BLE.Events.GAP.ScanResponseEventArgs e)
        {
            // Checks each scan packet for the metrology service and reports the first match of
            // each scan.
            var isAMetrologyInstrument = false;
            // This filter decides which scan packets are worth parsing: a non-connectable
            // advertisement (packet type 2) is rejected and returns before anything is logged.
            if ((e.packet_type & 0x02) != 0 && (e.packet_type & 0x04) != 4) { return; }
            // Once a match has been reported in this scan, later packets return here until
            // StartScanning clears the flag.
            if (scanningFoundMetrologyService || stopCurrentProcess) { return; }

            string scanLog = string.Format(
                        "ble_evt_gap_scan_response:\n\trssi={0}, packet_type={1}, bd_addr=[ {2}], address_type={3}, bond={4}, data=[ {5}]\n",
                         e.rssi, e.packet_type, ByteArrayToHexString(e.sender), (sbyte)e.address_type, e.bond, ByteArrayToHexString(e.data));
            WriteLogFile(scanLog);

            var bleAvertisingDataReceived = ParseAdvertisingData(e.data);

            // A version 4 instrument lists the service in a complete 128-bit UUID list. The list's
            // bytes are split into 16-byte UUIDs, formatted and joined with commas, so a list that
            // also holds any other UUID does not match.
            if (bleAvertisingDataReceived.Any(x => x.Type == BleAdvertisingDataType.CompleteListof128BitServiceClassUUIDs && string.Join(",", x.Data.Split(16).Select(d => d.ToBleGuid())) == "c1b25000-caaf-6d0e-4c33-7dae30052840"))
            {
                isAMetrologyInstrument = true;
                bluetoothVersion = BluetoothVersion.Four;
            }
            else if (bleAvertisingDataReceived.Any(x => x.Type == BleAdvertisingDataType.ServiceData))
            {
                // Only the first service-data field is examined.
                var data = bleAvertisingDataReceived.FirstOrDefault(d => d.Type == BleAdvertisingDataType.ServiceData).Data;

                // The first two service-data bytes are the 16-bit service UUID in little-endian
                // order, so 0x00, 0x50 reads as 0x5000. This is the same short value embedded in
                // the metrology 128-bit UUID. A field shorter than two bytes is not a metrology
                // instrument's.
                if (data.Length >= 2 && data[0] == 0x00 && data[1] == 0x50)
                {
                    isAMetrologyInstrument = true;
                    bluetoothVersion = BluetoothVersion.Five;
                }
            }

            if (isAMetrologyInstrument)
            {
                // When the advertisement begins with a Flags structure (length 2, AD type 1), its
                // flags byte is stored as pairingMode if it is 4 to 6; any other value leaves the
                // previous mode.
                if (e.data[0] == 0x02 && e.data[1] == 0x01)
                {
                    var pairingFlag = e.data[2];
                    if (pairingFlag >= 4 && pairingFlag <= 6)
                    {
                        pairingMode = (PairingMode)pairingFlag;
                    }
                }

                var devName = "Unknown";
                var completeLocalNameData = bleAvertisingDataReceived.FirstOrDefault(x => x.Type == BleAdvertisingDataType.CompleteLocalName);
                if (completeLocalNameData != null)
                {
                    devName = completeLocalNameData.ToAsciiString();
                }

                if (!btAddresses.Contains(e.sender))
                {
                    btAddresses.Add(e.sender);
                }
                var btAddress = new BtAddressToConnect() { BtConnectableAddress = e.sender, DevName = devName };

                // stopCurrentProcess is checked again inside the lock, since stopping may have
                // been requested while the packet was being parsed.
                lock (scanLock)
                {
                    if (stopCurrentProcess) { return; }
                    scanningFoundMetrologyService = true;
                    OnMetrologyServiceFound(btAddress);
                }
            }
        }

        /// <summary>
        /// Parsing BLE packet to get advertising data
        /// </summary>
        private List<BleAdvertisingData> ParseAdvertisingData(byte[] rawData)
        {
            // Walks length-type-value structures, where a length byte counts the type byte plus
            // the data. Example {2, 1, 9, 3, 0xFF, 0xAA, 0xBB}: type 1 with data {9}, then type
            // 0xFF with {0xAA, 0xBB}, ending at index 7. A zero length gives an empty field and
            // advances one byte. A length byte at the very end throws when its type is read, and
            // the fields parsed so far are returned.
            var result = new List<BleAdvertisingData>();
            if (rawData.Length == 0) { return result; }
            try
            {
                var lengthIndex = 0;
                do
                {
                    var fieldLength = rawData[lengthIndex];
                    var fieldTypeIndex = lengthIndex + 1;
                    var fieldValueIndex = lengthIndex + 2;
                    var fieldType = rawData[fieldTypeIndex];
                    var data = rawData.Skip(fieldValueIndex).Take(fieldLength - 1).ToArray();
                    result.Add(new BleAdvertisingData((BleAdvertisingDataType)fieldType, data));
                    lengthIndex += fieldLength + 1;
                }
                while (lengthIndex < rawData.Length);
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Requests dongle's BLE firmware infos to verify communication is supported
        /// </summary>
        private void GetDongleInfos()
        {
            // The response handler writes the firmware fields and versionOK before setting the
            // signal, so they are current when this returns, unless the wait timed out.
            if (stopCurrentProcess) { return; }

            var cmd = BleDongle.BLECommandSystemGetInfo();
            if (serialPortDefined)
            {
                if (BleDongle.SendCommand(blePort, cmd) == 0)
                {
                    WaitForResponseSignal("GetDongleInfos");
                }
            }
        }
        /// <summary>
        /// Logs response on the BLE disconnect command.
        /// </summary>
        private void BleDisconnectResponseEvent(object sender, Bluegiga.BLE.Responses.Connection.DisconnectEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        internal void TryClosingPort()
        {
            // Disconnects first while commands can still go out, then pauses 200 ms. It then sets
            // the stop flag so handlers ignore the remaining traffic, and closes the port on a
            // watched thread whose end clears the port.
            BleSendDisconnect();
            Thread.Sleep(200);
            BleStopCurrentProcedure();
            SetCriticalAction(CriticalAction.ClosePort);
            RunMethodInSeparateThread(ClosePort);
        }

        internal void ChangeMode(bool pair)
        {
            // Version 4 instruments get no command. Otherwise the pairing choice is sent as a
            // retro command, which needs the remote request handle to be known.
            if(bluetoothVersion==BluetoothVersion.Four)
            {
                return;
            }
            
            var cmd = pair ? "CFG BT PAIR" : "CFG BT SIMPLE";
            SendRetroCommand(cmd + '\r');
        }
    }
}
