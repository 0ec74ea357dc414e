/*
 * Parameterless void delegate type for a notification that carries no data.
 */
using OpenCvSharp;
using System.Numerics;
using System.Runtime;
using static OpenCvSharp.FileStorage;

namespace OpenSlideSharp.BruTile.ColorCorrection
{
    public delegate void ColorTableReadyHandler();
}
