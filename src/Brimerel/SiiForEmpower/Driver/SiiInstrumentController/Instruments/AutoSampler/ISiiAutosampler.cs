using System.Collections.Generic;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler
{
    public interface ISiiAutosampler
    {
        bool InternalAutoSampler { get; set; }
        /// <summary>
        /// Returns the Device Name of the sampling unit device or null/"" if it is an internal autosampler
        /// </summary>
        string GetSamplingUnitDeviceName(string instrumentMethodXML);
        /// <summary>
        /// The vial positions available to this autosampler.  A comma separated list in Vessel_Row-Column format.
        /// E.g., "1_A-1;1_A-2;1_A-3;1_B-1;1_B-2;1_B-3;1_C-1;1_C-2;1_C-3"
        /// </summary>
        string[] AvailableVialPositions { get; set; }
        /// <summary>
        /// The SII driverId (name of the driver in Chromeleon).
        /// </summary>
        string DriverId { get; set; }
        /// <summary>
        /// The SII name for the parameter used to control the injection volume.
        /// </summary>
        ITypeNumeric InjectVolumeParameter { get; set; }
        ICommand GetAvailableVialPositionsCommand(string samplerName);
        ICommand GetInjectionVolumeParameter();
        /// <summary>
        /// Converts an Empower position into the Chromeleon position format.
        /// </summary>
        string TranslateToCmPosition(string emPosition);
        /// <summary>
        /// Converts an Empower volume into the Chromeleon volume and checks it against the allowed
        /// range.
        /// </summary>
        double TranslateToCmVolumeAndCheckRange(double emVolume);
        /// <summary>
        /// Vial positions from Empower bed layout that are not supported on this autosampler.
        /// Returns a collection of tuples of (emVessel, emVesPosition, emInvalidPosition).
        /// </summary>
        IList<System.Tuple<string, string, string>> ValidateVialPositions(BedLayout bedLayout);
    }
}
