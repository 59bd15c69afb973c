/*
 * Holds one settable integer, GameCcdIndex, which defaults to zero and has no range check.
 */
using System.Text.Json.Serialization;

namespace RaldeTix.Services
{
    public sealed class CpuFrameCcdArgs
    {
        public int GameCcdIndex { get; set; }
    }
}
