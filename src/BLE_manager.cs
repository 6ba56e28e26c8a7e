/*
 * Drives a Bluegiga BLE dongle over a serial port to find, connect to and read a measuring
 * instrument. Bytes read in BLEPort_DataReceived go to BGLib.Parse, which raises the response and
 * event handlers below. Commands are sent one at a time: each send blocks on the shared
 * responseReceivedSignal until its response handler sets it or ResponseTimeout passes. The
 * connection runs through app_state: scanning, connecting, finding services, finding attributes,
 * then listening, with each ATT procedure-completed event starting the next step.
 * stopCurrentProcess makes most entry points return early, and public events report results to the
 * caller.
 */
using Bluegiga;
using Bluegiga.BLE.Events.ATTClient;
using Bluegiga.BLE.Events.GAP;
using Bluegiga.BLE.Responses.ATTClient;
using Bluegiga.BLE.Responses.Attributes;
using Bluegiga.BLE.Responses.Connection;
using Bluegiga.BLE.Responses.Flash;
using Bluegiga.BLE.Responses.GAP;
using Bluegiga.BLE.Responses.System;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;




namespace SollaBex
{
    //named events to separate it from the native event handler of the serial port
    public class BLE_manager
    {
        #region BLE vars
        /// <summary>
        /// Parser and command builder for the dongle protocol; the handlers attached in
        /// BLE_initialise are raised from its Parse method.
        /// </summary>
        public BGLib BLEdongle = new BGLib();
        /// <summary>
        /// Handle range of the matching service, set in ATTClientGroupFoundEvent;
        /// att_handlesearch_end staying 0 means the service was not found.
        /// </summary>
        public UInt16 att_handlesearch_start = 0;
        public UInt16 att_handlesearch_end = 0;
        public UInt16 att_handle_measurement = 0;
        public UInt16 att_handle_measurement_ccc = 0;
        public UInt16 att_handle_remoteReq = 0;
        public UInt16 att_handle_remoteReq_ccc = 0;
        /// <summary>
        /// Starts at 0xFF until the first connection status event stores the real handle; used by
        /// every connection-level command.
        /// </summary>
        public byte bleConnection_handle = 0xFF;
        /// <summary>
        /// Milliseconds a command waits for its response; on timeout the caller only logs and
        /// carries on.
        /// </summary>
        public const int ResponseTimeout = 6000;    // all responses
        public const int disconnectTimeout = 3000;  // all responses

        /// <summary>
        /// Chooses which public success or failure event the separate-thread watcher raises; set it
        /// with setCriticalAction before calling runMethodInSeparateThread.
        /// </summary>
        CriticalAction ble_criticalAction = CriticalAction.None;
        
        #region Dongle serial port
        //recursive lock used to wait as long as there is data to read on port
        public static Mutex readDataMutex = new Mutex();

        //actual app state
        UInt16 app_state;
        /// <summary>
        /// app_state values, also returned to callers by getDongleState; the default 0 means
        /// standby.
        /// </summary>
        const UInt16 STATE_STANDBY = 0;
        const UInt16 STATE_SCANNING = 1;
        const UInt16 STATE_CONNECTING = 2;
        const UInt16 STATE_FINDING_SERVICES = 3;
        const UInt16 STATE_FINDING_ATTRIBUTES = 4;
        const UInt16 STATE_LISTENING_MEASUREMENTS = 5;
        /// <summary>
        /// Static, so every instance shares it; only updateState takes it, and other reads of
        /// app_state go without it.
        /// </summary>
        static Mutex stateMutex = new Mutex();

        const byte GAP_NON_DISCOVERABLE = 0x00;
        const byte GAP_LIMITED_DISCOVERABLE = 0x01;
        const byte GAP_GENERAL_DISCOVERABLE = 0x02;
        const byte GAP_BROADCAST = 0x03;
        const byte GAP_USER_DATA = 0x04;
        const byte GAP_ENHANCED_BROADCASTING = 0x80;


        const byte GAP_NON_CONNECTABLE = 0x00;
        const byte GAP_DIRECTED_CONNECTABLE = 0x01;
        const byte GAP_UNDIRECT_CONNECTABLE = 0x02;
        const byte GAP_SCANNABLE_NON_CONNECTABLE = 0x03;

        /* GAP DISCOVER mode */
        const byte GAP_DISCOVER_LIMITED = 0x00;
        const byte GAP_DISCOVER_GENERIC = 0x01;
        const byte GAP_DISCOVER_OBSERVATION = 0x02;
        /// <summary>
        /// Milliseconds between checks of the separate thread; startScanning also passes this same
        /// value of 200 as both scan interval and scan window.
        /// </summary>
        const int separateThreadTimeout = 200;
        /// <summary>
        /// Number of consecutive checks that found the thread still running; reset whenever the
        /// thread ends or is aborted.
        /// </summary>
        UInt16 seperateThreadCheckCounter = 0;
        /// <summary>
        /// With the 200 ms timer the thread is aborted at the seventh check that finds it alive,
        /// about 1400 ms after start.
        /// </summary>
        const UInt16 maxNumberOfCheck = 7;

        /* Connection status flags */
        const byte CONNECTION_FLAG_NEW_CONNECTION_CREATED = 5;
        /// <summary>
        /// Tested as bit masks with (flags &amp; X) == X: 5 needs bits 0 and 2, 9 needs bits 0 and
        /// 3, 3 needs bits 0 and 1. For example flags 0x0D passes the 5 test first, and flags 1
        /// passes none of them.
        /// </summary>
        const byte CONNECTION_FLAG_CONNECTION_PARAMETERS_CHANGED = 9;
        const byte CONNECTION_FLAG_ENCRYPTED = 3;

        #endregion


        //used to wait as long as there is no response received
        AutoResetEvent responseReceivedSignal = new AutoResetEvent(false);
        /// <summary>
        /// Set only by the hello response, so testDongleBLE has its own wait apart from the shared
        /// command signal.
        /// </summary>
        AutoResetEvent responseHelloReceived = new AutoResetEvent(false);

        //Instrument settings
        bool valueClientConfigurationOK = false;
        /// <summary>
        /// Set when the remote-request handle reports the value 02 00; nothing in this class reads
        /// it.
        /// </summary>
        bool retroCommandsClientConfigurationOK = false;
        /// <summary>
        /// True while an ID request is outstanding; checkID_instrument raises
        /// askingInstrumentID_timeout if it is still true when the timer fires.
        /// </summary>
        bool instrumentID_asked = false;
        bool instrumentSelfIdentify = false;
        /// <summary>
        /// Once true, later scan responses are ignored so metrologyServiceFound fires once per
        /// scan; startScanning clears it.
        /// </summary>
        bool scanningFoundMetrologyService = false;

        //Connection parameters
        UInt16 conInterval_used = 0;
        UInt16 conLatency_used = 0;
        UInt16 superTimeout_used = 0;

        /// <summary>
        /// One-shot 500 ms timer created in BLE_initialise and started by BLE_getInstrumentID.
        /// </summary>
        System.Timers.Timer queryingID_timer;

        //Measured value from Instrument
        string metrologyValue = "";

        /// <summary>
        /// The worker thread from runMethodInSeparateThread and its one-shot watch timer; each call
        /// replaces both.
        /// </summary>
        Thread thread;
        System.Timers.Timer separateThreadTimer;

        // BLE firmware version
        FirmwareVersion firmwareVersionCheck = FirmwareVersion.Undefined;
        /// <summary>
        /// Both start true; versionOK is changed by the system info response and by the local
        /// attribute read, officialDongle by the local attribute read and BLE_dongleRemoved.
        /// </summary>
        bool versionOK = true;
        bool officialDongle = true;

