using System;
using System.Collections.Generic;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace PriceWeighting.Tests
{
    public class PositionToolRulesTests
    {
        [Fact]
        public void BoxesSurviveAReload()
        {
            // A fresh name per run keeps other runs' temp files out of the load and the file
            // check.
            string instrument = "PTTest" + Guid.NewGuid().ToString("N");
            var persistence = new PositionTool.StatePersistencePTool(new PositionTool());
            var saved = new Dictionary<string, string> { { "lastSlPrice", "4990.25" }, { "isBuySetup", "True" } };

            persistence.SaveState(instrument, saved);
            Assert.Equal(saved, persistence.LoadState(instrument));
            // A load consumes the state, so no file is left behind for this instrument.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "NT_StateData_PTool_" + instrument + "_*.dat"));
        }

        [Theory]
        [InlineData(true, 105, 95, true, 5, false)]      // buy: the SL box moved whole
        [InlineData(true, 100, 110, false, 0, true)]     // buy: its stop edge dragged above the entry
        [InlineData(false, 115, 105, true, 5, false)]    // sell: the SL box moved whole
        [InlineData(false, 90, 100, false, 0, true)]     // sell: its stop edge dragged below the entry
        public void DraggingTheStopBoxTellsAWholeMoveFromCrossingTheEntry(bool buy, double newStart, double newEnd,
            bool wholeMove, double moveDistance, bool crossedEntry)
        {
            // A buy's SL box runs from the entry (start) down to the stop; a sell's from the stop down to the entry.
            var oldState = new PositionTool.RectState { StartPrice = buy ? 100 : 110, EndPrice = buy ? 90 : 100 };
            // A buy's box starts at 100 and ends at 90. Moving to 105/95 shifts both edges by 5,
            // which is a whole move. Moving to 100/110 drags the stop above the entry, which is a
            // crossing with no move distance.
            var newState = new PositionTool.RectState { StartPrice = newStart, EndPrice = newEnd };

            PositionTool.RectChange change = NewPositionState().DetectChanges(oldState, newState, buy, true);

            Assert.True(change.PriceChanged);
            Assert.Equal(wholeMove, change.IsWholeRectMove);
            Assert.Equal(moveDistance, change.MoveDistance);
            Assert.Equal(crossedEntry, change.CrossedEntry);
        }

        [Theory]
        [InlineData(true, 100, 90, 100, 120, 104, 91, 100, 120, 104, 90)]   // SL: its entry moved more than its stop
        [InlineData(true, 100, 90, 100, 120, 100, 90, 102, 120, 102, 90)]   // SL: the TP entry moved
        [InlineData(true, 100, 90, 100, 120, 100, 85, 100, 120, 100, 85)]   // SL: only its stop edge moved
        [InlineData(false, 100, 90, 100, 120, 101, 90, 100, 125, 101, 120)] // TP: the SL entry moved
        [InlineData(false, 100, 90, 100, 120, 100, 90, 106, 121, 106, 120)] // TP: its entry moved more than its target
        [InlineData(false, 100, 90, 100, 120, 100, 90, 100, 126, 100, 126)] // TP: only its target edge moved
        public void ResizingABoxKeepsOrMovesTheEntryAndTheEdge(bool slBox,
            double oldSlEntry, double oldSlPrice, double oldTpEntry, double oldTpPrice,
            double slEntry, double slPrice, double tpEntry, double tpPrice, double entry, double price)
        {
            // Neither box reports a change, so only the old and new prices decide the result.
            var unchanged = new PositionTool.RectChange();
            PositionTool.RectPrices result = NewPositionState().CalculateUpdatedPrices(true, slBox, unchanged, unchanged,
                oldSlEntry, oldSlPrice, oldTpEntry, oldTpPrice, slEntry, slPrice, tpEntry, tpPrice);

            Assert.Equal(entry, result.Entry);
            Assert.Equal(price, result.Price);
        }

        [Theory]
        [InlineData(3.0, 3)]   // 500 risk / 150 a contract, floored
        [InlineData(20.0, 1)]  // less than one contract still trades one
        [InlineData(0.0, 1)]   // no stop distance
        public void ContractsAreTheRiskAmountOverTheStopsDollarRisk(double stopDistance, double contracts)
        {
            // A point value of 50 makes a 3-point stop worth 150 dollars a contract.
            var tool = new PositionTool { Instrument = new Instrument { FullName = "ES 12-26", MasterInstrument = new MasterInstrument { PointValue = 50 } } };

            // 1% of 50000 is 500. Dividing 500 by 150 gives 3.33, floored to 3. At 20 points one
            // contract risks 1000, and at 0 points there is nothing to divide by; both still give
            // 1.
            Assert.Equal(contracts, Reflect.Call<double>(tool, "CalculateContractsFromRisk", 50000.0, 1.0, stopDistance));
        }

        private static PositionTool.PositionState NewPositionState()
        {
            return new PositionTool.PositionState(new PositionTool(), "SL", "TP");
        }
    }
}
