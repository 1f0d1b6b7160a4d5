namespace Brimerel.SiiForEmpower.Common.DataTypes
{
    /// <summary>
    /// A 3D spectra field of the instrument method: a channel whose spectra span StartZ to EndZ.
    /// </summary>
    public class SpectraFieldMetaData : ChannelMetaData
    {
        public float StartZ { get; set; }

        public float EndZ { get; set; }

        public float SamplingIntervalZ { get; set; }

        public string UnitsZ { get; set; }
    }
}
