// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Cbi): accounts, positions, orders and
// instruments as the host hands them to a script. NinjaTrader itself is not rebuilt; only the
// members that src/ uses are here, plain, so that the project's code builds and its rules run.
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    public enum AccountItem
    {
        BuyingPower,
        CashValue,
        RealizedProfitLoss,
        UnrealizedProfitLoss
    }

    public enum Currency
    {
        UsDollar
    }

    public enum MarketPosition
    {
        Flat,
        Long,
        Short
    }

    public enum OrderState
    {
        Submitted,
        Accepted,
        Filled
    }

    public enum OrderType
    {
        StopMarket
    }

    public enum ErrorCode
    {
        NoError
    }

    public class Account
    {
        private readonly Dictionary<AccountItem, double> values = new Dictionary<AccountItem, double>();

        public string Name { get; set; }

        // The host keeps an account's figures up to date; this stand-in keeps what it was given.
        public void Set(AccountItem item, double value)
        {
            values[item] = value;
        }

        public double Get(AccountItem item, Currency currency)
        {
            double value;
            values.TryGetValue(item, out value);
            return value;
        }
    }

    public class MasterInstrument
    {
        public double PointValue { get; set; }
    }

    public class Instrument
    {
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; }

        public override string ToString()
        {
            return FullName;
        }
    }

    public class Position
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }
    }

    public class Order
    {
        public Account Account { get; set; }
        public string Name { get; set; }
        public OrderType OrderType { get; set; }
        public double StopPrice { get; set; }
    }

    public class Execution
    {
        public Account Account { get; set; }
    }
}
