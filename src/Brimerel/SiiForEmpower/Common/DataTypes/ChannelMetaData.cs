namespace Brimerel.SiiForEmpower.Common.DataTypes
{
    /// <summary>
    /// A 2D data channel of the instrument method, as the data system describes it.
    /// </summary>
    public class ChannelMetaData
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string UnitsX { get; set; }

        public string UnitsY { get; set; }

        /// <summary>
        /// Seconds between two data points.
        /// </summary>
        public float SamplingIntervalX { get; set; }

        public float IntegrationScale { get; set; }

        /// <summary>
        /// Used as a boolean flag, with 0 meaning false.
        /// </summary>
        public sbyte Discrete { get; set; }

        /// <summary>
        /// Used as a boolean flag, with 0 meaning false.
        /// </summary>
        public sbyte XIsRate { get; set; }
    }
}