        //Extracted datas
        byte[] metrology_UUID = new byte[] { 0xC1, 0xB2, 0x50, 0, 0xCA, 0xAF, 0x6D, 0x0E, 0x4C, 0x33, 0x7D, 0xAE, 0x30, 0x05, 0x28, 0x40 };
        /// <summary>
        /// metrology_UUID is compared with service UUIDs taken from advertising data after their
        /// bytes are reversed, while the _revert arrays are compared as received with the UUIDs in
        /// GATT discovery events; the two characteristic arrays differ from the service one in a
        /// single byte.
        /// </summary>
        byte[] metrology_UUID_revert = new byte[] { 0x40, 0x28, 0x5, 0x30, 0xAE, 0x7D, 0x33, 0x4C, 0xE, 0x6D, 0xAF, 0xCA, 0x00, 0x50, 0xB2, 0xC1 };
        byte[] metrology_Notify_Characteristic_UUID_revert = new byte[] { 0x40, 0x28, 0x5, 0x30, 0xAE, 0x7D, 0x33, 0x4C, 0xE, 0x6D, 0xAF, 0xCA, 0x13, 0x50, 0xB2, 0xC1 };
        byte[] metrology_remoteReq_Characteristic_UUID_revert = new byte[] { 0x40, 0x28, 0x5, 0x30, 0xAE, 0x7D, 0x33, 0x4C, 0xE, 0x6D, 0xAF, 0xCA, 0x12, 0x50, 0xB2, 0xC1 };

        //serial port and dongle state management
        SerialPort BLE_port = null;
        /// <summary>
        /// Gates every send in this class; set by defineSerialPort and cleared by cancelSerialPort.
        /// </summary>
        bool serialPortDefined = false;
        /// <summary>
        /// Written by the scan-parameters response; startScanning goes on to discovery only when
        /// the result was 0.
        /// </summary>
        bool setScanParametersOK = false;
        /// <summary>
        /// Read by callers through gapEndProcedureFinished to learn when a disconnect or end
        /// procedure has run its course.
        /// </summary>
        bool gapEndProcedureDone = false;
        /// <summary>
        /// Written under disconnectLock by BLE_stopCurrentProcedure and BLE_allowProcedureAgain.
        /// </summary>
        bool stopCurrentProcess = false;
        bool dongleTestHelloOK = false;
        //Logs
        object logLock = new object();
        /// <summary>
        /// scanLock pairs the clearing of scanningFoundMetrologyService in startScanning with the
        /// set-and-notify in GAPScanResponseEvent.
        /// </summary>
        object scanLock = new object();
        object disconnectLock = new object();
        object retroCommandLock = new object();

        // Event manager to tell when Instrument connected 
        public event EventHandler connectedEvent;
        public event EventHandler disconnectedEvent;
        public event EventHandler dongleTested;
        public event EventHandler testingDongleFailed;
        public event EventHandler closePortFinished;
        public event EventHandler closingPortFailed;
        public event EventHandler openPortFinished;
        public event EventHandler openingPortFailed;
        public event EventHandler BLE_portConfigured;
        public event EventHandler configuringPortFailed;
        public event EventHandler TDT_selfIdentified;
        public event EventHandler askingInstrumentID_timeout;
        public event EventHandler<BtAddressToConnect> metrologyServiceFound;

        //evenement nouvelle valeur recue
        public event EventHandler<NewValueEventArgs> newValue;

        /// <summary>
        /// Set by the disconnected event and awaited by BLE_disconnect for up to disconnectTimeout.
        /// As an AutoResetEvent, a disconnect that arrives with nobody waiting stays signalled and
        /// releases the next wait at once.
        /// </summary>
        AutoResetEvent disconnectEventReceived = new AutoResetEvent(false);

        //Event managers to separate communication's BLE stack events from internal management events
        private event EventHandler newInstrumentConnected;
        private event EventHandler connectionParametersChanged;
        private event EventHandler connectionEncrypted;
        private event EventHandler separateThreadTerminated;
        private event EventHandler separateThreadAborted;

        protected virtual void OnnewInstrumentConnected(EventArgs e)
        {
            newInstrumentConnected?.Invoke(this, e);
        }

        protected virtual void OnconnectionEncrypted(EventArgs e)
        {
            connectionEncrypted?.Invoke(this, e);
        }

        protected virtual void OnconnectionParametersChanged(EventArgs e)
        {
            connectionParametersChanged?.Invoke(this, e);
        }

        protected virtual void OnnewValue(NewValueEventArgs e)
        {
            newValue?.Invoke(this, e);
        }

        protected virtual void OnseparateThreadTerminated(EventArgs e)
        {
            separateThreadTerminated?.Invoke(this, e);
        }

        protected virtual void OnseparateThreadAborted(EventArgs e)
        {
            separateThreadAborted?.Invoke(this, e);
        }

        protected virtual void OntestingDongleFailed(EventArgs e)
        {
            testingDongleFailed?.Invoke(this, e);
        }

        protected virtual void OnclosingPortFailed(EventArgs e)
        {
            closingPortFailed?.Invoke(this, e);
        }

        protected virtual void OnopeningPortFailed(EventArgs e)
        {
            openingPortFailed?.Invoke(this, e);
        }

        protected virtual void OnconfiguringPortFailed(EventArgs e)
        {
            configuringPortFailed?.Invoke(this, e);
        }

        protected virtual void OnTDT_selfIdentified(EventArgs e)
        {
            TDT_selfIdentified?.Invoke(this, e);
        }

        protected virtual void OnmetrologyServiceFound(BtAddressToConnect e)
        {
            metrologyServiceFound?.Invoke(this, e);
        }

        protected virtual void OnConnectedEvent(EventArgs e)
        {
            connectedEvent?.Invoke(this, e);
        }

        protected virtual void OndisconnectedEvent(EventArgs e)
        {
            disconnectedEvent?.Invoke(this, e);
        }

        protected virtual void OndongleTested(EventArgs e)
        {
            dongleTested?.Invoke(this, e);
        }

        protected virtual void OnclosePortFinished(EventArgs e)
        {
            closePortFinished?.Invoke(this, e);
        }

        protected virtual void OnopenPortFinished(EventArgs e)
        {
            openPortFinished?.Invoke(this, e);
        }

        protected virtual void OnBLE_portConfigured(EventArgs e)
        {
            BLE_portConfigured?.Invoke(this, e);
        }

        protected virtual void OnaskingInstrumentID_timeout(EventArgs e)
        {
            askingInstrumentID_timeout?.Invoke(this, e);
        }

        /// <summary>
        /// Outcome of the three wait helpers; Timeout means the handle was not set within the given
        /// milliseconds.
        /// </summary>
        enum WaitStatus
        {
            Success = 0,
            Timeout = 1
        };

        #endregion


        #region BLE vars
        /// <summary>
        /// Sends the system get-info command and blocks until its response handler has set
        /// versionOK or the wait times out.
        /// </summary>
        void getDongle_infos()
        {
            if (stopCurrentProcess) return;

            byte[] cmd = BLEdongle.BLECommandSystemGetInfo();
            if (serialPortDefined)
            {
                if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                {
                    waitForResponseSignal();
                }
            }
        }
        #endregion


        #region Callbacks
        /// <summary>
        /// Pick the action before runMethodInSeparateThread so the finish or abort handler raises
        /// the matching public event.
        /// </summary>
        public void setCriticalAction(CriticalAction ca)
        {
            ble_criticalAction = ca;
        }

        /**
         * GAPDiscoverResponse event handler
         * ble response of command ble_cmd_gap_discover: sets scanning mode
         */
        public void BLE_GAPDiscoverResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.DiscoverEventArgs e)
        {
            // Only releases the waiting sender; the discover result is not checked here.
            responseReceivedSignal.Set();
        }
        #endregion

        #region utils
        /**
         * New thread action
         */
        public void runMethodInSeparateThread(System.Action action)
        {
            // The action runs on a background thread while a one-shot timer polls it every 200 ms
            // through checkSeparateThreadState; a finished thread leads to the success event for
            // ble_criticalAction, and a thread still running after seven checks is aborted and
            // reported as failed.
            thread = new Thread(new ThreadStart(action));
            thread.IsBackground = true; // on termine le thdread avec l'appli si besoin
            separateThreadTimer = new System.Timers.Timer(separateThreadTimeout);
            separateThreadTimer.Elapsed += checkSeparateThreadState;
            separateThreadTimer.AutoReset = false;
            thread.Start();
            separateThreadTimer.Start();
        }

        /**
         * Sends Hello packet to test if firmware has the right version.
         */
        public void testDongleBLE()
        {
            // Sends a hello and waits up to 1000 ms for its reply; if the send fails or no port is
            // defined, dongleTestHelloOK keeps its previous value.
            if (stopCurrentProcess) return;

            //Send Hello packet is empty, the BGLib lib will compile it automatically
            byte[] cmd = BLEdongle.BLECommandSystemHello();

            if (serialPortDefined)
            {
                if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                {
                    waitForHelloResponse();
                }
            }
        }
        #endregion


