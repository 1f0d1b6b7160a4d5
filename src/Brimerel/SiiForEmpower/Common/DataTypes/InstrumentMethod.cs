using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Brimerel.SiiForEmpower.Common.Utils;

namespace Brimerel.SiiForEmpower.Common.DataTypes
{
    /// <summary>
    /// The instrument method that the data system hands to SetupMethod.
    /// </summary>
    public class InstrumentMethod
    {
        /// <summary>
        /// The SDK's instrument method XML: stages with their command steps.
        /// </summary>
        public string MethodContent { get; set; }

        public List<ChannelMetaData> Channels { get; set; } = new List<ChannelMetaData>();

        public List<SpectraFieldMetaData> SpectraFields { get; set; } = new List<SpectraFieldMetaData>();

        public bool IsInverseGradientMethod { get; set; }

        public bool IsTandemMethod { get; set; }

        /// <summary>
        /// The time of the method's StopRun stage; zero when it has none.
        /// </summary>
        [XmlIgnore]
        public TimeSpan StopTime
        {
            get
            {
                var stopRun = InstrumentMethodUtilities.Stages(XElement.Parse(MethodContent)).FirstOrDefault(s => (string)s.Attribute("name") == "StopRun");
                return TimeSpan.FromMinutes((double?)stopRun?.Attribute("time") ?? 0);
            }
        }
    }
}
