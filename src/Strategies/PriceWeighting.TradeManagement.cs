/*
 * Reacts to position, order and tick events to manage one open trade: a break-even line, a
 * trailing-target line and two take-profit levels, all priced as entry plus or minus a multiple of
 * slDistance. On each tick OnMarketData refreshes the PT display, rechecks risk when realized P/L
 * moves, then redraws the draggable lines through UpdateLines and tests crossings through
 * CheckPriceAction or CheckTargetPrice before firing any TP exits. When a user drags a line, its
 * new price is turned back into an R multiple and stored in BERR or TargetRR. OnPositionUpdate
 * snapshots a closed trade into ptool and clears shared fields through ResetState. Fields change
 * at once, while UI changes are queued on ChartControl.Dispatcher and run later on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Timers;
using NinjaTrader.Gui;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class PriceWeighting : Strategy
	{
		/// <summary>
		/// Runs on each position change. A flat update tears the trade down once and draws its
		/// final result. A non-flat update, which also covers scale-ins and partial exits,
		/// refreshes the entry price, the size and the line state.
		/// </summary>
		protected override void OnPositionUpdate(Position position, double averagePrice, int quantity, MarketPosition marketPosition)
		{
			Print($"OnPositionUpdate called with account {position.Account.Name}");
			// Updates for other instruments or accounts are ignored, so a position elsewhere
			// cannot close or reset this trade.
			if  (position.Instrument != Instrument)
			{
				return;
			}
			
			// Filter account
			if (position.Account.Name != Account.Name)
				return;
			
			// The teardown runs only while currentPositionId is set, and ResetState clears it, so
			// a repeated flat update does nothing here.
			if (marketPosition == MarketPosition.Flat)
			{
				// Position closed
				if (!string.IsNullOrEmpty(currentPositionId))
				{
					if (ptDisplayEnabled)
					{
						positionEndTime = Time[0];
						ptEndTime = positionEndTime.Value;
						
						// Calculate final price movement
						double closePrice = Close[0];
						// Example: long entry 100 closed at 103 gives +3, so the close replaces
						// the target; short entry 100 closed at 103 gives -3, so it replaces the
						// stop.
						double priceMove = isLong ? closePrice - entryPrice : entryPrice - closePrice;
						
						// Determine SL/Target
						double finalStop = originalStopPrice;
						double finalTarget = originalTargetPrice;
						
						// A move of exactly zero takes the losing branch and is drawn as a
						// stop-out.
						if (priceMove > 0)
						{
							// Profitable trade - Price hit Target
							finalTarget = closePrice;
						}
						else
						{
							// Losing trade - Price hit Stop Loss
							finalStop = closePrice;
						}
						
						// Update PT display with closed position data
						ptool.ClearDrawings();
						// originalContracts holds the largest size seen while open, so a trade
						// that was partly exited is still drawn at its full size.
						ptool.FixedContracts = originalContracts;  // Ensure original contracts maintained
						ptool.CreateDrawings(
							positionStartTime.Value,
							positionEndTime.Value,
							entryPrice,
							finalStop,
							finalTarget,
							isLong
						);
						
						// While this flag is set, the open-position branch below does not call
						// CreatePositionPTDisplay, so the closed-trade snapshot stays on the
						// chart.
						ptShowingClosedPosition = true;
					}

				    // This lambda is queued before the ones ResetState and the block below queue,
				    // and same-priority dispatcher work runs in queue order.
				    ChartControl.Dispatcher.InvokeAsync(() => 
				    {
				        tp1EnabledCheckbox.IsChecked = false;
				        tp2EnabledCheckbox.IsChecked = false;
				        tp1EnabledCheckbox.IsEnabled = true;
				        tp2EnabledCheckbox.IsEnabled = true;
				        tp1RRInput.Foreground = Brushes.Black;
				        tp2RRInput.Foreground = Brushes.Black;
				        
				        if (resetButton != null)
				        {
				            // This runs inside the flat branch, so the comparison is true here and
				            // the button shows enabled in BullColor.
				            resetButton.IsEnabled = marketPosition == MarketPosition.Flat;
				            resetButton.Background = resetButton.IsEnabled ? BullColor : Brushes.LightGray;
				            resetButton.Foreground = resetButton.IsEnabled ? Brushes.White : Brushes.DarkGray;
				        }
				    });
					ResetState();
					currentPositionId = string.Empty;
				    ChartControl.Dispatcher.InvokeAsync(() =>
				    {
				        if (resetButton != null)
				        {
				            resetButton.IsEnabled = marketPosition == MarketPosition.Flat;
				            resetButton.Background = resetButton.IsEnabled ? BullColor : Brushes.LightGray;
				            resetButton.Foreground = resetButton.IsEnabled ? Brushes.White : Brushes.DarkGray;
				        }
				
				        // The lambda reads TP1RR and TP2RR when it runs, which is after ResetState
				        // has restored them to their original values.
				        tp1RRInput.Text = TP1RR.ToString("F2");
				        tp2RRInput.Text = TP2RR.ToString("F2");
				        EnablePTControls();
				        UpdatePTButtonsForPosition();
				    });
					// The same redraws run again after the if/else, so a closed trade gets them
					// twice.
					UpdateButtonVisibility();
					UpdateTargetLines();
				}
			}
			else
			{
				// New position opened
				entryPrice = position.AveragePrice;
				// Example: 3 contracts, then 1 left after a partial exit, keeps originalContracts
				// at 3 while the PT display below gets 1.
				originalContracts = Math.Max(originalContracts, position.Quantity);  // A partial exit keeps the size the position reached
				if (ptAvailable && ptDisplayEnabled && !ptShowingClosedPosition)
				{
					ptool.FixedContracts = position.Quantity;
					CreatePositionPTDisplay();
				}

				// This reads the strategy's own Position and not the position argument. TP2 is
				// cleared only once TP1 has hit and that position has no quantity left.
				if (tp1Hit && tp2Enabled && Position.Quantity <= 0)
				{
					ChartControl.Dispatcher.InvokeAsync(() => tp2EnabledCheckbox.IsChecked = false);
					RemoveDrawObject(TP2_LINE_ID);
					RemoveDrawObject(TP2_TEXT_ID);
				}

				// Until trailing starts, each position update removes the target line. UpdateLines
				// then redraws it at entry plus or minus slDistance × TargetRR when it finds no
				// line.
				if (!isTrailing && EnableTrail && TargetRR > 0)
				{
					RemoveDrawObject(TARGET_LINE_ID);
					RemoveDrawObject(TARGET_TEXT_ID);
				}
				UpdateTPCheckboxStates();
			}
			
			UpdateButtonVisibility();
			UpdateTargetLines();
			UpdateTPLines();			
		}

		/// <summary>
		/// Only this account's orders are handled. An error is logged in full and returns before
		/// any state changes.
		/// </summary>
		protected override void OnOrderUpdate(Order order, double limitPrice, double stopPrice, int quantity, int filled, double averageFillPrice, OrderState orderState, DateTime time, ErrorCode error, string nativeError)
		{
			// Filter account
			if (order.Account.Name != Account.Name)
				return;
			
		    try
		    {
		        if (error != ErrorCode.NoError)
		            {
		                Print($"\n=== OnOrderUpdate: Order Error ===");
		                Print($"Order Name: {order.Name}");
		                Print($"Order Type: {order.OrderType}");
		                Print($"Error Code: {error}");
		                Print($"Native Error: {nativeError}");
		                Print($"Order State: {orderState}");
		                Print($"Time: {time}");
		                Print($"Stop Price: {stopPrice}");
		                Print($"Quantity: {quantity}");
		                return;
		            }

		        // A stop-market order named "Stop loss" that is live or filled is taken as the
		        // current stop, and the stop is flagged as user-modified.
		        if (order.Name == "Stop loss" && order.OrderType == OrderType.StopMarket)
		        {
		            if (orderState == OrderState.Submitted || orderState == OrderState.Accepted || orderState == OrderState.Filled)
		            {
		                targetStopPrice = order.StopPrice;
		                userModifiedStop = true;
		            }
		        }
                
    			UpdateButtonVisibility();
		    }
		    catch (Exception ex)
		    {
		        Print($"Error in OnOrderUpdate: {ex.Message}");
		    }
		}
		
		/// <summary>
		/// Order matters here: PT display and P/L checks run on every update, even with no
		/// position, and trade logic runs only after the guard below.
		/// </summary>
		protected override void OnMarketData(MarketDataEventArgs marketDataUpdate)
		{
			// First handle PT Display updates
			if (ptAvailable)
			{
				// Check if we need to update PT Display
				DateTime currentBarTime = Time[0];
				// A bar time later than lastBarTime marks the first update of a new bar, which
				// refreshes the PT display once per bar. Follow mode also refreshes it on every
				// Last trade.
				if (currentBarTime > lastBarTime)
				{
					lastBarTime = currentBarTime;
					UpdatePTDisplay();
					UpdateTargetLines();
				}
				if (ptAvailable && ptDisplayEnabled && ptFollowMode && 
				    marketDataUpdate.MarketDataType == MarketDataType.Last)
				{
					UpdatePTDisplay();
					UpdateTargetLines();
				}				
			}
			
			double currentPL = Account.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar);
			// Only changes larger than one cent count. Example: 250.00 to 250.005 is skipped, and
			// 250.00 to 262.50 triggers ValidateRiskPercent.
			if (Math.Abs(currentPL - lastRealizedPL) > 0.01)
			{
				lastRealizedPL = currentPL;
				ValidateRiskPercent();
			}

			// Existing strategy market data handling
			if (!hasActivePosition || slDistance == 0)
				return;

			try
		    {
		        if (marketDataUpdate.MarketDataType == MarketDataType.Last)
		        {
		            UpdateTPCheckboxStates();
		        }

				// While trailing, lines are redrawn and the target is checked only between a trail
				// hit and the next checkingPrice set. Before trailing, lines follow every update
				// but crossings are tested on Last trades only.
				if (isTrailing)
				{
					if (checkingPrice)
					{
						UpdateLines();
						CheckTargetPrice();
					}
				}
				else
				{
					UpdateLines();
					if (marketDataUpdate.MarketDataType == MarketDataType.Last)
					{
						CheckPriceAction();
					}
				}
				
				UpdateTargetLines();

				if (marketDataUpdate.MarketDataType == MarketDataType.Last)
				{
					double currentPrice = marketDataUpdate.Price;
					
					// TP1 fires once: tp1Hit blocks repeats, and a zero tp1Price means the level
					// was never priced. Example: a long with tp1Price 105 and a Last of 105.25
					// exits TP1Contracts.
					if (tp1Enabled && !tp1Hit && tp1Price != 0)
					{
						if ((isLong && currentPrice >= tp1Price) ||
							(!isLong && currentPrice <= tp1Price))
						{
							tp1Hit = true;
							ChartControl.Dispatcher.InvokeAsync(() => tp1EnabledCheckbox.IsChecked = false);
							RemoveDrawObject(TP1_LINE_ID);
							RemoveDrawObject(TP1_TEXT_ID);

							if (isLong)
								ExitLong(TP1Contracts);
							else
								ExitShort(TP1Contracts);
						}
					}
					
					// TP2 exits the whole remaining position. Clearing tp2Enabled first keeps
					// later ticks from sending another exit.
					if (tp2Enabled && tp2Price != 0 && Position.Quantity > 0)
					{
						if ((isLong && currentPrice >= tp2Price) ||
							(!isLong && currentPrice <= tp2Price))
						{
							tp2Enabled = false;
							ChartControl.Dispatcher.InvokeAsync(() => tp2EnabledCheckbox.IsChecked = false);

							if (isLong)
								ExitLong();
							else
								ExitShort();
						}
					}
				}				
		    }
		    catch (Exception ex)
		    {
		        Print($"Error in OnMarketData: {ex.Message}");
		    }
		}

		/// <summary>
		/// Sets the trailing stop at the extreme of the current and previous bar. Example: lows of
		/// 101.5 and 100.75 give a long stop of 100.75. It needs at least two bars.
		/// </summary>
		private void PriceWeightTrail()
		{
			if (isLong)
				targetStopPrice = Math.Min(Low[0], Low[1]);
			else
				targetStopPrice = Math.Max(High[0], High[1]);
		}

		/// <summary>
		/// Removes every chart object except the TP lines and labels, which RemoveTPDrawings
		/// handles.
		/// </summary>
		private void CleanupDrawings()
		{
			RemoveDrawObject(TARGET_LINE_ID);
			RemoveDrawObject(TARGET_TEXT_ID);
			RemoveDrawObject(BE_LINE_ID);
			RemoveDrawObject(BE_TEXT_ID);
			RemoveDrawObject(RISK_TEXT_ID);
			RemoveDrawObject(ACCOUNT_TEXT_ID);
			RemoveDrawObject(TARGET_GOAL_LINE);
			RemoveDrawObject(TARGET_LOSS_LINE);
			RemoveDrawObject(TARGET_BE_LINE);
			RemoveDrawObject(TARGET_DD_LINE);
			RemoveDrawObject(TARGET_GOAL_TEXT);
			RemoveDrawObject(TARGET_LOSS_TEXT);
			RemoveDrawObject(TARGET_BE_TEXT);
			RemoveDrawObject(TARGET_DD_TEXT);
		}

		/// <summary>
		/// Fields are cleared before the drawing calls, so those calls already see no active
		/// position and a zero stop distance.
		/// </summary>
		private void ResetState()
		{
			// Reset basic state only
			targetRRReached = false;
			beRRReached = false;
			slDistance = 0;
			entryPrice = 0;
			targetStopPrice = 0;
			tp1Price = 0;
			tp2Price = 0;
			currentStopPrice = 0;
			userModifiedStop = false;
			currentPositionId = string.Empty;
			isLong = false;
			hasActivePosition = false;
			isTrailing = false;
			previousTargetPrice = 0;
			newTargetPrice = 0;
			waitingForPattern = false;
			checkingPrice = false;
			
			// Draw and UI cleanup
			ptEndTime = DateTime.MinValue;
			CleanupDrawings();
			UpdateRiskDisplay();
			RemoveTargetLines();
			UpdateTargetLines();
			ResetTPControls();
			RemoveTPDrawings();
			
			// Reset values back to original UI settings
			TP1RR = originalTP1RR;
			TP2RR = originalTP2RR;
			BERR = originalBERR;
			TargetRR = originalTargetRR;
			
			// Reset UI controls
			ChartControl.Dispatcher.InvokeAsync(() =>
			{
				tp1EnabledCheckbox.IsChecked = false;
				tp2EnabledCheckbox.IsChecked = false;
				tp1EnabledCheckbox.IsEnabled = true;
				tp2EnabledCheckbox.IsEnabled = true;
				tp1RRInput.Foreground = Brushes.Black;
				tp2RRInput.Foreground = Brushes.Black;
				tp1ContractsInput.IsEnabled = true;
				tp1RRInput.IsEnabled = true;
				tp2RRInput.IsEnabled = true;
				
				if (enableBERRCheckbox != null)
				{
					enableBERRCheckbox.IsEnabled = true;
					beRRInput.IsEnabled = true;
					beRRLabel.Foreground = Brushes.Black;
				}
				
				if (trailCheckbox != null)
				{
					trailCheckbox.IsEnabled = true;
					targetRRInput.IsEnabled = true;
					targetRRLabel.Foreground = Brushes.Black;
				}
				
				if (beRRInput != null)
				{
					beRRInput.Text = BERR.ToString("F2");
				}
				if (targetRRInput != null)
				{
					targetRRInput.Text = TargetRR.ToString("F2");
				}
				
				// Reset PT-specific states
				ptTargetLocked = false;
				ptLockedTargetPrice = 0;
				if (ptRRSelectButton != null)
					ptRRSelectButton.Content = "⌖";
			});
		}

		/// <summary>
		/// Example: long entry 100, slDistance 2 and BERR 1.5 give 103; the same values for a short
		/// give 97.
		/// </summary>
		private double CalculateBEPrice()
		{
			double rrDistance = slDistance * BERR;
			return isLong ? entryPrice + rrDistance : entryPrice - rrDistance;
		}

		/// <summary>
		/// Keeps the break-even and target lines in sync with the trade. It creates missing lines
		/// at their computed prices and turns user-dragged lines back into BERR and TargetRR. It
		/// needs two bars and a non-zero stop distance.
		/// </summary>
		private void UpdateLines()
		{
			if (ChartControl == null || CurrentBar < 1)
				return;

			if (!hasActivePosition || slDistance == 0)
				return;

			// Longs are measured against the ask and shorts against the bid.
			double currentPrice = isLong ? GetCurrentAsk() : GetCurrentBid();

			#region BE Line Logic
			if (EnableBERR && !beRRReached)
			{
				var beLine = DrawObjects[BE_LINE_ID] as HorizontalLine;
				// New lines are left unlocked and accept input, so the user can drag them. The
				// branch below then reads the dragged price.
				if (beLine == null)
				{
					// Create new BE line
					double initialBEPrice = CalculateBEPrice();
					Draw.HorizontalLine(this, BE_LINE_ID, initialBEPrice, Brushes.Yellow);
					beLine = DrawObjects[BE_LINE_ID] as HorizontalLine;
					if (beLine != null)
					{
						beLine.IsLocked = false;
						beLine.IgnoresUserInput = false;
					}
				}
				else
				{
					// Handle existing BE line
					double linePrice = beLine.StartAnchor.Price;
					// Example: entry 100, slDistance 2 and a line dragged to 103.5 give 3.5 / 2 =
					// 1.75, rounded to two places.
					double priceDistance = Math.Abs(entryPrice - linePrice);
					double newRR = Math.Round(priceDistance / slDistance, 2);

					var targetLine = DrawObjects[TARGET_LINE_ID] as HorizontalLine;
					bool crossesTarget = false;
					if (targetLine != null)
					{
						double targetPrice = targetLine.StartAnchor.Price;
						crossesTarget = isLong ? linePrice > targetPrice : linePrice < targetPrice;
					}
					
					// The line is flagged when it sits behind entry, beyond the target, or on the
					// entry side of the current bid or ask.
					bool wrongSideOfEntry = isLong ? linePrice < entryPrice : linePrice > entryPrice;
					bool wrongSideOfStop = isLong ? linePrice < currentPrice : linePrice > currentPrice;
					bool shouldDisableBECheckbox = wrongSideOfEntry || wrongSideOfStop || crossesTarget;
					bool isValid = !shouldDisableBECheckbox;

					// The label colour, the checkbox state and BERR change only when the dragged
					// RR differs from BERR by more than 0.001. A line that has not moved keeps its
					// current state.
					if (Math.Abs(newRR - BERR) > 0.001)
					{
						ChartControl.Dispatcher.InvokeAsync(() =>
						{
							beRRInput.Text = newRR.ToString("F2");
							beRRLabel.Foreground = isValid ? Brushes.Black : Brushes.Red;
							var shouldBeEnabled = !beRRReached && !shouldDisableBECheckbox;
							enableBERRCheckbox.IsEnabled = shouldBeEnabled;
							
							if (!isValid && EnableBERR)
							{
								EnableBERR = false;
								enableBERRCheckbox.IsChecked = false;
							}
						});
						// BERR changes at once, while the input text and checkbox change later on
						// the UI thread.
						BERR = newRR;
					}

					// Update BE label
					double pointDistance = Math.Abs(linePrice - currentPrice);
					string newBEText = $"Move SL to BE | {pointDistance:0.00} points";
					// The label sits two ticks beyond the line, above it for longs and below it
					// for shorts.
					double beTextOffset = isLong ? 
						linePrice + TickSize * 2 : 
						linePrice - TickSize * 2;

					var beText = DrawObjects[BE_TEXT_ID] as Text;
					if (beText == null)
					{
						Draw.Text(this, BE_TEXT_ID, newBEText, 2, beTextOffset);
					}
					else
					{
						beText.DisplayText = newBEText;
						beText.Anchor.Price = beTextOffset;
					}
				}
			}
			else
			{
				RemoveDrawObject(BE_LINE_ID);
				RemoveDrawObject(BE_TEXT_ID);
			}
			#endregion

			#region Target Line Logic
			// The target section is skipped only while trailing is waiting for a pattern. Before
			// trailing, and while trailing is checking price, the line is kept.
			if (!isTrailing || !waitingForPattern)
			{
				var targetLine = DrawObjects[TARGET_LINE_ID] as HorizontalLine;
				
				if (targetLine == null)
				{
					double tpPrice;
					// While trailing is checking price, a missing line is drawn at newTargetPrice
					// instead of an R-multiple price.
					if (isTrailing && checkingPrice) {
						tpPrice = newTargetPrice;
					} else {
						// Example: long entry 100, slDistance 2 and TargetRR 3 give 106.
						double rrDistance = slDistance * TargetRR;
						tpPrice = isLong ? entryPrice + rrDistance : entryPrice - rrDistance;
					}
					
				    if (EnableTrail)  // Only create if trailing is enabled
				    {
				        Draw.HorizontalLine(this, TARGET_LINE_ID, tpPrice, Brushes.Orange);
				        targetLine = DrawObjects[TARGET_LINE_ID] as HorizontalLine;
				        if (targetLine != null)
				        {
				            targetLine.IsLocked = false;
				            targetLine.IgnoresUserInput = false;
				        }
				    }
				}
				else
				{
					double tpPrice = targetLine.StartAnchor.Price;
					double priceDistance = Math.Abs(entryPrice - tpPrice);
					// Example: entry 100, slDistance 2 and a target dragged to 104.9 give 2.45.
					double newTargetRR = Math.Round(priceDistance / slDistance, 2);

					var beLine = DrawObjects[BE_LINE_ID] as HorizontalLine;
					bool crossesBE = false;
					if (beLine != null)
					{
						double bePrice = beLine.StartAnchor.Price;
						// A long target below the break-even line, or a short target above it, is
						// flagged.
						crossesBE = isLong ? tpPrice < bePrice : tpPrice > bePrice;
					}

					// The price has already passed the target, so the line would trigger at once.
					bool wrongSide = isLong ? currentPrice > tpPrice : currentPrice < tpPrice;
					
					// Set validity flag
					bool isValid = !wrongSide && !crossesBE;

					if (Math.Abs(newTargetRR - TargetRR) > 0.001)
					{
						ChartControl.Dispatcher.InvokeAsync(() =>
						{
							targetRRInput.Text = newTargetRR.ToString("F2");
							targetRRLabel.Foreground = isValid ? Brushes.Black : Brushes.Red;
							if (!isValid && EnableTrail)  // Only disable trail if it was enabled
							{
								EnableTrail = false;
								trailCheckbox.IsChecked = false;
							}
						});
						TargetRR = newTargetRR;
					}

				    if (EnableTrail)  // Only update target line and text if trailing is enabled
				    {
				        double pointDistance = Math.Abs(tpPrice - currentPrice);
				        // The label reads "Begin Trail" before trailing starts and "Next Trail"
				        // after.
				        string newTargetText = isTrailing ? $"Next Trail | {pointDistance:0.00} points" : $"Begin Trail | {pointDistance:0.00} points";
				        double targetTextOffset = isLong ? 
				            tpPrice + TickSize * 2 : 
				            tpPrice - TickSize * 2;

				        var targetText = DrawObjects[TARGET_TEXT_ID] as Text;
				        if (targetText == null)
				        {
				            Draw.Text(this, TARGET_TEXT_ID, newTargetText, 2, targetTextOffset);
				        }
				        else
				        {
				            targetText.DisplayText = newTargetText;
				            targetText.Anchor.Price = targetTextOffset;
				        }
				    }
				}
			}
			#endregion
		}

		/// <summary>
		/// Prices and draws the two take-profit levels. The whole body runs later inside a
		/// dispatcher lambda, so tp1Price and tp2Price, which OnMarketData tests, are set on the UI
		/// thread.
		/// </summary>
		private void UpdateTPLines()
		{
			if (!hasActivePosition || slDistance == 0)
			{
				RemoveTPDrawings();
				return;
			}

		    try
		    {
		        ChartControl.Dispatcher.InvokeAsync(() =>
		        {
		            #region TP1 Update
		            // TP1 is drawn only when its box is checked, its RR is positive, it has not
		            // hit, and its contract count fits the current position.
		            if (tp1EnabledCheckbox.IsChecked == true && 
		                TP1RR > 0 && 
		                !tp1Hit && 
		                TP1Contracts <= Position.Quantity)
		            {
		                double rrDistance = slDistance * TP1RR;
		                tp1Price = isLong ? entryPrice + rrDistance : entryPrice - rrDistance;
		                
		                var tp1Line = DrawObjects[TP1_LINE_ID] as HorizontalLine;
		                if (tp1Line == null)
		                {
		                    Draw.HorizontalLine(this, TP1_LINE_ID, tp1Price, Brushes.Orange);
		                    tp1Line = DrawObjects[TP1_LINE_ID] as HorizontalLine;
		                    if (tp1Line != null)
		                    {
		                        tp1Line.IsLocked = false;
		                        tp1Line.IgnoresUserInput = false;
		                    }
		                }
		                else
		                {
		                    tp1Line.StartAnchor.Price = tp1Price;
		                    tp1Line.EndAnchor.Price = tp1Price;
		                }

		                string tp1Text = $"TP1 ({TP1Contracts})";
		                double tp1TextOffset = isLong ? tp1Price + TickSize * 2 : tp1Price - TickSize * 2;
		                // Drawing with the same tag replaces the label, anchored at the current
		                // bar's time.
		                Draw.Text(this, TP1_TEXT_ID, true, tp1Text, Bars.GetTime(CurrentBar), 
		                    tp1TextOffset, 0, Brushes.Orange, new SimpleFont("Arial", 12), 
		                    TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
		            }
		            else
		            {
		                RemoveDrawObject(TP1_LINE_ID);
		                RemoveDrawObject(TP1_TEXT_ID);
		            }
		            #endregion

		            #region TP2 Update
		            // TP2 needs contracts left beyond what TP1 will take. Example: quantity 3 and
		            // TP1Contracts 1, not yet hit, gives 3 > 1 and labels TP2 with 2.
		            if (tp2EnabledCheckbox.IsChecked == true && 
		                TP2RR > 0 && 
		                Position.Quantity > (tp1Hit ? 0 : TP1Contracts))
		            {
		                double rrDistance = slDistance * TP2RR;
		                tp2Price = isLong ? entryPrice + rrDistance : entryPrice - rrDistance;
		                
		                var tp2Line = DrawObjects[TP2_LINE_ID] as HorizontalLine;
		                if (tp2Line == null)
		                {
		                    Draw.HorizontalLine(this, TP2_LINE_ID, tp2Price, Brushes.Orange);
		                    tp2Line = DrawObjects[TP2_LINE_ID] as HorizontalLine;
		                    if (tp2Line != null)
		                    {
		                        tp2Line.IsLocked = false;
		                        tp2Line.IgnoresUserInput = false;
		                    }
		                }
		                else
		                {
		                    tp2Line.StartAnchor.Price = tp2Price;
		                    tp2Line.EndAnchor.Price = tp2Price;
		                }

		                int remainingAfterTP1 = tp1Hit ? 
		                    Position.Quantity : 
		                    Position.Quantity - TP1Contracts;

		                string tp2Text = $"TP2 ({remainingAfterTP1})";
		                double tp2TextOffset = isLong ? tp2Price + TickSize * 2 : tp2Price - TickSize * 2;
		                Draw.Text(this, TP2_TEXT_ID, true, tp2Text, Bars.GetTime(CurrentBar), 
		                    tp2TextOffset, 0, Brushes.Orange, new SimpleFont("Arial", 12), 
		                    TextAlignment.Left, Brushes.Transparent, Brushes.Transparent, 0);
		            }
		            else
		            {
		                RemoveDrawObject(TP2_LINE_ID);
		                RemoveDrawObject(TP2_TEXT_ID);
		            }
		            #endregion
		        });
		    }
		    catch (Exception ex)
		    {
		        Print($"Error in UpdateTPLines: {ex.Message}");
		        RemoveTPDrawings();
		    }
		}

		/// <summary>
		/// Greys out the TP1 inputs, skipping any control that does not exist.
		/// </summary>
		private void DisableTP1Controls()
		{
			ChartControl.Dispatcher.InvokeAsync(() =>
			{
				if (tp1RRInput != null)
				{
					tp1RRInput.IsEnabled = false;
					tp1RRInput.Foreground = Brushes.Gray;
				}
				if (tp1ContractsInput != null)
				{
					tp1ContractsInput.IsEnabled = false;
					tp1ContractsInput.Foreground = Brushes.Gray;
				}
			});
		}

		/// <summary>
		/// Clearing the prices makes the TP checks in OnMarketData skip until UpdateTPLines prices
		/// the levels again.
		/// </summary>
		private void ResetTPControls()
		{
			tp1Hit = false;  // This is critical - resets the TP1 hit state
			tp1Price = 0;
			tp2Price = 0;
			
			ChartControl.Dispatcher.InvokeAsync(() =>
			{
				if (tp1RRInput != null)
				{
					tp1RRInput.IsEnabled = true;
					tp1RRInput.Foreground = Brushes.Black;
					tp1RRInput.Text = TP1RR.ToString("F2");
				}
				if (tp2RRInput != null)
				{
					tp2RRInput.IsEnabled = true;
					tp2RRInput.Foreground = Brushes.Black;
					tp2RRInput.Text = TP2RR.ToString("F2");
				}
				if (tp1ContractsInput != null)
				{
					tp1ContractsInput.IsEnabled = true;
					tp1ContractsInput.Foreground = Brushes.Black;
					tp1ContractsInput.Text = TP1Contracts.ToString();
				}
			});
		}

		private void RemoveTPDrawings()
		{
			RemoveDrawObject(TP1_LINE_ID);
			RemoveDrawObject(TP1_TEXT_ID);
			RemoveDrawObject(TP2_LINE_ID);
			RemoveDrawObject(TP2_TEXT_ID);
		}

		/// <summary>
		/// Draws or refreshes the break-even line and label. It measures distance from the last
		/// close rather than the bid or ask, and it always redraws the label by tag.
		/// </summary>
		private void UpdateBELine()
		{
			var beLine = DrawObjects[BE_LINE_ID] as HorizontalLine;
			double beLinePrice;
			
			if (beLine == null)
			{
			    double rrDistance = slDistance * BERR;
			    beLinePrice = isLong ? entryPrice + rrDistance : entryPrice - rrDistance;
			    Draw.HorizontalLine(this, BE_LINE_ID, beLinePrice, Brushes.Yellow);
			    beLine = DrawObjects[BE_LINE_ID] as HorizontalLine;
			    if (beLine != null)
			    {
			        beLine.IsLocked = false;
			        beLine.IgnoresUserInput = false;
			    }
			}
			else
			{
			    beLinePrice = beLine.StartAnchor.Price;
			}

			double pointDistance = Math.Abs(beLinePrice - Close[0]);
			string newText = $"Move SL to BE | {pointDistance:0.00} points";
			double textOffset = isLong ? 
			    beLinePrice + TickSize * 2 : 
			    beLinePrice - TickSize * 2;
			
			Draw.Text(this, BE_TEXT_ID, newText, 2, textOffset);
		}

		/// <summary>
		/// While trailing is checking price, a bar high (long) or low (short) reaching the target
		/// line counts as a hit, even if the price then pulls back.
		/// </summary>
		private void CheckTargetPrice()
		{
			var targetLine = DrawObjects[TARGET_LINE_ID] as HorizontalLine;
			if (targetLine == null)
				return;

			double linePrice = targetLine.StartAnchor.Price;
			double currentPrice = isLong ? High[0] : Low[0];

			// Check for target hit
			if ((isLong && currentPrice >= linePrice) || 
				(!isLong && currentPrice <= linePrice))
			{
			    // Update targetStopPrice one final time before setting waiting state
			    PriceWeightTrail();

			    // The hit price is stored for the next trail calculation, and removing the line
			    // lets a fresh one be drawn later.
			    previousTargetPrice = linePrice;

				RemoveDrawObject(TARGET_LINE_ID);
				RemoveDrawObject(TARGET_TEXT_ID);
				
				// Update state
				waitingForPattern = true;
				checkingPrice = false;
			}
		}

		/// <summary>
		/// Tests the bar's high (long) or low (short) against the break-even and target lines
		/// before trailing starts. Break-even can trigger only once, and the target then hands
		/// control to the trailing flow.
		/// </summary>
		private void CheckPriceAction()
		{
			if (CurrentBar < 1) return;

			double currentPrice = isLong ? High[0] : Low[0];

		    // Check BE transition only if BE is still active
		    if (EnableBERR && !beRRReached)
		    {
		        var beLine = DrawObjects[BE_LINE_ID] as HorizontalLine;
		        if (beLine != null)
		        {
		            double linePrice = beLine.StartAnchor.Price;
		            // Move SL to BE
		            if (isLong && currentPrice >= linePrice && entryPrice > targetStopPrice 
		                || 
		                !isLong && currentPrice <= linePrice && entryPrice < targetStopPrice)
		            {
		                targetStopPrice = entryPrice;  // Use entry price for BE
		                // Setting beRRReached stops UpdateLines from redrawing the break-even
		                // line.
		                beRRReached = true;  // This prevents re-checking
		                RemoveDrawObject(BE_LINE_ID);
		                RemoveDrawObject(BE_TEXT_ID);

		                ChartControl.Dispatcher.InvokeAsync(() =>
		                {
		                    enableBERRCheckbox.IsEnabled = false;
		                    beRRInput.IsEnabled = false;
		                    beRRLabel.Foreground = Brushes.Gray;
		                });
		            }
		        }
		    }

		    // Check trail transition only if we haven't reached target yet
		    if (!targetRRReached)
		    {
		        var targetLine = DrawObjects[TARGET_LINE_ID] as HorizontalLine;
		        if (targetLine != null)
		        {
		            double linePrice = targetLine.StartAnchor.Price;
		            if ((isLong && currentPrice >= linePrice) || 
		                (!isLong && currentPrice <= linePrice))
		            {
		            	// This matches PriceWeightTrail's two-bar extreme, and CurrentBar >= 1
		            	// above keeps Low[1] and High[1] valid.
		            	targetStopPrice = isLong ? 
							Math.Min(Low[0], Low[1]) :
							Math.Max(High[0], High[1]);  // Initial stop at current candle
		                previousTargetPrice = linePrice;  // Store as previous for next calculation
		                RemoveDrawObject(TARGET_LINE_ID);
		                RemoveDrawObject(TARGET_TEXT_ID);
		                
		                // Set state for transition to trailing
		                targetRRReached = true;
		                // From here OnMarketData takes the trailing branch, which does nothing
		                // further until checkingPrice is set.
		                isTrailing = true;
		                waitingForPattern = true;
		                
		                // Disable target RR input after first hit
		                ChartControl.Dispatcher.InvokeAsync(() =>
		                {
		                    // The R multiple is locked once the first target is hit, since
		                    // dragging it no longer controls the trail.
		                    if (targetRRInput != null)
		                    {
		                        targetRRInput.IsEnabled = false;
		                    }
		                });
		            }
		        }
		    }
		}
	}
}
