/*
 * Manages an open position from a chart. It keeps user-set trade parameters (contracts, risk
 * percent, two take-profit RR levels, breakeven and trail RR triggers, daily goal, loss, drawdown
 * and equity targets) and draws chart objects under fixed string tags. OnStateChange sets the
 * defaults first. In Configure it creates the position tool indicator, reads the saved panel
 * position, attaches the mouse handlers, UI and timer, and copies the starting values into the
 * original* fields. Terminated saves the panel position and undoes that setup. Mouse-up turns a
 * dragged TP line into a new RR, and mouse-down in price-select mode turns a clicked price into
 * the position tool's RR. OnBarUpdate acts only while hasActivePosition is set, and all of these
 * share entryPrice, slDistance and isLong.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class PriceWeighting : Strategy
    {
        // Version Constant
        private const string PW_VERSION = "1.0.3.8";

        // Drawing IDs
        private const string BE_LINE_ID = "PW_BELine";
        /// <summary>
        /// These tags are the keys used with DrawObjects and RemoveDrawObject; OnChartMouseUp finds
        /// the user-moved TP lines by TP1_LINE_ID and TP2_LINE_ID, so a tag must stay the same
        /// between the call that draws an object and the calls that read or remove it.
        /// </summary>
        private const string BE_TEXT_ID = "PW_BEText";
        private const string TARGET_LINE_ID = "PW_TargetLine";
        private const string TARGET_TEXT_ID = "PW_TargetText";
        private const string RISK_TEXT_ID = "PW_RiskInfo";
        private const string ACCOUNT_TEXT_ID = "PW_AccountInfo";
        private const string TP1_LINE_ID = "PW_TP1Line";
        private const string TP1_TEXT_ID = "PW_TP1Text";
        private const string TP2_LINE_ID = "PW_TP2Line";
        private const string TP2_TEXT_ID = "PW_TP2Text";
        private const string END_TIME_LINE = "PW_EndTimeLine";

        // Target Lines
        private const string TARGET_GOAL_LINE = "PW_TargetGoalLine";
        private const string TARGET_LOSS_LINE = "PW_TargetLossLine";
        private const string TARGET_BE_LINE = "PW_TargetBELine";
        private const string TARGET_DD_LINE = "PW_TargetDrawdownLine";
        private const string TARGET_GOAL_TEXT = "PW_TargetGoalText";
        private const string TARGET_LOSS_TEXT = "PW_TargetLossText";
        private const string TARGET_BE_TEXT = "PW_TargetBEText";
        private const string TARGET_DD_TEXT = "PW_TargetDrawdownText";

        // Account Equity Target Line
        private const string TARGET_EQUITY_LINE = "PW_TargetEquityLine";
        private const string TARGET_EQUITY_TEXT = "PW_TargetEquityText";


        // Restoration Vars
        private int originalContracts;
        /// <summary>
        /// Filled from the property values at the end of the Configure step, after the TP1Contracts
        /// clamp, so these hold the starting configuration rather than anything later typed into
        /// the panel.
        /// </summary>
        private double originalRiskPercent;
        private int originalTP1Contracts;
        private Button resetButton;

        // Target Backup Vars
        private double originalEquityTarget;

        #region Properties
        /// <summary>
        /// Range 1 to 100; Configure lowers TP1Contracts to this value when it is larger, so TP1 is
        /// never set to close more contracts than configured at start.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Contracts", Description = "Number of contracts to trade", Order = 1, GroupName = "Trade Parameters")]
        public int Contracts { get; set; }

        [NinjaScriptProperty]
        [Range(0.1, 10)]
        [Display(Name = "Risk %", Description = "Risk percentage of account to use", Order = 2, GroupName = "Trade Parameters")]
        public double RiskPercent { get; set; }

        /// <summary>
        /// Zero turns TP1 off; OnChartMouseUp also overwrites this with the RR of a dragged TP1
        /// line, rounded to two decimals.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "TP1 RR", Description = "Risk/Reward ratio for first target (0 = disabled)", Order = 3, GroupName = "Trade Parameters")]
        public double TP1RR { get; set; }

        /// <summary>
        /// Zero turns TP2 off; like TP1RR it is rewritten when the TP2 line is dragged to a valid
        /// price.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "TP2 RR", Description = "Risk/Reward ratio for second target (0 = disabled)", Order = 4, GroupName = "Trade Parameters")]
        public double TP2RR { get; set; }

        /// <summary>
        /// Until TP1 is hit, the TP2 label shows Position.Quantity minus this value, e.g. 3 held
        /// with 1 here shows TP2 (2).
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "TP1 Contracts", Description = "Number of contracts to close at TP1", Order = 5, GroupName = "Trade Parameters")]
        public int TP1Contracts { get; set; }

        /// <summary>
        /// Only the hour and minute are used: OnBarUpdate builds today's date in estZone with them
        /// and exits once the current time there reaches it.
        /// </summary>
        [NinjaScriptProperty]
        [PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
        [Display(Name = "End Time", Description = "Trading end time (EST)", Order = 6, GroupName = "Trade Parameters")]
        public DateTime EndTime { get; set; }

        /// <summary>
        /// Read only inside OnBarUpdate, which returns early unless a position is active, so
        /// nothing is closed while flat.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Auto Close", Description = "Automatically close positions at end time", Order = 7, GroupName = "Trade Parameters")]
        public bool AutoCloseAtEndTime { get; set; }


        // Price Weighting Properties
        [NinjaScriptProperty]
        [Range(0.1, 10)]
        [Display(Name = "BE RR", Description = "Risk/Reward ratio for moving stop to breakeven", Order = 1, GroupName = "Price Weighting")]
        public double BERR { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Enable BE RR", Description = "Enable/disable breakeven stop movement", Order = 2, GroupName = "Price Weighting")]
        public bool EnableBERR { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Enable Trail", Description = "Enable/disable trailing stop", Order = 3, GroupName = "Price Weighting")]
        public bool EnableTrail { get; set; }

        /// <summary>
        /// Shown in the panel as Begin Trail RR; its starting value is also kept in
        /// originalTargetRR.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.1, 10)]
        [Display(Name = "Begin Trail RR", Description = "Risk/Reward ratio for beginning trail", Order = 4, GroupName = "Price Weighting")]
        public double TargetRR { get; set; }

     // Colors and Drawing

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Bull Color", Description = "Color for bullish elements", Order = 1, GroupName = "Style")]
        public Brush BullColor { get; set; }
        /// <summary>
        /// Brushes are not XML-serializable, so the brush property carries XmlIgnore and this
        /// hidden string carries it through Serialize when the settings are saved and loaded.
        /// </summary>
        [Browsable(false)]
        public string BullColorSerializable
        {
            get { return Serialize.BrushToString(BullColor); }
            set { BullColor = Serialize.StringToBrush(value); }
        }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Bear Color", Description = "Color for bearish elements", Order = 2, GroupName = "Style")]
        public Brush BearColor { get; set; }
        /// <summary>
        /// Same string round-trip for the bear brush as BullColorSerializable.
        /// </summary>
        [Browsable(false)]
        public string BearColorSerializable
        {
            get { return Serialize.BrushToString(BearColor); }
            set { BearColor = Serialize.StringToBrush(value); }
        }

        [NinjaScriptProperty]
        [Display(Name = "Font Family", Description = "Font for text elements", Order = 3, GroupName = "Style")]
        public string FontFamily { get; set; }

        [NinjaScriptProperty]
        [Range(8, 24)]
        [Display(Name = "Text Size", Description = "Size for text elements", Order = 4, GroupName = "Style")]
        public int TextSize { get; set; }

        // Target Properties
        [NinjaScriptProperty]
        [Display(Name = "Enable Targets", Description = "Enable/disable targets display", Order = 0, GroupName = "Targets")]
        public bool EnableTargets { get; set; }

        [NinjaScriptProperty]
        [Range(0.1, 100)]
        [Display(Name = "Daily Goal %", Description = "Daily profit target as % of account", Order = 1, GroupName = "Targets")]
        public double DailyGoalPercent { get; set; }

        [NinjaScriptProperty]
        [Range(0.1, 100)]
        [Display(Name = "Daily Loss %", Description = "Maximum daily loss as % of account", Order = 2, GroupName = "Targets")]
        public double DailyLossPercent { get; set; }

        [NinjaScriptProperty]
        [Range(100, 100000)]
        [Display(Name = "Drawdown Limit $", Description = "Maximum drawdown as amount", Order = 3, GroupName = "Targets")]
        public double DrawdownLimit { get; set; }

        [NinjaScriptProperty]
        [Range(0, 1000000)]
        [Display(Name = "Equity Target $", Description = "Target account equity as amount", Order = 4, GroupName = "Targets")]
        public double EquityTarget { get; set; }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Daily Goal Line Color", Order = 5, GroupName = "Targets")]
        public Brush DailyGoalColor { get; set; }
        /// <summary>
        /// Each target line colour uses the same hidden string round-trip as the style colours.
        /// </summary>
        [Browsable(false)]
        public string DailyGoalColorSerializable
        {
            get { return Serialize.BrushToString(DailyGoalColor); }
            set { DailyGoalColor = Serialize.StringToBrush(value); }
        }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Daily Loss % Line Color", Order = 6, GroupName = "Targets")]
        public Brush DailyLossColor { get; set; }
        [Browsable(false)]
        public string DailyLossColorrSerializable
        {
            get { return Serialize.BrushToString(DailyLossColor); }
            set { DailyLossColor = Serialize.StringToBrush(value); }
        }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Drawdown Limit Color", Order = 7, GroupName = "Targets")]
        public Brush DrawdownLimitColor { get; set; }
        [Browsable(false)]
        public string DrawdownLimitColorSerializable
        {
            get { return Serialize.BrushToString(DrawdownLimitColor); }
            set { DrawdownLimitColor = Serialize.StringToBrush(value); }
        }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Breakeven Line Color", Order = 8, GroupName = "Targets")]
        public Brush BreakevenLineColor { get; set; }
        [Browsable(false)]
        public string BreakevenLineColorSerializable
        {
            get { return Serialize.BrushToString(BreakevenLineColor); }
            set { BreakevenLineColor = Serialize.StringToBrush(value); }
        }

        [NinjaScriptProperty]
        [XmlIgnore]
        [Display(Name = "Equity Target Line Color", Order = 9, GroupName = "Targets")]
        public Brush EquityTargetColor { get; set; }
        [Browsable(false)]
        public string EquityTargetColorSerializable
        {
            get { return Serialize.BrushToString(EquityTargetColor); }
            set { EquityTargetColor = Serialize.StringToBrush(value); }
        }

        #endregion

        #region Private Variables

        // Price Weighting Private Variables
        private bool targetRRReached = false;
        /// <summary>
        /// Stop distance in price units and the divisor for the TP RRs: a TP1 line dragged to 6
        /// points from entry with a 2-point stop gives RR 3.00.
        /// </summary>
        private double slDistance;
        private double entryPrice;
        /// <summary>
        /// Chooses the side for each comparison: a long target must sit above both entry and the
        /// current ask, and a short one below entry and the current bid.
        /// </summary>
        private bool isLong;
        private bool beRRReached = false;
        private bool isTrailing = false;
        private double previousTargetPrice;
        private double newTargetPrice;
        private bool waitingForPattern = false;
        private bool checkingPrice = false;
        private double currentStopPrice;
        private double originalBERR;
        private double originalTargetRR;
        private bool userModifiedStop = false;
        /// <summary>
        /// Zero means no pinned stop; any other value is sent to SetStopLoss again on every
        /// processed bar.
        /// </summary>
        private double targetStopPrice = 0;
        private DateTime? lastLineDate = null;
        /// <summary>
        /// Set in the Historical state from the gap between the first two bars, and only when
        /// CurrentBar is above 0 at that moment; otherwise it stays zero.
        /// </summary>
        private TimeSpan barSpan;
        private double originalStopPrice;
        private double originalTargetPrice;

        private double originalTP1RR;  // Store original TP RRs
        private double originalTP2RR;
        /// <summary>
        /// Compared with the line's current anchor on mouse-up; a difference over 0.0001 counts as
        /// the user having moved the line.
        /// </summary>
        private double tp1Price;  // Store calculated TP prices
        private double tp2Price;
        /// <summary>
        /// Once true, TP1 drags are ignored and the TP2 label shows the whole Position.Quantity.
        /// </summary>
        private bool tp1Hit;       // Track if TP1 has been hit
        private bool tp1Enabled;   // TP checkbox states, readable off the UI thread
        private bool tp2Enabled;
        /// <summary>
        /// Gates OnChartMouseDown; every click handled in this mode ends with ExitPriceSelectMode,
        /// whether or not the price was usable.
        /// </summary>
        private bool isSelectingPrice;
        private Button ptRRSelectButton;
        private Cursor originalCursor;
        private bool targetsEnabled;
        private bool hasActivePosition = false;

        private DateTime? lockEndTime;
        /// <summary>
        /// Created in Configure only when a chart exists, with a one-minute interval feeding
        /// OnLockTimerTick, and unhooked, stopped and dropped in Terminated.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer lockTimer;


        private Button lockButton;

        // Period lock variables
        private int lockHours;
        private int lockMinutes;

        // LongShort UI Elements
        private Button buyButton;
        private Button sellButton;

        // Individual Property UI Elements
        private CheckBox enableTargetsCheckbox;
        private TextBox goalInput;
        private TextBox lossInput;
        private TextBox drawdownInput;
        private TextBox equityTargetInput;

        private SimpleFont textFont;
        /// <summary>
        /// Used only when ptAvailable is true; a failed creation or configuration sets that flag
        /// false and the rest of the code then leaves the tool alone.
        /// </summary>
        private PositionTool ptool;
        private bool ptAvailable;
        private bool ptDisplayEnabled;
        private bool ptFollowMode;
        private bool ptWasDisplayed;
        private bool ptLongSetup = true;  // Default to Long setup
        
        private double ptRiskReward;
        private DateTime? positionStartTime;
        private DateTime? positionEndTime;
        private Button ptLongButton;
        private Button ptShortButton;
        private Button closeButton;
        private CheckBox ptFollowModeCheckbox;
        private TextBox ptRRInput;
        private TextBox ptOffsetInput;
        private TextBox ptWidthInput;
        private bool ptShowPoints = false;
        /// <summary>
        /// While true, OnBarUpdate skips rebuilding the position tool display.
        /// </summary>
        private bool ptShowingClosedPosition = false;
        /// <summary>
        /// OnBarUpdate rebuilds the position tool display only after the current bar's time passes
        /// this value.
        /// </summary>
        private DateTime ptEndTime;
        /// <summary>
        /// Set together with ptLockedTargetPrice when a valid price is clicked in select mode; the
        /// select button then shows a lock glyph.
        /// </summary>
        private bool ptTargetLocked;
        private double ptLockedTargetPrice;
        /// <summary>
        /// Its left and top are saved under PanelLeft and PanelTop in Terminated and read back in
        /// Configure.
        /// </summary>
        private FloatingPanel floatingPanel;
        private TextBlock accountText;
        private TextBlock riskText;
        private TextBox contractsInput;
        private TextBox riskInput;
        private Button riskQuarterButton;
        private Button riskHalfButton;
        private Button riskOneButton;
        private TextBox tp1RRInput;
        private TextBox tp2RRInput;
        private TextBox tp1ContractsInput;
        private Button positionDecrementButton;
        private Button positionIncrementButton;
        private CheckBox tp1EnabledCheckbox;
        private CheckBox tp2EnabledCheckbox;
        private Expander optionsExpander;
        private Expander priceWeightingExpander;
        private TextBox beRRInput;
        private TextBlock beRRLabel;
        private CheckBox enableBERRCheckbox;
        private TextBlock targetRRLabel;
        private TextBox targetRRInput;
        private CheckBox trailCheckbox;

        // State Persistence vars
        private StatePersistencePW statePersistence;
        /// <summary>
        /// True only when both saved coordinates were present and parsed as doubles.
        /// </summary>
        private bool stateRestored = false;

        #endregion

        /// <summary>
        /// Called on each state transition; the chart UI, mouse handlers and timer are created only
        /// in the Configure branch, and the Terminated branch removes them again in matching order.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                // Version: 1.0.3.8 - Position management strategy with RR-based stop movement
                Description = "Version " + PW_VERSION + ": Position management strategy with RR-based stop movement";
                Name = "Price Weighting";
                // OnBarUpdate therefore runs once per closed bar, so the stop, TP lines and
                // end-time exit are rechecked only at bar close.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                IsAutoScale = false;
                // Set true here and reset to false in Terminated.
                isLocked = true;

                // Initialize default values
                IsUnmanaged = false;
                IsExitOnSessionCloseStrategy = false;
                StartBehavior = StartBehavior.WaitUntilFlat;
                EntryHandling = EntryHandling.AllEntries;
                // Allows two entries in the same direction, and with PerEntryExecution each fill
                // gets its own stop and target orders.
                EntriesPerDirection = 2;
                BarsRequiredToTrade = 3;
                IsInstantiatedOnEachOptimizationIteration = false;
                StopTargetHandling = StopTargetHandling.PerEntryExecution;

                // Initialize Trade Parameters defaults
                Contracts = 1;
                RiskPercent = 0.5;
                TP1RR = 3.0;
                TP2RR = 4.0;
                TP1Contracts = 1;
                originalTP1RR = TP1RR;          // Store original TP RRs
                originalTP2RR = TP2RR;
                // Only the time of day is used later; InvariantCulture keeps the parse the same
                // under any machine locale.
                EndTime = DateTime.Parse("16:58", CultureInfo.InvariantCulture);
                AutoCloseAtEndTime = false;

                // Initialize Price Weighting defaults
                BERR = 1.0;
                EnableBERR = true;
                TargetRR = 2.0;
                EnableTrail = true;
                originalBERR = BERR;
                originalTargetRR = TargetRR;

                // Initialize Position Tool default values
                ptAvailable = false;
                ptDisplayEnabled = false;
                ptLongSetup = true;  // Default to Long setup
                ptRiskReward = 2.0;
                ptFollowMode = true;

                // Default Colors and Display
                BullColor = Brushes.DarkSeaGreen;
                BearColor = Brushes.Sienna;
                FontFamily = "Calibri";
                TextSize = 9;

                // Initialize Target properties
                EnableTargets = true;
                DailyGoalPercent = 2.0;
                DailyLossPercent = 1.0;
                DrawdownLimit = 2500;
                EquityTarget = 0;

                // Default target colors
                DailyGoalColor = Brushes.Green;
                DailyLossColor = Brushes.Red;
                BreakevenLineColor = Brushes.Orange;
                DrawdownLimitColor = Brushes.OrangeRed;
                EquityTargetColor = Brushes.Blue;
            }
            else if (State == State.Configure)
            {
                // create this ONCE, it never changes
                textFont = new SimpleFont("Arial", 12);

                // Initialize state persistence
                statePersistence = new StatePersistencePW(this);

                // Initialize Position Tool
                try
                {
                    // Create position tool with proper parameters in correct order
                    ptool = PositionTool(
                        0,                  // fixedContracts
                        true,               // showPointsDistance
                        true,               // showTicksDistance
                        TextSide.Right,     // textDisplaySide
                        true,               // showTradeLine
                        true                // showTpMidline
                    );

                    // Any exception from the PositionTool call is caught below, and ptAvailable
                    // then stays false, so the strategy runs without the tool.
                    if (ptool != null)
                    {
                        ptool.SetObjectPrefix("PW_");
                        // Add the indicator to the chart
                        AddChartIndicator(ptool);

                        ptAvailable = true;
                    }
                }
                catch (Exception ex)
                {
                    ptAvailable = false;
                    Print("Position Tool initialization failed: " + ex.Message);
                }

                // Load saved state
                if (Instrument != null)
                {
                    // An empty dictionary means nothing was saved for this instrument; no restore
                    // is attempted and stateRestored stays false.
                    Dictionary<string, string> savedState = statePersistence.LoadState(Instrument.FullName);
                    if (savedState.Count > 0)
                    {
                        try
                        {
                            restoredLeft = Convert.ToDouble(savedState["PanelLeft"]);
                            restoredTop = Convert.ToDouble(savedState["PanelTop"]);
                            stateRestored = true;
                        }
                        catch
                        {
                            // If parsing fails, use defaults
                            stateRestored = false;
                        }
                    }
                }

                // This clamp runs before the originals are captured, so Contracts 2 with
                // TP1Contracts 5 stores 2 in both TP1Contracts and originalTP1Contracts.
                if (TP1Contracts > Contracts)
                {
                    TP1Contracts = Contracts;
                }
                // ChartControl is null when there is no chart; then no UI, mouse handlers or timer
                // exist, and the handlers that use ChartControl never run.
                if (ChartControl != null)
                {
                    ChartControl.MouseUp += OnChartMouseUp;
                    ChartControl.MouseDown += OnChartMouseDown;
                    
                    CreateUI();
                    // The timer is only built and hooked up here, not started.
                    lockTimer = new System.Windows.Threading.DispatcherTimer();
                    lockTimer.Interval = TimeSpan.FromMinutes(1);
                    Print(string.Format("Created timer with interval: {0} minutes", lockTimer.Interval.TotalMinutes));
                    lockTimer.Tick += OnLockTimerTick;
                }
             

                // Store original values for restoration using dot notation
                originalRiskPercent = RiskPercent;
                originalContracts = Contracts;
                originalTP1Contracts = TP1Contracts;
                originalTP1RR = TP1RR;
                originalTP2RR = TP2RR;
                originalBERR = BERR;
                originalTargetRR = TargetRR;
                originalEnableBERR = EnableBERR;
                originalEnableTrail = EnableTrail;
                originalEnableTargets = EnableTargets;
                originalDailyGoalPercent = DailyGoalPercent;
                originalDailyLossPercent = DailyLossPercent;
                originalDrawdownLimit = DrawdownLimit;
                originalEquityTarget = EquityTarget;
            }
            else if (State == State.DataLoaded)
            {
                // Configure Position Tool after it's been loaded
                if (ptAvailable && ptool != null)
                {
                    try
                    {
                        ptool.IsExternallyControlled = true; // Let the strategy control the tool

                        // Set colors based on our settings
                        ptool.TakeProfitColor = BullColor;
                        ptool.StopLossColor = BearColor;

                        ptool.SetFont(FontFamily, TextSize);
                        ptool.ShowTicksDistance = true;
                        ptool.ShowPointsDistance = false;

                        // Set risk percent to 0 to prevent position size calculations
                        ptool.RiskPercent = 0;
                    }
                    catch (Exception ex)
                    {
                        ptAvailable = false;
                        Print("Position Tool configuration failed: " + ex.Message);
                    }
                }
            }
            else if (State == State.Historical)
            {
                // Cache the average bar span on historical data only
                if (CurrentBar > 0)
                {
                    // Takes the gap between bar 0 and bar 1 as the bar length, e.g. 5 minutes on a
                    // 5-minute chart.
                    barSpan = Bars.GetTime(1) - Bars.GetTime(0);
                }

                // Cleanup any existing state
                CleanupDrawings();
                // Runs after CleanupDrawings so leftovers from an earlier run are removed before
                // the risk text and end-time line are drawn.
                UpdateRiskDisplay();
                DrawEndTimeLine();
            }
            else if (State == State.Terminated)
            {
                // Save state before cleanup
                if (Instrument != null && floatingPanel != null)
                {
                    // Read here, before RemoveUI below, while the panel still exists.
                    var position = floatingPanel.GetPosition();

                    var stateToSave = new Dictionary<string, string>
                    {
                        { "PanelLeft", position.left.ToString() },
                        { "PanelTop", position.top.ToString() }
                    };

                    statePersistence.SaveState(Instrument.FullName, stateToSave);
                }

                // The tool is touched only if it was created and configured without error.
                if (ptAvailable)
                {
                    ptool.ClearDrawings();  
                }
                CleanupDrawings();

                RemoveTargetLines();

                isLocked = false;

                if (ChartControl != null)
                {
                    // Matches the subscriptions made in Configure, so a removed strategy leaves no
                    // handlers on the chart.
                    ChartControl.MouseUp -= OnChartMouseUp;
                    ChartControl.MouseDown -= OnChartMouseDown;
                    
                    // remove custom UI controls from same panel
                    RemoveUI();
                }

                // Cleanup timer
                if (lockTimer != null)
                {
                    // Unhooked and stopped before the reference is cleared, so the timer cannot
                    // call back into this instance.
                    lockTimer.Tick -= OnLockTimerTick;
                    lockTimer.Stop();
                    lockTimer = null;
                }

            }
        }

        /// <summary>
        /// While a position is open, treats a moved TP line as a new target. The line's anchor
        /// becomes the TP price, and its distance from entry divided by slDistance becomes the RR.
        /// A line moved to the wrong side of entry or behind the market is removed with its text,
        /// and its checkbox is unchecked.
        /// </summary>
        private void OnChartMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!hasActivePosition)
                return;

            // Check TP1 line
            if (tp1EnabledCheckbox.IsChecked == true && TP1RR > 0 && !tp1Hit)
            {
                HorizontalLine tp1Line = DrawObjects[TP1_LINE_ID] as HorizontalLine;
                if (tp1Line != null)
                {
                    double newTP1Price = tp1Line.StartAnchor.Price;
                    double movedDistance = Math.Abs(newTP1Price - tp1Price);
                    if (movedDistance > 0.0001)
                    {
                        double newRDistance = Math.Abs(entryPrice - newTP1Price);
                        // Example: a long from 100 with slDistance 2 and the line dropped at 106.5
                        // gives 6.5 / 2 = 3.25.
                        double newRR = Math.Round(newRDistance / slDistance, 2);

                        // Long targets are tested against the ask and short ones against the bid.
                        double currentPrice = isLong ? GetCurrentAsk() : GetCurrentBid();

                        // for a new long target:
                        bool tooCloseOrBeyond = isLong
                            ? newTP1Price < currentPrice
                            : newTP1Price > currentPrice;

                        bool wrongSide = isLong
                            ? newTP1Price < entryPrice
                            : newTP1Price > entryPrice;

                        // Both tests must pass: for a long at 100 with ask 103, a line at 102 is
                        // above entry but behind the market and is rejected.
                        if (!tooCloseOrBeyond && !wrongSide)
                        {
                            tp1Price = newTP1Price;
                            TP1RR = newRR;
                            // Only the text box update goes to the dispatcher; tp1Price and TP1RR
                            // have already changed on this thread.
                            ChartControl.Dispatcher.InvokeAsync(() => {
                                if (tp1RRInput != null)
                                {
                                    tp1RRInput.Text = newRR.ToString("F2");
                                    tp1RRInput.Foreground = Brushes.Black;
                                }
                            });

                            // The label is redrawn under the same tag, two ticks above the line
                            // for a long and two below for a short.
                            string tp1Text = string.Format("TP1 ({0})", TP1Contracts);
                            double tp1TextY = isLong ? tp1Price + TickSize * 2 : tp1Price - TickSize * 2;
                            Draw.Text(this, TP1_TEXT_ID, tp1Text, 0, tp1TextY);
                        }
                        else
                        {
                            // invalid: nuke the line & text
                            RemoveDrawObject(TP1_LINE_ID);
                            RemoveDrawObject(TP1_TEXT_ID);

                            ChartControl.Dispatcher.InvokeAsync(() => {
                                if (tp1RRInput != null)
                                    tp1RRInput.Foreground = Brushes.Red;
                                // Unchecking runs on the dispatcher after the line and text are
                                // already removed.
                                tp1EnabledCheckbox.IsChecked = false;
                            });
                        }
                    }
                }
            }

            // TP2 check
            if (tp2EnabledCheckbox.IsChecked == true && TP2RR > 0)
            {
                // Unlike TP1, TP2 can still be dragged after TP1 is hit.
                HorizontalLine tp2Line = DrawObjects[TP2_LINE_ID] as HorizontalLine;
                if (tp2Line != null)
                {
                    double newTP2Price = tp2Line.StartAnchor.Price;
                    double movedDistance = Math.Abs(newTP2Price - tp2Price);
                    if (movedDistance > 0.0001)
                    {
                        double newRDistance = Math.Abs(entryPrice - newTP2Price);
                        double newRR = Math.Round(newRDistance / slDistance, 2);

                        double currentPrice = isLong ? GetCurrentAsk() : GetCurrentBid();
                        bool tooCloseOrBeyond = isLong
                            ? newTP2Price < currentPrice
                            : newTP2Price > currentPrice;

                        bool wrongSide = isLong
                            ? newTP2Price < entryPrice
                            : newTP2Price > entryPrice;

                        if (!tooCloseOrBeyond && !wrongSide)
                        {
                            tp2Price = newTP2Price;
                            TP2RR = newRR;
                            ChartControl.Dispatcher.InvokeAsync(() => {
                                if (tp2RRInput != null)
                                {
                                    tp2RRInput.Text = newRR.ToString("F2");
                                    tp2RRInput.Foreground = Brushes.Black;
                                }
                            });

                            // Before TP1 fills, the label shows what stays open once TP1 closes
                            // its contracts, e.g. 3 held and TP1Contracts 1 gives 2; afterwards it
                            // shows the full quantity.
                            int qty = tp1Hit ? Position.Quantity : (Position.Quantity - TP1Contracts);
                            string tp2Text = string.Format("TP2 ({0})", qty);

                            double tp2TextY = isLong ? tp2Price + TickSize * 2 : tp2Price - TickSize * 2;
                            Draw.Text(this, TP2_TEXT_ID, tp2Text, 0, tp2TextY);
                        }
                        else
                        {
                            // invalid: nuke the line & text
                            RemoveDrawObject(TP2_LINE_ID);
                            RemoveDrawObject(TP2_TEXT_ID);

                            ChartControl.Dispatcher.InvokeAsync(() => {
                                if (tp2RRInput != null)
                                    tp2RRInput.Foreground = Brushes.Red;
                                tp2EnabledCheckbox.IsChecked = false;
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a click in price-select mode. It converts the click's Y pixel to a price on the
        /// right-hand scale. If the price lies on the profitable side, it stores the RR to that
        /// price as the position tool's risk/reward and locks the target there.
        /// </summary>
        private void OnChartMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!isSelectingPrice)
                return;

            try
            {
                // Get click coordinates in chart terms
                Point mousePos = ChartControl.MouseDownPoint;
                ChartScale chartScale = ChartPanel.Scales[ScaleJustification.Right];
                double price = chartScale.GetValueByY((float)mousePos.Y);
                
                // Check if we have a valid distance before doing any calculations
                bool isValidDistance = false;
                
                // Get required values for distance check
                double slDistance = CalculateStopLossTicks() * TickSize;
                double currentPrice;
                
                // With a position the click is judged against entry and side; without one, against
                // the current ask and the long or short setup choice.
                if (hasActivePosition)
                {
                    // Check if click is far enough from entry price for a position
                    isValidDistance = isLong ? price > entryPrice : price < entryPrice;
                }
                else
                {
                    // For setup mode
                    currentPrice = GetCurrentAsk();
                    isValidDistance = ptLongSetup ? price > currentPrice : price < currentPrice;
                }
                
                // Only calculate distance and proceed if we have valid direction
                if (isValidDistance)
                {
                    // Now calculate distance only after confirming direction
                    double referencePrice = hasActivePosition ? entryPrice : GetCurrentAsk();
                    double distance = Math.Abs(price - referencePrice);
                    double rr = distance / slDistance;
                    
                    // Update values on UI thread
                    ptRiskReward = Math.Round(rr, 2);
                    
                    ChartControl.Dispatcher.InvokeAsync(() => {
                        ptRRInput.Text = ptRiskReward.ToString("F2");

                        ptTargetLocked = true;
                        ptLockedTargetPrice = price;
                        if (ptRRSelectButton != null)
                        {
                            ptRRSelectButton.Content = "🔒";
                        }
                    });
                    
                    // Update position tool display
                    UpdatePTDisplay();
                }
                
                // Also reached for clicks on the wrong side, so such a click ends select mode with
                // the RR unchanged.
                ExitPriceSelectMode();
            }
            catch (Exception ex)
            {
                Print("Error in OnChartMouseDown: " + ex.Message);
                ExitPriceSelectMode();
            }
        }

        /// <summary>
        /// Does nothing before bar 3 or while no position is active. Otherwise it runs the end-time
        /// exit, the pinned stop, TP line refresh, pattern checks and the position tool refresh, in
        /// that order.
        /// </summary>
        protected override void OnBarUpdate()
        {
            // Early exit conditions - consolidate checks
            if (CurrentBar < 3 || !hasActivePosition)
            {
                return;
            }

            try
            {
                // Only draw end time line on new day bar
                if (Time[0].Date != Time[1].Date)
                {
                    // Redrawn on the first bar of each new calendar date, found by comparing
                    // Time[0] with Time[1].
                    DrawEndTimeLine();
                }

                // A MinValue EndTime counts as no end time, so no automatic exit happens.
                if (AutoCloseAtEndTime && EndTime != DateTime.MinValue && Position.MarketPosition != MarketPosition.Flat)
                {
                    // The check uses the machine's current UTC time converted to estZone, not
                    // Time[0].
                    DateTime nowEST = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estZone);

                    // Example: EndTime 16:58 and 17:03 now in that zone gives today at 16:58, so
                    // the position is exited; at 16:57 nothing happens.
                    DateTime estEndTime = new DateTime(nowEST.Year, nowEST.Month, nowEST.Day,
                        EndTime.Hour, EndTime.Minute, 0, DateTimeKind.Unspecified);

                    if (nowEST >= estEndTime)
                    {
                        if (Position.MarketPosition == MarketPosition.Long)
                        {
                            ExitLong();
                        }
                        else if (Position.MarketPosition == MarketPosition.Short)
                        {
                            ExitShort();
                        }
                    }
                }


                // Always maintain stop loss at target price
                if (targetStopPrice != 0)
                {
                    // SetStopLoss is called every bar with the same price, which keeps the managed
                    // stop at targetStopPrice.
                    SetStopLoss(CalculationMode.Price, targetStopPrice);
                }

                UpdateTPLines();

                // Check for new pattern
                if (isTrailing && waitingForPattern)
                {
                    // Pattern checks run only while trailing is active and a pattern is awaited.
                    CheckForNewPattern();
                }

                // Update Position Tool - only update when needed
                if (ptAvailable && ptDisplayEnabled && !ptShowingClosedPosition)
                {
                    DateTime barTime = Bars.GetTime(CurrentBar);
                    // The display is rebuilt only once the bar time passes ptEndTime, not on every
                    // bar.
                    if (barTime > ptEndTime)
                    {
                        // Refresh tick values and distances if needed
                        CreatePositionPTDisplay();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is printed and swallowed, so a failure on one bar does not stop
                // the following bars from being processed.
                Print("Error in OnBarUpdate: " + ex.Message);
            }

        }
    }
}
