// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Data): the bars of a chart and its market
// data events. NinjaTrader itself is not rebuilt; the host adds bars here one by one, as a chart loads.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Data
{
    public enum MarketDataType
    {
        /// <summary>
        /// Only Last is defined here; NinjaTrader's enum also has Bid, Ask and others.
        /// </summary>
        Last
    }

    public class MarketDataEventArgs : EventArgs
    {
        public MarketDataType MarketDataType { get; set; }
        public double Price { get; set; }
    }

    public class Bars
    {
        private readonly List<DateTime> times = new List<DateTime>();
        internal readonly List<double> Highs = new List<double>();
        internal readonly List<double> Lows = new List<double>();
        internal readonly List<double> Closes = new List<double>();

        public int Count
        {
            get { return times.Count; }
        }

        public void Add(DateTime time, double high, double low, double close)
        {
            times.Add(time);
            Highs.Add(high);
            Lows.Add(low);
            Closes.Add(close);
        }

        public DateTime GetTime(int index)
        {
            return times[index];
        }
    }
}
