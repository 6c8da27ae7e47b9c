/*
 * Builds the strategy's "Risk Management" options panel and handles the edits made through it.
 * CreateOptionsPanel assembles the account line and rows for contracts with reset, risk percent
 * with presets, the TP1 and TP2 ratios with their enable checkboxes, and TP1 contracts, then wraps
 * them in optionsExpander. Input handlers write into strategy properties such as Contracts,
 * RiskPercent, TP1RR, TP2RR and TargetRR, then call UpdateRiskDisplay, UpdatePTDisplay or
 * UpdateTPLines to refresh. The fields hasActivePosition, entryPrice, slDistance and isLong, which
 * these methods share, decide whether a ratio puts a take-profit on the right side of entry.
 * Several handlers post control updates through ChartControl.Dispatcher.InvokeAsync so that the
 * controls are changed on the chart's dispatcher thread.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.DrawingTools;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
#endregion

//This namespace holds Strategies in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class PriceWeighting : Strategy
    {
        /// <summary>
        /// Assigns the control fields (contractsInput, riskInput, tp1RRInput, the TP checkboxes and
        /// others) that later handlers in this class read, so it must run before those handlers
        /// fire. It only builds the tree: optionsExpander is left for the caller to place. Rows are
        /// added in a fixed order: account, contracts with reset, risk, TP1, TP2 and TP1 contracts.
        /// </summary>
        private void CreateOptionsPanel()
        {
            // Create the main container
            var mainPanel = new StackPanel
            {
                Margin = new Thickness(10),
                Background = System.Windows.Media.Brushes.WhiteSmoke
            };

            // Create account info in a border
            var accountBorder = new Border
            {
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(5),
                Background = System.Windows.Media.Brushes.White
            };

            // The initial text follows the current isAccountObscured value, so a rebuilt panel
            // keeps whichever masked or plain state was last chosen.
            accountText = new TextBlock
            {
                Text = "Account: " + (isAccountObscured ? GetObscuredAccountName(Account?.Name) : Account?.Name),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Each click flips the masking flag and rebuilds the text with the same expression
            // used at creation, so both paths always show the same format.
            accountText.MouseLeftButtonDown += (s, e) =>
            {
                isAccountObscured = !isAccountObscured;
                accountText.Text = "Account: " + (isAccountObscured ? GetObscuredAccountName(Account?.Name) : Account?.Name);
            };

            accountText.ToolTip = "Click to show/hide account number";

            accountBorder.Child = accountText;
            mainPanel.Children.Add(accountBorder);

            // Create contracts and reset row
            var contractsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 5)
            };

            // The box is created empty and handed to CreateIntegerInput together with the starting
            // value Contracts, 1, a supplier returning 100 and a callback for the chosen value.
            contractsInput = new TextBox();
            CreateIntegerInput(contractsRow, contractsInput, "Contracts", Contracts, 1, () => 100,
                value => {
                    // The callback repeats the 1 to 100 check itself, so a value outside that
                    // range changes nothing here, whatever CreateIntegerInput passes in.
                    if (value >= 1 && value <= 100)
                    {
                        Contracts = value;
                        // Force UI update for position management
                        ChartControl.Dispatcher.InvokeAsync(() => {
                            // The buttons are changed only while a position is open; when flat,
                            // only Contracts and the displays change.
                            if (hasActivePosition)
                            {
                                // Update position buttons
                                bool canDecrement = Position.Quantity > value;
                                // Decrement needs the position to stay above zero after removing
                                // value, so with Quantity 3 a value of 2 is allowed but 3 is not.
                                // Increment must keep the total within EntriesPerDirection: with
                                // Quantity 3, value 2 and a limit of 4, the total of 5 disables
                                // it.
                                bool canIncrement = Position.Quantity + value <= EntriesPerDirection;

                                positionDecrementButton.Content = $"-{value}";
                                positionIncrementButton.Content = $"+{value}";
                                positionDecrementButton.IsEnabled = canDecrement;
                                positionIncrementButton.IsEnabled = canIncrement;

                                // Update colors and states
                                if (Position.MarketPosition == MarketPosition.Long)
                                {
                                    // On a long, adding contracts buys and gets BullColor while
                                    // reducing gets BearColor; the short branch swaps them because
                                    // adding to a short sells. A disabled button gets grey in
                                    // either case.
                                    positionIncrementButton.Background = canIncrement ? BullColor : System.Windows.Media.Brushes.LightGray;
                                    positionIncrementButton.Foreground = canIncrement ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.DarkGray;
                                    positionDecrementButton.Background = canDecrement ? BearColor : System.Windows.Media.Brushes.LightGray;
                                    positionDecrementButton.Foreground = canDecrement ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.DarkGray;
                                }
                                else
                                {
                                    positionIncrementButton.Background = canIncrement ? BearColor : System.Windows.Media.Brushes.LightGray;
                                    positionIncrementButton.Foreground = canIncrement ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.DarkGray;
                                    positionDecrementButton.Background = canDecrement ? BullColor : System.Windows.Media.Brushes.LightGray;
                                    positionDecrementButton.Foreground = canDecrement ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.DarkGray;
                                }
                            }
                        });

                        // These refreshes run at once, before the queued button update, so the
                        // risk and profit-target displays already use the new Contracts.
                        UpdateRiskDisplay();
                        UpdatePTDisplay();
                    }
                });

            // Reset button
            resetButton = new Button
            {
                Content = "RESET",
                Width = 60,
                MinWidth = 60,
                MaxWidth = 60,
                Height = 20,
                Background = BullColor,
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(10, 0, 0, 0),
                FontWeight = FontWeights.Bold,
                IsEnabled = !hasActivePosition,
                FontSize = 9,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // Darken the button on hover
            resetButton.MouseEnter += (s, e) =>
            {
                // Only an enabled button darkens, so the disabled reset button shown during an
                // open position keeps its look.
                if (resetButton.IsEnabled)
                {
                    // BullColor must be a SolidColorBrush here or the cast throws. Each channel
                    // drops by 20 and is clamped at 0, so R 100 becomes 80 while R 10 becomes 0
                    // instead of wrapping round through the byte cast.
                    var currentColor = ((System.Windows.Media.SolidColorBrush)BullColor).Color;
                    resetButton.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(255,
                        (byte)Math.Max(0, currentColor.R - 20),
                        (byte)Math.Max(0, currentColor.G - 20),
                        (byte)Math.Max(0, currentColor.B - 20)));
                }
            };

            resetButton.MouseLeave += (s, e) =>
            {
                if (resetButton.IsEnabled)
                {
                    // Restores the plain BullColor brush, undoing the darker hover brush.
                    resetButton.Background = BullColor;
                }
            };

            // Clicks are routed to OnResetButtonClick, which also ignores them while a position is
            // open.
            resetButton.Click += OnResetButtonClick;
            contractsRow.Children.Add(resetButton);


            // Risk percentage input
            var riskRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 5)
            };

            // Create input with right aligned text
            riskInput = new TextBox
            {
                Width = 50,
                Height = 20,
                Margin = new Thickness(0, 0, 10, 0),
                Text = RiskPercent.ToString("F2"),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // Every keystroke runs ValidateDoubleInput with the 0.1 to 10 range. Values outside it
            // leave RiskPercent as it was.
            AddNumericValidation(riskInput);
            riskInput.TextChanged += (s, e) => ValidateDoubleInput(s as TextBox, "RiskPercent", 0.1, 10.0);
            // When focus leaves, a parseable value is rewritten with two decimals, so "1.5"
            // becomes "1.50". Unparseable text is left for ValidateDoubleInput to handle.
            riskInput.LostFocus += (s, e) => {
                if (double.TryParse(riskInput.Text, out double value))
                    riskInput.Text = value.ToString("F2");
            };

            // Add the label
            var riskLabel = new TextBlock
            {
                Text = "Risk %",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };

            // Create preset buttons container with fixed width
            var riskButtonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Width = 99,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Create buttons with consistent sizing
            riskQuarterButton = new Button
            {
                Content = "0.25",
                Height = 22,
                Width = 36,
                MinWidth = 22,
                MaxWidth = 36,
                Margin = new Thickness(0, 0, 1, 0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
                BorderThickness = new Thickness(1),
                FontSize = 9,
                Foreground = System.Windows.Media.Brushes.Black,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            riskHalfButton = new Button
            {
                Content = "0.5",
                Height = 22,
                Width = 30,
                MinWidth = 22,
                MaxWidth = 30,
                Margin = new Thickness(0, 0, 1, 0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
                BorderThickness = new Thickness(1),
                FontSize = 9,
                Foreground = System.Windows.Media.Brushes.Black,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            riskOneButton = new Button
            {
                Content = "1.0",
                Height = 22,
                Width = 30,
                MinWidth = 22,
                MaxWidth = 30,
                Margin = new Thickness(0, 0, 1, 0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
                BorderThickness = new Thickness(1),
                FontSize = 9,
                Foreground = System.Windows.Media.Brushes.Black,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            Grid.SetColumn(riskQuarterButton, 0);
            Grid.SetColumn(riskHalfButton, 1);
            Grid.SetColumn(riskOneButton, 2);

            // Buttons are added left to right as 0.25, 0.5 and 1.0. The widths 36, 30 and 30 plus
            // three 1-pixel right margins add up to exactly the panel's fixed width of 99.
            riskButtonsPanel.Children.Add(riskQuarterButton);
            riskButtonsPanel.Children.Add(riskHalfButton);
            riskButtonsPanel.Children.Add(riskOneButton);

            // Add click events
            riskQuarterButton.Click += (s, e) => { RiskPercent = 0.25; riskInput.Text = "0.25"; UpdateRiskDisplay(); UpdatePTDisplay(); };
            // Besides setting RiskPercent directly, each preset writes riskInput.Text. That raises
            // TextChanged, so ValidateDoubleInput stores the same value again and runs
            // ValidateRiskPercent, and the daily loss check still applies to presets.
            riskHalfButton.Click += (s, e) => { RiskPercent = 0.5; riskInput.Text = "0.50"; UpdateRiskDisplay(); UpdatePTDisplay(); };
            riskOneButton.Click += (s, e) => { RiskPercent = 1.0; riskInput.Text = "1.00"; UpdateRiskDisplay(); UpdatePTDisplay(); };

            // Add hover effects
            riskQuarterButton.MouseEnter += (s, e) => riskQuarterButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230));
            // Hover shades to 230 grey, and leaving restores 245, the same shade each button is
            // created with.
            riskQuarterButton.MouseLeave += (s, e) => riskQuarterButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));
            riskHalfButton.MouseEnter += (s, e) => riskHalfButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230));
            riskHalfButton.MouseLeave += (s, e) => riskHalfButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));
            riskOneButton.MouseEnter += (s, e) => riskOneButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230));
            riskOneButton.MouseLeave += (s, e) => riskOneButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));

            // Assemble the row
            riskRow.Children.Add(riskInput);
            riskRow.Children.Add(riskLabel);
            // The label sits between the typed value and the preset buttons.
            riskRow.Children.Add(riskButtonsPanel);

            // TP1 controls
            var tp1Row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 5)
            };

            // TP1 Enable checkbox
            tp1EnabledCheckbox = new CheckBox
            {
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Checking only sets the flag while flat. With an open position, UpdateTPLines draws
            // the TP1 level right away.
            tp1EnabledCheckbox.Checked += (s, e) => {
                tp1Enabled = true;
                if (hasActivePosition)
                {
                    UpdateTPLines();
                }
            };
            // Unchecking removes both the line and its text label, whether or not a position is
            // open.
            tp1EnabledCheckbox.Unchecked += (s, e) => {
                tp1Enabled = false;
                RemoveDrawObject(TP1_LINE_ID);
                RemoveDrawObject(TP1_TEXT_ID);
            };

            tp1RRInput = new TextBox
            {
                Width = 50,
                Height = 20,
                Margin = new Thickness(0, 0, 10, 0),
                Text = TP1RR.ToString("F2"),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            AddNumericValidation(tp1RRInput);

            // Add TextChanged validation
            tp1RRInput.TextChanged += (s, e) => {
                // Only typing in the focused box updates TP1RR, so text set in code, such as the
                // reformatting on focus loss or a reset, does not store anything through this
                // handler.
                if (!tp1RRInput.IsFocused) return;
                // The range here includes 0, although IsValidTPPrice treats any ratio at or below
                // 0 as invalid once a position is open.
                if (double.TryParse(tp1RRInput.Text, out double value) && value >= 0 && value <= 100)
                {
                    TP1RR = value;
                }
            };

            // On leaving the box, a parseable value is reformatted to two decimals. With an open
            // position it is checked against entry before TP1RR is stored.
            tp1RRInput.LostFocus += (s, e) => {
                if (double.TryParse(tp1RRInput.Text, out double value))
                {
                    tp1RRInput.Text = value.ToString("F2");

                    // Check if TP price is valid before updating
                    if (hasActivePosition)
                    {
                        // An invalid ratio turns the text red. If TP1 was checked, it is unchecked
                        // and its drawn objects are removed.
                        bool validTP = IsValidTPPrice(value);
                        tp1RRInput.Foreground = validTP ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Red;

                        if (!validTP && tp1EnabledCheckbox.IsChecked == true)
                        {
                            tp1EnabledCheckbox.IsChecked = false;
                            RemoveDrawObject(TP1_LINE_ID);
                            RemoveDrawObject(TP1_TEXT_ID);
                        }

                        // Only a valid ratio is stored from this handler, and the TP1 line is then
                        // redrawn at the new level.
                        if (validTP)
                        {
                            TP1RR = value;
                            UpdateTPLines();
                        }
                    }
                    else
                    {
                        // While flat there is no entry price to test against, so the value is
                        // stored as typed.
                        TP1RR = value;
                    }
                }
            };

            var tp1Label = new TextBlock
            {
                Text = "TP1 Risk/Reward",
                VerticalAlignment = VerticalAlignment.Center
            };

            tp1Row.Children.Add(tp1EnabledCheckbox);
            tp1Row.Children.Add(tp1RRInput);
            tp1Row.Children.Add(tp1Label);

            // TP2 in its own row
            var tp2Row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 5)
            };

            // TP2 Enable checkbox
            tp2EnabledCheckbox = new CheckBox
            {
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // TP2 lines are drawn only when the position holds more contracts than TP1 will close.
            // With Quantity 3 and TP1Contracts 3, checking only sets the flag.
            tp2EnabledCheckbox.Checked += (s, e) => {
                tp2Enabled = true;
                if (hasActivePosition && Position.Quantity > TP1Contracts)
                {
                    UpdateTPLines();
                }
            };
            // Clears the flag and removes the TP2 line and its text.
            tp2EnabledCheckbox.Unchecked += (s, e) => {
                tp2Enabled = false;
                RemoveDrawObject(TP2_LINE_ID);
                RemoveDrawObject(TP2_TEXT_ID);
            };

            tp2RRInput = new TextBox
            {
                Width = 50,
                Height = 20,
                Margin = new Thickness(0, 0, 10, 0),
                Text = TP2RR.ToString("F2"),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            AddNumericValidation(tp2RRInput);

            // Add TextChanged validation
            tp2RRInput.TextChanged += (s, e) => {
                // As with TP1, only typing in the focused box writes TP2RR, and the range is 0 to
                // 100.
                if (!tp2RRInput.IsFocused) return;
                if (double.TryParse(tp2RRInput.Text, out double value) && value >= 0 && value <= 100)
                {
                    TP2RR = value;
                }
            };

            // Same sequence as TP1 on focus loss: reformat, and with an open position validate,
            // mark the text red, uncheck and clear the drawings when invalid, or store and redraw
            // when valid.
            tp2RRInput.LostFocus += (s, e) => {
                if (double.TryParse(tp2RRInput.Text, out double value))
                {
                    tp2RRInput.Text = value.ToString("F2");

                    // Check if TP price is valid before updating
                    if (hasActivePosition)
                    {
                        bool validTP = IsValidTPPrice(value);
                        tp2RRInput.Foreground = validTP ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Red;

                        if (!validTP && tp2EnabledCheckbox.IsChecked == true)
                        {
                            tp2EnabledCheckbox.IsChecked = false;
                            RemoveDrawObject(TP2_LINE_ID);
                            RemoveDrawObject(TP2_TEXT_ID);
                        }

                        if (validTP)
                        {
                            TP2RR = value;
                            UpdateTPLines();
                        }
                    }
                    else
                    {
                        TP2RR = value;
                    }
                }
            };

            var tp2Label = new TextBlock
            {
                Text = "TP2 Risk/Reward",
                VerticalAlignment = VerticalAlignment.Center
            };

            tp2Row.Children.Add(tp2EnabledCheckbox);
            tp2Row.Children.Add(tp2RRInput);
            tp2Row.Children.Add(tp2Label);

            // TP1 Contracts row with its own contracts input
            var tp1ContractsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 5)
            };

            // The upper bound supplier is evaluated on each use, so it tracks the live position
            // size while in a trade and Contracts while flat.
            tp1ContractsInput = new TextBox();
            CreateIntegerInput(tp1ContractsRow, tp1ContractsInput, "TP1 Contracts", TP1Contracts, 1,
                () => hasActivePosition ? Position.Quantity : Contracts,
                value => {
                    // In a trade the value must be 1 to Position.Quantity, then lines and checkbox
                    // states are refreshed. When flat it must be 1 to Contracts, so with Contracts
                    // 4 a value of 5 is ignored.
                    if (hasActivePosition)
                    {
                        if (value >= 1 && value <= Position.Quantity)
                        {
                            TP1Contracts = value;
                            // Update TP lines if active
                            UpdateTPLines();
                            // TP2's availability depends on TP1Contracts, so the checkbox states
                            // are evaluated again after it changes.
                            UpdateTPCheckboxStates();
                        }
                    }
                    else if (value >= 1 && value <= Contracts)
                    {
                        TP1Contracts = value;
                    }
                });

            // Add all rows to main panel
            mainPanel.Children.Add(contractsRow);
            // The order of these rows is the top-to-bottom order of the panel, under the account
            // line added earlier.
            mainPanel.Children.Add(riskRow);
            mainPanel.Children.Add(tp1Row);
            mainPanel.Children.Add(tp2Row);
            mainPanel.Children.Add(tp1ContractsRow);

            // Create the expander with the main panel
            optionsExpander = new Expander
            {
                Header = "Risk Management",
                IsExpanded = true,
                Background = System.Windows.Media.Brushes.WhiteSmoke,
                Padding = new Thickness(0),
                Content = mainPanel
            };

        }

        /// <summary>
        /// Does nothing when no daily loss percent is set or the panel has not been built.
        /// Otherwise it queues ApplyDailyLossRiskLimit on the chart dispatcher. ValidateDoubleInput
        /// calls it on every accepted risk edit.
        /// </summary>
        private void ValidateRiskPercent()
        {
            if (DailyLossPercent <= 0 || riskInput == null) return;

            ChartControl.Dispatcher.InvokeAsync(ApplyDailyLossRiskLimit);
        }

        /// <summary>
        /// Resetting is refused while a position is open, matching the button being created
        /// disabled in that state.
        /// </summary>
        private void OnResetButtonClick(object sender, RoutedEventArgs e)
        {
            if (hasActivePosition)
            {
                return;
            }

            // The restore is queued on the dispatcher because it writes many control properties.
            ChartControl.Dispatcher.InvokeAsync(() =>
            {
                // Restore original values
                Contracts = originalContracts;
                // Each property is set back from its stored original, including daily goal, daily
                // loss, drawdown and equity target values.
                RiskPercent = originalRiskPercent;
                TP1Contracts = originalTP1Contracts;
                TP1RR = originalTP1RR;
                TP2RR = originalTP2RR;
                BERR = originalBERR;
                TargetRR = originalTargetRR;
                EnableBERR = originalEnableBERR;
                EnableTrail = originalEnableTrail;
                EnableTargets = originalEnableTargets;
                DailyGoalPercent = originalDailyGoalPercent;
                DailyLossPercent = originalDailyLossPercent;
                DrawdownLimit = originalDrawdownLimit;
                EquityTarget = originalEquityTarget;

                // Update all input field values
                contractsInput.Text = Contracts.ToString();
                // Setting riskInput.Text raises TextChanged, so ValidateDoubleInput stores
                // RiskPercent again and can run ValidateRiskPercent. The TP ratio boxes are not
                // focused, so their own TextChanged handlers ignore these writes.
                riskInput.Text = RiskPercent.ToString("F2");
                tp1ContractsInput.Text = TP1Contracts.ToString();
                tp1RRInput.Text = TP1RR.ToString("F2");
                tp2RRInput.Text = TP2RR.ToString("F2");
                beRRInput.Text = BERR.ToString("F2");
                targetRRInput.Text = TargetRR.ToString("F2");
                // originalEnableTargets equals the EnableTargets value just restored above.
                enableTargetsCheckbox.IsChecked = originalEnableTargets;
                goalInput.Text = DailyGoalPercent.ToString("F2");
                lossInput.Text = DailyLossPercent.ToString("F2");
                drawdownInput.Text = DrawdownLimit.ToString("F2");
                equityTargetInput.Text = EquityTarget.ToString("F2");

                // Update checkboxes
                tp1EnabledCheckbox.IsChecked = false;
                tp2EnabledCheckbox.IsChecked = false;
                enableBERRCheckbox.IsChecked = EnableBERR;
                trailCheckbox.IsChecked = EnableTrail;

                // Update displays
                UpdateRiskDisplay();
                // Displays are refreshed last, after every property and control holds its restored
                // value.
                UpdatePTDisplay();
            });
        }

        /// <summary>
        /// Account names starting with "Sim", in any case, are returned unchanged. For other names,
        /// everything from the first digit up to but not including the last character becomes 'x',
        /// so "ABC12345" gives "ABCxxxx5". Non-digits after the first digit are masked too, so
        /// "AB1-2" gives "ABxx2".
        /// </summary>
        private string GetObscuredAccountName(string accountName)
        {
            if (accountName.StartsWith("Sim", System.StringComparison.OrdinalIgnoreCase))
                return accountName;

            // For non-Sim accounts, obscure all digits except first and last
            int numStart = -1;
            // Scans left to right and stops at the first digit found.
            for (int i = 0; i < accountName.Length; i++)
            {
                if (char.IsDigit(accountName[i]))
                {
                    numStart = i;
                    break;
                }
            }

            // With no digit, or with the only digit being the last character (as in "Account1"),
            // there is nothing to mask and the name is returned as is.
            if (numStart == -1 || numStart >= accountName.Length - 1)
                return accountName;

            string prefix = accountName.Substring(0, numStart);
            string numberPart = new string('x', accountName.Length - numStart - 1);
            string lastDigit = accountName.Substring(accountName.Length - 1);

            return prefix + numberPart + lastDigit;
        }

        /// <summary>
        /// Returns false when flat or when the ratio is 0 or less. Otherwise the target is entry
        /// plus slDistance times the ratio for longs, or minus it for shorts. Long entry 100,
        /// slDistance 2, ratio 1.5 gives 103, which is above entry, so the result is true. The
        /// result then rests on slDistance being positive: at 0 the target equals entry and the
        /// result is false.
        /// </summary>
        private bool IsValidTPPrice(double tpRR)
        {
            if (!hasActivePosition || tpRR <= 0)
                return false;

            double targetDistance = slDistance * tpRR;
            double targetPrice = isLong ? entryPrice + targetDistance : entryPrice - targetDistance;

            // For longs, TP must be above entry
            if (isLong)
                return targetPrice > entryPrice;

            // For shorts, TP must be below entry
            return targetPrice < entryPrice;
        }

        /// <summary>
        /// Does nothing when flat. Otherwise it queues on the dispatcher a check of both TP
        /// checkboxes against the current ratios, TP1Contracts and position size.
        /// </summary>
        private void UpdateTPCheckboxStates()
        {
            if (!hasActivePosition)
                return;

            ChartControl.Dispatcher.InvokeAsync(() =>
            {
                bool tp1Valid = IsValidTPPrice(TP1RR);
                // TP1 can run only if its contract count does not exceed what is held:
                // TP1Contracts 3 against Quantity 2 makes it unusable.
                bool canExecuteTP1 = !(TP1Contracts > Position.Quantity);
                bool tp1Usable = tp1Valid && canExecuteTP1;

                // Update TP1
                tp1EnabledCheckbox.IsEnabled = tp1Usable;
                // TP1's red text reflects both price validity and contract count.
                tp1RRInput.Foreground = tp1Usable ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Red;

                bool tp2Valid = IsValidTPPrice(TP2RR);
                // TP2 needs contracts left after TP1: Quantity 2 with TP1Contracts 2 leaves none.
                bool canExecuteTP2 = Position.Quantity > TP1Contracts;

                if (tp2EnabledCheckbox.IsChecked == true)
                {
                    // A checked TP2 box stays enabled while its price is valid and any contracts
                    // remain, even after TP1 has filled and reduced the position.
                    tp2EnabledCheckbox.IsEnabled = tp2Valid && Position.Quantity > 0;
                }
                else
                {
                    // An unchecked TP2 box can be enabled only while its price is valid, TP1 has
                    // not been hit and contracts would remain after TP1.
                    tp2EnabledCheckbox.IsEnabled = tp2Valid && !tp1Hit && canExecuteTP2;
                }
                // TP2's colour reflects price validity only, unlike TP1's.
                tp2RRInput.Foreground = tp2Valid ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Red;
            });
        }

        /// <summary>
        /// Accepts only integers from 1 to 100. Other text leaves Contracts and the buttons as they
        /// were.
        /// </summary>
        private void OnContractsTextChanged(object sender, EventArgs e)
        {
            if (contractsInput == null) return;

            // Only accept valid integers between 1 and 100
            if (int.TryParse(contractsInput.Text, out int value) && value >= 1 && value <= 100)
            {
                Contracts = value;
                // The queued update reads Contracts when it runs, not when it was queued, so a
                // later edit made before it runs is the one shown.
                ChartControl.Dispatcher.InvokeAsync(() =>
                {
                    if (hasActivePosition)
                    {
                        // Update both buttons
                        bool canDecrement = Position.Quantity > Contracts;
                        positionDecrementButton.IsEnabled = canDecrement;
                        positionDecrementButton.Content = $"-{Contracts}";
                        if (canDecrement)
                        {
                            // Reducing a long sells and reducing a short buys, hence BearColor for
                            // long and BullColor for short.
                            positionDecrementButton.Background = Position.MarketPosition == MarketPosition.Long ?
                                BearColor : BullColor;
                            positionDecrementButton.Foreground = System.Windows.Media.Brushes.White;
                        }
                        else
                        {
                            positionDecrementButton.Background = System.Windows.Media.Brushes.LightGray;
                            positionDecrementButton.Foreground = System.Windows.Media.Brushes.DarkGray;
                        }

                        // Adding is allowed only while the total stays within EntriesPerDirection.
                        bool canIncrement = Position.Quantity + Contracts <= EntriesPerDirection;
                        positionIncrementButton.IsEnabled = canIncrement;
                        positionIncrementButton.Content = $"+{Contracts}";
                        if (canIncrement)
                        {
                            positionIncrementButton.Background = Position.MarketPosition == MarketPosition.Long ?
                                BullColor : BearColor;
                            positionIncrementButton.Foreground = System.Windows.Media.Brushes.White;
                        }
                        else
                        {
                            positionIncrementButton.Background = System.Windows.Media.Brushes.LightGray;
                            positionIncrementButton.Foreground = System.Windows.Media.Brushes.DarkGray;
                        }
                    }
                });
                // The displays refresh immediately, ahead of the queued button update.
                UpdateRiskDisplay();
                UpdatePTDisplay();
            }
        }

        /// <summary>
        /// Stores an in-range value into the property named by propertyName, then refreshes the
        /// risk display. An unparseable or out-of-range value is left alone while the box is
        /// focused, so partial typing such as "0." survives. Once focus is gone, the box is reset
        /// to the stored value.
        /// </summary>
        private void ValidateDoubleInput(TextBox textBox, string propertyName, double min, double max)
        {
            if (textBox == null) return;

            if (double.TryParse(textBox.Text, out double value))
            {
                if (value >= min && value <= max)
                {
                    switch (propertyName)
                    {
                        // Risk also runs the daily loss check and refreshes the profit-target
                        // display, which the other cases do not.
                        case "RiskPercent":
                            RiskPercent = value;
                            ValidateRiskPercent();
                            UpdatePTDisplay();
                            break;
                        case "TP1RR":
                            TP1RR = value;
                            break;
                        case "TP2RR":
                            TP2RR = value;
                            break;
                        case "BERR":
                            // BERR is stored only during an open position and before beRRReached
                            // is set, so values typed while flat or after break-even is reached
                            // are discarded.
                            if (hasActivePosition && !beRRReached)
                            {
                                BERR = value;
                            }
                            break;
                        case "TargetRR":
                            // During a position the target price is worked out from the new ratio.
                            // Long entry 100, slDistance 2 and value 3 give 106.
                            if (hasActivePosition)
                            {
                                // Update target line position
                                double targetDistance = slDistance * value;
                                double targetPrice = isLong ? entryPrice + targetDistance : entryPrice - targetDistance;

                                // First check if new price would be valid
                                bool isValid = true;

                                // Check against BE line if it exists
                                var beLine = DrawObjects[BE_LINE_ID] as HorizontalLine;
                                // If no HorizontalLine is found under BE_LINE_ID, isValid stays
                                // true. Otherwise the target is invalid when it falls on the wrong
                                // side of the break-even price, or when the market (ask for longs,
                                // bid for shorts) is already beyond it.
                                if (beLine != null)
                                {
                                    double bePrice = beLine.StartAnchor.Price;
                                    bool crossesBE = isLong ? targetPrice < bePrice : targetPrice > bePrice;
                                    double marketPrice = isLong ? GetCurrentAsk() : GetCurrentBid();
                                    bool marketPastTarget = isLong ? marketPrice > targetPrice : marketPrice < targetPrice;
                                    isValid = !crossesBE && !marketPastTarget;
                                }

                                // Update the line position regardless - this ensures visual feedback
                                var line = DrawObjects[TARGET_LINE_ID] as HorizontalLine;
                                // The target line is moved even when invalid, so the chart shows
                                // where the new ratio would put it.
                                if (line != null)
                                {
                                    line.StartAnchor.Price = targetPrice;
                                    line.EndAnchor.Price = targetPrice;
                                }

                                // Update display to show if position is valid
                                ChartControl.Dispatcher.InvokeAsync(() => {
                                    // An invalid target turns the label red and switches trailing
                                    // off, along with its checkbox when that exists.
                                    targetRRLabel.Foreground = isValid ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Red;
                                    // Disable trail if line is invalid
                                    if (!isValid && EnableTrail)
                                    {
                                        EnableTrail = false;
                                        if (trailCheckbox != null)
                                            trailCheckbox.IsChecked = false;
                                    }
                                });
                            }
                            // TargetRR is stored whether or not the new level passed the checks,
                            // and also when flat.
                            TargetRR = value;
                            break;
                    }
                    // Runs for every in-range value, including property names that match no case.
                    UpdateRiskDisplay();
                }
                else if (!textBox.IsFocused)
                {
                    // Reached only when the box is not focused, so a value typed out of range is
                    // replaced by the current stored value.
                    textBox.Text = GetPropertyValue(propertyName).ToString();
                }
            }
            else if (!textBox.IsFocused)
            {
                textBox.Text = GetPropertyValue(propertyName).ToString();
            }
        }
    }
}
