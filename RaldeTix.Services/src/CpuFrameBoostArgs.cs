using System.Text.Json.Serialization;

namespace RaldeTix.Services
{
    /// <summary>
    /// Per-round boost flags.
    /// </summary>
    /// <remarks>
    /// JsonIgnoreCondition.WhenWritingDefault keeps false CoreParking and
    /// EcoQos values out of the serialized output.
    /// </remarks>
    public sealed class CpuFrameBoostArgs
    {
        /// <summary>
        /// When read back, an omitted flag stays false, matching what WhenWritingDefault left out.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool CoreParking { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool EcoQos { get; set; }

        /// <summary>
        /// Timer has no ignore condition, so it is always written, even when false.
        /// </summary>
        public bool Timer { get; set; }
    }
}
