// Stand-in for the NinjaTrader 8 host API (NinjaTrader.NinjaScript.DrawingTools): the Draw methods a
// script calls and the drawing objects it reads back. NinjaTrader itself is not rebuilt and nothing is
// rendered here: Draw makes the object with its anchors and keeps it in the script's DrawObjects under
// its tag, in place of one with the same tag.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public class ChartAnchor
    {
        public string DisplayName { get; set; }
        public DateTime Time { get; set; }
        public double Price { get; set; }
    }

    public interface IDrawingTool
    {
        IEnumerable<ChartAnchor> Anchors { get; }
    }

    public abstract class DrawingTool : IDrawingTool
    {
        public bool IsLocked { get; set; }
        public bool IgnoresUserInput { get; set; }

        public abstract IEnumerable<ChartAnchor> Anchors { get; }
    }

    // Lines and boxes: a start and an end anchor.
    public class Line : DrawingTool
    {
        public Line()
        {
            StartAnchor = new ChartAnchor { DisplayName = "Start" };
            EndAnchor = new ChartAnchor { DisplayName = "End" };
        }

        public ChartAnchor StartAnchor { get; private set; }
        public ChartAnchor EndAnchor { get; private set; }

        public override IEnumerable<ChartAnchor> Anchors
        {
            get { return new[] { StartAnchor, EndAnchor }; }
        }
    }

    public class HorizontalLine : Line
    {
    }

    public class VerticalLine : Line
    {
    }

    public class Rectangle : Line
    {
    }

    public class Text : DrawingTool
    {
        public Text()
        {
            Anchor = new ChartAnchor { DisplayName = "Anchor" };
        }

        public ChartAnchor Anchor { get; private set; }
        public string DisplayText { get; set; }

        public override IEnumerable<ChartAnchor> Anchors
        {
            get { return new[] { Anchor }; }
        }
    }

    public class TextFixed : DrawingTool
    {
        public string DisplayText { get; set; }

        public override IEnumerable<ChartAnchor> Anchors
        {
            get { return new ChartAnchor[0]; }
        }
    }

    public class DrawObjectCollection
    {
        private readonly Dictionary<string, IDrawingTool> tools = new Dictionary<string, IDrawingTool>();

        // A tag that isn't there reads null.
        public IDrawingTool this[string tag]
        {
            get
            {
                IDrawingTool tool;
                tools.TryGetValue(tag, out tool);
                return tool;
            }
        }

        internal void Set(string tag, IDrawingTool tool)
        {
            tools[tag] = tool;
        }

        internal void Remove(string tag)
        {
            tools.Remove(tag);
        }
    }

    public static class Draw
    {
        private static T Keep<T>(NinjaScriptBase owner, string tag, T tool) where T : DrawingTool
        {
            owner.DrawObjects.Set(tag, tool);
            return tool;
        }

        private static T Span<T>(NinjaScriptBase owner, string tag, DateTime startTime, double startY, DateTime endTime, double endY)
            where T : Line, new()
        {
            T tool = new T();
            tool.StartAnchor.Time = startTime;
            tool.StartAnchor.Price = startY;
            tool.EndAnchor.Time = endTime;
            tool.EndAnchor.Price = endY;
            return Keep(owner, tag, tool);
        }

        private static Text PlaceText(NinjaScriptBase owner, string tag, string text, DateTime time, double y)
        {
            Text tool = new Text { DisplayText = text };
            tool.Anchor.Time = time;
            tool.Anchor.Price = y;
            return Keep(owner, tag, tool);
        }

        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush)
        {
            return Span<HorizontalLine>(owner, tag, DateTime.MinValue, y, DateTime.MaxValue, y);
        }

        /// <summary>
        /// The dash style and width are dropped here, and every Draw method in this stub ignores
        /// brushes, fonts, alignment, pixel offsets, opacity and auto-scale and draws nothing.
        /// NinjaTrader renders the object with them; this stub keeps only the tag, the anchors and
        /// the text.
        /// </summary>
        public static HorizontalLine HorizontalLine(NinjaScriptBase owner, string tag, double y, Brush brush,
            DashStyleHelper dashStyle, int width)
        {
            return HorizontalLine(owner, tag, y, brush);
        }

        public static VerticalLine VerticalLine(NinjaScriptBase owner, string tag, DateTime time, Brush brush,
            DashStyleHelper dashStyle, int width, bool drawOnPricePanel)
        {
            return Span<VerticalLine>(owner, tag, time, double.MinValue, time, double.MaxValue);
        }

        public static Line Line(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY,
            DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        {
            return Span<Line>(owner, tag, startTime, startY, endTime, endY);
        }

        public static Rectangle Rectangle(NinjaScriptBase owner, string tag, bool isAutoScale, DateTime startTime, double startY,
            DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        {
            return Span<Rectangle>(owner, tag, startTime, startY, endTime, endY);
        }

        public static Text Text(NinjaScriptBase owner, string tag, string text, int barsAgo, double y)
        {
            return PlaceText(owner, tag, text, owner.Time[barsAgo], y);
        }

        public static Text Text(NinjaScriptBase owner, string tag, bool isAutoScale, string text, DateTime time, double y,
            int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush,
            Brush areaBrush, int areaOpacity)
        {
            return PlaceText(owner, tag, text, time, y);
        }

        /// <summary>
        /// The textPosition argument is ignored, so the text has no anchors and no placement here,
        /// unlike NinjaTrader, which pins it to the chosen corner of the chart panel.
        /// </summary>
        public static TextFixed TextFixed(NinjaScriptBase owner, string tag, string text, TextPosition textPosition,
            Brush textBrush, SimpleFont font, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        {
            return Keep(owner, tag, new TextFixed { DisplayText = text });
        }
    }
}
