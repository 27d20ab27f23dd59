// Stand-in for QuestPDF written for this project (PelraLio): it keeps the names the app calls and
// draws with PDFsharp. This file holds text: spans with styles, word wrapping and line breaking
// across pages, and the fluent descriptors for text.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal sealed class Span(string text)
    {
        // Inter has no box-drawing characters; a run of '─' (used as a rule) is drawn with em dashes.
        public readonly string Text = text.Replace('─', '—');
        public TextStyle Style = TextStyle.Empty;
    }

    /// <summary>A paragraph of spans, wrapped at spaces (long words at characters); splits between lines.</summary>
    internal sealed partial class TextBlock : Element
    {
        public readonly List<Span> Spans = [];
        public TextStyle Style = TextStyle.Empty;
        private int _nextLine;
        private readonly Dictionary<float, List<TextLine>> _layouts = [];

        private sealed record Run(string Text, XFont Font, XBrush Brush, float? LineHeight, float X);
        private sealed record TextLine(List<Run> Runs, float Width, float Height, float Baseline);

        [GeneratedRegex(@"\n|\S+[^\S\n]*|[^\S\n]+")]
        private static partial Regex Tokens();

        public override bool Splittable => true;
        public override void Reset() => _nextLine = 0;

        public override (float W, float H) Measure(Ctx c, float w, float h)
        {
            var lines = Layout(c, w);
            return (lines.Max(l => l.Width), lines.Skip(_nextLine).Sum(l => l.Height));
        }

        public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
        {
            var lines = Layout(c, w);
            float used = 0;
            for (; _nextLine < lines.Count; _nextLine++)
            {
                var line = lines[_nextLine];
                // The first line on a page is drawn even if it is taller than the space left, so
                // one oversized line cannot make the page loop run on, where QuestPDF reports a
                // layout error for content that cannot fit an empty page.
                if (used + line.Height > h + Eps && !(top && used == 0)) break;
                foreach (var run in line.Runs)
                    c.G.DrawString(run.Text, run.Font, run.Brush, x + run.X, y + used + line.Baseline, XStringFormats.BaseLineLeft);
                used += line.Height;
            }
            return (used, _nextLine >= lines.Count);
        }

        private List<TextLine> Layout(Ctx c, float w)
        {
            if (_layouts.TryGetValue(w, out var cached)) return cached;
            var lines = new List<TextLine>();
            var runs = new List<Run>();
            float x = 0;
            var blockStyle = Style.Over(c.Style).Over(TextStyle.Default);
            float Width(string s, XFont f) => s.Length == 0 ? 0 : (float)c.G.MeasureString(s, f).Width;

            void EndLine(bool wrapped)
            {
                float height = 0, baseline = 0;
                foreach (var (font, lineHeight) in runs.Count > 0 ? runs.Select(r => (r.Font, r.LineHeight)) : [(Fonts.Get(blockStyle), blockStyle.Height)])
                {
                    float natural = (float)font.GetHeight(), h = lineHeight is { } k ? (float)font.Size * k : natural;
                    height = Math.Max(height, h);
                    baseline = Math.Max(baseline, (h - natural) / 2 + (float)(font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm));
                }
                var last = runs.LastOrDefault();
                float trailing = last is null || !wrapped ? 0 : Width(last.Text, last.Font) - Width(last.Text.TrimEnd(), last.Font);
                lines.Add(new TextLine([.. runs], Math.Max(0, x - trailing), height, baseline));
                runs.Clear();
                x = 0;
            }

            void Add(string s, XFont font, XBrush brush, float? lineHeight)
            {
                if (runs.Count > 0 && runs[^1].Font == font && runs[^1].Brush == brush && runs[^1].LineHeight == lineHeight)
                    runs[^1] = runs[^1] with { Text = runs[^1].Text + s };
                else
                    runs.Add(new Run(s, font, brush, lineHeight, x));
                x += Width(s, font);
            }

            foreach (var span in Spans)
            {
                var style = span.Style.Over(blockStyle);
                var font = Fonts.Get(style);
                var brush = Fonts.Brush(style.Color!);
                foreach (Match m in Tokens().Matches(span.Text))
                {
                    if (m.Value == "\n") { EndLine(false); continue; }
                    var word = m.Value.TrimEnd();
                    float wordWidth = Width(word, font);
                    if (x > 0 && x + wordWidth > w + Eps) EndLine(true);
                    if (wordWidth <= w + Eps) { Add(m.Value, font, brush, style.Height); continue; }
                    foreach (char ch in m.Value) // a word wider than the box: broken between characters
                    {
                        if (x > 0 && x + Width(ch.ToString(), font) > w + Eps) EndLine(true);
                        Add(ch.ToString(), font, brush, style.Height);
                    }
                }
            }
            EndLine(false);
            return _layouts[w] = lines;
        }
    }
}

namespace QuestPDF.Fluent
{
    /// <summary>
    /// Offers only font size, line height, colour, bold, semibold and italic; calls from QuestPDF's
    /// span descriptor such as FontFamily, Underline or BackgroundColor are not available against
    /// this stub.
    /// </summary>
    public sealed class TextSpanDescriptor
    {
        private readonly Span _span;
        internal TextSpanDescriptor(Span span) => _span = span;

        private TextSpanDescriptor Set(Func<TextStyle, TextStyle> change)
        {
            _span.Style = change(_span.Style);
            return this;
        }

        public TextSpanDescriptor FontSize(float value) => Set(s => s.FontSize(value));
        public TextSpanDescriptor LineHeight(float value) => Set(s => s.LineHeight(value));
        public TextSpanDescriptor FontColor(string color) => Set(s => s.Coloured(color));
        public TextSpanDescriptor Bold() => Set(s => s.Weighted(700));
        public TextSpanDescriptor SemiBold() => Set(s => s.Weighted(600));
        public TextSpanDescriptor Italic() => Set(s => s.Italicised());
    }

    public sealed class TextDescriptor
    {
        internal readonly TextBlock Block = new();

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Block.Style = style(TextStyle.Empty);

        public TextSpanDescriptor Span(string? text)
        {
            var span = new Span(text ?? "");
            Block.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }
}
