/*
 * A WPF main window that connects to a device over a serial port, reads and writes its settings
 * packets, backs them up to or restores them from XML, loads firmware and starts a calibration
 * averager. Device work runs one operation at a time through taskQueue: each Task delegate starts
 * one asynchronous CommsHandler operation and hands it a callback object, whose Complete clears
 * runningTask and calls runNextTask to start the next entry. The shared state is handler, which is
 * null while disconnected, taskQueue and runningTask. Action buttons are disabled before an
 * operation is queued and re-enabled once the queue drains. Two timers poll: one refreshes the
 * port list while disconnected, the other re-requests telemetry while the telemetry tab is shown.
 * Received packets reach the tab editors through updateController, and progress text reaches the
 * log through appendLog; the editor controllers are created in tabControl_Loaded and must exist
 * before a connection is made.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO.Ports;
using System.ComponentModel;
using System.Threading;
using CommStudio;
using Selbedor;
using CommunicationsFrameWork;

namespace Selbedor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cap on the log box. appendLog removes the oldest line once LineCount has reached this
        /// value before adding a new one, so with 100 lines present an append drops the first line
        /// and the count stays at 100.
        /// </summary>
        private static readonly int MAX_LOG_LINES = 100;

        /// <summary>
        /// The live connection, or null while disconnected. Port polling runs only while this is
        /// null, the telemetry timer queues work only while it is set, and runNextTask empties the
        /// queue when it finds null.
        /// </summary>
        private CommsHandler handler = null;

        /// <summary>
        /// Polls the list of serial ports every 2 s; started in portCombo_Loaded.
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why its handler
        /// goes through the dispatcher.
        /// </summary>
        private System.Timers.Timer portTimer;
        /// <summary>
        /// Port names currently shown in portCombo. loadPorts compares the fresh list against this
        /// set and rebuilds the combo only when they differ.
        /// </summary>
        private HashSet<String> prevPorts = new HashSet<String>();

        /// <summary>
        /// Re-requests telemetry every 10 s; started on connect or on switching to the telemetry
        /// tab, and stopped on leaving that tab or disconnecting.
        /// </summary>
        private System.Timers.Timer telemetryTimer;
        /// <summary>
        /// Time the last telemetry request was issued. DateTime.MinValue means none yet, so the
        /// first switch to the telemetry tab after start-up passes the 5-second test in
        /// tabControl_SelectionChanged.
        /// </summary>
        private DateTime lastTelemetryRefresh = DateTime.MinValue;

        private TelemetryEditorController telemetryEditorController;
        private UserEditorController userEditorController;
        private SysEditorController sysEditorController;
        private MiscEditorController miscEditorController;

        /// <summary>
        /// A queued device operation. It returns true when it has started an asynchronous
        /// CommsHandler operation whose callback will later advance the queue. It returns false
        /// when it started nothing, for example a cancelled dialog or bad input; runNextTask then
        /// drops the rest of the queue and re-enables actions. Inside this class the name Task
        /// means this delegate, not System.Threading.Tasks.Task.
        /// </summary>
        private delegate bool Task();

        /// <summary>
        /// Pending operations, run in FIFO order and only one at a time. runningTask is true from
        /// the moment a task is dequeued until its callback's Complete resets it, or until the task
        /// itself returns false.
        /// </summary>
        private Queue<Task> taskQueue = new Queue<Task>();
        private bool runningTask = false;

        public MainWindow()
        {
            InitializeComponent();

            // Both timers are created stopped and repeat because AutoReset is true; nothing polls
            // until they are started elsewhere.
            portTimer = new System.Timers.Timer();
            portTimer.Interval = 2000;
            portTimer.AutoReset = true;
            portTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnPortTimerElapsed);

            telemetryTimer = new System.Timers.Timer();
            telemetryTimer.Interval = 10000;
            telemetryTimer.AutoReset = true;
            telemetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTelemetryTimerElapsed);
        }

        /// <summary>
        /// Runs on a pool thread. Invoke blocks until the UI thread has done the work, because both
        /// portCombo and handler are read there. The port list changes only while disconnected, so
        /// the combo is never rebuilt under a live connection.
        /// </summary>
        private void OnPortTimerElapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            this.portCombo.Dispatcher.Invoke(new Action(() =>
            {
                if (this.handler == null)
                {
                    loadPorts();
                }
            }));
        }

        private void OnTelemetryTimerElapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            this.tabControl.Dispatcher.Invoke(new Action(() =>
            {
                // Queues a refresh only when nothing is running or waiting, so a timer tick never
                // stacks behind or between operations the user asked for.
                if (this.handler != null && !runningTask && taskQueue.Count == 0)
                {
                    if ((TabItem)this.tabControl.SelectedItem == this.telemetryTab)
                    {
                        // runNext is true, so the refresh starts at once; the idle test above has
                        // already ensured nothing else is running.
                        addTask(refreshTelemetryTask, true);
                    }
                }
            }));
        }

        /// <summary>
        /// Re-enables the device action controls after work finishes. The output toggle is left to
        /// updateEnableOutputButton, so it stays disabled while the output state is unknown. This
        /// also re-enables connectButton, which only loadFWButton_Click turns off. It dereferences
        /// telemetryEditorController, which tabControl_Loaded creates.
        /// </summary>
        private void enableActions()
        {
            this.resetButton.IsEnabled = true;
            this.loadButton.IsEnabled = true;
            this.saveButton.IsEnabled = true;
            this.saveTypeListBox.IsEnabled = true;
            this.loadButton.IsEnabled = true;
            this.restoreButton.IsEnabled = true;
            this.restoreTypeListBox.IsEnabled = true;
            this.telemetryRefreshButton.IsEnabled = true;
            this.setTimeButton.IsEnabled = true;
            this.updateEnableOutputButton();
            this.userRefreshButton.IsEnabled = true;
            this.userSaveButton.IsEnabled = true;
            this.sysInfoRefreshButton.IsEnabled = true;
            this.miscRefreshButton.IsEnabled = true;
            this.miscSaveButton.IsEnabled = true;
            this.loadFWButton.IsEnabled = true;
            this.connectButton.IsEnabled = true;
        }

        /// <summary>
        /// Disables the device action controls while an operation is queued or running.
        /// connectButton is not touched here, so disconnecting stays possible during every
        /// operation except a firmware load.
        /// </summary>
        private void disableActions()
        {
            this.resetButton.IsEnabled = false;
            this.loadButton.IsEnabled = false;
            this.saveButton.IsEnabled = false;
            this.saveTypeListBox.IsEnabled = false;
            this.loadButton.IsEnabled = false;
            this.restoreButton.IsEnabled = false;
            this.restoreTypeListBox.IsEnabled = false;
            this.telemetryRefreshButton.IsEnabled = false;
            this.setTimeButton.IsEnabled = false;
            this.enableOutputButton.IsEnabled = false;
            this.userRefreshButton.IsEnabled = false;
            this.userSaveButton.IsEnabled = false;
            this.sysInfoRefreshButton.IsEnabled = false;
            this.miscRefreshButton.IsEnabled = false;
            this.miscSaveButton.IsEnabled = false;
            this.loadFWButton.IsEnabled = false;
        }

        /// <summary>
        /// Adds one line to the log box, trims the oldest line when the cap is reached, and keeps
        /// the view pinned to the bottom only if it was already there. Callers pass "" to insert a
        /// blank separator line before each new operation.
        /// </summary>
        private void appendLog(String text)
        {
            // An empty separator is skipped while the log is empty, so the log never begins with a
            // blank line.
            if (text == "" && logText.Text.Length == 0)
            {
                return;
            }

            // Check if we are scrolled to the bottom
            int lastVisibleLineIndex = logText.GetLastVisibleLineIndex();
            // Measured before the new text is added. If the user has scrolled up to read older
            // lines, the view is not moved.
            bool scrolledToEnd = (lastVisibleLineIndex == logText.LineCount - 1);

            // Trim stuff off the top if necessary
            if (logText.LineCount >= MAX_LOG_LINES)
            {
                // Lines are joined with Environment.NewLine by the append below, so the first
                // occurrence ends the first line. If the text holds no newline at all, nothing is
                // removed.
                int index = logText.Text.IndexOf(Environment.NewLine);
                if (index != -1)
                {
                    // Selecting the first line together with its newline and replacing the
                    // selection with "" deletes it without rebuilding the whole Text.
                    logText.Select(0, index + Environment.NewLine.Length);
                    logText.SelectedText = "";
                }
            }

            // The newline goes before the new text, not after it. The first entry therefore has no
            // leading break, and the log never ends with an empty line.
            if (logText.Text.Length > 0)
            {
                logText.AppendText(Environment.NewLine);
            }
            logText.AppendText(text);

            // Scroll to bottom
            if (scrolledToEnd)
            {
                // The scroll is posted to the current synchronization context, so it runs after
                // this call returns rather than inline. By then LineCount includes the appended
                // line.
                AsyncOperation async = AsyncOperationManager.CreateOperation(null);
                async.PostOperationCompleted(delegate(object state)
                {
                    logText.ScrollToLine(logText.LineCount - 1);
                }, null);
            }
        }

        /// <summary>
        /// Maps the controller's three-state OutputEnabled to the toggle button. With null the
        /// state is unknown and the button is disabled. With true it offers "Disable output", and
        /// with false it offers "Enable output".
        /// </summary>
        private void updateEnableOutputButton()
        {
            bool? outputEnabled = telemetryEditorController.OutputEnabled;
            if (!outputEnabled.HasValue)
            {
                enableOutputButton.IsEnabled = false;
                return;
            }
            if (outputEnabled == true)
            {
                enableOutputButton.Content = "Disable output";
            }
            else
            {
                enableOutputButton.Content = "Enable output";
            }
            enableOutputButton.IsEnabled = true;
        }

        /// <summary>
        /// Hands a received packet to the editor for its packet.type and redraws it. Called from
        /// SendCallback and RequestCallback. A null packet, or a type with no editor such as
        /// Factory or Events, is ignored.
        /// </summary>
        private void updateController(Packet packet)
        {
            if (packet == null)
            {
                return;
            }
            EditorController controller;
            switch (packet.type)
            {
                case PacketType.Telemetry:
                    controller = telemetryEditorController;
                    break;
                case PacketType.User:
                    controller = userEditorController;
                    break;
                case PacketType.SysInfo:
                    controller = sysEditorController;
                    break;
                case PacketType.Misc:
                    controller = miscEditorController;
                    break;
                default:
                    return;
            }
            controller.Packet = packet;
            controller.DisplayPacket();
        }

        /// <summary>
        /// Toggles the connection. Connecting uses fixed serial settings of 1200 baud, no parity, 8
        /// data bits and one stop bit. On success it resets the editors and the queue, then queues
        /// and starts a refresh for the tab that is showing. Disconnecting stops telemetry polling,
        /// shuts the handler down and returns the window to its disconnected state.
        /// </summary>
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            if (handler == null)
            {
                string selectedPort = (string)portCombo.SelectedItem;
                if (selectedPort != null)
                {
                    // Each session's log starts empty; the Text is set directly, bypassing
                    // appendLog.
                    logText.Text = "";
                    
                    // The selected port is given to the communications layer only through the
                    // shared Settings.PortOptions, which is set here before the framework is
                    // created and connected.
                    Settings.PortOptions = new CommStudio.Connections.SerialOptions(selectedPort, 1200, CommStudio.Connections.Parity.NONE, 8, CommStudio.Connections.CommStopBits.One, false, false, false, false, false, false);
                    CommunicationsFrameWork.CommunicationsFramework cf = new SerialCommunicationsFramework();
                    if (cf.Connect())
                    {
                        handler = new CommsHandler(cf);
                        portCombo.IsEnabled = false;
                        connectButton.Content = "Disconnect";

                        connectButton.IsEnabled = true;
                        appendLog("Connected to " + selectedPort + ".");

                        telemetryEditorController.Clear();
                        userEditorController.Clear();
                        sysEditorController.Clear();
                        miscEditorController.Clear();
                        // Discards work left over from an earlier session so it cannot run against
                        // the new handler.
                        taskQueue.Clear();
                        runningTask = false;
                        TabItem tab = (TabItem)this.tabControl.SelectedItem;
                        if (tab == telemetryTab)
                        {
                            // Queued without starting (runNext is false); the single runNextTask
                            // call after the tab checks starts whichever refresh was queued.
                            addTask(refreshTelemetryTask, false);
                        }
                        // Started whichever tab is showing; its Elapsed handler checks the
                        // selected tab itself.
                        telemetryTimer.Start();
                        // With the telemetry tab (or one without an editor) showing, the actions
                        // stay usable during the first refresh. For the user, sysInfo and misc
                        // tabs, the actions stay disabled until that tab's first load completes
                        // and its callback re-enables them.
                        bool startWithActionsEnabled = true;
                        if (tab == this.userTab)
                        {
                            startWithActionsEnabled = false;
                            addTask(refreshUserTask, false);
                        }
                        else if (tab == this.sysInfoTab)
                        {
                            startWithActionsEnabled = false;
                            addTask(refreshSysInfoTask, false);
                        }
                        else if (tab == this.miscTab)
                        {
                            startWithActionsEnabled = false;
                            addTask(refreshMiscTask, false);
                        }
                        // Starts the one queued refresh. If no tab matched, the queue is empty and
                        // this does nothing.
                        runNextTask();
                        if (startWithActionsEnabled)
                        {
                            enableActions();
                        }
                        else
                        {
                            disableActions();
                        }
                    }
                    else
                    {
                        handler = null;
                        MessageBox.Show("Error connecting to port " + selectedPort + ".");
                    }
                }
            }
            else
            {
                // The timer is stopped first so that no refresh is queued against a handler that
                // is shutting down. The queue is not emptied here; runNextTask empties it when it
                // next sees a null handler.
                telemetryTimer.Stop();
                handler.Shutdown();
                handler = null;
                portCombo.IsEnabled = true;
                connectButton.Content = "Connect";
                disableActions();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// On close, stops both timers and shuts the serial connection down so that no Elapsed
        /// handler or device traffic continues after the window goes away.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            portTimer.Stop();
            if (this.handler != null)
            {
                telemetryTimer.Stop();
                handler.Shutdown();
                taskQueue.Clear();
                runningTask = false;
            }
        }

        /// <summary>
        /// Same pattern for each action button: disable the actions so nothing else can be clicked,
        /// then queue the task with runNext true. It starts at once when idle; otherwise it waits
        /// for the running operation's Complete.
        /// </summary>
        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(resetTask, true);
        }

        private void loadButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(loadFromXMLTask, true);
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(saveToXMLTask, true);
        }

        private void restoreButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(restoreDefaultsTask, true);
        }

        private void telemetryRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(refreshTelemetryTask, true);
        }

        private void setTimeButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(setTimeTask, true);
        }

        private void enableOutputButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(enableOutputTask, true);
        }

        private void userRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(refreshUserTask, true);
        }

        private void userSaveButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(saveUserTask, true);
        }

        private void sysInfoRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(refreshSysInfoTask, true);
        }

        private void miscRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(refreshMiscTask, true);
        }

        private void miscSaveButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            addTask(saveMiscTask, true);
        }

        /// <summary>
        /// connectButton is disabled as well, so the port stays open for the whole firmware write.
        /// enableActions turns it back on, either from FirmwareCallback.Complete or after the task
        /// returns false.
        /// </summary>
        private void loadFWButton_Click(object sender, RoutedEventArgs e)
        {
            disableActions();
            connectButton.IsEnabled = false;
            addTask(loadFWTask, true);
        }

        /// <summary>
        /// Rebuilds portCombo only when the set of serial port names has changed, and keeps the
        /// previous selection when that port still exists. Example: the combo shows COM1 and COM2
        /// with COM2 selected, and the system now reports COM3 and COM1. The combo becomes COM1,
        /// COM3 in sorted order, and since COM2 is gone COM1 is selected.
        /// </summary>
        private void loadPorts()
        {
            String[] portNames = SerialPort.GetPortNames();
            // SetEquals ignores order and duplicates, so a reordered but identical list leaves the
            // combo and its selection untouched.
            if (!prevPorts.SetEquals(portNames))
            {
                // Read before Items.Clear(), because clearing the items drops the selection.
                String oldSelected = (String)portCombo.SelectedItem;
                Array.Sort(portNames);
                portCombo.Items.Clear();
                prevPorts.Clear();
                foreach (String portName in portNames)
                {
                    portCombo.Items.Add(portName);
                    prevPorts.Add(portName);
                }
                if (oldSelected != null && prevPorts.Contains(oldSelected))
                {
                    portCombo.SelectedItem = oldSelected;
                }
                else if (portNames.Length > 0)
                {
                    portCombo.SelectedValue = portNames[0];
                }
            }
        }

        /// <summary>
        /// Fills the combo once as soon as it exists, then starts polling; this is the only place
        /// portTimer is started.
        /// </summary>
        private void portCombo_Loaded(object sender, RoutedEventArgs e)
        {
            loadPorts();
            portTimer.Start();
        }

        /// <summary>
        /// Creates the four editor controllers and places each one's panel in its tab's scroller.
        /// This must happen before a connection is made, because connecting, enableActions and
        /// updateController all dereference these controllers.
        /// </summary>
        private void tabControl_Loaded(object sender, RoutedEventArgs e)
        {
            telemetryEditorController = new TelemetryEditorController();
            telemetryScroller.Content = telemetryEditorController.GetPanel();

            userEditorController = new UserEditorController();
            userScroller.Content = userEditorController.GetPanel();

            sysEditorController = new SysEditorController();
            sysInfoScroller.Content = sysEditorController.GetPanel();

            miscEditorController = new MiscEditorController();
            miscScroller.Content = miscEditorController.GetPanel();

            calibrationTab.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Queues a task unless an equal one is already waiting. Delegates for the same method on
        /// the same window compare equal, so two quick clicks on Refresh leave one entry, and a
        /// duplicate is dropped together with its runNext request. When runNext is false or a task
        /// is running, the new entry waits until a callback's Complete calls runNextTask.
        /// </summary>
        private void addTask(Task task, bool runNext)
        {
            if (!taskQueue.Contains(task))
            {
                taskQueue.Enqueue(task);
                if (runNext && !runningTask)
                {
                    runNextTask();
                }
            }
        }

        /// <summary>
        /// Reacts to tab changes while connected. The telemetry tab refreshes if the last request
        /// was more than 5 s ago: with a request at t=0 s, switching back at t=3 s does nothing and
        /// at t=6 s refreshes. The other editor tabs load once, when their controller's Loaded flag
        /// is still false.
        /// </summary>
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.handler == null)
            {
                return;
            }
            if (e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0] == this.telemetryTab)
                {
                    // Uses the time the request was issued, not when it finished, because
                    // lastTelemetryRefresh is set when refreshTelemetryTask starts.
                    if (lastTelemetryRefresh + new TimeSpan(0, 0, 5) < DateTime.Now)
                    {
                        addTask(refreshTelemetryTask, true);
                    }
                    // Periodic polling runs only while this tab is showing; the timer is stopped
                    // again in the RemovedItems branch below.
                    telemetryTimer.Start();
                }
                else if (e.AddedItems[0] == this.userTab)
                {
                    if (!userEditorController.Loaded)
                    {
                        disableActions();
                        addTask(refreshUserTask, true);
                    }
                }
                else if (e.AddedItems[0] == this.sysInfoTab)
                {
                    if (!sysEditorController.Loaded)
                    {
                        disableActions();
                        addTask(refreshSysInfoTask, true);
                    }
                }
                else if (e.AddedItems[0] == this.miscTab)
                {
                    if (!miscEditorController.Loaded)
                    {
                        disableActions();
                        addTask(refreshMiscTask, true);
                    }
                }
            }
            if (e.RemovedItems.Count > 0)
            {
                if (e.RemovedItems[0] == this.telemetryTab)
                {
                    telemetryTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Starts the next queued task if the handler can take it. While the handler is busy
        /// nothing is dequeued, and the task waits for a later Complete to call back here. A
        /// shut-down handler, meaning the port was lost, drops all pending work.
        /// </summary>
        private void runNextTask()
        {
            if (handler == null)
            {
                taskQueue.Clear();
                return;
            }
            if (taskQueue.Count > 0 && !handler.IsBusy)
            {
                if (handler.IsShutdown)
                {
                    // port disconnected.
                    runningTask = false;
                    taskQueue.Clear();
                    return;
                }
                // Set before the task runs, so addTask calls made during it only enqueue and do
                // not start a second operation.
                runningTask = true;
                Task task = taskQueue.Dequeue();
                // A false return means no asynchronous operation started and no callback will
                // advance the queue. The rest of the queue is therefore dropped here and the
                // actions re-enabled, or the UI would stay disabled.
                if (!task())
                {
                    runningTask = false;
                    taskQueue.Clear();
                    enableActions();
                }
            }
        }

        /// <summary>
        /// Uploads settings from an XML backup. Files holding telemetry or sysInfo are refused
        /// because those packets are not writable. Otherwise the factory, user and events packets
        /// that are present are sent in that order in one SendPackets call. It returns false if the
        /// dialog is cancelled, the user answers No, the file has no settings or an error occurs;
        /// it returns true once the send has started and SendCallback takes over.
        /// </summary>
        private bool loadFromXMLTask()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".xml";
            openFileDialog.Filter = "XML documents (.xml)|*.xml";
            openFileDialog.CheckFileExists = true;
            openFileDialog.Multiselect = false;

            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                MessageBoxResult question = MessageBox.Show("Are you sure you want to upload these settings to the device?", "Confirm settings upload", MessageBoxButton.YesNo);
                if (question == MessageBoxResult.No)
                {
                    return false;
                }

                TextReader textReader = null;
                try
                {
                    // The whole file is deserialized before the send begins, so closing the reader
                    // in the finally block does not affect the upload.
                    textReader = new StreamReader(openFileDialog.FileName);
                    SelbedorXML selbedorXML = Selbedor.ConversionUtil.DeserializeXML(textReader);
                    List<Packet> packets = new List<Packet>();
                    if (selbedorXML.telemetry != null || selbedorXML.sysInfo != null)
                    {
                        MessageBox.Show("Can't send the XML file. It contains non-writable settings.");
                        return false;
                    }
                    if (selbedorXML.factory != null)
                    {
                        packets.Add(selbedorXML.factory);
                    }
                    if (selbedorXML.user != null)
                    {
                        packets.Add(selbedorXML.user);
                    }
                    if (selbedorXML.events != null)
                    {
                        packets.Add(selbedorXML.events);
                    }
                    if (packets.Count < 1)
                    {
                        MessageBox.Show("There are no settings in the XML file.");
                        return false;
                    }
                    // A blank separator line sets this operation's messages apart from the
                    // previous ones in the log.
                    appendLog("");
                    appendLog("Sending data.");
                    handler.SendPackets(packets.ToArray(), new SendCallback(this));
                    return true;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error loading the configuration from the XML file: " + e.Message);
                    return false;
                }
                finally
                {
                    if (textReader != null)
                    {
                        textReader.Close();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Backs device settings up to XML. Each selected list box label is mapped to a PacketType;
        /// for example, selecting "User" and "Telemetry" gives those two types in selection order.
        /// An unrecognised label aborts the whole backup. The file is opened before the request
        /// goes out, and the open writer is handed to a RequestCallback, which fills and closes it.
        /// </summary>
        private bool saveToXMLTask()
        {
            String[] types = new String[saveTypeListBox.SelectedItems.Count];
            for (int index = 0; index < types.Length; index++)
            {
                types[index] = (String)((ListBoxItem)saveTypeListBox.SelectedItems[index]).Content;
            }
            // Nothing selected means nothing to request, so the task returns false and runNextTask
            // re-enables the actions.
            if (types.Length == 0)
            {
                return false;
            }
            PacketType[] packetTypes = new PacketType[types.Length];
            for (int index = 0; index < types.Length; index++)
            {
                switch (types[index])
                {
                    case "Telemetry":
                        packetTypes[index] = PacketType.Telemetry;
                        break;
                    case "Factory":
                        packetTypes[index] = PacketType.Factory;
                        break;
                    case "User":
                        packetTypes[index] = PacketType.User;
                        break;
                    case "Events":
                        packetTypes[index] = PacketType.Events;
                        break;
                    case "SysInfo":
                        packetTypes[index] = PacketType.SysInfo;
                        break;
                    default:
                        return false;
                }
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = "selbedor-backup";
            saveFileDialog.DefaultExt = ".xml";
            saveFileDialog.Filter = "XML documents (.xml)|*.xml";
            saveFileDialog.AddExtension = true;
            saveFileDialog.OverwritePrompt = true;
            saveFileDialog.CheckPathExists = true;

            bool? result = saveFileDialog.ShowDialog();
            if (result == true)
            {
                StreamWriter textWriter = null;
                try
                {
                    // Creating the writer here makes a bad path or a locked file fail before any
                    // traffic reaches the device.
                    textWriter = new StreamWriter(saveFileDialog.FileName);

                }
                catch (Exception e)
                {
                    MessageBox.Show("Error opening file \"" + saveFileDialog.FileName + "\": " + e.Message);
                    if (textWriter != null)
                    {
                        textWriter.Close();
                    }
                    return false;
                }
                appendLog("");
                appendLog("Sending request for packets.");
                // From here the RequestCallback owns textWriter. It serializes the collected
                // packets into it on success and closes it in Complete whatever the outcome.
                handler.RequestPacket(packetTypes, new RequestCallback(this, textWriter));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the RESET command with argument 0. ResetCallback then waits for the device's
        /// STARTUP reply to confirm that it restarted.
        /// </summary>
        private bool resetTask()
        {
            appendLog("");
            appendLog("Resetting...");
            handler.SendCommand(CommandCode.RESET, 0, new ResetCallback(this));
            return true;
        }

        private bool setTimeTask()
        {
            // Captured once, so the time written to the log is exactly the time sent to the
            // device.
            DateTime now = DateTime.Now;
            appendLog("");
            appendLog("Setting time to " + now);
            handler.SendTime(now, new SetTimeCallback(this));
            return true;
        }

        /// <summary>
        /// Toggles the device output based on the last known state. Example: with OutputEnabled
        /// true, the argument is 0, the controller is set to false, and the button reads "Enable
        /// output" once enableActions runs. The controller is flipped before the command is sent,
        /// so the button already reflects the requested state when the operation ends. An unknown
        /// (null) state sends nothing and returns false.
        /// </summary>
        private bool enableOutputTask()
        {
            bool? currentlyEnabled = telemetryEditorController.OutputEnabled;
            if (!currentlyEnabled.HasValue)
            {
                return false;
            }
            ushort arg;
            appendLog("");
            if (currentlyEnabled == true)
            {
                appendLog("Disabling output");
                arg = 0;
            }
            else
            {
                appendLog("Enabling output");
                arg = 1;
            }
            telemetryEditorController.OutputEnabled = currentlyEnabled == true ? false : (bool?)true;
            handler.SendCommand(CommandCode.ENABLE_OUTPUT, arg, new EnableOutputCallback(this));
            return true;
        }

        private bool refreshTelemetryTask()
        {
            // Stamped when the request starts; tabControl_SelectionChanged reads it for its
            // 5-second test.
            lastTelemetryRefresh = DateTime.Now;
            appendLog("");
            appendLog("Refreshing Telemetry.");
            // Passes showErrorDialog false, so a failed telemetry refresh, including the ones the
            // timer starts, is only logged and no dialog pops up every 10 s.
            handler.RequestPacket(new PacketType[] { PacketType.Telemetry }, new RequestCallback(this, telemetryEditorController, false));
            return true;
        }

        private bool refreshUserTask()
        {
            appendLog("");
            appendLog("Refreshing user settings.");
            // With showErrorDialog true, a failed user-settings download is also reported in a
            // dialog.
            handler.RequestPacket(new PacketType[] { PacketType.User }, new RequestCallback(this, userEditorController, true));
            return true;
        }

        /// <summary>
        /// Writes the edited user settings back to the device. UpdatePacket copies the editor
        /// fields into the controller's packet. If a field cannot be read, it throws an
        /// ApplicationException whose Data["Label"] names that field; the user is told which field
        /// it was and the task returns false so the actions come back. With no packet loaded yet,
        /// nothing is sent.
        /// </summary>
        private bool saveUserTask()
        {
            appendLog("");
            appendLog("Saving user settings.");
            if (userEditorController.Packet != null)
            {
                try
                {
                    userEditorController.UpdatePacket();
                    // The controller's own packet, now holding the edited values, is the one sent;
                    // SendCallback later shows the copy the device returns for validation.
                    handler.SendPackets(new Packet[] { userEditorController.Packet }, new SendCallback(this));
                    return true;
                }
                catch (ApplicationException e)
                {
                    try
                    {
                        String label = (String)e.Data["Label"];
                        MessageBox.Show("Could not interpret " + label + ".");
                    }
                    catch (KeyNotFoundException keyEx)
                    {
                        MessageBox.Show("An error occurred while interpreting the entered configuration: " + keyEx.Message);
                    }
                }
            }
            return false;
        }

        private bool refreshSysInfoTask()
        {
            appendLog("");
            appendLog("Refreshing device information.");
            // Uses the same request path as the other refresh tasks; the reply arrives as a
            // SysInfo packet and updateController displays it.
            handler.RequestPacket(new PacketType[] { PacketType.SysInfo }, new RequestCallback(this, sysEditorController, true));
            return true;
        }

        private bool refreshMiscTask()
        {
            appendLog("");
            appendLog("Refreshing misc settings.");
            handler.RequestPacket(new PacketType[] { PacketType.Misc }, new RequestCallback(this, miscEditorController, true));
            return true;
        }

        /// <summary>
        /// Does for the misc editor what saveUserTask does for the user editor: UpdatePacket, then
        /// one SendPackets call, with the same handling for unreadable fields and a not-yet-loaded
        /// packet.
        /// </summary>
        private bool saveMiscTask()
        {
            appendLog("");
            appendLog("Saving misc settings.");
            if (miscEditorController.Packet != null)
            {
                try
                {
                    miscEditorController.UpdatePacket();
                    handler.SendPackets(new Packet[] { miscEditorController.Packet }, new SendCallback(this));
                    return true;
                }
                catch (ApplicationException e)
                {
                    try
                    {
                        String label = (String)e.Data["Label"];
                        MessageBox.Show("Could not interpret " + label + ".");
                    }
                    catch (KeyNotFoundException keyEx)
                    {
                        MessageBox.Show("An error occurred while interpreting the entered configuration: " + keyEx.Message);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Progress sink for the firmware write. BeginInvoke posts the update to the UI thread
        /// without waiting, so the caller is not blocked. The value is a fraction: 250 of 1000
        /// gives 0.25. A total of zero shows 0 instead of dividing 0 by 0, which would give NaN.
        /// </summary>
        private void writeFWProgress(long progress, long total)
        {
            this.fwProgress.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (total == 0)
                {
                    this.fwProgress.Value = 0;
                }
                else
                {
                    this.fwProgress.Value = ((double)progress)/((double)total);
                }
            }));
        }

        /// <summary>
        /// Loads a .cmt firmware file after a warning prompt, parses it into regions with the "cmt"
        /// firmware reader, and starts WriteFirmware on the selected port. writeFWProgress drives
        /// the progress bar and FirmwareCallback reports the result. A null result from LoadFile
        /// means the file could not be read, and the task returns false.
        /// </summary>
        private bool loadFWTask()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".cmt";
            openFileDialog.Filter = "Selbedor (.cmt)|*.cmt";
            openFileDialog.CheckFileExists = true;
            openFileDialog.Multiselect = false;

            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                MessageBoxResult question = MessageBox.Show("Are you sure you want to load this firmware?\nOnce this process has started it can't be cancelled. Please don't disconnect the USB cable or power down the device while this is running as it may make the device inoperable. Please ensure that you have selected the correct firmware file.", "Confirm loading new firmware", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (question == MessageBoxResult.No)
                {
                    return false;
                }

                MSPBSL.FirmwareFile firmwareFile = MSPBSL.FirmwareFile.GetInstance("cmt");
                MSPBSL.FWRegion[] regions = firmwareFile.LoadFile(openFileDialog.FileName);
                if (regions == null)
                {
                    MessageBox.Show("An error occurred while reading the firmware file.");
                    return false;
                }
                appendLog("");
                appendLog("Writing firmware.");
                // The port name comes from portCombo, which stays locked while connected, so it
                // names the port this session opened.
                handler.WriteFirmware(regions, (String)portCombo.SelectedValue, new FirmwareCallback(this), writeFWProgress);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a fresh factory packet of built-in defaults on each call; used only by
        /// restoreDefaultsTask.
        /// </summary>
        private Packet createDefaultFactory()
        {
            FactoryConfig factory = new FactoryConfig();
            factory.productID = "A001";
            factory.serialNumber = "0000";
            factory.outVoltAdcCal = new Calibration(1f, 0f);
            factory.pvVoltAdcCal = new Calibration(1f, 0f);
            factory.outCurrentAdcCal = new Calibration(1f, 0f);
            factory.pvCurrentAdcCal = new Calibration(1f, 0f);
            factory.mpptSamplePointDacCal = new Calibration(1f, 1f);
            factory.pwmErrorMinusAdcCal = new Calibration(1f, 0f);
            factory.rail12VoltAdcCal = new Calibration(1f, 0f);
            factory.floatSetSenseAdcCal = new Calibration(1f, 0f);
            factory.floatTrimDacCal = new Calibration(1f, 0f);
            factory.tmpCmpSenseAdcCal = new Calibration(1f, 0f);
            factory.vinLimDacCal = new Calibration(1f, 0f);
            factory.thermRinf = 0f;
            factory.thermBeta = 0f;
            factory.overCurrentSetPoint = 50f;
            return factory;
        }

        /// <summary>
        /// Builds a fresh user packet of built-in defaults; used only by restoreDefaultsTask.
        /// </summary>
        private Packet createDefaultUser()
        {
            UserConfig user = new UserConfig();
            user.lowOutVoltGenset = new GensetEventParams(EventMode.L0G_AND_RELAY, 38f, 55f, 10000u, 3600000u);
            user.commsConfig = new CommsConfig(1, 500, 1536, 0);
            user.setPointsConfig = new SetPointsConfig(120f, 96f, 56.4f, 60.9f, 1u, 50.4f, 0f, 48f);
            return user;
        }

        /// <summary>
        /// Builds a fresh events packet of built-in defaults on each call; every event is set to
        /// EventMode.LOG. Used only by restoreDefaultsTask.
        /// </summary>
        private Packet createDefaultEvents()
        {
            EventConfig events = new EventConfig();
            // Normal limits
            events.lowOutVoltWarn = new EventParams(EventMode.LOG, 42f, 44f, 10000u);
            events.lowOutVoltFault = new EventParams(EventMode.LOG, 40f, 42f, 10000u);
            events.highOutVoltFault = new EventParams(EventMode.LOG, 65f, 63f, 10000u);
            events.highOutCurrentFault = new EventParams(EventMode.LOG, 60f, 59f, 10000u);
            events.highDischargeCurrentFault = new EventParams(EventMode.LOG, 500f, 495f, 10000u);
            events.highBatteryTempFault = new EventParams(EventMode.LOG, 100f, 95f, 60000u);
            // Status
            events.inputBreakerOpen = new EnableEventParams(EventMode.LOG);
            events.outputBreakerOpen = new EnableEventParams(EventMode.LOG);
            events.tempSensorFault = new EnableEventParams(EventMode.LOG);
            // One time events
            events.pvNegativeCurrentShutdown = new EnableEventParams(EventMode.LOG);
            events.pvHighCurrentShutdown = new EnableEventParams(EventMode.LOG);
            events.pvHighVoltShutdown = new EnableEventParams(EventMode.LOG);
            events.highOutCurrentShutdown = new EnableEventParams(EventMode.LOG);
            events.highOutVoltShutdown = new EnableEventParams(EventMode.LOG);
            events.logFull = new EnableEventParams(EventMode.LOG);
            // Misc
            events.solarPanelMissing = new MissingEventParams(EventMode.LOG, 20f, 4320000u);
            return events;
        }

        /// <summary>
        /// Overwrites device settings with the built-in defaults for the selected packet types,
        /// after confirmation. Packets are built in the list box's selection order. A label other
        /// than "Factory", "User" or "Events" adds no packet. The upload runs through SendCallback,
        /// just as an XML load does.
        /// </summary>
        private bool restoreDefaultsTask()
        {
            if (restoreTypeListBox.SelectedItems.Count == 0)
            {
                MessageBox.Show("No packet types were selected to be restored.");
                return false;
            }
            MessageBoxResult question = MessageBox.Show("This will overwrite the device settings with default values. Are you sure you want to continue?", "Load defaults", MessageBoxButton.YesNo);
            if (question == MessageBoxResult.No)
            {
                return false;
            }
            List<Packet> packets = new List<Packet>();
            foreach (ListBoxItem selected in restoreTypeListBox.SelectedItems)
            {
                switch ((string)selected.Content)
                {
                    case "Factory":
                        packets.Add(createDefaultFactory());
                        break;
                    case "User":
                        packets.Add(createDefaultUser());
                        break;
                    case "Events":
                        packets.Add(createDefaultEvents());
                        break;
                    default:
                        break;
                }
            }
            appendLog("");
            appendLog("Restoring defaults.");
            handler.SendPackets(packets.ToArray(), new SendCallback(this));
            return true;
        }

        /// <summary>
        /// Completion callback for MeasurementAverager.run; it re-enables the start button and
        /// ignores the averager and the success flag.
        /// </summary>
        private void calibComplete(MeasurementAverager averager, bool success)
        {
            this.calibStartButton.IsEnabled = true;
        }

        /// <summary>
        /// Starts a calibration averaging run outside the task queue. The CAN bus ID accepts hex
        /// with a "0x" prefix or plain decimal: "0x1F" and "31" both give 31. Convert.ToUInt32
        /// throws on malformed or too-large text such as "4294967296", which is reported here. The
        /// start button is re-enabled on each early exit, and otherwise by calibComplete.
        /// </summary>
        private void calibStartButton_Click(object sender, RoutedEventArgs e)
        {
            this.calibStartButton.IsEnabled = false;
            UInt32 can;
            try
            {
                if (this.canBusText.Text.StartsWith("0x"))
                {
                    can = Convert.ToUInt32(this.canBusText.Text.Substring(2), 16);
                }
                else
                {
                    can = Convert.ToUInt32(this.canBusText.Text);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("CAN bus ID is not a valid number.");
                this.calibStartButton.IsEnabled = true;
                return;
            }
            UInt32 count;
            try
            {
                count = Convert.ToUInt32(this.calibAverageCountText.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("Average count is not a valid number.");
                this.calibStartButton.IsEnabled = true;
                return;
            }
            MeasurementAverager averager = new MeasurementAverager();
            averager.run(can, count, this.averageGrid, calibComplete);
        }

        /// <summary>
        /// Callback for packet uploads (XML load, user or misc save, restore defaults). The device
        /// sends each packet back for validation, and that copy is displayed and its result logged.
        /// receiveStarted makes "Receiving data for validation." appear once per returned packet;
        /// PacketReceived resets it for the next one.
        /// </summary>
        private class SendCallback : CommsCallback
        {
            private MainWindow mainWindow;
            private bool receiveStarted = false;

            public SendCallback(MainWindow mainWindow)
            {
                this.mainWindow = mainWindow;
            }

            public void PacketSent(CommsHandler handler, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    mainWindow.appendLog("Settings sent, waiting for response.");
                }
                else
                {
                    String failString = "Error sending settings.";
                    mainWindow.appendLog(failString);
                }
            }

            public void PacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode)
            {
                // The copy the device returned is displayed, so the editors show the values the
                // device validated.
                mainWindow.updateController(packet);
                if (errorCode == ErrorCode.SUCCESS)
                {
                    mainWindow.appendLog("Validation successful for " + packet.type + ".");
                }
                else if (errorCode == ErrorCode.FAILED_VALIDATION)
                {
                    mainWindow.appendLog("Failed validation for " + packet.type + ".");
                }
                else
                {
                    mainWindow.appendLog("Error: " + errorCode);
                }
                this.receiveStarted = false;
            }

            public void SendProgress(CommsHandler handler, int value)
            {

            }

            public void ReceiveProgress(CommsHandler handler, int value)
            {
                if (!this.receiveStarted && value > 0)
                {
                    mainWindow.appendLog("Receiving data for validation.");
                    this.receiveStarted = true;
                }
            }

            /// <summary>
            /// Shared ending used by every callback here. When the handler reports cancellation,
            /// nothing is touched. Otherwise the result is reported and the actions are re-enabled
            /// only if nothing else is queued, since a queued task keeps them disabled until it
            /// finishes. runningTask is then cleared before runNextTask starts the next entry.
            /// </summary>
            public void Complete(CommsHandler handler, ErrorCode errorCode)
            {
                if (!handler.IsCancelled)
                {
                    if (errorCode == ErrorCode.SUCCESS)
                    {
                        mainWindow.appendLog("Successfully saved settings to the device.");
                    }
                    else
                    {
                        MessageBox.Show("An error occurred while sending settings to the device.");
                    }
                    if (mainWindow.taskQueue.Count == 0)
                    {
                        mainWindow.enableActions();
                    }
                    mainWindow.runningTask = false;
                    mainWindow.runNextTask();
                }
            }
        }

        /// <summary>
        /// Callback for packet downloads, in one of two modes. In editor mode (first constructor)
        /// each packet refreshes its tab and a success without a packet clears the editor. In
        /// backup mode (second constructor) packets are also collected into selbedorXML and written
        /// out when the whole request succeeds.
        /// </summary>
        private class RequestCallback : CommsCallback
        {
            private readonly MainWindow mainWindow;

            private readonly EditorController editorController;
            private readonly TextWriter xmlWriter;

            /// <summary>
            /// Whether a failed download pops a dialog in Complete; it is false only for telemetry
            /// refreshes, so timer failures stay in the log.
            /// </summary>
            private readonly bool showErrorDialog;

            private bool receiveStarted = false;
            /// <summary>
            /// Collects the backup's packets; it is created only in backup mode and stays null in
            /// editor mode.
            /// </summary>
            private SelbedorXML selbedorXML;

            public RequestCallback(MainWindow mainWindow, EditorController editorController, bool showErrorDialog)
            {
                this.mainWindow = mainWindow;
                this.editorController = editorController;
                this.xmlWriter = null;
                this.showErrorDialog = showErrorDialog;
                this.selbedorXML = null;
            }

            /// <summary>
            /// Backup mode: received packets are collected into one SelbedorXML and written to
            /// xmlWriter on completion. This callback takes ownership of the writer and closes it.
            /// </summary>
            public RequestCallback(MainWindow mainWindow, TextWriter xmlWriter)
            {
                this.mainWindow = mainWindow;
                this.editorController = null;
                this.xmlWriter = xmlWriter;
                this.showErrorDialog = true;
                this.selbedorXML = new SelbedorXML();
            }

            public void PacketSent(CommsHandler handler, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    mainWindow.appendLog("Request sent, waiting for response.");
                }
                else
                {
                    String failString = "Failed to send the request.";
                    mainWindow.appendLog(failString);
                }
            }

            /// <summary>
            /// Handles one reply. A SUCCESS with a packet updates the matching editor and, in
            /// backup mode, the XML document. ERROR_RESPONSE means the device answered with a
            /// Command; when its code is ERROR, its arg is read as a ResponseErrorCode for the log.
            /// Any other code is logged as it stands.
            /// </summary>
            public void PacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    if (packet != null)
                    {
                        try
                        {
                            // In backup mode this still refreshes any tab that shows this packet
                            // type, besides collecting it for the file.
                            mainWindow.updateController(packet);
                            if (this.xmlWriter != null)
                            {
                                // SetPacket stores the packet in the document by its type; it runs
                                // only in backup mode, where xmlWriter is set.
                                selbedorXML.SetPacket(packet);
                            }
                            mainWindow.appendLog("Data received for " + packet.type + ".");
                        }
                        catch (Exception e)
                        {
                            mainWindow.appendLog("Error while receiving a packet: " + e.Message);
                        }
                    }
                    else // ErrorCode was success, but no packet.
                    {
                        // A backup has no editor to clear.
                        if (this.editorController != null)
                            this.editorController.Clear();
                    }
                }
                else if (errorCode == ErrorCode.ERROR_RESPONSE)
                {
                    // Under ERROR_RESPONSE the reply is taken to be a Command, and its commandCode
                    // tells a device error apart from some other reply.
                    Command response = (Command)packet;
                    if (response.commandCode == CommandCode.ERROR)
                    {
                        ResponseErrorCode error = (ResponseErrorCode)response.arg;
                        mainWindow.appendLog("Error Response: " + error);
                    }
                    else
                    {
                        mainWindow.appendLog("Error: unexpected response");
                    }
                }
                else
                {
                    mainWindow.appendLog("Error: " + errorCode);
                }
                this.receiveStarted = false;
            }

            public void SendProgress(CommsHandler handler, int value)
            {

            }

            public void ReceiveProgress(CommsHandler handler, int value)
            {
                if (!this.receiveStarted && value > 0)
                {
                    mainWindow.appendLog("Receiving data.");
                    this.receiveStarted = true;
                }
            }

            /// <summary>
            /// Writes the backup file only when the whole request succeeded, so an incomplete set
            /// of packets is never serialized. The writer is closed afterwards in every case,
            /// cancellation included, because this callback owns it.
            /// </summary>
            public void Complete(CommsHandler handler, ErrorCode errorCode)
            {
                if (!handler.IsCancelled)
                {
                    if (errorCode == ErrorCode.SUCCESS)
                    {
                        if (this.xmlWriter != null)
                        {
                            try
                            {
                                ConversionUtil.SerializeXML(this.selbedorXML, this.xmlWriter);
                                mainWindow.appendLog("Successfully saved settings to XML.");
                            }
                            catch (Exception e)
                            {
                                mainWindow.appendLog("Error writing XML: " + e.Message);
                            }
                        }
                    }
                    else if (this.showErrorDialog)
                    {
                        MessageBox.Show("An error occurred while downloading settings from the device.");
                    }
                    if (mainWindow.taskQueue.Count == 0)
                    {
                        mainWindow.enableActions();
                    }
                    mainWindow.runningTask = false;
                    mainWindow.runNextTask();
                }
                // Sits outside the cancellation check so the backup file is released even when the
                // operation was cancelled.
                if (this.xmlWriter != null)
                {
                    this.xmlWriter.Close();
                }
            }
        }

        /// <summary>
        /// Callback for the reset command. A SUCCESS reply counts as a completed reset only if it
        /// is the STARTUP command; any other command is logged as unexpected.
        /// </summary>
        private class ResetCallback : CommsCallback
        {
            private MainWindow mainWindow;
            private bool receiveStarted = false;

            public ResetCallback(MainWindow mainWindow)
            {
                this.mainWindow = mainWindow;
            }

            public void PacketSent(CommsHandler handler, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    mainWindow.appendLog("Waiting for startup.");
                }
                else
                {
                    mainWindow.appendLog("Error sending reset command.");
                }
            }

            public void PacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    Command command = (Command)packet;
                    if (command.commandCode == CommandCode.STARTUP)
                    {
                        mainWindow.appendLog("Reset complete.");
                    }
                    else
                    {
                        mainWindow.appendLog("Unexpected response. The device may not have reset correctly.");
                    }
                }
                else
                {
                    mainWindow.appendLog("Error: " + errorCode);
                }
            }

            public void SendProgress(CommsHandler handler, int value)
            {

            }

            public void ReceiveProgress(CommsHandler handler, int value)
            {
                if (!this.receiveStarted && value > 0)
                {
                    mainWindow.appendLog("Receiving data.");
                    this.receiveStarted = true;
                }
            }

            public void Complete(CommsHandler handler, ErrorCode errorCode)
            {
                if (!handler.IsCancelled)
                {
                    if (errorCode != ErrorCode.SUCCESS)
                    {
                        MessageBox.Show("An error occurred while resetting the device.");
                    }
                    if (mainWindow.taskQueue.Count == 0)
                    {
                        mainWindow.enableActions();
                    }
                    mainWindow.runningTask = false;
                    mainWindow.runNextTask();
                }
            }
        }

        /// <summary>
        /// Callback for setting the clock. Only PacketSent and Complete report progress; receive
        /// progress is ignored.
        /// </summary>
        private class SetTimeCallback : CommsCallback
        {
            private MainWindow mainWindow;

            public SetTimeCallback(MainWindow mainWindow)
            {
                this.mainWindow = mainWindow;
            }

            public void PacketSent(CommsHandler handler, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    mainWindow.appendLog("Sent time.");
                }
                else
                {
                    mainWindow.appendLog("Error sending time.");
                }
            }

            public void PacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode)
            {
                mainWindow.appendLog("Error: should never get here");
            }

            public void SendProgress(CommsHandler handler, int value)
            {

            }

            public void ReceiveProgress(CommsHandler handler, int value)
            {

            }

            public void Complete(CommsHandler handler, ErrorCode errorCode)
            {
                if (!handler.IsCancelled)
                {
                    if (errorCode != ErrorCode.SUCCESS)
                    {
                        MessageBox.Show("An error occurred while setting the time.");
                    }
                    if (mainWindow.taskQueue.Count == 0)
                    {
                        mainWindow.enableActions();
                    }
                    mainWindow.runningTask = false;
                    mainWindow.runNextTask();
                }
            }
        }

        /// <summary>
        /// Callback for the output toggle. The device replies with an ENABLE_OUTPUT command whose
        /// arg reports the new state: nonzero means enabled and 0 means disabled. The log shows the
        /// device's reply, while the button label already follows the state that enableOutputTask
        /// set on the controller.
        /// </summary>
        private class EnableOutputCallback : CommsCallback
        {
            private MainWindow mainWindow;
            private bool receiveStarted = false;

            public EnableOutputCallback(MainWindow mainWindow)
            {
                this.mainWindow = mainWindow;
            }

            public void PacketSent(CommsHandler handler, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    mainWindow.appendLog("Waiting for response.");
                }
                else
                {
                    mainWindow.appendLog("Error sending enable output command.");
                }
            }

            public void PacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    Command command = (Command)packet;
                    if (command.commandCode == CommandCode.ENABLE_OUTPUT)
                    {
                        if (command.arg != 0)
                        {
                            mainWindow.appendLog("Enabled output.");
                        }
                        else
                        {
                            mainWindow.appendLog("Disabled output.");
                        }
                    }
                    else
                    {
                        mainWindow.appendLog("Unexpected response.");
                    }
                }
                else
                {
                    mainWindow.appendLog("Error: " + errorCode);
                }
            }

            public void SendProgress(CommsHandler handler, int value)
            {

            }

            public void ReceiveProgress(CommsHandler handler, int value)
            {
                if (!this.receiveStarted && value > 0)
                {
                    mainWindow.appendLog("Receiving response.");
                    this.receiveStarted = true;
                }
            }

            public void Complete(CommsHandler handler, ErrorCode errorCode)
            {
                if (!handler.IsCancelled)
                {
                    if (errorCode != ErrorCode.SUCCESS)
                    {
                        MessageBox.Show("An error occurred while enabling or disabling the output.");
                    }
                    if (mainWindow.taskQueue.Count == 0)
                    {
                        mainWindow.enableActions();
                    }
                    mainWindow.runningTask = false;
                    mainWindow.runNextTask();
                }
            }
        }

        /// <summary>
        /// Callback for the firmware write. Complete logs FIRMWARE_ERROR, SUCCESS and CANCELLED,
        /// and logs nothing for any other code. Its call to enableActions also re-enables
        /// connectButton, which loadFWButton_Click had disabled.
        /// </summary>
        private class FirmwareCallback : CommsCallback
        {
            private readonly MainWindow mainWindow;

            private bool receiveStarted = false;

            public FirmwareCallback(MainWindow mainWindow)
            {
                this.mainWindow = mainWindow;
            }

            public void PacketSent(CommsHandler handler, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    mainWindow.appendLog("Request sent, waiting for response.");
                }
                else
                {
                    String failString = "Failed to send the request.";
                    mainWindow.appendLog(failString);
                }
            }

            public void PacketReceived(CommsHandler handler, Packet packet, ErrorCode errorCode)
            {
                if (errorCode == ErrorCode.SUCCESS)
                {
                    // A successful reply during the write is logged only as progress; the overall
                    // result arrives through Complete.
                    mainWindow.appendLog("Transmitting data.");
                }
                else if (errorCode == ErrorCode.ERROR_RESPONSE)
                {
                    Command response = (Command)packet;
                    if (response.commandCode == CommandCode.ERROR)
                    {
                        ResponseErrorCode error = (ResponseErrorCode)response.arg;
                        mainWindow.appendLog("Error Response: " + error);
                    }
                    else
                    {
                        mainWindow.appendLog("Error: unexpected response");
                    }
                }
                else
                {
                    mainWindow.appendLog("Error: " + errorCode);
                }
                this.receiveStarted = false;
            }

            public void SendProgress(CommsHandler handler, int value)
            {

            }

            public void ReceiveProgress(CommsHandler handler, int value)
            {
                if (!this.receiveStarted && value > 0)
                {
                    mainWindow.appendLog("Receiving data.");
                    this.receiveStarted = true;
                }
            }

            public void Complete(CommsHandler handler, ErrorCode errorCode)
            {
                if (!handler.IsCancelled)
                {
                    if (errorCode == ErrorCode.FIRMWARE_ERROR)
                    {
                        mainWindow.appendLog("Failed to write firmware.");
                    } else if (errorCode == ErrorCode.SUCCESS)
                    {
                        mainWindow.appendLog("Completed writing firmware.");
                    }
                    else if (errorCode == ErrorCode.CANCELLED)
                    {
                        mainWindow.appendLog("Cancelled writing firmware.");
                    }

                    if (mainWindow.taskQueue.Count == 0)
                    {
                        mainWindow.enableActions();
                    }

                    mainWindow.runningTask = false;
                    mainWindow.runNextTask();
                }
            }
        }
    }
}
