/*
 * Holds the outcome of recognizing terrain for a retaining wall: whether it was accepted, whether
 * the command should be cancelled, and the surface found. Values are set once in the constructor.
 */
using CadRoadReferenceCenterline.Terrain;

namespace CadRoadReferenceCenterline.Plugin
{
    internal sealed class RetainingWallTerrainRecognitionResult
    {
        internal RetainingWallTerrainRecognitionResult(
            bool accepted,
            bool cancelCommand,
            TerrainSurface surface)
        {
            Accepted = accepted;
            CancelCommand = cancelCommand;
            Surface = surface;
        }

        internal bool Accepted { get; private set; }

        internal bool CancelCommand { get; private set; }

        internal TerrainSurface Surface { get; private set; }
    }
}
