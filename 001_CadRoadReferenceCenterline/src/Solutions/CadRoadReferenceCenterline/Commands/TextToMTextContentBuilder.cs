/*
 * Puts single-line text items into reading order and joins them into multi-line text content.
 * ReadingLines does the grouping for both public methods. It sorts items top to bottom, adds each
 * item to the current line when it is vertically close to that line's first item, and then sorts
 * each line left to right. StableKey breaks ties at both sorting steps, so equal positions still
 * give a fixed order. OrderForReading flattens these lines, and BuildContents groups its input
 * again in the same way, so it gets the same lines from OrderForReading's output.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>一条待合并单行文字的阅读位置（左边界、竖向中心与可见高度）和内容。</summary>
    public sealed class TextToMTextSource
    {
        public TextToMTextSource(string stableKey, double left, double verticalCenter, double height, double visualHeight, string text)
        {
            StableKey = stableKey;
            Left = left;
            VerticalCenter = verticalCenter;
            Height = height;
            VisualHeight = visualHeight;
            // Null text is stored as empty, so Escape never receives null.
            Text = text ?? string.Empty;
        }

        public string StableKey { get; private set; }
        public double Left { get; private set; }
        public double VerticalCenter { get; private set; }
        public double Height { get; private set; }
        public double VisualHeight { get; private set; }
        public string Text { get; private set; }
    }

    /// <summary>
    /// 按阅读顺序（自上而下、同一行自左向右）排列单行文字，并生成多行文字内容：
    /// 同一行的文字以空格连接，不同行以段落符 \P 分隔；反斜杠和花括号按字面转义，不生成富文本格式。
    /// </summary>
    public static class TextToMTextContentBuilder
    {
        public static IList<TextToMTextSource> OrderForReading(List<TextToMTextSource> sources)
        {
            var result = new List<TextToMTextSource>(sources.Count);
            foreach (List<TextToMTextSource> line in ReadingLines(sources))
            {
                result.AddRange(line);
            }
            return result;
        }

        public static string BuildContents(IList<TextToMTextSource> orderedSources)
        {
            var paragraphs = new List<string>();
            foreach (List<TextToMTextSource> line in ReadingLines(orderedSources))
            {
                // Items on one line are escaped and then joined by a single space.
                paragraphs.Add(string.Join(" ", line.ConvertAll(source => Escape(source.Text)).ToArray()));
            }
            // In C#, "\\P" is the two characters backslash and P, the paragraph break between
            // lines of the multi-line text.
            return string.Join("\\P", paragraphs.ToArray());
        }

        private static List<List<TextToMTextSource>> ReadingLines(IEnumerable<TextToMTextSource> sources)
        {
            var byHeight = new List<TextToMTextSource>(sources);
            byHeight.Sort((a, b) =>
            {
                // b is compared with a, giving descending VerticalCenter, so larger values come
                // first; equal centers fall back to ordinal StableKey order.
                int byLine = b.VerticalCenter.CompareTo(a.VerticalCenter);
                return byLine != 0 ? byLine : string.CompareOrdinal(a.StableKey, b.StableKey);
            });

            var lines = new List<List<TextToMTextSource>>();
            foreach (TextToMTextSource source in byHeight)
            {
                List<TextToMTextSource> line = lines.Count == 0 ? null : lines[lines.Count - 1];
                // A candidate is compared only with the line's first item, so a line cannot drift
                // down through a chain of slightly lower items. Example: all heights 2, centers
                // 10, 9.2 and 8.4: 9.2 joins because 0.8 < 1, but 8.4 starts a new line because
                // 1.6 ≥ 1, even though it is only 0.8 below 9.2.
                if (line != null && IsSameLine(line[0], source))
                {
                    line.Add(source);
                }
                else
                {
                    lines.Add(new List<TextToMTextSource> { source });
                }
            }

            foreach (List<TextToMTextSource> line in lines)
            {
                line.Sort((a, b) =>
                {
                    int byLeft = a.Left.CompareTo(b.Left);
                    return byLeft != 0 ? byLeft : string.CompareOrdinal(a.StableKey, b.StableKey);
                });
            }
            return lines;
        }

        /// <summary>两条文字的竖向中心相差不到较大文字可见高度的一半时属于同一行。</summary>
        private static bool IsSameLine(TextToMTextSource lineStart, TextToMTextSource candidate)
        {
            // Absolute values are used, and the larger of the two items' heights sets the
            // tolerance, so a large item can pull a small neighbour onto its line.
            double size = Math.Max(
                Math.Max(Math.Abs(lineStart.VisualHeight), Math.Abs(lineStart.Height)),
                Math.Max(Math.Abs(candidate.VisualHeight), Math.Abs(candidate.Height)));
            return Math.Abs(lineStart.VerticalCenter - candidate.VerticalCenter) < size / 2.0;
        }

        private static string Escape(string text)
        {
            // Backslashes are doubled first; otherwise the backslashes added before braces would
            // be doubled as well. Example: a{b}\c becomes a\{b\}\\c.
            return text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
        }
    }
}
