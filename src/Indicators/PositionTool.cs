/*
 * Draws a long or short position planner on a NinjaTrader chart. It has a stop-loss rectangle and
 * a take-profit rectangle that share an entry edge, a dashed target midline, and three text labels
 * showing distance, contracts, money or percent at risk, and risk-reward. An optional trade line
 * follows price from the entry to an exit point. OnStateChange restores a short-lived snapshot
 * file on DataLoaded, attaches chart mouse handlers on Historical, and writes the snapshot back on
 * Terminated. OnBarUpdate seeds prices from the latest close once bars are loaded, builds the
 * objects once, then refreshes the trade line on each tick. Mouse-up compares the drawn rectangles
 * with the cached slState and tpState through PositionState and redraws both boxes; mouse-down
 * hit-tests the labels to toggle stop, target and entry presets, while the public methods let
 * another script drive the tool instead.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Indicators {
    /// <summary>
    /// All chart objects are tagged through GetPrefixedId. slState and tpState mirror the anchors
    /// this code last drew, which is how mouse-up tells which edge the user dragged.
    /// </summary>
    public class PositionTool : Indicator {
        /// <summary>
        /// Only used to build the Description string shown in the indicator list.
        /// </summary>
        private const string VERSION = "2.0.0.2";
        private const string VERSION_DESCRIPTION = "Position sizing with adjustable SL and TP";

        #region Properties
        /// <summary>
        /// Number of bar intervals to the right of the newest bar at which a freshly built position
        /// starts; CreateDrawObjects multiplies it by the spacing of the last two bars.
        /// </summary>
        private int currentBarsAhead = 5;
        /// <summary>
        /// Empty means tags are used bare. It is changed only through ObjectPrefix, which first
        /// removes drawings under the old tags.
        /// </summary>
        private string objectPrefix = "";
        #endregion

        #region Variables
        // Drawing object IDs
        private const string SL_RECT_ID = "PT_SL_Rect";
        /// <summary>
        /// Base tags. Every lookup, draw and remove call passes them through GetPrefixedId, so
        /// instances with different prefixes on one chart do not overwrite each other's objects.
        /// </summary>
        private const string TP_RECT_ID = "PT_TP_Rect";
        private const string TRADE_LINE_ID = "PT_TradeLine";
        private const string TP_MIDLINE_ID = "PT_TP_Midline";
        private const string SL_TEXT_ID = "PT_SL_Text";
        private const string TP_TEXT_ID = "PT_TP_Text";
        private const string ENTRY_TEXT_ID = "PT_Entry_Text";
        /// <summary>
        /// Built in Configure and rebuilt by SetFont. UpdateTextObjects and MeasureTextWidth both
        /// read it, so it must exist before any object is drawn.
        /// </summary>
        private SimpleFont textFont;

        // Used to track whether we've loaded initial data
        private bool dataInitialized = false;
        /// <summary>
        /// dataInitialized means entry, stop and target are known; objectsCreated means the
        /// drawings exist. OnBarUpdate builds objects only while the first is true and the second
        /// false, and UpdateObjectPositions clears the second to force a rebuild.
        /// </summary>
        private bool objectsCreated = false;

        // Values persisted between states
        private double lastSlPrice;
        /// <summary>
        /// Entry, stop and target used when building the objects. They are seeded from Close and
        /// InitialStopDistance or read back from a snapshot, and are written to the snapshot again
        /// on Terminated.
        /// </summary>
        private double lastTpPrice;
        private double lastStartPrice;
        /// <summary>
        /// When set, UpdateTextObjects uses this count instead of risk sizing, but only while
        /// FixedContracts is zero; a FixedContracts value above zero takes precedence.
        /// </summary>
        private int? fixedContractCount = null;  // Fixed contract count toggled from the stop loss text
        /// <summary>
        /// Being cleared on restore makes the target label a two-state toggle: the first click
        /// snaps to InitialRR and remembers the old target, and the next click puts that target
        /// back.
        /// </summary>
        private double? customTpPrice = null;    // Custom TP price saved before resetting to target RR

        /// <summary>
        /// UpdateObjectPositions does nothing while CurrentBar equals this. It is reset to -1 in
        /// Configure so the first bar after a reload is processed.
        /// </summary>
        private int LastBarChecked = -1;
        /// <summary>
        /// Direction used by CreateDrawObjects and seeding. The click handlers and the trade line
        /// shadow it with a local value read from the drawn rectangles through
        /// GetCurrentSetupState.
        /// </summary>
        private bool isBuySetup = true;
        /// <summary>
        /// Last known anchors of the stop box. For a buy, StartPrice is the entry (top) and
        /// EndPrice the stop (bottom); for a sell, StartPrice is the stop (top) and EndPrice the
        /// entry. DetectChanges depends on this layout, so writers keep it.
        /// </summary>
        private RectState slState = new RectState();
        /// <summary>
        /// Target-box counterpart. For a buy, StartPrice is the target and EndPrice the entry; for
        /// a sell, StartPrice is the entry and EndPrice the target. The writers give both states
        /// the same start and end times.
        /// </summary>
        private RectState tpState = new RectState();

        // State persistence
        private StatePersistencePTool statePersistence;
        /// <summary>
        /// True between a successful load in DataLoaded and the first CreateDrawObjects. It stops
        /// OnBarUpdate from reseeding prices from Close and makes CreateDrawObjects use the saved
        /// anchors.
        /// </summary>
        private bool stateRestored = false;

        // Track trade line state
        private bool slHit = false;
        /// <summary>
        /// slHit and tpHit, together with exitTime and exitPrice, describe where the trade line
        /// ends. Once any of them is set, UpdateTradeLine stops rescanning history;
        /// ResetTradeLineState clears all four when the levels change.
        /// </summary>
        private bool tpHit = false;
        private DateTime? exitTime = null;
        private double? exitPrice = null;
        #endregion

        /// <summary>
        /// Above zero, this count overrides risk sizing and any toggled count in the labels. A
        /// stop-label click at the default distance then moves the stop to where this many
        /// contracts risk exactly the risk amount.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, int.MaxValue)]
        [Display(Name="Fixed Contracts", Description="Fixed number of contracts (0 to use risk-based sizing)", Order=3, GroupName="Parameters")]
        public int FixedContracts { get; set; }
        
        /// <summary>
        /// XmlIgnore is needed because a Brush is not XML-serializable; the hidden string property
        /// below round-trips the colour through Serialize.
        /// </summary>
        [XmlIgnore]
        [Display(Name="Stop Loss Color", Description="Color for the stop loss rectangle", Order=4, GroupName="Parameters")]
        public Brush StopLossColor { get; set; }
        [Browsable(false)]
        public string StopLossColorSerializable {
            get { return Serialize.BrushToString(StopLossColor); }
            set { StopLossColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name="Take Profit Color", Description="Color for the take profit rectangle", Order=5, GroupName="Parameters")]
        public Brush TakeProfitColor { get; set; }
        [Browsable(false)]
        public string TakeProfitColorSerializable {
            get { return Serialize.BrushToString(TakeProfitColor); }
            set { TakeProfitColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Base for the risk amount and for the percent figures in the labels. The Range attribute
        /// limits what can be entered in the property grid.
        /// </summary>
        [Range(1000, int.MaxValue)]
        [Display(Name="Account Size", Description="Trading account size", Order=6, GroupName="Parameters")]
        public double AccountSize { get; set; }

        /// <summary>
        /// Percent of AccountSize at risk per trade. For example, 1 on 50000 gives 500, which
        /// CalculateContractsFromRisk divides by the loss per contract.
        /// </summary>
        [Range(0, 100)]
        [Display(Name="Risk Percent", Description="Risk percentage per trade", Order=7, GroupName="Parameters")]
        public double RiskPercent { get; set; }

        /// <summary>
        /// Signed tick count. Its sign chooses the direction when prices are seeded (negative means
        /// buy). Its absolute value times TickSize is the default stop distance that the entry and
        /// stop label clicks compare against.
        /// </summary>
        [Range(-1000, 1000)]
        [Display(Name="Initial Stop Distance", Description="Initial stop loss distance in ticks (negative for buy, positive for sell)", Order=8, GroupName="Parameters")]
        public double InitialStopDistance { get; set; }

        /// <summary>
        /// The target distance is the stop distance times this value. IsAtTargetRR allows 0.01 of
        /// slack when deciding whether the target already sits at this ratio.
        /// </summary>
        [Range(0.1, 10)]
        [Display(Name="Initial RR", Description="Initial risk/reward ratio", Order=9, GroupName="Parameters")]
        public double InitialRR { get; set; }

        /// <summary>
        /// Switches the money part of the stop and target labels between a currency amount and a
        /// percent of AccountSize.
        /// </summary>
        [Display(Name="Show Values As Amount", Description="Show risk/reward as dollar amount instead of percentage", Order=10, GroupName="Parameters")]
        public bool ShowValuesAsAmount { get; set; }

        /// <summary>
        /// Read only when textFont is built in Configure or SetFont, so changing the property alone
        /// does not change labels that are already drawn.
        /// </summary>
        [Display(Name="Font Family", Description="Font family for text objects", Order=11, GroupName="Text Settings")]
        public string FontFamily { get; set; }

        [Range(6, 48)]
        [Display(Name="Font Size", Description="Font size for text objects", Order=12, GroupName="Text Settings")]
        public int FontSize { get; set; }

        /// <summary>
        /// Points and ticks can both be shown. The label builders join whichever parts are enabled
        /// with semicolons before the money part.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name="Display Distance in Points", Description="Show distance in points in SL/TP text", Order=13, GroupName="Text Settings")]
        public bool ShowPointsDistance { get; set; }

        [NinjaScriptProperty]
        [Display(Name="Display Distance in Ticks", Description="Show distance in ticks in SL/TP text", Order=14, GroupName="Text Settings")]
        public bool ShowTicksDistance { get; set; }

        /// <summary>
        /// Picks the label alignment and the label anchor time: the box end for Right, the stop-box
        /// start for Left. It also picks which half of the box width mouse-down treats as the label
        /// hit area.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name="Text Side", Description="Display text labels on left or right side of boxes", Order=13, GroupName="Text Settings")]
        public TextSide TextDisplaySide { get; set; }

        [NinjaScriptProperty]
        [Display(Name="Show Trade Line", Description="Display a dotted line tracking trade progress", Order=15, GroupName="Parameters")]
        public bool ShowTradeLine { get; set; }

        /// <summary>
        /// The midline sits at the halfway price between entry and target.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name="Show TP Midline", Description="Display a dashed line at the TP midpoint", Order=16, GroupName="Parameters")]
        public bool ShowTpMidline { get; set; }
        /// <summary>
        /// Setting this to true detaches the mouse handlers if a chart exists, and Historical then
        /// skips attaching them, so another script drives the tool through the public methods.
        /// Setting it back to false does not reattach them.
        /// </summary>
        [Browsable(false)]
        public bool IsExternallyControlled { 
            get { return isExternallyControlled; }
            set { 
                isExternallyControlled = value;
                // If externally controlled, we should not register for mouse events
                if (value) {
                    // Unregister from chart mouse events if we had registered before
                    if (ChartControl != null) {
                        ChartControl.MouseUp -= OnChartMouseUp;
                        ChartControl.MouseDown -= OnChartMouseDown;
                    }
                }
            }
        }
        /// <summary>
        /// Backing field; Historical and Terminated read it directly.
        /// </summary>
        public bool isExternallyControlled = false;

        /// <summary>
        /// SetDefaults fills parameter defaults. Configure creates persistence and the font.
        /// DataLoaded restores a recent snapshot. Historical attaches mouse handlers. Terminated
        /// saves a snapshot, detaches the handlers and removes the drawings.
        /// </summary>
        protected override void OnStateChange() {
            if (State == State.SetDefaults) {
                Description = "Position Tool " + VERSION + " - " + VERSION_DESCRIPTION;
                Name = "Position Tool";
                // Per-tick updates let the trade line follow the latest ask instead of waiting for
                // bar closes.
                Calculate = Calculate.OnEachTick;
                IsOverlay = true;
                
                // Default initialization
                StopLossColor = Brushes.Red;
                TakeProfitColor = Brushes.Green;
                AccountSize = 50000;
                RiskPercent = 1;
                InitialStopDistance = -100;  // Negative for buy setup
                InitialRR = 2;
                FixedContracts = 0;  // Default to risk-based sizing
                ShowValuesAsAmount = false;
                FontFamily = "Calibri";
                FontSize = 9;
                TextDisplaySide = TextSide.Right;  // Default to right side display
                ShowPointsDistance = false;
                ShowTicksDistance = true;
                ShowTradeLine = true;  // Default to showing trade line
                ShowTpMidline = true;  // Default to showing TP midpoint line
                
            }
            else if (State == State.Configure) {
                // Initialize state persistence before loading any state
                statePersistence = new StatePersistencePTool(this);
                
                // Reset bar counter for new instantiation
                LastBarChecked = -1;
                
                // Reset initialization flags
                dataInitialized = false;
                // Both flags start false so OnBarUpdate waits for loaded data before seeding and
                // drawing, unless DataLoaded sets them from a snapshot.
                objectsCreated = false;
                
                // Initialize font
                textFont = new SimpleFont(FontFamily, FontSize);
            }
            else if (State == State.DataLoaded) {
                // Clear any existing drawings and state variables for this instance
                if (Instrument != null) {
                    // Removes any objects with this instance's tags that are still on the chart,
                    // so CreateDrawObjects later starts from an empty set.
                    ClearDrawings();
                    objectsCreated = false;
                    
                    // Load persisted state
                    Dictionary<string, string> state = statePersistence.LoadState(GetPrefixedId(Instrument.FullName));
                    // The key is the prefixed instrument name, so a snapshot only matches the same
                    // instrument and prefix. An empty result (no file, or the newest file too old)
                    // leaves normal seeding to run. A missing key or a value that cannot be parsed
                    // throws into the catch, which also leaves seeding on.
                    if (state.Count > 0) {
                        try {
                            // Store the loaded values
                            lastSlPrice = Convert.ToDouble(state["lastSlPrice"]);
                            lastTpPrice = Convert.ToDouble(state["lastTpPrice"]);
                            lastStartPrice = Convert.ToDouble(state["lastStartPrice"]);
                            isBuySetup = Convert.ToBoolean(state["isBuySetup"]);
                            
                            // Save original values
                            slState.StartTime = DateTime.Parse(state["slStartTime"]);
                            slState.EndTime = DateTime.Parse(state["slEndTime"]);
                            slState.StartPrice = Convert.ToDouble(state["slStartPrice"]);
                            slState.EndPrice = Convert.ToDouble(state["slEndPrice"]);
                            
                            // Target anchors are read in the same Start/End layout they were
                            // written in, so the buy/sell meaning of slState and tpState survives
                            // the reload.
                            tpState.StartTime = DateTime.Parse(state["tpStartTime"]);
                            tpState.EndTime = DateTime.Parse(state["tpEndTime"]);
                            tpState.StartPrice = Convert.ToDouble(state["tpStartPrice"]);
                            tpState.EndPrice = Convert.ToDouble(state["tpEndPrice"]);
                            
                            // Calculate new X position and end time
                            int width = Convert.ToInt32(state["width"]);
                            // The saved width is in pixels, not time. The end time is recovered by
                            // adding the width to the current X of the start, so the boxes keep
                            // their on-screen width. Example: a start at x 400 with width 250
                            // gives X2 650, and the end becomes the time under x 650.
                            int X2 = ChartControl.GetXByTime(slState.StartTime) + width;

                            // Find corresponding time for this X position
                            DateTime endTime = ChartControl.GetTimeByX(X2);
                            
                            // Update both rectangle end times to maintain exact same width
                            slState.EndTime = endTime;
                            // Both boxes get the same end time because slState and tpState always
                            // share one time span.
                            tpState.EndTime = endTime;
                            
                            // With both flags set, OnBarUpdate skips seeding and CreateDrawObjects
                            // draws these restored anchors.
                            stateRestored = true;
                            dataInitialized = true;
                        }
                        catch (Exception ex) {
                            // On failure both flags go false, so OnBarUpdate seeds fresh prices
                            // from Close once data is loaded.
                            Print("Error restoring state: " + ex.Message);
                            stateRestored = false;
                            dataInitialized = false;
                        }
                    }
                }
            }
            else if (State == State.Historical) {
                // Handlers are attached here and detached in Terminated under the same condition,
                // so the pair stays balanced as long as the external-control flag does not change
                // in between.
                if (!isExternallyControlled && ChartControl != null) {
                    // Register for mouse events
                    ChartControl.MouseUp += OnChartMouseUp;
                    ChartControl.MouseDown += OnChartMouseDown;
                }
            }
            else if (State == State.Terminated) {
                // A snapshot is written only when both states have real start times.
                // DateTime.MinValue means the objects were never created, so nothing is saved and
                // the next load seeds from Close.
                try {
                    // Save current state
                    if (Instrument != null && slState != null && tpState != null && 
                        slState.StartTime != DateTime.MinValue && tpState.StartTime != DateTime.MinValue) {
                        
                        // Calculate the width in pixels using the current X positions
                        int x1 = ChartControl.GetXByTime(slState.StartTime);
                        int x2 = ChartControl.GetXByTime(slState.EndTime);
                        // Pixel width at the moment of closing; DataLoaded adds it back to the
                        // start X. Example: start at x 300 and end at x 540 give 240.
                        int width = x2 - x1;
                        
                        Dictionary<string, string> state = new Dictionary<string, string> {
                            { "lastSlPrice", lastSlPrice.ToString() },
                            { "lastTpPrice", lastTpPrice.ToString() },
                            { "lastStartPrice", lastStartPrice.ToString() },
                            { "isBuySetup", GetCurrentSetupState().ToString() },
                            { "slStartTime", slState.StartTime.ToString("O") },
                            { "slEndTime", slState.EndTime.ToString("O") },
                            { "slStartPrice", slState.StartPrice.ToString() },
                            { "slEndPrice", slState.EndPrice.ToString() },
                            { "tpStartTime", tpState.StartTime.ToString("O") },
                            { "tpEndTime", tpState.EndTime.ToString("O") },
                            { "tpStartPrice", tpState.StartPrice.ToString() },
                            { "tpEndPrice", tpState.EndPrice.ToString() },
                            { "width", width.ToString() }  // Save the pixel width
                        };
                        
                        // SaveState first deletes this key's files older than the age limit, then
                        // writes a new timestamped file.
                        statePersistence.SaveState(GetPrefixedId(Instrument.FullName), state);
                    }

                    // Unregister from chart mouse events
                    if (!isExternallyControlled && ChartControl != null) {
                        ChartControl.MouseUp -= OnChartMouseUp;
                        ChartControl.MouseDown -= OnChartMouseDown;
                    }
                    
                    // Clean up drawings
                    ClearDrawings();
                    
                    // Clear references
                    textFont = null;
                }
                catch (Exception ex) {
                    Print("Error in Terminated state: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Toggles the target between the InitialRR level and a remembered custom level. Entry and
        /// stop come from the stop box: the entry is its top for a buy and its bottom for a sell.
        /// Example: a buy with entry 100, stop 98, target 103 and InitialRR 2 has ratio 1.5, so 103
        /// is remembered and the target becomes 100 + 2 × 2 = 104. A second click sees ratio 2,
        /// restores 103 and forgets it.
        /// </summary>
        private void HandleTakeProfitTextClick() {
            try {
                // Any level change invalidates the recorded exit, so the trade line is rescanned
                // from the entry bar on its next update.
                ResetTradeLineState();

                Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
                Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                if (slRect == null || tpRect == null)
                    return;

                // The local direction is read from the drawn boxes, so it follows the current
                // drawing rather than the field.
                bool isBuySetup = GetCurrentSetupState();
                double slHigh = Math.Max(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                double slLow = Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                double entryPrice = isBuySetup ? slHigh : slLow;
                double slPrice = isBuySetup ? slLow : slHigh;
                // The target is the far edge of the target box: its top for a buy, its bottom for
                // a sell.
                double oldTpPrice = isBuySetup ? Math.Max(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price) : Math.Min(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price);

                double newTpPrice;
                // Check if current RR is equal to InitialRR
                if (IsAtTargetRR(entryPrice, slPrice, oldTpPrice)) {
                    // Reset to previous value if custom value exists
                    if (customTpPrice.HasValue) {
                        newTpPrice = customTpPrice.Value;
                        customTpPrice = null;
                    } else {
                        // If no custom value and already at target RR, do nothing
                        return;
                    }
                }
                else {
                    // Store the current TP value before changing it to target RR
                    customTpPrice = oldTpPrice;
                    
                    // Example: entry 100, stop 98 and InitialRR 2 give a distance of 4, so the
                    // target becomes 104 for a buy or 96 for a sell.
                    double tpDistance = Math.Abs(entryPrice - slPrice) * InitialRR;
                    newTpPrice = isBuySetup ? entryPrice + tpDistance : entryPrice - tpDistance;
                }

                DateTime startTime = tpRect.StartAnchor.Time;
                DateTime endTime = tpRect.EndAnchor.Time;

                // Remove existing TP rectangle
                RemoveDrawObject(GetPrefixedId(TP_RECT_ID));

                // Create new TP rectangle with new price
                Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false,
                    startTime,
                    isBuySetup ? newTpPrice : entryPrice, // Price2 (top)
                    endTime,
                    isBuySetup ? entryPrice : newTpPrice, // Price1 (bottom)
                    TakeProfitColor, TakeProfitColor, 20);

                // Keep the new rectangle unlocked
                Rectangle newTpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                // Boxes are left unlocked so the user can drag them; mouse-up then reads their new
                // anchors.
                if (newTpRect != null)
                    newTpRect.IsLocked = false;

                // Update TP midline if enabled
                if (ShowTpMidline) {
                    // Both branches give (entry + target) / 2; for example, entry 100 and target
                    // 104 give 102.
                    double midlinePrice = isBuySetup ? 
                        entryPrice + (newTpPrice - entryPrice) / 2 :
                        entryPrice - (entryPrice - newTpPrice) / 2;
                    // Removed before redrawing under the same tag so the midline follows the new
                    // target.
                    RemoveDrawObject(GetPrefixedId(TP_MIDLINE_ID));
                    Draw.Line(this, GetPrefixedId(TP_MIDLINE_ID), false,
                        startTime,
                        midlinePrice,
                        endTime,
                        midlinePrice,
                        TakeProfitColor,
                        DashStyleHelper.Dash,
                        1);
                }

                // Update text objects
                UpdateTextObjects(endTime, entryPrice, slPrice, newTpPrice, isBuySetup);

                // Update state
                tpState.StartTime = startTime;
                tpState.EndTime = endTime;
                // tpState is rewritten in the buy/sell layout so the next mouse-up compares
                // against this target, not the one before the click.
                if (isBuySetup) {
                    tpState.StartPrice = newTpPrice;
                    tpState.EndPrice = entryPrice;
                } else {
                    tpState.StartPrice = entryPrice;
                    tpState.EndPrice = newTpPrice;
                }
            }
            catch (Exception ex) {
                Print("Error handling TP text click: " + ex.Message);
            }
        }

        // Helper method to check if current RR is at target RR
        private bool IsAtTargetRR(double entryPrice, double slPrice, double tpPrice) {
            // The ratio is target distance over stop distance; for example, entry 100, stop 98 and
            // target 104 give 4 / 2 = 2. When entry equals stop the division gives infinity or
            // NaN, and the comparison below is then false.
            double riskDistance = Math.Abs(entryPrice - slPrice);
            double currentRR = Math.Abs(entryPrice - tpPrice) / riskDistance;
            
            // Check if within 0.01 of target RR to account for floating point precision
            return Math.Abs(currentRR - InitialRR) < 0.01;
        }

        /// <summary>
        /// True when the stop sits |InitialStopDistance| ticks from entry, within half a tick, on
        /// either side. Example: TickSize 0.25 and InitialStopDistance -100 give 25 points; a
        /// distance of 25.1 passes and 25.2 does not.
        /// </summary>
        private bool IsDefaultStopDistance(double entry, double stopPrice, bool isBuy) {
            double currentDistance = Math.Abs(entry - stopPrice);
            double defaultDistance = Math.Abs(InitialStopDistance * TickSize);
            return Math.Abs(currentDistance - defaultDistance) < (TickSize / 2);
        }

        /// <summary>
        /// Compares the target distance with the given stop distance times InitialRR, within half a
        /// tick. It asks whether the target still follows the ratio rule, not whether it sits at a
        /// fixed tick count.
        /// </summary>
        private bool IsDefaultTargetDistance(double entry, double targetPrice, double stopDistance) {
            double currentDistance = Math.Abs(entry - targetPrice);
            double defaultDistance = stopDistance * InitialRR;
            return Math.Abs(currentDistance - defaultDistance) < (TickSize / 2);
        }

        /// <summary>
        /// Moves the setup so the entry sits one tick below the current ask. Levels still at their
        /// default placement follow the new entry; custom levels stay put. Example: a buy with
        /// TickSize 0.25, InitialStopDistance -100 and InitialRR 2 at entry 100, stop 75, target
        /// 150 is all default, so an ask of 110.25 gives entry 110, stop 85 and target 160. With a
        /// custom stop of 80 and target 140, the stop stays and the target becomes 110 + 30 × 2 =
        /// 170.
        /// </summary>
        private void HandleEntryTextClick() {
            try {
                ResetTradeLineState();

                Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
                Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                if (slRect == null || tpRect == null)
                    return;

                bool isBuySetup = GetCurrentSetupState();
                double entryPrice = isBuySetup ? 
                    Math.Max(slRect.StartAnchor.Price, slRect.EndAnchor.Price) : 
                    Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                double slPrice = isBuySetup ? 
                    Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price) : 
                    Math.Max(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                double tpPrice = isBuySetup ? 
                    Math.Max(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price) : 
                    Math.Min(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price);

                // Move the entry to the current ask
                double newEntryPrice = GetCurrentAsk() - TickSize;
                // Taken before the move. The target check uses it, and a default stop keeps
                // exactly this distance from the new entry.
                double stopDistance = Math.Abs(entryPrice - slPrice);

                bool isDefaultStop = IsDefaultStopDistance(entryPrice, slPrice, isBuySetup);
                bool isDefaultTarget = IsDefaultTargetDistance(entryPrice, tpPrice, stopDistance);

                // Default stop follows the entry, a custom stop stays where it is
                double newSlPrice;
                if (isDefaultStop) {
                    newSlPrice = isBuySetup ? newEntryPrice - stopDistance : newEntryPrice + stopDistance;
                }
                else {
                    newSlPrice = slPrice;
                }

                // Default target is recalculated from the new risk, a custom target stays where it is
                double newTpPrice;
                if (isDefaultTarget) {
                    double tpDistance = Math.Abs(newEntryPrice - newSlPrice) * InitialRR;
                    newTpPrice = isBuySetup ? newEntryPrice + tpDistance : newEntryPrice - tpDistance;
                }
                else {
                    newTpPrice = tpPrice;
                }

                // The time span is not changed by the entry move; only prices are redrawn.
                DateTime startTime = slRect.StartAnchor.Time;
                DateTime endTime = slRect.EndAnchor.Time;

                // The new entry is passed as both the stop-box and the target-box entry.
                // UpdateDrawings clears and redraws every object, including labels and midline,
                // and resets the trade line.
                UpdateDrawings(startTime, endTime, newEntryPrice, newSlPrice, newEntryPrice, newTpPrice, isBuySetup);

                // Update state
                slState.StartTime = startTime;
                slState.EndTime = endTime;
                tpState.StartTime = startTime;
                tpState.EndTime = endTime;
                // States are written back in the buy/sell layout that DetectChanges expects on the
                // next mouse-up.
                if (isBuySetup) {
                    slState.StartPrice = newEntryPrice;
                    slState.EndPrice = newSlPrice;
                    tpState.StartPrice = newTpPrice;
                    tpState.EndPrice = newEntryPrice;
                } else {
                    slState.StartPrice = newSlPrice;
                    slState.EndPrice = newEntryPrice;
                    tpState.StartPrice = newEntryPrice;
                    tpState.EndPrice = newTpPrice;
                }
            }
            catch (Exception ex) {
                Print("Error handling entry text click: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks bars forward in time from the entry bar, given as a bars-ago index, toward the
        /// newest bar. It stops at the first bar past endTime, recording endTime and that bar's
        /// close, or at the first bar whose range reaches the stop or target. If one bar reaches
        /// both, both flags are set and the stop price is the exit. Reaching the newest bar without
        /// a hit leaves the exit at its close.
        /// </summary>
        private void CheckHistoricalPrices(DateTime startTime, DateTime endTime, double slPrice, double tpPrice, bool isBuySetup, int startBarIndex) {
            try {
                // Reset state
                slHit = false;
                tpHit = false;
                exitTime = null;
                exitPrice = null;

                // Check each bar from entry until current bar or until one level is hit
                if (CurrentBar < 0) return;  // No bars available

                // A larger index is an older bar, so counting i down moves forward in time toward
                // index 0.
                for (int i = startBarIndex; i >= 0; i--) {
                    // Stop immediately when we reach beyond endTime
                    if (Time[i] > endTime) {
                        exitTime = endTime;
                        exitPrice = Close[i];
                        break;  // Important: break immediately when we hit endTime
                    }

                    // Check for SL/TP hits in this bar
                    bool slHitInBar = isBuySetup ? Low[i] <= slPrice : High[i] >= slPrice;
                    // For a buy the stop is below and the target above, so the low tests the stop
                    // and the high tests the target; a sell swaps them.
                    bool tpHitInBar = isBuySetup ? High[i] >= tpPrice : Low[i] <= tpPrice;

                    if (slHitInBar || tpHitInBar) {
                        // Record which level was hit
                        slHit = slHitInBar;
                        tpHit = tpHitInBar;
                        exitTime = Time[i];
                        exitPrice = slHitInBar ? slPrice : tpPrice;
                        break;
                    }

                    // If we're at the start, just mark the trade line to the current price
                    if (i == 0) {
                        exitTime = Time[0];
                        exitPrice = Close[0];
                    }
                }
            }
            catch (Exception ex) {
                Print("Error checking historical prices: " + ex.Message);
            }
        }

        /// <summary>
        /// Buy when the target box's end-anchor price is above the stop box's end-anchor price.
        /// With the anchor layout used for drawing, this compares entry with stop for a buy and
        /// target with entry for a sell. Without both boxes it reports a buy.
        /// </summary>
        private bool GetCurrentSetupState() {
            // If objects don't exist yet, we're still initializing
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            
            if (slRect == null || tpRect == null)
                return true; // Treat as buy setup
                
            // Check if TP is above SL to determine buy/sell setup
            return tpRect.EndAnchor.Price > slRect.EndAnchor.Price;
        }

        /// <summary>
        /// Hit-tests the labels in the order entry, target, stop; the first match runs its handler.
        /// Horizontally, a hit must fall in the half of the box span on the label side. Vertically,
        /// the label's anchor price is turned into a pixel Y and compared with the mouse Y: 40
        /// pixels of slack for the two-line entry label and 20 for the others.
        /// </summary>
        private void OnChartMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Clicks before the realtime state, with no chart, or with fewer than two bars are
            // ignored.
            try {
                // Only process if we're in a valid state
                if (State < State.Realtime || ChartControl == null || CurrentBar < 1)
                    return;

                Point mousePos = e.GetPosition(ChartControl);
                
                // Get the current drawing objects
                Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
                if (slRect != null) {
                    // Calculate text positions
                    DateTime startTime = slRect.StartAnchor.Time;
                    DateTime endTime = slRect.EndAnchor.Time;
                    int x1 = ChartControl.GetXByTime(startTime);
                    int x2 = ChartControl.GetXByTime(endTime);
                    // Example: a box from x 200 to x 400 gives midX 300. With labels on the right
                    // a click counts only between 300 and 400; with labels on the left, only
                    // between 200 and 300.
                    int midX = x1 + ((x2 - x1) / 2);

                    // Get text objects
                    NinjaTrader.NinjaScript.DrawingTools.IDrawingTool entryText = DrawObjects[GetPrefixedId(ENTRY_TEXT_ID)];
                    Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                    
                    if (entryText != null && slRect != null && tpRect != null) {
                        // The label's own anchor is used: the entry price for the entry label, one
                        // tick beyond the level for the stop and target labels.
                        ChartAnchor entryAnchor = entryText.Anchors.First();
                        double chartRange = ChartPanel.MaxValue - ChartPanel.MinValue;
                        // Price becomes a fraction of the visible range, flipped because screen Y
                        // grows downward. Example: a panel from 0 to 200 in price with an anchor
                        // at 150, top at 50 and height 400 gives 0.75 and Y = 50 + 400 × 0.25 =
                        // 150.
                        double textYPercent = (entryAnchor.Price - ChartPanel.MinValue) / chartRange;
                        float entryTextY = ChartPanel.Y + ChartPanel.H * (1.0f - (float)textYPercent);
                        float yMargin = 40f; // Larger margin to accommodate for the text size

                        bool isInTextBox = TextDisplaySide == TextSide.Right ? mousePos.X > midX && mousePos.X < x2 : mousePos.X > x1 && mousePos.X < midX;
                        if (isInTextBox && Math.Abs(mousePos.Y - entryTextY) < yMargin) {
                            HandleEntryTextClick();
                            return;
                        }
                    }

                    // Check Take Profit text click
                    NinjaTrader.NinjaScript.DrawingTools.IDrawingTool tpText = DrawObjects[GetPrefixedId(TP_TEXT_ID)];
                    if (tpText != null && tpRect != null) {
                        ChartAnchor tpAnchor = tpText.Anchors.First();
                        double chartRange = ChartPanel.MaxValue - ChartPanel.MinValue;
                        double textYPercent = (tpAnchor.Price - ChartPanel.MinValue) / chartRange;
                        float tpTextY = ChartPanel.Y + ChartPanel.H * (1.0f - (float)textYPercent);

                        // Same horizontal rule as the entry label, with a 20-pixel vertical
                        // tolerance.
                        if ((TextDisplaySide == TextSide.Right ? mousePos.X > midX && mousePos.X < x2 : mousePos.X > x1 && mousePos.X < midX) && Math.Abs(mousePos.Y - tpTextY) < 20) {
                            HandleTakeProfitTextClick();
                            return;
                        }
                    }

                    // Check Stop Loss text click
                    NinjaTrader.NinjaScript.DrawingTools.IDrawingTool slText = DrawObjects[GetPrefixedId(SL_TEXT_ID)];
                    // The stop label is checked last, so where hit bands overlap, the entry and
                    // target labels take precedence.
                    if (slText != null) {
                        ChartAnchor slAnchor = slText.Anchors.First();
                        double chartRange = ChartPanel.MaxValue - ChartPanel.MinValue;
                        double textYPercent = (slAnchor.Price - ChartPanel.MinValue) / chartRange;
                        float slTextY = ChartPanel.Y + ChartPanel.H * (1.0f - (float)textYPercent);

                        if ((TextDisplaySide == TextSide.Right ? mousePos.X > midX && mousePos.X < x2 : mousePos.X > x1 && mousePos.X < midX) && Math.Abs(mousePos.Y - slTextY) < 20) {
                            HandleStopLossTextClick();
                        }
                    }
                }
            }
            catch (Exception ex) {
                Print("Error in mouse down handler: " + ex.Message);
            }
        }

        /// <summary>
        /// Same half-tick test against |InitialStopDistance| ticks as IsDefaultStopDistance, used
        /// by the stop-label toggle.
        /// </summary>
        private bool IsUsingDefaultSlDistance(double entryPrice, double slPrice) {
            double currentDistance = Math.Abs(slPrice - entryPrice);
            double defaultDistance = Math.Abs(InitialStopDistance * TickSize);
            return Math.Abs(currentDistance - defaultDistance) < (TickSize / 2); // Allow for small rounding differences
        }

        /// <summary>
        /// Stop-label toggle. A stop away from the default distance is reset to it. A default stop
        /// with no stored count is moved so a whole contract count risks exactly the risk amount. A
        /// default stop with a stored count drops the count and keeps the stop.
        /// </summary>
        private void HandleStopLossTextClick() {
            try {
                ResetTradeLineState();

                Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
                Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                if (slRect == null || tpRect == null)
                    return;

                bool isBuySetup = GetCurrentSetupState();
                double slHigh = Math.Max(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                double slLow = Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
               
                // Calculate entry and current SL prices
                double entryPrice = isBuySetup ? slHigh : slLow;
                double slPrice = isBuySetup ? slLow : slHigh;

                if (IsUsingDefaultSlDistance(entryPrice, slPrice)) {
                    // Default SL distance - switch to fixed contracts
                    if (!fixedContractCount.HasValue) {
                        // With FixedContracts set, the stop distance is the risk amount spread
                        // over those contracts. Example: AccountSize 50000, RiskPercent 1,
                        // FixedContracts 2 and point value 50 give 500 / 100 = 5 points. No count
                        // is stored here, so unless the new distance happens to equal the default,
                        // the next click takes the reset branch.
                        if (FixedContracts > 0) {
                            double totalRisk = AccountSize * (RiskPercent / 100);
                            double pointValue = Instrument.MasterInstrument.PointValue;
                            double stopDistance = totalRisk / (FixedContracts * pointValue); // Calculate stop distance for given contracts
                            double newSlPrice = isBuySetup ? entryPrice - stopDistance : entryPrice + stopDistance;
                            
                            UpdateStopLoss(newSlPrice, entryPrice, isBuySetup);
                        }
                        else {
                            // No fixed contracts set, calculate from risk
                            double stopDistance = Math.Abs(slPrice - entryPrice);
                            double pointValue = Instrument.MasterInstrument.PointValue;
                            // The rounded-down risk count for the current stop is stored, then the
                            // stop is moved to where that whole count risks exactly the risk
                            // amount. Example: risk 500, point value 50 and a 2.25-point stop give
                            // floor(500 / 112.5) = 4 contracts and a new stop 500 / 200 = 2.5
                            // points away.
                            fixedContractCount = (int)CalculateContractsFromRisk(AccountSize, RiskPercent, stopDistance);
                            
                            // Adjust SL based on fixed contracts
                            double totalRisk = AccountSize * (RiskPercent / 100);
                            double adjustedStopDistance = totalRisk / (fixedContractCount.Value * pointValue); // Calculate stop distance for given contracts
                            double newSlPrice = isBuySetup ? entryPrice - adjustedStopDistance : entryPrice + adjustedStopDistance;
                            
                            UpdateStopLoss(newSlPrice, entryPrice, isBuySetup);
                        }
                    }
                    else {
                        // Already have fixed contracts, toggle back to risk-based
                        fixedContractCount = null;
                        
                        // Keep the current SL
                        UpdateStopLoss(slPrice, entryPrice, isBuySetup);
                    }
                }
                else {
                    // Not using default SL distance, reset to default
                    double defaultSlDistance = Math.Abs(InitialStopDistance * TickSize);
                    // The reset keeps the entry and places the stop |InitialStopDistance| ticks
                    // away on the loss side. The target and any stored contract count are left as
                    // they are.
                    double newSlPrice = isBuySetup ? entryPrice - defaultSlDistance : entryPrice + defaultSlDistance;
                    
                    UpdateStopLoss(newSlPrice, entryPrice, isBuySetup);
                }
            }
            catch (Exception ex) {
                Print("Error handling SL text click: " + ex.Message);
            }
        }

        /// <summary>
        /// Redraws only the stop box with the entry fixed. It rebuilds the labels using the target
        /// from tpState and writes slState back in its buy/sell layout; the target box and midline
        /// are not touched.
        /// </summary>
        private void UpdateStopLoss(double newSlPrice, double entryPrice, bool isBuySetup) {
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            if (slRect == null)
                return;

            // Maintain existing TP price since we're only changing SL
            DateTime startTime = slRect.StartAnchor.Time;
            DateTime endTime = slRect.EndAnchor.Time;

            // Update SL rectangle with new price
            RemoveDrawObject(GetPrefixedId(SL_RECT_ID));
            Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false,
                startTime,
                isBuySetup ? entryPrice : newSlPrice,     // Price1
                endTime,
                isBuySetup ? newSlPrice : entryPrice,     // Price2
                StopLossColor, StopLossColor, 20);

            // Keep the new rectangle unlocked
            Rectangle newSlRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            if (newSlRect != null)
                newSlRect.IsLocked = false;

            // Update the risk/reward text with current TP price
            UpdateTextObjects(endTime, entryPrice, newSlPrice, isBuySetup ? Math.Max(tpState.StartPrice, tpState.EndPrice) : Math.Min(tpState.StartPrice, tpState.EndPrice), isBuySetup);

            // Update state
            slState.StartTime = startTime;
            slState.EndTime = endTime;
            if (isBuySetup) {
                slState.StartPrice = entryPrice;
                slState.EndPrice = newSlPrice;
            } else {
                slState.StartPrice = newSlPrice;
                slState.EndPrice = entryPrice;
            }
        }


        /// <summary>
        /// Turns a finished drag into a consistent pair of boxes. It snapshots both rectangles,
        /// asks PositionState which edges changed against the cached states, then handles one of
        /// three cases. A whole-box move drags the other box's entry along and keeps its height. An
        /// edge dragged across the entry flips direction and rebuilds the other box around the new
        /// entry. Any other edge move goes through CalculateUpdatedPrices. Everything is then
        /// redrawn and the cached states are rewritten.
        /// </summary>
        private void OnChartMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                // Skip if we're not in a valid state
                if (State < State.Realtime || ChartControl == null || CurrentBar < 1)
                    return;

                // Get current drawing objects
                Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
                Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                if (slRect == null || tpRect == null)
                    return;

                // Store current state
                var newSlState = new RectState {
                    StartTime = slRect.StartAnchor.Time,
                    EndTime = slRect.EndAnchor.Time,
                    StartPrice = slRect.StartAnchor.Price,
                    EndPrice = slRect.EndAnchor.Price
                };

                // These are raw anchors as drawn. After a drag, Start and End need not follow the
                // top/bottom layout, which is why highs and lows are taken below.
                var newTpState = new RectState {
                    StartTime = tpRect.StartAnchor.Time,
                    EndTime = tpRect.EndAnchor.Time,
                    StartPrice = tpRect.StartAnchor.Price,
                    EndPrice = tpRect.EndAnchor.Price
                };

                // Store previous setup state and detect changes
                bool wasBuySetup = tpState.EndPrice > slState.EndPrice;
                
                // Compare states to detect changes
                var positionState = new PositionState(this, GetPrefixedId(SL_RECT_ID), GetPrefixedId(TP_RECT_ID));
                // wasBuySetup comes from the cached states, not the drawing: for a buy,
                // tpState.EndPrice is the entry and slState.EndPrice the stop.
                var slChange = positionState.DetectChanges(slState, newSlState, wasBuySetup, true);
                var tpChange = positionState.DetectChanges(tpState, newTpState, wasBuySetup, false);

                // If nothing moved, return early
                if (!slChange.PriceChanged && !slChange.TimeChanged && !tpChange.PriceChanged && !tpChange.TimeChanged)
                    return;

                // Top and bottom of both rectangles after the move
                double slHigh = Math.Max(newSlState.StartPrice, newSlState.EndPrice);
                double slLow = Math.Min(newSlState.StartPrice, newSlState.EndPrice);

                double tpHigh = Math.Max(newTpState.StartPrice, newTpState.EndPrice);
                double tpLow = Math.Min(newTpState.StartPrice, newTpState.EndPrice);

                // The old entry and stop come from the cached stop-box state and the old target
                // from the cached target-box state. The target box is taken to share the stop
                // box's entry.
                double oldSlEntry = wasBuySetup ? Math.Max(slState.StartPrice, slState.EndPrice) : Math.Min(slState.StartPrice, slState.EndPrice);
                double oldSlPrice = wasBuySetup ? Math.Min(slState.StartPrice, slState.EndPrice) : Math.Max(slState.StartPrice, slState.EndPrice);

                double oldTpEntry = oldSlEntry;
                double oldTpPrice = wasBuySetup ? Math.Max(tpState.StartPrice, tpState.EndPrice) : Math.Min(tpState.StartPrice, tpState.EndPrice);

                bool isBuySetup = wasBuySetup;
                // && binds tighter than ||, so direction flips when either box reports a price
                // change that crossed its old entry.
                if (slChange.PriceChanged && slChange.CrossedEntry || tpChange.PriceChanged && tpChange.CrossedEntry) {
                    isBuySetup = !wasBuySetup;
                }

                RectPrices slPrices, tpPrices;

                // Process based on operation type
                if (slChange.IsWholeRectMove || tpChange.IsWholeRectMove) {
                    // Calculate height and preserve it for whole move
                    double slHeight = Math.Abs(oldSlPrice - oldSlEntry);
                    // Heights come from the cached states, so the box that was not dragged keeps
                    // its height. Example buy: the stop box dragged whole from 100/98 to 101/99
                    // with old target 104 gives entry 101, stop 99 and target 101 + 4 = 105.
                    double tpHeight = Math.Abs(oldTpPrice - oldTpEntry);
                    
                    // The rectangle that moved should keep its height
                    if (slChange.IsWholeRectMove) {
                        // SL-Rect moved
                        double newSlEntry = wasBuySetup ? slHigh : slLow;
                        double newSlPrice = wasBuySetup ? slLow : slHigh;
                        double newTpEntry = newSlEntry;
                        double newTpPrice = wasBuySetup ? newSlEntry + tpHeight : newSlEntry - tpHeight;
                        
                        slPrices = new RectPrices { Entry = newSlEntry, Price = newSlPrice };
                        tpPrices = new RectPrices { Entry = newTpEntry, Price = newTpPrice };
                    } else {
                        // TP-Rect moved
                        double newTpEntry = wasBuySetup ? tpLow : tpHigh;
                        // Target box dragged whole: its entry and far edge are taken as drawn, and
                        // the stop box is rebuilt below (buy) or above (sell) the new entry with
                        // its old height.
                        double newTpPrice = wasBuySetup ? tpHigh : tpLow;
                        double newSlEntry = newTpEntry;
                        double newSlPrice = wasBuySetup ? newTpEntry - slHeight : newTpEntry + slHeight;
                        
                        slPrices = new RectPrices { Entry = newSlEntry, Price = newSlPrice };
                        tpPrices = new RectPrices { Entry = newTpEntry, Price = newTpPrice };
                    }
                }
                else if (slChange.CrossedEntry || tpChange.CrossedEntry) {
                    // For crossing entry, we maintain the height of the rectangle that crossed
                    if (slChange.CrossedEntry) {
                        // SL-Rect crossed entry line
                        double newSlEntry = isBuySetup ? slHigh : slLow;
                        // After a crossing, the new direction decides which edge is the entry.
                        // Example: a buy at entry 100, stop 98, target 104 whose stop-box bottom
                        // is dragged to 102 spans 100 to 102. It becomes a sell with entry 100
                        // (the low), stop 102 and target 100 − 4 = 96.
                        double newSlPrice = isBuySetup ? slLow : slHigh;
                        
                        double newTpEntry = newSlEntry;
                        double tpHeight = Math.Abs(oldTpPrice - oldTpEntry);
                        double newTpPrice = isBuySetup ? newSlEntry + tpHeight : newSlEntry - tpHeight;
                        
                        slPrices = new RectPrices { Entry = newSlEntry, Price = newSlPrice };
                        tpPrices = new RectPrices { Entry = newTpEntry, Price = newTpPrice };
                    } else {
                        // TP-Rect crossed entry line
                        double newTpEntry = isBuySetup ? tpLow : tpHigh;
                        // A target-box crossing mirrors this: the target box's edges set entry and
                        // target, and the stop box is rebuilt on the other side with its old
                        // height.
                        double newTpPrice = isBuySetup ? tpHigh : tpLow;
                        
                        double newSlEntry = newTpEntry;
                        double slHeight = Math.Abs(oldSlPrice - oldSlEntry);
                        double newSlPrice = isBuySetup ? newTpEntry - slHeight : newTpEntry + slHeight;
                        
                        slPrices = new RectPrices { Entry = newSlEntry, Price = newSlPrice };
                        tpPrices = new RectPrices { Entry = newTpEntry, Price = newTpPrice };
                    }
                }
                else {
                    // Standard edge resize - use the core calculation
                    double newSlEntry = isBuySetup ? slHigh : slLow;
                    double newSlPrice = isBuySetup ? slLow : slHigh;
                    double newTpEntry = isBuySetup ? tpLow : tpHigh;
                    double newTpPrice = isBuySetup ? tpHigh : tpLow;
                    
                    // Calculate each rectangle separately
                    slPrices = positionState.CalculateUpdatedPrices(
                        wasBuySetup, true, slChange, tpChange,
                        oldSlEntry, oldSlPrice, 
                        oldTpEntry, oldTpPrice,
                        newSlEntry, newSlPrice, newTpEntry, newTpPrice);
                        
                    // Each box is resolved by its own call with the same old and new edges;
                    // CalculateUpdatedPrices decides which entry and far edge each case keeps.
                    tpPrices = positionState.CalculateUpdatedPrices(
                        wasBuySetup, false, slChange, tpChange,
                        oldSlEntry, oldSlPrice, 
                        oldTpEntry, oldTpPrice,
                        newSlEntry, newSlPrice, newTpEntry, newTpPrice);
                }
                
                // Calculate time range
                DateTime newStartTime, newEndTime;
                
                // If either rectangle changed time, use that time range
                if (slChange.TimeChanged) {
                    // Start and end are ordered so the span runs forward even if a box was dragged
                    // past itself. The stop box's span wins when both boxes changed time.
                    newStartTime = newSlState.StartTime < newSlState.EndTime ? newSlState.StartTime : newSlState.EndTime;
                    newEndTime = newSlState.StartTime < newSlState.EndTime ? newSlState.EndTime : newSlState.StartTime;
                }
                else if (tpChange.TimeChanged) {
                    newStartTime = newTpState.StartTime < newTpState.EndTime ? newTpState.StartTime : newTpState.EndTime;
                    newEndTime = newTpState.StartTime < newTpState.EndTime ? newTpState.EndTime : newTpState.StartTime;
                }
                else {
                    // Neither changed time, use current time
                    newStartTime = slState.StartTime;
                    newEndTime = slState.EndTime;
                }

                // Update tracking state
                slState.StartTime = newStartTime;
                slState.EndTime = newEndTime;
                tpState.StartTime = newStartTime;
                tpState.EndTime = newEndTime;

                // Update the visual state
                UpdateDrawings(newStartTime, newEndTime, slPrices.Entry, slPrices.Price, tpPrices.Entry, tpPrices.Price, isBuySetup);
                
                // Update price points based on setup type
                if (isBuySetup) {
                    // Buy setup: Entry is top point, other is bottom point
                    slState.StartPrice = slPrices.Entry;  // Entry (higher)
                    slState.EndPrice = slPrices.Price;    // Stop Loss (lower)
                    tpState.StartPrice = tpPrices.Price;  // Take Profit (higher)
                    tpState.EndPrice = tpPrices.Entry;    // Entry (lower)
                } else {
                    // Sell setup: Other is top point, entry is bottom point
                    slState.StartPrice = slPrices.Price;  // Stop Loss (higher)
                    slState.EndPrice = slPrices.Entry;    // Entry (lower)
                    tpState.StartPrice = tpPrices.Entry;  // Entry (higher)
                    tpState.EndPrice = tpPrices.Price;    // Take Profit (lower)
                }
            }
            catch (Exception ex) {
                Print("Error in mouse up handler: " + ex.Message);
            }
        }

        /// <summary>
        /// Full redraw. It clears every tagged object including the trade line, draws both boxes in
        /// the anchor layout GetCurrentSetupState reads, and adds the midline at (target + entry) /
        /// 2 when enabled. It rebuilds the labels at the end time using the stop-box entry and
        /// leaves both boxes unlocked. Callers update slState and tpState themselves.
        /// </summary>
        private void UpdateDrawings(DateTime startTime, DateTime endTime, double slEntry, double slPrice, double tpEntry, double tpPrice, bool isBuySetup) {
            ResetTradeLineState();
            // Clear existing drawings first
            ClearDrawings();

            // Create new drawings with new prices
            if (isBuySetup) {
                Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false, startTime, slEntry, endTime, slPrice, StopLossColor, StopLossColor, 20);
                Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false, startTime, tpPrice, endTime, tpEntry, TakeProfitColor, TakeProfitColor, 20);
            } else {
                Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false, startTime, slPrice, endTime, slEntry, StopLossColor, StopLossColor, 20);
                Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false, startTime, tpEntry, endTime, tpPrice, TakeProfitColor, TakeProfitColor, 20);
            }

            // Update TP midline if enabled
            if (ShowTpMidline) {
                double midlinePrice = (tpPrice + tpEntry) / 2;
                RemoveDrawObject(GetPrefixedId(TP_MIDLINE_ID));
                Draw.Line(this, GetPrefixedId(TP_MIDLINE_ID), false,
                    startTime,
                    midlinePrice,
                    endTime,
                    midlinePrice,
                    TakeProfitColor,
                    DashStyleHelper.Dash,
                    1);
            }

            // Update text objects
            UpdateTextObjects(endTime, slEntry, slPrice, tpPrice, isBuySetup);

            // Keep the rectangles unlocked
            Rectangle newSlRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle newTpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            if (newSlRect != null)
                newSlRect.IsLocked = false;
            if (newTpRect != null)
                newTpRect.IsLocked = false;
        }

        /// <summary>
        /// Per tick: once data is loaded, it seeds entry, stop and target from the latest close
        /// unless a snapshot was restored, builds the objects once, then keeps the trade line
        /// current. An exception clears dataInitialized, so a later tick reseeds the prices;
        /// objectsCreated stays set, so the drawings are not rebuilt by that.
        /// </summary>
        protected override void OnBarUpdate() {
            // Check if we're in a valid state to process
            if (!IsValidProcessingState()) return;

            try {
                // Check if we have enough bars to initialize
                if (!dataInitialized && DataIsFullyLoaded()) {
                    if (!stateRestored) {
                        // Use current bar close for initial calculations
                        lastStartPrice = Close[0];
                        // Both branches apply the same formula: entry plus the signed stop ticks,
                        // and entry minus the signed ticks times InitialRR. Example: close 5000,
                        // TickSize 0.25, InitialStopDistance -100 and InitialRR 2 give stop 4975
                        // and target 5050; +100 gives stop 5025 and target 4950.
                        isBuySetup = InitialStopDistance < 0;
                        
                        if (isBuySetup) {
                            // Long setup
                            lastSlPrice = Close[0] + (InitialStopDistance * TickSize);  // Below entry
                            lastTpPrice = Close[0] - (InitialStopDistance * InitialRR * TickSize); // Above entry
                        } else {
                            // Short setup
                            lastSlPrice = Close[0] + (InitialStopDistance * TickSize);  // Above entry
                            lastTpPrice = Close[0] - (InitialStopDistance * InitialRR * TickSize); // Below entry
                        }
                    }
                    
                    dataInitialized = true;
                }

                // Only create objects once we're fully initialized
                if (dataInitialized && !objectsCreated) {
                    // Built on the first tick after initialization. stateRestored is cleared
                    // afterward, so any later CreateDrawObjects call takes the seeded-price path
                    // with a fresh time span.
                    CreateDrawObjects();
                    objectsCreated = true;
                    stateRestored = false;
                    
                    // Initialize trade line after objects are created
                    if (ShowTradeLine) {
                        // The line is drawn here and again by the check just below on the same
                        // tick.
                        UpdateTradeLine();
                    }
                }

                // Update trade line progress if it's enabled and objects exist
                if (dataInitialized && objectsCreated && ShowTradeLine) {
                    UpdateTradeLine();
                }
            }
            catch (Exception ex) {
                Print("Error in OnBarUpdate: " + ex.Message);
                dataInitialized = false;  // Reset initialization if error occurs
            }
        }

        /// <summary>
        /// Lets another script push a price: the exit point becomes the newest bar time and the
        /// given price before redrawing. Because exitTime is now set, the private overload skips
        /// the history scan. It still replaces the exit with its own newest-bar result while no
        /// level is hit and the newest bar is not past the end time.
        /// </summary>
        public void UpdateTradeLine(double currentPrice)
        {
            if (!ShowTradeLine) return;

            // Update the price and time for real-time updates
            exitTime = Time[0];
            exitPrice = currentPrice;
            UpdateTradeLine();
        }

        /// <summary>
        /// Draws a dashed line from the entry at the box start to the exit point. The line is
        /// removed when the box starts after the newest bar, when no bar has exactly the start
        /// time, or when the entry price is outside that bar's range. Otherwise history is scanned
        /// once, the newest bar is checked against stop and target, and the line takes the colour
        /// of the level hit or, with no hit, the colour of the side the exit is on.
        /// </summary>
        private void UpdateTradeLine() {
            try {
                // Get the current rectangles - we need both SL and TP
                Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
                Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                if (slRect == null || tpRect == null)
                    return;

                // Update trade line between current bar and entry start price
                DateTime currentBarTime = Time[0];
                
                // The stop box's start anchor is the entry time and its end anchor bounds how long
                // the trade is followed.
                DateTime entryTime = slRect.StartAnchor.Time;
                DateTime endTime = slRect.EndAnchor.Time;

                // Never show trade line for future bars
                if (entryTime > currentBarTime) {
                    RemoveDrawObject(GetPrefixedId(TRADE_LINE_ID));
                    return;
                }

                // Find entry bar index
                int entryBarIndex = -1;
                // Linear search over all loaded bars by exact time. The box start must land on a
                // bar timestamp; a start between bars removes the line.
                for (int i = 0; i <= CurrentBar; i++) {
                    if (Time[i].Equals(entryTime)) {
                        entryBarIndex = i;
                        break;
                    }
                }

                // If we can't find the entry bar, skip updating
                if (entryBarIndex < 0) {
                    RemoveDrawObject(GetPrefixedId(TRADE_LINE_ID));
                    return;
                }

                // Get price levels based on setup type
                bool isBuySetup = GetCurrentSetupState();
                // The entry is the stop box's top for a buy and its bottom for a sell. The line is
                // hidden when that price was never traded on the entry bar.
                double entryPrice = isBuySetup ? 
                    Math.Max(slRect.StartAnchor.Price, slRect.EndAnchor.Price) : 
                    Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                double slPrice = isBuySetup ? 
                    Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price) : 
                    Math.Max(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                double tpPrice = isBuySetup ? 
                    Math.Max(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price) : 
                    Math.Min(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price);

                // Verify price is within the entry bar's high-low range
                if (entryPrice < Low[entryBarIndex] || entryPrice > High[entryBarIndex]) {
                    RemoveDrawObject(GetPrefixedId(TRADE_LINE_ID));
                    return;
                }

                // Check historical price action only if we haven't already hit SL/TP
                if (!slHit && !tpHit && !exitTime.HasValue) {
                    // Runs only while nothing is recorded. Once a hit or exit point exists the
                    // scan is skipped, so the levels-changing paths call ResetTradeLineState to
                    // force a new scan.
                    CheckHistoricalPrices(entryTime, endTime, slPrice, tpPrice, isBuySetup, entryBarIndex);
                }

                // Check current bar for hits
                if (!slHit && !tpHit && currentBarTime <= endTime) {
                    // Never use Close for the current bar, only Ask for real-time updates
                    double currentAsk = GetCurrentAsk() - TickSize;
                    
                    // The newest bar's range is tested as in the history scan. The stop is checked
                    // first, so a bar reaching both counts as a stop hit; with no hit the exit
                    // follows one tick below the ask.
                    bool slHitCurrent = isBuySetup ? Low[0] <= slPrice : High[0] >= slPrice;
                    bool tpHitCurrent = isBuySetup ? High[0] >= tpPrice : Low[0] <= tpPrice;

                    if (slHitCurrent) {
                        slHit = true;
                        exitTime = Time[0];
                        exitPrice = slPrice;
                    } else if (tpHitCurrent) {
                        tpHit = true;
                        exitTime = Time[0];
                        exitPrice = tpPrice;
                    } else {
                        // No SL/TP hit yet, use latest Ask for trade line
                        exitTime = currentBarTime;
                        exitPrice = currentAsk;
                    }
                }
                // After end time, mark at end time if no hit
                else if (!slHit && !tpHit && !exitTime.HasValue && currentBarTime > endTime) {
                    // Should not have reached this point - use historical data
                    for (int i = 0; i < CurrentBar; i++) {
                        // Walks from the newest bar back and takes the close of the first bar at
                        // or before endTime as the exit price, pinned to endTime.
                        if (Time[i] <= endTime) {
                            exitTime = endTime;
                            exitPrice = Close[i];
                            break;
                        }
                    }
                }

                // Draw trade line
                if (exitTime.HasValue && exitPrice.HasValue) {
                    Brush lineColor;
                    
                    if (slHit) {
                        lineColor = StopLossColor;
                    } else if (tpHit) {
                        lineColor = TakeProfitColor;
                    } else {
                        // Example: a buy with entry 100 draws an exit at 101 in the target colour
                        // and one at 99 in the stop colour; a sell reverses this. An exit exactly
                        // at entry counts as the profit side.
                        lineColor = (isBuySetup && exitPrice.Value >= entryPrice) || 
                                   (!isBuySetup && exitPrice.Value <= entryPrice) ? 
                                   TakeProfitColor : StopLossColor;
                    }
                    
                    // The old line is removed before drawing under the same tag.
                    RemoveDrawObject(GetPrefixedId(TRADE_LINE_ID));
                    Draw.Line(this, GetPrefixedId(TRADE_LINE_ID), false, entryTime, entryPrice, exitTime.Value, exitPrice.Value, lineColor, DashStyleHelper.Dash, 1);
                }
            }
            catch (Exception ex) {
                Print("Error updating trade line: " + ex.Message);
            }
        }

        /// <summary>
        /// Estimates a label's width in chart pixels. The result is only used by CreateDrawObjects
        /// to choose how many bars wide new boxes are. It measures with textFont, which must
        /// already exist.
        /// </summary>
        private double MeasureTextWidth(string text) {
            FormattedText formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(textFont.Family.Source),
                textFont.Size,
                Brushes.Black,
                new NumberSubstitution(),
                TextFormattingMode.Display);

            return formattedText.Width * 96.0 / 72.0 * 2.5; // Convert from points to pixels and apply 2.5x multiplier to width
        }

        /// <summary>
        /// Builds the first set of objects. With a restored snapshot it uses the saved times and
        /// prices; otherwise it takes the seeded prices, sizes the boxes to fit the widest label,
        /// and places them currentBarsAhead bar intervals right of the newest bar. It then clears
        /// the tags, draws the boxes and midline, writes slState and tpState, builds labels and
        /// resets the trade line. It rethrows, so OnBarUpdate's catch clears dataInitialized.
        /// </summary>
        private void CreateDrawObjects() {
            try {
                DateTime startTime, endTime;
                double startPrice, slPrice, tpPrice;
                
                // Spacing of the last two bars. IsValidProcessingState requires CurrentBar of at
                // least 1 before OnBarUpdate gets here, so Time[1] exists.
                TimeSpan barSpace = Time[0] - Time[1];

                
                // For state restoration, just use the loaded values without adjustment
                if (stateRestored) {
                    // Restored sell layout stores the stop at StartPrice and the entry at
                    // EndPrice, so they are read directly; for a buy, the max and min of the
                    // stop-box prices give entry and stop.
                    startTime = slState.StartTime;
                    endTime = slState.EndTime;
                    if (isBuySetup) {
                        startPrice = Math.Max(slState.StartPrice, slState.EndPrice);
                        slPrice = Math.Min(slState.StartPrice, slState.EndPrice);
                        tpPrice = Math.Max(tpState.StartPrice, tpState.EndPrice); //Take Profit (higher)
                    } else {
                        startPrice = slState.EndPrice;
                        slPrice = slState.StartPrice;
                        tpPrice = tpState.EndPrice;
                    }
    
                    // Create rectangles with loaded values
                    if(isBuySetup) {
                    Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false, startTime, startPrice, endTime, slPrice, StopLossColor, StopLossColor, 20);
                    Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false, startTime, tpPrice, endTime, startPrice, TakeProfitColor, TakeProfitColor, 20);
                    } else {
                    Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false, startTime, slPrice, endTime, startPrice, StopLossColor, StopLossColor, 20);
                    Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false, startTime, startPrice, endTime, tpPrice, TakeProfitColor, TakeProfitColor, 20);

                    }
                    
                    // Save current values for future calculations
                    lastStartPrice = startPrice;
                    lastSlPrice = slPrice;
                    lastTpPrice = tpPrice;
                } else {
                    // For new rectangles, use saved values
                    startPrice = lastStartPrice;
                    slPrice = lastSlPrice;
                    tpPrice = lastTpPrice;

                    // Calculate distance for text display
                    double slDistance = Math.Abs(startPrice - slPrice);
                    double tpDistance = Math.Abs(startPrice - tpPrice);
                    
                    int slTicks = (int)(slDistance / TickSize);
                    int tpTicks = (int)(tpDistance / TickSize);

                    // Calculate contracts based on either fixed value or risk
                    double contracts;
                    if (FixedContracts > 0) {
                        contracts = FixedContracts;
                    }
                    else {
                        // Calculate contracts based on risk percentage
                        contracts = CalculateContractsFromRisk(
                            AccountSize, 
                            RiskPercent, 
                            slDistance
                        );
                    }
                    // These label strings are only measured for width, not drawn;
                    // UpdateTextObjects builds the drawn labels afterward with two-decimal
                    // percentages.
                    double pointValue = Instrument.MasterInstrument.PointValue;
                    double slAmount = contracts * slDistance * pointValue;
                    double tpAmount = contracts * tpDistance * pointValue;
                    double slPercent = (slAmount / AccountSize) * 100;
                    double tpPercent = (tpAmount / AccountSize) * 100;
                    
                    // Get distance text based on settings
                    StringBuilder slText = new StringBuilder();
                    StringBuilder tpText = new StringBuilder();
                    
                    if (ShowPointsDistance) {
                        slText.Append(String.Format("{0:F2} points", slDistance));
                        tpText.Append(String.Format("{0:F2} points", tpDistance));
                    }
                    if (ShowTicksDistance) {
                        if (slText.Length > 0) {
                            slText.Append("; ");
                            tpText.Append("; ");
                        }
                        slText.Append(String.Format("{0} ticks", slTicks));
                        tpText.Append(String.Format("{0} ticks", tpTicks));
                    }
                    if (slText.Length > 0) {
                        slText.Append("; ");
                        tpText.Append("; ");
                    }
                    
                    slText.Append(ShowValuesAsAmount ? 
                        String.Format("${0:F2} loss", slAmount) : 
                        String.Format("{0:F1}% loss", slPercent));
                    tpText.Append(ShowValuesAsAmount ? 
                        String.Format("${0:F2} gain", tpAmount) : 
                        String.Format("{0:F1}% gain", tpPercent));

                    // Calculate risk reward ratio and add it to the text
                    double riskReward = Math.Round(tpDistance / slDistance, 2);
                    string riskText = FixedContracts > 0 ? 
                        String.Format("{0} contracts\nRisk-Reward: {1:F1}", FixedContracts, riskReward) :
                        String.Format("{0:F1}% risk; {1:F0} contracts\nRisk-Reward: {2:F1}", 
                        RiskPercent, contracts, riskReward);

                    // Calculate text width needed
                    double slTextWidth = MeasureTextWidth(slText.ToString());
                    double tpTextWidth = MeasureTextWidth(tpText.ToString());
                    double riskTextWidth = MeasureTextWidth(riskText);
                    double maxWidth = Math.Max(Math.Max(slTextWidth, tpTextWidth), riskTextWidth);

                    // Add 20% margin
                    double pixelWidth = maxWidth * 1.2;

                    // Calculate number of bars needed (at least 8 pixels per bar)
                    double barWidth = Math.Max(ChartControl.BarWidth + ChartControl.BarMarginLeft, 8);
                    // Example: a widest label of 300 pixels becomes 360 with the margin. With bar
                    // width plus margin of 10 that is 36 bars, plus 6 gives 42. Bar widths under 8
                    // pixels are treated as 8.
                    int barsNeeded = (int)Math.Ceiling(pixelWidth / barWidth) + 6; // Add 6 bars for margin

                    // Calculate new start and end times
                    startTime = Time[0].AddMinutes(barSpace.TotalMinutes * currentBarsAhead);
                    // Times come from the spacing of the last two bars, not from a session
                    // calendar. With 5-minute bars the box starts 25 minutes after the newest bar.
                    endTime = startTime.AddMinutes(barsNeeded * barSpace.TotalMinutes);
                }
                
                // Ensure objects don't exist before creating them
                ClearDrawings();
                
                // Create rectangles with adjusted width
                Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
                Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                
                // This is the anchor layout GetCurrentSetupState and DetectChanges rely on: for a
                // buy the stop box runs from entry to stop and the target box from target to
                // entry.
                if (isBuySetup) {
                    // Long setup: stop loss below entry, take profit above
                    slRect = Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false, startTime, startPrice, endTime, slPrice, StopLossColor, StopLossColor, 20);
                    tpRect = Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false, startTime, tpPrice, endTime, startPrice, TakeProfitColor, TakeProfitColor, 20);
                } else {
                    // Short setup: stop loss above entry, take profit below
                    slRect = Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false, startTime, slPrice, endTime, startPrice, StopLossColor, StopLossColor, 20);
                    tpRect = Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false, startTime, startPrice, endTime, tpPrice, TakeProfitColor, TakeProfitColor, 20);
                }

                // Update TP midline if enabled
                if (ShowTpMidline) {
                    // Halfway between entry and target in either direction, e.g. entry 100 and
                    // target 96 give 98.
                    double midlinePrice = startPrice + (tpPrice - startPrice) / 2;
                    Draw.Line(this, GetPrefixedId(TP_MIDLINE_ID), false, startTime, midlinePrice, endTime, midlinePrice, TakeProfitColor, DashStyleHelper.Dash, 1);
                }

                // Keep the rectangles unlocked
                if (slRect != null)
                    slRect.IsLocked = false;
                if (tpRect != null)
                    tpRect.IsLocked = false;
                // Update state
                slState.StartTime = startTime;
                slState.EndTime = endTime;
                tpState.StartTime = startTime;
                tpState.EndTime = endTime;
                if (isBuySetup) {
                    slState.StartPrice = startPrice;
                    slState.EndPrice = slPrice;
                    tpState.StartPrice = tpPrice;
                    tpState.EndPrice = startPrice;
                } else {
                    slState.StartPrice = slPrice;
                    slState.EndPrice = startPrice;
                    tpState.StartPrice = startPrice;
                    tpState.EndPrice = tpPrice;
                }

                // Update text objects
                UpdateTextObjects(endTime, startPrice, slPrice, tpPrice, isBuySetup);
                // Reset last so the next UpdateTradeLine scans history against the new levels.
                ResetTradeLineState();
            }
            catch (Exception ex) {
                Print("Error creating drawing objects: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Clearing all four values is what makes UpdateTradeLine rescan bars from the entry; the
        /// paths that change levels call it.
        /// </summary>
        private void ResetTradeLineState() {
            slHit = false;
            tpHit = false;
            exitTime = null;
            exitPrice = null;
        }

        /// <summary>
        /// Rebuilds the three labels from entry, stop and target. The contract count comes from
        /// FixedContracts when above zero, else the stored toggled count, else risk sizing on the
        /// stop distance. Example: AccountSize 50000, RiskPercent 1, a 2-point stop, a 4-point
        /// target and point value 50 give floor(500 / 100) = 5 contracts, a loss of 500 (1.00%), a
        /// gain of 1000 (2.00%) and risk-reward 2.
        /// </summary>
        private void UpdateTextObjects(DateTime textTime, double entryPrice, double slPrice, double tpPrice, bool isBuy) {
            try {
                // Calculate distances from entry price
                double slDistance = Math.Abs(entryPrice - slPrice);
                double tpDistance = Math.Abs(entryPrice - tpPrice);
                
                // Calculate ticks (rounding down to ensure exact whole numbers)
                int slTicks = (int)(slDistance / TickSize);
                // Ticks are truncated, so a distance of 2.3 points with a 0.25 tick shows 9 ticks.
                int tpTicks = (int)(tpDistance / TickSize);
                
                // With entry equal to stop, this ratio is not a finite number.
                double riskReward = Math.Round(tpDistance / slDistance, 2);
                
                // Get point value and calculate contracts
                double pointValue = Instrument.MasterInstrument.PointValue;
                
                // Calculate contracts based on either fixed value or risk
                double contracts;
                string riskText;
                if (FixedContracts > 0) {
                    contracts = FixedContracts;
                    riskText = String.Format("{0} contracts\nRisk-Reward: {1:F1}", 
                        contracts, riskReward);
                }
                else if (fixedContractCount.HasValue) {
                    // Use the stored fixed contract count
                    contracts = fixedContractCount.Value;
                    riskText = String.Format("{0} contracts\nRisk-Reward: {1:F1}", 
                        contracts, riskReward);
                }
                else {
                    // Calculate contracts based on risk percentage
                    contracts = CalculateContractsFromRisk(
                        AccountSize, 
                        RiskPercent, 
                        slDistance
                    );
                    riskText = String.Format("{0:F2}% risk; {1:F0} contracts\nRisk-Reward: {2:F1}", 
                        RiskPercent, contracts, riskReward);
                }

                // Calculate amounts and percentages
                double maximumSlLoss = contracts * slDistance * pointValue;
                double maximumTpProfit = contracts * tpDistance * pointValue;
                double slPercent = (maximumSlLoss / AccountSize) * 100;
                double tpPercent = (maximumTpProfit / AccountSize) * 100;
                
                // Build display text for SL and TP
                StringBuilder slText = new StringBuilder();
                StringBuilder tpText = new StringBuilder();
                if (ShowPointsDistance) {
                    slText.Append(String.Format("{0:F2} points", slDistance));
                    tpText.Append(String.Format("{0:F2} points", tpDistance));
                }
                if (ShowTicksDistance) {
                    if (slText.Length > 0) {
                        slText.Append("; ");
                        tpText.Append("; ");
                    }
                    slText.Append(String.Format("{0} ticks", slTicks));
                    tpText.Append(String.Format("{0} ticks", tpTicks));
                }
                // The separator before the money part is added only when a distance part exists,
                // so with both distance options off the label is just the loss or gain.
                if (slText.Length > 0) {
                    slText.Append("; ");
                    tpText.Append("; ");
                }
                slText.Append(ShowValuesAsAmount ? String.Format("${0:F2} loss", maximumSlLoss) : 
                                                   String.Format("{0:F2}% loss", slPercent));
                tpText.Append(ShowValuesAsAmount ? String.Format("${0:F2} gain", maximumTpProfit) : 
                                                   String.Format("{0:F2}% gain", tpPercent));
                string slTextStr = slText.ToString();
                string tpTextStr = tpText.ToString();

                // Remove existing text objects
                RemoveDrawObject(GetPrefixedId(SL_TEXT_ID));
                RemoveDrawObject(GetPrefixedId(TP_TEXT_ID));
                RemoveDrawObject(GetPrefixedId(ENTRY_TEXT_ID));

                // Offset text position slightly
                double textOffset = 1 * TickSize;

                // Convert TextSide to TextAlignment
                TextAlignment textAlignment = TextDisplaySide == TextSide.Right ? TextAlignment.Right : TextAlignment.Left;

                // Calculate text position based on setup
                DateTime textPosition = TextDisplaySide == TextSide.Right ? textTime : slState.StartTime;

                // Stop and target labels sit one tick beyond their levels, outside the boxes:
                // below the stop and above the target for a buy, the reverse for a sell. The entry
                // label sits on the entry price; mouse-down reads these anchor prices to place its
                // hit areas.
                if (isBuy) {
                    // Add new text objects with updated text
                    var slDrawText = Draw.Text(this, GetPrefixedId(SL_TEXT_ID), false, slTextStr, textPosition, slPrice - textOffset, 0, 
                        ChartControl.Properties.ChartBackground, textFont, 
                        textAlignment, StopLossColor, StopLossColor, 80);
                    if (slDrawText != null) slDrawText.IsLocked = false;
                    var tpDrawText = Draw.Text(this, GetPrefixedId(TP_TEXT_ID), false, tpTextStr, textPosition, tpPrice + textOffset, 0, 
                        ChartControl.Properties.ChartBackground, textFont, 
                        textAlignment, TakeProfitColor, TakeProfitColor, 80);
                    if (tpDrawText != null) tpDrawText.IsLocked = false;
                    var entryDrawText = Draw.Text(this, GetPrefixedId(ENTRY_TEXT_ID), false, riskText, textPosition, entryPrice, 0, 
                        ChartControl.Properties.ChartBackground, textFont, 
                        textAlignment, TakeProfitColor, TakeProfitColor, 80);
                    if (entryDrawText != null) entryDrawText.IsLocked = false;
                } else {
                    // Add new text objects with updated text position
                    var slDrawText = Draw.Text(this, GetPrefixedId(SL_TEXT_ID), false, slTextStr, textPosition, slPrice + textOffset, 0, 
                        ChartControl.Properties.ChartBackground, textFont, 
                        textAlignment, StopLossColor, StopLossColor, 80);
                    if (slDrawText != null) slDrawText.IsLocked = false;
                    var tpDrawText = Draw.Text(this, GetPrefixedId(TP_TEXT_ID), false, tpTextStr, textPosition, tpPrice - textOffset, 0, 
                        ChartControl.Properties.ChartBackground, textFont, 
                        textAlignment, TakeProfitColor, TakeProfitColor, 80);
                    if (tpDrawText != null) tpDrawText.IsLocked = false;
                    var entryDrawText = Draw.Text(this, GetPrefixedId(ENTRY_TEXT_ID), false, riskText, textPosition, entryPrice, 0, 
                        ChartControl.Properties.ChartBackground, textFont, 
                        textAlignment, TakeProfitColor, TakeProfitColor, 80);
                    if (entryDrawText != null) entryDrawText.IsLocked = false;
                }
            }
            catch (Exception ex) {
                Print("Error updating text objects: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts whole contracts whose combined loss at the stop stays within the risk amount, but
        /// never fewer than one, even when one contract alone exceeds it. Example: 50000 at 1% is
        /// 500; a 3-point stop at point value 50 loses 150 per contract, and floor(3.33) = 3. A
        /// non-positive stop distance or point value, or any exception, gives 1.
        /// </summary>
        private double CalculateContractsFromRisk(double accountSize, double riskPercent, double stopDistance) {
            try {
                // Calculate the amount we're willing to risk
                double riskAmount = accountSize * (riskPercent / 100);
                
                // Get the instrument's point value and check for invalid values
                double pointValue = Instrument.MasterInstrument.PointValue;
                if (stopDistance <= 0) {
                    Print(string.Format("Warning - Invalid stop distance: {0}", stopDistance));
                    return 1; // Default to 1 contract in case of error
                }
                if (pointValue <= 0) {
                    Print(string.Format("Warning - Invalid point value: {0}", pointValue));
                    return 1; // Default to 1 contract in case of error
                }
                
                // Calculate the dollar risk per contract
                double dollarRiskPerContract = stopDistance * pointValue;
                
                // Calculate contracts (rounding down to whole number)
                double contracts = Math.Floor(riskAmount / dollarRiskPerContract);
                
                return Math.Max(1, contracts); // Ensure at least 1 contract
            }
            catch (Exception ex) {
                Print("Error in contract calculation: " + ex.Message);
                return 1; // Default to 1 contract in case of error
            }
        }

        /// <summary>
        /// Slides both boxes so they start at the newest bar and end five bar intervals later,
        /// keeping their prices, at most once per bar through LastBarChecked. Anchors are picked by
        /// a display name containing Start or End. If either box is missing, objectsCreated is
        /// cleared so OnBarUpdate rebuilds them.
        /// </summary>
        private void UpdateObjectPositions() {
            // Skip if nothing to update
            if (CurrentBar == LastBarChecked) 
                return;

            try {
                // Get time intervals
                TimeSpan barInterval = Time[0] - Time[1];
                DateTime currentTime = Time[0];
                DateTime calculationTime = currentTime.AddMinutes(5 * barInterval.TotalMinutes);

                // Get existing rectangles
                Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
                Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
                
                // If either rectangle doesn't exist, objects need to be recreated
                if (slRect != null && tpRect != null) {
                    // Update Start time while preserving prices
                    foreach (var anchor in slRect.Anchors) {
                        if (anchor.DisplayName.Contains("Start")) {
                            anchor.Time = currentTime;
                        }
                        else if (anchor.DisplayName.Contains("End")) {
                            anchor.Time = calculationTime;
                        }
                    }

                    // Update TP rectangle in place
                    foreach (var anchor in tpRect.Anchors) {
                        if (anchor.DisplayName.Contains("Start")) {
                            anchor.Time = currentTime;
                        }
                        else if (anchor.DisplayName.Contains("End")) {
                            anchor.Time = calculationTime;
                        }
                    }
                }
                else {
                    // Objects don't exist, they'll be created in next OnBarUpdate
                    objectsCreated = false;
                }

                LastBarChecked = CurrentBar;
            }
            catch (Exception ex) {
                Print("Error in UpdateObjectPositions: " + ex.Message);
            }
        }

        /// <summary>
        /// Gate for OnBarUpdate: it needs the historical state or later, a chart, bars, and at
        /// least two bars, because several methods read Time[1].
        /// </summary>
        private bool IsValidProcessingState() {
            if (State < State.Historical) return false;
            if (ChartControl == null) return false;
            if (BarsArray == null || BarsArray.Length == 0) return false;
            if (CurrentBar < 1) return false; // Need at least one bar for calculations
            
            return true;
        }

        /// <summary>
        /// True only from bar 20 onward and on the last loaded bar of the primary series, so
        /// initial prices are seeded from the newest close rather than an early historical bar.
        /// </summary>
        private bool DataIsFullyLoaded() {
            if (CurrentBar < 20) return false;
            
            // Check if we're close to the last bar
            if (CurrentBar < BarsArray[0].Count - 1) return false;
            
            return true;
        }

        /// <summary>
        /// Removes all seven tagged objects for the current prefix. ObjectPrefix calls it before
        /// switching prefixes so nothing is left behind under the old tags.
        /// </summary>
        public void ClearDrawings() {
            RemoveDrawObject(GetPrefixedId(SL_RECT_ID));
            RemoveDrawObject(GetPrefixedId(TP_RECT_ID));
            RemoveDrawObject(GetPrefixedId(SL_TEXT_ID));
            RemoveDrawObject(GetPrefixedId(TP_TEXT_ID));
            RemoveDrawObject(GetPrefixedId(ENTRY_TEXT_ID));
            RemoveDrawObject(GetPrefixedId(TRADE_LINE_ID));
            RemoveDrawObject(GetPrefixedId(TP_MIDLINE_ID));
        }

        /// <summary>
        /// Builder for an external caller. It draws both boxes in the usual anchor layout plus the
        /// midline, then locks the boxes, unlike the mouse paths, which leave them unlocked. It
        /// recomputes the trade line, then builds labels; slState and tpState are not written here.
        /// </summary>
        public void CreateDrawings(DateTime startTime, DateTime endTime, double entryPrice, double stopPrice, double targetPrice, bool isLong) {
            // Clear existing drawings
            ClearDrawings();

            if (isLong) {
                Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false, startTime, entryPrice, endTime, stopPrice, StopLossColor, StopLossColor, 20);
                Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false, startTime, targetPrice, endTime, entryPrice, TakeProfitColor, TakeProfitColor, 20);
            } else {
                Draw.Rectangle(this, GetPrefixedId(SL_RECT_ID), false, startTime, stopPrice, endTime, entryPrice, StopLossColor, StopLossColor, 20);
                Draw.Rectangle(this, GetPrefixedId(TP_RECT_ID), false, startTime, entryPrice, endTime, targetPrice, TakeProfitColor, TakeProfitColor, 20);
            }

            // Draw TP midline if enabled
            if (ShowTpMidline) {
                double midlinePrice = (targetPrice + entryPrice) / 2;
                Draw.Line(this, GetPrefixedId(TP_MIDLINE_ID), false, startTime, midlinePrice, endTime, midlinePrice, TakeProfitColor, DashStyleHelper.Dash, 1);
            }

            // Lock the drawings
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            if (slRect != null)
                slRect.IsLocked = true;
            if (tpRect != null)
                tpRect.IsLocked = true;

            // Update trade line immediately if enabled
            if (ShowTradeLine) {
                ResetTradeLineState();
                UpdateTradeLine();
            }

            UpdateTextObjects(endTime, entryPrice, stopPrice, targetPrice, isLong);
        }

        /// <summary>
        /// Keeps the current time span and the direction read from the drawing, and redraws through
        /// UpdateDrawings, which leaves the boxes unlocked.
        /// </summary>
        public void UpdatePrices(double entryPrice, double stopPrice, double targetPrice) {
            // Get current rectangles
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            if (slRect == null || tpRect == null)
                return;

            bool isLong = GetCurrentSetupState();

            // Create drawings with new prices
            DateTime startTime = slRect.StartAnchor.Time;
            DateTime endTime = slRect.EndAnchor.Time;
            UpdateDrawings(startTime, endTime, entryPrice, stopPrice, entryPrice, targetPrice, isLong);
        }

        /// <summary>
        /// Accepts a span only if it runs forward and starts no later than the newest bar; it
        /// changes nothing itself.
        /// </summary>
        public bool ValidateTimeRange(DateTime startTime, DateTime endTime) {
            if (startTime >= endTime)
                return false;
                
            if (startTime > Time[0])
                return false;
                
            return true;
        }

        /// <summary>
        /// Moves the start anchor of both boxes in place, chosen by display name. Prices, labels,
        /// midline, cached states and the trade line are left as they are.
        /// </summary>
        public void SetStartTime(DateTime time) {
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            
            if (slRect == null || tpRect == null)
                return;
                
            // Update both rectangles' start time
            foreach (var anchor in slRect.Anchors) {
                if (anchor.DisplayName.Contains("Start"))
                    anchor.Time = time;
            }
            
            foreach (var anchor in tpRect.Anchors) {
                if (anchor.DisplayName.Contains("Start"))
                    anchor.Time = time;
            }
        }

        /// <summary>
        /// End-anchor counterpart of SetStartTime, with the same in-place update and nothing else
        /// redrawn.
        /// </summary>
        public void SetEndTime(DateTime time) {
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            
            if (slRect == null || tpRect == null)
                return;
                
            // Update both rectangles' end time
            foreach (var anchor in slRect.Anchors) {
                if (anchor.DisplayName.Contains("End"))
                    anchor.Time = time;
            }
            
            foreach (var anchor in tpRect.Anchors) {
                if (anchor.DisplayName.Contains("End"))
                    anchor.Time = time;
            }
        }

        /// <summary>
        /// Reads entry, stop and target using the requested direction's edge rules, then redraws in
        /// that direction. For a flip, entry and stop therefore swap roles within the stop box.
        /// </summary>
        public void SetDirection(bool isLong) {
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            
            if (slRect == null || tpRect == null)
                return;
                
            // Get current prices
            double entryPrice = isLong ? 
                Math.Max(slRect.StartAnchor.Price, slRect.EndAnchor.Price) : 
                Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                
            double stopPrice = isLong ? 
                Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price) : 
                Math.Max(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                
            double targetPrice = isLong ? 
                Math.Max(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price) : 
                Math.Min(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price);
                
            // Update drawings with new direction
            UpdateDrawings(slRect.StartAnchor.Time, slRect.EndAnchor.Time, 
                entryPrice, stopPrice, entryPrice, targetPrice, isLong);
        }

        /// <summary>
        /// Sets IsLocked on both boxes and all three labels. Later redraws through UpdateDrawings
        /// or UpdateTextObjects create new objects, which come back unlocked.
        /// </summary>
        public void LockDrawings(bool locked) {
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            
            if (slRect != null)
                slRect.IsLocked = locked;
                
            if (tpRect != null)
                tpRect.IsLocked = locked;
                
            // Also lock text objects
            NinjaTrader.NinjaScript.DrawingTools.Text slText = DrawObjects[GetPrefixedId(SL_TEXT_ID)] as NinjaTrader.NinjaScript.DrawingTools.Text;
            NinjaTrader.NinjaScript.DrawingTools.Text tpText = DrawObjects[GetPrefixedId(TP_TEXT_ID)] as NinjaTrader.NinjaScript.DrawingTools.Text;
            NinjaTrader.NinjaScript.DrawingTools.Text entryText = DrawObjects[GetPrefixedId(ENTRY_TEXT_ID)] as NinjaTrader.NinjaScript.DrawingTools.Text;
            
            if (slText != null)
                slText.IsLocked = locked;
            if (tpText != null)
                tpText.IsLocked = locked;
            if (entryText != null)
                entryText.IsLocked = locked;
        }

        // Events for external control
        public event EventHandler<PriceChangeEventArgs> PricesChanged;
        /// <summary>
        /// Events another script can subscribe to; the protected raisers below fire them with the
        /// values passed in.
        /// </summary>
        public event EventHandler<DirectionChangeEventArgs> DirectionChanged;

        // Event raisers for external control
        protected virtual void OnPricesChanged(double entry, double stop, double target) {
            PricesChanged?.Invoke(this, new PriceChangeEventArgs { 
                EntryPrice = entry, 
                StopPrice = stop, 
                TargetPrice = target 
            });
        }

        protected virtual void OnDirectionChanged(bool isLong) {
            DirectionChanged?.Invoke(this, new DirectionChangeEventArgs { 
                IsLong = isLong 
            });
        }

        /// <summary>
        /// Same behaviour as UpdatePrices: keeps the time span and drawn direction and redraws
        /// everything through UpdateDrawings.
        /// </summary>
        public void SetPrices(double entryPrice, double stopPrice, double targetPrice) {
            // Get current rectangles
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            if (slRect == null || tpRect == null)
                return;

            bool isLong = GetCurrentSetupState();

            // Create drawings with new prices
            DateTime startTime = slRect.StartAnchor.Time;
            DateTime endTime = slRect.EndAnchor.Time;
            UpdateDrawings(startTime, endTime, entryPrice, stopPrice, entryPrice, targetPrice, isLong);
        }

        /// <summary>
        /// Replaces textFont and both font properties; labels pick up the new font the next time
        /// UpdateTextObjects runs.
        /// </summary>
        public void SetFont(string family, int textsize) {
            if (textFont != null) {
                textFont = null;
            }
            // Initialize font
            FontFamily = family;
            FontSize = textsize;
            textFont = new SimpleFont(FontFamily, FontSize);
        }

        /// <summary>
        /// Sets the boxes to start at the newest bar and end barsAhead bar intervals later, using
        /// the spacing of the last two bars. Example: 1-minute bars and barsAhead 10 give a
        /// ten-minute span.
        /// </summary>
        public void SetBarAlignment(int barsAhead) {
            if (CurrentBar < 1)
                return;
                
            TimeSpan barInterval = Bars.GetTime(CurrentBar) - Bars.GetTime(CurrentBar - 1);
            DateTime startTime = Bars.GetTime(CurrentBar);
            DateTime endTime = startTime.AddMinutes(barInterval.TotalMinutes * barsAhead);
            
            // Update rectangles with new times while preserving prices
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            Rectangle tpRect = DrawObjects[GetPrefixedId(TP_RECT_ID)] as Rectangle;
            
            if (slRect == null || tpRect == null)
                return;
                
            SetStartTime(startTime);
            SetEndTime(endTime);
        }


        /// <summary>
        /// Only lengthens the boxes: an end time at or before the current stop-box end is ignored.
        /// </summary>
        public void ExtendWidth(DateTime newEndTime) {
            Rectangle slRect = DrawObjects[GetPrefixedId(SL_RECT_ID)] as Rectangle;
            if (slRect == null || newEndTime <= slRect.EndAnchor.Time)
                return;

            SetEndTime(newEndTime);
        }

        /// <summary>
        /// Changing the prefix first removes the drawings under the old tags; nothing is drawn
        /// under the new tags here.
        /// </summary>
        [Browsable(false)]
        public string ObjectPrefix {
            get { return objectPrefix; }
            set {
                if (objectPrefix != value) {
                    ClearDrawings();
                    objectPrefix = value;
                }
            }
        }

        /// <summary>
        /// With a prefix, the tag becomes prefix, underscore, base tag; with a null or empty
        /// prefix, the base tag is used as is.
        /// </summary>
        private string GetPrefixedId(string suffix) {
            if (!string.IsNullOrEmpty(objectPrefix)) {
                return objectPrefix + "_" + suffix;
            }
            return suffix;
        }

        public void SetObjectPrefix(string prefix) {
            ObjectPrefix = prefix;
        }
        // Tracks rectangle positions to detect changes
        internal class RectState {
            /// <summary>
            /// Snapshot of one rectangle's two anchors. Which price is the entry depends on the box
            /// and the direction, as laid out on slState and tpState.
            /// </summary>
            public DateTime StartTime;
            public DateTime EndTime;
            public double StartPrice;
            public double EndPrice;
            
            public double Height => Math.Abs(EndPrice - StartPrice);
        }

        /// <summary>
        /// Hands state from one instance's termination to the next instance's load through files in
        /// the user temp folder. Each save writes a new file named with the key and a tick count. A
        /// load reads only the newest file, and only if it is at most ten seconds old, then deletes
        /// it. Files hold key=value lines after a timestamp line.
        /// </summary>
        internal class StatePersistencePTool {
            private readonly NinjaScriptBase owner;
            private const string TEMP_FILE_PREFIX = "NT_StateData_PTool";
            private const int MAX_FILE_AGE_SECONDS = 10;

            public StatePersistencePTool(NinjaScriptBase owner) {
                this.owner = owner;
            }

            /// <summary>
            /// DateTime.Now.Ticks makes each save's file name distinct; the key string is placed in
            /// the name as is.
            /// </summary>
            public string GetStateFilePath(string instrument) {
                return Path.Combine(
                    Path.GetTempPath(),
                    $"{TEMP_FILE_PREFIX}_{instrument}_{DateTime.Now.Ticks}.dat"
                );
            }

            /// <summary>
            /// Errors are printed through the owner and swallowed, so a failed save just means the
            /// next load finds nothing.
            /// </summary>
            public void SaveState(string instrument, Dictionary<string, string> stateData) {
                try {
                    CleanupOldFiles(instrument);
                    
                    string path = GetStateFilePath(instrument);
                    using (StreamWriter writer = new StreamWriter(path)) {
                        // Write timestamp first
                        writer.WriteLine($"Timestamp={DateTime.Now.ToString("O")}");
                        
                        // Write all data
                        foreach (var item in stateData) {
                            writer.WriteLine($"{item.Key}={item.Value}");
                        }
                    }
                }
                catch (Exception ex) {
                    owner.Print("Error saving state: " + ex.Message);
                }
            }

            /// <summary>
            /// Returns an empty dictionary when no file matches, the newest file is too old, or
            /// anything throws. The newest file is deleted whether or not it was used, and
            /// remaining stale files are cleaned afterward. Only lines with exactly one equals sign
            /// are kept.
            /// </summary>
            public Dictionary<string, string> LoadState(string instrument) {
                Dictionary<string, string> stateData = new Dictionary<string, string>();
                try {
                    string filePattern = TEMP_FILE_PREFIX + "_" + instrument + "_*.dat";
                    DirectoryInfo dir = new DirectoryInfo(Path.GetTempPath());
                    
                    List<FileInfo> files = dir.GetFiles(filePattern)
                        .OrderByDescending(f => f.LastWriteTime)
                        .ToList();

                    if (files.Any()) {
                        FileInfo mostRecent = files.First();
                        TimeSpan fileAge = DateTime.Now - mostRecent.LastWriteTime;

                        if (fileAge.TotalSeconds <= MAX_FILE_AGE_SECONDS) {
                            string[] lines = File.ReadAllLines(mostRecent.FullName);
                            // Skip first line (timestamp)
                            foreach (string line in lines.Skip(1)) {
                                string[] parts = line.Split('=');
                                if (parts.Length == 2) {
                                    stateData[parts[0]] = parts[1];
                                }
                            }
                        }
                        File.Delete(mostRecent.FullName);
                    }

                    CleanupOldFiles(instrument);
                }
                catch (Exception ex) {
                    owner.Print("Error loading state: " + ex.Message);
                }
                return stateData;
            }

            /// <summary>
            /// Deletes only files matching this key's name pattern that are older than the age
            /// limit; newer files are left for LoadState.
            /// </summary>
            private void CleanupOldFiles(string instrument) {
                try {
                    string filePattern = TEMP_FILE_PREFIX + "_" + instrument + "_*.dat";
                    DirectoryInfo dir = new DirectoryInfo(Path.GetTempPath());
                    
                    foreach (FileInfo file in dir.GetFiles(filePattern)
                        .Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds > MAX_FILE_AGE_SECONDS)) {
                        File.Delete(file.FullName);
                    }
                }
                catch (Exception ex) {
                    owner.Print("Error cleaning up old files: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Payload for PricesChanged.
        /// </summary>
        public class PriceChangeEventArgs : EventArgs {
            public double EntryPrice { get; set; }
            public double StopPrice { get; set; }
            public double TargetPrice { get; set; }
        }

        public class DirectionChangeEventArgs : EventArgs {
            public bool IsLong { get; set; }
        }
        /// <summary>
        /// Result of DetectChanges for one box. PriceChanged covers either edge moving.
        /// MoveDistance is the entry shift of a whole-box move and zero otherwise. CrossedEntry is
        /// set only when just the far edge was dragged past the old entry.
        /// </summary>
        internal class RectChange {
            public bool PriceChanged;
            public bool TimeChanged;
            public bool IsWholeRectMove;
            public double MoveDistance;
            public bool CrossedEntry;
        }

        /// <summary>
        /// Entry edge and far edge (stop or target) of one box.
        /// </summary>
        internal class RectPrices {
            public double Entry;
            public double Price;
        }

        /// <summary>
        /// Paired result of CalculateMovementPrices.
        /// </summary>
        internal class MovementPrices {
            public RectPrices SlPrices;
            public RectPrices TpPrices;
        }

        /// <summary>
        /// Helper created on each mouse-up, holding the owner and the two prefixed tags.
        /// DetectChanges and CalculateUpdatedPrices compute their results from the values passed
        /// in.
        /// </summary>
        internal class PositionState {
            private readonly Indicator owner;
            private readonly string slRectId;
            private readonly string tpRectId;

            public PositionState(Indicator owner, string slRectId, string tpRectId) {
                this.owner = owner;
                this.slRectId = slRectId;
                this.tpRectId = tpRectId;
            }

            /// <summary>
            /// Buy when the stop box's low is below the target box's high; false if either box is
            /// missing.
            /// </summary>
            private bool GetActualBuySetup() {
                Rectangle tpRect = owner.DrawObjects[tpRectId] as Rectangle;
                Rectangle slRect = owner.DrawObjects[slRectId] as Rectangle;
                
                if (tpRect != null && slRect != null) {
                    // Check if TP is above SL to determine buy/sell setup
                    double tpHigh = Math.Max(tpRect.StartAnchor.Price, tpRect.EndAnchor.Price);
                    double slLow = Math.Min(slRect.StartAnchor.Price, slRect.EndAnchor.Price);
                    
                    return slLow < tpHigh;
                }
                return false;
            }

            /// <summary>
            /// Maps the box's Start and End prices to entry and far edge using the cached layout
            /// for the old direction, then classifies the drag. Example: a buy stop box dragged
            /// whole from 100/98 to 101/99 moves both edges by 1 and keeps height 2, giving a whole
            /// move with MoveDistance 1. Dragging only the bottom from 98 to 97 gives a plain price
            /// change; dragging it to 102 also sets CrossedEntry.
            /// </summary>
            public RectChange DetectChanges(RectState oldState, RectState newState, bool wasBuySetup, bool isSlRect) {
                GetActualBuySetup();
                
                double oldEntry, oldPrice, newEntry, newPrice;
                
                // Calculate correct points based on rectangle type and setup direction
                if (isSlRect) {
                    // SL-Rect handling
                    if (wasBuySetup) {
                        // For buy setups, SL-Rect: top=entry, bottom=price
                        oldEntry = oldState.StartPrice;
                        oldPrice = oldState.EndPrice;
                        newEntry = newState.StartPrice;
                        newPrice = newState.EndPrice;
                    } else {
                        // For sell setups, SL-Rect: top=price, bottom=entry
                        oldEntry = oldState.EndPrice;     // Bottom now
                        oldPrice = oldState.StartPrice;   // Top now
                        newEntry = newState.EndPrice;     // Bottom now
                        newPrice = newState.StartPrice;   // Top now
                    }
                } else {
                    // TP-Rect handling
                    if (wasBuySetup) {
                        // For buy setups, TP-Rect: bottom=entry, top=price
                        oldEntry = oldState.EndPrice;
                        oldPrice = oldState.StartPrice;
                        newEntry = newState.EndPrice;
                        newPrice = newState.StartPrice;
                    } else {
                        // For sell setups, TP-Rect: top=entry, bottom=price
                        oldEntry = oldState.StartPrice;
                        oldPrice = oldState.EndPrice;
                        newEntry = newState.StartPrice;
                        newPrice = newState.EndPrice;
                    }
                }
                
                // Check general changes
                bool entryChanged = Math.Abs(newEntry - oldEntry) > 0.0000001;
                // Differences under 1e-7 count as unchanged, absorbing floating-point rounding in
                // anchor prices.
                bool priceChanged = Math.Abs(newPrice - oldPrice) > 0.0000001;
                bool timeChanged = !newState.StartTime.Equals(oldState.StartTime) || !newState.EndTime.Equals(oldState.EndTime);
                
                // Check if it's a whole rectangle move
                bool isWholeMove = entryChanged && priceChanged && 
                                    Math.Abs(Math.Abs(newEntry - newPrice) - Math.Abs(oldEntry - oldPrice)) < 0.0000001;
                
                // Detect if this rectangle crossed the entry line
                bool crossedEntry = false;
                
                // Only check if the top or bottom edge moved (not entry line)
                if (priceChanged && !entryChanged && !isWholeMove) {
                    // Cross detection depends on rectangle type and buy/sell setup
                    if (isSlRect) {
                        crossedEntry = wasBuySetup ? 
                            oldPrice < oldEntry && newPrice > oldEntry : // SL for buy setup crosses when edge passes entry
                            oldPrice > oldEntry && newPrice < oldEntry;  // SL for sell setup crosses when edge passes entry
                    } else {
                        crossedEntry = wasBuySetup ? 
                            oldPrice > oldEntry && newPrice < oldEntry : // TP for buy setup crosses when edge passes entry
                            oldPrice < oldEntry && newPrice > oldEntry;  // TP for sell setup crosses when edge passes entry
                    }
                }
                
                // PriceChanged includes entry-edge moves, so a drag of only the entry edge still
                // counts as a change in OnChartMouseUp.
                return new RectChange {
                    PriceChanged = priceChanged || entryChanged,
                    TimeChanged = timeChanged,
                    IsWholeRectMove = isWholeMove,
                    MoveDistance = isWholeMove ? (newEntry - oldEntry) : 0,
                    CrossedEntry = crossedEntry
                };
            }

            /// <summary>
            /// For a whole-box move, the moved box takes the current entry and edge; the other box
            /// shares that entry and shifts its far edge by moveDistance. Example: the stop box
            /// moved up by 1 with an old target of 104 gives a target of 105.
            /// </summary>
            public MovementPrices CalculateMovementPrices(bool isSlMove, double oldSlEntry, double oldSlPrice, double oldTpPrice, 
                                                      double currentSlEntry, double currentSlPrice, double moveDistance) {
                GetActualBuySetup();
                
                MovementPrices result;
                
                if (isSlMove) {
                    // SL-Rect is being moved - update both SL and TP entry points
                    result = new MovementPrices {
                        SlPrices = new RectPrices { 
                            Entry = currentSlEntry, 
                            Price = currentSlPrice 
                        },
                        TpPrices = new RectPrices { 
                            Entry = currentSlEntry,           // TP entry mirrors SL entry
                            Price = oldTpPrice + moveDistance  // TP price moves by same distance
                        }
                    };
                } else {
                    // TP-Rect is being moved - update both TP and SL entry points
                    result = new MovementPrices {
                        SlPrices = new RectPrices { 
                            Entry = currentSlEntry,           // SL entry mirrors TP entry
                            Price = oldSlPrice + moveDistance // SL price moves by same distance
                        },
                        TpPrices = new RectPrices { 
                            Entry = currentSlEntry,           // TP entry uses updated SL entry
                            Price = currentSlPrice            // Use the current TP price
                        }
                    };
                }
                
                return result;
            }

            /// <summary>
            /// Resolves one box after an edge drag that was neither a whole move nor a crossing.
            /// For the stop box: if its entry moved more than its far edge, it takes the new entry
            /// and keeps the old stop. Otherwise, if the target box's entry moved, it takes that
            /// entry and the old stop; otherwise it keeps the old entry and takes the new stop. The
            /// target box follows the same pattern, except that any stop-box entry movement sets
            /// the target box's entry to it first.
            /// </summary>
            public RectPrices CalculateUpdatedPrices(bool wasBuySetup, bool isSlRect, RectChange slChange, RectChange tpChange,
                                                  double oldSlEntry, double oldSlPrice, double oldTpEntry, double oldTpPrice,
                                                  double currentSlEntry, double currentSlPrice, double currentTpEntry, double currentTpPrice) {
                GetActualBuySetup();
                
                // Example: a buy with the stop-box entry dragged from 100 to 100.5 and stop 98.
                // For the stop box, 0.5 beats the stop's 0, giving 100.5/98. The target box sees
                // stop-entry movement above zero and takes entry 100.5 with its old target.
                var sizeChangesSl = Math.Abs(currentSlEntry - oldSlEntry);
                var sizeChangesTp = Math.Abs(currentTpEntry - oldTpEntry);
                
                RectPrices result;
                
                if (isSlRect) {
                    // Process SL rectangle movement
                    var sizeChanges = Math.Abs(currentSlPrice - oldSlPrice);
                    
                    // When swapping entry points (not stretching), adjust TP
                    if (sizeChangesSl > sizeChanges) {
                        result = new RectPrices {
                            Entry = currentSlEntry, 
                            Price = oldSlPrice  // Mirror the old SL point
                        };
                    }
                    // When stretching height, also adjust TP entry
                    else {
                        // Check if we're only moving height (TP entry unchanged) or stretching
                        if (sizeChangesTp > 0) {
                            result = new RectPrices {
                                Entry = currentTpEntry,
                                Price = oldSlPrice  // Mirror the other SL point
                            };
                        }
                        else {
                            // Just adjust the edge being moved
                            result = new RectPrices {
                                Entry = oldSlEntry,
                                Price = currentSlPrice // Preserve the current price
                            };
                        }
                    }
                } else {
                    // TP rectangle movement
                    var sizeChanges = Math.Abs(currentTpPrice - oldTpPrice);
                    
                    // When moving TP without stretching
                    if (sizeChangesSl > 0) {
                        result = new RectPrices {
                            Entry = currentSlEntry, 
                            Price = oldTpPrice  // Mirror the old TP point
                        };
                    }
                    // When stretching height
                    else {
                        // Check if we're only stretching height (SL entry unchanged) or moving
                        if (sizeChangesTp > sizeChanges) {
                            result = new RectPrices {
                                Entry = currentTpEntry,
                                Price = oldTpPrice  // Mirror the other TP point
                            };
                        }
                        else {
                            // Just adjust the edge being moved
                            result = new RectPrices {
                                Entry = oldTpEntry,
                                Price = currentTpPrice // Preserve the current price
                            };
                        }
                    }
                }
                
                return result;
            }
        }
    }
}

#region NinjaScript generated code. Neither change nor remove.

namespace NinjaTrader.NinjaScript.Strategies {
    public partial class Strategy {
        /// <summary>
        /// Lets a strategy obtain a cached PositionTool keyed by these parameter values; settings
        /// not passed here keep their SetDefaults values.
        /// </summary>
        public Indicators.PositionTool PositionTool(int fixedContracts, bool showPointsDistance, bool showTicksDistance, Indicators.TextSide textDisplaySide, bool showTradeLine, bool showTpMidline) {
            return CacheIndicator<Indicators.PositionTool>(new Indicators.PositionTool() { FixedContracts = fixedContracts, ShowPointsDistance = showPointsDistance, ShowTicksDistance = showTicksDistance, TextDisplaySide = textDisplaySide, ShowTradeLine = showTradeLine, ShowTpMidline = showTpMidline });
        }
    }
}

#endregion
