// Stand-in for the NinjaTrader 8 host API (NinjaTrader.NinjaScript): the script base classes that the
// host creates, drives state by state and feeds with bars, and the settings a script declares.
// NinjaTrader itself is not rebuilt. The host sets Account, Position, Instrument, TickSize and
// ChartControl and adds bars; order calls only let the caller go on. No constructor or field
// initializer here makes a WPF object, and none calls OnStateChange.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript
{
    public enum State
    {
        SetDefaults,
        Configure,
        DataLoaded,
        Historical,
        Realtime,
        Terminated
    }

    public enum Calculate
    {
        OnBarClose,
        OnEachTick
    }

    public enum StartBehavior
    {
        WaitUntilFlat
    }

    public enum EntryHandling
    {
        AllEntries
    }

    public enum StopTargetHandling
    {
        PerEntryExecution
    }

    public enum CalculationMode
    {
        Price,
        Ticks
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute
    {
    }

    public interface ISeries<T>
    {
        T this[int barsAgo] { get; }
    }

    // A series over the script's bars: barsAgo counts back from CurrentBar.
    internal class BarsSeries<T> : ISeries<T>
    {
        private readonly NinjaScriptBase owner;
        private readonly Func<int, T> valueAt;

        public BarsSeries(NinjaScriptBase owner, Func<int, T> valueAt)
        {
            this.owner = owner;
            this.valueAt = valueAt;
        }

        public T this[int barsAgo]
        {
            get { return valueAt(owner.CurrentBar - barsAgo); }
        }
    }

    public abstract class NinjaScriptBase
    {
        private readonly Bars bars = new Bars();
        private readonly DrawObjectCollection drawObjects = new DrawObjectCollection();
        private ObservableCollection<UIElement> userControlCollection;

        protected NinjaScriptBase()
        {
            Time = new BarsSeries<DateTime>(this, bars.GetTime);
            High = new BarsSeries<double>(this, i => bars.Highs[i]);
            Low = new BarsSeries<double>(this, i => bars.Lows[i]);
            Close = new BarsSeries<double>(this, i => bars.Closes[i]);
            BarsArray = new[] { bars };
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool IsAutoScale { get; set; }
        public State State { get; set; }

        public Instrument Instrument { get; set; }
        public double TickSize { get; set; }
        public ChartControl ChartControl { get; set; }
        public ChartPanel ChartPanel { get; set; }

        public Bars Bars
        {
            get { return bars; }
        }

        public Bars[] BarsArray { get; private set; }

        public int CurrentBar
        {
            get { return bars.Count - 1; }
        }

        public ISeries<DateTime> Time { get; private set; }
        public ISeries<double> High { get; private set; }
        public ISeries<double> Low { get; private set; }
        public ISeries<double> Close { get; private set; }

        public DrawObjectCollection DrawObjects
        {
            get { return drawObjects; }
        }

        // Controls a script adds to its chart; made when first asked for, since WPF may not load.
        public ObservableCollection<UIElement> UserControlCollection
        {
            get { return userControlCollection ?? (userControlCollection = new ObservableCollection<UIElement>()); }
        }

        // With no market data feed here, the last close stands for the current ask and bid.
        public double GetCurrentAsk()
        {
            return Close[0];
        }

        public double GetCurrentBid()
        {
            return Close[0];
        }

        public void RemoveDrawObject(string tag)
        {
            drawObjects.Remove(tag);
        }

        public void Print(object value)
        {
            // This stub writes to the console; NinjaTrader sends Print output to its NinjaScript
            // Output window instead.
            Console.WriteLine(value);
        }

        protected virtual void OnStateChange()
        {
        }

        protected virtual void OnBarUpdate()
        {
        }

        protected virtual void OnMarketData(MarketDataEventArgs marketDataUpdate)
        {
        }
    }

    public abstract class PerformanceMetricBase
    {
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class Indicator : NinjaScriptBase
    {
    }
}

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class Strategy : NinjaScriptBase
    {
        private readonly List<Indicator> childIndicators = new List<Indicator>();

        public Strategy()
        {
            Position = new Position();
        }

        public Account Account { get; set; }
        public Position Position { get; set; }

        public bool IsUnmanaged { get; set; }
        public bool IsExitOnSessionCloseStrategy { get; set; }
        public StartBehavior StartBehavior { get; set; }
        public EntryHandling EntryHandling { get; set; }
        public int EntriesPerDirection { get; set; }
        public int BarsRequiredToTrade { get; set; }
        public bool IsInstantiatedOnEachOptimizationIteration { get; set; }
        public StopTargetHandling StopTargetHandling { get; set; }

        // The host caches the indicators a strategy makes as its children; this stand-in keeps them.
        protected T CacheIndicator<T>(T indicator) where T : Indicator
        {
            childIndicators.Add(indicator);
            return indicator;
        }

        /// <summary>
        /// This does nothing in the stub; NinjaTrader adds the indicator to the strategy's chart.
        /// </summary>
        public void AddChartIndicator(Indicator indicator)
        {
        }

        /// <summary>
        /// This and every entry, exit and stop-loss call below has an empty body, so no order is
        /// submitted and Position stays as it was set. NinjaTrader submits the order and later
        /// reports it through the order, execution and position update methods.
        /// </summary>
        public void EnterLong(int quantity)
        {
        }

        public void EnterLong(int quantity, string signalName)
        {
        }

        public void EnterShort(int quantity)
        {
        }

        public void EnterShort(int quantity, string signalName)
        {
        }

        public void ExitLong()
        {
        }

        public void ExitLong(int quantity)
        {
        }

        public void ExitShort()
        {
        }

        public void ExitShort(int quantity)
        {
        }

        public void SetStopLoss(CalculationMode mode, double value)
        {
        }

        protected virtual void OnExecutionUpdate(Execution execution, string executionId, double price, int quantity,
            MarketPosition marketPosition, string orderId, DateTime time)
        {
        }

        protected virtual void OnOrderUpdate(Order order, double limitPrice, double stopPrice, int quantity, int filled,
            double averageFillPrice, OrderState orderState, DateTime time, ErrorCode error, string nativeError)
        {
        }

        protected virtual void OnPositionUpdate(Position position, double averagePrice, int quantity, MarketPosition marketPosition)
        {
        }
    }
}