        /**
         * Allows UI to know result test for hello packet
         */
        public bool getHelloTestResult()
        {
            // Result of the latest testDongleBLE that actually sent a hello.
            return dongleTestHelloOK;
        }


        #region Private Methods for managing BLE dongle

        /// <summary>
        /// Only writes the state numbering to the console; BLE_initialise must be called before the
        /// dongle is used.
        /// </summary>
        public BLE_manager()
        {
            Console.WriteLine("BLE_manager \nEVENT STATE_STANDBY = 0; STATE_SCANNING = 1;STATE_CONNECTING = 2; STATE_FINDING_SERVICES = 3; STATE_FINDING_ATTRIBUTES = 4, STATE_LISTENING_MEASUREMENTS = 5");
        }

        /// <summary>
        /// Connects internal events and every BGLib response and event to its handler, then creates
        /// the ID timer. Calling it more than once adds each handler again, so each would then run
        /// once per subscription.
        /// </summary>
        public void BLE_initialise()
        {
            //Init managers
            connectionEncrypted += BLE_encryptedConnection;
            newInstrumentConnected += BLE_newInstrumentConnected;
            connectionParametersChanged += BLE_connectionParametersChanged;
            separateThreadTerminated += BLE_separateThreadFinished;
            separateThreadAborted += BLE_separateThreadAborted;

            //Add needed callbacks:
            //ble events
            BLEdongle.BLEResponseSystemHello += BLE_commandHelloResponse; // gere message retour systeme
            BLEdongle.BLEEventGAPScanResponse += GAPScanResponseEvent;

            BLEdongle.BLEEventConnectionStatus += ConnectionStatusEvent;
            BLEdongle.BLEResponseATTClientFindInformation += BLE_AttClientfindInformationResponseEvent;

            // connexion/notification/...
            BLEdongle.BLEResponseGAPSetMode += BLE_GAPSetModeResponseEvent;  // gestion de la connextion
            BLEdongle.BLEResponseGAPConnectDirect += BLE_GAPConnectDirectResponseEvent;
            BLEdongle.BLEResponseGAPEndProcedure += BLE_GAPEndProcedureResponseEvent;
            //scanning
            BLEdongle.BLEResponseGAPSetFiltering += BLE_setFilteringResponseEvent;
            BLEdongle.BLEResponseGAPSetScanParameters += BLE_GAPSetScanParamsResponseEvent;
            BLEdongle.BLEResponseGAPDiscover += BLE_GAPDiscoverResponseEvent;

            // gestion des communications avec l'instrument
            BLEdongle.BLEResponseATTClientAttributeWrite += BLE_AttClientWriteAttributeResponseEvent;
            BLEdongle.BLEResponseConnectionDisconnect += BLE_DisconnectResponseEvent;
            BLEdongle.BLEResponseATTClientWriteCommand += BLE_AttClientWriteCommandResponseEvent;
            BLEdongle.BLEResponseSystemGetInfo += BLE_GetSystemInfosResponseEvent;      // extraction dongle firmwarre versions
            BLEdongle.BLEResponseAttributesRead += BLE_GattLocalReadValueResponseEvent; // extraction dongle name
            BLEdongle.BLEEventATTClientGroupFound += ATTClientGroupFoundEvent;

            BLEdongle.BLEEventATTClientFindInformationFound += ATTClientFindInformationFoundEvent;
            BLEdongle.BLEEventATTClientProcedureCompleted += ATTClientProcedureCompletedEvent;


            BLEdongle.BLEEventATTClientAttributeValue += ATTClientAttributeValueEvent;
            BLEdongle.BLEEventConnectionDisconnected += ConnectionDisconnectEvent;
            BLEdongle.BLEResponseATTClientReadByGroupType += attClientReadGroupTypeResponseEvent;
            BLEdongle.BLEResponseATTClientReadByHandle += attClientReadByHandleResponseEvent;
  
            // BLE_getInstrumentID starts this timer, so it must exist before that method is
            // called.
            queryingID_timer = new System.Timers.Timer(500);    //begins querying after 500ms

            queryingID_timer.Elapsed += new System.Timers.ElapsedEventHandler(checkID_instrument);
            queryingID_timer.AutoReset = false;
        }



        /// <summary>
        /// Runs once 500 ms after an ID request; the timeout event fires only if nothing has
        /// cleared instrumentID_asked in the meantime, for example through
        /// BLE_resetInstrumentIDaskingState.
        /// </summary>
        private void checkID_instrument(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (instrumentID_asked)
            {
                instrumentID_asked = false;
                OnaskingInstrumentID_timeout(new EventArgs());
            }
        }

        /// <summary>
        /// Maps the aborted critical action to its failure event; CriticalAction.None raises
        /// nothing.
        /// </summary>
        private void BLE_separateThreadAborted(object sender, EventArgs e)
        {
            switch (ble_criticalAction)
            {
                case CriticalAction.TestDongle:
                    OntestingDongleFailed(new EventArgs());
                    break;
                case CriticalAction.ClosePort:
                    OnclosingPortFailed(new EventArgs());
                    break;
                case CriticalAction.OpenPort:
                    OnopeningPortFailed(new EventArgs());
                    break;
                case CriticalAction.ConfigureBle:
                    OnconfiguringPortFailed(new EventArgs());
                    break;
            }
        }

        /// <summary>
        /// Runs on a timer thread. A thread still alive bumps the counter and restarts the one-shot
        /// timer, and the seventh such check aborts it; a finished or missing thread counts as a
        /// normal end.
        /// </summary>
        private void checkSeparateThreadState(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (thread != null)
            {
                if (thread.IsAlive)
                {
                    seperateThreadCheckCounter++;
                    if (seperateThreadCheckCounter >= maxNumberOfCheck)
                    {
                        seperateThreadCheckCounter = 0;
                        thread.Abort();
                        OnseparateThreadAborted(new EventArgs());
                    }
                    else
                    {
                        separateThreadTimer.Start();
                    }
                }
                else
                {
                    seperateThreadCheckCounter = 0;
                    OnseparateThreadTerminated(new EventArgs());
                }
            }
            else
            {
                seperateThreadCheckCounter = 0;
                OnseparateThreadTerminated(new EventArgs());
            }
        }


        /// <summary>
        /// Set by the hello response only; waitForHelloResponse blocks on it.
        /// </summary>
        public void BLE_commandHelloResponse(object sender, Bluegiga.BLE.Responses.System.HelloEventArgs e)
        {
            responseHelloReceived.Set();
        }

        private void BLE_connectionParametersChanged(object sender, EventArgs e)
        {
            verifyConnectionParams();//recheck connection info
        }

        private void BLE_encryptedConnection(object sender, EventArgs e)
        {

        }

        /**
         * Called when a separate Thread terminates (normal way)
         */
        private void BLE_separateThreadFinished(object sender, EventArgs e)
        {
            // TestDongle and ConfigureBle success is held back while a stop is requested, but
            // ClosePort and OpenPort always report completion; None reports nothing.
            switch (ble_criticalAction)
            {
                case CriticalAction.TestDongle:
                    if (!stopCurrentProcess)
                    {
                        OndongleTested(new EventArgs());
                    }
                    break;
                case CriticalAction.ClosePort:
                    OnclosePortFinished(new EventArgs());
                    break;
                case CriticalAction.OpenPort:
                    OnopenPortFinished(new EventArgs());
                    break;
                case CriticalAction.ConfigureBle:
                    if (!stopCurrentProcess)
                    {
                        OnBLE_portConfigured(new EventArgs());
                    }
                    break;
            }
        }

        /// <summary>
        /// First step after a connection: reads primary service declarations (GATT type 0x2800,
        /// little-endian) over the whole handle range 0x0001 to 0xFFFF. Each group-found event then
        /// checks for the matching service, and the procedure-completed event moves on to attribute
        /// discovery.
        /// </summary>
        private void BLE_newInstrumentConnected(object sender, EventArgs e)
        {
            if (stopCurrentProcess) return;

            //Update status to be able to read request correctly
            byte[] cmd = BLEdongle.BLECommandATTClientReadByGroupType(bleConnection_handle, 0x0001, 0xFFFF, new byte[] { 0x00, 0x28 });
            // The send and the blocking wait run in a delegate started with BeginInvoke on a
            // thread-pool thread, so this handler, which is called while bytes are being parsed,
            // returns without waiting for the response.
            AsyncCallback cbmethod = delegate (IAsyncResult r)
            {
                if (serialPortDefined)
                {
                    updateState(STATE_FINDING_SERVICES);
                    if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                    {
                        waitForResponseSignal();
                    }
                }
            };

            AsyncCallback cb = delegate (IAsyncResult syncState)
            {
                if (syncState.IsCompleted)
                {
                    Console.WriteLine("BLE_manager readClientAttrByGroupType changed to state: " + syncState);
                }
            };
            // The state is set to finding services inside the delegate before the send, so the
            // procedure-completed event that follows takes the service branch.
            cbmethod.BeginInvoke(null, cb, null);
        }





