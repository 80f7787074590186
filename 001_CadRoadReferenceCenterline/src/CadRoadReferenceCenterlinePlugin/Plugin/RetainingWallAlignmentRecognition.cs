using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CadRoadReferenceCenterline.Algorithms;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// The host's side of the elevation dialog's 识别定位线 and 从地形读取地面线 buttons: picks in the drawing
    /// while the dialog waits (null when the user gives up).
    /// </summary>
    internal interface IRetainingWallElevationRecognitionAdapter
    {
        bool HasCurrentAlignmentRecognition { get; }
        RetainingWallAlignmentRecognition RecognizeAlignment(Control owner);
        RetainingWallTerrainRecognitionResult ReadTerrain(Control owner);
    }

    /// <summary>
    /// A recognised wall alignment in metres: its samples from the chosen start, the directed chainages of its
    /// vertices (the control sections, from 0) and the retained side.
    /// </summary>
    public sealed class RetainingWallAlignmentRecognition
    {
        private readonly RetainingWallSideSelection _side;

        public RetainingWallAlignmentRecognition(
            IList<RetainingWallAlignmentSample> samples,
            IList<double> vertexChainages,
            RetainingWallSideSelection side)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (vertexChainages == null) throw new ArgumentNullException("vertexChainages");
            if (side == null) throw new ArgumentNullException("side");
            Samples = new List<RetainingWallAlignmentSample>(samples).AsReadOnly();
            VertexChainages = new List<double>(vertexChainages).AsReadOnly();
            _side = side;
        }

        public IList<RetainingWallAlignmentSample> Samples { get; private set; }
        public IList<double> VertexChainages { get; private set; }
        public RetainingWallRetainedSide RetainedSide { get { return _side.RetainedSide; } }
        public bool MirrorSection { get { return _side.MirrorSection; } }

        /// <summary>A copy holding only plain values (no drawing objects), for the session draft.</summary>
        public RetainingWallAlignmentRecognition CreateHostNeutralSnapshotCopy()
        {
            return new RetainingWallAlignmentRecognition(Samples, VertexChainages, _side);
        }
    }
}
