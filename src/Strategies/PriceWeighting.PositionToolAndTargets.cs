/*
 * Draws a position tool and a set of account-based target lines on the chart, and builds the panel
 * that controls them. The long button handler switches between a live view of an open position,
 * drawn by CreatePositionPTDisplay from the real entry price, and a preview drawn by
 * UpdatePTDisplay from the current ask. Both views share the flags ptDisplayEnabled, ptLongSetup,
 * hasActivePosition and ptShowingClosedPosition. UpdateTargetLines turns money amounts (daily
 * goal, daily loss, drawdown, breakeven, equity target) into price levels by dividing by point
 * value times quantity, then UpdateTargetLabels writes a distance label beside each line. The
 * targets panel writes its inputs into those properties and reruns UpdateTargetLines through the
 * chart dispatcher.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class PriceWeighting : Strategy
	{
		#region Button Handlers
		/// <summary>
		/// Chooses among four cases from the position and display flags. With an open position it
		/// only toggles the overlay. With no position it turns the long preview off if it is
		/// showing, or on otherwise. After any case that leaves the display off, it clears the
		/// locked target.
		/// </summary>
		private void OnPTLongButtonClick(object sender, RoutedEventArgs e)
        {
            // Case 1: Active position in long - toggle display
            if (hasActivePosition)
            {
                // While a short position is open this branch does nothing, so the button has no
                // effect on the display; the short button is the one kept enabled in that state.
                if (isLong)  // Already long
                {
                    // Toggle the current state
                    ptDisplayEnabled = !ptDisplayEnabled;
                    // ptWasDisplayed is kept equal to ptDisplayEnabled in each case of this
                    // handler.
                    ptWasDisplayed = ptDisplayEnabled;  // Track intended display state
                    
                    // Update UI
                    ptLongButton.Background = ptDisplayEnabled ? BullColor : Brushes.LightGray;
                    ptLongButton.Foreground = ptDisplayEnabled ? Brushes.White : Brushes.Black;
                    
                    // Create or clear drawings based on new state
                    if (ptDisplayEnabled)
                    {
                        // ptLongSetup and ptShowingClosedPosition are set first because
                        // CreatePositionPTDisplay returns early while ptShowingClosedPosition is
                        // true.
                        ptLongSetup = true;
                        ptShowingClosedPosition = false;
                        CreatePositionPTDisplay();
                        UpdateTargetLines();
                    }
                    else
                    {
                        // Turning the overlay off removes both the position tool drawings and the
                        // target lines, so no stale levels stay on the chart.
                        ptShowingClosedPosition = false;
                        if (ptool != null)
                        {
                            ptool.ClearDrawings();
                        }
                        RemoveTargetLines();
                    }
                    
                    // Ensure RR button is available
                    if (ptRRSelectButton != null)
                    {
                        // Target locking depends on the overlay being drawn, so the RR button is
                        // enabled only while the display is on.
                        ptRRSelectButton.IsEnabled = ptDisplayEnabled;
                    }
                }
            }
            // Case 2: No active position but showing closed position - turn OFF
            else if (ptShowingClosedPosition)
            {
                // A closed position is still on screen, so the click clears it and resets every
                // display flag rather than starting a new preview.
                ptDisplayEnabled = false;
                ptWasDisplayed = false;
                ptShowingClosedPosition = false;
                
                // Update UI
                ptLongButton.Background = Brushes.LightGray;
                ptLongButton.Foreground = Brushes.Black;
                
                // Clear display and targets
                if (ptool != null)
                {
                    ptool.ClearDrawings();
                }
                RemoveTargetLines();
                
                // Disable RR button
                if (ptRRSelectButton != null)
                {
                    ptRRSelectButton.IsEnabled = false;
                }
            }
            // Case 3: No active position and display is already long - turn OFF
            else if (ptDisplayEnabled && ptLongSetup)
            {
                // Turn off display
                ptDisplayEnabled = false;
                ptWasDisplayed = false;
                
                // Update UI
                ptLongButton.Background = Brushes.LightGray;
                ptLongButton.Foreground = Brushes.Black;
                
                // Clear display and targets
                if (ptool != null)
                {
                    ptool.ClearDrawings();
                }
                RemoveTargetLines();
                
                // Disable RR button
                if (ptRRSelectButton != null)
                {
                    ptRRSelectButton.IsEnabled = false;
                }
            }
            // Case 4: No active position and display is off or short - turn ON long
            else
            {
                // If something is already showing, reset it first
                if (ptDisplayEnabled && !ptLongSetup)
                {
                    // The preview is switching from short to long, so the short button is
                    // repainted as inactive; the flags below then move ownership of the display to
                    // the long side.
                    ptShortButton.Background = Brushes.LightGray;
                    ptShortButton.Foreground = Brushes.Black;
                }
                
                // Enable long position view
                ptDisplayEnabled = true;
                ptWasDisplayed = true;
                ptLongSetup = true;
                
                // Update button appearance
                ptLongButton.Background = BullColor;
                ptLongButton.Foreground = Brushes.White;
                
                // Restore follow mode
                ptFollowMode = storedFollowMode;  // Restore stored follow mode
                // Follow mode is restored from storedFollowMode, and the checkbox is updated to
                // match so the UI and the field agree.
                if (ptFollowModeCheckbox != null)
                {
                    ptFollowModeCheckbox.IsChecked = storedFollowMode;
                }
                
                // Create display and show targets
                UpdatePTDisplay();
                // UpdatePTDisplay draws the preview first; UpdateTargetLines then reads the same
                // ptLongSetup and ptDisplayEnabled values to place the targets.
                UpdateTargetLines();
                
                if (ptRRSelectButton != null)
                {
                    ptRRSelectButton.IsEnabled = ptDisplayEnabled;
                }
            }

            // Reset target status when display is turned off
            if (!ptDisplayEnabled)
            {
                // A locked target price of 0 is the "no lock" value that UpdatePTDisplay tests
                // for, so both fields are reset together.
                ptTargetLocked = false;
                ptLockedTargetPrice = 0;
                
                // Reset button
                ChartControl.Dispatcher.InvokeAsync(() =>
                {
                    if (ptRRSelectButton != null)
                    {
                        // The button content is reset on the chart dispatcher because WPF controls
                        // must be changed on their UI thread.
                        ptRRSelectButton.Content = "⌖";
                    }
                });
            }
        }

		/// <summary>
		/// Draws the hypothetical trade preview. Entry is the current ask, the stop sits a computed
		/// number of ticks away, and the target comes either from the risk/reward ratio or from a
		/// locked price. It does nothing when a live or closed position is being shown.
		/// </summary>
		private void UpdatePTDisplay()
		{
			// The preview is drawn only when the tool exists, is marked available and the display
			// is switched on.
			if (!ptAvailable || ptool == null || !ptDisplayEnabled)
				return;

			// Don't update if we're showing a position
			if (hasActivePosition || ptShowingClosedPosition)
            {
				// The position views are drawn by CreatePositionPTDisplay, so the preview must not
				// replace them.
				return;
            }

			try
			{
				// Clear any existing drawings
				ptool.ClearDrawings();
				
				// Drawings are already cleared at this point, so with no bars the tool is left
				// empty rather than showing old levels.
				if (Bars == null || CurrentBar < 0)
					return;

				// Update position tool settings
				ptool.FixedContracts = Contracts;
				// The tool is sized with the configured contract count and the account's cash
				// value in US dollars.
				ptool.AccountSize = Account.Get(AccountItem.CashValue, Currency.UsDollar);

				// Store target state
				bool wasLocked = ptTargetLocked;
				// The lock fields are copied here and written back after drawing, so they end the
				// call with the values they had on entry.
				double storedTargetPrice = ptLockedTargetPrice;

				// Calculate price levels
				double currentPrice = GetCurrentAsk();
				// Example: 8 stop ticks with TickSize 0.25 gives a stopDistance of 2.0 points; a
				// long at 5000 then stops at 4998, a short at 5002.
				double stopDistance = CalculateStopLossTicks() * TickSize;
				double stopPrice = ptLongSetup 
					? currentPrice - stopDistance 
					: currentPrice + stopDistance;

				// Handle target price and R/R calculation
				double targetPrice;
				// Example: ask 5000, stopDistance 2, locked target 5006 gives 6 / 2 = 3.00 as the
				// shown risk/reward. Without a lock and ptRiskReward 2, the long target would be
				// 5000 + 4 = 5004.
				if (ptTargetLocked && ptLockedTargetPrice != 0)
				{
					// Use locked target price and calculate R/R
					targetPrice = ptLockedTargetPrice;
					double targetDistance = Math.Abs(currentPrice - targetPrice);
					ptRiskReward = Math.Round(targetDistance / stopDistance, 2);
					
					// Update UI elements
					ChartControl.Dispatcher.InvokeAsync(() =>
					{
						if (ptRRInput != null)
							ptRRInput.Text = ptRiskReward.ToString("F2");
						if (ptRRSelectButton != null)
							ptRRSelectButton.Content = "🔒";
					});
				}
				else
				{
					// Use R/R ratio to calculate target
					targetPrice = ptLongSetup 
						? currentPrice + (stopDistance * ptRiskReward)
						: currentPrice - (stopDistance * ptRiskReward);
				}

				// Calculate time range for lines
				TimeSpan barDuration = Bars.GetTime(CurrentBar) - Bars.GetTime(CurrentBar - 1);
				DateTime currentBarTime = Bars.GetTime(CurrentBar);
				// Bar spacing is measured from the last two bars. Example: 5-minute bars, offset 2
				// and width 10 start the tool 10 minutes after the current bar and end it 50
				// minutes later.
				DateTime startTime = currentBarTime.AddMinutes(barDuration.TotalMinutes * ptOffsetBars);
				DateTime endTime = startTime.AddMinutes(barDuration.TotalMinutes * ptWidthBars);

				// Create the lines
				ptool.CreateDrawings(
					startTime,
					endTime,
					currentPrice,
					stopPrice,
					targetPrice,
					ptLongSetup
				);

				// Restore lock state
				ptTargetLocked = wasLocked;
				ptLockedTargetPrice = storedTargetPrice;
			}
			catch (Exception ex)
			{
				Print($"Error updating PT display: {ex.Message}");
			}
		}

		/// <summary>
		/// Greys out the follow-mode, offset and width controls; follow mode is also unchecked, so
		/// the checkbox does not show as active while disabled.
		/// </summary>
		private void DisablePTControls()
		{
			if (ptFollowModeCheckbox != null)
			{
				ptFollowModeCheckbox.IsEnabled = false;
				ptFollowModeCheckbox.IsChecked = false;
			}
			if (ptOffsetInput != null)
				ptOffsetInput.IsEnabled = false;
			if (ptWidthInput != null)
				ptWidthInput.IsEnabled = false;
		}

		/// <summary>
		/// Re-enables the same three controls, but leaves the follow-mode checkbox unchecked until
		/// something else sets it.
		/// </summary>
		private void EnablePTControls()
		{
			if (ptFollowModeCheckbox != null)
			{
				ptFollowModeCheckbox.IsEnabled = true;
			}
			if (ptOffsetInput != null)
				ptOffsetInput.IsEnabled = true;
			if (ptWidthInput != null)
				ptWidthInput.IsEnabled = true;
		}

		/// <summary>
		/// Draws the tool for the open position from its real entry price and quantity. The stop is
		/// slDistance away, in price units, and the target is slDistance times ptRiskReward beyond
		/// entry. It does nothing while a closed position is being shown.
		/// </summary>
		private void CreatePositionPTDisplay()
        {
            if (!ptAvailable || ptool == null || !hasActivePosition || ptShowingClosedPosition)
                return;

            try
            {
                // Clear existing drawings
                ptool.ClearDrawings();
                
                // Set position tool parameters
                ptool.FixedContracts = Position.Quantity;
                // Example: a long entered at 5000 with slDistance 3 and ptRiskReward 2 draws the
                // stop at 4997 and the target at 5006.
                ptool.AccountSize = Account.Get(AccountItem.CashValue, Currency.UsDollar);
                
                // Calculate prices based on actual position values
                double stopPrice = isLong 
                    ? entryPrice - slDistance  
                    : entryPrice + slDistance;
                    
                double targetPrice = isLong
                    ? entryPrice + (slDistance * ptRiskReward)  
                    : entryPrice - (slDistance * ptRiskReward);

                // Calculate time coordinates
                TimeSpan barDuration = Bars.GetTime(CurrentBar) - Bars.GetTime(CurrentBar - 1);
                // The tool starts at the recorded position start time, or at the current bar if
                // none is stored. ptEndTime is set once from ptWidthBars while it is still
                // DateTime.MinValue. After that it follows the current bar's time only once that
                // time passes start plus the width, so the box grows to cover a long-running
                // trade.
                DateTime startTime = positionStartTime ?? Time[0];
                
                // Calculate end time based on width
                if (ptEndTime == DateTime.MinValue)
                {
                    // When initially creating the display, initialize the end time based on ptWidthBars
                    ptEndTime = startTime.AddMinutes(barDuration.TotalMinutes * ptWidthBars);
                }
                else if (Time[0] > startTime.AddMinutes(barDuration.TotalMinutes * ptWidthBars))
                {
                    // Only extend beyond width if explicitly needed for full trade visualization
                    ptEndTime = Time[0];
                }

                // Create the PT using actual position prices
                ptool.CreateDrawings(
                    startTime,
                    ptEndTime,
                    entryPrice,  // Entry price
                    stopPrice,   // Actual stop price
                    targetPrice, // Actual target price
                    isLong       // Position direction
                );
            }
            catch (Exception ex)
            {
                Print($"Error creating position PT display: {ex.Message}");
            }
        }

		/// <summary>
		/// Repaints the long and short buttons to match position and display state. With an open
		/// position, only the button for the position's side is enabled. Without one, both are
		/// enabled and the active preview side is coloured.
		/// </summary>
		private void UpdatePTButtonsForPosition()
		{
			if (ptLongButton == null || ptShortButton == null)
				return;

			// Queued on the chart dispatcher so the button changes run on the WPF UI thread
			// whatever thread calls this method.
			ChartControl.Dispatcher.InvokeAsync(() =>
			{
				// Keep target lock button state
				if (ptRRSelectButton != null)
				{
					ptRRSelectButton.IsEnabled = ptDisplayEnabled;
				}

				if (hasActivePosition)
				{
					// When in position
					if (isLong)
					{
						// Disable short button completely
						ptShortButton.IsEnabled = false;
						ptShortButton.Background = Brushes.LightGray;
						ptShortButton.Foreground = Brushes.Black;

						// Handle long button - allow toggling but keep enabled
						ptLongButton.IsEnabled = true;
						ptLongButton.Background = ptDisplayEnabled ? BullColor : Brushes.LightGray;
						ptLongButton.Foreground = ptDisplayEnabled ? Brushes.White : Brushes.Black;
					}
					else
					{
						// Disable long button completely
						ptLongButton.IsEnabled = false;
						ptLongButton.Background = Brushes.LightGray;
						ptLongButton.Foreground = Brushes.Black;

						// Handle short button - allow toggling but keep enabled
						ptShortButton.IsEnabled = true;
						ptShortButton.Background = ptDisplayEnabled ? BearColor : Brushes.LightGray;
						ptShortButton.Foreground = ptDisplayEnabled ? Brushes.White : Brushes.Black;
					}
				}
				else
				{
					// No position - both buttons available
					ptLongButton.IsEnabled = true;
					// With no position, at most one button is coloured, chosen by ptLongSetup, and
					// both are grey when the display is off.
					ptShortButton.IsEnabled = true;
					
					// Set colors based on which one is active, or both off
					ptLongButton.Background = (ptDisplayEnabled && ptLongSetup) ? BullColor : Brushes.LightGray;
					ptLongButton.Foreground = (ptDisplayEnabled && ptLongSetup) ? Brushes.White : Brushes.Black;
					ptShortButton.Background = (ptDisplayEnabled && !ptLongSetup) ? BearColor : Brushes.LightGray;
					ptShortButton.Foreground = (ptDisplayEnabled && !ptLongSetup) ? Brushes.White : Brushes.Black;
				}

				// Always keep RR button state in sync
				ptRRSelectButton.IsEnabled = ptDisplayEnabled;
			});
		}

		/// <summary>
		/// Builds the collapsible "Targets" section: an enable checkbox and four numeric boxes
		/// (goal %, loss %, drawdown $, equity $). Each box writes its property on valid input and
		/// redraws the lines on the dispatcher. A value of 0 clears that line and its label.
		/// </summary>
		private void CreateTargetsPanel()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(10),
                Background = Brushes.WhiteSmoke
            };

            // Enable Targets checkbox at top
            enableTargetsCheckbox = new CheckBox
            {
                Content = "Enable Targets Display",
                IsChecked = EnableTargets,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Checking redraws only when there is something to measure from: an open position or
            // an enabled preview.
            enableTargetsCheckbox.Checked += (s, e) => 
            {
                EnableTargets = true;
                if (hasActivePosition || (ptAvailable && ptDisplayEnabled))
                {
                    UpdateTargetLines();
                }
            };
            enableTargetsCheckbox.Unchecked += (s, e) => 
            {
                EnableTargets = false;
                RemoveTargetLines();
            };
            panel.Children.Add(enableTargetsCheckbox);

            // Daily Goal
            var goalPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            goalInput = new TextBox 
            { 
                Width = 50, 
                Height = 20,
                Margin = new Thickness(0, 0, 10, 0),
                Text = DailyGoalPercent.ToString("F2"),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            
            // AddNumericValidation is attached to each of the four boxes before their change
            // handlers.
            AddNumericValidation(goalInput);
            
            goalInput.TextChanged += (s, e) => {
                double value;
                if (double.TryParse(goalInput.Text, out value))
                {
                    // Values above 0 but under 0.1, or over 100, are ignored; the previous
                    // DailyGoalPercent stays in force and the text is left as typed.
                    if (value >= 0.1 && value <= 100)
                    {
                        DailyGoalPercent = value;
                        ChartControl.Dispatcher.InvokeAsync(() => UpdateTargetLines());
                    }
                    else if (value == 0)
                    {
                        DailyGoalPercent = 0;
                        RemoveDrawObject(TARGET_GOAL_LINE);
                        RemoveDrawObject(TARGET_GOAL_TEXT);
                    }
                }
            };
            
            goalInput.LostFocus += (s, e) => {
                double value;
                if (double.TryParse(goalInput.Text, out value))
                {
                    // On leaving the box, any parseable text is rewritten with two decimals, e.g.
                    // "1.5" becomes "1.50".
                    goalInput.Text = value.ToString("F2");
                }
            };
            
            var goalLabel = new TextBlock { Text = "Daily Goal %", VerticalAlignment = VerticalAlignment.Center };
            goalPanel.Children.Add(goalInput);
            goalPanel.Children.Add(goalLabel);
            panel.Children.Add(goalPanel);

            // Daily Loss
            var lossPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            lossInput = new TextBox 
            { 
                Width = 50, 
                Height = 20,
                Margin = new Thickness(0, 0, 10, 0),
                Text = DailyLossPercent.ToString("F2"),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            
            AddNumericValidation(lossInput);
            
            lossInput.TextChanged += (s, e) => {
                double value;
                if (double.TryParse(lossInput.Text, out value))
                {
                    if (value == 0)
                    {
                        DailyLossPercent = 0;
                        RemoveDrawObject(TARGET_LOSS_LINE);
                        RemoveDrawObject(TARGET_LOSS_TEXT);
                    }
                    else if (value >= 0.1 && value <= 100)
                    {
                        DailyLossPercent = value;
                        // ValidateRiskPercent runs after a new loss percentage is stored, before
                        // the lines are redrawn.
                        ValidateRiskPercent();
                        ChartControl.Dispatcher.InvokeAsync(() => UpdateTargetLines());
                    }
                    else
                    {
                        // An out-of-range entry is replaced by the stored value, which fires
                        // TextChanged again with that in-range value.
                        lossInput.Text = DailyLossPercent.ToString();
                    }
                }
            };
            
            lossInput.LostFocus += (s, e) => {
                double value;
                if (double.TryParse(lossInput.Text, out value))
                {
                    lossInput.Text = value.ToString("F2");
                }
            };
            
            var lossLabel = new TextBlock { Text = "Daily Loss %", VerticalAlignment = VerticalAlignment.Center };
            lossPanel.Children.Add(lossInput);
            lossPanel.Children.Add(lossLabel);
            panel.Children.Add(lossPanel);

            // Drawdown Limit
            var ddPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            drawdownInput = new TextBox 
            { 
                Width = 70, 
                Height = 20,
                Margin = new Thickness(0, 0, 10, 0),
                Text = DrawdownLimit.ToString("F2"),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right
            };

            // Add numeric validation
            AddNumericValidation(drawdownInput);

            drawdownInput.TextChanged += (s, e) => {
                // An empty box is skipped, so clearing the text to type a new amount leaves the
                // current limit in place.
                if (string.IsNullOrEmpty(drawdownInput.Text))
                    return;
                
                double value;
                if (double.TryParse(drawdownInput.Text, out value))
                {
                    if (value == 0)
                    {
                        DrawdownLimit = 0;
                        RemoveDrawObject(TARGET_DD_LINE);
                        RemoveDrawObject(TARGET_DD_TEXT);
                    }
                    else if (value >= 100 && value <= 100000)
                    {
                        DrawdownLimit = value;
                        ChartControl.Dispatcher.InvokeAsync(() => UpdateTargetLines());
                    }
                    else
                    {
                        // Only reset text when not focused
                        if (!drawdownInput.IsFocused)
                        {
                            // The reset is skipped while the user is typing. Otherwise entering
                            // 500 would be overwritten at "5" or "50", since those are below the
                            // 100 minimum.
                            drawdownInput.Text = DrawdownLimit.ToString();
                        }
                    }
                }
            };

            drawdownInput.LostFocus += (s, e) => {
                double value;
                if (double.TryParse(drawdownInput.Text, out value))
                {
                    drawdownInput.Text = value.ToString("F2");
                }
            };
            
            var ddLabel = new TextBlock { Text = "Drawdown Limit $", VerticalAlignment = VerticalAlignment.Center };
            ddPanel.Children.Add(drawdownInput);
            ddPanel.Children.Add(ddLabel);
            panel.Children.Add(ddPanel);

			// Equity Target
			var equityPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
			equityTargetInput = new TextBox 
			{ 
				Width = 70, 
				Height = 20,
				Margin = new Thickness(0, 0, 10, 0),
				Text = EquityTarget.ToString("F2"),
				VerticalContentAlignment = VerticalAlignment.Center,
				HorizontalContentAlignment = HorizontalAlignment.Right
			};
			
			AddNumericValidation(equityTargetInput);
			
			equityTargetInput.TextChanged += (s, e) => {
				double value;
				if (double.TryParse(equityTargetInput.Text, out value))
				{
					// Any value from 0 to 1,000,000 is stored, and 0 is also passed to
					// UpdateTargetLines, which removes the equity line when EquityTarget is not
					// positive.
					if (value >= 0 && value <= 1000000)
					{
						EquityTarget = value;
						ChartControl.Dispatcher.InvokeAsync(() => UpdateTargetLines());
					}
				}
				else if(value == 0)
				{
					// When parsing fails, TryParse leaves value at 0, so this branch runs for text
					// that is not a number, such as an empty box, and clears the equity target.
					EquityTarget = 0;
					RemoveDrawObject(TARGET_EQUITY_LINE);
					RemoveDrawObject(TARGET_EQUITY_TEXT);
				}
			};
			
			equityTargetInput.LostFocus += (s, e) => {
				double value;
				if (double.TryParse(equityTargetInput.Text, out value))
				{
					equityTargetInput.Text = value.ToString("F2");
				}
			};
			
			var equityLabel = new TextBlock { Text = "Equity Target $", VerticalAlignment = VerticalAlignment.Center };
			equityPanel.Children.Add(equityTargetInput);
			equityPanel.Children.Add(equityLabel);
			panel.Children.Add(equityPanel);

            // Store references to all input controls
            var targetInputs = new List<TextBox>
            {
                goalInput, lossInput, drawdownInput, equityTargetInput
            };

            // Add checkbox event handlers for the inputs
            enableTargetsCheckbox.Checked += (s, e) => 
            {
                // These handlers also enable or disable the four inputs along with the
                // EnableTargets flag.
                EnableTargets = true;
                foreach (var input in targetInputs)
                {
                    input.IsEnabled = true;
                }
                if (hasActivePosition || (ptAvailable && ptDisplayEnabled))
                {
                    UpdateTargetLines();
                }
            };

            enableTargetsCheckbox.Unchecked += (s, e) => 
            {
                EnableTargets = false;
                foreach (var input in targetInputs)
                {
                    input.IsEnabled = false;
                }
                RemoveTargetLines();
            };

            // Set initial state
            foreach (var input in targetInputs)
            {
                // The inputs start enabled or disabled to match the saved EnableTargets setting.
                input.IsEnabled = EnableTargets;
            }

            // Create expander
			var expander = new Expander
			{
				Header = "Targets",
				IsExpanded = false,
				Background = Brushes.WhiteSmoke,
				Padding = new Thickness(0),
				Content = panel
			};

            // The expander starts collapsed and is added to the floating panel as the last step,
            // after all controls and handlers exist.
            floatingPanel.AddContent(expander, false);
        }

		/// <summary>
		/// Converts account money targets into chart prices measured from a base price. The base is
		/// the position's average price when in a trade, otherwise the current ask for the preview.
		/// Each target is its dollar amount divided by quantity times point value. Levels that are
		/// not set, or not needed, are removed, and if any step throws, all lines are removed.
		/// </summary>
		private void UpdateTargetLines()
        {
            // Lines are drawn only when targets are enabled and either a position is open or the
            // preview is available and switched on.
            if (!EnableTargets || (!hasActivePosition && (!ptAvailable || !ptDisplayEnabled)))
            {
                RemoveTargetLines();
                return;
            }

            try
            {
                // Realized P&L drives the goal, loss, breakeven and equity prices. Unrealized P&L
                // is used only for the drawdown and equity status flags.
                double currentPnl = Account.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar);
                double unrealizedPnl = Account.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar);
                double totalPnl = currentPnl + unrealizedPnl;
				
				bool isLong;
				double currentPrice;
				double contractMultiplier;

				// Get correct position direction, price and size
				if (hasActivePosition)
				{
					isLong = Position.MarketPosition == MarketPosition.Long;
					currentPrice = Position.AveragePrice;  // Use actual position average price
					// Example: 2 contracts of an instrument with point value 50 give a multiplier
					// of 100 dollars per point.
					contractMultiplier = Math.Abs(Position.Quantity) * Instrument.MasterInstrument.PointValue;
				}
				else
				{
					isLong = ptLongSetup;
					currentPrice = GetCurrentAsk();  // Use current market price for PT preview
					// With no position, the preview uses the configured Contracts count and the
					// side chosen by ptLongSetup.
					contractMultiplier = Contracts * Instrument.MasterInstrument.PointValue;
				}
				
				double accountSize = Account.Get(AccountItem.CashValue, Currency.UsDollar);
				
				// Calculate targets only if values are set
				double goalTargetPrice = 0;
				double lossTargetPrice = 0;
				double drawdownPrice = 0;
				double breakevenPrice = 0;
				double equityTargetPrice = 0;
				
				bool isAboveGoal = false;
				bool isBelowLoss = false;
				bool isBelowDrawdown = false;
				bool isAboveEquityTarget = false; 
				
				// Goal target - only if percentage is set
				if (DailyGoalPercent > 0)
				{
					// Example: account 50,000 and goal 1% give 500; with 200 already realized, 300
					// is still needed, which is 3 points at multiplier 100, so a long at 5000
					// targets 5003.
					double goalAmount = accountSize * (DailyGoalPercent / 100);
					double goalPnlNeeded = goalAmount - currentPnl;
					isAboveGoal = currentPnl >= goalAmount;
					double goalPriceChange = goalPnlNeeded / contractMultiplier;
					goalTargetPrice = isLong 
						? currentPrice + goalPriceChange 
						: currentPrice - goalPriceChange;
					Draw.HorizontalLine(this, TARGET_GOAL_LINE, goalTargetPrice, 
						DailyGoalColor, DashStyleHelper.Dash, 1);      
				}
				else
				{
					RemoveDrawObject(TARGET_GOAL_LINE);
					RemoveDrawObject(TARGET_GOAL_TEXT);
				}

				// Loss target - only if percentage is set
				if (DailyLossPercent > 0)
				{
					// Example: account 50,000 and loss 2% give 1,000; after a 200 realized loss,
					// 800 remains, which is 8 points at multiplier 100, so a long at 5000 puts the
					// line at 4992.
					double lossAmount = accountSize * (DailyLossPercent / 100);
					double lossPnlRemaining = lossAmount + currentPnl;
					isBelowLoss = currentPnl <= -lossAmount;
					double lossPriceChange = lossPnlRemaining / contractMultiplier;
					lossTargetPrice = isLong 
						? currentPrice - lossPriceChange 
						: currentPrice + lossPriceChange;
					Draw.HorizontalLine(this, TARGET_LOSS_LINE, lossTargetPrice, 
						DailyLossColor, DashStyleHelper.Dash, 1);
				}
				else
				{
					RemoveDrawObject(TARGET_LOSS_LINE);
					RemoveDrawObject(TARGET_LOSS_TEXT);
				}

				// Drawdown target - only if value is set
				if (DrawdownLimit > 0)
				{
					// The drawdown line ignores realized P&L: a 1,000 limit at multiplier 100 is
					// 10 points, so 4990 for a long at 5000. Its flag trips when unrealized loss
					// reaches the limit.
					double drawdownPriceChange = DrawdownLimit / contractMultiplier;
					drawdownPrice = isLong 
						? currentPrice - drawdownPriceChange 
						: currentPrice + drawdownPriceChange;
					isBelowDrawdown = unrealizedPnl <= -DrawdownLimit;
					Draw.HorizontalLine(this, TARGET_DD_LINE, drawdownPrice, 
						DrawdownLimitColor, DashStyleHelper.Dash, 2);
				}
				else
				{
					RemoveDrawObject(TARGET_DD_LINE);
					RemoveDrawObject(TARGET_DD_TEXT);
				}

				// Breakeven target
				if (currentPnl < -0.001)
				{
					// Drawn only after a realized loss. A 300 loss at multiplier 100 needs 3
					// points, so 5003 for a long at 5000, to get back to zero.
					double breakevenPriceChange = -currentPnl / contractMultiplier;
					breakevenPrice = isLong 
						? currentPrice + breakevenPriceChange 
						: currentPrice - breakevenPriceChange;
					Draw.HorizontalLine(this, TARGET_BE_LINE, breakevenPrice, 
						BreakevenLineColor, DashStyleHelper.Dash, 1);
				}
				else
				{
					RemoveDrawObject(TARGET_BE_LINE);
					RemoveDrawObject(TARGET_BE_TEXT);
				}

                // Equity target
                if (EquityTarget > 0)
                {
                    // Example: target equity 52,000 on a 50,000 account needs 2,000; with 500
                    // realized, 1,500 remains, which is 15 points, so 5015 for a long at 5000.
                    double equityTargetAmount = EquityTarget - accountSize;
                    double equityPriceChange = (equityTargetAmount - currentPnl) / contractMultiplier;
                    equityTargetPrice = isLong 
                        ? currentPrice + equityPriceChange 
                        : currentPrice - equityPriceChange;
                    // The status flag uses total P&L, unrealized included, while the line itself
                    // is placed from realized P&L only.
                    isAboveEquityTarget = totalPnl >= (EquityTarget - accountSize);
                    Draw.HorizontalLine(this, TARGET_EQUITY_LINE, equityTargetPrice,
                        EquityTargetColor, DashStyleHelper.Dash, 2);
                }
                else
                {
                    RemoveDrawObject(TARGET_EQUITY_LINE);
                    RemoveDrawObject(TARGET_EQUITY_TEXT);
                }

				// Update labels
				UpdateTargetLabels(goalTargetPrice, lossTargetPrice, drawdownPrice, breakevenPrice, equityTargetPrice,
                    isAboveGoal, isBelowLoss, isBelowDrawdown, isAboveEquityTarget);
            }
            catch (Exception ex)
            {
                Print($"Error in UpdateTargetLines: {ex.Message}");
                RemoveTargetLines();
            }
        }
		
		/// <summary>
		/// Writes a text label for each target line, placed 2 minutes after the current bar and 10
		/// ticks above the line. Each label gives the distance from the last close plus a
		/// description. The flags switch the colour to the bull or bear colour once a level has
		/// been reached.
		/// </summary>
		private void UpdateTargetLabels(double goalPrice, double lossPrice, double drawdownPrice, double breakevenPrice, double equityPrice,
			bool isAboveGoal, bool isBelowLoss, bool isBelowDrawdown, bool isAboveEquityTarget)
        {
            // Returns before the first two bars, the same minimum the line drawing needs for bar
            // spacing.
            if (CurrentBar < 1) return;

            DateTime labelTime = Bars.GetTime(CurrentBar).AddMinutes(2);

            if (DailyGoalPercent > 0)
            {
                // Distances are measured from Close[0], not from the base price used to place the
                // lines, so during a position they show how far the market currently is from each
                // level.
                string goalFullText = FormatTargetDistance(Close[0], goalPrice) +
                    $" | {DailyGoalPercent:F2}% Daily Goal";
                Draw.Text(this, TARGET_GOAL_TEXT, true, goalFullText, 
                    labelTime, goalPrice + (10 * TickSize), 0, 
                    isAboveGoal ? BullColor : DailyGoalColor, 
                    textFont, TextAlignment.Left, null, null, 1);
            }

            if (DailyLossPercent > 0)
            {
                string lossFullText = FormatTargetDistance(Close[0], lossPrice) +
                    $" | {DailyLossPercent:F2}% Max Daily Loss";
                Draw.Text(this, TARGET_LOSS_TEXT, true, lossFullText, 
                    labelTime, lossPrice + (10 * TickSize), 0, 
                    isBelowLoss ? BearColor : DailyLossColor, 
                    textFont, TextAlignment.Left, null, null, 1);
            }

            if (DrawdownLimit > 0)
            {
                string ddFullText = FormatTargetDistance(Close[0], drawdownPrice) +
                    $" | ${DrawdownLimit:N0} Drawdown";
                Draw.Text(this, TARGET_DD_TEXT, true, ddFullText, 
                    labelTime, drawdownPrice + (10 * TickSize), 0, 
                    isBelowDrawdown ? BearColor : DrawdownLimitColor, 
                    textFont, TextAlignment.Left, null, null, 1);
            }

            // breakevenPrice stays 0 when UpdateTargetLines skipped the breakeven level, so 0 here
            // means no breakeven label.
            if (breakevenPrice > 0)
            {
                string beFullText = FormatTargetDistance(Close[0], breakevenPrice) + " | Breakeven";
                double realizedPnl = Account.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar);
                beFullText += $" | RPnL: ${realizedPnl:N2}";
                Draw.Text(this, TARGET_BE_TEXT, true, beFullText, 
                    labelTime, breakevenPrice + (10 * TickSize), 0, 
                    BreakevenLineColor, textFont, TextAlignment.Left, null, null, 1);
            }

            // Add equity target label
            if (equityPrice > 0 && EquityTarget > 0)
            {
                string equityFullText = FormatTargetDistance(Close[0], equityPrice) +
                    $" | ${EquityTarget:N0} Target";
                Draw.Text(this, TARGET_EQUITY_TEXT, true, equityFullText,
                    labelTime, equityPrice + (10 * TickSize), 0,
                    isAboveEquityTarget ? BullColor : EquityTargetColor,
                    textFont, TextAlignment.Left, null, null, 1);
            }
        }
		
		/// <summary>
		/// Formats the gap between two prices as points, ticks, or both, according to the two
		/// display flags. Example: a 3.0-point gap with TickSize 0.25 gives "3.0 points | 12
		/// ticks". With both flags off it returns an empty string, so labels show only their
		/// description.
		/// </summary>
		private string FormatTargetDistance(double price, double targetPrice)
		{
			double pointDistance = Math.Abs(targetPrice - price);
			double ticks = pointDistance / TickSize;
			
			string display = "";
			if (ptShowPoints)
				display += $"{pointDistance:F1} points";
			if (ptShowPoints && ptShowTicks)
				display += " | ";
			if (ptShowTicks)
				display += $"{ticks:F0} ticks";
				
			return display;
		}

		/// <summary>
		/// Removes all five target lines and their five labels by tag; it is used whenever targets
		/// are turned off, the display is cleared, or UpdateTargetLines fails.
		/// </summary>
		private void RemoveTargetLines()
        {
            RemoveDrawObject(TARGET_GOAL_LINE);
            RemoveDrawObject(TARGET_LOSS_LINE);
            RemoveDrawObject(TARGET_BE_LINE);
            RemoveDrawObject(TARGET_DD_LINE);
            RemoveDrawObject(TARGET_EQUITY_LINE);
            
            RemoveDrawObject(TARGET_GOAL_TEXT);
            RemoveDrawObject(TARGET_LOSS_TEXT);
            RemoveDrawObject(TARGET_BE_TEXT);
            RemoveDrawObject(TARGET_DD_TEXT);
            RemoveDrawObject(TARGET_EQUITY_TEXT);
        }
		#endregion
	}
}
