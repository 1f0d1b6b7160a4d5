/*
 * Translates Empower sample positions and injection volumes into the values the Chromeleon
 * autosampler accepts, and checks a bed layout against the autosampler's known positions.
 * Positions are matched against AvailableVialPositions. Volumes are range-checked in µl against
 * InjectVolumeParameter and then converted to that parameter's own unit. The caller must set both
 * properties, since this class only reads them. ValidateVialPositions runs TranslateToCmPosition
 * on every position of every plate and collects the ones that throw. When InternalAutoSampler is
 * false, translation and validation are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net;
using Brimerel.Chromeleon.Sdk.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Common.Utils;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler
{
  /// <summary>
  /// A plate placed on the bed: Position is the plate label that CheckCMPositionExists puts before
  /// the vial part, and PlateDef gives its size and how its vials are labelled.
  /// </summary>
  public class Plate
  {
    public string Position { get; set; }
    public PlateDef PlateDef { get; set; }
  }

  public class PlateDef
  {
    public string Name { get; set; }
    public UInt32 Rows { get; set; }
    public UInt32 Columns { get; set; }
    public Referencing Referencing { get; set; }
  }

  /// <summary>
  /// Labelling scheme for vials. IsXY selects grid labels over plain numbers 1..Rows*Columns;
  /// AlphaCol letters the row label and AlphaRow letters the column label; IsRowFirst puts the row
  /// label before the comma.
  /// </summary>
  public class Referencing
  {
    public bool IsXY { get; set; }
    public bool AlphaRow { get; set; }
    public bool AlphaCol { get; set; }
    public bool IsRowFirst { get; set; }
  }

  public class SiiAutosampler : ISiiAutosampler
  {
    private readonly ILog _logger;

    /// <summary>
    /// When DriverId equals this value, TranslateToCmPosition swaps a comma that comes before a
    /// colon.
    /// </summary>
    private const string TriPlus500DriverID = "Brimerel.TriPlus500";
    /// <summary>
    /// When false, TranslateToCmPosition returns null, TranslateToCmVolumeAndCheckRange returns NaN
    /// and ValidateVialPositions returns an empty list.
    /// </summary>
    public bool InternalAutoSampler { get; set; }

    /// <summary>
    /// Returns the first dot-separated segment of the SymbolPath of the first command step whose
    /// path ends in "Inject", or null when no step matches.
    /// </summary>
    public string GetSamplingUnitDeviceName(string instrumentMethodXML)
    {
      XElement timeEvents = XElement.Parse(instrumentMethodXML);
      var commandStepNodes = timeEvents.Descendants("Item")
                                                .Where(item => (string)item.Attribute("type") == "CommandStepNode");
      var injectCommands = GetSpecificCommands(commandStepNodes, ".Inject");
      string samplingUnitName = injectCommands.Select(c => ((string)c.Element("SymbolPath").Attribute("value")).Split('.')[0]).FirstOrDefault();
      return samplingUnitName;
    }

    private static IEnumerable<XElement> GetSpecificCommands(IEnumerable<XElement> commandStepNodes, string commandName)
    {
      // The pattern is anchored only at the end, so only the tail of the SymbolPath value has to
      // match.
      return commandStepNodes.Where(node => node.Elements("SymbolPath")
                                                     .Where(symbolPath => Regex.IsMatch((string)symbolPath.Attribute("value"), commandName + "$")).Any()
                                                      );
    }

    /// <summary>
    /// The position names that every translated position is matched against. If it is null,
    /// TranslateToCmPosition returns null.
    /// </summary>
    public string[] AvailableVialPositions { get; set; }

    public string DriverId { get; set; }

    public ITypeNumeric InjectVolumeParameter { get; set; }

    public ITypeNumeric InjectVolumeForEmpower
    {
      // Builds a fresh view on each read: the range and default are converted into µl with one
      // digit, while InjectVolumeParameter keeps its own unit.
      get { return new MyTypeNumeric(InjectVolumeParameter, "µl", 1); }
    }

    public SiiAutosampler(ILog logger, bool internalAutoSampler)
    {
      _logger = logger;
      InternalAutoSampler = internalAutoSampler;
    }

    public ICommand GetAvailableVialPositionsCommand(string samplerName)
    {
      return new AutoSamplerGetAvailablePositionsCommand(samplerName);
    }

    public ICommand GetInjectionVolumeParameter()
    {
      return new AutoSamplerGetInjectionVolumeParameterCommand();
    }

    /// <summary>
    /// The range check happens before conversion, so an out-of-range volume throws and is never
    /// converted.
    /// </summary>
    public double TranslateToCmVolumeAndCheckRange(double emVolume)
    {
      double ret = double.NaN;
      if (InternalAutoSampler)
      {
        var emInjectVolumeType = InjectVolumeForEmpower;
        var emVolumeUnit = emInjectVolumeType.Unit;
        double min = emInjectVolumeType.Range.Minimum;
        double max = emInjectVolumeType.Range.Maximum;

        CheckInjectionRange(emVolume, min, max, emVolumeUnit, emInjectVolumeType.Digits);  //now check range
        CmSdk.GetUnitConverter().TryConvert(emVolumeUnit, this.InjectVolumeParameter.Unit, emVolume, out ret);
      }
      return ret;
    }

    public IList<Tuple<string, string, string>> ValidateVialPositions(BedLayout bedLayout)
    {
      List<Tuple<string, string, string>> result = new List<Tuple<string, string, string>>();
      // Each failing position yields a tuple of plate name, plate position and vial label.
      if (!InternalAutoSampler)
        return result;


      foreach (var plate in bedLayout.Plates)
      {
        if (plate.PlateDef.Referencing.IsXY)
        {
          for (byte iRow = 0; iRow < plate.PlateDef.Rows; iRow++)
          {
            // Zero-based indices become labels: index 2 becomes "C" when lettered, or "3" when
            // numbered.
            string row = plate.PlateDef.Referencing.AlphaCol ? Convert.ToString((char)('A' + iRow)) : (iRow + 1).ToString();
            for (byte iCol = 0; iCol < plate.PlateDef.Columns; iCol++)
            {
              string col = plate.PlateDef.Referencing.AlphaRow ? Convert.ToString((char)('A' + iCol)) : (iCol + 1).ToString();
              // With IsRowFirst, row 0 and column 1 in numbers give "1,2", which
              // CheckCMPositionExists sends as "A:1,2" for plate "A".
              var vialPosition = plate.PlateDef.Referencing.IsRowFirst ? row + "," + col : col + "," + row;
              var tuple = CheckCMPositionExists(plate, vialPosition);
              if (tuple != null)
                result.Add(tuple);
            }
          }
        }
        else
        {
          // A plate with 2 rows and 3 columns is checked as vials "1" through "6".
          var vials = plate.PlateDef.Rows * plate.PlateDef.Columns;
          for (int vial = 1; vial <= vials; vial++)
          {
            var tuple = CheckCMPositionExists(plate, vial.ToString());
            if (tuple != null)
              result.Add(tuple);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// If the method has vial positions set on tray "A", then this funcion can also accept methods
    /// that are targeting tray "A" , provided the input emPosition has value 'A' as a prefix.
    /// If the input EMPosition value does not containt the plate name prefix and the mothod uses plate "A"
    /// (and has plates "B" and the CurrentBedLayout has bigger plates), then the the wrong position is used!
    /// </summary>
    /// <param name="emPosition"></param>
    /// <returns></returns>
    public string TranslateToCmPosition(string emPosition)
    {
      if (string.IsNullOrEmpty(emPosition))
        return null;
      if (!InternalAutoSampler || AvailableVialPositions == null)
        return null;

      string cmPosition = null;
      int i;
      // A bare number must match an available position exactly, ignoring case. If it doesn't,
      // cmPosition stays null and the method throws below.
      if (int.TryParse(emPosition, out i))
      {
        cmPosition = AvailableVialPositions.FirstOrDefault(c => c.Equals(emPosition, StringComparison.CurrentCultureIgnoreCase));
      }
      else
      {  // if number is like A,45 or B,23
                /* The Empower driver gives positions like "A,21" but they should be in format "A:21" in TriPlus */
        if (DriverId == TriPlus500DriverID)
        {
          var indexComma = emPosition.IndexOf(',');
          var indexColon = emPosition.IndexOf(':');
          if (indexComma != -1 && indexColon != -1 && indexComma < indexColon)
          {
            // Uses "~" as a temporary marker to swap the two separators, so "B,2:1" becomes
            // "B:2,1".
            emPosition = emPosition.Replace(":", "~").Replace(",", ":").Replace("~", ",");
          }
        }
        // Only input with exactly one colon is translated. Any other shape leaves cmPosition null
        // and throws.
        var parts = emPosition.Split(':');
        if (parts.Length == 2)
        {
          var plate = parts[0].Replace(",", string.Empty);
          // Commas are stripped from both sides, so "A:1,2" gives plate "A" and vial "12".
          var vial = parts[1].Replace(",", string.Empty);
          if (plate.Length == 1)
          {
            // Tries the joined form first ("A" and "12" give "A12"), then the colon form "A:12".
            cmPosition = plate + vial;
            cmPosition = AvailableVialPositions.FirstOrDefault(c =>
              c.Equals(cmPosition, StringComparison.CurrentCultureIgnoreCase));

            if (cmPosition == null) //cant find plate + Vial (if vial is in format for ex.: "A,3")
            {
              cmPosition = FindPositionWithTrayPrefix(plate, vial);
            }
          }
          else
          {
            cmPosition = FindPositionWithTrayPrefix(plate, vial);

            // For a six-character plate label, any available position ending in plate:vial is
            // accepted.
            if (cmPosition == null & (plate.Length == 6))
            { /* could not translate e.g. from 454:A,1 to A,1 */
              cmPosition = AvailableVialPositions
                            .FirstOrDefault(c => c.EndsWith(plate + ':' + vial, StringComparison.OrdinalIgnoreCase));
            }
          }
        }
      }
      if (cmPosition == null)
      {
        // Every failed translation ends here, including a bare number that isn't in the list.
        string message = string.Format(Messages.ErrorMessage_AutoSamplerFailedPositionConversion, emPosition);

        throw new Exception(message);
      }
      return cmPosition;
    }

    /// <summary>
    /// Returns null when the position translates. On failure it logs the exception and returns the
    /// tuple reported by ValidateVialPositions.
    /// </summary>
    private Tuple<string, string, string> CheckCMPositionExists(Plate plate, string vialPosition)
    {
      var emposition = plate.Position + ":" + vialPosition;  //plate is for example A,B,454 etc. and position is 1 ,2 ,3 or "A,!"

      Tuple<string, string, string> ret = null;
      try
      {
        TranslateToCmPosition(emposition);
      }
      catch (Exception ex)
      {
        DebuggingMessagingUtils.LogAndTrace(ex, _logger, log4net.Core.Level.Error);
        ret = new Tuple<string, string, string>(plate.PlateDef.Name, plate.Position, vialPosition);
      }
      return ret;
    }

    private void CheckInjectionRange(double volume, double minimumInjectionVolume, double maximumInjectionVolume, string unit, int digits)
    {
      var doubleFormat = string.Format("F{0}", digits);
      // The 0.000001 tolerance keeps rounding noise from failing a limit: with a minimum of 0.1, a
      // volume of 0.0999995 still passes.
      if (minimumInjectionVolume - volume > 0.000001)
      {
        var message = string.Format(Messages.ErrorMessage_AutoSamplerBelowMinimumVolumeLimit, volume.ToString(doubleFormat), minimumInjectionVolume.ToString(doubleFormat));
        throw new Exception(message);
      }
      if (volume - maximumInjectionVolume > 0.000001)
      {
        var message = string.Format(Messages.ErrorMessage_AutoSamplerAboveMaximumVolumeLimit, volume.ToString(doubleFormat), maximumInjectionVolume.ToString(doubleFormat));
        throw new Exception(message);
      }
    }

    /// <summary>
    /// Exact match, ignoring case, of "plate:vial" among the available positions.
    /// </summary>
    private string FindPositionWithTrayPrefix(string plate, string vial)
    {
      var vanquishPosition = plate + ':' + vial;
      var cmPosition = AvailableVialPositions
            .FirstOrDefault(c => c.Equals(vanquishPosition, StringComparison.CurrentCultureIgnoreCase));
      return cmPosition;
    }

    /// <summary>
    /// Read-only copy of a numeric parameter in another unit. DiscreteValues and Validate throw
    /// NotSupportedException.
    /// </summary>
    private class MyTypeNumeric : ITypeNumeric
    {
      public MyTypeNumeric(ITypeNumeric original, string unit, int digits)
      {
        var cm = CmSdk.GetUnitConverter();
        var newUnit = cm.GetUnit(unit);
        var oldUnit = cm.GetUnit(original.Unit);

        double max;
        double min;
        // Range stays unset if either bound fails to convert. Default stays null if the original
        // has none or its conversion fails.
        if (cm.TryConvert(oldUnit, newUnit, original.Range.Maximum, out max) && cm.TryConvert(oldUnit, newUnit, original.Range.Minimum, out min))
        {
          Range = new MyRange
          {
            Maximum = max,
            Minimum = min
          };
        }

        double defaultValueConverted;
        if (original.Default != null)
        {
          if (cm.TryConvert(oldUnit, newUnit, original.Default.Value, out defaultValueConverted))
            Default = defaultValueConverted;
        }

        Digits = digits;
        Unit = unit;
      }

      public double? Default { get; private set; }
      public int Digits { get; private set; }
      public IEnumerable<IDiscreteValue<double>> DiscreteValues { get { throw new NotSupportedException(); } }
      public IRange<double> Range { get; private set; }
      public string Unit { get; private set; }

      public IValidationResult Validate(double? value)
      {
        throw new NotSupportedException();
      }

      private class MyRange : IRange<double>
      {
        public double Maximum { get; set; }
        public double Minimum { get; set; }
      }
    }

  }
}
