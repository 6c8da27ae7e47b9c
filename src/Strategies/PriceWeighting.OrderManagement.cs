/*
 * Manual order entry and an on-chart control panel for a strategy whose other parts supply the
 * settings, fields and further panels. CreateUI queues the panel build on the chart's WPF
 * dispatcher and wires its buttons to click handlers; the entry handlers size a stop loss from an
 * account-risk percentage before submitting a market entry. UpdateButtonVisibility and
 * UpdateRiskDisplay refresh the panel from position state. OnExecutionUpdate seeds per-position
 * state (entry, stop, target, identifier) on the first fill, and CheckForNewPattern moves an
 * editable target line to new swing extremes. Most UI work goes through Dispatcher.InvokeAsync, so
 * it runs later on the chart thread, not inside the calling strategy event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

//The namespace for your strategy can be anything you like, but it cannot be blank or you will not be able to access your strategy. This can help organize all your strategies if you write many.
namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class PriceWeighting : Strategy
    {
		#region Custom Methods

		/// <summary>
		/// Looks for a three-bar swing that pushes the target further in the trade's direction.
		/// Example for a long: highs of 10, 12 and 11 on bars 3, 2 and 1 with previousTargetPrice
		/// 11.5 make 12 the new target.
		/// </summary>
		private void CheckForNewPattern()
        {
            // The test reads back to index 3, so at least four bars must exist.
            if (CurrentBar < 3) return;
            
            bool isNewPattern = false;

            if (isLong)
            {
                // Bar two back must be a local peak confirmed by the bar after it, and it must
                // exceed the previous target so the target only ratchets upward.
                if (High[3] < High[2] &&
                    High[2] >  High[1] &&
                    High[2] > previousTargetPrice)
                {
                    newTargetPrice = High[2];
                    isNewPattern = true;
                }
            }
            else
            {
                // Mirror test for shorts: a local trough below the previous target, so the target
                // only ratchets downward.
                if (Low[3] > Low[2] &&
                    Low[2] < Low[1] &&
                    Low[2] < previousTargetPrice)
                {
                    newTargetPrice = Low[2];
                    isNewPattern = true;
                }
            }

            if (isNewPattern)
            {
                // A match ends the wait for a pattern and switches to checking price against the
                // new target.
                waitingForPattern = false;
                checkingPrice = true;
                // Drawing with the fixed TARGET_LINE_ID tag replaces any earlier target line
                // rather than adding a second one.
                Draw.HorizontalLine(this, TARGET_LINE_ID, newTargetPrice, Brushes.Orange);
                // The line is unlocked and made to accept input so the user can drag it on the
                // chart.
                if (DrawObjects[TARGET_LINE_ID] is HorizontalLine line)
                {
                    line.IsLocked = false;
                    line.IgnoresUserInput = false;
                }
            }
        }

/// <summary>
/// All controls are created inside InvokeAsync because WPF elements must be built on the chart's UI
/// thread; the button fields stay null until this queued work has run.
/// </summary>
private void CreateUI()

{
    ChartControl.Dispatcher.InvokeAsync(() =>
    {
        // Create and configure the floating panel
        floatingPanel = new FloatingPanel(ChartControl);
        
        // Set panel position from restored values
        floatingPanel.SetPosition(restoredLeft, restoredTop);
        
        // Set panel colors
        floatingPanel.Title = "Price Weighting | " + PW_VERSION;
        floatingPanel.TitleBackground = Brushes.CornflowerBlue;
        floatingPanel.TitleForeground = Brushes.White;

        // Create main content container
        var mainPanel = new StackPanel
        {
            Margin = new Thickness(10),
            Background = Brushes.WhiteSmoke
        };

        // Create buttons panel (for buy/sell buttons)
        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0,0,0,5)
        };

        // Create Sell button
        sellButton = new Button
        {
            Content = "SELL",
            Width = 102,
            Height = 30,
            Background = BearColor,
            Foreground = Brushes.White,
            Margin = new Thickness(0,0,6,0),
            FontWeight = FontWeights.Bold
        };
        // Each button is bound to its handler once here; the handlers read strategy state at click
        // time.
        sellButton.Click += OnSellButtonClick;

        // Create Buy button
        buyButton = new Button
        {
            Content = "BUY",
            Width = 102,
            Height = 30,
            Background = BullColor,
            Foreground = Brushes.White,
            Margin = new Thickness(0),
            FontWeight = FontWeights.Bold
        };
        buyButton.Click += OnBuyButtonClick;

        // Create position management panel
        var positionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0,0,0,5)
        };

        // Style constants
        const double buttonWidth = 51;  // (102 - 6) / 2 for partial buttons
        const double closeWidth = 98;   // Wider for the centered close button
        const double buttonMargin = 6;

        // Create position management buttons with exact widths
        positionDecrementButton = new Button
        {
            Content = "-1",
            Width = buttonWidth,
            MinWidth = buttonWidth,        // Enforce minimum width
            MaxWidth = buttonWidth,        // Enforce maximum width
            Height = 30,
            Background = Brushes.DodgerBlue,
            Foreground = Brushes.White,
            Margin = new Thickness(0,0,buttonMargin,0),
            FontWeight = FontWeights.Bold,
            Visibility = Visibility.Collapsed,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // The three position-management buttons start collapsed and are shown by
        // UpdateButtonVisibility once a position exists.
        positionDecrementButton.Click += OnPositionDecrementButtonClick;

        closeButton = new Button
        {
            Content = "CLOSE",
            Width = closeWidth,
            MaxWidth = closeWidth,         // Add max width constraint
            // No margins on close button - it sits between the others
            Height = 30,
            Background = Brushes.Orange,
            Foreground = Brushes.White,
            Margin = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Visibility = Visibility.Collapsed,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        closeButton.Click += OnCloseButtonClick;

        positionIncrementButton = new Button
        {
            Content = "+1",
            Width = buttonWidth,
            MinWidth = buttonWidth,        // Enforce minimum width
            MaxWidth = buttonWidth,        // Enforce maximum width
            Height = 30,
            Background = Brushes.DodgerBlue,
            Foreground = Brushes.White,
            Margin = new Thickness(buttonMargin,0,0,0),
            FontWeight = FontWeights.Bold,
            Visibility = Visibility.Collapsed,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        positionIncrementButton.Click += OnPositionIncrementButtonClick;

        // Create risk panel
        var riskPanel = new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0,5,0,0),
            Padding = new Thickness(5),
            Background = Brushes.White
        };

        // riskText is the only child here; UpdateRiskDisplay rewrites its text.
        var riskStack = new StackPanel();

        // Risk display text
        riskText = new TextBlock
        {
            Foreground = Brushes.DarkGray,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold
        };

        riskStack.Children.Add(riskText);

        riskPanel.Child = riskStack;

        // Create lock button
        lockButton = new Button
        {
            Content = (isLocked ? "🔒" : "🔓") + " LOCK OUT " + (isLocked ? "(locked)" : "(unlocked)"),
            Width = 210,
            Height = 30,
            Background = Brushes.LightGray,
            Foreground = Brushes.Black,
            Margin = new Thickness(0,5,0,0),
            FontWeight = FontWeights.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // The initial caption reflects isLocked at build time; UpdateLockButtonState at the end
        // refreshes it after the panel is on the chart.
        lockButton.Click += OnLockButtonClick;

        // Add buttons to their panels
        buttonsPanel.Children.Add(sellButton);
        buttonsPanel.Children.Add(buyButton);
        positionPanel.Children.Add(positionDecrementButton);
        positionPanel.Children.Add(closeButton);
        positionPanel.Children.Add(positionIncrementButton);

        // Add panels to main container
        mainPanel.Children.Add(buttonsPanel);
        // Child order sets the vertical layout: entry row, position row, risk box, then the lock
        // button.
        mainPanel.Children.Add(positionPanel);
        mainPanel.Children.Add(riskPanel);
		mainPanel.Children.Add(lockButton);

        // Add the content to the floating panel
        floatingPanel.AddContent(mainPanel, true);

        // Create the expanders
        CreateOptionsPanel();
        // CreateOptionsPanel must run first because it is what fills optionsExpander before it is
        // added.
        floatingPanel.AddContent(optionsExpander, false);
				
		// The position-tool panel is created only when the tool is available, and unlike the other
		// expanders it is not passed to AddContent here.
		if (ptAvailable)
			CreatePositionToolPanel();

        CreatePriceWeightingPanel();
        // Same build-then-add order as the options expander.
        floatingPanel.AddContent(priceWeightingExpander, false);

        // The targets panel is built here without an AddContent call in this method.
        CreateTargetsPanel();

        // Add the floating panel to the chart
        UserControlCollection.Add(floatingPanel);
        // Called last, after the panel has been added to UserControlCollection.
        UpdateLockButtonState();
    });
}

/// <summary>
/// Builds the narrow arrow button used beside numeric inputs; the hover handlers swap between two
/// light grays, and the click handler calls the supplied parameterless action.
/// </summary>
private Button CreateIncrementDecrementButton(string content, Action onClick)
{
    var button = new Button
    {
        Content = content,
        Height = 20,
        Width = 12,
        MinWidth = 12,
        MaxWidth = 12,
        Padding = new Thickness(0),
        FontSize = 14,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
        BorderBrush = Brushes.Transparent,
        BorderThickness = new Thickness(1),
        Foreground = Brushes.Black
    };
    
    button.Click += (s,e) => onClick();
    button.MouseEnter += (s,e) => 
        button.Background = new SolidColorBrush(Color.FromRgb(230, 230, 230));
    button.MouseLeave += (s,e) => 
        button.Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
    
    return button;
}

/// <summary>
/// Lays out ◀, the text box, ▶ and the label in that order in the container. The arrows step by one
/// and accept the result only inside minValue to getMaxValue(); the maximum is evaluated on each
/// click, so a changing limit is honored. Example: min 1, max 3 and text "3": ▶ gives 4, which is
/// rejected and leaves the text unchanged.
/// </summary>
internal void CreateIntegerInput(StackPanel container, TextBox textBox, string labelText, int initialValue, int minValue, Func<int> getMaxValue, Action<int> onValueChanged)
{
    textBox.Width = 50;
    textBox.Height = 20;
    textBox.Text = initialValue.ToString();
    textBox.VerticalContentAlignment = VerticalAlignment.Center;
    textBox.Margin = new Thickness(2, 0, 1, 0);
    // Configures the caller's TextBox in place, so the same instance is what the caller later
    // reads.
    AddNumericValidation(textBox);
    
    var label = new TextBlock
    {
        Text = labelText,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0)
    };
                
    var minusButton = CreateIncrementDecrementButton("◀", () =>
    {
        if (int.TryParse(textBox.Text, out int value))
        {
            var newValue = value - 1;
            // Text that does not parse as an integer makes the arrow do nothing.
            if (newValue >= minValue && newValue <= getMaxValue())
            {
                // Setting Text raises TextChanged synchronously, which already calls
                // onValueChanged with this value; the next line then calls it a second time with
                // the same number.
                textBox.Text = newValue.ToString();
                onValueChanged(newValue);
            }
        }
    });
    
    var plusButton = CreateIncrementDecrementButton("▶", () =>
    {
        if (int.TryParse(textBox.Text, out int value))
        {
            var newValue = value + 1;
            if (newValue >= minValue && newValue <= getMaxValue())
            {
                textBox.Text = newValue.ToString();
                onValueChanged(newValue);
            }
        }
    });

    // Handle text changes
    string lastText = initialValue.ToString();
    // Typed values are forwarded as parsed, without the min/max check the arrows apply; unparsable
    // text such as an empty box is ignored, and lastText stops repeated notifications for
    // unchanged text.
    textBox.TextChanged += (s, e) =>
    {
        if (textBox.Text != lastText)
        {
            lastText = textBox.Text;
            if (int.TryParse(textBox.Text, out int value))
            {
                onValueChanged(value);
            }
        }
    };
                
    container.Children.Add(minusButton);
    container.Children.Add(textBox);
    container.Children.Add(plusButton);
    container.Children.Add(label);
}

/// <summary>
/// Switches the panel between entry mode when flat and management mode when in a position, and
/// recolors buttons to match.
/// </summary>
private void UpdateButtonVisibility()
{
    ChartControl.Dispatcher.InvokeAsync(() =>
    {
        if (Position.MarketPosition == MarketPosition.Flat)
        {
            // Show trade entry buttons
            buyButton.Visibility = Visibility.Visible;
            sellButton.Visibility = Visibility.Visible;
            closeButton.Visibility = Visibility.Collapsed;
            positionDecrementButton.Visibility = Visibility.Collapsed;
            positionIncrementButton.Visibility = Visibility.Collapsed;
			lockButton.Visibility = Visibility.Visible;  // Show lock button only when flat
            buyButton.IsEnabled = !isLocked;  // Disable when locked
            sellButton.IsEnabled = !isLocked;  // Disable when locked
            
            // Locked entry buttons are also grayed so the disabled state is visible, not only
            // unclickable.
            if (isLocked)
            {
                buyButton.Background = Brushes.LightGray;
                sellButton.Background = Brushes.LightGray;
                buyButton.Foreground = Brushes.DarkGray;
                sellButton.Foreground = Brushes.DarkGray;
            }
            else
            {
                buyButton.Background = BullColor;
                sellButton.Background = BearColor;
                buyButton.Foreground = Brushes.White;
                sellButton.Foreground = Brushes.White;
            }
            // Risk inputs are enabled in both branches.
            riskInput.IsEnabled = true;
            riskQuarterButton.IsEnabled = true;
            riskHalfButton.IsEnabled = true;
            riskOneButton.IsEnabled = true;
        }
        else
        {
            // Show position management buttons
            buyButton.Visibility = Visibility.Collapsed;
            sellButton.Visibility = Visibility.Collapsed;
            closeButton.Visibility = Visibility.Visible;
            positionDecrementButton.Visibility = Visibility.Visible;
            positionIncrementButton.Visibility = Visibility.Visible;
			lockButton.Visibility = Visibility.Collapsed;  // Hide lock button when in position
            
            // Determine if decrement/increment actions are allowed
            bool canDecrement = Position.Quantity > Contracts;
            bool canIncrement = (Position.Quantity + Contracts) <= EntriesPerDirection;
			
            positionDecrementButton.IsEnabled = canDecrement;
            positionIncrementButton.IsEnabled = canIncrement;
			
            // Update button content to show configured lot sizes
            positionDecrementButton.Content = $"-{Contracts}";
            positionIncrementButton.Content = $"+{Contracts}";
            
            // Colors follow the order side: adding to a long buys (bull color) and reducing sells
            // (bear color); for shorts the two are swapped.
            if (Position.MarketPosition == MarketPosition.Long)
            {
                positionIncrementButton.Background = canIncrement ? BullColor : Brushes.LightGray;
                positionIncrementButton.Foreground = canIncrement ? Brushes.White : Brushes.DarkGray;
                positionDecrementButton.Background = canDecrement ? BearColor : Brushes.LightGray;
                positionDecrementButton.Foreground = canDecrement ? Brushes.White : Brushes.DarkGray;
            }
            else if (Position.MarketPosition == MarketPosition.Short)
            {
                positionIncrementButton.Background = canIncrement ? BearColor : Brushes.LightGray;
                positionIncrementButton.Foreground = canIncrement ? Brushes.White : Brushes.DarkGray;
                positionDecrementButton.Background = canDecrement ? BullColor : Brushes.LightGray;
                positionDecrementButton.Foreground = canDecrement ? Brushes.White : Brushes.DarkGray;
            }
			
            riskInput.IsEnabled = true;
            riskQuarterButton.IsEnabled = true;
            riskHalfButton.IsEnabled = true;
            riskOneButton.IsEnabled = true;
        }
    });
}

        /// <summary>
        /// Removes the panel from the chart and clears the control references; the floatingPanel
        /// check makes a repeated call do nothing.
        /// </summary>
        private void RemoveUI()
        {
            ChartControl.Dispatcher.InvokeAsync(() =>
            {
                if (floatingPanel != null)
                {
                    UserControlCollection.Remove(floatingPanel);
                    floatingPanel = null;
                    buyButton = null;
                    sellButton = null;
                    closeButton = null;
                    positionIncrementButton = null;
                    positionDecrementButton = null;
                    accountText = null;
                    riskText = null;
					riskQuarterButton = null;
					riskHalfButton = null;
					riskOneButton = null;
					beRRInput = null;
					beRRLabel = null;
					enableBERRCheckbox = null;
                    targetRRInput = null;
                    targetRRLabel = null;
					trailCheckbox = null;
					ptFollowModeCheckbox = null;
					ptRRInput = null;
					ptOffsetInput = null;
					ptWidthInput = null;
                }
            });
        }

        /// <summary>
        /// Entry runs only when unlocked, flat, and with TP1 contracts not above the total when TP1
        /// is used.
        /// </summary>
        private void OnBuyButtonClick(object sender, RoutedEventArgs e)
        {
            if (isLocked) return;
            Print("\n=== Starting Buy Order ===");
            Print($"Account: {Account?.Name}, Risk %: {RiskPercent}");
            
            if (Position.MarketPosition != MarketPosition.Flat)
            {
                DrawMessage("Close existing position first");
                return;
            }
            
            // Check TP1 contracts against total contracts
            if (TP1RR > 0 && TP1Contracts > Contracts)
            {
                DrawMessage("TP1 contracts cannot exceed total contracts");
                Print("Invalid TP1 Contracts");
                return;
            }

            // Example: cash 50,000 and RiskPercent 1 give 500 at risk; a tick value of 12.5 with
            // Contracts 2 gives 500 / 25 = 20 ticks.
            double stopTicks = CalculateStopLossTicks();
            Print($"Stop Loss Calculation:");
            Print($"  Account Value: {Account?.Get(AccountItem.CashValue, Currency.UsDollar)}");
            Print($"  Risk Amount: {(RiskPercent / 100.0) * Account?.Get(AccountItem.CashValue, Currency.UsDollar)}");
            Print($"  Tick Value: {TickSize * Instrument.MasterInstrument.PointValue}");
            Print($"  Calculated Stop Ticks: {stopTicks}");

            // SetStopLoss is called before the entry so the stop applies to the order submitted on
            // the next line.
            SetStopLoss(CalculationMode.Ticks, stopTicks);

            // Enter position with total contracts
            Print($"Entering Long Position: {Contracts} contracts");
            EnterLong(Contracts);
        }
        
        /// <summary>
        /// Mirror of OnBuyButtonClick with a short entry; guards and stop sizing are identical.
        /// </summary>
        private void OnSellButtonClick(object sender, RoutedEventArgs e)
        {
            if (isLocked) return;
            Print("\n=== Starting Sell Order ===");
            Print($"Account: {Account?.Name}, Risk %: {RiskPercent}");
            
            if (Position.MarketPosition != MarketPosition.Flat)
            {
                DrawMessage("Close existing position first");
                return;
            }
            
            // Check TP1 contracts against total contracts
            if (TP1RR > 0 && TP1Contracts > Contracts)
            {
                DrawMessage("TP1 contracts cannot exceed total contracts");
                Print("Invalid TP1 Contracts");
                return;
            }

            double stopTicks = CalculateStopLossTicks();
            Print($"Stop Loss Calculation:");
            Print($"  Account Value: {Account?.Get(AccountItem.CashValue, Currency.UsDollar)}");
            Print($"  Risk Amount: {(RiskPercent / 100.0) * Account?.Get(AccountItem.CashValue, Currency.UsDollar)}");
            Print($"  Tick Value: {TickSize * Instrument.MasterInstrument.PointValue}");
            Print($"  Calculated Stop Ticks: {stopTicks}");

            SetStopLoss(CalculationMode.Ticks, stopTicks);

            // Enter position with total contracts
            Print($"Entering Short Position: {Contracts} contracts");
            EnterShort(Contracts);
        }
        
        /// <summary>
        /// Nothing happens when flat; ExitLong and ExitShort with no quantity exit the whole
        /// position on that side.
        /// </summary>
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {  
			if (Position.MarketPosition == MarketPosition.Flat) 
				return;

			if (Position.MarketPosition == MarketPosition.Long)
			{
				ExitLong();
			}
			else if (Position.MarketPosition == MarketPosition.Short)
			{
				ExitShort();
			}
        }
        
        private void DrawMessage(string message)
        {
            // The fixed "Message" tag makes a new message replace any message still showing.
            Draw.TextFixed(this, "Message", message, TextPosition.BottomRight, 
                Brushes.Red, textFont, Brushes.Transparent, Brushes.Transparent, 80);
            
            // The delay runs asynchronously on the dispatcher, so the caller is not blocked for
            // the two seconds.
            ChartControl.Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(2000);
                RemoveDrawObject("Message");
            });
        }

        /// <summary>
        /// Converts the risk budget into a whole number of ticks: cash value times RiskPercent /
        /// 100, divided by the dollar value of one tick across all contracts. With no account it
        /// returns 0.
        /// </summary>
        private double CalculateStopLossTicks()
        {
            if (Account == null) return 0;

            double accountValue = Account.Get(AccountItem.CashValue, Currency.UsDollar);
            double riskAmount = (RiskPercent / 100.0) * accountValue;
            // While a position is active the live quantity is used, so the stop distance shrinks
            // as the position grows.
            int quantityToUse = hasActivePosition ? Position.Quantity : Contracts;
            double tickValue = TickSize * Instrument.MasterInstrument.PointValue;
            // Math.Round uses banker's rounding by default, so an exact .5 goes to the even tick
            // count.
            return Math.Round(riskAmount / (tickValue * quantityToUse));
        }

        /// <summary>
        /// Shows contracts, stop ticks and the percent actually at risk; in a position the percent
        /// is recomputed from the rounded ticks, so it can differ from RiskPercent.
        /// </summary>
        private void UpdateRiskDisplay()
        {
            if (ChartControl == null || Account == null) return;
            
            // Use lambda to properly capture required variables
            ChartControl.Dispatcher.InvokeAsync(() => {
                double stopTicks = CalculateStopLossTicks();
                
                if (hasActivePosition && Position != null)
                {
                    double tickValue = TickSize * Instrument.MasterInstrument.PointValue;
                    // Example: 500 at risk with 3 contracts at 12.5 per tick gives 13.33, rounded
                    // to 13 ticks; 13 * 12.5 * 3 = 487.5, shown as 0.98% of 50,000 instead of
                    // 1.00%.
                    double riskAmount = stopTicks * tickValue * Position.Quantity;
                    double accountValue = Account.Get(AccountItem.CashValue, Currency.UsDollar);
                    
                    double riskPercent = (riskAmount / accountValue) * 100;
                    riskText.Text = $"{Position.Quantity} C @ {stopTicks:0.0} ticks ({riskPercent:0.00}%)";
                }
                else
                {
                    riskText.Text = $"{Contracts} C @ {stopTicks:0.0} ticks ({RiskPercent:0.00}%)";
                }
            });
        }
        

		/// <summary>
		/// Runs for every execution, but the setup block runs only while currentPositionId is
		/// empty, so only the first fill of a position seeds entry, stop, target and controls.
		/// Later fills go straight to UpdateButtonVisibility.
		/// </summary>
		protected override void OnExecutionUpdate(Execution execution, string executionId, 
			double price, int quantity, MarketPosition marketPosition, string orderId, DateTime time)
		{
			Print("OnExecutionUpdate called with account " + execution.Account.Name);
			
			try
			{
				if (string.IsNullOrEmpty(currentPositionId))
				{						
					Print("Initializing new position:");
					Print($"  Entry Price: {Position.AveragePrice}");
					Print($"  Is Long: {marketPosition == MarketPosition.Long}");
					Print($"  SL Distance: {CalculateStopLossTicks() * TickSize}");
					
					// Core position values
					entryPrice = Position.AveragePrice;
					isLong = marketPosition == MarketPosition.Long;
					// Stop distance in price terms is the risk-based tick count times TickSize,
					// the same sizing the entry handlers used for the stop order.
					slDistance = CalculateStopLossTicks() * TickSize;
					positionStartTime = Time[0];
					ptShowingClosedPosition = false;

					// Example for a long: entry 100, slDistance 5 and ptRiskReward 2 give a stop
					// at 95 and a target at 110; a short mirrors these to 105 and 90.
					originalStopPrice = isLong ? 
						entryPrice - slDistance : 
						entryPrice + slDistance;
						
					originalTargetPrice = isLong ? 
						entryPrice + (slDistance * ptRiskReward) : 
						entryPrice - (slDistance * ptRiskReward);
					
					originalContracts = Position.Quantity;
					
					// Generate new position ID
					currentPositionId = $"{Instrument}_{marketPosition}_{Position.AveragePrice}";
					Print($"  Initialized position: {currentPositionId}");
					
					// Local state variables
					hasActivePosition = true;
					tp1Hit = false;
					tp1Price = 0;
					tp2Price = 0;

					// Update controls
					ChartControl.Dispatcher.InvokeAsync(() =>
					{
						// TP1 controls validation
						bool tp1Valid = IsValidTPPrice(TP1RR);
						tp1EnabledCheckbox.IsEnabled = tp1Valid;
						tp1EnabledCheckbox.IsChecked = tp1Valid && TP1RR > 0;
						tp1RRInput.Foreground = tp1Valid ? Brushes.Black : Brushes.Red;
						
						// TP2 controls validation
						bool tp2Valid = IsValidTPPrice(TP2RR);
						// TP2 needs contracts left after TP1; for example, Quantity 2 with
						// TP1Contracts 2 leaves TP2 disabled and unchecked.
						bool hasTP2Contracts = Position.Quantity > TP1Contracts;
						tp2EnabledCheckbox.IsEnabled = tp2Valid && hasTP2Contracts;
						tp2EnabledCheckbox.IsChecked = tp2Valid && TP2RR > 0 && hasTP2Contracts;
						tp2RRInput.Foreground = tp2Valid ? Brushes.Black : Brushes.Red;
						
						UpdateTPLines();
					});

					if (ptAvailable && ptool != null)
					{
						// The position tool's follow mode is kept in storedFollowMode (true if the
						// tool was not displayed) and switched off while the position is open.
						storedFollowMode = ptWasDisplayed ? ptFollowMode : true;
						ptFollowMode = false;
						ptDisplayEnabled = true;
						ptLongSetup = isLong; 
						
						ChartControl.Dispatcher.InvokeAsync(() =>
						{
							DisablePTControls();
							UpdatePTButtonsForPosition();
						});

						CreatePositionPTDisplay();
					}

					// Handle EnableTrail
					if (EnableTrail && TargetRR > 0)
					{
						double trailPoints = slDistance * TargetRR;
						double targetPrice = isLong ? entryPrice + trailPoints : entryPrice - trailPoints;
						bool shouldEnableTrail = isLong ? Close[0] < targetPrice : Close[0] > targetPrice;
						
						if (shouldEnableTrail)
						{
							Draw.HorizontalLine(this, TARGET_LINE_ID, targetPrice, Brushes.Orange);
							if (DrawObjects[TARGET_LINE_ID] is HorizontalLine line)
							{
								line.IsLocked = false;
								line.IgnoresUserInput = false;
							}
						}
						else
						{
							ChartControl.Dispatcher.InvokeAsync(() =>
							{
								// EnableTrail changes inside the queued lambda, so code running
								// right after this method still sees the old value.
								EnableTrail = false;
								if (trailCheckbox != null)
								{
									trailCheckbox.IsChecked = false;
								}
								if (targetRRLabel != null)
								{
									targetRRLabel.Foreground = Brushes.Red;
								}
							});
						}
					}
				}
				
				// Runs for every execution, so the +/- buttons track quantity changes from later
				// fills as well.
				UpdateButtonVisibility();
			}
			catch (Exception ex)
			{
				// Exceptions are printed and not rethrown, so a failure partway through leaves
				// whatever state was set before it.
				Print("Error in OnExecutionUpdate: " + ex.Message);
			}
		}
		#endregion
    }
}
