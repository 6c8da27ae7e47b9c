/*
 * Builds the chart-side user interface for the PriceWeighting strategy: a draggable, collapsible
 * floating panel, a lock-out button with timed or indefinite locks, scale-in and scale-out
 * buttons, a daily end-time marker and a risk-percent warning colour. Lock state is shared by
 * three methods. OnLockButtonClick opens LockDurationDialog and sets isLocked, lockEndTime and
 * lockTimer. OnLockTimerTick and UpdateLockButtonState then refresh the button text and stop the
 * timer once the end time passes. StatePersistencePW hands key=value state over through
 * timestamped files in the temp folder and reads back only a file written within the last ten
 * seconds.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using System.ComponentModel.DataAnnotations;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class PriceWeighting : Strategy
    {
        /// <summary>
        /// Border hosting a title bar and an expander. It is placed by its left and top Margin
        /// inside its parent, which is why it aligns to the top-left corner rather than stretching.
        /// </summary>
        internal class FloatingPanel : Border
        {

            /// <summary>
            /// The title bar is always child 0 of this stack, and minimizing relies on that: it
            /// collapses every child after index 0.
            /// </summary>
            private readonly StackPanel contentPanel;
            private readonly Expander mainExpander;
            private readonly ChartControl chartControl;
            /// <summary>
            /// Mirrors the Margin's left and top offsets. Dragging and SetPosition update these
            /// fields and rebuild Margin from them, and GetPosition reports them.
            /// </summary>
            private double panelLeft = 10;
            private double panelTop = 10;
            private readonly TextBlock titleBlock;
            private readonly Border titleBar;
            /// <summary>
            /// Reset to the current mouse point after every move, so each MouseMove applies only
            /// the movement since the previous event.
            /// </summary>
            private Point dragStartPoint;
            private bool isDragging;
            private readonly Button minimizeButton;
            private bool isMinimized;
            private double normalHeight;

// Title text shown in the title bar
public string Title
{
    get { return titleBlock.Text; }
    set { titleBlock.Text = value; }
}

// Title bar background color
public Brush TitleBackground
{
    get { return titleBar.Background; }
    set { titleBar.Background = value; }
}

// Title text color
public Brush TitleForeground
{
    get { return titleBlock.Foreground; }
    set { titleBlock.Foreground = value; }
}


            public FloatingPanel(ChartControl chartControl)
            {
                this.chartControl = chartControl;
                
                // Set up panel appearance
                Width = 250;
                Background = Brushes.White;
                BorderBrush = Brushes.Gray;
                BorderThickness = new Thickness(1);
                // With left/top alignment set just below, this margin behaves as an absolute
                // offset from the parent's top-left corner.
                Margin = new Thickness(panelLeft, panelTop, 0, 0);
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment = VerticalAlignment.Top;
                
                // Add shadow effect
                Effect = new System.Windows.Media.Effects.DropShadowEffect 
                { 
                    BlurRadius = 10, 
                    ShadowDepth = 5, 
                    Opacity = 0.3 
                };

                // Create main container
                contentPanel = new StackPanel();

                // Create title bar with draggable area and minimize button; the button, its last child, fills the rest of the bar and sits at its right edge
                DockPanel titleBarPanel = new DockPanel();

                titleBlock = new TextBlock
                {
                    Text = "Panel Title",
                    Foreground = Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Add a spacer to push the minimize button to the right
                FrameworkElement spacer = new FrameworkElement
                {
                    Width = double.NaN, // Auto width
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // Add minimize button with white symbol
                minimizeButton = new Button
                {
                    Content = "    −",
                    Foreground = Brushes.White,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                minimizeButton.Click += OnMinimizeButtonClick;
                
                // Add hover effect to minimize button
                minimizeButton.MouseEnter += (s, e) => 
                    minimizeButton.Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
                minimizeButton.MouseLeave += (s, e) => 
                    minimizeButton.Background = Brushes.Transparent;

                titleBarPanel.Children.Add(titleBlock);
                titleBarPanel.Children.Add(spacer);
                // Added last so the DockPanel's last-child fill gives it the remaining width.
                titleBarPanel.Children.Add(minimizeButton);

                titleBar = new Border
                {
                    Background = Brushes.DodgerBlue,
                    Padding = new Thickness(8, 4, 8, 4),
                    Child = titleBarPanel
                };

                // Create main expander
                mainExpander = new Expander
                {
                    Header = "Order Management",
                    IsExpanded = true,
                    Background = Brushes.WhiteSmoke,
                    Padding = new Thickness(0)
                };

                // Must be added before the expander, because the minimize handler skips exactly
                // one leading child.
                contentPanel.Children.Add(titleBar);
                contentPanel.Children.Add(mainExpander);
                Child = contentPanel;

                // Enable dragging
                titleBar.MouseLeftButtonDown += OnMouseLeftButtonDown;
                // The title bar captures the mouse on button-down, so moves and the release still
                // reach these handlers when the pointer leaves the bar mid-drag.
                titleBar.MouseLeftButtonUp += OnMouseLeftButtonUp;
                titleBar.MouseMove += OnMouseMove;
            }

            /// <summary>
            /// Toggles between showing only the title bar and showing everything. The flag flips
            /// only after the children and glyph are updated, so the branch taken reflects the
            /// state before the click.
            /// </summary>
            private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
            {
                if (!isMinimized)
                {
                    normalHeight = Height;
                    // Hide all children except title bar
                    contentPanel.Children.Cast<UIElement>()
                        .Skip(1)
                        .ToList()
                        .ForEach(child => child.Visibility = Visibility.Collapsed);
                    minimizeButton.Content = "    □";
                }
                else
                {
                    // Show all children
                    contentPanel.Children.Cast<UIElement>()
                        .Skip(1)
                        .ToList()
                        .ForEach(child => child.Visibility = Visibility.Visible);
                    minimizeButton.Content = "    −";
                }
                
                isMinimized = !isMinimized;
            }

            /// <summary>
            /// Elements go by default into a StackPanel created lazily inside the expander. With
            /// false they are appended below the expander and are also collapsed when minimized. If
            /// something other than a StackPanel is ever assigned as the expander's Content, the
            /// cast below throws.
            /// </summary>
            public void AddContent(UIElement element, bool addToMainExpander = true)
            {
                if (addToMainExpander)
                {
                    if (mainExpander.Content == null)
                    {
                        mainExpander.Content = new StackPanel { Background = Brushes.WhiteSmoke };
                    }
                    ((StackPanel)mainExpander.Content).Children.Add(element);
                }
                else
                {
                    contentPanel.Children.Add(element);
                }
            }

            /// <summary>
            /// Unlike dragging, this does not clamp at zero, so SetPosition(-5, 20) leaves the
            /// panel partly off the left edge.
            /// </summary>
            public void SetPosition(double left, double top)
            {
                panelLeft = left;
                panelTop = top;
                Margin = new Thickness(left, top, 0, 0);
            }

            /// <summary>
            /// Returns the cached fields rather than reading Margin back.
            /// </summary>
            public (double left, double top) GetPosition()
            {
                return (panelLeft, panelTop);
            }

            private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                isDragging = true;
                // Coordinates are taken relative to the parent so they stay comparable while the
                // panel itself moves under the pointer.
                dragStartPoint = e.GetPosition(Parent as UIElement);
                titleBar.CaptureMouse();
            }

            private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                isDragging = false;
                titleBar.ReleaseMouseCapture();
            }

            private void OnMouseMove(object sender, MouseEventArgs e)
            {
                if (isDragging)
                {
                    Point currentPoint = e.GetPosition(Parent as UIElement);
                    double deltaX = currentPoint.X - dragStartPoint.X;
                    double deltaY = currentPoint.Y - dragStartPoint.Y;

                    // Clamps only at the top and left edges. For example, panelLeft 10 dragged 25
                    // pixels left gives Math.Max(0, -15) = 0. There is no limit on the right or
                    // bottom.
                    panelLeft = Math.Max(0, panelLeft + deltaX);
                    panelTop = Math.Max(0, panelTop + deltaY);

                    Margin = new Thickness(panelLeft, panelTop, 0, 0);
                    dragStartPoint = currentPoint;
                }
            }
        }

private bool originalEnableBERR = true;
private bool originalEnableTrail = true;
private bool originalEnableTargets = true;
private double originalDailyGoalPercent = 2.0;
private double originalDailyLossPercent = 1.0;
private double originalDrawdownLimit = 2500;
private bool storedFollowMode = true;
private int ptForwardBars = 5;
private bool ptShowTicks = true;
private int ptOffsetBars = 5;
private int ptWidthBars = 5;
/// <summary>
/// Starts locked with no end time, which is the indefinite state OnLockButtonClick allows to be
/// unlocked directly.
/// </summary>
private bool isLocked = true;  // Tracks locked/unlocked state
/// <summary>
/// Uses the Windows time-zone ID. FindSystemTimeZoneById throws if the ID is not present on the
/// machine.
/// </summary>
private readonly TimeZoneInfo estZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
private double lastRealizedPL = double.MinValue;
private string currentPositionId = string.Empty;
private double restoredLeft = 75;
private double restoredTop = 75;
private DateTime lastBarTime = DateTime.MinValue;  // Tracks bar changes
private bool isAccountObscured = true;  // Collapsed by default
public PriceWeighting()
{
}
/// <summary>
/// Colours the risk input and its "Risk %" label with BearColor when one trade's risk would exceed
/// what is left of today's loss allowance. Example: buying power 50,000 and DailyLossPercent 1 give
/// 500, and realized P/L of -200 leaves 300. RiskPercent 1 then risks 500, which is more than 300,
/// so both turn BearColor.
/// </summary>
private void ApplyDailyLossRiskLimit()
{
double buyingPower = Account.Get(AccountItem.BuyingPower, Currency.UsDollar);
double lossLimit = buyingPower * (DailyLossPercent / 100.0) + Account.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar);
bool exceedsLimit = buyingPower * (RiskPercent / 100.0) > lossLimit;
StackPanel parent = riskInput.Parent as StackPanel;
TextBlock riskLabel = ((parent != null) ? parent.Children.OfType<TextBlock>().FirstOrDefault(x => x.Text == "Risk %") : null);
if (exceedsLimit)
{
riskInput.Foreground = BearColor;
if (riskLabel != null)
{
riskLabel.Foreground = BearColor;
}
}
else
{
riskInput.Foreground = Brushes.Black;
if (riskLabel != null)
{
riskLabel.Foreground = Brushes.Black;
}
}
}
/// <summary>
/// Returns at once when the button does not exist yet. The text and colours are set through
/// InvokeAsync on the chart dispatcher, so they change after this method returns. The result is one
/// of three labels: a countdown, "locked" with no end time, or "unlocked".
/// </summary>
private void UpdateLockButtonState()
{
if (lockButton == null) return;

// Move UI operations to Dispatcher
ChartControl.Dispatcher.InvokeAsync(() => 
{
    string content;
    if (isLocked)
    {
        if (lockEndTime.HasValue)
        {
            TimeSpan remaining = lockEndTime.Value - DateTime.Now;
            string timeText = "";
            
            if (remaining.TotalMinutes <= 0)
            {
                content = "🔒 LOCK OUT (locked)";
                // On expiry the timer is stopped and the end time cleared, but isLocked stays
                // true, so the lock becomes indefinite and a later click can unlock it.
                if (lockTimer.IsEnabled)
                {
                    lockTimer.Stop();
                    lockEndTime = null;
                }
            }
            else
            {
                // Examples: 2h 5m remaining shows "2h 5m", 1h 0m 30s shows "1h", and 40 seconds
                // shows "1m" because of Math.Max. Whole days are not shown, but the dialog caps
                // input at 23h 59m.
                if (remaining.Hours > 0)
                    timeText += $"{remaining.Hours}h ";
                if (remaining.Minutes > 0 || remaining.Hours == 0)
                    timeText += $"{Math.Max(1, remaining.Minutes)}m";
                content = $"🔒 LOCK OUT ({timeText.Trim()})";
            }
        }
        else
        {
            content = "🔒 LOCK OUT (locked)";
        }
    }
    else
    {
        content = "🔓 LOCK OUT (unlocked)";
    }
    
    // Set content and styling
    lockButton.Content = content;
    lockButton.Background = isLocked ? Brushes.DarkGray : Brushes.LightGray;
    lockButton.Foreground = isLocked ? Brushes.White : Brushes.Black;
    
    // Update button visibility
    UpdateButtonVisibility();
});
}
/// <summary>
/// Scales out by Contracts. It does nothing when flat or when the position is smaller than one
/// step. Before exiting, it checks whether a pending TP2 would still have contracts left once TP1
/// fills.
/// </summary>
private void OnPositionDecrementButtonClick(object sender, RoutedEventArgs e)
{
if (Position.MarketPosition == MarketPosition.Flat || Position.Quantity < Contracts) return;
if (tp1EnabledCheckbox.IsChecked == true && !tp1Hit)
{
if (tp2EnabledCheckbox.IsChecked == true)
{
// Example: position 5, Contracts 1, TP1Contracts 2 leaves 2, so the TP lines are redrawn. With
// position 3 nothing is left, so TP2 is switched off and its line and text removed.
int remainingAfterTP1 = Position.Quantity - Contracts - TP1Contracts;
if (remainingAfterTP1 > 0)
{
UpdateTPLines();
}
else
{
tp2EnabledCheckbox.IsChecked = false;
RemoveDrawObject(TP2_LINE_ID); // Ensure TP2 line is removed
RemoveDrawObject(TP2_TEXT_ID); // Ensure TP2 text is removed
}
}
}
if (Position.MarketPosition == MarketPosition.Long)
{
ExitLong(Contracts);
}
else if (Position.MarketPosition == MarketPosition.Short)
{
ExitShort(Contracts);
}
}
/// <summary>
/// Scales in by Contracts unless the new total would pass EntriesPerDirection.
/// </summary>
private void OnPositionIncrementButtonClick(object sender, RoutedEventArgs e)
{
if (Position.MarketPosition == MarketPosition.Flat) return;
int quantity = Position.Quantity;
if (quantity + Contracts > EntriesPerDirection) return;
// Shrinks the stop distance so quantity times distance stays constant. For example, 2 contracts at
// 30 becomes 3 contracts at 30 × 2/3 = 20. The double cast prevents integer division, which would
// give 0.
slDistance *= (double)quantity / (quantity + Contracts);
if (Position.MarketPosition == MarketPosition.Long)
{
// The signal name carries the prior quantity, for example "Entry+2", so each scale-in level gets a
// distinct entry name.
EnterLong(Contracts, "Entry+" + quantity);
}
else if (Position.MarketPosition == MarketPosition.Short)
{
EnterShort(Contracts, "Entry+" + quantity);
}
}
/// <summary>
/// Draws the EndTime marker at most once per Eastern-time calendar date, tracked in lastLineDate.
/// An EndTime of DateTime.MinValue disables it.
/// </summary>
private void DrawEndTimeLine()
    {
        if (EndTime == DateTime.MinValue) return;

        var utcNow = DateTime.UtcNow;
        var estNow = TimeZoneInfo.ConvertTimeFromUtc(utcNow, estZone);

        // Only draw if we haven't drawn for today's date yet
        if (lastLineDate.HasValue && 
            lastLineDate.Value.Date == estNow.Date) 
        {
            return;
        }

        // Convert end time to today's date in EST
        DateTime estEndTime = new DateTime(estNow.Year, estNow.Month, estNow.Date.Day,
            EndTime.Hour, EndTime.Minute, 0, DateTimeKind.Unspecified);
        
        DateTime utcEndTime = TimeZoneInfo.ConvertTimeToUtc(estEndTime, estZone);
        // Converted from Eastern through UTC to the machine's local zone before drawing.
        DateTime localChartTime = TimeZoneInfo.ConvertTimeFromUtc(utcEndTime, TimeZoneInfo.Local);

        // Clears the previous day's line first, because the new line reuses the same tag.
        RemoveDrawObject(END_TIME_LINE);

        Brush lineColor = AutoCloseAtEndTime ? Brushes.DarkBlue : Brushes.Black;

        Draw.VerticalLine(
            this,
            END_TIME_LINE,
            localChartTime,
            lineColor,
            DashStyleHelper.Solid,
            2,
            true
        );

        // Update the last draw date
        lastLineDate = estNow.Date;
    }
/// <summary>
/// While unlocked, a confirmed dialog locks the panel: 0h 0m locks indefinitely, and anything else
/// starts a timed lock. Cancelling leaves it unlocked. While locked, a click is ignored as long as
/// the timer runs and otherwise unlocks.
/// </summary>
private void OnLockButtonClick(object sender, RoutedEventArgs e)
{

if (!isLocked)
{
// Show duration dialog when attempting to lock
var dialog = new LockDurationDialog(this);
if (dialog.ShowDialog() == true)
{
// Check if both hours and minutes are 0
if (dialog.Hours == 0 && dialog.Minutes == 0)
{
// Lock indefinitely
isLocked = true;
lockEndTime = null;
if (lockTimer.IsEnabled)
{
lockTimer.Stop();
}
}
else
{
// Store the original values
lockHours = dialog.Hours;
lockMinutes = dialog.Minutes;
// Calculate end time and lock
lockEndTime = DateTime.Now.AddHours(lockHours).AddMinutes(lockMinutes);
isLocked = true;
lockTimer.Start();
}
}
}
else
{
// Check if timer is still running before unlocking
if (lockTimer.IsEnabled)
{
return; // Do nothing if timer is still running
}
// Allow unlocking only if no timer is running (e.g., indefinite lock)
isLocked = false;
lockEndTime = null;
}

UpdateLockButtonState();
}
/// <summary>
/// Stops the timer when there is no end time or the end time has passed. Neither path clears
/// isLocked, so an expired timed lock stays locked until clicked.
/// </summary>
private void OnLockTimerTick(object sender, EventArgs e)
{
if (!lockEndTime.HasValue)
{
lockTimer.Stop();
UpdateLockButtonState();
return;
}

TimeSpan remainingTime = lockEndTime.Value - DateTime.Now;
if (remainingTime.TotalMinutes <= 0)
{
    lockTimer.Stop();
    lockEndTime = null;
    UpdateLockButtonState();
    return;
}

// Just update the button content, don't change lock status
UpdateLockButtonState();
}

/// <summary>
/// Passes a string dictionary between runs through temp files named by prefix, instrument and
/// DateTime ticks. A load must follow a save within MAX_FILE_AGE_SECONDS, or the data is discarded.
/// </summary>
internal class StatePersistencePW
{
private const string TEMP_FILE_PREFIX = "NT_StateDataPW_";
private const int MAX_FILE_AGE_SECONDS = 10; // Only accept very recent files
private readonly NinjaScriptBase owner;

public StatePersistencePW(NinjaScriptBase owner)
{
 this.owner = owner;
}

/// <summary>
/// The tick count makes every save a new file name. The instrument string is inserted as given.
/// </summary>
public string GetStateFilePath(string instrument)
{
 return Path.Combine(
  Path.GetTempPath(),
  $"{TEMP_FILE_PREFIX}{instrument}_{DateTime.Now.Ticks}.dat"
 );
}   

/// <summary>
/// Old files for the instrument are removed first, then a Timestamp line is written ahead of the
/// pairs. LoadState relies on that line being first and skips it. Errors are printed, not thrown.
/// </summary>
public void SaveState(string instrument, Dictionary<string, string> stateData)
{
    try
    {
        // Cleanup old files first
        CleanupOldFiles(instrument);

        string filePath = 
  GetStateFilePath(instrument);
        using (StreamWriter writer = new StreamWriter(filePath))
        {
            writer.WriteLine($"Timestamp={DateTime.Now.ToString("O")}");
            foreach (var kvp in stateData)
            {
                // A key or value containing '=' or a line break will not survive LoadState's
                // parsing.
                writer.WriteLine($"{kvp.Key}={kvp.Value}");
            }
        }
    }
    catch (Exception ex)
    {
        owner.Print($"Error saving state: {ex.Message}");
    }
}

/// <summary>
/// Reads only the newest matching file by write time, and only if it is at most ten seconds old.
/// That file is deleted whether or not it was read. On no file, a stale file or any error, the
/// result is an empty dictionary.
/// </summary>
public Dictionary<string, string> LoadState(string instrument)
{
    Dictionary<string, string> stateData = new Dictionary<string, string>();
    try
    {
        string pattern = $"{TEMP_FILE_PREFIX}{instrument}_*.dat";
        var dir = new DirectoryInfo(Path.GetTempPath());
        
        // Get most recent file
        var latestFiles = dir.GetFiles(pattern)
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();

        if (latestFiles.Any())
        {
            var mostRecent = latestFiles.First();
            
            // Only use if very recent
            if ((DateTime.Now - mostRecent.LastWriteTime).TotalSeconds <= MAX_FILE_AGE_SECONDS)
            {
                var lines = File.ReadAllLines(mostRecent.FullName);
                foreach (var line in lines.Skip(1)) // Skip timestamp line
                {
                    var parts = line.Split('=');
                    // A line with more than one '=' splits into more than two parts and is
                    // dropped. A repeated key keeps its last value.
                    if (parts.Length == 2)
                    {
                        stateData[parts[0]] = parts[1];
                    }
                }
            }
            
            // Always delete the file after reading
            File.Delete(mostRecent.FullName);
        }
        
        // Cleanup old files
        CleanupOldFiles(instrument);
    }
    catch (Exception ex)
    {
        owner.Print($"Error loading state: {ex.Message}");
    }
    return stateData;
}

/// <summary>
/// Deletes this instrument's files older than MAX_FILE_AGE_SECONDS. A failure is printed and does
/// not stop the caller.
/// </summary>
private void CleanupOldFiles(string instrument)
{
    try
    {
        string pattern = $"{TEMP_FILE_PREFIX}{instrument}_*.dat";
        var dir = new DirectoryInfo(Path.GetTempPath());
        
        var oldFiles = dir.GetFiles(pattern)
            .Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds > MAX_FILE_AGE_SECONDS);
            
        foreach (var file in oldFiles)
        {
            File.Delete(file.FullName);
        }
    }
    catch (Exception ex)
    {
        owner.Print($"Error cleaning up old files: {ex.Message}");
    }
}
}

/// <summary>
/// Modal window that collects a lock length. Hours and Minutes start at 0 and change only through
/// the setter callbacks passed to CreateIntegerInput. Zero for both means an indefinite lock.
/// </summary>
private class LockDurationDialog : Window
{
public int Hours { get; private set; }
public int Minutes { get; private set; }
private TextBox hoursInput;
private TextBox minutesInput;

public LockDurationDialog(PriceWeighting owner)
{
Title = "Lock Duration";
Width = 250;
Height = 180;
WindowStartupLocation = WindowStartupLocation.CenterScreen;
ResizeMode = ResizeMode.NoResize;
Background = Brushes.WhiteSmoke;

StackPanel mainPanel = new StackPanel
{
    Margin = new Thickness(10)
};

// Hours input
StackPanel hoursPanel = new StackPanel
{
    Orientation = Orientation.Horizontal,
    Margin = new Thickness(0, 0, 0, 10)
};
hoursInput = new TextBox();
// The lambda returning 23 and the setter writing Hours are handed to the strategy's shared
// integer-input builder.
owner.CreateIntegerInput(hoursPanel, hoursInput, "Hours", 0, 0, 
    () => 23, value => Hours = value);
mainPanel.Children.Add(hoursPanel);

// Minutes input
StackPanel minutesPanel = new StackPanel
{
    Orientation = Orientation.Horizontal,
    Margin = new Thickness(0, 0, 0, 20)
};
minutesInput = new TextBox();
owner.CreateIntegerInput(minutesPanel, minutesInput, "Minutes", 0, 0, 
    () => 59, value => Minutes = value);
mainPanel.Children.Add(minutesPanel);

// Buttons
StackPanel buttonPanel = new StackPanel
{
    Orientation = Orientation.Horizontal,
    HorizontalAlignment = HorizontalAlignment.Right,
    Margin = new Thickness(0, 10, 0, 0)
};

Button okButton = new Button
{
    Content = "OK",
    Width = 60,
    Height = 25,
    Margin = new Thickness(0, 0, 10, 0),
    IsDefault = true
};
// IsDefault lets Enter trigger OK, and the caller treats DialogResult true as confirmation.
okButton.Click += (s, e) => { DialogResult = true; Close(); };

Button cancelButton = new Button
{
    Content = "Cancel",
    Width = 60,
    Height = 25,
    IsCancel = true
};
// IsCancel also maps Escape to this button, so the caller sees false and stays unlocked.
cancelButton.Click += (s, e) => { DialogResult = false; Close(); };

buttonPanel.Children.Add(okButton);
buttonPanel.Children.Add(cancelButton);
mainPanel.Children.Add(buttonPanel);

Content = mainPanel;
}
} 
}

    
}

namespace NinjaTrader.NinjaScript.PerformanceMetrics
{
	/// <summary>
	/// Empty subclass of PerformanceMetricBase.
	/// </summary>
	public class PerformanceMetric : PerformanceMetricBase
	{ 
	} //end of class PerformanceMetric
} // end of namespace NinjaTrader.NinjaScript.PerformanceMetrics
namespace NinjaTrader.NinjaScript.DrawingTools
{
/// <summary>
/// The ResourceEnumConverter type converter controls how these members are displayed in property
/// grids.
/// </summary>
[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPosition
	{
		BottomLeft,
		BottomRight,
		Center,
		TopLeft,
		TopRight,
	}
    
	/// <summary>
	/// Internal enum with two members, Time and Price.
	/// </summary>
	internal enum RegionHighlightMode
	{
		Time,
		Price,
	}
}



namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// Two-value enum, Left and Right, declared in the Indicators namespace.
	/// </summary>
	public enum TextSide
	{
		Left,
		Right
	}
} // end of namespace NinjaTrader.NinjaScript.Indicators


#region NinjaScript generated code. Neither change nor remove.
#endregion
