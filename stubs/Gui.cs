// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Gui and its Chart and Tools namespaces): the
// chart a script draws on and the helpers it calls. NinjaTrader itself, a Windows WPF trading
// platform, is not rebuilt; the real WPF types are used where src/ uses them, and nothing here makes a
// WPF object before it is first asked for, so that scripts can be made where WPF does not load.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace NinjaTrader.Gui
{
    public enum DashStyleHelper
    {
        Dash,
        Solid
    }

    public static class Serialize
    {
        public static string BrushToString(Brush brush)
        {
            return brush == null ? null : brush.ToString();
        }

        public static Brush StringToBrush(string value)
        {
            return string.IsNullOrEmpty(value) ? null : (Brush)new BrushConverter().ConvertFromString(value);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyEditorAttribute : Attribute
    {
        public PropertyEditorAttribute(string editorKey)
        {
        }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public enum ScaleJustification
    {
        Right
    }

    public class ChartControlProperties
    {
        public Brush ChartBackground { get; set; }
    }

    // The chart itself is a WPF element: scripts hook its mouse events, set its cursor and use its
    // dispatcher. This stand-in places one chart pixel on each minute.
    public class ChartControl : FrameworkElement
    {
        private ChartControlProperties properties;

        public ChartControlProperties Properties
        {
            get { return properties ?? (properties = new ChartControlProperties()); }
        }

        public double BarWidth { get; set; }
        public double BarMarginLeft { get; set; }
        public Point MouseDownPoint { get; set; }

        public int GetXByTime(DateTime time)
        {
            return (int)(time.Ticks / TimeSpan.TicksPerMinute);
        }

        public DateTime GetTimeByX(int x)
        {
            return new DateTime(x * TimeSpan.TicksPerMinute);
        }
    }

    public class ChartScale
    {
        public double MaxValue { get; set; }
        public double MinValue { get; set; }
        public double Height { get; set; }

        public double GetValueByY(float y)
        {
            return MaxValue - y / Height * (MaxValue - MinValue);
        }
    }

    public class ChartPanel
    {
        private readonly Dictionary<ScaleJustification, ChartScale> scales = new Dictionary<ScaleJustification, ChartScale>();

        public IDictionary<ScaleJustification, ChartScale> Scales
        {
            get { return scales; }
        }

        public double MaxValue { get; set; }
        public double MinValue { get; set; }
        public int Y { get; set; }
        public int H { get; set; }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class SimpleFont
    {
        private readonly string familyName;
        private FontFamily family;

        public SimpleFont(string familyName, double size)
        {
            this.familyName = familyName;
            Size = size;
        }

        public FontFamily Family
        {
            get { return family ?? (family = new FontFamily(familyName)); }
        }

        public double Size { get; private set; }
    }
}

// Namespaces that src/ only names in a using.
namespace NinjaTrader.Gui.NinjaScript
{
}

namespace NinjaTrader.Gui.SuperDom
{
}

namespace NinjaTrader.Core.FloatingPoint
{
}
