/*
 * Reads an instrument method's XML with LINQ to XML, where stages are Item elements whose type
 * attribute is StageNode, and returns edited copies as strings. It also derives the sampling
 * unit's DriverID symbol from the device name that SiiAutosampler reads out of the method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Symbols;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler;

namespace Brimerel.SiiForEmpower.Common.Utils
{
    /// <summary>
    /// Reads and rewrites the stages of an instrument method's content.
    /// </summary>
    public static class InstrumentMethodUtilities
    {
        private static readonly string[] SetupStages = { "InstrumentSetup", "Equilibration" };

        public static string ModifyMethodTimeOfStage(string instrumentMethodXML, string stageName, double minutes)
        {
            XElement method = XElement.Parse(instrumentMethodXML);
            // Every stage with that name gets the time. If none matches, the XML comes back
            // unchanged apart from ToString's formatting.
            foreach (XElement stage in Stages(method).Where(s => (string)s.Attribute("name") == stageName))
            {
                // SetAttributeValue adds the time attribute when the stage has none.
                stage.SetAttributeValue("time", minutes);
            }

            return method.ToString();
        }

        /// <summary>
        /// Returns the method content without the injection related stage, or, when
        /// removeInjectionStages is false, with the InstrumentSetup and Equilibration stages only.
        /// </summary>
        public static string ModifyInstrumentMethod(InstrumentMethod instrumentMethod, bool removeInjectionStages)
        {
            XElement method = XElement.Parse(instrumentMethod.MethodContent);
            // With removeInjectionStages false, a method with InstrumentSetup, Equilibration,
            // Inject and StopRun stages keeps only the first two. With it true, only stages named
            // Inject go.
            Stages(method).Where(s => removeInjectionStages ? (string)s.Attribute("name") == "Inject" : !SetupStages.Contains((string)s.Attribute("name"))).Remove();
            return method.ToString();
        }

        public static string RetrieveSamplingUnitDeviceNameFromInstrumentMethod(string instrumentMethodXML)
        {
            // The SiiAutosampler is built only to call GetSamplingUnitDeviceName on the XML.
            return new SiiAutosampler(null, false).GetSamplingUnitDeviceName(instrumentMethodXML);
        }

        public static ISymbol RetrieveSamplingUnitDriverIdSymbolFromInstrumentMethod(string instrumentMethodXML)
        {
            string samplingUnitDeviceName = RetrieveSamplingUnitDeviceNameFromInstrumentMethod(instrumentMethodXML);
            // A null device name gives a null symbol. Otherwise a device named Sampler gives the
            // path Sampler.DriverID.
            return samplingUnitDeviceName == null ? null : new Symbol(samplingUnitDeviceName + ".DriverID");
        }

        internal static IEnumerable<XElement> Stages(XElement method)
        {
            // Descendants searches at any depth, so stages nested inside other Items are found
            // too.
            return method.Descendants("Item").Where(i => (string)i.Attribute("type") == "StageNode");
        }

        private class Symbol : ISymbol
        {
            public Symbol(string path)
            {
                Path = path;
            }

            public string Path { get; private set; }
        }
    }
}
