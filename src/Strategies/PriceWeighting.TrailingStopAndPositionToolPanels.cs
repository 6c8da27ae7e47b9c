/*
 * Builds two collapsible WPF panels for a strategy's chart controls and keeps their inputs in step
 * with the strategy's risk fields. The trailing-stop panel holds a break-even row and a trail row,
 * each a checkbox, a numeric box and a label. The position-tool panel holds LONG/SHORT toggles, a
 * risk/reward box with a target picker, distance-label options and bar offset/width inputs. Each
 * numeric box goes through AddNumericValidation, which filters keystrokes, then sanitises text and
 * moves the caret itself. Most handlers write strategy fields such as EnableBERR, ptDisplayEnabled
 * and ptTargetLocked, then call the drawing routines that read those fields.
 */
using System;
using System.Linq;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class PriceWeighting : Strategy
	{
		/// <summary>
		/// Maps a risk setting's name to its current value. Unknown names return a boxed int 0, not
		/// a double, so a caller that casts the result to double will throw on a misspelt name.
		/// </summary>
		private object GetPropertyValue(string propertyName)
		{
			switch (propertyName)
			{
				case "RiskPercent": return RiskPercent;
				case "TP1RR": return TP1RR;
				case "TP2RR": return TP2RR;
				case "TP1Contracts": return TP1Contracts;
				case "BERR": return BERR;
				case "TargetRR": return TargetRR;
				default: return 0;
			}
		}

		/// <summary>
		/// Builds the break-even and trail rows and stores the result in priceWeightingExpander.
		/// The expander is not added to any container here; only the position-tool panel is added
		/// to floatingPanel in this file.
		/// </summary>
		private void CreatePriceWeightingPanel()
		{
			System.Windows.Controls.StackPanel panelContent = new System.Windows.Controls.StackPanel
			{
				Margin = new System.Windows.Thickness(10),
				Background = System.Windows.Media.Brushes.WhiteSmoke
			};

			// Create BE checkbox and input row
			System.Windows.Controls.StackPanel beRow = new System.Windows.Controls.StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				Margin = new System.Windows.Thickness(0, 0, 0, 5)
			};

			// The checkbox starts from the current EnableBERR value, and its two handlers write
			// the choice straight back to that field.
			enableBERRCheckbox = new System.Windows.Controls.CheckBox
			{
				Margin = new System.Windows.Thickness(0, 0, 5, 0),
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				IsChecked = EnableBERR
			};
			enableBERRCheckbox.Checked += (s, e) => EnableBERR = true;
			enableBERRCheckbox.Unchecked += (s, e) => EnableBERR = false;

			// The box shows BERR with two decimals. The TextChanged validator below is given the
			// bounds 0.1 to 10.0 and the name "BERR".
			beRRInput = new System.Windows.Controls.TextBox
			{
				Width = 50,
				Height = 20,
				Margin = new System.Windows.Thickness(0, 0, 10, 0),
				Text = BERR.ToString("F2"),
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center
			};
			AddNumericValidation(beRRInput);
			beRRInput.TextChanged += (s, e) => ValidateDoubleInput(s as System.Windows.Controls.TextBox, "BERR", 0.1, 10.0);
			// On focus loss a parsable value is reformatted to two decimals, for example "1.5"
			// becomes "1.50". This write raises TextChanged again, so the validators run once more
			// on the formatted text.
			beRRInput.LostFocus += (s, e) => {
				if (double.TryParse(beRRInput.Text, out double value))
				{
					beRRInput.Text = value.ToString("F2");
				}
			};

			beRRLabel = new System.Windows.Controls.TextBlock
			{
				Text = "BE RR",
				VerticalAlignment = System.Windows.VerticalAlignment.Center
			};

			beRow.Children.Add(enableBERRCheckbox);
			beRow.Children.Add(beRRInput);
			beRow.Children.Add(beRRLabel);
			panelContent.Children.Add(beRow);

			// Create Trail checkbox and input row
			System.Windows.Controls.StackPanel trailRow = new System.Windows.Controls.StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				Margin = new System.Windows.Thickness(0, 0, 0, 5)
			};

			trailCheckbox = new System.Windows.Controls.CheckBox
			{
				Margin = new System.Windows.Thickness(0, 0, 5, 0),
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				IsChecked = EnableTrail
			};
			// Ticking the box with an open position draws the trail-start line at entry ±
			// slDistance × TargetRR. Without a position, or with slDistance zero, only the flag is
			// set.
			trailCheckbox.Checked += (s, e) => {
				EnableTrail = true;
				
				// Create target line if we have position info
				if (hasActivePosition && slDistance != 0)
				{
					// Example for a long entry at 100 with slDistance 2 and TargetRR 1.5: the
					// distance is 3 and the target is 103. A long compares the ask against it and
					// a short compares the bid.
					double targetDistance = slDistance * TargetRR;
					double targetPrice = isLong ? entryPrice + targetDistance : entryPrice - targetDistance;
					double currentPrice = isLong ? GetCurrentAsk() : GetCurrentBid();

					// Only enable trail if target hasn't been touched
					bool targetTouched = isLong ? currentPrice > targetPrice : currentPrice < targetPrice;
					if (!targetTouched)
					{
						// The line is drawn, then looked up in DrawObjects and unlocked so the
						// user can drag it on the chart. A failed cast leaves it at its default
						// lock state.
						Draw.HorizontalLine(this, TARGET_LINE_ID, targetPrice, System.Windows.Media.Brushes.Orange);
						var targetLine = DrawObjects[TARGET_LINE_ID] as NinjaTrader.NinjaScript.DrawingTools.HorizontalLine;
						if (targetLine != null)
						{
							targetLine.IsLocked = false;
							targetLine.IgnoresUserInput = false;
						}
					}
					else
					{
						// If price is already beyond the target, the tick is reverted and the
						// label turns red. Setting IsChecked to false here also raises the
						// Unchecked handler, which removes both target drawings.
						EnableTrail = false;
						trailCheckbox.IsChecked = false;
						targetRRLabel.Foreground = System.Windows.Media.Brushes.Red;
					}
				}
			};
			// Unticking clears the flag and removes both the target line and its text, whether or
			// not they exist.
			trailCheckbox.Unchecked += (s, e) => {
				EnableTrail = false;
				RemoveDrawObject(TARGET_LINE_ID);
				RemoveDrawObject(TARGET_TEXT_ID);
			};

			targetRRInput = new System.Windows.Controls.TextBox
			{
				Width = 50,
				Height = 20,
				Margin = new System.Windows.Thickness(0, 0, 10, 0),
				Text = TargetRR.ToString("F2"),
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center
			};
			AddNumericValidation(targetRRInput);
			// This box uses the same bounds and reformat-on-blur behaviour as the BE box, but for
			// TargetRR.
			targetRRInput.TextChanged += (s, e) => ValidateDoubleInput(s as System.Windows.Controls.TextBox, "TargetRR", 0.1, 10.0);
			targetRRInput.LostFocus += (s, e) => {
				if (double.TryParse(targetRRInput.Text, out double value))
				{
					targetRRInput.Text = value.ToString("F2");
				}
			};

			targetRRLabel = new System.Windows.Controls.TextBlock
			{
				Text = "Begin Trail RR",
				VerticalAlignment = System.Windows.VerticalAlignment.Center
			};

			trailRow.Children.Add(trailCheckbox);
			trailRow.Children.Add(targetRRInput);
			trailRow.Children.Add(targetRRLabel);
			panelContent.Children.Add(trailRow);

			// Starts collapsed. The panel built above becomes its only content.
			priceWeightingExpander = new System.Windows.Controls.Expander
			{
				Header = "Trailing Stop",
				IsExpanded = false,
				Background = System.Windows.Media.Brushes.WhiteSmoke,
				Padding = new System.Windows.Thickness(0),
				Content = panelContent
			};

		}

		/// <summary>
		/// Attaches three handlers to a box so that it only accepts a non-negative decimal.
		/// PreviewKeyDown filters keys, TextChanged cleans the text and PreviewKeyUp moves the
		/// caret.
		/// </summary>
		private void AddNumericValidation(System.Windows.Controls.TextBox textBox)
		{
			// Every key is swallowed by default. Only the cases below hand a key back to WPF or
			// insert a character by hand. Keys not listed, including arrows, Home and End, never
			// reach the box on key-down.
			textBox.PreviewKeyDown += (s, e) =>
			{
				e.Handled = true;
				var tb = (System.Windows.Controls.TextBox)s;

				// Handle shortcuts
				if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
				{
					if (e.Key == System.Windows.Input.Key.A)
					{
						tb.SelectAll();
						return;
					}
					// Ctrl+C is passed through unchanged. Ctrl+V is passed through only when every
					// clipboard character is a digit or a dot; an empty clipboard also passes
					// because All is true on an empty string. Ctrl with any other key falls
					// through to the checks below.
					if (e.Key == System.Windows.Input.Key.C)
					{
						e.Handled = false; // Allow system to handle copy
						return;
					}
					if (e.Key == System.Windows.Input.Key.V)
					{
						string clipText = System.Windows.Clipboard.GetText();
						if (clipText.All(c => char.IsDigit(c) || c == '.'))
						{
							e.Handled = false; // Allow system to handle paste if valid numbers
							return;
						}
					}
				}

				// Allow number keys
				if ((e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9) ||
					(e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9))
				{
					// Calculate the digit to insert
					string digit = e.Key >= System.Windows.Input.Key.NumPad0
						? ((int)e.Key - (int)System.Windows.Input.Key.NumPad0).ToString()
						: ((int)e.Key - (int)System.Windows.Input.Key.D0).ToString();

					// Insert at cursor position, replacing selection if any
					int cursorPos = tb.SelectionStart;
					// Setting Text moves the caret, so its position is saved first and restored
					// one past the new digit. Example: "1.5" with the caret at 1 and "2" typed
					// gives "12.5" with the caret at 2; a selected range is replaced.
					tb.Text = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength)
									 .Insert(tb.SelectionStart, digit);
					tb.SelectionStart = cursorPos + 1;
					return;
				}

				// Only allow one decimal point
				if (e.Key == System.Windows.Input.Key.OemPeriod || e.Key == System.Windows.Input.Key.Decimal)
				{
					// A dot is inserted only if the text has none yet. Otherwise the key stays
					// swallowed, even when the existing dot is inside the selection.
					if (!tb.Text.Contains("."))
					{
						// Insert at cursor position, replacing selection if any
						int cursorPos = tb.SelectionStart;
						tb.Text = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength)
										 .Insert(tb.SelectionStart, ".");
						tb.SelectionStart = cursorPos + 1;
						return;
					}
				}

				// Handle backspace and delete
				if (e.Key == System.Windows.Input.Key.Back || e.Key == System.Windows.Input.Key.Delete)
				{
					// Backspace, Delete and Tab are passed through so that editing and focus
					// movement keep WPF's default behaviour.
					e.Handled = false;
					return;
				}

				// Handle tab for moving between controls
				if (e.Key == System.Windows.Input.Key.Tab)
				{
					e.Handled = false;
					return;
				}
			};

			// Add TextChanged handler to ensure only valid numbers
			textBox.TextChanged += (s, e) =>
			{
				var tb = (System.Windows.Controls.TextBox)s;
				// This is a second guard for text that arrives by paste or from code: it keeps
				// digits and dots, then keeps only the first dot. Example: "1.2.3" becomes "1.23".
				// Rewriting Text raises this handler again, but that pass finds nothing to change
				// and stops.
				string text = new string(tb.Text.Where(c => char.IsDigit(c) || c == '.').ToArray());
				if (text.Count(c => c == '.') > 1)
				{
					int firstDot = text.IndexOf('.');
					text = text.Remove(firstDot + 1) + text.Substring(firstDot + 1).Replace(".", "");
				}
				if (text != tb.Text)
				{
					int cp = tb.SelectionStart;
					tb.Text = text;
					// The caret is clamped because stripping characters can leave the text shorter
					// than the old caret position.
					tb.SelectionStart = Math.Min(cp, text.Length);
				}
			};

			// Handle left/right arrow keys
			textBox.PreviewKeyUp += (s, e) =>
			{
				// Marks key-up as handled. HandleNavigation then moves the caret, because arrow,
				// Home and End key-downs were swallowed above.
				e.Handled = true;  // Set to true to prevent Enter2Trade from intercepting
				HandleNavigation(s as System.Windows.Controls.TextBox, e.Key, (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift);
			};
		}

		/// <summary>
		/// Moves the caret or extends a selection for Left, Right, Home and End, using tb.Tag to
		/// hold the selection anchor across key presses. All other keys return at once.
		/// </summary>
		private void HandleNavigation(System.Windows.Controls.TextBox tb, System.Windows.Input.Key key, bool isShiftPressed)
		{
			if (key != System.Windows.Input.Key.Left && key != System.Windows.Input.Key.Right && 
				key != System.Windows.Input.Key.Home && key != System.Windows.Input.Key.End)
				return;

			// While extending a selection the caret is the end away from the stored anchor
			int caret = isShiftPressed && tb.SelectionLength > 0 && tb.Tag != null && (int)tb.Tag == tb.SelectionStart
				? tb.SelectionStart + tb.SelectionLength
				: tb.SelectionStart;

			int newPosition;
			// Left at position 0 or Right at the end of the text leaves everything unchanged
			// through the final else. Home and End always apply.
			if (key == System.Windows.Input.Key.Left && caret > 0)
			{
				newPosition = caret - 1;
			}
			else if (key == System.Windows.Input.Key.Right && caret < tb.Text.Length)
			{
				newPosition = caret + 1;
			}
			else if (key == System.Windows.Input.Key.Home)
			{
				newPosition = 0;
			}
			else if (key == System.Windows.Input.Key.End)
			{
				newPosition = tb.Text.Length;
			}
			else
			{
				return;
			}

			// When Shift starts a new selection, the current position becomes the anchor. The
			// selection then always spans from the anchor to newPosition, whichever side of the
			// anchor newPosition is on.
			if (isShiftPressed)
			{
				// If starting new selection, store the original position
				if (tb.SelectionLength == 0)
				{
					tb.Tag = tb.SelectionStart;
				}

				// Get the original position
				int originalPos = tb.Tag != null ? (int)tb.Tag : tb.SelectionStart;

				// When moving right from original position
				if (newPosition >= originalPos)
				{
					tb.SelectionStart = originalPos;
					tb.SelectionLength = newPosition - originalPos;
				}
				// When moving left from original position
				else
				{
					tb.SelectionStart = newPosition;
					tb.SelectionLength = originalPos - newPosition;
				}
			}
			else
			{
				// A plain move forgets the anchor and collapses the selection at the new position.
				tb.Tag = null;
				tb.SelectionStart = newPosition;
				tb.SelectionLength = 0;
			}
		}

		/// <summary>
		/// Returns true while the break-even price is still ahead of the bar close. With no
		/// position, or slDistance zero, it reports valid. Example for a long entry at 100 with
		/// slDistance 2 and BERR 1: the target is 102, and the check is valid while Close[0] &lt;
		/// 102.
		/// </summary>
		private bool IsValidBERRPrice()
		{
			if (!hasActivePosition || slDistance == 0) return true;

			double beTarget = slDistance * BERR;
			double targetPrice = isLong ? entryPrice + beTarget : entryPrice - beTarget;
			
			// Check if close price has passed beyond the BE target
			return isLong ? Close[0] < targetPrice : Close[0] > targetPrice;
		}

		/// <summary>
		/// Refreshes the BE controls on the chart's UI thread without waiting. It returns early
		/// with no open position, leaving the controls as they are.
		/// </summary>
		private void UpdateBERRState()
		{
			if (!hasActivePosition) return;

			ChartControl.Dispatcher.InvokeAsync(() => {
				// If BERR was already reached and locked, keep it disabled
				if (beRRReached)
				{
					// Once beRRReached is set, the checkbox and input stay disabled and the label
					// stays gray on every later call.
					enableBERRCheckbox.IsEnabled = false;
					beRRInput.IsEnabled = false;
					beRRLabel.Foreground = System.Windows.Media.Brushes.Gray;
					return;
				}

				// Check if BERR target is still valid (not passed close price)
				bool validBERR = IsValidBERRPrice();
				// An invalid target disables the checkbox and paints the label red. A ticked box
				// is also cleared in code, which raises its Unchecked handler as well.
				enableBERRCheckbox.IsEnabled = validBERR;
				beRRLabel.Foreground = validBERR ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Red;

				// If no longer valid, uncheck
				if (!validBERR && EnableBERR)
				{
					EnableBERR = false;
					enableBERRCheckbox.IsChecked = false;
				}
			});
		}

		/// <summary>
		/// Builds the position-tool panel and adds it to floatingPanel. It does nothing unless
		/// ptAvailable is set.
		/// </summary>
		private void CreatePositionToolPanel()
		{
			if (!ptAvailable)
				return;

			// Set dynamic default Width Bars in real-time
			if (ChartControl != null)
			{
				// The bar interval is taken from the first two bars' timestamps. Example: bars 5
				// minutes apart fall in the "<= 5" branch, giving 20 bars. An interval of exactly
				// one minute gives 30.
				TimeSpan interval = Bars.GetTime(1) - Bars.GetTime(0);
				if (interval.TotalMinutes <= 1)
				{
					ptWidthBars = 30; // Default width if interval <= 1 min
				}
				else if (interval.TotalMinutes <= 5)
				{
					ptWidthBars = 20; // Default width if interval <= 5 mins
				}
				else
				{
					ptWidthBars = 15; // Default width if interval > 5 mins
				}
			}

			System.Windows.Controls.StackPanel panelContent = new System.Windows.Controls.StackPanel
			{
				Margin = new System.Windows.Thickness(10),
				Background = System.Windows.Media.Brushes.WhiteSmoke
			};

			// Long/Short Buttons
			System.Windows.Controls.StackPanel buttonPanel = new System.Windows.Controls.StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				Margin = new System.Windows.Thickness(0, 0, 0, 5)
			};

			ptShortButton = new System.Windows.Controls.Button
			{
				Content = "SHORT",
				Width = 102,
				Height = 30,
				Background = System.Windows.Media.Brushes.LightGray,
				Foreground = System.Windows.Media.Brushes.Black,
				Margin = new System.Windows.Thickness(0, 0, 6, 0),
				FontWeight = System.Windows.FontWeights.Bold
			};

			ptLongButton = new System.Windows.Controls.Button
			{
				Content = "LONG",
				Width = 102,
				Height = 30,
				Background = System.Windows.Media.Brushes.LightGray,
				Foreground = System.Windows.Media.Brushes.Black,
				Margin = new System.Windows.Thickness(0),
				FontWeight = System.Windows.FontWeights.Bold
			};

			ptShortButton.Click += OnPTShortButtonClick;
			ptLongButton.Click += OnPTLongButtonClick;

			buttonPanel.Children.Add(ptShortButton);
			buttonPanel.Children.Add(ptLongButton);
			panelContent.Children.Add(buttonPanel);

			// Follow Mode checkbox
			ptFollowModeCheckbox = new System.Windows.Controls.CheckBox
			{
				Content = "Follow Current Price",
				IsChecked = ptFollowMode,
				Margin = new System.Windows.Thickness(0, 5, 0, 5)
			};
			// Ticking follow mode triggers an immediate redraw when the display is on. Unticking
			// only clears the flag.
			ptFollowModeCheckbox.Checked += (s, e) => {
				ptFollowMode = true;
				if (ptDisplayEnabled) UpdatePTDisplay();
			};
			ptFollowModeCheckbox.Unchecked += (s, e) => {
				ptFollowMode = false;
			};
			panelContent.Children.Add(ptFollowModeCheckbox);

			// RR Selection row with Target Locker
			System.Windows.Controls.StackPanel rrPanel = new System.Windows.Controls.StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				Margin = new System.Windows.Thickness(0, 0, 0, 5)
			};

			// The box shows ptRiskReward with two decimals. The handler below accepts only 0.1 to
			// 10.0; other or unparsable text leaves ptRiskReward unchanged.
			ptRRInput = new System.Windows.Controls.TextBox
			{
				Width = 50,
				Height = 20,
				Margin = new System.Windows.Thickness(0, 0, 10, 0),
				Text = ptRiskReward.ToString("F2"),
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center
			};
			AddNumericValidation(ptRRInput);
			// While a target is locked, a text change made without focus in the box, such as a
			// write from code, is ignored so that the lock survives. A change typed by the user
			// unlocks the target first.
			ptRRInput.TextChanged += (s, e) => {
				// If target is locked, ignore this update
				if (ptTargetLocked && !ptRRInput.IsFocused)
					return;

				// Unlock if user changes the value
				if (ptTargetLocked)
				{
					ptTargetLocked = false;
					ptLockedTargetPrice = 0;
					ChartControl.Dispatcher.InvokeAsync(() => {
						if (ptRRSelectButton != null)
						{
							ptRRSelectButton.Content = "⌖"; // Back to Target symbol
						}
					});
				}

				// With an open position, a valid ratio rebuilds the position display from scratch.
				// Otherwise it only updates the drawing. UpdatePTDisplay is called here even when
				// the display is off.
				if (double.TryParse(ptRRInput.Text, out double value))
				{
					if (value >= 0.1 && value <= 10.0)
					{
						ptRiskReward = value;
						
						// When RR is manually changed, recreate position at target price
						if (hasActivePosition)
						{
							CreatePositionPTDisplay();
						}
						else
						{
							UpdatePTDisplay();
						}
					}
				}
			};
			ptRRInput.LostFocus += (s, e) => {
				if (double.TryParse(ptRRInput.Text, out double value))
				{
					ptRRInput.Text = value.ToString("F2");
				}
			};

			// Starts disabled. The SHORT handler enables it only while a display is on.
			ptRRSelectButton = new System.Windows.Controls.Button
			{
				Content = "⌖", // Target symbol
				Width = 20,
				MinWidth = 20,
				MaxWidth = 20,
				Height = 20,
				Margin = new System.Windows.Thickness(0, 0, 10, 0),
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				IsEnabled = false,
				Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),
				BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
				BorderThickness = new System.Windows.Thickness(1),
				FontSize = 14,
				Foreground = System.Windows.Media.Brushes.Black,
				Padding = new System.Windows.Thickness(0),
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
				HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
			};
			ptRRSelectButton.Click += OnPTRRSelectButtonClick;

			System.Windows.Controls.TextBlock riskRewardLabel = new System.Windows.Controls.TextBlock
			{
				Text = "Risk/Reward Ratio",
				VerticalAlignment = System.Windows.VerticalAlignment.Center
			};

			rrPanel.Children.Add(ptRRInput);
			rrPanel.Children.Add(ptRRSelectButton);
			rrPanel.Children.Add(riskRewardLabel);
			panelContent.Children.Add(rrPanel);

			// Show Ticks Distance checkbox
			System.Windows.Controls.CheckBox ticksCheckbox = new System.Windows.Controls.CheckBox
			{
				Content = "Show Ticks Distance",
				IsChecked = ptShowTicks,
				Margin = new System.Windows.Thickness(0, 5, 0, 5)
			};
			// The ticks and points boxes mirror their flag onto ptool when it exists. They then
			// rebuild the display with an open position, or update it otherwise, but only while
			// the display is enabled.
			ticksCheckbox.Checked += (s, e) => {
				ptShowTicks = true;
				if (ptool != null) ptool.ShowTicksDistance = true;
				// Recreate PT if position is active to update distance labels immediately
				if (hasActivePosition && ptDisplayEnabled)
				{
					CreatePositionPTDisplay();
				}
				else if (ptDisplayEnabled)
				{
					UpdatePTDisplay();
				}
			};
			ticksCheckbox.Unchecked += (s, e) => {
				ptShowTicks = false;
				if (ptool != null) ptool.ShowTicksDistance = false;
				// Recreate PT if position is active to update distance labels immediately
				if (hasActivePosition && ptDisplayEnabled)
				{
					CreatePositionPTDisplay();
				}
				else if (ptDisplayEnabled)
				{
					UpdatePTDisplay();
				}
			};
			panelContent.Children.Add(ticksCheckbox);

			// Show Points Distance checkbox
			System.Windows.Controls.CheckBox pointsCheckbox = new System.Windows.Controls.CheckBox
			{
				Content = "Show Points Distance",
				IsChecked = ptShowPoints,
				Margin = new System.Windows.Thickness(0, 0, 0, 5)
			};
			pointsCheckbox.Checked += (s, e) => {
				ptShowPoints = true;
				if (ptool != null) ptool.ShowPointsDistance = true;
				// Recreate PT if position is active to update distance labels immediately
				if (hasActivePosition && ptDisplayEnabled)
				{
					CreatePositionPTDisplay();
				}
				else if (ptDisplayEnabled)
				{
					UpdatePTDisplay();
				}
			};
			pointsCheckbox.Unchecked += (s, e) => {
				ptShowPoints = false;
				if (ptool != null) ptool.ShowPointsDistance = false;
				// Recreate PT if position is active to update distance labels immediately
				if (hasActivePosition && ptDisplayEnabled)
				{
					CreatePositionPTDisplay();
				}
				else if (ptDisplayEnabled)
				{
					UpdatePTDisplay();
				}
			};
			panelContent.Children.Add(pointsCheckbox);

			// Offset bars input
			System.Windows.Controls.StackPanel offsetPanel = new System.Windows.Controls.StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				Margin = new System.Windows.Thickness(0, 0, 0, 5)
			};
			// The box is created here and handed to CreateIntegerInput. Only values from 1 to 100
			// reach ptOffsetBars and trigger a redraw.
			ptOffsetInput = new System.Windows.Controls.TextBox();
			CreateIntegerInput(offsetPanel, ptOffsetInput, "Offset (bars)", 
				ptOffsetBars, 1, () => 20, (value) => { 
					if (value >= 1 && value <= 100) {
						ptOffsetBars = value;
						if (ptDisplayEnabled) UpdatePTDisplay();
					}
				});
			panelContent.Children.Add(offsetPanel);

			// Width bars input
			System.Windows.Controls.StackPanel widthPanel = new System.Windows.Controls.StackPanel
			{
				Orientation = System.Windows.Controls.Orientation.Horizontal,
				Margin = new System.Windows.Thickness(0, 0, 0, 5)
			};
			// Width works the same way, but the callback accepts only values from 5 to 200.
			ptWidthInput = new System.Windows.Controls.TextBox();
			CreateIntegerInput(widthPanel, ptWidthInput, "Width (bars)", 
				ptWidthBars, 5, () => 50, (value) => { 
					if (value >= 5 && value <= 200) {
						ptWidthBars = value;
						if (ptDisplayEnabled) UpdatePTDisplay();
					}
				});
			panelContent.Children.Add(widthPanel);

			System.Windows.Controls.Expander ptExpander = new System.Windows.Controls.Expander
			{
				Header = "Position Tool",
				IsExpanded = false,
				Background = System.Windows.Media.Brushes.WhiteSmoke,
				Padding = new System.Windows.Thickness(0),
				Content = panelContent
			};

			// The expander starts collapsed and is added to the floating panel as its final step.
			floatingPanel.AddContent(ptExpander, false);
		}

		/// <summary>
		/// The target button cycles through three states. When a target is locked, a click unlocks
		/// it and redraws. During price selection, a click leaves selection. Otherwise a click
		/// enters selection.
		/// </summary>
		private void OnPTRRSelectButtonClick(object sender, System.Windows.RoutedEventArgs e)
		{
			// If target is locked, unlock it and clear the price
			if (ptTargetLocked)
			{
				ptTargetLocked = false;
				ptLockedTargetPrice = 0;
				ptRRSelectButton.Content = "⌖"; // Back to Target symbol
				UpdatePTDisplay();
				return;
			}

			// If already selecting, exit selection mode
			if (isSelectingPrice)
			{
				ExitPriceSelectMode();
				return;
			}

			isSelectingPrice = true;

			// Save original cursor and change to crosshair
			originalCursor = ChartControl.Cursor;
			ChartControl.Cursor = System.Windows.Input.Cursors.Cross;

			// Update button text
			ChartControl.Dispatcher.InvokeAsync(() => {
				// The label found here is the first TextBlock in the button's parent row, which is
				// the "Risk/Reward Ratio" label added beside the button. Its text changes to
				// prompt the user to click a price.
				var buttonParent = ptRRSelectButton.Parent as System.Windows.Controls.StackPanel;
				if (buttonParent != null)
				{
					var textBlock = buttonParent.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
					if (textBlock != null)
						textBlock.Text = "Click price";
				}
			});
		}

		/// <summary>
		/// Leaves price-selection mode, restores the saved cursor and, on the UI thread, puts back
		/// the label text.
		/// </summary>
		private void ExitPriceSelectMode()
		{
			isSelectingPrice = false;
			
			// Restore original cursor
			ChartControl.Cursor = originalCursor;

			// Restore button text
			ChartControl.Dispatcher.InvokeAsync(() => {
				var buttonParent = ptRRSelectButton.Parent as System.Windows.Controls.StackPanel;
				if (buttonParent != null)
				{
					var textBlock = buttonParent.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
					if (textBlock != null)
						textBlock.Text = "Risk/Reward Ratio";
				}
			});
		}

		/// <summary>
		/// Toggles the short position preview. With an open position the button acts only when that
		/// position is short, so a click during a long position changes nothing. Without a position
		/// it turns off a closed-position view or an active short. In any other case it switches
		/// the preview to a short setup.
		/// </summary>
		private void OnPTShortButtonClick(object sender, System.Windows.RoutedEventArgs e)
		{
			// With an open position, only a short position display can be toggled
			if (hasActivePosition)
			{
				if (!isLong)
				{
					// ptWasDisplayed always takes the new display state, both here and in every
					// other branch.
					ptDisplayEnabled = !ptDisplayEnabled;
					ptWasDisplayed = ptDisplayEnabled;
					ptShortButton.Background = ptDisplayEnabled ? BearColor : System.Windows.Media.Brushes.LightGray;
					ptShortButton.Foreground = ptDisplayEnabled ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
					if (ptDisplayEnabled)
					{
						ptLongSetup = false;
						ptShowingClosedPosition = false;
						// Turning the display on for an open short rebuilds it from the live
						// position and redraws the target lines. Turning it off clears the tool's
						// drawings and the target lines.
						CreatePositionPTDisplay();
						UpdateTargetLines();
					}
					else
					{
						ptShowingClosedPosition = false;
						if (ptool != null)
							ptool.ClearDrawings();
						RemoveTargetLines();
					}
					if (ptRRSelectButton != null)
					{
						ptRRSelectButton.IsEnabled = ptDisplayEnabled;
					}
				}
			}
			// If position is closed (showing closed position mode), toggle display off
			else if (ptShowingClosedPosition)
			{
				ptDisplayEnabled = false;
				ptWasDisplayed = false;
				ptShowingClosedPosition = false;
				ptShortButton.Background = System.Windows.Media.Brushes.LightGray;
				ptShortButton.Foreground = System.Windows.Media.Brushes.Black;
				if (ptool != null)
					ptool.ClearDrawings();
				RemoveTargetLines();
				// Disable RR selection button
				if (ptRRSelectButton != null)
				{
					ptRRSelectButton.IsEnabled = false;
				}
			}
			// If SHORT is active, toggle it off and go to NONE state
			else if (ptDisplayEnabled && !ptLongSetup)
			{
				ptDisplayEnabled = false;
				ptWasDisplayed = false;
				ptShortButton.Background = System.Windows.Media.Brushes.LightGray;
				ptShortButton.Foreground = System.Windows.Media.Brushes.Black;
				if (ptool != null)
					ptool.ClearDrawings();
				RemoveTargetLines();
				// Disable RR selection button
				if (ptRRSelectButton != null)
				{
					ptRRSelectButton.IsEnabled = false;
				}
			}
			else
			{
				// Clear LONG state if it was active
				if (ptDisplayEnabled && ptLongSetup)
				{
					// If the LONG setup was showing, only its button colours are reset here. The
					// drawing is replaced by the UpdatePTDisplay call below.
					ptLongButton.Background = System.Windows.Media.Brushes.LightGray;
					ptLongButton.Foreground = System.Windows.Media.Brushes.Black;
				}
				
				// Create and show SHORT position
				ptDisplayEnabled = true;
				ptWasDisplayed = true;
				ptLongSetup = false;
				ptShortButton.Background = BearColor;
				ptShortButton.Foreground = System.Windows.Media.Brushes.White;
				
				// Restore follow mode when entering setup
				ptFollowMode = storedFollowMode;
				if (ptFollowModeCheckbox != null)
				{
					// Setting IsChecked can raise the follow-mode Checked handler.
					// ptDisplayEnabled is already true at that point, so that handler also calls
					// UpdatePTDisplay before the call below.
					ptFollowModeCheckbox.IsChecked = storedFollowMode;
				}
				
				UpdatePTDisplay();
				UpdateTargetLines();
				// Enable RR selection button
				if (ptRRSelectButton != null)
				{
					ptRRSelectButton.IsEnabled = true;
				}
			}

			// Clear target lock when any mode changes
			if (!ptDisplayEnabled)
			{
				ptTargetLocked = false;
				ptLockedTargetPrice = 0;
				ChartControl.Dispatcher.InvokeAsync(() => {
					if (ptRRSelectButton != null)
					{
						ptRRSelectButton.Content = "⌖"; // Back to Target symbol
					}
				});
			}
		}
	}
}