        // New method to send only to one dongle 
        private void BLE_GAPSetFiltering(ushort scanPolicy)
        {
            // Scan policy from the argument, with the other two fields fixed to 0 and 1; blocks
            // until the filtering response or the timeout, and does not check stopCurrentProcess.
            byte[] cmd = BLEdongle.BLECommandGAPSetFiltering((byte)scanPolicy, 0, 1);
            writeLogFile(String.Format("BLE_GAPSetFiltering scan policy: {0}", scanPolicy));



            if (serialPortDefined)
            {
                if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                {
                    waitForResponseSignal();
                }
            }
        }



        public bool isFirmwareOK()
        {
            return versionOK;
        }

        public bool isDongleOfficial()
        {
            return officialDongle;
        }


        /**
        * Checks the connection parameters received
        * with ble_evt_connection_status
        */
        public bool verifyConnectionParams()
        {
            // True only for interval 32, latency 0 and timeout 100 exactly as stored by the last
            // connection status event; before any connection all three are 0, so it returns false.
            if ((conInterval_used == 32) && (conLatency_used == 0) && (superTimeout_used == 100))  //Temporary fixed for core version,
            {
                return true;
            }

            return false;
        }

        /**
         * SCAN Filtering
         * BLE event = ble_evt_gap_set_filtering
         */
        public void BLE_setFilteringResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.SetFilteringEventArgs e)
        {
            writeLogFile(String.Format("BLE_setFilteringResponseEvent, result: {0}:" + Environment.NewLine, e.result));
            responseReceivedSignal.Set();
        }



        /// <summary>
        /// One of the STATE_* values 0 to 5, read without taking stateMutex.
        /// </summary>
        public UInt16 getDongleState()
        {
            return app_state;
        }

        /// <summary>
        /// Passes scan policy 0 to BLE_GAPSetFiltering.
        /// </summary>
        public void BLE_SetFiltering()
        {
            if (stopCurrentProcess) return;

            writeLogFile(String.Format("BLE_SetFiltering:" + Environment.NewLine));
            BLE_GAPSetFiltering(0); //accepte all
        }

        /// <summary>
        /// Blocks up to disconnectTimeout (3000 ms) for ConnectionDisconnectEvent; a timeout is
        /// only written to the console.
        /// </summary>
        private void waitForDisconnectedEvent()
        {
            if (WaitForDisconnectEventTreated(disconnectTimeout) == WaitStatus.Success)
            {
                Console.WriteLine("BLE_manager waitForDisconnectedEvent  SUCESS ");
            }
            else
            {
                Console.WriteLine("BLE_manager waitForDisconnectedEvent  TIMEOUT.");
            }
        }

        /// <summary>
        /// Converts the bool of WaitOne into WaitStatus; the AutoResetEvent resets itself when it
        /// releases this wait.
        /// </summary>
        private WaitStatus WaitForDisconnectEventTreated(int timeoutMs = disconnectTimeout)
        {
            if (!disconnectEventReceived.WaitOne(timeoutMs))
            {
                return WaitStatus.Timeout;
            }

            // We didn't time out, so we must have been notified
            return WaitStatus.Success;
        }

        /// <summary>
        /// Every command shares responseReceivedSignal, so any response handler that sets it
        /// releases whichever wait comes next.
        /// </summary>
        private void waitForResponseSignal()
        {
            if (WaitForResponseTreated(ResponseTimeout) == WaitStatus.Success)
            {
                Console.WriteLine("BLE_manager waitForResponseSignal  SUCESS  !*!*!*!_*_*_*_*");
            }
            else
            {
                Console.WriteLine("BLE_manager waitForResponseSignal  TIMEOUT.");
            }
        }

        /// <summary>
        /// Stores the outcome in dongleTestHelloOK for getHelloTestResult.
        /// </summary>
        private void waitForHelloResponse()
        {
            if (WaitForHelloResponseTreated(1000) == WaitStatus.Success)
            {
                dongleTestHelloOK = true;
            }
            else
            {
                dongleTestHelloOK = false;
            }


        }

        private WaitStatus WaitForHelloResponseTreated(int timeoutMs = 1000)
        {
            if (!responseHelloReceived.WaitOne(timeoutMs))
            {
                return WaitStatus.Timeout;
            }

            // We didn't time out, so we must have been notified
            return WaitStatus.Success;
        }


        private WaitStatus WaitForResponseTreated(int timeoutMs = ResponseTimeout)
        {
            if (!responseReceivedSignal.WaitOne(timeoutMs))
            {
                return WaitStatus.Timeout;
            }

            // We didn't time out, so we must have been notified
            return WaitStatus.Success;
        }







        /**
        * reads the dongle's one local attribute
        * c.f. user manual for details
        */
        public void readLocalAttributeValue()
        {
            if (stopCurrentProcess) return;

            // Reads local attribute handle 0x0003 from offset 0; the response handler sets
            // officialDongle before it sets the signal, so the check below sees the new value.
            byte[] cmd = BLEdongle.BLECommandAttributesRead(0x0003, 0x0000);

            if (serialPortDefined)
            {
                if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                {
                    waitForResponseSignal();
                    // For a dongle that is not official, the firmware check through get-info
                    // decides versionOK.
                    if (!officialDongle)
                    {
                        getDongle_infos();
                    }
                }
            }
        }

        /**
        * Sets est connection parameters
        * connection interval 20-30ms 10 - 16  (12.5ms-20ms)
        * latency 0
        * timeout 400ms  100 - 200
        * c.f. user manual for details
        * [1] BLEApi->[13] Bluegiga.BLE.Command.Connection.BLE_CMD_CONNECTION_UPDATE
        */
        public void updateConnectionParameters()
        {
            // Sends an update only when the stored parameters differ from the set that
            // verifyConnectionParams accepts; does not check stopCurrentProcess.
            if (!this.verifyConnectionParams())
            {
                // Interval bounds 32 and 52, latency 0, timeout 100; the minimum and timeout match
                // what verifyConnectionParams expects.
                byte[] cmd = BLEdongle.BLECommandConnectionUpdate(bleConnection_handle, 32, 52, 0, 100);    // 100ms

                if (serialPortDefined)
                {
                    if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                    {
                        waitForResponseSignal();
                    }
                }
            }
        }

        /**
         * Response of reading the local attribute value
         * Allows determinig if dongle is compatible
         */

        public void BLE_GattLocalReadValueResponseEvent(object sender, Bluegiga.BLE.Responses.Attributes.ReadEventArgs e)
        {
            // The attribute bytes are decoded as UTF-8 and compared with a fixed name; a match
            // also sets versionOK, a mismatch leaves versionOK for the get-info check.
            if (System.Text.Encoding.UTF8.GetString(e.value) != "PRISANIA-D")
            {
                officialDongle = false;
            }
            else
            {
                officialDongle = true;
                versionOK = true;
            }

            responseReceivedSignal.Set();
        }

        /// <summary>
        /// Resets to the default so the next dongle is checked afresh.
        /// </summary>
        public void BLE_dongleRemoved()
        {
            officialDongle = true;
        }

        /**
         * Sends a connect Request
         * [1] BLEApi->[36] Bluegiga.BLE.Command.GAP.BLE_EVENT_GAP_DIRECT_ADVERTISEMENT
         */
        public void BLE_sendConnectDirectRequest(byte[] new_addr)
        {
            if (stopCurrentProcess) return;
            // Skipped while already connecting, so repeated calls do not send a second connect.
            if (app_state != STATE_CONNECTING)
            {
                // Address type 1, interval bounds 60 and 76, timeout 100 and latency 0.
                byte[] cmd = BLEdongle.BLECommandGAPConnectDirect(new_addr, 1, 60, 76, 100, 0);
                writeLogFile(String.Format("BLE_sendConnectDirectRequest\n=> TX ({0}) [ {1}]", cmd.Length, ByteArrayToHexString(cmd)) + Environment.NewLine);
                if (serialPortDefined)
                {
                    if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                    {
                        waitForResponseSignal();
                        // Set after the response wait whether it succeeded or timed out; a failed
                        // send leaves the state unchanged.
                        updateState(STATE_CONNECTING);
                    }
                }

            }
        }





        /// <summary>
        /// The checks run in sequence and a later failing check overwrites an earlier code, but
        /// every code other than Ok clears versionOK. For example major 1, minor 4 with the rest in
        /// range gives Firmware and versionOK false; major 2 passes the version test whatever the
        /// minor.
        /// </summary>
        public void BLE_GetSystemInfosResponseEvent(object sender, Bluegiga.BLE.Responses.System.GetInfoEventArgs e)
        {
            firmwareVersionCheck = FirmwareVersion.Ok;
            if (e.major < 1)
            {
                firmwareVersionCheck = FirmwareVersion.Firmware;
            }
            else if ((e.major == 1) && (e.minor < 5))
            {
                firmwareVersionCheck = FirmwareVersion.Firmware;
            }

            if (e.build < 3)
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

            if (e.patch < 0)
            {
                firmwareVersionCheck = FirmwareVersion.Patch;
            }

            if (e.ll_version < 3)
            {
                firmwareVersionCheck = FirmwareVersion.LinkLayer;
            }


            // The Undefined case is also false, though it cannot occur here since the value was
            // set to Ok above.
            switch (firmwareVersionCheck)
            {
                case FirmwareVersion.Build:
                case FirmwareVersion.Firmware:
                case FirmwareVersion.Hardware:
                case FirmwareVersion.LinkLayer:
                case FirmwareVersion.Patch:
                case FirmwareVersion.Protocol:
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

            //Reset this nonsense :)
            firmwareVersionCheck = FirmwareVersion.Undefined;

            // versionOK is written before the waiting sender is released.
            responseReceivedSignal.Set();
        }

        #endregion



        #region Public methods for managing BLE dongle


        /// <summary>
        /// Enables sending; the caller is still in charge of opening the port and attaching
        /// BLEPort_DataReceived.
        /// </summary>
        public void defineSerialPort(SerialPort port)
        {
            BLE_port = port;
            serialPortDefined = true;
        }

        /// <summary>
        /// Sends stop here and BLEPort_DataReceived ignores data once the flag is cleared.
        /// </summary>
        public void cancelSerialPort()
        {
            BLE_port = null;
            serialPortDefined = false;
        }

        /// <summary>
        /// Serialises writes to app_state through the static mutex.
        /// </summary>
        public void updateState(UInt16 state)
        {
            stateMutex.WaitOne();
            app_state = state;
            stateMutex.ReleaseMutex();




        }

        //Formats a byte array as hexadecimal text for the log
        public string ByteArrayToHexString(byte[] ba)
        {
            // Each byte gives two lowercase hex digits and a space, e.g. {0x0A, 0xFF} gives "0a ff
            // ".
            StringBuilder sb = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba) sb.AppendFormat("{0:x2} ", b);
            return sb.ToString();
        }

        #endregion



        #region Public methods for SET MODE
        //SET MODE
        public void BLE_GAPSetModeResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.SetModeEventArgs e)
        {
            writeLogFile(String.Format("ble_gap_setMode_response:" + Environment.NewLine +
                                                        "\tresult={0}, " + Environment.NewLine,
                                                          e.result));

            responseReceivedSignal.Set();
        }

        // new method
        public void BLE_GAPsetMode()
        {
            if (stopCurrentProcess) return;
            // Sets the dongle to non-discoverable and non-connectable and waits for the set-mode
            // response.
            byte[] cmd = BLEdongle.BLECommandGAPSetMode(GAP_NON_DISCOVERABLE, GAP_NON_CONNECTABLE);

            writeLogFile(String.Format("BLE_GAPsetMode" + Environment.NewLine));

            if (serialPortDefined)
            {
                if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                {
                    waitForResponseSignal();
                }
            }

        }
        #endregion

        public bool BLE_getInstrumentSelfIDState()
        {
            return instrumentSelfIdentify;
        }

        public void BLE_resetInstrumentSelfIDState()
        {
            instrumentSelfIdentify = false;
        }

        public bool BLE_getInstrumentIDaskingState()
        {
            return instrumentID_asked;
        }

        public void BLE_resetInstrumentIDaskingState()
        {
            instrumentID_asked = false;
        }

        /**
         * Asks Instrument to identify itself.
         * requests TDT + \r e.g."TDT\r"
         */
        public void BLE_identifyTDT()
        {
            if (stopCurrentProcess) return;

            // Set before sending so the delegate in retroCommands, after the write response,
            // clears it and raises TDT_selfIdentified.
            instrumentSelfIdentify = true;
            retroCommands("TDT\r");
        }

        public void BLE_getInstrumentID()
        {
            if (stopCurrentProcess) return;
            instrumentID_asked = true;
            // Started before the command is sent, so the 500 ms period includes the send.
            queryingID_timer.Start();
            retroCommands("ID?\r");
        }

        public void stopAskingInstrumentID_timer()
        {
            queryingID_timer.Stop();
        }
        #region BLE public methods for service discovery

        /**
         * Response event Handler
         */
        public void attClientReadGroupTypeResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.ReadByGroupTypeEventArgs e)
        {
            // Only releases the sender; discovery results come from ATTClientGroupFoundEvent and
            // the completed event.
            writeLogFile(String.Format("attClientReadGroupTypeResponseEvent " + Environment.NewLine));
            responseReceivedSignal.Set();
        }
        /**
         * Indicates that a connection has been Established
         * side effect verify and update ocnnection params
         * @param sender, object that rose event
         * @param e contains all infos about status.
         */
        public void ConnectionStatusEvent(object sender, Bluegiga.BLE.Events.Connection.StatusEventArgs e)
        {
            writeLogFile(String.Format("ble_evt_connection_status: connection={0}, flags={1}, address=[ {2}], address_type={3}, conn_interval={4}, timeout={5}, latency={6}, bonding={7}" +
        Environment.NewLine, e.connection, e.flags, ByteArrayToHexString(e.address), e.address_type, e.conn_interval, e.timeout, e.latency, e.bonding));

            if (stopCurrentProcess) return;


            // Stored before the flag tests so that any follow-up command and
            // verifyConnectionParams use this connection's values.
            bleConnection_handle = e.connection;
            conInterval_used = e.conn_interval;
            conLatency_used = e.latency;
            superTimeout_used = e.timeout;


            //For new connection
            if ((e.flags & CONNECTION_FLAG_NEW_CONNECTION_CREATED) == CONNECTION_FLAG_NEW_CONNECTION_CREATED)
            {
                OnnewInstrumentConnected(new EventArgs());
                return;
            }

            // Checked only when the new-connection mask failed, since that branch returns; a
            // status matching both starts service discovery and skips this.
            if ((e.flags & CONNECTION_FLAG_CONNECTION_PARAMETERS_CHANGED) == CONNECTION_FLAG_CONNECTION_PARAMETERS_CHANGED)
            {
                OnconnectionParametersChanged(new EventArgs());
                return;
            }

            if ((e.flags & CONNECTION_FLAG_ENCRYPTED) == CONNECTION_FLAG_ENCRYPTED)
            {
                OnconnectionEncrypted(new EventArgs());
            }
        }

        /**
         * Response Event Handler
         * [1] BLEApi->[23] BLE_EVENT_ATT_CLIENT_READ_BY_HANDLE_RESPONSE
         */
        public void attClientReadByHandleResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.ReadByHandleEventArgs e)
        {
            // Releases the waiter before logging; the result code is not checked.
            responseReceivedSignal.Set();
            writeLogFile(String.Format("attClientReadByHandleResponseEvent: connection={0}, result={1}" +
                Environment.NewLine, e.connection, e.result));
        }

        /**
         * Disconnect event handler
         */
        public void ConnectionDisconnectEvent(object sender, Bluegiga.BLE.Events.Connection.DisconnectedEventArgs e)
        {
            writeLogFile(String.Format("ble_evt_disconnected: connection={0}, reason={1}" +
                Environment.NewLine, e.connection, e.reason));

            // Standby is set before the wait is released, so BLE_disconnect sees the new state
            // once it continues.
            updateState(STATE_STANDBY);
            disconnectEventReceived.Set();
            OndisconnectedEvent(new EventArgs());
        }
        /**
         * Event Handler for finding a group
         */
        public void ATTClientGroupFoundEvent(object sender, Bluegiga.BLE.Events.ATTClient.GroupFoundEventArgs e)
        {
            writeLogFile(String.Format("ble_evt_attclient_group_found: connection={0}, start={1}, end={2}, uuid=[ {3}]" +
        Environment.NewLine, e.connection, e.start, e.end, ByteArrayToHexString(e.uuid)));

            // check if service is metrology service
            if (e.uuid.SequenceEqual(metrology_UUID_revert))
            {
                // found metrology service
                writeLogFile(String.Format("Found attribute group for service w/UUID=TROP LONG: start={0}, end={1}", e.start, e.end) + Environment.NewLine);
                // Only a group whose UUID equals metrology_UUID_revert byte for byte is kept; a
                // later match would overwrite the range.
                att_handlesearch_start = e.start;
                att_handlesearch_end = e.end;
            }
        }

        /**
         * Event to use for discovery attributs
         * [1] BLEApi->[27] BLE_EVENT_ATT_CLIENT_FIND_INFORMATION_FOUND
         */
        public void ATTClientFindInformationFoundEvent(object sender, Bluegiga.BLE.Events.ATTClient.FindInformationFoundEventArgs e)
        {
            writeLogFile(String.Format("ble_evt_attclient_find_information_found: connection={0}, chrhandle={1}, uuid=[ {2}]" + Environment.NewLine,
                e.connection,
                e.chrhandle,
                ByteArrayToHexString(e.uuid)));


            // Each found handle is compared with the known characteristic UUIDs and with the
            // standard client configuration descriptor 0x2902 (little-endian 02 29).
            if (e.uuid.SequenceEqual(metrology_Notify_Characteristic_UUID_revert))
            {
                writeLogFile(String.Format("Found attribute w/UUID=0x5013: handle={0}", e.chrhandle) + Environment.NewLine);
                att_handle_measurement = e.chrhandle;
                return;
            }
            // A 0x2902 descriptor is taken only after the measurement characteristic has been
            // seen; any later one overwrites the stored handle.
            if (e.uuid.SequenceEqual(new byte[] { 0x02, 0x29 }) && att_handle_measurement > 0)
            {
                writeLogFile(String.Format("Found attribute NOTIFY    w/UUID=0x2902: handle={0}", e.chrhandle)  + Environment.NewLine);
                att_handle_measurement_ccc = e.chrhandle;
                return;
            }

            if (e.uuid.SequenceEqual(metrology_remoteReq_Characteristic_UUID_revert))
            {
                writeLogFile(String.Format("Found attribute W/O    w/UUID=0x5012: handle={0}", e.chrhandle) + Environment.NewLine);
                att_handle_remoteReq = e.chrhandle;
            }
        }

        /**
         * indication logging but no action
         */
        public void writeLogFile(string textToLog)
        {
        }

        /// <summary>
        /// Writes one entry to the given writer: a header with local time and date, the message,
        /// then a dashed line.
        /// </summary>
        public static void Log(string logMessage, TextWriter w)
        {
            w.Write("\r\nLog Entry : ");
            w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                DateTime.Now.ToLongDateString());
            w.WriteLine("  :");
            w.WriteLine("  :{0}", logMessage);
            w.WriteLine("-------------------------------");
        }

        /**
         * Event handler for event
         * [1] BLEApi->[29] BLE_EVENT_ATT_CLIENT_FIND_INFORMATION_RESPONSE
         */
        public void BLE_AttClientfindInformationResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.FindInformationEventArgs e)
        {
            // Releases the find-information sender; handles come through
            // ATTClientFindInformationFoundEvent.
            responseReceivedSignal.Set();
        }

        /**
         * Called when a procedure has been completed
         */
        public void ATTClientProcedureCompletedEvent(object sender, Bluegiga.BLE.Events.ATTClient.ProcedureCompletedEventArgs e)
        {
            writeLogFile(String.Format("ble_evt_attclient_procedure_completed: connection={0}, result={1}, chrhandle={2}" +
        Environment.NewLine, e.connection, e.result, e.chrhandle));


            if (stopCurrentProcess) return;

            // app_state chooses the next discovery step: after the service search, find
            // attributes; after the attribute search, enable notifications; after that write,
            // report the connection.
            if (app_state == STATE_FINDING_SERVICES)
            {
                // A zero end handle means no group matched the service UUID, and discovery stops
                // here.
                if (att_handlesearch_end > 0)
                {

                    byte[] cmd = BLEdongle.BLECommandATTClientFindInformation(e.connection, att_handlesearch_start, att_handlesearch_end);

                    AsyncCallback cbmethod = delegate (IAsyncResult r)
                    {
                        if (serialPortDefined)
                        {
                            // The state changes before the send so the next completed event, for
                            // find-information, takes the attribute branch.
                            updateState(STATE_FINDING_ATTRIBUTES);
                            if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                            {
                                waitForResponseSignal();
                            }
                        }
                    };

                    AsyncCallback cb = delegate (IAsyncResult syncState)
                    {
                        if (syncState.IsCompleted)
                        {
                            Console.WriteLine("BLE_manager ATTClientProcedureCompletedEvent  asyncCallback, syncState completed = true");
                        }

                    };
                    cbmethod.BeginInvoke(null, cb, null);
                }
                else
                {
                    writeLogFile("Could not find 'Metrology' service with UUID 0x5000" + Environment.NewLine);
                }
            }
            else if (app_state == STATE_FINDING_ATTRIBUTES)
            {
                if (att_handle_measurement_ccc > 0)
                {
                    // Writing 01 00 to the client configuration descriptor enables notifications
                    // under the GATT standard.
                    byte[] cmd = BLEdongle.BLECommandATTClientAttributeWrite(e.connection, att_handle_measurement_ccc, new byte[] { 0x01, 0x00 });
                    writeLogFile(String.Format("=> TX ({0}) [ {1}]", cmd.Length, ByteArrayToHexString(cmd))  + Environment.NewLine);


                    AsyncCallback cbmethod = delegate (IAsyncResult r)
                    {
                        if (serialPortDefined)
                        {
                            if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                            {
                                waitForResponseSignal();
                                // Set only after the write response wait, so the completed event
                                // for this write is checked against listening state only if it
                                // arrives after that.
                                updateState(STATE_LISTENING_MEASUREMENTS);
                            }
                        }
                    };



                    AsyncCallback cb = delegate (IAsyncResult syncState)
                    {
                        if (syncState.IsCompleted)
                        {
                            Console.WriteLine("BLE_manager ATTClientProcedureCompletedEvent asyncCallback attClientWrite changed to state: is completed");
                        }

                    };
                    cbmethod.BeginInvoke(null, cb, null);
                }
                else
                {
                    writeLogFile("Could not find 'Metrology' dataSend attribute with UUID 0x5010" + Environment.NewLine);
                }
            }
            else if (app_state == STATE_LISTENING_MEASUREMENTS)
            {
                // A result of 0 for the notification write completes the connection sequence.
                if (e.result == 0)
                {
                   OnConnectedEvent(new EventArgs()); 
                }
            }
        }

        /**
         *  If characteristic indication has been enabled, this event is received.
         *  For example new measurement value.
         *  [1] BLEApi->[35] BLE_EVENT_ATT_CLIENT_ATTRIBUTE_VALUE
         */
        public void ATTClientAttributeValueEvent(object sender,
                    Bluegiga.BLE.Events.ATTClient.AttributeValueEventArgs e)
        {
            // Values on the two configuration handles update flags; any other handle is treated as
            // measurement text.
            if (stopCurrentProcess) return;

            writeLogFile(String.Format("ble_evt_attclient_attribute_value: connection={0}, atthandle={1}, type={2}, value=[ {3}]" +
                  Environment.NewLine, e.connection, e.atthandle, e.type, ByteArrayToHexString(e.value)));


            //check if is client configuration
            if (e.atthandle == att_handle_measurement_ccc)
            {
                //check if indication is enabled
                if (e.value.Length >= 2)
                {
                    // Notifications count as enabled only when the first two bytes are 01 00; a
                    // value shorter than two bytes leaves the flag unchanged.
                    if (e.value[0] != 0x01)
                    {
                        valueClientConfigurationOK = false;
                        return;
                    }
                    if (e.value[1] != 0x00)
                    {
                        valueClientConfigurationOK = false;
                        return;
                    }
                    valueClientConfigurationOK = true;
                }

                return;
            }

            //check if is retroCommands client configuration
            if (e.atthandle == att_handle_remoteReq)
            {
                //check if indication is enabled
                if (e.value.Length >= 2)
                {
                    // Here the accepted pair is 02 00.
                    if (e.value[0] != 0x02)
                    {
                        retroCommandsClientConfigurationOK = false;
                        return;
                    }
                    if (e.value[1] != 0x00)
                    {
                        retroCommandsClientConfigurationOK = false;
                        return;
                    }
                    retroCommandsClientConfigurationOK = true;
                }

                return;
            }

            //This is the measurement value. convert byte array to string value.
            for (int i = 0; i < e.value.Length; i++)
            {
                // Each byte becomes the char with the same code (0 to 255) and is appended to what
                // earlier notifications left, so one message may span several notifications.
                metrologyValue += ((char)e.value[i]).ToString();
            }

            //When receiving a message ending with \r, we are pretty sure we have received a complet message
            if (metrologyValue.EndsWith("\r"))
            {
                // Example: notifications "12.3" then "4\r" raise one event with "12.34\r", the
                // trailing \r included, and the buffer starts empty again.
                var toUserEventArgs = new NewValueEventArgs();
                toUserEventArgs.InstrumentValue = metrologyValue;
                metrologyValue = "";

                OnnewValue(toUserEventArgs);
            }
        }

        public void BLEPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the serial port's event thread. The mutex covers only reading the bytes; it
            // is released before parsing so the port can be read again while handlers run.
            if (serialPortDefined)
            {
                // Every path below releases the mutex exactly once, which mutexReleased tracks for
                // the exception path.
                readDataMutex.WaitOne();

                if (BLE_port.IsOpen)
                { 
                    bool mutexReleased = false;
                    try
                    {
                        int num_bytes = BLE_port.BytesToRead;

                        byte[] data = new byte[num_bytes];

                        BLE_port.Read(data, 0, num_bytes);
                        // Each byte is fed to BGLib.Parse in turn; complete packets raise handlers
                        // on this same thread.
                        readDataMutex.ReleaseMutex();
                        mutexReleased = true;

                        for (int data_src_i = 0; data_src_i < data.Length; data_src_i++)
                        {
                            BLEdongle.Parse(data[data_src_i]);
                        }
                    }
                    catch (Exception)
                    {
                        // An exception thrown while parsing has already released the mutex, so
                        // only a read failure releases it here.
                        if (!mutexReleased) readDataMutex.ReleaseMutex();
                        MessageBox.Show("An error occurs while reading data on BLE port.\r\n" +
                                              "                              Some data may be lost. You should retry the measures.", "Attention",
                                              MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    // A closed port still releases the mutex taken above.
                    readDataMutex.ReleaseMutex();
                }
            }

        }

        /**
         *  Direct Connect answer received
         *  [1] BLEApi->[41] Bluegiga.BLE.Events.GAP.BLE_EVENT_GAP_SCAN_RESPONSE
         */
        public void BLE_GAPConnectDirectResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.ConnectDirectEventArgs e)
        {
            writeLogFile(String.Format("BLE_evt_gap_connect_direct_response:" + Environment.NewLine + "\nresult={0}" + Environment.NewLine, e.result));
            responseReceivedSignal.Set();
        }

        /**
         * Event handler for event
         * [1] BLEApi->[33] BLE_EVENT_GAP_SET_SCAN_PARAMETERS
         */
        public void BLE_GAPSetScanParamsResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.SetScanParametersEventArgs e)
        {
            writeLogFile(String.Format("BLE_evt_gap_set_scan_Parameters_response:" + Environment.NewLine + "\nresult={0}" + Environment.NewLine, e.result));
            responseReceivedSignal.Set();
            // The result is written after the signal is set, and startScanning reads it once its
            // wait returns.
            setScanParametersOK = (e.result == 0);

        }

        /// <summary>
        /// Lets callers poll whether BLE_GAPEndProcedure or BLE_disconnect has finished.
        /// </summary>
        public bool gapEndProcedureFinished()
        {
            return gapEndProcedureDone;
        }
        /**
         * Ends GAP procedure
         * [1] BLEApi->[37] Bluegiga.BLE.Command.GAP.BLE_CMD_GAP_END_PROCEDURE
         */
        public void BLE_GAPEndProcedure()
        {


            // Standby and listening states have no GAP procedure to end, so only the done flag is
            // set; does not check stopCurrentProcess.
            if ((app_state == STATE_STANDBY) || (app_state == STATE_LISTENING_MEASUREMENTS))
            {
                gapEndProcedureDone = true;
                return;
            }
            else
            {
                byte[] cmd = BLEdongle.BLECommandGAPEndProcedure();

                writeLogFile(String.Format("=> TX ({0}) [ {1}]", cmd.Length, ByteArrayToHexString(cmd))  + Environment.NewLine);
                // Cleared before the async send, so pollers wait until the delegate sets it; if no
                // port is defined the delegate does nothing and the flag stays false.
                gapEndProcedureDone = false;


                AsyncCallback cbmethod = delegate (IAsyncResult r)
                {
                    if (serialPortDefined)
                    {

                        if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                        {

                            waitForResponseSignal();
                            gapEndProcedureDone = true;
                            updateState(STATE_STANDBY);
                        }
                        else
                        {
                            // A failed send still marks the procedure done, but the state is left
                            // as it was.
                            gapEndProcedureDone = true;
                        }
                    }
                };

                AsyncCallback cb = delegate (IAsyncResult syncState)
                {
                    if (syncState.IsCompleted)
                    {
                        Console.WriteLine("BLE_manager BLE_GAPEndProcedure asyncCallback, state: is completed");
                    }

                };
                // Runs on a thread-pool thread; the method returns before the command is sent.
                cbmethod.BeginInvoke(null, cb, this);
            }
        }

        /**
         * GAP procedure complete
         * e.result--> 0 connexion réussie
         * e.result--> 386 
         * [1] BLEApi->[38] Bluegiga.BLE.Command.GAP.BLE_EVENT_GAP_END_PROCEDURE_RESPONSE
         */
        public void BLE_GAPEndProcedureResponseEvent(object sender, Bluegiga.BLE.Responses.GAP.EndProcedureEventArgs e)
        {
            responseReceivedSignal.Set();
        }
        #endregion




        #region Public methods for SCAN
        /*** Scanning
         * Called periodically when not connected to scan for advertising packets
         * when clicking scan , start advertising
         */
        public void startScanning()
        {

            if (stopCurrentProcess) return;
            // Skipped while already scanning; otherwise the found flag is cleared so the next
            // matching device is reported again.
            if (app_state != STATE_SCANNING)
            {

                lock (scanLock)
                {
                    scanningFoundMetrologyService = false;
                }

                // Scan interval and window both 200 (the separateThreadTimeout value), with active
                // scanning set to 1.
                byte[] cmd = BLEdongle.BLECommandGAPSetScanParameters(separateThreadTimeout, separateThreadTimeout, 0x01);

                writeLogFile(String.Format("=> TX ({0}) [ {1}]", cmd.Length, ByteArrayToHexString(cmd)) + Environment.NewLine);


                if (serialPortDefined)
                {
                    if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                    {
                        waitForResponseSignal();

                        // Discovery starts only when the scan-parameters response reported result
                        // 0; on timeout the previous value decides.
                        if (setScanParametersOK)
                        {
                            // General discovery; the state becomes scanning after its response
                            // wait, whether or not that wait timed out.
                            cmd = BLEdongle.BLECommandGAPDiscover(GAP_DISCOVER_GENERIC);

                            writeLogFile(String.Format("=> TX ({0}) [ {1}]", cmd.Length, ByteArrayToHexString(cmd)) + Environment.NewLine);

                            if (serialPortDefined)
                            {
                                if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                                {
                                    waitForResponseSignal();
                                    updateState(STATE_SCANNING);
                                }
                            }
                        }
                    }
                }
            }
        }

        public void BLE_AttClientWriteCommandResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.WriteCommandEventArgs e)
        {

            // Write-without-response commands still get a response from the dongle, which releases
            // the sender.
            responseReceivedSignal.Set(); // pour que le processus continue...
        }

        public void BLE_AttClientWriteAttributeResponseEvent(object sender, Bluegiga.BLE.Responses.ATTClient.AttributeWriteEventArgs e)
        {
            responseReceivedSignal.Set();
        }

        /**
         * Sends any data back to device.
         */
        public void retroCommands(string data)
        {
            if (stopCurrentProcess) return;
            // The lock covers building the command and starting the async send, not the send
            // itself, which runs later on a thread-pool thread.
            lock (retroCommandLock)
            {
                // The ASCII bytes of the text are written without response to the remote-request
                // handle found during discovery.
                byte[] cmd = BLEdongle.BLECommandATTClientWriteCommand(bleConnection_handle, att_handle_remoteReq, Encoding.ASCII.GetBytes(data)); // pour retro commands

                if (serialPortDefined)
                {
                    try
                    {
                        // Drops unread bytes from the port's receive buffer before sending; if
                        // that throws, a message is shown and nothing is sent.
                        BLE_port.DiscardInBuffer();
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("An error occurs with BLE communication.\r\n" +
                                                  "                              Try to reconnect dongle.", "Attention",
                                                  MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    AsyncCallback cbmethod = delegate (IAsyncResult r)
                    {
                        if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                        {
                            waitForResponseSignal();

                            // Only a pending TDT request raises TDT_selfIdentified, after the
                            // write response or its timeout.
                            if (instrumentSelfIdentify)
                            {
                                instrumentSelfIdentify = false;
                                OnTDT_selfIdentified(new EventArgs());
                            }
                        }
                    };

                    AsyncCallback cb = delegate (IAsyncResult syncState)
                    {
                        if (syncState.IsCompleted)
                        {
                            Console.WriteLine("BLE_manager retroCommands asyncCallback, state: is completed");
                        }

                    };
                    cbmethod.BeginInvoke(null, cb, null);
                }
            }

        }

        /**
        * vérifie si le service metrology a été trouvé pour terminer la recherche de service
        * [1] BLEApi->[7] Bluegiga.BLE.Event.GAP.BLE_EVENT_GAP_SCAN_RESPONSE
        */
        public void GAPScanResponseEvent(object sender, Bluegiga.BLE.Events.GAP.ScanResponseEventArgs e)
        {
            // Returns when bit 1 of the packet type is set and bit 2 is not: type 2 is dropped,
            // while types 0, 4 and 6 go on.
            if ((e.packet_type & 2) != 0 && (e.packet_type & 4) != 4) return;

            // Once a match is found or a stop is requested, further scan responses are ignored.
            if (scanningFoundMetrologyService || stopCurrentProcess) return;


            writeLogFile(String.Format("ble_evt_gap_scan_response:" + Environment.NewLine +
                "\trssi={0}, packet_type={1}, bd_addr=[ {2}], address_type={3}, bond={4}, data=[ {5}]" + Environment.NewLine,
                  e.rssi, (sbyte)e.packet_type, ByteArrayToHexString(e.sender), (sbyte)e.address_type, (sbyte)e.bond, ByteArrayToHexString(e.data)));



            // Advertising data is a run of fields, each a length byte followed by that many bytes,
            // the first being the field type. Every service UUID field found is reversed into
            // list.
            List<byte[]> list = new List<byte[]>();
            byte[] ad_field = new byte[0];
            int ad_field_length = 0;
            int ad_field_offset = 0;
            // iterate through packet contents
            // looking for other AD field types and content we're interested in
            for (int i = 0; i < e.data.Length; i++)
            {
                // A zero-length field leaves ad_field_length at 0, so the next byte is read as the
                // next length.
                if (ad_field_length == 0)
                {
                    // reset AD field
                    ad_field_length = e.data[i];
                    ad_field = new byte[e.data[i]];
                    ad_field_offset = i + 1;
                }
                else
                {
                    // copy next byte in buffer for data
                    ad_field[i - ad_field_offset] = e.data[i];
                    ad_field_length--;

                    // Example: data 03 03 AA BB gives a field 03 AA BB of type 3, and the two
                    // bytes after the type, reversed, add BB AA to the list.
                    if (ad_field_length == 0) // filling a complet lot of info
                    {
                        //Partial service UUID
                        if ((ad_field[0] == 0x02) || (ad_field[0] == 0x03))
                        {
                            //Service UUIDs--2bytes
                            list.Add(ad_field.Skip(1).Take(2).Reverse().ToArray()); //get first two bytes
                        }
                        else if ((ad_field[0] == 0x04) || (ad_field[0] == 0x05))
                        {
                            //Service UUIDs--4bytes
                            list.Add(ad_field.Skip(1).Take(4).Reverse().ToArray()); //get first  bytes
                        }
                        //Complete service UUID
                        else if ((ad_field[0] == 0x06) || (ad_field[0] == 0x07))
                        {
                            try
                            {
                                list.Add(ad_field.Skip(1).Take(16).Reverse().ToArray()); // prend les 16 premiers octets de la liste, les inverse et les enregistre
                            }
                            catch (ArgumentNullException)
                            {
                                MessageBox.Show("An error occurs while recording service Metrololgy ID.\r\n" +
                                                      "                                      Try to reconnect all peripherals (dongle and instrument module).\r\n" +
                                                      "                                      If problem persists, contact support",
                                                      "Attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                }
            }

            // A device is reported only when one of its reversed UUIDs equals metrology_UUID byte
            // for byte.
            if ((list.Count > 0) && (list.Any(a => a.SequenceEqual(metrology_UUID))))
            {
                BtAddressToConnect ct = new BtAddressToConnect();
                ct.BtConnectableAddress = e.sender;
                // Setting the flag and raising the event under scanLock keeps startScanning from
                // clearing the flag halfway through.
                lock (scanLock)
                {
                    scanningFoundMetrologyService = true;
                    OnmetrologyServiceFound(ct);//share with main
                }
            }
        }
        #endregion

        /**
         *  Close connection or disconnect
        * single command, result response handled
         * [1] BLEApi->[44] Bluegiga.BLE.Responses.Connection.BLE_RESPONSE_CONNECTION_DISCONNECT
         */
        public void BLE_DisconnectResponseEvent(object sender, Bluegiga.BLE.Responses.Connection.DisconnectEventArgs e)
        {
            // Releases BLE_disconnect's response wait; the link is gone only when
            // ConnectionDisconnectEvent arrives.
            responseReceivedSignal.Set();
        }

        public void BLE_stopCurrentProcedure()
        {
            lock (disconnectLock)
            {
                // Early-return checks in the entry points read this flag; disconnect,
                // end-procedure, filtering and connection-update paths do not check it.
                stopCurrentProcess = true;
            }

        }

        public void BLE_allowProcedureAgain()
        {
            lock (disconnectLock)
            {
                stopCurrentProcess = false;
            }
        }

        /*
         * Disconnect from device
        * close connection; disc? closes current connection?
        */
        public void BLE_disconnect()
        {
            // A disconnect depends on the state: standby has nothing to end, scanning or
            // connecting ends the GAP procedure asynchronously, and the connected states close the
            // link.
            switch (app_state)
            {
                case STATE_STANDBY:
                    gapEndProcedureDone = true;
                    break;
                case STATE_SCANNING:
                case STATE_CONNECTING:
                    BLE_GAPEndProcedure();
                    break;
                case STATE_FINDING_SERVICES:
                case STATE_FINDING_ATTRIBUTES:
                case STATE_LISTENING_MEASUREMENTS:
                    gapEndProcedureDone = true;


                    // Waits first for the disconnect response and then up to 3000 ms for the
                    // disconnected event, which puts the state back to standby.
                    byte[] cmd = BLEdongle.BLECommandConnectionDisconnect(bleConnection_handle); // closes current connection?
                    writeLogFile(String.Format("=> TX ({0}) [ {1}]", cmd.Length, ByteArrayToHexString(cmd)) + Environment.NewLine);

                    if (serialPortDefined)
                    {
                        if (BLEdongle.SendCommand(BLE_port, cmd) == 0)
                        {
                            waitForResponseSignal();
                            waitForDisconnectedEvent();
                            // Drops any partial measurement so a later connection starts with an
                            // empty buffer.
                            metrologyValue = "";
                        }
                    }
                    break;
            }
        }
    
    }



}
