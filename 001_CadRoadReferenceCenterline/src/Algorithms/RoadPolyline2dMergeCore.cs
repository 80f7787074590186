/*
 * Joins point paths into one 2D polyline wherever path ends coincide exactly. Each path first
 * loses consecutive repeated points, and a path left with fewer than two points rejects the whole
 * call. Starting from the first path, Connect repeatedly takes the first remaining path that
 * shares an endpoint with either end of the chain, orients it and attaches it without repeating
 * the shared point. If no path matches, the call fails. A chain whose ends meet is reported as
 * closed, with the repeated end removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// Points is null on failure.
    /// </summary>
    public sealed class RoadPolyline2dMergeResult
    {
        private RoadPolyline2dMergeResult(bool isSuccess, string diagnostic, IList<Point2D> points, bool isClosed)
        {
            IsSuccess = isSuccess;
            Diagnostic = diagnostic;
            Points = points;
            IsClosed = isClosed;
        }

        public bool IsSuccess { get; }

        public string Diagnostic { get; }

        /// <summary>合并后的顶点；闭合时不重复首点。</summary>
        public IList<Point2D> Points { get; }

        public bool IsClosed { get; }

        internal static RoadPolyline2dMergeResult Success(IList<Point2D> points, bool isClosed)
        {
            return new RoadPolyline2dMergeResult(true, string.Empty, points, isClosed);
        }

        internal static RoadPolyline2dMergeResult Failure(string diagnostic)
        {
            return new RoadPolyline2dMergeResult(false, diagnostic, null, false);
        }
    }

    /// <summary>
    /// RDMERGE2DPOLYLINE：只有首尾顶点完全重合才连接（必要时反向），任一对象接不上即整次拒绝；
    /// 连成的链首尾重合时为闭合二维多段线。
    /// </summary>
    public static class RoadPolyline2dMergeCore
    {
        public static RoadPolyline2dMergeResult Connect(IList<IList<Point2D>> paths)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            var pending = new List<List<Point2D>>();
            foreach (IList<Point2D> path in paths)
            {
                var points = new List<Point2D>();
                foreach (Point2D point in path)
                {
                    // A, A, B becomes A, B. A path made of a single repeated point shrinks to one
                    // point and triggers the rejection below.
                    if (points.Count == 0 || points[points.Count - 1] != point) points.Add(point);
                }
                if (points.Count < 2) return RoadPolyline2dMergeResult.Failure("所选对象包含零长度图元；已整次拒绝，未生成二维多段线。");
                pending.Add(points);
            }
            if (pending.Count == 0) return RoadPolyline2dMergeResult.Failure("未选择可合并的对象；未生成二维多段线。");

            List<Point2D> chain = pending[0];
            pending.RemoveAt(0);
            while (pending.Count > 0)
            {
                // Takes the first match in list order, not the closest one.
                int index = pending.FindIndex(p => p[0] == chain[chain.Count - 1] || p[p.Count - 1] == chain[chain.Count - 1] ||
                                                   p[0] == chain[0] || p[p.Count - 1] == chain[0]);
                if (index < 0)
                    return RoadPolyline2dMergeResult.Failure("所选对象首尾顶点不完全重合，无法连成一条二维多段线；已整次拒绝。");
                List<Point2D> next = pending[index];
                pending.RemoveAt(index);
                // Example: chain A…B and path B…C give A…B…C. In each of the four cases, Skip(1)
                // or Take(Count - 1) drops the shared point.
                if (next[0] == chain[chain.Count - 1]) chain.AddRange(next.Skip(1));
                else if (next[next.Count - 1] == chain[chain.Count - 1]) chain.AddRange(Enumerable.Reverse(next).Skip(1));
                else if (next[next.Count - 1] == chain[0]) chain.InsertRange(0, next.Take(next.Count - 1));
                else chain.InsertRange(0, Enumerable.Reverse(next).Take(next.Count - 1));
            }

            // At least four points are needed, so a there-and-back A, B, A stays an open polyline,
            // while A, B, C, A becomes the closed polyline A, B, C.
            bool closed = chain.Count >= 4 && chain[0] == chain[chain.Count - 1];
            if (closed) chain.RemoveAt(chain.Count - 1);
            return RoadPolyline2dMergeResult.Success(chain.AsReadOnly(), closed);
        }
    }
}
