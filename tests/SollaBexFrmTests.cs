/*
 * Runs the main window end to end against Pty instruments and a FakeDongle, with the port list
 * kept in a temporary file named by SOLLABEX_PORTS. Each test builds its own port list and starts
 * with the window's static device list and value queue empty. Private fields and methods are
 * reached by reflection. Pump keeps the message loop running until a condition holds or time runs
 * out, so the changes the window makes can be seen. It covers changes from its own events and from
 * the watcher and dongle threads. The watcher reads the list only at its polling interval, hence
 * the longer waits after a list changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SollaBex.Properties;
using Xunit;

namespace SollaBex.Tests
{
    /// <summary>
    /// The main window as Program creates it, shown under Xvfb. Mono never raises
    /// SerialPort.DataReceived, so after the instrument writes, the test calls the handler the
    /// window wires to that event, as the port would.
    /// </summary>
    public class SollaBexFrmTests : IDisposable
    {
        /// <summary>
        /// VID and PID of the USB instrument that the window opens in USB mode.
        /// </summary>
        const string E1 = "VID_0483&PID_5740";
        /// <summary>
        /// Every pty a test made; Dispose closes them after the form and the dongle.
        /// </summary>
        readonly List<Pty> ptys = new List<Pty>();
        SollaBexFrm form;
        FakeDongle dongle;

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a new empty port list file and a
        /// cleared device list and queue.
        /// </summary>
        public SollaBexFrmTests()
        {
            Environment.SetEnvironmentVariable("SOLLABEX_PORTS", Path.GetTempFileName());
            Device.Devices.Clear();
            Queue.Clear();
        }

        /// <summary>
        /// Closes the window first, then stops the dongle, then closes the ptys.
        /// </summary>
        public void Dispose()
        {
            form?.Close();
            form?.Dispose();
            dongle?.Dispose();
            ptys.ForEach(p => p.Dispose());
        }

        Pty NewPty()
        {
            var pty = new Pty();
            ptys.Add(pty);
            return pty;
        }

        /// <summary>
        /// The window's static queue of values waiting to be pasted; tests read and clear it
        /// directly.
        /// </summary>
        static Queue<string> Queue => (Queue<string>)typeof(SollaBexFrm).GetField("valuesQueue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        T Get<T>(string field) => (T)typeof(SollaBexFrm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        void Call(string method, params object[] args) => typeof(SollaBexFrm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        /// <summary>
        /// Returns on timeout without failing, so the assert after each call checks the outcome;
        /// the last DoEvents handles what the final round left pending.
        /// </summary>
        static void Pump(Func<bool> until, int timeoutMs = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
        }

        SollaBexFrm Show(CommunicationType lastMode)
        {
            // Set before the window is built, so the window starts in that mode.
            Settings.Default.LastMode = (byte)lastMode;
            form = new SollaBexFrm();
            form.Show();
            // Mode BT has the radio button rbBLE; USB and RS use "rb" plus their name.
            Pump(() => Get<RadioButton>("rb" + (lastMode == CommunicationType.BT ? "BLE" : lastMode.ToString())).Checked);
            return form;
        }

        /// <summary>Keeps the paste timer stopped, so the queue of values can be read; false lets the next value start it.</summary>
        void HoldPasteTimer(bool hold = true) => typeof(SollaBexFrm).GetField("dataTimerStarted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, hold);

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
        [DllImport("libX11.so.6")] static extern int XSync(IntPtr display, bool discard);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        /// <summary>Gives the X input focus to a window; IntPtr.Zero is the root window, which is the X server's.</summary>
        static void Focus(IntPtr window)
        {
            var display = XOpenDisplay(IntPtr.Zero);
            // Revert mode 2 is RevertToParent in Xlib; XSync makes the server apply the focus
            // before the display is closed.
            XSetInputFocus(display, window == IntPtr.Zero ? XDefaultRootWindow(display) : window, 2, IntPtr.Zero);
            XSync(display, false);
            XCloseDisplay(display);
        }

        /// <summary>The instrument sends, then the port's DataReceived handler runs.</summary>
        void Receive(Pty instrument, string text)
        {
            instrument.Write(text);
            // The pause lets the bytes reach the port before the handler reads them.
            Thread.Sleep(100);
            Call("CurrentPort_DataReceived", null, null);
        }

        /// <summary>Starts the window in USB mode with an E1 plugged; its port opens.</summary>
        Pty ShowWithUsbInstrument()
        {
            // Listed before the window is shown, so the instrument is already in the list when the
            // window starts in USB mode.
            var instrument = NewPty().Listed(E1);
            Show(CommunicationType.USB);
            Pump(() => Get<RadioButton>("rbUSB").BackColor == Color.LightGreen);
            Assert.Equal(instrument.Name, Get<Label>("lbUSBPort").Text);
            Assert.Equal(Color.LightGreen, Get<RadioButton>("rbUSB").BackColor);
            return instrument;
        }

        [Fact]
        public void UsbValuesAreQueuedForPasting()
        {
            var instrument = ShowWithUsbInstrument();
            HoldPasteTimer();
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under fr-FR the decimal separator is a comma, so "12.5" must come out as "12,5",
            // which shows the separator being converted.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                // A value with no line end stays held until the "\r\n" of the next read.
                instrument.Write("12.5");
                Receive(instrument, "\r\n");
                Assert.Equal(new[] { "12,5\r\n" }, Queue);

                Queue.Clear();
                // A lone "\r" also ends a value, so one read gives two values, each queued with
                // "\r\n".
                Receive(instrument, "1.5\r2.5\r\n");
                Assert.Equal(new[] { "1,5\r\n", "2,5\r\n" }, Queue);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ValuesArePastedIntoTheActiveApplicationAndShownWhenTheWindowIsActive()
        {
            var instrument = ShowWithUsbInstrument();
            // No action before or after the value, so the clipboard holds just the converted text.
            Settings.Default.BeforePrintAction = Settings.Default.AfterPrintAction = 0;
            Settings.Default.PrintPaste = true;
            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            var shown = Get<Label>("lbRetroCmdDataReceived");
            // The semicolon between two values becomes a tab in the pasted text.
            var pasted = "1" + separator + "25\t2" + separator + "50";

            // Focus on the root window leaves the form inactive, so the value goes to the
            // clipboard and the label keeps "--".
            Focus(IntPtr.Zero);
            Clipboard.SetText("--");
            Receive(instrument, "1.25;2.50\r\n");
            Pump(() => Clipboard.GetText() != "--");
            Assert.Equal(pasted, Clipboard.GetText());
            Assert.Equal("--", shown.Text);

            // With the form focused the value is shown in the label, and the clipboard keeps the
            // text pasted before.
            Focus(form.Handle);
            Receive(instrument, "3.5\r\n");
            Pump(() => shown.Text != "--");
            Assert.Equal("3" + separator + "5\r\n", shown.Text);
            Assert.Equal(pasted, Clipboard.GetText());
        }

        [Fact]
        public void PluggedInstrumentOpensInUsbModeAndUnpluggedOneCloses()
        {
            Show(CommunicationType.USB);
            var label = Get<Label>("lbUSBPort");

            // Listed after the window is up, so only the watcher's polling can find it; hence the
            // eight-second wait.
            var instrument = NewPty().Listed(E1);
            Pump(() => Get<RadioButton>("rbUSB").BackColor == Color.LightGreen, 8000);
            Assert.Equal(instrument.Name, label.Text);
            Assert.True(Get<System.IO.Ports.SerialPort>("usbPort").IsOpen);

            // Emptying the list removes the instrument, which must close the port and clear the
            // label.
            File.WriteAllText(Environment.GetEnvironmentVariable("SOLLABEX_PORTS"), "");
            Pump(() => label.Text == "", 8000);
            Assert.Equal("", label.Text);
            Assert.False(Get<System.IO.Ports.SerialPort>("usbPort").IsOpen);
        }

        [Fact]
        public void SuspendClosesThePortAndResumeReopensIt()
        {
            ShowWithUsbInstrument();
            var port = Get<System.IO.Ports.SerialPort>("usbPort");

            // OnPowerChange is called directly, first with a suspend and then with a resume.
            Call("OnPowerChange", null, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Suspend));
            Assert.False(port.IsOpen);
            Call("OnPowerChange", null, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Resume));
            Assert.True(port.IsOpen);

            // USB used, then RS chosen, then the USB instrument unplugged: suspending closes RS.
            Get<RadioButton>("rbRS").Checked = true;
            OpenRs(NewPty(), "TDT-1234");
            File.WriteAllText(Environment.GetEnvironmentVariable("SOLLABEX_PORTS"), "");
            // Waits until the window has set usbPort to null, so the suspend below can only act on
            // the RS port.
            Pump(() => Get<System.IO.Ports.SerialPort>("usbPort") == null, 8000);
            Call("OnPowerChange", null, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Suspend));
            Assert.False(Get<System.IO.Ports.SerialPort>("rsPort").IsOpen);
        }

        /// <summary>Picks the port in the RS list, as a user would, and answers the ID request.</summary>
        void OpenRs(Pty instrument, string id)
        {
            var ports = Get<ComboBox>("cbPortRS");
            // Adding and selecting the item is what opens the port; the window then sends "ID?\r".
            ports.Items.Add(instrument.Name);
            ports.SelectedItem = instrument.Name;
            Assert.Equal("ID?\r", instrument.Read(4));
            Receive(instrument, id + "\r");
            Pump(() => Get<RadioButton>("rbRS").BackColor == Color.LightGreen);
        }

        [Fact]
        public void RsPortAsksTheInstrumentIdOnOpening()
        {
            Show(CommunicationType.RS);

            OpenRs(NewPty(), "TDT-1234");
            Assert.Equal("TDT-1234", Get<Label>("instrumentIdValueLbl").Text);
            Assert.Empty(Queue);
            // The opened port is saved at once as the last RS port.
            Assert.Equal(ptys[0].Name, Settings.Default.LastRsComPort);

            OpenRs(NewPty(), "ERR");
            // A reply that is not an ID shows "unknown ID", and the port is still saved.
            Assert.Equal("unknown ID", Get<Label>("instrumentIdValueLbl").Text);
            Assert.Equal(ptys[1].Name, Settings.Default.LastRsComPort);
        }

        [Fact]
        public void RemoteCommandsAreSentWithCarriageReturn()
        {
            Show(CommunicationType.RS);
            var instrument = NewPty();
            OpenRs(instrument, "TDT-1234");
            var command = Get<TextBox>("tbRetroCmd");
            var shown = Get<Label>("lbRetroCmdDataReceived");
            Get<Button>("bRetroCmdDisplay").PerformClick();

            command.Text = "MAC";
            // Enter is simulated by calling the key handler directly.
            Call("RetroCmdTb_KeyDown", command, new KeyEventArgs(Keys.Return));
            Assert.Equal("MAC\r", instrument.Read(4));
            Pump(() => command.Text == "");
            Assert.Equal("", command.Text);
            Receive(instrument, "OK\r");
            Pump(() => shown.Text != "--");
            Assert.Equal("OK\r\n", shown.Text);

            // These commands, in upper or lower case, are not sent: nothing reaches the instrument
            // within half a second.
            foreach (var swallowed in new[] { "CFG BT PAIR", "cfg bt simple" })
            {
                command.Text = swallowed;
                Call("RetroCmdTb_KeyDown", command, new KeyEventArgs(Keys.Return));
            }
            Assert.Equal("", instrument.Read(1, 500));
        }

        [Fact]
        public void ModesWithoutDeviceSayWhatIsMissingAndTheModeIsRemembered()
        {
            Show(CommunicationType.USB);
            Assert.Equal("SollaBex  v1.0", Get<Label>("lbVersion").Text);
            var state = Get<Label>("lbState_value");
            Assert.Equal("No instrument", state.Text);

            Get<RadioButton>("rbBLE").Checked = true;
            // No condition, so the message loop just runs for 300 ms and the mode change is
            // handled.
            Pump(() => false, 300);
            Assert.Equal("No BLE dongle", state.Text);

            // No COM port is listed under Mono: choosing RS leaves the window working.
            Get<RadioButton>("rbRS").Checked = true;
            Pump(() => false, 300);
            Assert.True(Get<RadioButton>("rbUSB").Enabled && Get<RadioButton>("rbBLE").Enabled);
            // The chosen mode is saved at once, and the window rebuilt below starts in RS.
            Assert.Equal((byte)CommunicationType.RS, Settings.Default.LastMode);

            form.Close();
            form.Dispose();
            form = new SollaBexFrm();
            form.Show();
            Pump(() => Get<RadioButton>("rbRS").Checked);
            Assert.True(Get<RadioButton>("rbRS").Checked);
        }

        [Fact]
        public void BleConnectsToTheInstrumentQueuesItsValuesAndBonds()
        {
            // The dongle's pty is listed with this VID and PID, and the window opens it in BLE
            // mode.
            var port = NewPty().Listed("VID_2458&PID_0001");
            // Made before the window, so it is already reading when the program sends its first
            // command.
            dongle = new FakeDongle(port, () => Get<BleManager>("bleManager"));
            Show(CommunicationType.BT);
            HoldPasteTimer();

            // The whole exchange of responses and delayed events takes many seconds, hence the
            // thirty-second limit.
            Pump(() => Get<Label>("instrumentIdValueLbl").Text == "TDT-42", 30000);
            Assert.Equal("TDT-42", Get<Label>("instrumentIdValueLbl").Text);
            Assert.Equal("1.7.0", Get<Label>("lblVersionValue").Text);
            Assert.Equal(port.Name, Get<Label>("lbBLEPort").Text);
            Assert.Equal(Color.LightGreen, Get<RadioButton>("rbBLE").BackColor);

            // A value that comes right after the ID reply is queued; the label keeps the ID.
            var manager = Get<BleManager>("bleManager");
            dongle.InstrumentId = "TDT-43";
            manager.BleGetInstrumentId();
            // Waits up to two seconds for the ID request to be answered, then a little longer
            // before sending the value.
            for (var i = 0; i < 100 && manager.BleGetInstrumentIdAskingState(); i++) Thread.Sleep(20);
            Thread.Sleep(100);
            // Send runs the manager's handler on this thread, so the value is already in the queue
            // when the next assert reads it.
            dongle.AttributeValue(FakeDongle.DataSend, "12.5\r");
            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            Assert.Equal(new[] { "12" + separator + "5\r\n" }, Queue);
            Pump(() => false, 200);
            Assert.Equal("TDT-43", Get<Label>("instrumentIdValueLbl").Text);

            Queue.Clear();
            HoldPasteTimer(false);
            Get<Button>("bRetroCmdDisplay").PerformClick();
            var command = Get<TextBox>("tbRetroCmd");
            // Typed in lower case; the dongle answers only "MAC\r", so a reply shows the program
            // sent it in upper case.
            command.Text = "mac";
            Call("RetroCmdTb_KeyDown", command, new KeyEventArgs(Keys.Return));
            var shown = Get<Label>("lbRetroCmdDataReceived");
            Pump(() => shown.Text != "--");
            // The reply is shown as hex bytes, each followed by a space, its carriage return as
            // 0d.
            Assert.Equal("00 07 80 c1 5d 6e 0d \r\n", shown.Text);

            // Bonding sends command 5.0, and the dongle's connection event after it is what makes
            // isModuleBonded true.
            Call("ToggleBondPb_OnClick", null, EventArgs.Empty);
            Pump(() => Get<bool>("isModuleBonded"));
            Assert.Contains("5.0", dongle.Commands);
            Assert.True(Get<bool>("isModuleBonded"));

            // The dongle stops answering: closing the window still ends.
            dongle.Dispose();
            dongle = null;
            // Closing runs on another thread while this one keeps the message loop going, for up
            // to a minute.
            var closing = new Thread(() => Call("SollaBexFrm_FormClosing", null, null));
            closing.Start();
            Pump(() => !closing.IsAlive, 60000);
            Assert.False(closing.IsAlive);
        }
    }
}
