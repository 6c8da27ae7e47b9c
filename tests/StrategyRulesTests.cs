/*
 * Checks three private rules of the PriceWeighting strategy through Reflect: how stop-loss ticks
 * follow account cash, risk percent and contracts, how an account name is masked for display, and
 * how a saved panel position in the temp folder is read back, then dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NinjaTrader.Cbi;
using Xunit;
using PriceWeightingStrategy = NinjaTrader.NinjaScript.Strategies.PriceWeighting;

namespace PriceWeighting.Tests
{
    public class StrategyRulesTests
    {
        [Fact]
        public void StopTicksComeFromRiskPercentOfCashSpreadOverTheContracts()
        {
            var strategy = new PriceWeightingStrategy { RiskPercent = 0.5, Contracts = 1, TickSize = 0.25 };
            // With no account or instrument set yet, the expected stop is zero ticks.
            Assert.Equal(0, Reflect.Call<double>(strategy, "CalculateStopLossTicks"));

            strategy.Account = new Account { Name = "Sim101" };
            strategy.Account.Set(AccountItem.CashValue, 50000);
            strategy.Instrument = new Instrument { FullName = "ES 12-26", MasterInstrument = new MasterInstrument { PointValue = 50 } };
            // Expected 20 is 0.5% of 50000 cash, 250, over 12.5 a tick for one contract (0.25 tick
            // × 50 point value).
            Assert.Equal(20, Reflect.Call<double>(strategy, "CalculateStopLossTicks"));

            strategy.Contracts = 2;
            // Two contracts share the same 250, so each gets half the ticks.
            Assert.Equal(10, Reflect.Call<double>(strategy, "CalculateStopLossTicks"));
        }

        [Theory]
        [InlineData("Sim101", "Sim101")]
        [InlineData("APEX12345678", "APEXxxxxxxx8")]
        [InlineData("Playback", "Playback")]
        public void AccountLabelMasksEveryDigitOfALiveAccountButTheLast(string name, string shown)
        {
            Assert.Equal(shown, Reflect.Call<string>(new PriceWeightingStrategy(), "GetObscuredAccountName", name));
        }

        [Fact]
        public void PanelPlaceSurvivesAReloadOnlyWhileItsFileIsFresh()
        {
            // A fresh GUID keeps this test's files apart from those of any other run.
            string instrument = "PWTest" + Guid.NewGuid().ToString("N");
            var persistence = new PriceWeightingStrategy.StatePersistencePW(new PriceWeightingStrategy());
            var saved = new Dictionary<string, string> { { "PanelLeft", "120.5" }, { "PanelTop", "48" } };

            persistence.SaveState(instrument, saved);
            Assert.Equal(saved, persistence.LoadState(instrument));
            // Loading the state also deletes its file.
            Assert.Empty(StateFiles(instrument));

            persistence.SaveState(instrument, saved);
            foreach (string file in StateFiles(instrument))
                File.SetLastWriteTime(file, DateTime.Now.AddSeconds(-11));
            Assert.Empty(persistence.LoadState(instrument));
            Assert.Empty(StateFiles(instrument));
        }

        private static string[] StateFiles(string instrument)
        {
            return Directory.GetFiles(Path.GetTempPath(), "NT_StateDataPW_" + instrument + "_*.dat");
        }
    }
}
