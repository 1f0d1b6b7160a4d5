// Stand-in for the instrument-control SDK's common types: instruments, symbols, value types and
// the unit converter. Only what the driver uses is declared.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments
{
    public enum Progress { Disconnected, Connected, Disconnecting }

    public enum PropertyValueFormatOption { StandardWpfFormat }

    public interface IInstrument : INotifyPropertyChanged
    {
        string Name { get; }
        Uri ApplicationUri { get; }
        string Error { get; }
        Progress Connection { get; }
        bool TryGetPropertyValue(string path, PropertyValueFormatOption format, out string value);
        IEnumerable<string> GetInjectDeviceNames();
        IPositionResult GetSamplerPositions(string samplerName);
        ITypeNumeric GetInjectVolumeType();
    }

    public interface IPositionResult
    {
        bool Successful { get; }
        IEnumerable<IRackPosition> Positions { get; }
    }

    public interface IRackPosition
    {
        string PositionPrefix { get; }
        string TrayName { get; }
        string TubeName { get; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Symbols
{
    public interface ISymbol
    {
        string Path { get; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common
{
    /// <summary>A volume unit; the converter hands out one instance per unit.</summary>
    public sealed class Unit
    {
        public static readonly Unit l = new Unit("l", 1);
        public static readonly Unit ml = new Unit("ml", 1e-3);
        public static readonly Unit µl = new Unit("µl", 1e-6);
        public static readonly Unit nl = new Unit("nl", 1e-9);
        internal static readonly Unit[] All = { l, ml, µl, nl };

        private Unit(string symbol, double litres)
        {
            Symbol = symbol;
            Litres = litres;
        }

        internal string Symbol { get; }
        internal double Litres { get; }

        public override string ToString() => Symbol;
    }

    public class ValueUnitPair
    {
        public ValueUnitPair(double value, Unit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }
        public Unit Unit { get; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.Types
{
    public interface IRange<T>
    {
        T Minimum { get; }
        T Maximum { get; }
    }

    public interface IDiscreteValue<T>
    {
        T Value { get; }
    }

    public interface IValidationResult
    {
        bool IsValid { get; }
    }

    public interface ITypeNumeric
    {
        double? Default { get; }
        int Digits { get; }
        IEnumerable<IDiscreteValue<double>> DiscreteValues { get; }
        IRange<double> Range { get; }
        string Unit { get; }
        IValidationResult Validate(double? value);
    }
}

namespace Brimerel.Chromeleon.Sdk.Interfaces.RawData
{
    public interface IDataPoint
    {
        double X { get; }
        double Y { get; }
    }
}

namespace Brimerel.Chromeleon.Sdk.Common
{
    public interface IUnitConverter
    {
        Unit GetUnit(string symbol);
        bool TryConvert(Unit from, Unit to, double value, out double result);
        bool TryConvert(string from, string to, double value, out double result);
    }

    public static class CmSdk
    {
        private static readonly IUnitConverter Converter = new VolumeUnitConverter();

        public static IUnitConverter GetUnitConverter() => Converter;

        private class VolumeUnitConverter : IUnitConverter
        {
            public Unit GetUnit(string symbol) =>
                Unit.All.FirstOrDefault(u => string.Equals(u.Symbol, symbol?.Replace('μ', 'µ'), StringComparison.OrdinalIgnoreCase));

            public bool TryConvert(Unit from, Unit to, double value, out double result)
            {
                result = from == null || to == null ? double.NaN : value * from.Litres / to.Litres;
                return from != null && to != null;
            }

            public bool TryConvert(string from, string to, double value, out double result) =>
                TryConvert(GetUnit(from), GetUnit(to), value, out result);
        }
    }
}
