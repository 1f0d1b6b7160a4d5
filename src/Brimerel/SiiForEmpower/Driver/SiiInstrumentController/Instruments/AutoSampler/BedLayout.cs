/*
 * Plates placed on an autosampler bed; Plates stays null until assigned.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler
{
    public class BedLayout
    {
        public List<Plate> Plates
        {
            get;
            set;
        }

        public BedLayout()
        {

        }
    }
}
