/*
 * Keeps the state behind a live breathing monitor fed through a pipe client. A data thread
 * connects and subscribes to nine waveform signals, nine breath metrics and three lung-model
 * parameters. Each incoming block goes either into a ring buffer of raw waveforms or into a ring
 * buffer of equation-of-motion terms scaled by resistance and compliance, and ring writes run on
 * the WPF dispatcher. Each breath-by-breath message marks a breath boundary: in the equation view,
 * the span since the previous boundary is copied into a last-breath list that a slider can replay.
 * The newest equation sample, or the slider's sample during replay, drives the piston and arrow
 * positions. Two mutexes guard the data callback and the equation ring and breath start, which the
 * breath thread and the UI thread share.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Globalization;

using PipeConnector;
using PipeConnector.ClientDataHandler;

using ASLFileHandler;

namespace Plugin_ASLMonitor
{
    /// <summary>
    /// Callbacks arrive on the pipe handlers' threads, while collection writes are queued to the UI
    /// thread; property setters raise PropertyChanged on whichever thread calls them.
    /// </summary>
    public class ASLMonitorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by UpdateData with a null sender once a block has been queued for the dispatcher,
        /// which can be before the buffer writes have actually run.
        /// </summary>
        public event ValuesUpdatedEventHandler ValuesUpdatedEvent;
        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangedEventHandler ShowAllWaveformsUpdated;

        #region Events

        private void OnValuesUpdated(EventArgs e)
        {
            ValuesUpdatedEvent?.Invoke(null, e);
        }
        #endregion

        #region Commands

        /// <summary>
        /// Its parameter must be a bool: true sends new waveform blocks to the equation ring and
        /// enables last-breath capture, false sends them to the raw waveform ring.
        /// </summary>
        public ICommand SelectorCommand { get; internal set; }
        /// <summary>
        /// Its bool parameter switches between live equation data and replay of the stored last
        /// breath.
        /// </summary>
        public ICommand LastBreathCommand { get; internal set; }

        #endregion Commands

        #region Properties

        /// <summary>
        /// Ring buffer of raw samples whose length and per-slot Time are fixed in the constructor;
        /// only the values are overwritten, so the plot sweeps across a fixed time axis.
        /// </summary>
        public ObservableCollection<ExpandedWaveData> VentMonValues { get; set; }
        /// <summary>
        /// The stored last breath while replay is on, the continuous ring buffer otherwise.
        /// </summary>
        public ObservableCollection<EOMWaveData> EquationValues
        {
            get
            {
                return lastBreathState ? LastBreathEquationValues : ContinousEquationValues;
            }
        }
        /// <summary>
        /// Filled by UpdateBBBData; its PIF and PEF also scale the relative flow arrow.
        /// </summary>
        public BBBData BreathByBreathValues { get; set; }
        /// <summary>
        /// Follows the most recently written raw sample.
        /// </summary>
        public CursorData VentMonCursor { get; set; }
        /// <summary>
        /// Follows the newest equation sample while live; during replay only its X moves, following
        /// the slider.
        /// </summary>
        public CursorData EOMCursor { get; set; }
        /// <summary>
        /// While true, UpdateData discards incoming blocks instead of buffering them, so a frozen
        /// period leaves its old values in the rings.
        /// </summary>
        public bool FreezeMonitor
        {
            get
            {
                return _freezeMonitor;
            }
            set
            {
                _freezeMonitor = value;
                OnPropertyChanged("FreezeMonitor");
            }
        }

        /// <summary>
        /// Piston and arrow positions come from the newest equation sample while live and from the
        /// slider's sample during replay; each set raises PropertyChanged.
        /// </summary>
        public double PistonPosition
        {
            get
            {
                return _pistonPosition;
            }
            internal set
            {
                _pistonPosition = value;
                OnPropertyChanged("PistonPosition");
            }
        }
        public double PressureArrowPosition
        {
            get
            {
                return _pressureArrowPosition;
            }
            internal set
            {
                _pressureArrowPosition = value;
                OnPropertyChanged("PressureArrowPosition");
            }
        }
        public double AbsFlowArrowPosition
        {
            get
            {
                return _absFlowArrowPosition;
            }
            internal set
            {
                _absFlowArrowPosition = value;
                OnPropertyChanged("AbsFlowArrowPosition");
            }
        }
        public double RelFlowArrowPosition
        {
            get
            {
                return _relFlowArrowPosition;
            }
            internal set
            {
                _relFlowArrowPosition = value;
                OnPropertyChanged("RelFlowArrowPosition");
            }
        }
        /// <summary>
        /// Percent along the stored breath, as MoveLastBreath reads it.
        /// </summary>
        public double LastBreathSliderPosition
        {
            get
            {
                return _lastBreathSliderPosition;
            }
            set
            {
                // MoveLastBreath runs first and waits for lastBreathMutex, so a set waits while a
                // breath is being copied. This setter raises no PropertyChanged; UpdateLastBreath
                // raises it after resetting to 0.
                MoveLastBreath(value);
                _lastBreathSliderPosition = value;
            }
        }

        /// <summary>
        /// Starts true and is forced true whenever ShowAllWaveforms is off.
        /// </summary>
        public bool OneCompModel
        {
            get
            {
                return _onecompmodel;
            }
            set
            {
                _onecompmodel = value;
                OnPropertyChanged("OneCompModel");
            }

        }
        public bool ShowAllWaveforms
        {
            get
            {
                return _showAllWaveforms;
            }
            set
            {
                _showAllWaveforms = value;
                OnPropertyChanged("ShowAllWaveforms");
                // A second notification through PropertyChanged under the name
                // ShowAllWaveformsUpdated, for bindings that watch that name.
                OnPropertyChanged("ShowAllWaveformsUpdated");
            }
        }

        public SessionHandler SessionHandler { get; set; }
        #endregion Properties

        #region Private fields

        private void OnPropertyChanged(string Property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Property));
        }

        private bool _freezeMonitor;
        private double _pistonPosition;
        private double _pressureArrowPosition;
        private double _absFlowArrowPosition;
        private double _relFlowArrowPosition;
        private double _lastBreathSliderPosition;
        private bool _showAllWaveforms;
        /// <summary>
        /// Next slot to write in VentMonValues, kept in 0 to Count - 1; read and changed only
        /// inside dispatcher lambdas.
        /// </summary>
        private int current_index;
        /// <summary>
        /// Next slot to write in ContinousEquationValues, same range; changed on the UI thread
        /// under lastBreathMutex and read under it by the breath handler.
        /// </summary>
        private int eom_current_index;

        PipeClient datapipe;
        MainHandler main_handler;
        FilteredHandler filtered_handler;
        BreathByBreathHandler breathbybreath_handler;
        ParameterHandler paremeter_handler;
        LaerdalHandler laerdalHandler;

        /// <summary>
        /// One breath copied from the equation ring; entry k always has Time k / DisplayRate, so
        /// replay starts at zero.
        /// </summary>
        private ObservableCollection < EOMWaveData > LastBreathEquationValues;
        private ObservableCollection < EOMWaveData > ContinousEquationValues;

        /// <summary>
        /// Set by SelectorCommand; chooses which ring UpdateData fills.
        /// </summary>
        private bool SelectorState;
        private bool _onecompmodel = true;
        /// <summary>
        /// True while the last breath is replayed; it stops live moves of the EOM cursor and arrows
        /// and stops new breaths from being captured.
        /// </summary>
        bool lastBreathState;
        /// <summary>
        /// Serializes UpdateData calls. A Mutex is owned by the thread that waits on it, so each
        /// path must release it on that same thread.
        /// </summary>
        Mutex wave_mutex = new Mutex();
        /// <summary>
        /// Guards eom_current_index, newBreathID and the equation collections between the breath
        /// thread and the UI thread. A Mutex is re-entrant for its owner, so UpdateLastBreath can
        /// wait while UpdateBBBData holds it, each wait having its own release.
        /// </summary>
        Mutex lastBreathMutex = new Mutex();
        /// <summary>
        /// Ring index where the current breath began; set to eom_current_index at each
        /// breath-by-breath message and 0 at start.
        /// </summary>
        Int32 newBreathID;

        /// <summary>
        /// Last one_compartment value reported by the lung model, kept so the view can return to it
        /// when ShowAllWaveforms is turned back on.
        /// </summary>
        bool lastOneComp;

        #endregion Private fields

        #region Constructor

        public ASLMonitorViewModel(bool LaerdalEnvironment = false)
        {
            CreateSelectorCommand();
            CreateLastBreathCommand();

            SessionHandler = new();

            if (LaerdalEnvironment)
            {
                laerdalHandler = new();
            }

            // Settings must be read before the buffer size is computed from them.
            Settings.Read();

            BreathByBreathValues = new();
            VentMonCursor = new();
            EOMCursor = new();

            // For example, DisplayRate 50 and WindowLenght 10 give 500 slots whose Time runs from
            // 0 to 9.98.
            int BufferSize = Settings.DisplayRate * Settings.WindowLenght;

            VentMonValues = new ObservableCollection<ExpandedWaveData>();
            for (int i = 0; i < BufferSize; i++)
            {
                VentMonValues.Add(new ExpandedWaveData((double)i / Settings.DisplayRate, 0, 0, 0, 0, 0, 0, 0, 0));
            }

            ContinousEquationValues = new();
            for (int i = 0; i < BufferSize; i++)
            {
                ContinousEquationValues.Add(new EOMWaveData((double)i / Settings.DisplayRate, 0, 0, 0, 0));
            }
            // Starts empty; the first captured breath grows it to that breath's length.
            LastBreathEquationValues = new();

            FreezeMonitor = false;

            // The data thread starts last, since its callbacks write into the buffers and cursors
            // built above.
            datapipe = new PipeClient();
            Thread data_handle_thread = new(DataPipeThread);
            data_handle_thread.Start();
        }
        #endregion Constructor

        #region Public Methods 

        #endregion Public Methods

        #region Private Methods

        #region Commands

        private void CreateSelectorCommand()
        {
            SelectorCommand = new RelayCommand(SelectorChange);
        }

        /// <summary>
        /// The cast throws if the parameter is null or not a bool.
        /// </summary>
        private void SelectorChange(object State)
        {
            SelectorState = (bool)State;
        }

        private void CreateLastBreathCommand()
        {
            LastBreathCommand = new RelayCommand(LastBreathChange);
        }

        private void LastBreathChange(object State)
        {
            lastBreathState = (bool)State;
            // Entering replay puts the EOM cursor at the start of the stored breath.
            if (lastBreathState)
                EOMCursor.XValue = 0;

            // EquationValues is computed from lastBreathState, so bindings must be told to read it
            // again.
            OnPropertyChanged("EquationValues");
        }

        #endregion Commands

        #region NumericHandlerFunctions

        private void DataPipeThread()
        {
            // A failed start throws on this data thread, not to the constructor's caller.
            if (!datapipe.Start("ALSMonitor"))
            {
                throw new ArgumentException("Could not start the PipeClient for the ASL 5000 connection");
            }

            //Read from the pipe on a separate thread
            Thread data_pipe_thread = new(datapipe.ReadData);
            // ReadData runs on its own thread so this one can go on to build and subscribe the
            // handlers.
            data_pipe_thread.Start();

            main_handler = new MainHandler(datapipe);
            main_handler.AssignSpecificHandler(SessionHandler);

            if (laerdalHandler is not null) {
                main_handler.AssignSpecificHandler(laerdalHandler);
                laerdalHandler.InvokeConnection();
            }

            filtered_handler = new(main_handler);
            // UpdateVentMonValues and UpdateEquationValues index e.Data by these names, so each
            // one they read must stay in this list.
            filtered_handler.NewDataEvent += UpdateData;  //Whenever new values are read, see the "UpdateData(object sender, NumericEventArgs e)" method below

            filtered_handler.Subscribe(new string[] { "AirwayPressure", "Chamber1Pressure", "Chamber2Pressure", "TotalVolume", "Chamber1Volume", "Chamber2Volume", "TotalFlow", "MusclePressure", "TidalVolume" });

            //Subscribe to the breath by breath metrics.
            breathbybreath_handler = new BreathByBreathHandler(main_handler);
            breathbybreath_handler.NewDataEvent += UpdateBBBData;
            breathbybreath_handler.Subscribe(new string[] { "PPLAT", "BreathNumber", "IToERatio", "TidalVolume", "PEEP", "PIP", "BreathRate", "PIF", "PEF" });

            //The parameter handler handles the changes in the (lung_model) module in ASL 5000
            paremeter_handler = new ParameterHandler(main_handler);
            // UpdateEquationValues and MoveLastBreath read r_trachea_in, UpdateEquationValues
            // reads c_left_s0_a1, and UpdateLines receives one_compartment.
            paremeter_handler.Subscribe("(lung_model)", new string[] { "r_trachea_in", "c_left_s0_a1", "one_compartment" },true);
            //Called whenever the one_compartment parameter changes
            paremeter_handler.Modules["(lung_model)"].Variables["one_compartment"].ValueChanged += UpdateLines;

            SessionHandler.SubscribeWaveformType();

            SessionHandler.GetWaveformOption();
            SessionHandler.PropertyChanged += SessionHandler_PropertyChanged;
        }

        private void SessionHandler_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the show-all-waveforms option is mirrored; other SessionHandler properties are
            // ignored.
            if (e.PropertyName == "ShowAllWaveforms")
            {
                // The field is written directly, so only the ShowAllWaveforms notification is
                // raised, not the setter's second one.
                _showAllWaveforms = SessionHandler.ShowAllWaveforms;
                OnPropertyChanged("ShowAllWaveforms");

                // With all waveforms hidden, only the one-compartment view is allowed; with them
                // shown, the last value seen by UpdateLines is restored.
                if (!_showAllWaveforms)
                {
                    OneCompModel = true;
                }
                else
                {
                    if (lastOneComp)
                        OneCompModel = true;

                    else
                        OneCompModel = false;
                }
            }
        }

        //("Lung_model") => "Resistance set point resistor (as measured at the airway opening)" r_trachea_in

        #endregion NumericHandlerFunctions

        #region UpdateValues

        private void UpdateData(object sender, NumericEventArgs e)
        {
            // Waited before the checks so blocks are handled one at a time; the early return
            // releases it too.
            wave_mutex.WaitOne();
            // Application.Current is null when no WPF application object exists, and the writes
            // below need its dispatcher.
            if (e.NewValues == 0 || Application.Current is null || FreezeMonitor)
            {
                wave_mutex.ReleaseMutex();
                return;
            }

            if (SelectorState)
            {
                UpdateEquationValues(e);
            }
            else
            {
                UpdateVentMonValues(e);
            }
            OnValuesUpdated(EventArgs.Empty); // raise the event.
            wave_mutex.ReleaseMutex();
        }

        private void UpdateVentMonValues(NumericEventArgs e)
        {
            // The arrays are fetched on the data thread and captured by the lambda, together with
            // e, for the later write.
            double[] airwaypressure_update = e.Data["AirwayPressure"];
            double[] musclepressure_update = e.Data["MusclePressure"];
            double[] chamber1pressure_update = e.Data["Chamber1Pressure"];
            double[] chamber2pressure_update = e.Data["Chamber2Pressure"];
            double[] totalvolume_update = e.Data["TotalVolume"];
            double[] tidalvolume_update = e.Data["TidalVolume"];
            double[] chamber1volume_update = e.Data["Chamber1Volume"];
            double[] chamber2volume_update = e.Data["Chamber2Volume"];
            double[] flow_update = e.Data["TotalFlow"];

 
            // BeginInvoke queues the write to the UI thread and returns at once, so the collection
            // changes only there and wave_mutex is released before the write runs.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Wrap case. For example, with 1000 slots, current_index 990 and 25 new values,
                // samples 0 to 9 go to slots 990 to 999. current_index then becomes 15, and
                // samples 10 to 24 go to slots 0 to 14. A block ending exactly on the last slot
                // leaves current_index at 0. This assumes a block is no longer than the ring.
                if (current_index + e.NewValues >= VentMonValues.Count)
                {
                    int i = 0;
                    for (int j = current_index; j < VentMonValues.Count; j++){
                    VentMonValues[j].AirwayPressure = airwaypressure_update[i];
                    VentMonValues[j].MusclePressure = musclepressure_update[i];
                    VentMonValues[j].Chamber1Pressure = chamber1pressure_update[i];
                    VentMonValues[j].Chamber2Pressure = chamber2pressure_update[i];
                    VentMonValues[j].TotalVolume = totalvolume_update[i];
                    VentMonValues[j].TidalVolume = tidalvolume_update[i];
                    VentMonValues[j].Chamber1Volume = chamber1volume_update[i];
                    VentMonValues[j].Chamber2Volume = chamber2volume_update[i];
                    VentMonValues[j].Flow = flow_update[i];
                    // The cursor ends on the last slot written, so after a wrap its X jumps back
                    // toward the start of the window.
                    VentMonCursor.XValue = VentMonValues[j].Time;
                    VentMonCursor.YValue = VentMonValues[j].TotalVolume;
                    i++;
                    }

                    current_index += e.NewValues - VentMonValues.Count;
                    for (int j = 0; j < current_index; j++)
                    {
                        VentMonValues[j].AirwayPressure = airwaypressure_update[i];
                        VentMonValues[j].MusclePressure = musclepressure_update[i];
                        VentMonValues[j].Chamber1Pressure = chamber1pressure_update[i];
                        VentMonValues[j].Chamber2Pressure = chamber2pressure_update[i];
                        VentMonValues[j].TotalVolume = totalvolume_update[i];
                        VentMonValues[j].TidalVolume = tidalvolume_update[i];
                        VentMonValues[j].Chamber1Volume = chamber1volume_update[i];
                        VentMonValues[j].Chamber2Volume = chamber2volume_update[i];
                        VentMonValues[j].Flow = flow_update[i];
                        VentMonCursor.XValue = VentMonValues[j].Time;
                        VentMonCursor.YValue = VentMonValues[j].TotalVolume;
                        i++;
                    }
                }
                else
                {
                    // Without a wrap, the sample index is j - current_index.
                    for (int j = current_index; j < (current_index + e.NewValues); j++)
                    {
                        VentMonValues[j].AirwayPressure = airwaypressure_update[j - current_index];
                        VentMonValues[j].MusclePressure = musclepressure_update[j - current_index];
                        VentMonValues[j].Chamber1Pressure = chamber1pressure_update[j - current_index];
                        VentMonValues[j].Chamber2Pressure = chamber2pressure_update[j - current_index];
                        VentMonValues[j].TotalVolume = totalvolume_update[j - current_index];
                        VentMonValues[j].TidalVolume = tidalvolume_update[j - current_index];
                        VentMonValues[j].Chamber1Volume = chamber1volume_update[j - current_index];
                        VentMonValues[j].Chamber2Volume = chamber2volume_update[j - current_index];
                        VentMonValues[j].Flow = flow_update[j - current_index];
                        VentMonCursor.XValue = VentMonValues[j].Time;
                        VentMonCursor.YValue = VentMonValues[j].TotalVolume;
                    }
                    current_index += e.NewValues;
                }
            });
        }

        private void UpdateLines(Object sender, EventArgs e)
        {
            // sender is the one_compartment variable; any value other than "true", ignoring case,
            // counts as two compartments.
            if (string.Equals(((VariableData)sender).Value, "true", StringComparison.CurrentCultureIgnoreCase))
            {
                OneCompModel = true;
                lastOneComp = true;
                return;
            }
            else 
            {
                // Two compartments are shown only while all waveforms are shown, but lastOneComp
                // records the value either way.
                if (_showAllWaveforms)
                    OneCompModel = false;

                lastOneComp = false;
            }
        }

        private void UpdateEquationValues(NumericEventArgs e)
        {
            double[] volume_update = e.Data["TotalVolume"];
            double[] flow_update = e.Data["TotalFlow"];

            double[] musclepressure_update = e.Data["MusclePressure"];
            double[] airwaypressure_update = e.Data["AirwayPressure"];

            // Both parameters are read on the data thread when the block arrives, so each block is
            // scaled with the values current at that time.
            double resistance = Convert.ToDouble(paremeter_handler.Modules["(lung_model)"].Variables["r_trachea_in"].Value, CultureInfo.InvariantCulture); // cmH2O per L/s

            // Volume is divided by this, which multiplies it by c_left_s0_a1 / 2000; a value of 0
            // gives infinite compliance and so zero volume.
            double compliance = 2000 / Convert.ToDouble(paremeter_handler.Modules["(lung_model)"].Variables["c_left_s0_a1"].Value, CultureInfo.InvariantCulture);

            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Held for the whole write, so UpdateLastBreath never copies the ring buffer or
                // eom_current_index while they are being written.
                lastBreathMutex.WaitOne();

                // Same wrap logic as UpdateVentMonValues, applied to the equation ring with
                // eom_current_index.
                if (eom_current_index + e.NewValues >= ContinousEquationValues.Count)   
                {     
                    int j = 0;
                    for (int i = eom_current_index; i < ContinousEquationValues.Count; i++)
                    {
                        // Pressures are stored as magnitudes; flow is multiplied by resistance /
                        // 60, which the arrow code later divides back out.
                        ContinousEquationValues[i].Volume = volume_update[j] / compliance;
                        ContinousEquationValues[i].MusclePressure = Math.Abs(musclepressure_update[j]);
                        ContinousEquationValues[i].AirwayPressure = Math.Abs(airwaypressure_update[j]);
                        ContinousEquationValues[i].Flow = flow_update[j] * (resistance / 60);
                        // During replay the cursor belongs to the slider, so only live data moves
                        // it here.
                        if (!lastBreathState)
                        {
                            EOMCursor.XValue = ContinousEquationValues[i].Time;
                            EOMCursor.YValue = ContinousEquationValues[i].Volume;
                        }
                        j++;
                    }

                    eom_current_index += e.NewValues - ContinousEquationValues.Count;
                    for (int i = 0; i < eom_current_index; i++)
                    {
                        ContinousEquationValues[i].Volume = volume_update[j] / compliance;
                        ContinousEquationValues[i].MusclePressure = Math.Abs(musclepressure_update[j]);
                        ContinousEquationValues[i].AirwayPressure = Math.Abs(airwaypressure_update[j]);
                        ContinousEquationValues[i].Flow = flow_update[j] * (resistance / 60);
                        if (!lastBreathState)
                        {
                            EOMCursor.XValue = ContinousEquationValues[i].Time;
                            EOMCursor.YValue = ContinousEquationValues[i].Volume;
                        }
                        j++;
                    }
                }
                else
                {
                    for (int i = eom_current_index; i < (eom_current_index + e.NewValues); i++)
                    {
                        ContinousEquationValues[i].Volume = volume_update[i - eom_current_index] / compliance;
                        ContinousEquationValues[i].MusclePressure = Math.Abs(musclepressure_update[i - eom_current_index]);
                        ContinousEquationValues[i].AirwayPressure = Math.Abs(airwaypressure_update[i - eom_current_index]);
                        ContinousEquationValues[i].Flow = flow_update[i - eom_current_index] * (resistance / 60);
                        if (!lastBreathState)
                        {
                            EOMCursor.XValue = ContinousEquationValues[i].Time;
                            EOMCursor.YValue = ContinousEquationValues[i].Volume;
                        }
                    }
                    eom_current_index += e.NewValues;
                }

                // Piston and arrows follow live data only when not replaying; during replay
                // MoveLastBreath sets them.
                if (!lastBreathState)
                {
                    // The newest sample is at eom_current_index - 1. At index 0 the block ended at
                    // the ring's end, so the newest sample is in the last slot.
                    if (eom_current_index != 0)
                    {
                        // Example for the relative arrow below: a stored Flow of 3 with resistance
                        // 20 gives 3 / (20 / 60) = 9; with PIF 30 and PEF 25 the arrow is 9 / 30 =
                        // 0.3.
                        PistonPosition = ContinousEquationValues[eom_current_index - 1].Volume;
                        // Dividing by resistance / 60 undoes the scaling of Flow. The raw flow is
                        // then taken relative to the larger of PIF and PEF, once either is known.
                        if (Math.Max(BreathByBreathValues.PIF, BreathByBreathValues.PEF) != 0)
                            RelFlowArrowPosition = (ContinousEquationValues[eom_current_index - 1].Flow / (resistance / 60)) / Math.Max(BreathByBreathValues.PIF, BreathByBreathValues.PEF);
                        AbsFlowArrowPosition = ContinousEquationValues[eom_current_index - 1].Flow;
                        PressureArrowPosition = ContinousEquationValues[eom_current_index - 1].MusclePressure + ContinousEquationValues[eom_current_index - 1].AirwayPressure - 1;
                    }
                    else
                    {
                        // Same updates, read from the last slot.
                        PistonPosition = ContinousEquationValues[ContinousEquationValues.Count - 1].Volume;
                        if (Math.Max(BreathByBreathValues.PIF, BreathByBreathValues.PEF) != 0)
                            RelFlowArrowPosition = (ContinousEquationValues[ContinousEquationValues.Count - 1].Flow / (resistance / 60)) / Math.Max(BreathByBreathValues.PIF, BreathByBreathValues.PEF);
                        AbsFlowArrowPosition = ContinousEquationValues[ContinousEquationValues.Count - 1].Flow;
                        PressureArrowPosition = ContinousEquationValues[ContinousEquationValues.Count - 1].MusclePressure + ContinousEquationValues[ContinousEquationValues.Count - 1].AirwayPressure - 1;
                    }
                }
                lastBreathMutex.ReleaseMutex();
            });
        }

        private void UpdateBBBData(object sender, NumericEventArgs e)
        {
            // Each metric is the first value of its array, rounded, written on the breath
            // handler's thread outside any mutex.
            BreathByBreathValues.BreathNumber = Math.Round(e.Data["BreathNumber"][0]);
            BreathByBreathValues.IToERatio = Math.Round(e.Data["IToERatio"][0], 2);
            // Scaled by 1000 before rounding, so 0.512 becomes 512.
            BreathByBreathValues.TidalVolume = Math.Round(e.Data["TidalVolume"][0] * 1000);
            BreathByBreathValues.PEEP = Math.Round(e.Data["PEEP"][0]);
            BreathByBreathValues.PIP = Math.Round(e.Data["PIP"][0]);
            BreathByBreathValues.PPLAT = Math.Round(e.Data["PPLAT"][0]);
            BreathByBreathValues.BreathRate = Math.Round(e.Data["BreathRate"][0]);
            // Uses the already rounded rate and scaled volume: 15 and 512 give 15 * 512 / 1000 =
            // 7.68.
            BreathByBreathValues.MinuteVentillation = Math.Round((BreathByBreathValues.BreathRate * BreathByBreathValues.TidalVolume) / 1000, 2);
            BreathByBreathValues.PIF = Math.Round(e.Data["PIF"][0]);
            BreathByBreathValues.PEF = Math.Round(e.Data["PEF"][0]);

            // Breaths are captured only in the equation view, since only then is
            // ContinousEquationValues being filled.
            if (SelectorState)
            {
                lastBreathMutex.WaitOne();
                // During replay the stored breath is kept unchanged, and a breath number of 0 is
                // skipped.
                if (!lastBreathState && BreathByBreathValues.BreathNumber > 0)
                {
                    UpdateLastBreath();
                }

                // The boundary moves even when nothing is copied, so the next copy starts at this
                // message.
                newBreathID = eom_current_index;
                lastBreathMutex.ReleaseMutex();
            }

        }

        /// <summary>
        /// Copies the ring span from newBreathID up to eom_current_index, wrapping past the end
        /// when needed. Existing entries are reused, and entries are added or removed at the end so
        /// the list matches the span length. It is called with lastBreathMutex already held.
        /// </summary>
        private void UpdateLastBreath()
        {
            lastBreathMutex.WaitOne();
            if (newBreathID < 0)
            {
                lastBreathMutex.ReleaseMutex();       
                return;
            }
           
            bool identicalSize = true;

            // If the breath starts one sample after a zero muscle pressure, the start moves back
            // onto that zero sample; only one step is taken.
            if (ContinousEquationValues[newBreathID].MusclePressure != 0 && newBreathID > 0)
            {
                if (ContinousEquationValues[newBreathID - 1].MusclePressure == 0)
                {
                    newBreathID--;
                }
            }

            //Append at the end
            if (eom_current_index > newBreathID && (eom_current_index - newBreathID) > LastBreathEquationValues.Count)
            {
                // Span without a wrap, longer than the stored list. With newBreathID 100,
                // eom_current_index 350 and 200 stored entries, entries 0 to 199 are overwritten
                // from slots 100 to 299. Slots 300 to 349 are then added, starting at Time 200 /
                // DisplayRate.
                identicalSize = false;

                for (int i = 0; i < LastBreathEquationValues.Count; i++)
                {
                    LastBreathEquationValues[i].MusclePressure = ContinousEquationValues[i + newBreathID].MusclePressure;
                    LastBreathEquationValues[i].AirwayPressure = ContinousEquationValues[i + newBreathID].AirwayPressure;
                    LastBreathEquationValues[i].Volume = ContinousEquationValues[i + newBreathID].Volume;
                    LastBreathEquationValues[i].Flow = ContinousEquationValues[i + newBreathID].Flow;
                }

                for (int i = newBreathID + LastBreathEquationValues.Count; i < eom_current_index; i++)
                {
                    // Time is the offset from the breath start, which equals the new entry's list
                    // index divided by DisplayRate.
                    LastBreathEquationValues.Add(new EOMWaveData((double)(i - newBreathID) / Settings.DisplayRate,
                        ContinousEquationValues[i].MusclePressure, ContinousEquationValues[i].AirwayPressure,
                        ContinousEquationValues[i].Volume, ContinousEquationValues[i].Flow));
                }
            }
            //Go around the clock
            else if (eom_current_index < newBreathID && ((ContinousEquationValues.Count - newBreathID) + eom_current_index) > LastBreathEquationValues.Count)
            {
                // Span that wraps past the ring's end and is longer than the stored list. With
                // 1000 slots, newBreathID 900, eom_current_index 150 and 200 stored entries, the
                // span is 250. Entries 0 to 99 come from slots 900 to 999 and entries 100 to 199
                // from slots 0 to 99. Entries 200 to 249 are added from slots 100 to 149.
                identicalSize = false;

                int i = 0;
                for (int j = 0; j < LastBreathEquationValues.Count; j++)
                {
                    // Once i has moved past 0, the tail of the ring is done and every remaining
                    // entry comes from the front.
                    if (i == 0 && j + newBreathID < ContinousEquationValues.Count)
                    {
                        LastBreathEquationValues[j].MusclePressure = ContinousEquationValues[j + newBreathID].MusclePressure;
                        LastBreathEquationValues[j].AirwayPressure = ContinousEquationValues[j + newBreathID].AirwayPressure;
                        LastBreathEquationValues[j].Volume = ContinousEquationValues[j + newBreathID].Volume;
                        LastBreathEquationValues[j].Flow = ContinousEquationValues[j + newBreathID].Flow;
                    }
                    else
                    {
                        LastBreathEquationValues[j].MusclePressure = ContinousEquationValues[i].MusclePressure;
                        LastBreathEquationValues[j].AirwayPressure = ContinousEquationValues[i].AirwayPressure;
                        LastBreathEquationValues[j].Volume = ContinousEquationValues[i].Volume;
                        LastBreathEquationValues[j].Flow = ContinousEquationValues[i].Flow;
                        i++;
                    }
                }

                // loopEnd is the span length, so j runs over ring positions that may pass the end;
                // those at or past Count are taken from the front by subtracting Count.
                int loopEnd = ContinousEquationValues.Count - newBreathID + eom_current_index;
                for (int j = newBreathID + LastBreathEquationValues.Count; j < newBreathID + loopEnd; j++)
                {
                    if (j < ContinousEquationValues.Count)
                        LastBreathEquationValues.Add(new EOMWaveData((double)(j - newBreathID) / Settings.DisplayRate,
                            ContinousEquationValues[j].MusclePressure, ContinousEquationValues[j].AirwayPressure,
                            ContinousEquationValues[j].Volume, ContinousEquationValues[j].Flow));
                    else
                        LastBreathEquationValues.Add(new EOMWaveData((double)(j - newBreathID) / Settings.DisplayRate,
                            ContinousEquationValues[j - ContinousEquationValues.Count].MusclePressure, ContinousEquationValues[j - ContinousEquationValues.Count].AirwayPressure,
                            ContinousEquationValues[j - ContinousEquationValues.Count].Volume, ContinousEquationValues[j - ContinousEquationValues.Count].Flow));
                }
            }

            // Replace values
            if (identicalSize)
            {
                // Reached when the span is no longer than the stored list. The list is overwritten
                // from the start and trimmed to the span length. When eom_current_index equals
                // newBreathID the span is 0 and the list empties.
                if (eom_current_index < newBreathID)
                {
                    int offset = 0;
                    for (int i = 0; i < ContinousEquationValues.Count - newBreathID; i++)
                    {
                        LastBreathEquationValues[i].Volume = ContinousEquationValues[i + newBreathID].Volume;
                        LastBreathEquationValues[i].MusclePressure = ContinousEquationValues[i + newBreathID].MusclePressure;
                        LastBreathEquationValues[i].AirwayPressure = ContinousEquationValues[i + newBreathID].AirwayPressure;
                        LastBreathEquationValues[i].Flow = ContinousEquationValues[i + newBreathID].Flow;
                        offset++;
                    }

                    for (int i = 0; i < eom_current_index; i++)
                    {
                        LastBreathEquationValues[i + offset].Volume = ContinousEquationValues[i].Volume;
                        LastBreathEquationValues[i + offset].MusclePressure = ContinousEquationValues[i].MusclePressure;
                        LastBreathEquationValues[i + offset].AirwayPressure = ContinousEquationValues[i].AirwayPressure;
                        LastBreathEquationValues[i + offset].Flow = ContinousEquationValues[i].Flow;
                    }

                    // Span length across the wrap, for example 1000 - 900 + 50 = 150.
                    int wantedSize = ContinousEquationValues.Count - newBreathID + eom_current_index;
                    while (wantedSize < LastBreathEquationValues.Count)
                        LastBreathEquationValues.RemoveAt(LastBreathEquationValues.Count - 1);
                }
                else
                {
                    for (int i = 0; i < eom_current_index - newBreathID; i++)
                    {
                        LastBreathEquationValues[i].MusclePressure = ContinousEquationValues[i + newBreathID].MusclePressure;
                        LastBreathEquationValues[i].AirwayPressure = ContinousEquationValues[i + newBreathID].AirwayPressure;
                        LastBreathEquationValues[i].Volume = ContinousEquationValues[i + newBreathID].Volume;
                        LastBreathEquationValues[i].Flow = ContinousEquationValues[i + newBreathID].Flow;
                    }

                    while ((eom_current_index - newBreathID) < LastBreathEquationValues.Count)
                        LastBreathEquationValues.RemoveAt(LastBreathEquationValues.Count - 1);
                }

              
            }

            // The slider is reset on the UI thread. Its setter calls MoveLastBreath, which waits
            // for lastBreathMutex until this thread has also set the next breath start.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Setting 0 also shows the new breath's first sample through MoveLastBreath.
                LastBreathSliderPosition = 0;
                OnPropertyChanged("LastBreathSliderPosition");
            });

            lastBreathMutex.ReleaseMutex();
        }

        /// <summary>
        /// Shows one stored sample in the piston, arrows and EOM cursor X. position is a percent of
        /// the breath: 50 of 250 entries gives entry 125, and 100 gives 250, clamped to entry 249.
        /// </summary>
        private void MoveLastBreath(double position)
        {
            lastBreathMutex.WaitOne();
            // With no breath stored there is no sample to show.
            if (LastBreathEquationValues.Count == 0)
            {
                lastBreathMutex.ReleaseMutex();
                return;
            }
            int selectedID = (int)Math.Round((position / 100) * LastBreathEquationValues.Count);
            // Resistance is read now, so raw flow is recovered with the current parameter even if
            // it changed after the breath was stored.
            double resistance = Convert.ToDouble(paremeter_handler.Modules["(lung_model)"].Variables["r_trachea_in"].Value, CultureInfo.InvariantCulture); // cmH2O per L/s
            if (selectedID >= LastBreathEquationValues.Count )
                selectedID = LastBreathEquationValues.Count - 1;
            PistonPosition = LastBreathEquationValues[selectedID].Volume;
            RelFlowArrowPosition = (LastBreathEquationValues[selectedID].Flow / (resistance / 60)) / Math.Max(BreathByBreathValues.PIF, BreathByBreathValues.PEF);
            AbsFlowArrowPosition = LastBreathEquationValues[selectedID].Flow;
            PressureArrowPosition = LastBreathEquationValues[selectedID].MusclePressure + LastBreathEquationValues[selectedID].AirwayPressure - 1;
            EOMCursor.XValue = LastBreathEquationValues[selectedID].Time;
            lastBreathMutex.ReleaseMutex();
        }

        /// <summary>
        /// Returns per-sample differences scaled by DisplayRate, each computed as previous minus
        /// current, with LastValue as the sample before the block. With DisplayRate 100, LastValue
        /// 1.0 and values 1.2 and 1.5, it returns -20 and -30. An empty array makes result[0]
        /// throw.
        /// </summary>
        private double[] Derivate(double[] AntiDerivative, double LastValue)
        {
            double[] result = new double[AntiDerivative.Length];
            result[0] = Settings.DisplayRate * (LastValue - AntiDerivative[0]);
            for (int i = 1; i < result.Length; i++)
            {
                result[i] = Settings.DisplayRate * (AntiDerivative[i - 1] - AntiDerivative[i]);
            }
            return result;
        }

        /// <summary>
        /// Has an event-handler signature, so it can be attached to a closing event; it closes the
        /// pipe client opened on the data thread.
        /// </summary>
        public void EndViewModel(Object sender, EventArgs e)
        {
            datapipe.Close();
        }

        #endregion UpdatingValues

        #endregion PrivateMethods
    }
}
